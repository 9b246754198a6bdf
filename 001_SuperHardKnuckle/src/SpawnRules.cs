/*
 * Builds a lookup from each spawn-settings object to a lower-cased text describing its owner, then
 * uses substring tests on that text to override the spawn roll. Owners come from three sources.
 * RegisterAssetOwners covers asset database entries and overwrites earlier entries.
 * RegisterComponent and RegisterTable fill in only settings not yet known. Decide consults the
 * lookup, forces or re-rolls the result for body cavities (Habitation only), red roaches, turrets
 * and engraved doors, and leaves unregistered settings untouched. IsRedRoach lazily caches the
 * parsed keyword list from the config.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Events;

namespace SuperHardKnuckle
{
    /// <summary>
    /// Spawn settings know nothing about the object they belong to, so each
    /// one is mapped to a lower-case description of its owner: the names of
    /// the objects that hold it, plus every GameEntity and target-spawner id
    /// in the prefabs it can spawn.
    /// </summary>
    internal static class SpawnRules
    {
        /// <summary>
        /// Keyed by object identity, so two settings objects with equal contents keep separate
        /// descriptions, whatever equality SpawnSettings itself defines.
        /// </summary>
        private static readonly Dictionary<SpawnTable.SpawnSettings, string> owners =
            new Dictionary<SpawnTable.SpawnSettings, string>(new RefEq());

        private sealed class RefEq : IEqualityComparer<SpawnTable.SpawnSettings>
        {
            public bool Equals(SpawnTable.SpawnSettings a, SpawnTable.SpawnSettings b) { return ReferenceEquals(a, b); }
            /// <summary>
            /// RuntimeHelpers.GetHashCode gives the identity hash and ignores any GetHashCode
            /// override, which keeps it consistent with the ReferenceEquals check above.
            /// </summary>
            public int GetHashCode(SpawnTable.SpawnSettings s) { return RuntimeHelpers.GetHashCode(s); }
        }

        /// <summary>
        /// Parsed keyword cache for IsRedRoach. Null means "parse again on next use".
        /// </summary>
        private static string[] redRoachKeys;

        /// <summary>Records an owner description for the spawn settings of
        /// every session event, subregion and perk in the asset database.</summary>
        public static void RegisterAssetOwners()
        {
            // Clearing the cache makes the next IsRedRoach call re-read RedRoachKeywords from the
            // config.
            redRoachKeys = null;
            try
            {
                WKAssetDatabase db = Util.Db();
                if (db == null) return;
                // These loops assign rather than add. If one settings object is shared by an
                // event, a subregion and a perk, the last loop to reach it decides the
                // description.
                if (db.sessionEvents != null)
                    foreach (SessionEvent e in db.sessionEvents)
                        if (e != null && e.spawnSettings != null)
                            owners[e.spawnSettings] = ("event " + e.id + " " + e.name).ToLowerInvariant();
                if (db.subRegionAssets != null)
                    foreach (M_Subregion sub in db.subRegionAssets)
                        if (sub != null && sub.spawnSettings != null)
                            owners[sub.spawnSettings] = ("subregion " + sub.name + " " + sub.subregionName).ToLowerInvariant();
                if (db.perkAssets != null)
                    foreach (Perk p in db.perkAssets)
                        if (p != null && p.spawnSettings != null)
                            owners[p.spawnSettings] = ("perk " + p.id).ToLowerInvariant();
            }
            catch (System.Exception ex) { Util.LogOnce("owners", "Spawn owner scan failed: " + ex.Message); }
        }

        /// <summary>
        /// The first description recorded for a settings object wins. The text holds the component
        /// type, the extra text, up to three transform names (the component's own, its parent's and
        /// its grandparent's) and the targets of the event's persistent listeners.
        /// </summary>
        public static void RegisterComponent(MonoBehaviour c, SpawnTable.SpawnSettings s, UnityEventBase ev, string extra)
        {
            if (c == null || s == null || owners.ContainsKey(s)) return;
            StringBuilder sb = new StringBuilder();
            sb.Append(c.GetType().Name).Append(' ').Append(extra).Append(' ');
            Transform t = c.transform;
            for (int i = 0; i < 3 && t != null; i++, t = t.parent)
                sb.Append(t.name).Append(' ');
            if (ev != null) DescribeEvent(ev, sb);
            owners[s] = sb.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Settings already described elsewhere are skipped. The text holds the table name, the
        /// entry name and a description of each prefab the entry can spawn.
        /// </summary>
        public static void RegisterTable(SpawnTable table)
        {
            if (table == null || table.spawnList == null) return;
            foreach (SpawnTable.SpawnTableAsset a in table.spawnList)
            {
                if (a == null || a.spawnSettings == null || owners.ContainsKey(a.spawnSettings)) continue;
                StringBuilder sb = new StringBuilder("table ").Append(table.name).Append(' ').Append(a.name).Append(' ');
                if (a.prefabs != null)
                    foreach (GameObject prefab in a.prefabs)
                        if (prefab != null) DescribeHierarchy(prefab, sb);
                owners[a.spawnSettings] = sb.ToString().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns an empty string when the prefab is missing or any exception occurs. Unlike the
        /// stored owner texts, the result is not lower-cased.
        /// </summary>
        public static string PrefabDescription(string id, string database)
        {
            try
            {
                GameObject prefab = CL_AssetManager.GetAssetGameObject(id, database);
                if (prefab == null) return "";
                StringBuilder sb = new StringBuilder();
                DescribeHierarchy(prefab, sb);
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Only persistent listeners are visited, meaning those serialized on the event. Listeners
        /// added at runtime are not described. Targets that are GameObjects or Components are
        /// described through their hierarchy; any other object contributes only its name.
        /// </summary>
        private static void DescribeEvent(UnityEventBase ev, StringBuilder sb)
        {
            int n = ev.GetPersistentEventCount();
            for (int i = 0; i < n; i++)
            {
                Object o = ev.GetPersistentTarget(i);
                if (o == null) continue;
                GameObject go = o as GameObject;
                if (go == null)
                {
                    Component c = o as Component;
                    if (c != null) go = c.gameObject;
                }
                if (go != null) DescribeHierarchy(go, sb);
                else sb.Append(o.name).Append(' ');
            }
        }

        /// <summary>The prefab name, its GameEntities and its spawn targets.</summary>
        private static void DescribeHierarchy(GameObject g, StringBuilder sb)
        {
            sb.Append(g.name).Append(' ');
            Transform[] all = g.GetComponentsInChildren<Transform>(true);
            // Counts inactive children too. A prefab with more than 40 transforms contributes only
            // its root name, with no entity types or spawn ids.
            if (all.Length > 40) return;
            // The set keeps each entity type name once. Spawn ids, by contrast, are appended once
            // per spawner component, duplicates included.
            HashSet<string> gameEntities = new HashSet<string>();
            MonoBehaviour[] mbs = g.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour mb in mbs)
            {
                if (mb == null) continue;
                if (mb is GameEntity) gameEntities.Add(mb.GetType().Name);
                UT_SpawnEntityByID sp = mb as UT_SpawnEntityByID;
                if (sp != null) sb.Append(sp.idToSpawn).Append(' ');
            }
            foreach (string s in gameEntities) sb.Append(s).Append(' ');
        }

        /// <summary>Overrides the spawn decision for body cavities, red roaches,
        /// turrets and engraved doors, and logs each override once.</summary>
        public static void Decide(SpawnTable.SpawnSettings s, ref bool result)
        {
            string desc;
            // Settings never registered, or registered with empty text, keep the game's own
            // decision.
            if (!owners.TryGetValue(s, out desc) || string.IsNullOrEmpty(desc)) return;

            float? forced = null;
            string label = null;

            // Order sets precedence. Body cavities are matched only in Habitation. A description
            // that matches several rules takes the label of the first match.
            if (Zones.Current == Zone.Habitation && desc.Contains("cavity"))
            {
                forced = 1f;
                label = "body cavity forced";
            }
            else if (IsRedRoach(desc))
            {
                forced = 1f;
                label = "red roach always";
            }
            else if (desc.Contains("turret"))
            {
                forced = 1f;
                label = "turrets always";
            }
            else if (desc.Contains("engraved"))
            {
                forced = Cfg.EngravedDoorChance.Value;
                label = "engraved door " + (Cfg.EngravedDoorChance.Value * 100f).ToString("0") + "%";
            }

            if (!forced.HasValue) return;
            bool before = result;
            // The forced value replaces the game's result even when that result was true. The
            // engraved chance can therefore turn a spawn off. A value of 1 or more skips the
            // random roll entirely.
            result = forced.Value >= 1f || Random.value < forced.Value;
            // The log key combines the label and the description, so each distinct owner is logged
            // once per rule.
            Util.DebugOnce(label + desc, "Spawn rule '" + label + "' on: " + Short(desc) + " (" + before + " -> " + result + ")");
        }

        public static bool IsRedRoach(string desc)
        {
            if (redRoachKeys == null)
            {
                List<string> keys = new List<string>();
                foreach (string k in Cfg.RedRoachKeywords.Value.Split(','))
                    if (k.Trim().Length > 0) keys.Add(k.Trim().ToLowerInvariant());
                redRoachKeys = keys.ToArray();
            }
            foreach (string k in redRoachKeys)
                if (desc.Contains(k)) return true;
            return false;
        }

        /// <summary>
        /// Caps logged descriptions at 160 characters plus an ellipsis.
        /// </summary>
        private static string Short(string s) { return s.Length > 160 ? s.Substring(0, 160) + "..." : s; }
    }
}
