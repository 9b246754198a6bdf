using System.Collections.Generic;
using UnityEngine;

namespace SuperHardKnuckle
{
    // RED ROACHES - a red roach (roach_explosive) spawns at a spot around the
    // player every N seconds while you're actually playing, outside safe
    // areas, with at most RedRoachMax of them alive at once.
    internal static class RedRoaches
    {
        private static readonly List<GameObject> spawned = new List<GameObject>();
        private static float timer;

        /// <summary>
        /// Only the tracking list is cleared. Roaches already spawned stay in the world and no
        /// longer count toward the cap.
        /// </summary>
        public static void Reset() { timer = 0f; spawned.Clear(); }

        public static void Tick()
        {
            // An interval of zero or less turns the spawner off.
            if (Cfg.RedRoachSpawnSeconds.Value <= 0f) return;
            if (Zones.Current == Zone.None) return;                 // don't sprinkle onto the boot/title/menu level
            ENT_Player player = Util.Player();
            if (player == null || player.dead || CL_GameManager.isDead()) return;
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
            if (CL_EventManager.currentLevel != null && CL_EventManager.currentLevel.safeArea) return;

            // The timer only runs while every check above passes, so time spent paused, dead or in
            // a safe area does not count.
            timer += Time.deltaTime;
            if (timer < Cfg.RedRoachSpawnSeconds.Value) return;
            // The timer restarts even if the cap, prefab or spot check below skips the spawn, so
            // the next try is a full interval later.
            timer = 0f;

            // Destroyed or deactivated roaches free their slot under RedRoachMax.
            spawned.RemoveAll(g => g == null || !g.activeInHierarchy);
            if (spawned.Count >= Cfg.RedRoachMax.Value) return;

            GameObject roach = Util.FindPrefabNamed("roach_explosive");
            if (roach == null) return;

            Vector3 spot;
            if (!Util.SpotAroundPlayer(8f, 18f, out spot)) return;     // no spot found
            Transform parent = null; try { parent = WorldLoader.GetCurrentLevelParentRoot(); } catch { }
            GameObject made = Util.Spawn(roach, spot + Vector3.up * 0.3f, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), parent);
            // Marking keeps EntityRules from treating the roach as new, so the RedRoachExtra
            // copies are not added to it.
            if (made != null) { spawned.Add(made); EntityRules.MarkSpawned(made); Util.Debug("Red roach spawned at " + spot); }
        }
    }
}
