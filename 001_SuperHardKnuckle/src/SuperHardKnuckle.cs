/*
 * Helpers and location tracking for a BepInEx plugin that uses Harmony. Util gates debug output
 * behind a config flag and keeps one-shot warnings. It caches the game's combined asset database
 * per scene and game manager, and resolves denizen, entity and item prefabs through memoized
 * dictionaries. It clones prefabs without waking the template and picks free spots near a
 * transform or around the player using physics casts. Zones.Tick is throttled to run every half
 * second; it matches region, subregion and level names against keywords, then publishes the
 * current Zone, the body-cavity flag and the Nest last-section flag as shared static fields.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SuperHardKnuckle
{
    // ---------- helpers ----------
    internal static class Util
    {
        /// <summary>
        /// Shared by DebugOnce and LogOnce. The "d:" and "e:" prefixes keep their keys apart, and
        /// nothing here clears the set, so each key prints at most once per run.
        /// </summary>
        private static readonly HashSet<string> once = new HashSet<string>();
        /// <summary>
        /// The null check drops messages logged before the config entry is bound.
        /// </summary>
        public static void Debug(string msg)   { if (Cfg.DebugLog != null && Cfg.DebugLog.Value) Plugin.Log.LogInfo(msg); }
        public static void DebugOnce(string key, string msg) { if (once.Add("d:" + key)) Debug(msg); }
        public static void LogOnce(string key, string msg)   { if (once.Add("e:" + key)) Plugin.Log.LogWarning(msg); }

        public static string Clean(string n) {
            if (n == null) return "";
            // Cuts from the first "(Clone)" and trims, so "Denizen_X(Clone) (1)" becomes
            // "Denizen_X"; null gives "".
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i >= 0 ? n.Substring(0, i) : n).Trim();
        }

        /// <summary>
        /// Any exception from GetPlayer becomes null, so callers only need a null check.
        /// </summary>
        public static ENT_Player Player() { try { return ENT_Player.GetPlayer(); } catch { return null; } }

        // ----- asset database -----
        private static int dbScene = -1;
        private static WKAssetDatabase dbCache;
        private static CL_GameManager dbGameManager;
        private static float dbRetryAt;
        /// <summary>
        /// Refetches when the active scene handle or the gMan instance changes, or when the last
        /// fetch gave null and the retry time has passed. The retry time is set before fetching, so
        /// a throwing fetch also waits: a null result at t=10 is returned without retrying until
        /// t=15.
        /// </summary>
        public static WKAssetDatabase Db()
        {
            int scene = SceneManager.GetActiveScene().handle;
            if (scene != dbScene || CL_GameManager.gMan != dbGameManager || (dbCache == null && Time.unscaledTime >= dbRetryAt))
            {
                dbRetryAt = Time.unscaledTime + 5f;
                dbScene = scene;
                dbGameManager = CL_GameManager.gMan;
                try { dbCache = CL_AssetManager.GetFullCombinedAssetDatabase(); }
                catch { dbCache = null; }
            }
            return dbCache;
        }

        /// <summary>
        /// Clears only the three prefab dictionaries, not the database cache or the once-set.
        /// </summary>
        public static void ResetCaches()
        {
            prefabByType.Clear();
            itemByName.Clear();
            prefabByName.Clear();
        }

        // ----- prefab resolver -----
        // Finds a prefab with a component of type T, either in the asset database or the game's entity prefabs.
        private static readonly Dictionary<Type, GameObject> prefabByType = new Dictionary<Type, GameObject>();
        /// <summary>
        /// Search order is cache, denizenPrefabs, entityPrefabs, then gMan.gameEntityPrefabs, with
        /// inactive children included.
        /// </summary>
        public static GameObject FindPrefabWith<T>() where T : Component
        {
            // A cached null, or a destroyed prefab that compares equal to null, counts as a miss,
            // so failed searches run again on every call while LogOnce keeps the warning to one.
            if (prefabByType.TryGetValue(typeof(T), out GameObject cached) && cached != null) return cached;
            GameObject result = null;
            try
            {
                var db = Db();
                if (db != null)
                {
                    result = Scan<T>(db.denizenPrefabs) ?? Scan<T>(db.entityPrefabs);
                }
                if (result == null && CL_GameManager.gMan != null && CL_GameManager.gMan.gameEntityPrefabs != null)
                {
                    foreach (var pref in CL_GameManager.gMan.gameEntityPrefabs)
                        if (pref != null && pref.GetComponentInChildren<T>(true) != null) { result = pref.gameObject; break; }
                }
            }
            catch (Exception ex) { LogOnce("prefab" + typeof(T).Name, "Prefab search for " + typeof(T).Name + " failed: " + ex.Message); }
            prefabByType[typeof(T)] = result;
            if (result == null) LogOnce("noprefab" + typeof(T).Name, "No prefab with " + typeof(T).Name + " found, that rule is skipped.");
            else Debug("Using prefab '" + result.name + "' for " + typeof(T).Name);
            return result;
        }

        private static readonly Dictionary<string, GameObject> prefabByName = new Dictionary<string, GameObject>();
        // Finds a denizen/entity prefab whose lowercase name contains this (e.g. "fiendflesh" -> Denizen_Fiendflesh).
        public static GameObject FindPrefabNamed(string part)
        {
            // Lowercasing makes both the cache key and the name match case-insensitive.
            part = part.ToLowerInvariant();
            if (prefabByName.TryGetValue(part, out GameObject cached) && cached != null) return cached;
            GameObject result = null;
            try
            {
                var db = Db();
                // Only the asset database lists are searched here; there is no gameEntityPrefabs
                // fallback as in FindPrefabWith.
                var lists = new List<List<GameObject>>();
                if (db != null) { lists.Add(db.denizenPrefabs); lists.Add(db.entityPrefabs); }
                foreach (var list in lists)
                {
                    if (list == null) continue;
                    foreach (var pref in list)
                    {
                        if (pref == null) continue;
                        string n = pref.name.ToLowerInvariant();
                        if (n.Contains(part))
                        {
                            // The first match is taken, an exact "denizen_"+part always replaces
                            // the current one, and a shorter name replaces it unless the current
                            // one is exact. For "fiendflesh", "Denizen_Fiendflesh_Big" is taken
                            // first, then "Denizen_Fiendflesh"; a later "Fiendflesh" is kept out.
                            if (result == null || n == "denizen_" + part || (n.Length < result.name.Length && !string.Equals(result.name, "denizen_" + part, StringComparison.OrdinalIgnoreCase)))
                                result = pref;
                        }
                    }
                }
            }
            catch (Exception ex) { LogOnce("pname" + part, "Prefab search for '" + part + "' failed: " + ex.Message); }
            prefabByName[part] = result;
            if (result == null) LogOnce("nopname" + part, "No prefab named like '" + part + "' found, that rule is skipped.");
            else Debug("Using prefab '" + result.name + "' for '" + part + "'");
            return result;
        }

        /// <summary>
        /// Returns the first prefab in list order that has T anywhere in its hierarchy, inactive
        /// parts included.
        /// </summary>
        private static GameObject Scan<T>(List<GameObject> list) where T : Component
        {
            if (list == null) return null;
            foreach (var pref in list) if (pref != null && pref.GetComponentInChildren<T>(true) != null) return pref;
            return null;
        }

        // ----- item prefab by name -----
        private static readonly Dictionary<string, GameObject> itemByName = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        public static GameObject ItemPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Filled lazily on first use; if the database is unavailable the dictionary stays
            // empty and the next call tries again. With the case-insensitive comparer, the first
            // prefab of a duplicate name wins.
            if (itemByName.Count == 0)
            {
                try
                {
                    var db = Db();
                    if (db != null && db.itemPrefabs != null)
                        foreach (var pref in db.itemPrefabs) if (pref != null && !itemByName.ContainsKey(pref.name)) itemByName[pref.name] = pref;
                }
                catch (Exception ex) { LogOnce("itemdb", "Item list failed: " + ex.Message); }
            }
            itemByName.TryGetValue(name, out GameObject result);
            return result;
        }

        // ----- cloning helpers -----
        public static GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot, Transform parent = null)
        {
            if (prefab == null) return null;
            // Deactivating the template makes the clone start inactive, so its Awake and OnEnable
            // run only at SetActive(true), after renaming. The finally block restores the template
            // even when Instantiate throws, and the exception still propagates.
            bool was = prefab.activeSelf;
            if (was) prefab.SetActive(false);                   // avoid firing OnEnable/Awake on the template
            GameObject clone;
            try
            {
                clone = parent != null ? UnityEngine.Object.Instantiate(prefab, pos, rot, parent)
                                       : UnityEngine.Object.Instantiate(prefab, pos, rot);
            }
            finally { if (was) prefab.SetActive(true); }
            clone.name = Clean(prefab.name);
            clone.SetActive(true);
            return clone;
        }

        // a point just off a surface, near a transform
        public static Vector3 NearbySpot(Transform t)
        {
            // The first cast goes from half a unit above, along the transform's up, skipping the
            // transform's own colliders; lift keeps the original height above that surface, at
            // least 0.02.
            Vector3 pos = t.position;
            Vector3 up = t.up;
            float lift = 0.05f;
            bool foundSurface = false;
            if (Physics.Raycast(pos + up * 0.5f, -up, out RaycastHit below, 3f, ~0, QueryTriggerInteraction.Ignore) && !below.collider.transform.IsChildOf(t))
            {
                foundSurface = true;
                lift = Mathf.Max(0.02f, Vector3.Dot(pos - below.point, below.normal));
            }

            for (int attempt = 0; attempt < 12; attempt++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                // Removing the up component keeps the direction in the surface plane; samples
                // nearly parallel to up are skipped.
                dir -= Vector3.Project(dir, up);
                if (dir.sqrMagnitude < 0.01f) continue;
                dir.Normalize();
                Vector3 candidate = pos + dir * UnityEngine.Random.Range(1.5f, 4f);
                // Rejects the candidate when a foreign collider blocks the line between the two
                // points, both raised 0.3.
                if (Physics.Linecast(pos + up * 0.3f, candidate + up * 0.3f, out RaycastHit blocked, ~0, QueryTriggerInteraction.Ignore)
                    && !blocked.collider.transform.IsChildOf(t)) continue;
                // With a known surface the candidate is dropped onto whatever lies below it and
                // lifted by the same offset; a miss just uses up the attempt.
                if (foundSurface)
                {
                    if (Physics.Raycast(candidate + up * 1f, -up, out RaycastHit drop, 4f, ~0, QueryTriggerInteraction.Ignore)
                        && !drop.collider.transform.IsChildOf(t))
                        return drop.point + drop.normal * lift;
                }
                else
                    return candidate;
            }
            // After 12 failed attempts, returns a random point within 0.75 with no collision
            // check.
            return pos + UnityEngine.Random.insideUnitSphere * 0.75f;
        }

        // A floor spot around the player with some clear headroom, preferably not straight ahead of the view.
        public static bool SpotAroundPlayer(float minDist, float maxDist, out Vector3 pos)
        {
            pos = Vector3.zero;
            ENT_Player player = Player();
            if (player == null) return false;
            Vector3 center = player.transform.position;
            Vector3 fwd = player.cam != null ? player.cam.transform.forward : player.transform.forward;
            // Flattening to horizontal keeps sampling level; a view straight up or down falls back
            // to world forward.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();

            for (int attempt = 0; attempt < 30; attempt++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle.normalized;
                Vector3 dir = new Vector3(r.x, 0f, r.y);
                // The first 20 attempts reject directions within about 78 degrees of the view,
                // since the dot product exceeds 0.2; the last 10 accept any direction.
                if (attempt < 20 && Vector3.Dot(dir, fwd) > 0.2f) continue;
                Vector3 castFrom = center + dir * UnityEngine.Random.Range(minDist, maxDist) + Vector3.up * 2.5f;
                // The start point must have a free sphere of radius 0.4 before casting down up to
                // 12 units.
                if (Physics.CheckSphere(castFrom, 0.4f, ~0, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.Raycast(castFrom, Vector3.down, out RaycastHit hit, 12f, ~0, QueryTriggerInteraction.Ignore))
                {
                    pos = hit.point + hit.normal * 0.1f;
                    return true;
                }
            }
            // Last resort: a point behind the player at min(minDist, 8), cast down from one unit
            // up for 8 units.
            if (Physics.Raycast(center - fwd * Mathf.Min(minDist, 8f) + Vector3.up, Vector3.down, out RaycastHit fallback, 8f, ~0, QueryTriggerInteraction.Ignore))
            {
                pos = fallback.point + Vector3.up * 0.1f;
                return true;
            }
            return false;
        }

        // Harmony field refs that don't throw if a field is missing in this game version.
        public static AccessTools.FieldRef<TObj, TField> SafeFieldRef<TObj, TField>(string field) where TObj : class
        {
            // Returns null on failure, so callers must check the ref before using it.
            try { return AccessTools.FieldRefAccess<TObj, TField>(field); }
            catch (Exception ex) { Plugin.Log?.LogWarning("Field " + typeof(TObj).Name + "." + field + " not found: " + ex.Message); return null; }
        }

        // True if there is a GameEntity further up from this one (i.e. it isn't the root).
        public static bool HasGameEntityAncestor(GameEntity e)
        {
            // Starting from the parent keeps e's own GameEntity from counting.
            Transform p = e.transform.parent;
            return p != null && p.GetComponentInParent<GameEntity>() != null;
        }
    }

    // ---------- zones ----------
    internal enum Zone { None, Silos, Pipeworks, Habitation, Abyss, Nest }

    internal static class Zones
    {
        public static Zone Current = Zone.None;
        public static bool InBodyCavity;     // true while in a room with "cavity" in its name
        public static bool NestLastSection;  // the current Nest room is in the final section
        public static string Where = "";     // "region / subregion / room"
        private static readonly string[] keys = { "silo", "pipework", "habitation", "abyss", "nest" };
        private static readonly Zone[] zones = { Zone.Silos, Zone.Pipeworks, Zone.Habitation, Zone.Abyss, Zone.Nest };
        private static float nextTick;
        /// <summary>
        /// -1 is not a Zone member, so the first Tick always logs.
        /// </summary>
        private static Zone lastLogged = (Zone)(-1);
        private static string lastWhere;

        public static void Reset() { Current = Zone.None; InBodyCavity = false; NestLastSection = false; Where = ""; lastWhere = null; lastLogged = (Zone)(-1); }

        public static void Tick()
        {
            // Between ticks, every public field keeps its previous value.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;
            var region = CL_EventManager.currentRegion;
            var sub = CL_EventManager.currentSubregion;
            var level = CL_EventManager.currentLevel;
            string r = region != null ? region.regionName + " " + region.name : "";
            string s = sub != null ? sub.subregionName + " " + sub.name : "";
            string lv = level != null ? level.levelName + " " + level.name : "";
            // Region text is tried first, then subregion, then level; the first non-None match
            // wins.
            Zone z = Match(r);
            if (z == Zone.None) z = Match(s);
            if (z == Zone.None) z = Match(lv);
            Current = z;

            // The cavity and keyword checks look only at subregion and level text, not at the
            // region.
            string where = (s + " " + lv).ToLowerInvariant();
            InBodyCavity = where.Contains("cavity");
            NestLastSection = false;
            if (z == Zone.Nest)
            {
                // Comma-separated config keywords, trimmed and lowercased, with empty entries
                // skipped: "a, b" gives "a" and "b".
                foreach (string taggedRoom in Cfg.NestLastSectionKeywords.Value.Split(','))
                {
                    string keyword = taggedRoom.Trim().ToLowerInvariant();
                    if (keyword.Length > 0 && where.Contains(keyword)) NestLastSection = true;
                }

                try
                {
                    // Fallback: a subregion in the region's last subregion group counts as the
                    // last section. Exceptions are swallowed, leaving the flag false.
                    if (!NestLastSection && region != null && sub != null && region.subregionGroups != null && region.subregionGroups.Count > 0)
                    {
                        var finalGroup = region.subregionGroups[region.subregionGroups.Count - 1];
                        if (finalGroup != null && finalGroup.subregions != null && finalGroup.subregions.Contains(sub)) NestLastSection = true;
                    }
                }
                catch { }
            }
            Where = r.Trim() + " / " + s.Trim() + " / " + lv.Trim();
            // Logs only when the zone or the location string changes.
            if (z != lastLogged || Where != lastWhere)
            {
                lastLogged = z;
                lastWhere = Where;
                Util.Debug("Zone = " + z + (InBodyCavity ? " (body cavity)" : "") + (NestLastSection ? " (last section)" : "") + "   [" + Where + "]");
            }
        }

        /// <summary>
        /// The keyword whose last occurrence lies furthest right wins, and ties go to the earlier
        /// key because the comparison is strict. For "silo pipeworks", silo is at 0 and pipework at
        /// 5, giving Pipeworks.
        /// </summary>
        private static Zone Match(string text)
        {
            if (string.IsNullOrEmpty(text)) return Zone.None;
            string low = text.ToLowerInvariant();
            int best = -1; Zone z = Zone.None;
            for (int i = 0; i < keys.Length; i++)
            {
                int idx = low.LastIndexOf(keys[i], StringComparison.Ordinal);
                if (idx > best) { best = idx; z = zones[i]; }
            }
            return z;
        }
    }

}
