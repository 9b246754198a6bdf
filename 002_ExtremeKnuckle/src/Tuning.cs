/*
 * Tunes each newly seen game entity once according to its matching rule. Scan walks a snapshot of
 * all entities and passes each instance ID it hasn't seen before to OnNew. OnNew gets the rule
 * from Rules.For, makes extra copies of originals, scales speed by the zone bonus and applies the
 * tuning, then tags the object. Copies are capped per area, and the area is taken from the current
 * place name. The last hostiles seen are kept for other code to use.
 */
using System;
using System.Collections.Generic;
using static ExtremeKnuckle.SHB;
using UnityEngine;

namespace ExtremeKnuckle
{
    /// <summary>Marks an entity that has already been tuned.</summary>
    public class ExtremeTag : MonoBehaviour { }

    /// <summary>How to tune one entity type.</summary>
    public class EntityRule
    {
        public string Name;
        public int ExtraCopies;
        public Action<GameEntity> Custom;
        public Tune Tune = new Tune();
        /// <summary>Whether the zone escalation bonus is added to its speed.</summary>
        public bool Escalates = true;
    }

    public static class EntityTuner
    {
        /// <summary>
        /// Instance IDs handled since the last Reset, so each object goes through OnNew at most
        /// once.
        /// </summary>
        static readonly HashSet<int> seen = new HashSet<int>();
        static string lastWhere = "";
        static int copiesThisSubregion;
        const int MaxCopiesPerSubregion = 90;
        /// <summary>
        /// A pending bonus is used up by the next original hostile with non-negative ExtraCopies,
        /// even when the 50% roll then fails.
        /// </summary>
        public static bool PendingBonusCopy;
        public static readonly List<GameEntity> RecentHostiles = new List<GameEntity>();

        public static void Reset()
        {
            seen.Clear(); copiesThisSubregion = 0; lastWhere = ""; PendingBonusCopy = false; RecentHostiles.Clear();
        }

        /// <summary>Adds tuning and copies to every new entity of a known type.</summary>
        public static void Scan()
        {
            var all = GameEntity.entities;
            if (all == null) return;
            string where = Ext.Where;
            if (where != lastWhere) { lastWhere = where; copiesThisSubregion = 0; }
            // Iterating a copy keeps changes to the live collection during OnNew from breaking the
            // loop.
            var snapshot = all.ToArray();
            foreach (var e in snapshot)
            {
                if (e == null || e is ENT_Player) continue;
                var g = e.gameObject;
                if (g == null) continue;
                // Copies have new instance IDs, so a later Scan picks them up too; IsClone then
                // keeps them from making copies of their own.
                if (!seen.Add(g.GetInstanceID())) continue;
                try { OnNew(e); }
                catch (Exception ex) { Ext.LogOnce("ent" + e.GetType().Name, "EXTREME rule for " + e.GetType().Name + " failed: " + ex.Message); }
            }
            // Dead or destroyed hostiles are removed once per scan.
            RecentHostiles.RemoveAll(x => x == null || x.dead);
        }

        static void OnNew(GameEntity e)
        {
            var g = e.gameObject;
            if (Chaser.Is(g)) return;
            // Instantiate clones components, so a copy of an already tagged object arrives tagged
            // and is neither copied nor tuned again. MakeCopies runs before the tag is added, so
            // fresh copies are untagged and still get tuned.
            bool tagged = g.GetComponent<ExtremeTag>() != null;
            bool clone = EntityRules.IsClone(g);
            string type = e.GetType().Name;
            string name = g.name.ToLowerInvariant();
            var rule = Rules.For(e, name, Ext.Zone);
            if (rule == null) return;

            // Only untagged originals make copies, so copies never multiply themselves.
            if (!clone && !tagged)
            {
                int copies = rule.ExtraCopies;
                if (PendingBonusCopy && copies >= 0 && Rules.IsHostile(e))
                {
                    PendingBonusCopy = false;
                    if (UnityEngine.Random.value < 0.5f) { copies += 1; Ext.Debug("Anti-camping bonus copy for " + g.name); }
                }
                if (copies > 0) MakeCopies(e, copies, rule.Name);
            }

            if (!tagged)
            {
                var tune = rule.Tune;
                if (rule.Escalates)
                {
                    float bonus = Ext.EscalationBonus();
                    if (bonus > 0f)
                    {
                        // A new Tune is built so the shared rule's Tune is not changed. For
                        // example, Speed 1.2 in Habitation becomes 1.2 × 1.2 = 1.44, and Extra and
                        // Skip are copied across.
                        var t2 = new Tune { Speed = tune.Speed * (1f + bonus), Detect = tune.Detect, Time = tune.Time, Damage = tune.Damage };
                        foreach (var kv in tune.Extra) t2.Extra[kv.Key] = kv.Value;
                        foreach (var s in tune.Skip) t2.Skip.Add(s);
                        tune = t2;
                    }
                }
                int changed = Tuner.Apply(e, tune);
                if (e is AIGameEntity ai) { var _ = ai.sight; }
                changed += Tuner.ApplyPathfinding(g, tune.Speed);
                if (rule.Custom != null) rule.Custom(e);
                // The tag is added after tuning, so any object cloned from this one later skips
                // tuning.
                g.AddComponent<ExtremeTag>();
                Ext.DebugOnce("tune" + rule.Name + Ext.Zone, "Tuned " + rule.Name + " (" + g.name + ", " + type + ") in " + Ext.Zone + ": speed x" + tune.Speed.ToString("0.##") + ", detection x" + tune.Detect.ToString("0.##") + ", timing x" + tune.Time.ToString("0.##") + ", damage x" + tune.Damage.ToString("0.##") + " (" + changed + " fields)");
            }

            if (Rules.IsHostile(e)) RecentHostiles.Add(e);
            if (e is DEN_Strider strider) Striders.Track(strider);
        }

        /// <summary>Extra copies right next to a source, capped per area.</summary>
        public static void MakeCopies(GameEntity e, int count, string why)
        {
            if (copiesThisSubregion >= MaxCopiesPerSubregion)
            { Ext.DebugOnce("cap" + lastWhere, "Extra-copy cap reached for this area (" + MaxCopiesPerSubregion + ")."); return; }
            // Count is cut to the room left under the cap; with 88 copies already made, a request
            // for 5 makes 2.
            count = Mathf.Min(count, MaxCopiesPerSubregion - copiesThisSubregion);
            var g = e.gameObject;
            var t = e.transform;
            int made = 0;
            for (int i = 0; i < count; i++)
            {
                try
                {
                    var p = Util.NearbySpot(t);
                    var c = UnityEngine.Object.Instantiate(g, p, t.rotation, t.parent);
                    c.name = g.name;
                    // Each copy takes on the source's own active flag.
                    c.SetActive(g.activeSelf);
                    EntityRules.MarkSpawned(c);
                    made++;
                }
                catch (Exception ex) { Ext.LogOnce("copy" + why, "Copy of " + why + " failed: " + ex.Message); break; }
            }
            copiesThisSubregion += made;
            if (made > 0) Ext.Debug("+" + made + " " + why + " (" + g.name + ") in " + Ext.Zone);
        }

        /// <summary>A copy of this object between min and max metres from the player.</summary>
        public static GameObject SpawnNearPlayer(GameObject source, float min, float max, string why)
        {
            if (source == null) return null;
            if (!Util.SpotAroundPlayer(min, max, out var pos)) return null;
            // The copy is parented to the source's parent and always activated, whatever the
            // source's state.
            var g = UnityEngine.Object.Instantiate(source, pos, Quaternion.identity, source.transform.parent);
            g.name = source.name;
            g.SetActive(true);
            EntityRules.MarkSpawned(g);
            Ext.Debug(why + ": " + source.name + " at " + pos);
            return g;
        }
    }
}
