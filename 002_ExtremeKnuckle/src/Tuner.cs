/*
 * Scales gameplay numbers on live game objects so creatures and world hazards become faster,
 * sharper-eyed and more punishing. Tuner reads an object's fields by reflection and multiplies
 * float fields whose names fall into speed, detection, time or damage groups according to a Tune,
 * recursing into nested game-assembly objects; ApplyPathfinding separately scales A* agent speed
 * fields. WorldTuner.Scan reads the current zone and sub-area from Ext, picks per-area
 * multipliers, then edits handholds, movers, spinners, force zones, timers, fire, explosions and
 * deathwalls in the loaded scene. Tuner caches field lists per type, and WorldTuner records
 * instance IDs so repeated scans do not compound until Reset is called.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using UnityEngine;

namespace ExtremeKnuckle
{
    // Per-behaviour speed/time/damage/detect multipliers. Only listed fields change.
    public class Tune
    {
        /// <summary>
        /// Each group multiplier applies only to fields whose names are in Tuner's matching set; a
        /// value of 1 leaves that group untouched.
        /// </summary>
        public float Speed = 1f, Detect = 1f, Time = 1f, Damage = 1f;
        /// <summary>
        /// Per-name overrides that win over both Skip and the group multipliers, even when the
        /// stored value is 1.
        /// </summary>
        public readonly Dictionary<string, float> Extra = new Dictionary<string, float>();
        /// <summary>
        /// Names listed here get multiplier 1 from every group, not just damage, unless Extra also
        /// lists them.
        /// </summary>
        public readonly HashSet<string> Skip = new HashSet<string>();

        public Tune Set(string field, float mult) { Extra[field] = mult; return this; }
        public Tune NoDamageField(string field) { Skip.Add(field); return this; }
        /// <summary>
        /// Apply returns early when this is true; Skip is not checked because skipping alone can
        /// change nothing.
        /// </summary>
        public bool IsNeutral { get { return Speed == 1f && Detect == 1f && Time == 1f && Damage == 1f && Extra.Count == 0; } }
    }

    // Generic component walker: scales documented behaviour fields (by name) on an
    // object and the nested game-assembly objects it holds.
    // Primitive edits only; every operation exception-guarded.
    public static class Tuner
    {
        /// <summary>
        /// Matched against exact field names with the default ordinal string comparison, so case
        /// must agree.
        /// </summary>
        static readonly HashSet<string> SpeedNames = new HashSet<string> {
            "speed","moveSpeed","moveSpeedMax","maxSpeed","flySpeed","flySpeedClamp","crawlSpeed",
            "runSpeed","chargeSpeed","walkSpeed","baseSpeed","startSpeed","speedMax","acceleration",
            "maxForce","lurchSpeed"
        };
        static readonly HashSet<string> DetectNames = new HashSet<string> {
            "sightDistance","viewRadius","scanDistance","activationDistance","maxRange","explodeDetectRadius"
        };
        static readonly HashSet<string> TimeNames = new HashSet<string> {
            "attackCooldown","attackRecovery","chargeCooldown","chargeWindup","reloadTime",
            "reloadRecoveryTime","attackStartDelay","attackSpinupDelay","shootDelay","rangedAttackCooldown",
            "projectileShootDelay","timeToAttack","chargeAttackDelay","chargeAttackBeginWait",
            "retreatTime","stunTime","freezeTime","spotTime"
        };
        static readonly HashSet<string> DamageNames = new HashSet<string> {
            "meleeAttackHitDamage","projectileDamage","damage","explodeDamage","collisionDamage","drainDamage","attackDamage","meleeStaminaDamage"
        };

        /// <summary>
        /// Only classes from the assembly that defines Denizen are recursed into.
        /// </summary>
        static readonly Assembly GameAsm = typeof(Denizen).Assembly;
        const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Filled lazily, one entry per distinct runtime type walked, and never cleared.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Fields(Type t) {
            FieldInfo[] f;
            if (fieldCache.TryGetValue(t, out f)) return f;
            var list = new List<FieldInfo>();
            // Collects declared fields level by level up the base chain, because GetFields without
            // DeclaredOnly omits private fields of base classes; stopping at MonoBehaviour or
            // object keeps Unity's own fields out.
            for (var c = t; c != null && c != typeof(object) && c != typeof(MonoBehaviour); c = c.BaseType)
                list.AddRange(c.GetFields(F | BindingFlags.DeclaredOnly));
            f = list.ToArray();
            fieldCache[t] = f;
            return f;
        }

        // Returns number of fields changed.
        public static int Apply(object target, Tune tune) {
            if (target == null || tune == null || tune.IsNeutral) return 0;
            // Reference identity so types that override Equals cannot hide distinct objects, and
            // so cycles stop.
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            return Walk(target, tune, seen, 0);
        }

        static int Walk(object o, Tune tune, HashSet<object> visited, int depth) {
            // The root is depth 0; floats are scaled down to depth 3 but recursion stops there.
            // The visited set prevents double scaling within one Apply, but separate Apply calls
            // on the same object compound.
            if (o == null || depth > 3 || !visited.Add(o)) return 0;
            int n = 0;
            foreach (var f in Fields(o.GetType())) {
                try {
                    var t = f.FieldType;
                    if (t == typeof(float)) {
                        float m = Mult(f.Name, tune);
                        // For example, Speed 1.5 on a field named moveSpeed holding 4 stores 6 and
                        // counts one change.
                        if (m != 1f) { f.SetValue(o, (float)f.GetValue(o) * m); n++; }
                    } else if (depth < 3 && IsWalkable(t)) {
                        var val = f.GetValue(o);
                        if (val == null) continue;
                        // Arrays also implement IList, so arrays and List<T> both take this
                        // branch; each element's runtime type is checked again since it may differ
                        // from the declared element type.
                        var list = val as System.Collections.IList;
                        if (list != null) {
                            foreach (var item in list)
                                if (item != null && IsWalkable(item.GetType())) n += Walk(item, tune, visited, depth + 1);
                        } else if (IsWalkable(val.GetType())) n += Walk(val, tune, visited, depth + 1);
                    }
                } catch {}
            }
            return n;
        }

        static bool IsWalkable(Type t) {
            // Strings, primitives, enums, Unity objects and delegates are never entered.
            if (t == null || t.IsPrimitive || t.IsEnum || t == typeof(string)) return false;
            if (typeof(UnityEngine.Object).IsAssignableFrom(t)) return false;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            // An array or List<T> is walkable only when its element type is.
            if (t.IsArray) return IsWalkable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsWalkable(t.GetGenericArguments()[0]);
            // Structs fail IsClass, so fields inside nested value types are not scaled.
            return t.IsClass && t.Assembly == GameAsm;
        }

        /// <summary>
        /// Priority is Extra, then Skip, then the speed, detect, time and damage sets in that
        /// order. For example, Speed 2 with Skip containing "speed" leaves a field named speed at
        /// 1.
        /// </summary>
        static float Mult(string name, Tune tune) {
            float m;
            if (tune.Extra.TryGetValue(name, out m)) return m;
            if (tune.Skip.Contains(name)) return 1f;
            if (tune.Speed != 1f && SpeedNames.Contains(name)) return tune.Speed;
            if (tune.Detect != 1f && DetectNames.Contains(name)) return tune.Detect;
            if (tune.Time != 1f && TimeNames.Contains(name)) return tune.Time;
            if (tune.Damage != 1f && DamageNames.Contains(name)) return tune.Damage;
            return 1f;
        }

        // Pathfinding agents from the A* package: their max speed and acceleration
        // are scaled. Only touched when the creature's speed differs.
        public static int ApplyPathfinding(GameObject g, float speed) {
            if (g == null || speed == 1f) return 0;
            int n = 0;
            // The true argument includes inactive children.
            foreach (var mb in g.GetComponentsInChildren<MonoBehaviour>(true)) {
                if (mb == null) continue;
                var t = mb.GetType();
                // Components are recognised by assembly name rather than by type reference.
                if (t.Assembly.GetName().Name != "AstarPathfindingProject") continue;
                foreach (var name in new[] { "maxSpeed", "maxAcceleration" }) {
                    // Looks up each name on the component's runtime type; a missing or non-float
                    // field is skipped without counting.
                    var f = t.GetField(name, F);
                    if (f != null && f.FieldType == typeof(float)) {
                        try { f.SetValue(mb, (float)f.GetValue(mb) * speed); n++; } catch {}
                    }
                }
            }
            return n;
        }

        sealed class ReferenceEqualityComparer : IEqualityComparer<object> {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public bool Equals(object a, object b) { return a == b; }
            public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }

    // World systems: handholds, moving platforms, spinners, force zones, hazard
    // timers and explosions are tuned per zone. Each object is tuned only once.
    public static class WorldTuner
    {
        /// <summary>
        /// Holds instance IDs of objects already tuned, shared by every pass in Scan.
        /// </summary>
        static readonly HashSet<int> done = new HashSet<int>();

        /// <summary>
        /// After clearing, the next Scan tunes every found object again, multiplying values that
        /// were already scaled.
        /// </summary>
        public static void Reset() { done.Clear(); }

        static bool First(UnityEngine.Object o) { return o != null && done.Add(o.GetInstanceID()); }

        /// <summary>
        /// Lowercased names of the component's object and up to three ancestors, each followed by a
        /// space, for keyword tests.
        /// </summary>
        static string Path(Component c) {
            var sb = new StringBuilder();
            var t = c.transform;
            for (int i = 0; i < 4 && t != null; i++, t = t.parent) sb.Append(t.name).Append(' ');
            return sb.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Plain substring test with no case folding, so keywords must be lowercase to match Path
        /// output.
        /// </summary>
        static bool Has(string s, params string[] k) {
            foreach (var w in k) if (s.Contains(w)) return true;
            return false;
        }

        static T[] All<T>() where T : UnityEngine.Object {
            // Inactive objects are excluded, so anything enabled later is only reached by a later
            // Scan.
            return UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        }

        public static void Scan() {
            SHB.Zone z = Ext.Zone;
            bool silos = z == SHB.Zone.Silos;
            bool pipes = z == SHB.Zone.Pipeworks;
            bool hab = z == SHB.Zone.Habitation;
            bool abyss = z == SHB.Zone.Abyss;
            bool nest = z == SHB.Zone.Nest;
            bool pier = hab && Ext.Sub("pier");
            bool delta = hab && Ext.Sub("delta");
            // deltaLab and deltaSec can both be true for one sub-area name.
            bool deltaLab = delta && Ext.Sub("anti", "gravity", "climb", "lab_0", "main");
            bool deltaSec = delta && Ext.Sub("security", "lobby");
            bool deck = abyss && Ext.Sub("deadman", "dead man", "handle");
            bool hot = nest && Ext.Sub("hot zone", "hotzone", "hot-zone", "hot_zone");
            bool infested = nest && Ext.Sub("infested");
            bool troughs = nest && Ext.Sub("feeding", "trough");

            // Generic timing compression for moving parts, one knob per biome.
            float devCompress = 1.5f;
            // Later assignments win; abyss and hab are different zones, and the hab line sets the
            // same 1.5 as the default.
            if (abyss) devCompress = 1.8f;
            if (pier) devCompress = 1.75f;
            if (hab && !pier) devCompress = 1.5f;

            // Hazard timer multiplier (below 1 = fires sooner).
            float ht = 1f;
            if (silos) ht = 0.5f;
            if (deck || infested || troughs) ht = 0.5f;
            if (hot) ht = 0.5f;
            // Min keeps any lower value; in Habitation no earlier rule fires, so ht becomes about
            // two thirds.
            if (hab) ht = Mathf.Min(ht, 0.6666667f);

            int n = 0;
            // One try covers all passes, so an exception abandons the remaining categories while
            // IDs already added to done stay recorded.
            try {
                // ---- breakable handholds ----
                foreach (var a in All<CL_Handhold_Breakable>()) {
                    if (First(a)) { a.maxHoldTime *= 0.5f; n++; }
                }

                // ---- timed handholds ----
                foreach (var h in All<CL_Handhold>()) {
                    if (h == null || h.modules == null) continue;
                    // Mixing a constant into the ID gives this pass its own key, so an object
                    // already recorded by another pass is still processed here.
                    if (!done.Add(h.GetInstanceID() ^ 0x1111)) continue;
                    foreach (var m in h.modules) {
                        var t = m as HandholdModule_Timer;
                        // Only timers that run while the handhold is held are halved.
                        if (t != null && t.onlyRunWhenHolding) { t.timer *= 0.5f; n++; }
                    }
                }

                // ---- path movers; elevators, doors and trains keep their pace ----
                foreach (var m in All<UT_PathMover>()) {
                    if (!First(m)) continue;
                    string p = Path(m);
                    bool safeMover = Has(p, "elevator", "lift", "door", "gate", "cage", "train", "tram", "cart");
                    if (safeMover) continue;
                    float mv = devCompress;
                    // Silo movers with crushing-machine names run at double speed, and their point
                    // waits and start wait are halved.
                    if (silos && Has(p, "crush", "press", "piston", "machine")) mv = 2f;
                    m.speed *= mv;
                    if (m.pathPoints != null)
                        foreach (var pt in m.pathPoints)
                            if (pt != null && (silos || deltaLab)) pt.waitTime *= (silos ? 0.5f : 0.6f);
                    if (silos) m.startWait *= 0.5f;
                    n++;
                }
                foreach (var m in All<UT_Platform>()) {
                    if (!First(m)) continue;
                    if (Has(Path(m), "elevator", "lift", "door", "gate", "cage")) continue;
                    // Delta security areas use 1.8; every other area uses the biome's devCompress.
                    R.Mul(m, "moveSpeed", deltaSec ? 1.8f : devCompress); n++;
                }
                foreach (var m in All<UT_Spin>()) {
                    if (!First(m)) continue;
                    string p = Path(m);
                    float spin = devCompress;
                    if (silos && Has(p, "fan")) spin = 2f;
                    // Checks run in order and the last match wins, so a path with "platform" in an
                    // area that is both deltaSec and deltaLab gets 1.5.
                    if (deltaSec && Has(p, "platform", "metal", "rotat")) spin = 1.8f;
                    if (deltaLab && Has(p, "platform", "float")) spin = 1.5f;
                    m.rotate *= spin; n++;
                }

                // ---- force zones and hazards ----
                foreach (var forceZone in All<UT_ForceZone>()) {
                    if (!First(forceZone)) continue;
                    string p = Path(forceZone);
                    // In silos every force zone is boosted; in the pipeworks only steam zones, and
                    // elsewhere none.
                    if (silos) { R.Mul(forceZone, "forceMult", 1.75f); n++; }
                    else if (pipes && Has(p, "steam")) { R.Mul(forceZone, "forceMult", 2.5f); n++; }
                }
                foreach (var t in All<UT_Timer>()) {
                    if (!First(t)) continue;
                    string p = Path(t);
                    // Only timers whose path names a hazard keyword are touched.
                    if (!Has(p, "crush", "press", "piston", "steam", "laser", "electr", "spark", "fire", "trap", "hazard", "flame")) continue;
                    float tmul = ht;
                    if (pipes && Has(p, "steam")) tmul = 0.5f;
                    // Multipliers of 1 or more are skipped, for example non-steam hazards in the
                    // pipeworks where ht stays 1.
                    if (tmul >= 1f) continue;
                    // Both the period and the initial delay shrink, so a 4 s timer with 0.5
                    // becomes 2 s.
                    t.time *= tmul; t.startDelay *= tmul; n++;
                }
                foreach (var t in All<UT_RandomTimer>()) {
                    if (!First(t)) continue;
                    string p = Path(t);
                    if (!Has(p, "crush", "press", "piston", "steam", "laser", "electr", "spark", "fire", "trap", "hazard", "flame")) continue;
                    float rmul = ht;
                    if (pipes && Has(p, "steam")) rmul = 0.5f;
                    if (rmul >= 1f) continue;
                    t.randomMin *= rmul; t.randomMax *= rmul; n++;
                }
                // Steam fire exposure lasts twice as long in the pipeworks.
                if (pipes) foreach (var f in All<UT_Fire>()) if (First(f) && Has(Path(f), "steam")) { f.fireTime *= 2f; n++; }
                // Explosions owned by a GameEntity keep their radius; silo explosions grow.
                foreach (var ex in All<UT_Explosion>()) {
                    if (First(ex)) {
                        // First has already recorded the explosion, so one owned by a GameEntity
                        // is never rechecked on later scans.
                        if (ex.GetComponentInParent<GameEntity>() != null) continue;
                        if (silos) { ex.maxDistance *= 2f; n++; }
                    }
                }
                // ---- Delta Labs laser-field sweep ----
                if (delta) foreach (var d in All<DEN_Deathwall>()) {
                    if (!First(d)) continue;
                    // Security areas double the sweep speed; other Delta areas use 2.2.
                    d.speed *= deltaSec ? 2f : 2.2f;
                    n++;
                    Ext.Debug("Delta Labs laser field sped up (" + d.name + ")");
                }
            } catch (Exception e) { Ext.LogOnce("world", "World rule failed: " + e.Message); }

            // Logs only when at least one object changed in this scan.
            if (n > 0) Ext.Debug("World: " + n + " hazards/moving parts tuned in " + Ext.Where);
        }
    }
}
