/*
 * Keeps one EXTREME chaser alive near the player and holds it to a slowed, fixed speed. Reset
 * starts a grace timer and Tick polls every call: when no live chaser exists it waits for spawnAt
 * and calls Spawn, otherwise it re-applies the speed cap and pulls the chaser closer after it
 * stays far away too long. Spawn finds a prefab once through FindPrefab and caches it, then clones
 * it and marks the copy with AlwaysHunterTag so Is can tell it apart. spawnAt, baseSpeed and
 * farTime are shared across these calls.
 */
using System;
using static ExtremeKnuckle.SHB;
using UnityEngine;

namespace ExtremeKnuckle
{
    /// <summary>Marks the chaser spawned by EXTREME.</summary>
    public class AlwaysHunterTag : MonoBehaviour { }

    /// <summary>EXTREME's own chaser copy: a 20s grace after you arrive, back 25s after it's beaten or despawns, 0.55x speed, and pulled back near you when it falls too far behind.</summary>
    public static class Chaser
    {
        /// <summary>
        /// The delays are in seconds of Time.time, and SpeedFactor scales the prefab's start speed;
        /// for example a start speed of 10 gives 5.5.
        /// </summary>
        public const float FirstDelay = 20f, RespawnDelay = 25f, SpeedFactor = 0.55f;
        /// <summary>
        /// Distance in metres beyond which the far-away timer in Tick starts counting.
        /// </summary>
        const float TooFar = 160f;
        static DEN_Hunter hunter;
        static GameObject prefab;
        /// <summary>
        /// spawnAt starts at -1 to mean "no timer yet"; baseSpeed is the unscaled speed captured at
        /// the last spawn; farTime is the number of seconds the chaser has stayed beyond TooFar
        /// without a break.
        /// </summary>
        static float spawnAt = -1f, baseSpeed, farTime;
        static bool warnedNoPrefab;

        public static void Reset()
        {
            hunter = null;
            // Reset drops the reference without destroying the object, and the next spawn waits
            // the full FirstDelay from now.
            spawnAt = Time.time + FirstDelay;
            farTime = 0f;
        }

        public static bool Is(GameObject g) =>
            g != null && g.GetComponent<AlwaysHunterTag>() != null;

        public static void Tick()
        {
            var p = Ext.Player();
            if (p == null || p.dead || Ext.Paused()) return;
            // If Tick runs before any Reset, the first valid tick sets the grace timer here
            // instead.
            if (spawnAt < 0f) spawnAt = Time.time + FirstDelay;

            if (hunter == null || hunter.dead || !hunter.gameObject.activeInHierarchy)
            {
                // Unity's == treats a destroyed object as null, so the cast to object checks
                // whether a reference is still held. A chaser that was destroyed, killed or
                // deactivated therefore starts the RespawnDelay exactly once before the reference
                // is cleared.
                if ((object)hunter != null)
                {
                    hunter = null;
                    spawnAt = Time.time + RespawnDelay;
                    Ext.Debug("The Hunter is gone... for now.");
                }
                if (Time.time >= spawnAt) Spawn(p);
                return;
            }

            try
            {
                // The cap is applied again on every tick, so the chaser stays at baseSpeed times
                // SpeedFactor and its speed never ramps up. Any exception here is swallowed and
                // the distance check below still runs.
                float baseCur = baseSpeed * SpeedFactor;
                hunter.speedIncreaseRate = 0f;
                hunter.startSpeed = baseCur;
                float cur = R.Get<float>(hunter, "curSpeed", 0f);
                // The read value is lowered only when it is above the cap; a slower current speed
                // is left as it is.
                if (cur > baseCur) R.Set(hunter, "curSpeed", baseCur);
                R.Set(hunter, "active", true);
                hunter.diesInMass = false;
            }
            catch { }

            float d = Vector3.Distance(hunter.transform.position, p.transform.position);
            // Any tick within TooFar resets the timer, so only an unbroken stretch of more than 8
            // seconds triggers a catch-up.
            farTime = d > TooFar ? farTime + Time.deltaTime : 0f;
            if (farTime > 8f)
            {
                farTime = 0f;
                // The timer is cleared before the spot lookup, so a failed lookup waits another
                // full 8 seconds before the next try.
                if (Util.SpotAroundPlayer(45f, 70f, out var spot))
                {
                    try
                    {
                        hunter.transform.position = spot;
                        // The tracking and segment resets follow the move, so nothing the chaser
                        // kept from its old position carries over.
                        hunter.WipeTrackPositions();
                        hunter.ResetSegments();
                        Ext.Debug("The Hunter caught up with you (" + d.ToString("0") + " m away).");
                    }
                    catch (Exception e) { Ext.LogOnce("hunttp", "Hunter catch-up failed: " + e.Message); }
                }
            }
        }

        static void Spawn(ENT_Player p)
        {
            // This pushes spawnAt ahead first, so every early return below retries in 5 seconds.
            // After a successful spawn, Tick does not use spawnAt until the chaser is gone.
            spawnAt = Time.time + 5f; // retry shortly if this attempt fails
            if (prefab == null) prefab = FindPrefab();
            if (prefab == null)
            {
                if (!warnedNoPrefab)
                {
                    warnedNoPrefab = true;
                    Plugin.Log.LogWarning("EXTREME: couldn't find a Hunter prefab, the always-on Hunter is off for now (will keep looking).");
                }
                return;
            }
            Vector3 spot;
            if (!Util.SpotAroundPlayer(40f, 60f, out spot))
            {
                // With no spot found, the chaser goes 45 m behind the player and 10 m lower.
                spot = p.transform.position - p.transform.forward * 45f + Vector3.down * 10f;
            }
            try
            {
                var g = GameObject.Instantiate(prefab, spot, Quaternion.identity);
                g.name = "EXTREME_Hunter";
                g.AddComponent<AlwaysHunterTag>();
                g.SetActive(true);
                EntityRules.MarkSpawned(g);
                // The component is looked up on the root first, then on any child, inactive ones
                // included.
                hunter = g.GetComponent<DEN_Hunter>() ?? g.GetComponentInChildren<DEN_Hunter>(includeInactive: true);
                if (hunter == null)
                {
                    GameObject.Destroy(g);
                    Ext.LogOnce("nohunt", "Hunter prefab has no DEN_Hunter on it.");
                    return;
                }
                // A start speed at or below 0.01 falls back to 5, which gives a capped speed of
                // 2.75.
                baseSpeed = hunter.startSpeed > 0.01f ? hunter.startSpeed : 5f;
                hunter.startSpeed = baseSpeed * SpeedFactor;
                hunter.speedIncreaseRate = 0f;
                R.Set(hunter, "active", true);
                hunter.diesInMass = false;
                Hud.Flash("IT'S FOLLOWING YOU");
                Ext.Debug("The always-on Hunter spawned " + Vector3.Distance(spot, p.transform.position).ToString("0") + " m away (speed x" + SpeedFactor + ").");
            }
            catch (Exception e) { Ext.LogOnce("huntspawn", "Hunter spawn failed: " + e); }
        }

        /// <summary>Looks for a Hunter prefab: hunter controllers first, then the asset database, then prefab lookups, then any loaded DEN_Hunter that is not in a scene.</summary>
        static GameObject FindPrefab()
        {
            try
            {
                // The first controller that has a prefab set wins.
                foreach (var c in Resources.FindObjectsOfTypeAll<UT_Hunter_Controller>())
                    if (c != null && c.hunterPrefab != null) return c.hunterPrefab.gameObject;
                var db = Util.Db();
                if (db != null)
                    foreach (var list in new[] { db.denizenPrefabs, db.entityPrefabs })
                        if (list != null)
                            foreach (object o in list)
                            {
                                var g = (o as GameObject) ?? (o as Component)?.gameObject;
                                if (g != null && g.GetComponentInChildren<DEN_Hunter>(includeInactive: true) != null) return g;
                            }
                var byName = Util.FindPrefabWith<DEN_Hunter>() ?? Util.FindPrefabNamed("Hunter");
                if (byName != null && byName.GetComponentInChildren<DEN_Hunter>(includeInactive: true) != null) return byName;
                // An object whose scene is not valid is an asset rather than a scene instance. The
                // Is check skips any copy that carries AlwaysHunterTag.
                foreach (var h in Resources.FindObjectsOfTypeAll<DEN_Hunter>())
                    if (h != null && !h.gameObject.scene.IsValid() && !Is(h.gameObject)) return h.gameObject;
            }
            catch (Exception e) { Ext.LogOnce("huntfind", "Hunter prefab search failed: " + e.Message); }
            // A null here makes Spawn warn once and keep retrying every 5 seconds.
            return null;
        }
    }
}
