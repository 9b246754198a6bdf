/*
 * Installs Harmony prefixes, postfixes and finalizers on game methods and holds the handlers.
 * While the mode is on, these handlers change the run-setup menu, hard-mode checks, items, damage,
 * spawns, perks, buttons, hopper ticks, Teeth and the mass. ApplyAll runs once with the plugin's
 * Harmony instance and sends every hook through P. P counts results and turns a failed lookup or
 * patch into a warning, so a missing game method only switches off its own rule. Most handlers
 * return at once unless Mode.IsActive() is true, and many catch their own errors so a failing rule
 * does not break the game method it wraps. Some handlers share state: HandStamina and Melee pass
 * values from prefix to postfix through __state, and PlayerDamage_Pre hands the thread-static
 * hopperHit flag to PlayerDamage_Post.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SuperHardKnuckle
{
    internal static class Patches
    {
        /// <summary>
        /// Only P increments these, and ApplyAll reports them; nothing shown resets them.
        /// </summary>
        static int ok, failed;

        /// <summary>
        /// Each P call is independent, so a failure in one does not stop the ones after it.
        /// </summary>
        public static void ApplyAll(Harmony h)
        {
            // Handler names are strings that P resolves against this class, so renaming a handler
            // without updating its string makes that patch fail and be counted as failed.
            P(h, typeof(UI_GamemodeScreen_Panel), "FillSettings", null, "FillSettings_Pre", null, null);
            // Injection is attempted both here and in FillSettings, so the setting is added
            // whichever of the two menu paths runs first.
            P(h, typeof(UI_GamemodeScreen), "Initialize", new[] { typeof(M_Gamemode) }, "ScreenInit_Pre", null, null);

            // Never break the game's own menu, no matter what.
            P(h, typeof(UI_GamemodeSetting), "Initialize",
                new[] { typeof(GamemodeSetting), typeof(UI_GamemodeScreen_Panel) }, null, null, "SettingInit_Finalizer");
            // FillSettings also gets a prefix on the first line of this method; each P call adds
            // its own patch to the same method.
            P(h, typeof(UI_GamemodeScreen_Panel), "FillSettings", null, null, null, "FillSettings_Finalizer");

            // These four postfixes only ever turn a false answer into true, so while the mode is
            // on, forced rules and hard mode read as active.
            P(h, typeof(M_Gamemode), "HasActiveSetting", new[] { typeof(string) }, null, "HasActiveSetting_Post", null);
            P(h, typeof(M_Gamemode), "GetActiveSettings", Type.EmptyTypes, null, "GetActiveSettings_Post", null);
            P(h, typeof(M_Gamemode), "IsHardMode", Type.EmptyTypes, null, "ModeIsHard_Post", null);
            P(h, typeof(CL_GameManager), "IsHardmode", Type.EmptyTypes, null, "GameIsHard_Post", null);

            P(h, typeof(Trinket), "Activate", null, "Trinket_Activate_Pre", null, null);
            P(h, typeof(HandItem), "TryUse", Type.EmptyTypes, "HandItemUse_Pre", null, null);
            // Grub activation reuses HandItemUse_Pre, so it reports to Buddy.OnUse the same way a
            // TryUse does.
            P(h, typeof(HandItem_Buff_Grub), "Activate", Type.EmptyTypes, "HandItemUse_Pre", null, null);
            // A null argument list makes P match HandStamina by name alone.
            P(h, typeof(ENT_Player), "HandStamina", null, "HandStamina_Pre", "HandStamina_Post", null);

            P(h, typeof(ENT_Player), "Damage", new[] { typeof(Damageable.DamageInfo) }, "PlayerDamage_Pre", "PlayerDamage_Post", null);

            // Hit and charge hits both go through Melee_Pre and Melee_Post, so the hammer damage
            // boost exists only for the length of each call.
            P(h, typeof(HandItem_Melee), "Hit", Type.EmptyTypes, "Melee_Pre", "Melee_Post", null);
            P(h, typeof(HandItem_Melee), "OnChargeAttackHit", null, "Melee_Pre", "Melee_Post", null);

            P(h, typeof(SpawnTable.SpawnSettings), "RandomCheck", null, null, "RandomCheck_Post", null);
            P(h, typeof(UT_SpawnChance), "Check", Type.EmptyTypes, "SpawnChance_Pre", null, null);
            P(h, typeof(UT_EventChance), "Check", Type.EmptyTypes, "EventChance_Pre", null, null);
            P(h, typeof(UT_SpawnEntityByID), "Start", Type.EmptyTypes, "SpawnById_Pre", null, null);
            // Start and Spawn share SpawnById_Pre, so a component is registered whichever of the
            // two runs.
            P(h, typeof(UT_SpawnEntityByID), "Spawn", Type.EmptyTypes, "SpawnById_Pre", null, null);
            P(h, typeof(SpawnTable), "GetRandomSpawnObject", Type.EmptyTypes, "SpawnTable_Pre", null, null);

            P(h, typeof(ENT_Player), "AddPerk", null, "AddPerk_Pre", null, null);
            P(h, typeof(UT_ChamberLoader), "LeaveChamber", Type.EmptyTypes, null, "LeaveChamber_Post", null);
            P(h, typeof(UT_BranchGenerator), "MovePlayerIntoBranch", Type.EmptyTypes, "Branch_Pre", null, null);
            P(h, typeof(CL_GameManager), "SetGameFlag", null, "SetGameFlag_Pre", null, null);

            P(h, typeof(CL_Button), "Interact", Type.EmptyTypes, null, "Button_Post", null);
            // Both Interact overloads are hooked, so a press reaches Button_Post whichever
            // overload the game calls.
            P(h, typeof(CL_Button), "Interact", new[] { typeof(Clickable.InteractionInfo) }, null, "Button_Post", null);
            P(h, typeof(CL_HoldButton), "Update", Type.EmptyTypes, null, "HoldButton_Post", null);

            P(h, typeof(DEN_Hopper_Tick), "Damage", new[] { typeof(Damageable.DamageInfo) }, "Tick_Damage_Pre", null, null);
            P(h, typeof(DEN_Hopper_Tick), "Detach", Type.EmptyTypes, "Tick_Detach_Pre", null, null);
            // Kill is hooked on DEN_BasicDenizen and on Denizen; Tick_Kill_Pre itself lets
            // everything except ticks through.
            P(h, typeof(DEN_BasicDenizen), "Kill", new[] { typeof(string), typeof(Damageable.DamageInfo) }, "Tick_Kill_Pre", null, null);
            P(h, typeof(Denizen), "Kill", new[] { typeof(string), typeof(Damageable.DamageInfo) }, "Tick_Kill_Pre", null, null);

            P(h, typeof(DEN_Teeth), "Despawn", Type.EmptyTypes, "Teeth_Despawn_Pre", null, null);

            // If this patch fails, Plugin.Update sees MassPatched false and calls ApplyMass itself
            // each frame instead.
            MassPatched = P(h, typeof(DEN_DeathFloor), "Update", Type.EmptyTypes, "Mass_Update_Pre", null, null);

            Plugin.Log.LogInfo("Patches: " + ok + " applied, " + failed + " failed.");
        }

        /// <summary>
        /// When args is null the method is found by name only; otherwise the parameter types pick
        /// the overload. The transpiler slot is always null.
        /// </summary>
        static bool P(Harmony h, Type t, string method, Type[] args, string prefix, string postfix = null, string finalizer = null)
        {
            try
            {
                MethodInfo m = args == null ? AccessTools.Method(t, method) : AccessTools.Method(t, method, args);
                // A failed lookup becomes an exception here, so it is counted and logged through
                // the same catch as a failed Patch call.
                if (m == null) throw new MissingMethodException(t.Name, method);
                h.Patch(m,
                    prefix == null ? null : new HarmonyMethod(typeof(Patches), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix),
                    null,
                    finalizer == null ? null : new HarmonyMethod(typeof(Patches), finalizer));
                ok++;
                return true;
            }
            catch (Exception ex)
            {
                failed++;
                // The warning is the only trace of a failed patch, because the exception is
                // swallowed and false is returned.
                Plugin.Log.LogWarning("Could not patch " + t.Name + "." + method + ": " + ex.Message + " (that rule is off)");
                return false;
            }
        }

        // ---------------------------------------------------------- menu injection

        static void FillSettings_Pre(UI_GamemodeScreen_Panel __instance)
        {
            // Any error is logged under the key "fill" so that a failed injection never stops the
            // panel from filling.
            try { Mode.EnsureInjected(__instance.GetGamemode()); }
            catch (Exception ex) { Util.LogOnce("fill", "Inject failed: " + ex.Message); }
        }

        /// <summary>
        /// A Harmony finalizer returns the exception to rethrow or null to swallow it. Only a
        /// failure while building this mod's own setting is swallowed, and Mode.Broken records
        /// that.
        /// </summary>
        static Exception SettingInit_Finalizer(Exception __exception, GamemodeSetting setting)
        {
            if (__exception == null) return null;
            // A failure on any other setting is passed through unchanged.
            if (setting == null || setting.id != Mode.SettingId) return __exception;
            Plugin.Log.LogError("SUPER HARD button failed to build, removing it so the menu keeps working: " + __exception);
            Mode.Broken = true;
            return null;
        }

        /// <summary>
        /// The exception is always rethrown. When the setting is present and not already marked
        /// broken, it is also marked broken and removed, and the !Broken test stops the removal
        /// from running again.
        /// </summary>
        static Exception FillSettings_Finalizer(Exception __exception)
        {
            if (__exception != null && !Mode.Broken && Mode.Setting != null)
            {
                Plugin.Log.LogError("Run setup crashed with SUPER HARD added, removing it: " + __exception);
                Mode.Broken = true;
                Mode.RemoveEverywhere();
            }
            return __exception;
        }

        /// <summary>
        /// This does the same injection as FillSettings_Pre before the screen initializes, with its
        /// own log key.
        /// </summary>
        static void ScreenInit_Pre(M_Gamemode mode)
        {
            try { Mode.EnsureInjected(mode); }
            catch (Exception ex) { Util.LogOnce("init", "Inject failed: " + ex.Message); }
        }

        /// <summary>
        /// True only for a non-null id other than the mod's own setting that is in HardIds while
        /// ForceHardMode is on, or in SurvivalIds while ForceSurvival is on. For example, an id
        /// found only in HardIds gives false once ForceHardMode is off.
        /// </summary>
        static bool ForcedId(string id)
        {
            return id != null && id != Mode.SettingId &&
                ((Cfg.ForceHardMode.Value && Mode.HardIds.Contains(id)) ||
                 (Cfg.ForceSurvival.Value && Mode.SurvivalIds.Contains(id)));
        }

        // While our mode is on, the forced hard rules count as active too.
        static void HasActiveSetting_Post(M_Gamemode __instance, string id, ref bool __result)
        {
            // While Mode.InCheck is set, the game's own answer is returned untouched; a true
            // result is never lowered.
            if (__result || Mode.InCheck || !ForcedId(id)) return;
            if (Mode.IsOnFor(__instance)) __result = true;
        }

        static void GetActiveSettings_Post(M_Gamemode __instance, ref List<GamemodeSetting> __result)
        {
            if (Mode.InCheck || __instance == null || __instance.gamemodeSettings == null) return;
            if (!Mode.IsOnFor(__instance)) return;
            // The result is copied rather than edited in place, so the list object the game
            // returned is not changed. Forced settings are appended in gamemodeSettings order and
            // are skipped if already listed.
            var list = __result != null ? new List<GamemodeSetting>(__result) : new List<GamemodeSetting>();
            foreach (GamemodeSetting s in __instance.gamemodeSettings)
                if (s != null && ForcedId(s.id) && !list.Contains(s)) list.Add(s);
            __result = list;
        }

        // Our mode counts as a hard run.
        static void ModeIsHard_Post(M_Gamemode __instance, ref bool __result)
        {
            // This checks a specific gamemode through IsOnFor, while GameIsHard_Post below relies
            // on the global Mode.IsActive().
            if (!__result && Cfg.ForceHardMode.Value && !Mode.InCheck && Mode.IsOnFor(__instance)) __result = true;
        }

        static void GameIsHard_Post(ref bool __result)
        {
            if (!__result && Cfg.ForceHardMode.Value && !Mode.InCheck && Mode.IsActive()) __result = true;
        }

        // ------------------------------------------------------------- items

        static bool Trinket_Activate_Pre(Trinket __instance)
        {
            // Returning false skips Activate. A trinket still activates if it is binding, if Buddy
            // is granting it, or if the mode is off.
            if (__instance == null || __instance.isBinding || Buddy.Granting || !Mode.IsActive()) return true;
            Util.Debug("Trinket blocked: " + __instance.title);
            return false;
        }

        static void HandItemUse_Pre(HandItem __instance)
        {
            if (__instance == null || !Mode.IsActive()) return;
            // Errors from Buddy.OnUse are ignored so that the item use itself still runs.
            try { Buddy.OnUse(__instance.item); } catch { }
        }

        static void HandStamina_Pre(ENT_Player.Hand curhand, out float __state)
        {
            // -1 marks a null hand, and the postfix skips on any negative state.
            __state = curhand != null ? curhand.gripStrength : -1f;
        }

        /// <summary>
        /// The postfix compares the grip left by the game's own drain with a minimum drain of full
        /// grip over HangSeconds, and keeps whichever is lower.
        /// </summary>
        static void HandStamina_Post(ENT_Player __instance, ENT_Player.Hand curhand, float __state)
        {
            if (__state < 0 || curhand == null || !Mode.IsActive()) return;
            try
            {
                if (!curhand.IsHanging()) return;
                if (PlayerRules.HasInfiniteStamina(__instance)) return;
                float max = curhand.GetGripStrengthMax();
                // A non-positive maximum would make the drain meaningless, so the rule is skipped.
                if (max <= 0) return;
                // Example: max 100, HangSeconds 4, deltaTime 0.02 gives a drain of 0.5, so a start
                // of 80 targets 79.5. The 0.25 floor keeps a zero or tiny setting from dividing by
                // zero or emptying grip at once.
                float target = __state - max / Mathf.Max(0.25f, Cfg.HangSeconds.Value) * Time.deltaTime;
                // Grip is only ever lowered, never raised, and it never goes below 0.
                if (curhand.gripStrength > target) curhand.gripStrength = Mathf.Max(0f, target);
            }
            catch (Exception ex) { Util.LogOnce("stam", "Grip drain failed: " + ex.Message); }
        }

        // -------------------------------------------------------------- damage

        [ThreadStatic] static bool hopperHit;

        /// <summary>
        /// The flag is cleared before anything else, so each flagged hit triggers at most one Kill,
        /// and a player who is already dead is not killed again.
        /// </summary>
        static void PlayerDamage_Post(ENT_Player __instance)
        {
            if (!hopperHit) return;
            hopperHit = false;
            if (__instance == null || __instance.dead) return;
            Util.Debug("Hopper roach hit - instant death.");
            try { __instance.Kill("hopper", Damageable.DamageInfo.CreateDamageInfo(99999f, "hopper")); }
            catch (Exception ex) { Util.LogOnce("hopkill", "Hopper kill failed: " + ex.Message); }
        }

        /// <summary>
        /// Clearing first stops a flag left by an earlier hit from leaking into this one. The info
        /// object is changed in place, so the game's damage code sees the new amount.
        /// </summary>
        static void PlayerDamage_Pre(Damageable.DamageInfo info)
        {
            hopperHit = false;
            if (info == null || !Mode.IsActive()) return;
            try
            {
                // The source entity's object takes priority over sourceObject when both exist.
                GameObject src = info.sourceEntity != null ? info.sourceEntity.gameObject : info.sourceObject;
                // Lowercased text made of the object name, root name, damage type and tags, which
                // the zone rules below search by substring.
                string desc = ((src != null ? src.name + " " + src.transform.root.name : "") + " " +
                               info.type + " " + (info.tags != null ? string.Join(" ", info.tags.ToArray()) : "")).ToLowerInvariant();
                Zone z = Zones.Current;
                float before = info.amount;

                // Exact class check only: ticks don't count as hoppers here.
                if (src != null && Cfg.HopperInstakill.Value)
                {
                    // A hopper qualifies if it is exactly DEN_Hopper, or a subclass other than a
                    // tick whose object name contains "hopper".
                    var hopper = src.GetComponentInParent<DEN_Hopper>();
                    if (hopper != null && !(hopper is DEN_Hopper_Tick) &&
                        (hopper.GetType() == typeof(DEN_Hopper) ||
                         hopper.gameObject.name.ToLowerInvariant().Contains("hopper")))
                    {
                        info.amount = 99999f;
                        hopperHit = true;
                    }
                }

                // Zone multipliers come after the instakill and stack on it, so a sturge-named
                // hopper hit in Silos scales 99999 as well.
                if (z == Zone.Silos && desc.Contains("sturge")) info.amount *= Cfg.SturgeDamageMult.Value;
                if (z == Zone.Pipeworks && desc.Contains("steam")) info.amount *= Cfg.SteamDamageMult.Value;
                if (z == Zone.Habitation && (desc.Contains("turret") ||
                    (src != null && (src.GetComponentInParent<DEN_Turret>() != null || src.GetComponentInParent<DEN_GantryTurret>() != null))))
                    info.amount *= Cfg.TurretDamageMult.Value;

                // Only changed hits are logged, once per distinct description text.
                if (info.amount != before)
                    Util.DebugOnce("dmg" + desc, "Damage " + before + " -> " + info.amount + " from: " + desc);
            }
            catch (Exception ex) { Util.LogOnce("pdmg", "Damage rule failed: " + ex.Message); }
        }

        /// <summary>
        /// Counts only the exact HandItem_Melee type, not a ban hammer, whose object name contains
        /// "hammer".
        /// </summary>
        static bool IsHammer(HandItem_Melee m)
        {
            return m != null && m.GetType() == typeof(HandItem_Melee) && !m.banHammer &&
                   m.gameObject.name.ToLowerInvariant().Contains("hammer");
        }

        static void Melee_Pre(HandItem_Melee __instance, out Vector2 __state)
        {
            // NaN in the state means nothing was changed, so Melee_Post restores nothing.
            __state = new Vector2(float.NaN, float.NaN);
            if (!IsHammer(__instance) || !Mode.IsActive()) return;
            // The original values are saved so the postfix can put them back; without that, damage
            // would multiply again on every hit.
            __state = new Vector2(__instance.damage, __instance.chargeAttackDamage);
            __instance.damage *= Cfg.HammerDamageMult.Value;
            __instance.chargeAttackDamage *= Cfg.HammerDamageMult.Value;
        }

        static void Melee_Post(HandItem_Melee __instance, Vector2 __state)
        {
            if (float.IsNaN(__state.x) || __instance == null) return;
            __instance.damage = __state.x;
            __instance.chargeAttackDamage = __state.y;
        }

        // --------------------------------------------------------- spawn luck

        static void RandomCheck_Post(SpawnTable.SpawnSettings __instance, ref bool __result)
        {
            // SpawnRules.Decide gets the game's spawn roll by ref and may overwrite it.
            if (__instance == null || !Mode.IsActive()) return;
            try { SpawnRules.Decide(__instance, ref __result); }
            catch (Exception ex) { Util.LogOnce("rc", "Spawn rule failed: " + ex.Message); }
        }

        static void SpawnChance_Pre(UT_SpawnChance __instance)
        {
            if (!Mode.IsActive()) return;
            // Components register just before their chance check, with an empty description;
            // UT_EventChance registers its successEvent instead of onSuccess.
            try { SpawnRules.RegisterComponent(__instance, __instance.spawnSettings, __instance.onSuccess, ""); }
            catch { }
        }

        static void EventChance_Pre(UT_EventChance __instance)
        {
            if (!Mode.IsActive()) return;
            try { SpawnRules.RegisterComponent(__instance, __instance.spawnSettings, __instance.successEvent, ""); }
            catch { }
        }

        static void SpawnById_Pre(UT_SpawnEntityByID __instance)
        {
            if (!Mode.IsActive()) return;
            try
            {
                // The description joins the spawn id with SpawnRules' text for that prefab in the
                // component's database.
                string desc = __instance.idToSpawn + " " + SpawnRules.PrefabDescription(__instance.idToSpawn, __instance.customDatabase);
                SpawnRules.RegisterComponent(__instance, __instance.spawnSettings, null, desc);
            }
            catch { }
        }

        static void SpawnTable_Pre(SpawnTable __instance)
        {
            if (!Mode.IsActive()) return;
            try { SpawnRules.RegisterTable(__instance); }
            catch { }
        }

        // ------------------------------------------------------------ cavity

        static bool AddPerk_Pre(Perk perk, ref Perk __result)
        {
            // Returning false with a null result skips AddPerk, so no perk is added. The match is
            // made on id, title and name together.
            if (perk == null || !Cfg.CavityRoute.Value || !Mode.IsActive()) return true;
            if (!CavityRoute.IsAmalgam(perk.id + " " + perk.title + " " + perk.name)) return true;
            Util.Debug("No Amalgamator on Super Hard: blocked perk " + perk.id);
            __result = null;
            return false;
        }

        static void LeaveChamber_Post(UT_ChamberLoader __instance)
        {
            if (!Mode.IsActive()) return;
            Util.Debug("Left chamber via " + (__instance != null ? __instance.gameObject.name : "?"));
            // CavityRoute.OnChamberLeft runs after every LeaveChamber call while the mode is on.
            CavityRoute.OnChamberLeft();
        }

        static void Branch_Pre(UT_BranchGenerator __instance)
        {
            if (!Mode.IsActive() || __instance == null) return;
            Util.Debug("Moving into branch from " + __instance.gameObject.name +
                       " (level " + (__instance.currentLevel != null ? __instance.currentLevel.levelName : "?") + ")");
        }

        static void SetGameFlag_Pre(string name, bool state)
        {
            // The route's own flag is not fed back into CavityRoute.OnFlag.
            if (!Mode.IsActive() || name == CavityRoute.Flag) return;
            // Flags starting with "unlock_" are left out of the log but are still passed to
            // OnFlag.
            if (!name.StartsWith("unlock_"))
                Util.DebugOnce("flag" + name + state, "Game flag set: " + name + " = " + state + "   [" + Zones.Where + "]");
            CavityRoute.OnFlag(name, state);
        }

        // ------------------------------------------------------------- timers

        static void Button_Post(CL_Button __instance)
        {
            // Only buttons whose hasBeenPressed is true after Interact report to Timers.
            if (__instance == null || !__instance.hasBeenPressed || !Mode.IsActive()) return;
            try { Timers.OnButtonPressed(__instance); } catch { }
        }

        static void HoldButton_Post(CL_HoldButton __instance)
        {
            // Being an Update postfix, this calls Timers.OnButtonPressed on every frame in which a
            // Nest hold button has hasFinished set.
            if (__instance == null || !__instance.hasFinished || Zones.Current != Zone.Nest || !Mode.IsActive()) return;
            try { Timers.OnButtonPressed(__instance); } catch { }
        }

        // -------------------------------------------------------------- nest

        static readonly AccessTools.FieldRef<DEN_Hopper_Tick, bool> tickAttached = Util.SafeFieldRef<DEN_Hopper_Tick, bool>("isAttached");
        static readonly AccessTools.FieldRef<DEN_Hopper_Tick, float> tickDrained = Util.SafeFieldRef<DEN_Hopper_Tick, float>("currentBloodDrained");
        /// <summary>
        /// Each field reference can be null; TickStillSucking then returns false, which switches
        /// off every tick rule below.
        /// </summary>
        static readonly AccessTools.FieldRef<DEN_Hopper_Tick, GameEntity> tickTarget = Util.SafeFieldRef<DEN_Hopper_Tick, GameEntity>("attachTarget");

        /// <summary>
        /// True only when TicksHoldOn is on, the tick is attached to a living ENT_Player, the game
        /// is not over, and drained blood is below maxBloodDrain. Any error counts as false, so the
        /// game goes back to its normal behaviour.
        /// </summary>
        static bool TickStillSucking(DEN_Hopper_Tick t)
        {
            if (t == null || !Cfg.TicksHoldOn.Value || tickAttached == null || tickDrained == null) return false;
            try
            {
                if (!tickAttached(t)) return false;
                var p = (tickTarget != null ? tickTarget(t) : null) as ENT_Player;
                if (p == null || p.dead || CL_GameManager.isDead()) return false;
                return tickDrained(t) < t.maxBloodDrain;
            }
            catch { return false; }
        }

        /// <summary>
        /// Skipping Damage with a false result makes ticks take no damage anywhere in the Nest, and
        /// elsewhere only while they are still feeding.
        /// </summary>
        static bool Tick_Damage_Pre(DEN_Hopper_Tick __instance, ref bool __result)
        {
            if (!Mode.IsActive()) return true;
            if (Zones.Current != Zone.Nest && !TickStillSucking(__instance)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// A feeding tick refuses to detach, with one log line per tick instance.
        /// </summary>
        static bool Tick_Detach_Pre(DEN_Hopper_Tick __instance)
        {
            if (!Mode.IsActive() || !TickStillSucking(__instance)) return true;
            Util.DebugOnce("tickhold" + __instance.GetInstanceID(), "Tick won't let go until it's full.");
            return false;
        }

        static bool Tick_Kill_Pre(Denizen __instance)
        {
            // Non-tick denizens always die normally; a tick dies only once it has stopped feeding.
            if (!Mode.IsActive() || !(__instance is DEN_Hopper_Tick t)) return true;
            return !TickStillSucking(t);
        }

        /// <summary>
        /// In Habitation, Teeth may despawn only while the player's visibility is below
        /// HiddenVisibility. Example: with a threshold of 0.3, a visibility of 0.2 lets it leave
        /// and 0.5 keeps it.
        /// </summary>
        static bool Teeth_Despawn_Pre()
        {
            if (!Cfg.TeethStaysUntilHidden.Value || !Mode.IsActive() || Zones.Current != Zone.Habitation) return true;
            ENT_Player p = Util.Player();
            if (p == null || p.dead || CL_GameManager.isDead()) return true;
            float vis = 1f;
            // If visibility can't be read, despawning is allowed.
            try { vis = p.GetVisibility(); } catch { return true; }
            if (vis < Cfg.HiddenVisibility.Value) { Util.Debug("Hidden (visibility " + vis.ToString("0.00") + ") - Teeth may leave."); return true; }
            Util.DebugOnce("teethstay", "Teeth tried to leave but you're not hidden (visibility " + vis.ToString("0.00") + ").");
            return false;
        }

        // --------------------------------------------------------------- silos

        static void Mass_Update_Pre(DEN_DeathFloor __instance)
        {
            // The multiplier is set again on every DeathFloor update.
            ApplyMass(__instance);
        }

        internal static bool MassPatched;

        /// <summary>
        /// The mass speed is set to an absolute value on each call. Most zones use MassSpeedMult,
        /// and Silos multiplies in SilosMassMult.
        /// </summary>
        internal static void ApplyMass(DEN_DeathFloor __instance)
        {
            if (__instance == null || !Mode.IsActive()) return;
            float want = Cfg.MassSpeedMult.Value;
            if (Zones.Current == Zone.Silos) want *= Cfg.SilosMassMult.Value;
            else if (Zones.Current == Zone.Nest && Zones.NestLastSection)
            {
                // These levels already slow the mass down, so try to end up at a net 1x.
                float mult = 1f;
                // Values of 0.05 or less are ignored and treated as 1.
                if (CL_EventManager.currentSubregion != null && CL_EventManager.currentSubregion.massSpeedMult > 0.05f)
                    mult *= CL_EventManager.currentSubregion.massSpeedMult;
                if (CL_EventManager.currentLevel != null && CL_EventManager.currentLevel.massSpeedMult > 0.05f)
                    mult *= CL_EventManager.currentLevel.massSpeedMult;
                // Example: a subregion at 0.5 and a level at 0.8 give 0.4, so want is 2.5 and the
                // net speed is 1. Within 0.01 of 1, no correction is applied. The global
                // MassSpeedMult is not used here.
                want = Mathf.Abs(mult - 1f) > 0.01f ? 1f / mult : 1f;
            }
            try { __instance.SetUpdateSpeedMultiplier(want); }
            catch (Exception ex) { Util.LogOnce("mass", "Mass speed failed: " + ex.Message); }
        }
    }
}
