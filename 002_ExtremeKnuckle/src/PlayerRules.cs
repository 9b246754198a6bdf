/*
 * Enforces the harsher player rules in two ways. Tick runs once per frame from the plugin's
 * update. It rescales gravity on top of the multiplier already recorded in SHB.PlayerRules, and
 * holds max health at half of the highest base seen for the current player object. It also times
 * falls and, after a long Abyss fall, points every live face at the landing point. The remaining
 * public methods take Harmony's __instance, __state and __result parameters: a snapshot taken
 * before the fall update is compared after it to kill on landing, damage and knockback are scaled
 * before the game applies them, and one perk is refused. Reset clears the recorded player, so the
 * next Tick captures the health base again.
 */
using UnityEngine;
using static ExtremeKnuckle.SHB;

namespace ExtremeKnuckle
{
    // Player-side rules: heavier gravity, halved max health, lethal falls,
    // harsher damage, faces heading for a long Abyss fall's landing spot,
    // the Calming Buddy grip boost and the Amalgamator perk block.
    public static class PlayerRules
    {
        /// <summary>
        /// Fall distances at or above this kill on landing outside the Abyss; the Abyss uses 40
        /// instead, so a 30 m drop kills elsewhere but not there.
        /// </summary>
        public const float LethalFall = 25f;
        public const float AbyssLethalFall = 40f;
        /// <summary>
        /// Max health is held at this fraction of the recorded base, so a base of 100 gives 50.
        /// </summary>
        public const float HealthFactor = 0.5f;
        /// <summary>
        /// Each hand gains this fraction of its current grip timer per Buddy use, at most once per
        /// BuddyStaminaCooldown seconds.
        /// </summary>
        public const float BuddyStaminaFraction = 0.2f;
        public const float BuddyStaminaCooldown = 3f;

        /// <summary>
        /// Seconds that the player's reflected "falling" field has stayed true; any frame where it
        /// is false sets this back to zero.
        /// </summary>
        static float fallTimer;
        /// <summary>
        /// Nesting depth kept by PerkScope_Pre and PerkScope_Post.
        /// </summary>
        static int perkScope;
        /// <summary>
        /// Instance ID of the player whose base max health is recorded; zero after Reset forces a
        /// new capture.
        /// </summary>
        static int healthPlayer;
        static float baseMaxHealth;
        /// <summary>
        /// Starts far in the past so that the first Buddy use always passes the cooldown.
        /// </summary>
        static float lastBuddyBoost = -99f;

        /// <summary>
        /// Lowercase fragments that HasAny matches as substrings of damage descriptions.
        /// </summary>
        static readonly string[] Electric = { "electr", "spark", "shock", "zap", "lightning", "taser" };
        static readonly string[] Bio = { "orchid", "spore", "flesh", "bio", "growth", "fung", "acid", "goo", "infest" };

        /// <summary>
        /// Values read before the fall update, so the post hook can compare them with the state
        /// after it; valid stays false when the mode is off, and then the post hook does nothing.
        /// </summary>
        public struct FallState
        {
            public bool falling;
            public float dist;
            public float ignore;
            public bool valid;
        }

        public static void Reset()
        {
            fallTimer = 0f;
            healthPlayer = 0;
        }

        public static void Tick()
        {
            var player = Ext.Player();
            if (player == null) return;

            // gravity: force SHB's multiplier to x1.5
            try
            {
                // Rescales only when the recorded multiplier belongs to this player, differs from
                // the target and is large enough to divide by. Example: gravity -20 applied at
                // x1.25 becomes -20 / 1.25 * 1.5 = -24. Recording the new multiplier stops the
                // next frame from compounding it.
                if (SHB.PlayerRules.gravityPlayer == player && Mathf.Abs(SHB.PlayerRules.appliedMult - Overrides.Gravity) > 0.001f && SHB.PlayerRules.appliedMult > 0.01f)
                {
                    player.gravity = player.gravity / SHB.PlayerRules.appliedMult * Overrides.Gravity;
                    SHB.PlayerRules.appliedMult = Overrides.Gravity;
                    Ext.Debug("Gravity set to x" + Overrides.Gravity + " -> " + player.gravity);
                }
            }
            catch (System.Exception e) { Ext.LogOnce("grav", "Gravity rule failed: " + e.Message); }

            // max health halved
            try
            {
                int id = player.GetInstanceID();
                // A different player object means a new base, taken from its max health as it is
                // now.
                if (id != healthPlayer)
                {
                    healthPlayer = id;
                    baseMaxHealth = player.maxHealth;
                }
                float target = baseMaxHealth * HealthFactor;
                // The game raised max health above the halved value. If it also went above the
                // base, that becomes the new base, so upgrades are halved too. Example: base 100,
                // game sets 120, base becomes 120 and max becomes 60; a later reset to 100 keeps
                // the base and gives 60 again.
                if (player.maxHealth > target + 0.001f)
                {
                    if (player.maxHealth > baseMaxHealth + 0.001f) baseMaxHealth = player.maxHealth;
                    target = baseMaxHealth * HealthFactor;
                    player.maxHealth = target;
                    Ext.DebugOnce("hp" + id + target, "Max health halved: " + target.ToString("0.#"));
                }
                // Current health is clamped so it never exceeds the lowered maximum.
                if (player.health > player.maxHealth) player.health = player.maxHealth;
            }
            catch (System.Exception e) { Ext.LogOnce("hp", "Health rule failed: " + e.Message); }

            // Gravity and health above are enforced even while dead or paused; fall timing and the
            // faces are not.
            if (!Ext.PlayerAlive() || Ext.Paused()) return;

            if (R.Get<bool>(player, "falling", false)) fallTimer += Time.deltaTime;
            else fallTimer = 0f;

            // Abyss: a long fall sends the faces to where you will land
            if (Ext.Zone == Zone.Abyss && fallTimer > 2.5f && DEN_Face.faceInstances != null && DEN_Face.faceInstances.Count > 0)
            {
                // Falls back to 20 m below the player when the 300 m ray, cast against every layer
                // and ignoring triggers, hits nothing.
                Vector3 landing = player.transform.position + Vector3.down * 20f;
                RaycastHit hit;
                if (Physics.Raycast(player.transform.position, Vector3.down, out hit, 300f, -1, QueryTriggerInteraction.Ignore))
                    landing = hit.point;
                // This runs on every frame of the fall, and the landing point is recomputed each
                // time, so the faces keep following it.
                foreach (var face in DEN_Face.faceInstances)
                {
                    if (face == null || face.dead) continue;
                    try { face.SetOverrideTargetPosition(landing); } catch { }
                }
                // The key changes with each 10 s window of game time, so this message can come
                // back once per window.
                Ext.DebugOnce("facefall" + Mathf.FloorToInt(Time.time / 10f), "Falling for 2.5 s in the Abyss: the faces head for your landing spot.");
            }
        }

        /// <summary>
        /// Takes the snapshot before the game's fall handling runs; __state carries it to
        /// Falling_Post.
        /// </summary>
        public static void Falling_Pre(ENT_Player __instance, out FallState __state)
        {
            __state = default(FallState);
            if (!Ext.IsOn() || __instance == null) return;
            __state = new FallState
            {
                falling = R.Get<bool>(__instance, "falling", false),
                dist = R.Get<float>(__instance, "curFallDistance", 0f),
                ignore = R.Get<float>(__instance, "ignoreFallDamageTime", 0f),
                valid = true
            };
        }

        public static void Falling_Post(ENT_Player __instance, FallState __state)
        {
            if (!__state.valid || __instance == null || __instance.dead) return;
            // only on landing
            if (!__state.falling || R.Get<bool>(__instance, "falling", false)) return;
            try
            {
                // The distance comes from the snapshot, as it stood before the call. A fall at or
                // above the zone limit kills, unless fall damage is being ignored, the player is
                // hanging, swimming or in noclip, or a revive is in progress.
                float limit = Ext.Zone == Zone.Abyss ? AbyssLethalFall : LethalFall;
                if (__state.dist < limit) return;
                if (__state.ignore > 0f || __instance.IsHanging() || __instance.IsSwimming() || R.Get<bool>(__instance, "noclip", false)) return;
                if (CL_GameManager.gMan != null && CL_GameManager.gMan.IsReviving()) return;
                Ext.Debug("Fell " + __state.dist.ToString("0.0") + " m (limit " + limit + " m): dead.");
                __instance.Kill("falling");
            }
            catch (System.Exception e) { Ext.LogOnce("fall", "Fall rule failed: " + e.Message); }
        }

        /// <summary>
        /// Edits the damage info in place. An instant death sets the amount to 99999; otherwise one
        /// multiplier is chosen. Knockback force is scaled separately in both cases.
        /// </summary>
        public static void Damage_Pre(ENT_Player __instance, Damageable.DamageInfo info)
        {
            if (info == null || !Ext.IsOn()) return;
            try
            {
                GameObject src;
                string desc = Ext.Describe(info, out src);
                GameEntity srcEnt = src != null ? src.GetComponentInParent<GameEntity>() : null;
                float before = info.amount;
                // A null type becomes an empty string so that the comparisons below do not throw.
                string type = (info.type ?? "").ToLowerInvariant();

                string kill = Instakill(type, desc, src, srcEnt);
                if (kill != null)
                {
                    info.amount = 99999f;
                    Ext.Debug("Instant death: " + kill + " (" + desc.Trim() + ")");
                }
                else
                {
                    // The first matching case wins; for example, 10 damage from a drone becomes
                    // 25. The last condition reads as srcEnt == null || (neither Denizen nor
                    // AIGameEntity), so only damage with no source entity, or one of another kind,
                    // reaches EnvMult; other entities keep x1.
                    float mult = 1f;
                    if (type == "falling") mult = 2.5f;
                    else if (srcEnt is DEN_Bloodbug && !desc.Contains("spit") && !desc.Contains("swarm")) mult = 2.5f;
                    else if (srcEnt is DEN_Drone) mult = 2.5f;
                    else if (srcEnt == null || !(srcEnt is Denizen) && !(srcEnt is AIGameEntity)) mult = EnvMult(type, desc);
                    info.amount *= mult;
                }

                // Knockback doubles while hanging and doubles again for blasts, gasbags or red
                // roaches, so both together give x4; this also applies on instant deaths.
                float push = 1f;
                if (__instance.IsHanging()) push *= 2f;
                if (desc.Contains("explo") || desc.Contains("gasbag") || SHB.SpawnRules.IsRedRoach(desc)) push *= 2f;
                if (push != 1f) info.force *= push;

                // Only changes to the amount are logged; a change to the force alone is silent.
                if (info.amount != before)
                    Ext.DebugOnce("dmg" + desc.GetHashCode(), "Damage " + before.ToString("0.##") + " -> " + info.amount.ToString("0.##") + " from: " + desc.Trim());
            }
            catch (System.Exception e) { Ext.LogOnce("pdmg", "EXTREME damage rule failed: " + e.Message); }
        }

        /// <summary>
        /// Returns a label for the log when the hit must kill outright, or null otherwise; the
        /// checks run in order, so Teeth wins over a crusher description.
        /// </summary>
        static string Instakill(string type, string desc, GameObject src, GameEntity srcEnt)
        {
            if (srcEnt is DEN_Teeth || type == "teeth") return "caught by Teeth";
            if (srcEnt is DEN_Face) return "caught by a Nightmare face";
            if (desc.Contains("crush")) return "crusher";
            // The laser rule applies only while Ext.Sub matches "delta"; a source under a
            // DEN_Deathwall counts even without "laser" in the description.
            if (Ext.Sub("delta"))
            {
                if (desc.Contains("laser") || src != null && src.GetComponentInParent<DEN_Deathwall>() != null)
                    return "Delta Labs laser";
            }
            return null;
        }

        /// <summary>
        /// A case-sensitive substring test; the key arrays are all lowercase.
        /// </summary>
        static bool HasAny(string s, string[] keys)
        {
            foreach (var k in keys)
                if (s.Contains(k)) return true;
            return false;
        }

        static float EnvMult(string type, string desc)
        {
            // Exempt types and steam return x1 before any zone rule, so poison in a hot zone is
            // not tripled. After that the first matching zone rule decides; for example, a Silos
            // description containing "spark" gives x3.
            if (type == "poison" || type == "hunger" || type == "nonlethal" || type == "drowned" || desc.Contains("steam")) return 1f;
            var zone = Ext.Zone;
            if (zone == Zone.Nest && Ext.Sub("hot zone", "hotzone", "hot-zone", "hot_zone")) return 3f;
            if (zone == Zone.Nest && Ext.Sub("infested") && HasAny(desc, Bio)) return 2.5f;
            if (zone == Zone.Abyss && Ext.Sub("deadman", "dead man", "handle")) return 2.5f;
            if (zone == Zone.Habitation && Ext.Sub("pier") && desc.Contains("fog")) return 3f;
            if (zone == Zone.Silos && HasAny(desc, Electric)) return 3f;
            return 1f;
        }

        /// <summary>
        /// Gives the grip boost only while the player is on the ground and not hanging, and only
        /// when the cooldown has passed.
        /// </summary>
        public static void BuddyUse_Post(Item item)
        {
            try
            {
                if (item == null || !Ext.IsOn() || !SHB.Buddy.IsBuddy(item)) return;
                var player = Ext.Player();
                if (player == null || player.dead || player.hands == null) return;
                if (!player.IsGrounded(false) || player.IsHanging()) return;
                if (Time.time - lastBuddyBoost < BuddyStaminaCooldown) return;
                // The cooldown is stamped before the boost, so a use where every hand is null
                // still starts it.
                lastBuddyBoost = Time.time;
                for (int i = 0; i < player.hands.Length; i++)
                {
                    if (player.hands[i] != null)
                        player.hands[i].AddGripStrength(player.GetCurrentGripStrengthTimer(i) * BuddyStaminaFraction);
                }
                Ext.Debug("Petted the Calming Buddy on the ground: +" + (BuddyStaminaFraction * 100f).ToString("0") + "% grip.");
            }
            catch (System.Exception e) { Ext.LogOnce("buddystam", "Buddy stamina failed: " + e.Message); }
        }

        public static void PerkScope_Pre()
        {
            perkScope++;
        }

        public static void PerkScope_Post()
        {
            // Clamped so that an unmatched Post cannot push the depth below zero.
            if (perkScope > 0) perkScope--;
        }

        public static bool AddPerk_Pre(Perk perk, ref Perk __result)
        {
            if (perk == null || !Ext.IsOn()) return true;
            // The id, title and name are joined and lowercased, so "amalgam" in any of them
            // matches.
            if (!(perk.id + " " + perk.title + " " + perk.name).ToLowerInvariant().Contains("amalgam")) return true;
            Ext.Debug("EXTREME: blocked perk " + perk.id + " (Amalgamator)");
            // Returning false skips the game's method, and the null __result becomes its return
            // value, so the perk is not added.
            __result = null;
            return false;
        }
    }
}
