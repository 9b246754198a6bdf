/*
 * Decides whether an entity counts as hostile and how it is tuned. For tests families in a fixed
 * order and returns at the first match, so an earlier branch wins over any later one that would
 * also match. It fills an EntityRule with Tune multipliers and named field overrides,
 * zone-dependent ExtraCopies, an Escalates flag and an optional Custom callback run on the spawned
 * entity. BoostHealth and ScaleExplosions are the helpers those callbacks use. A null result
 * leaves the entity untouched.
 */
using UnityEngine;

namespace ExtremeKnuckle
{
    public static class Rules
    {
        /// <summary>
        /// Plain case-sensitive substring test that returns true at the first key found in n, and
        /// false for an empty key list. Every key used here is lowercase, so uppercase letters in n
        /// never match.
        /// </summary>
        static bool Has(string n, params string[] keys) { for (int i = 0; i < keys.Length; i++) if (n.Contains(keys[i])) return true; return false; }

        /// <summary>
        /// After the exclusions, only Denizen or AIGameEntity instances count as hostile.
        /// </summary>
        public static bool IsHostile(GameEntity e)
        {
            if (e == null) return false;
            if (e is DEN_Roach || e is DEN_Critter || e is DEN_SlugGrub || e is DEN_Mother || e is DEN_EngravedDoor) return false;
            // Lowercasing lets the name checks below ignore case.
            string n = e.gameObject.name.ToLowerInvariant();
            if (n.Contains("roach") && !SHB.SpawnRules.IsRedRoach(n)) return false; // novel roach: leave it
            if (n.Contains("buddy")) return false;
            return e is Denizen || e is AIGameEntity;
        }

        /// <summary>
        /// Teeth, Vent Thing, Face, Hunter and Remains have their own branches earlier in For, so
        /// this list only decides the null result for the remaining types.
        /// </summary>
        static bool IsUnique(GameEntity e)
        {
            return e is DEN_Teeth || e is DEN_Hunter || e is DEN_Face || e is DEN_VentThing || e is DEN_Remains_Active
                || e is DEN_RatKing || e is DEN_Mother || e is DEN_Mask || e is DEN_Phage || e is DEN_Tracker
                || e is DEN_Pseudopod || e is DEN_SimpleChaseKiller;
        }

        public static EntityRule For(GameEntity e, string n, SHB.Zone z)
        {
            var r = new EntityRule();
            var t = r.Tune;

            // For Zone.None or Silos all four flags are false, so every zone-dependent value takes
            // its last alternative.
            bool nest = z == SHB.Zone.Nest, pipeworks = z == SHB.Zone.Pipeworks, habitation = z == SHB.Zone.Habitation, abyss = z == SHB.Zone.Abyss;

            // In the Nest a tick gets speed 2, drainDamage 3, maxBloodDrain 1.5 and 3 extra
            // copies. Elsewhere it gets speed 1.5 and drainDamage 2.
            if (e is DEN_Hopper_Tick) { r.Name = "tick roach"; t.Speed = nest ? 2f : 1.5f; t.Detect = 2f; t.Set("drainDamage", nest ? 3f : 2f); if (nest) { t.Set("maxBloodDrain", 1.5f); r.ExtraCopies = 3; } return r; }
            // The name test excludes "tick", so a tick-named entity that is not a DEN_Hopper_Tick
            // still skips this branch. Hoppers get 2 extra copies everywhere but Pipeworks.
            if (e is DEN_Hopper || (Has(n, "hopper") && !Has(n, "tick"))) { r.Name = "hopper roach"; t.Speed = 1.6f; t.Detect = 2f; t.Time = 0.5f; r.ExtraCopies = pipeworks ? 0 : 2; return r; }
            // This must stay above the DEN_Roach/DEN_Critter early return, or a red roach of those
            // types would get no rule. Its blasts grow 1.5× in radius while damage stays the same.
            if (SHB.SpawnRules.IsRedRoach(n)) { r.Name = "red roach"; t.Speed = 1.5f; r.Escalates = false; r.Custom = g => Rules.ScaleExplosions(g.gameObject, 1.5f, 1f); return r; }

            if (e is DEN_Roach || e is DEN_Critter || e is DEN_SlugGrub) return null;
            if (e is DEN_GantryTurret) { r.Name = "gantry turret"; t.Speed = 1.5f; t.Set("repositionTimerMin", 0.5f).Set("repositionTimerMax", 0.5f); return r; }
            if (e is DEN_Turret)     { r.Name = "turret"; r.Escalates = false; t.Set("lookSpeed", 2.5f).Set("shootDelay", 0.5f).Set("maxRange", 1.75f).Set("spinScanSpeed", 1.6f).Set("horizontalTurnSpeed", 2.5f).Set("verticalTurnSpeed", 2.5f); t.NoDamageField("damage"); r.Custom = g => Drones.OnTurret(g); return r; }
            if (e is DEN_Drone)      { r.Name = "drone"; t.Speed = 1.75f; t.Detect = 2f; t.Time = 0.5f; t.Set("chargeCooldown", 0.5f); return r; }
            if (e is DEN_Remains_Active) { r.Name = "Remains"; r.Escalates = false; t.Set("moveSpeed", 1.5f).Set("moveSpeedRand", 1.5f).Set("viewRadius", 2f).Set("scanDistance", 2f); return r; }
            if (e is DEN_EngravedDoor) { r.Name = "Engraved Door"; r.Escalates = false; t.Set("damage", 2f).Set("damageTime", 1f/1.5f).Set("pullForce", 1.5f).Set("lookForce", 1.5f).Set("lookFreq", 1.5f); r.Custom = g => Pressure.OnEngravedDoor(g); return r; }

            if (e is DEN_Teeth)   { r.Name = "Teeth"; r.Escalates = false; t.Set("aggressionRate", 2f).Set("attackDamage", 99999f).Set("jumpArcHeight", 1.5f); return r; } // the lunge one-shots
            if (e is DEN_VentThing) { r.Name = "Vent Thing"; r.Escalates = false; t.Set("activationDistance", 1.8f).Set("retreatTime", 0.4f).Set("finalStrikeSpeedMult", 1.5f).Set("handRetreatSpeed", 3f); return r; }
            if (e is DEN_Face)    { r.Name = "Nightmare face"; r.Escalates = false; t.Set("baseVelocityMult", 1.6f).Set("aggressionIncreaseRate", 2f).Set("commandSpeedMult", 1.6f); return r; }
            if (e is DEN_Hunter)  { r.Name = "Hunter"; r.Escalates = false; t.Set("startSpeed", 2.5f).Set("lurchSpeed", 2.5f).Set("turnSpeed", 2f).Set("stunTime", 0.35f).Set("freezeTime", 0.35f).Set("slamRecoveryRate", 2.5f).Set("collisionDamage", 3f).Set("trackPositionDistance", 2f); t.Detect = 2f; return r; }
            if (e is DEN_Strider) { r.Name = "strider"; r.Escalates = false; t.Set("speed", 1.8f).Set("acceleration", 1.8f).Set("turnSpeed", 1.5f); return r; }

            // Mother, Rat King, Mask and the other remaining unique types get no rule.
            if (IsUnique(e)) return null;

            // Spitter is tested before swarm, so a name holding both "spit" and "swarm" is tuned
            // as a spitter.
            if (e is DEN_Bloodbug || Has(n, "bloodbug")) {
                if (Has(n, "spit"))             { r.Name = "spitter bloodbug"; t.Detect = 2f; t.Time = 0.4f; t.Damage = 3f; t.Set("rangedAttackCooldown", 0.4f).Set("projectileShootDelay", 0.5f); r.ExtraCopies = nest ? 3 : 0; return r; }
                // Swarm size triples after spawn, so 4 becomes 12. The as-cast skips name-only
                // matches that are not swarm fliers.
                if (e is DEN_BasicDenizen_Flier_Swarm || Has(n, "swarm"))
                                                { r.Name = "swarm bloodbug"; t.Speed = 1.75f; t.Detect = 2f; t.Time = 0.5f; t.Damage = 3f; r.Custom = g => { var s = g as DEN_BasicDenizen_Flier_Swarm; if (s != null) s.swarmCount *= 3; }; return r; }
                r.Name = "bloodbug"; t.Speed = 1.7f; t.Detect = 2f; t.Time = 0.4f;
                return r;
            }
            if (Has(n, "sturge"))           { r.Name = "Sturge"; t.Detect = 2f; t.Time = 0.5714286f; t.NoDamageField("meleeAttackHitDamage"); return r; }
            // This comes before the barnacle branch, so a name holding both "zombie" and
            // "barnacle" is tuned as a zombie.
            if (e is DEN_Barnacle_Zombie || Has(n, "zombie")) {
                r.Name = Has(n, "security") ? "security barnacle zombie" : Has(n, "scientist") ? "scientist barnacle zombie" : "barnacle zombie";
                t.Speed = 1.9f; t.Time = 0.4f; t.Damage = 3f;
                if (Has(n, "scientist")) t.Detect = 2f;
                t.Set("timeToAttack", 0.4f);
                if (nest) r.ExtraCopies = 3;
                // The lambda captures n, so the security test reads the name given to For, not the
                // spawned object's name.
                r.Custom = g => { if (Has(n, "security")) Rules.BoostHealth(g, 1.5f); };
                return r;
            }
            if (e is DEN_Barnacle || Has(n, "barnacle")) {
                r.Name = "barnacle"; r.Escalates = false;
                // One range serves both attack and scan distance: 2 in the Nest and 1.6 elsewhere.
                float range = nest ? 2f : 1.6f;
                t.Set("attackDistance", range).Set("scanDistance", range).Set("damage", 3f).Set("attackRate", nest ? 0.3f : 0.5f).Set("tongueSpeed", nest ? 2.5f : 2f).Set("tongueRetractSpeed", 1.8f).Set("tongueAimTime", 0.6f).Set("pullStrength", 1.3f);
                return r;
            }
            // Extra copies are 2 in the Nest, 3 in Pipeworks and none elsewhere. Every explosion
            // on the spawned gasbag gets 2× radius and 3× damage.
            if (e is DEN_Gasbag || Has(n, "gasbag")) { r.Name = nest ? "vernal gasbag" : "gasbag"; t.Speed = nest ? 1.75f : 2f; t.Detect = 2f; t.Set("explodeDamage", 3f).Set("explodeForce", 2f); r.ExtraCopies = nest ? 2 : pipeworks ? 3 : 0; r.Custom = g => Rules.ScaleExplosions(g.gameObject, 2f, 3f); return r; }
            if (Has(n, "sprider", "spider"))  { r.Name = "Sprider"; t.Speed = 2f; t.Damage = 2.5f; t.Detect = 2f; t.Time = 0.4f; r.ExtraCopies = nest ? 4 : 0; return r; }
            if (Has(n, "aunt"))               { r.Name = "Grub Aunt"; t.Speed = 1.75f; t.Damage = 3f; t.Detect = 2f; r.ExtraCopies = nest ? 2 : 0; return r; }
            if (Has(n, "sister"))             { r.Name = "Grub Sister"; t.Speed = 1.5f; t.Time = 0.5f; t.Set("spotTime", 0.4f); return r; }
            if (Has(n, "myzont"))             { r.Name = "Myzont"; t.Speed = 1.75f; t.Time = 0.25f; t.Detect = 2f; t.Damage = 2.5f; t.Set("memoryLength", 2f); r.ExtraCopies = nest ? 2 : 0; return r; }
            if (e is DEN_Ravelin || Has(n, "ravelin")) { r.Name = "Ravelin"; t.Speed = 1.6f; t.Time = 0.5f; t.Damage = 3f; t.Detect = 1.75f; r.ExtraCopies = nest ? 1 : 0; return r; }

            // Only hostile entities reach the zone fallback. For example, an unmatched
            // DEN_BasicFlier in Habitation is named after its type, gets detect 1.75 and 2 extra
            // copies.
            if (!IsHostile(e)) return null;
            r.Name = e.GetType().Name;
            // no family matched: everything else rides the flat zone fallbacks.
            if (habitation) { t.Detect = 1.75f; if (e is DEN_BasicDenizen || e is DEN_BasicFlier || e is DEN_BasicNavigator || e is DEN_GiantRoach) r.ExtraCopies = 2; }
            else if (nest) { t.Time = 0.5f; t.Detect = 1.5f; }
            else if (abyss) { t.Detect = 1.5f; }
            return r;
        }

        static void BoostHealth(GameEntity g, float mult)
        {
            // Max and current health are scaled together, so the health fraction is kept: 80/100
            // at 1.5 becomes 120/150.
            g.maxHealth *= mult; g.health *= mult;
            // Hitboxes on inactive children are included.
            var hits = g.GetComponentsInChildren<ENT_Hitbox>(true);
            for (int i = 0; i < hits.Length; i++) { hits[i].maxHealth *= mult; hits[i].health *= mult; }
        }

        // Blast radii and damage are plain floats on the object's own explosion components.
        public static void ScaleExplosions(GameObject g, float radius, float damage)
        {
            if (g == null) return;
            // Scaling multiplies the existing values, so two calls compound: a radius factor of 2
            // applied twice gives 4×. Inactive children are included.
            var ex = g.GetComponentsInChildren<UT_Explosion>(true);
            for (int i = 0; i < ex.Length; i++) { ex[i].maxDistance *= radius; ex[i].damageMult *= damage; }
        }
    }
}
