/*
 * Gives each qualifying Habitation turret passed to OnTurret a 50% chance of an extra drone. Each
 * drone is spawned at a random spot just above the turret, under the turret's parent. A per-zone
 * counter, reset whenever the zone changes, caps these at MaxPerZone.
 */
using static ExtremeKnuckle.SHB;
using UnityEngine;

namespace ExtremeKnuckle
{
    /// <summary>Habitation turrets: about half of them get a drone spawned next to them, at most 12 per zone.</summary>
    public static class Drones
    {
        static int extraThisZone;
        static Zone lastZone;
        const int MaxPerZone = 12;

        public static void OnTurret(GameEntity turret)
        {
            // The counter resets on any zone change, even into a zone that gets no drones, so a
            // later return to Habitation starts again from zero.
            if (Ext.Zone != lastZone) { lastZone = Ext.Zone; extraThisZone = 0; }
            if (Ext.Zone != Zone.Habitation || turret == null) return;
            // Turrets that are themselves clones are skipped, so copies never trigger extra
            // drones.
            if (EntityRules.IsClone(turret.gameObject)) return;
            if (extraThisZone >= MaxPerZone || Random.value >= 0.5f) return;
            try
            {
                var prefab = Util.FindPrefabWith<DEN_Drone>();
                if (prefab == null) { Ext.DebugOnce("nodrone", "No drone prefab found for the second drone."); return; }
                var t = turret.transform;
                // The drone goes 2.5 m above the turret, offset by up to 1.5 m in a random
                // direction.
                var pos = t.position + Vector3.up * 2.5f + Random.insideUnitSphere * 1.5f;
                var g = Util.Spawn(prefab, pos, Quaternion.identity, t.parent);
                // Only a spawn that returns an object counts toward the cap.
                if (g != null) { EntityRules.MarkSpawned(g); extraThisZone++; Ext.Debug("Second drone next to turret " + turret.gameObject.name); }
            }
            catch (System.Exception e) { Ext.LogOnce("drone2", "Second drone failed: " + e.Message); }
        }
    }
}
