using System.Collections.Generic;
using UnityEngine;

namespace SuperHardKnuckle
{
    // SILOS STURGES - while you're in the Silos zone, a sturge spawns a little
    // above a spot around you every N seconds, with at most
    // Cfg.SilosSturgeMax of them alive at once.
    internal static class SilosSturges
    {
        private static readonly List<GameObject> spawned = new List<GameObject>();
        private static float timer;

        public static void Reset() { timer = 0f; spawned.Clear(); }

        public static void Tick()
        {
            // Only runs in the Silos. An interval of zero or less turns it off. Time spent outside
            // the Silos does not advance the timer.
            if (Zones.Current != Zone.Silos || Cfg.SilosSturgeInterval.Value <= 0f) return;
            ENT_Player player = Util.Player();
            if (player == null || player.dead || CL_GameManager.isDead()) return;
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;    // pause menu: no spawns
            timer += Time.deltaTime;
            if (timer < Cfg.SilosSturgeInterval.Value) return;
            // The timer restarts before the cap and spot checks, so a skipped pass waits another
            // full interval.
            timer = 0f;

            // The cap counts only live, active sturges from this spawner.
            spawned.RemoveAll(g => g == null || !g.activeInHierarchy);
            if (spawned.Count >= Cfg.SilosSturgeMax.Value) return;

            GameObject sturge = Util.FindPrefabNamed("sturge");
            if (sturge == null) return;

            Vector3 spot;
            // The spot is 12 to 22 m from the player, farther out than the red roaches.
            if (!Util.SpotAroundPlayer(12f, 22f, out spot)) return;   // no spot found this pass
            Transform parent = null; try { parent = WorldLoader.GetCurrentLevelParentRoot(); } catch { }
            // Spawn a little above the spot.
            GameObject made = Util.Spawn(sturge, spot + Vector3.up * 2.5f, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), parent);
            // Marking keeps EntityRules from adding SilosSturgeExtra copies to this sturge.
            if (made != null) { spawned.Add(made); EntityRules.MarkSpawned(made); Util.Debug("Sturge spawned in the Silos at " + spot); }
        }
    }
}
