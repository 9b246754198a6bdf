using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SuperHardKnuckle
{
    // ENTITY RULES - watch every entity and bend the world to the mode.
    // Everything is extra copies or a speed multiplier, so enemies stay
    // the same enemies, just faster or more of them.
    internal static class EntityRules
    {
        /// <summary>
        /// seen holds GameEntity component IDs already handled. clones holds GameObject IDs of
        /// copies and spawns made here.
        /// </summary>
        private static readonly HashSet<int> seen = new HashSet<int>();
        private static readonly HashSet<int> clones = new HashSet<int>();   // instance IDs we spawned
        private static float nextScan;
        private static float nextFaceCheck;
        private static int faceClonesThisVisit;
        private static Zone lastZone;
        private static int dronesThisZone;

        /// <summary>
        /// lastZone becomes None, so the next Tick counts as a zone change and clears the per-visit
        /// caps.
        /// </summary>
        public static void Reset()
        {
            seen.Clear();
            clones.Clear();
            faceClonesThisVisit = 0;
            dronesThisZone = 0;
            lastZone = Zone.None;
            Util.ResetCaches();
        }

        // Is this GameObject one of the extra copies we spawned (any piece of it)?
        public static bool IsClone(GameObject g)
        {
            return g != null && clones.Contains(g.GetInstanceID());
        }

        public static void Tick()
        {
            // Leaving and re-entering a zone starts its face and drone caps from zero again.
            if (Zones.Current != lastZone) { lastZone = Zones.Current; faceClonesThisVisit = 0; dronesThisZone = 0; }
            if (Time.unscaledTime >= nextScan)
            {
                // The entity list is scanned every 0.25 s of unscaled time, not every frame.
                nextScan = Time.unscaledTime + 0.25f;
                Scan();
            }
            if (Zones.Current == Zone.Abyss && Time.unscaledTime >= nextFaceCheck)
            {
                nextFaceCheck = Time.unscaledTime + 1f;
                KeepFaces();
            }
        }

        private static void Scan()
        {
            List<GameEntity> all = GameEntity.entities;
            if (all == null) return;
            foreach (GameEntity e in all.ToArray())   // snapshot: spawns below join the list mid-foreach
            {
                if (e == null) continue;
                if (e is ENT_Player) continue;            // you are not a target
                // Each entity is handled once until Reset, so the multipliers below are never
                // applied twice to the same component.
                if (!seen.Add(e.GetInstanceID())) continue;
                try { OnNewEntity(e); }
                catch (Exception ex) { Util.LogOnce("ent" + e.GetType().Name, "Rule for " + e.GetType().Name + " failed: " + ex.Message); }
            }
        }

        private static void OnNewEntity(GameEntity e)
        {
            Zone z = Zones.Current;
            string low = e.gameObject.name.ToLowerInvariant();
            bool isClone = clones.Contains(e.gameObject.GetInstanceID());

            // ---- RAT KING: faster wherever it spawns ----
            DEN_RatKing rk = e as DEN_RatKing;
            if (rk != null)
            {
                // The speed rules run before the clone check at the bottom, so they also apply to
                // anything not already marked as seen.
                rk.speed *= Cfg.RatKingSpeedMult.Value;
                Util.Debug("Rat King speed x" + Cfg.RatKingSpeedMult.Value);
            }

            // ---- TEETH: faster in Habitation ----
            DEN_Teeth teeth = e as DEN_Teeth;
            // Teeth and vent-thing boosts depend on the zone when the entity is first scanned, not
            // where it goes afterwards.
            if (teeth != null && z == Zone.Habitation)
            {
                float m = Cfg.TeethSpeedMult.Value;
                teeth.baseSpeed *= m; teeth.chargeSpeed *= m; teeth.walkSpeed *= m; teeth.jumpSpeed *= m;
                Util.Debug("Teeth speed x" + m);
            }

            // ---- VENT THING: faster pull in Habitation ----
            DEN_VentThing vt = e as DEN_VentThing;
            if (vt != null && z == Zone.Habitation)
            {
                float m = Cfg.VentThingSpeedMult.Value;
                vt.handSpeed *= m; vt.pullForce *= m;
                Util.Debug("Vent thing speed/pull x" + m);
            }

            // Clones and entities nested under another GameEntity get no copies, which stops
            // copies multiplying and pieces of a creature being duplicated.
            if (isClone || Util.HasGameEntityAncestor(e)) return;   // don't clone clones or parts

            // ---- ITEMS are never copied ----
            if (e.gameObject.GetComponent<Item_Object>() != null)
                return;

            // ---- EXTRA COPIES BY ZONE (each copy is marked so it isn't copied again) ----
            bool isEnemy = e is Denizen || e is AIGameEntity;
            int extra = 0;
            string kind = null;

            // classify what this entity is
            if (z == Zone.Silos && (e is DEN_Bloodbug || (isEnemy && low.Contains("bloodbug"))))
            { extra = Cfg.SilosBloodbugExtra.Value; kind = "bloodbug"; }
            else if (e is DEN_Barnacle || (isEnemy && low.Contains("barnacle") && !low.Contains("zombie") && !low.Contains("tentacle")))
            {
                if (z == Zone.Pipeworks) { extra = Cfg.PipeworksBarnacleExtra.Value; kind = "barnacle"; }
                else if (z == Zone.Nest) { extra = Cfg.NestBarnacleExtra.Value; kind = "barnacle"; }
            }
            else if (z == Zone.Pipeworks && e is DEN_Hopper && !(e is DEN_Hopper_Tick))
            { extra = Cfg.PipeworksHopperExtra.Value; kind = "hopper roach"; }

            // These checks run after the chain above and overwrite its result, so turret, sturge
            // and red roach take priority. Turrets get copies in every zone.
            if (e is DEN_Turret) { extra = Cfg.TurretExtra.Value; kind = "turret"; }
            if (z == Zone.Silos && isEnemy && low.Contains("sturge")) { extra = Cfg.SilosSturgeExtra.Value; kind = "sturge"; }
            if (isEnemy && SpawnRules.IsRedRoach(low)) { extra = Cfg.RedRoachExtra.Value; kind = "red roach"; }

            // An extra of zero or less makes no copies.
            if (extra > 0) MakeCopies(e, extra, kind);

            // ---- DRONE LINKS: turret in Habitation may spawn a Drone beside it ----
            // (the drone is marked as ours so it isn't copied on the next pass)
            if (z == Zone.Habitation)
            {
                if (e is DEN_Turret || e is DEN_GantryTurret)
                {
                    // At most 8 drones per zone visit. Each new Habitation turret gets one roll
                    // against TurretDroneChance.
                    if (dronesThisZone < 8 && UnityEngine.Random.value < Cfg.TurretDroneChance.Value)
                    {
                        GameObject drone = Util.FindPrefabWith<DEN_Drone>();
                        if (drone != null)
                        {
                            Vector3 pos = e.transform.position + Vector3.up * 2f + UnityEngine.Random.insideUnitSphere * 1.5f;
                            // The drone shares the turret's parent and is marked, so it is never
                            // copied itself. A null spawn is ignored by MarkClone.
                            MarkClone(Util.Spawn(drone, pos, Quaternion.identity, e.transform.parent));
                            dronesThisZone++;
                            Util.Debug("Drone spawned next to turret " + e.gameObject.name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies keep the source's rotation and parent. An inactive source would produce inactive
        /// copies, so each copy is switched on.
        /// </summary>
        private static void MakeCopies(GameEntity e, int count, string why)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = Util.NearbySpot(e.transform);
                GameObject copy = UnityEngine.Object.Instantiate(e.gameObject, pos, e.transform.rotation, e.transform.parent);
                copy.name = e.gameObject.name;            // no (Clone) suffix - prefab names matter elsewhere
                if (!copy.activeSelf) copy.SetActive(true);
                MarkClone(copy);
            }
            Util.Debug("+" + count + " " + why + " (" + e.gameObject.name + ") in " + Zones.Current);
        }

        // Mark a spawned object (and all its parts) as one of ours, and flag its
        // GameEntity parts as already-seen so they don't trigger rules themselves.
        public static void MarkSpawned(GameObject g) { MarkClone(g); }

        /// <summary>
        /// Marks the GameObject and every child GameEntity, inactive ones included. A null argument
        /// does nothing.
        /// </summary>
        private static void MarkClone(GameObject g)
        {
            if (g == null) return;
            clones.Add(g.GetInstanceID());
            foreach (GameEntity ge in g.GetComponentsInChildren<GameEntity>(true))
            {
                seen.Add(ge.GetInstanceID());
                clones.Add(ge.gameObject.GetInstanceID());
            }
        }

        // ABYSS FACES: while at least one face is alive in the Abyss, top the
        // faces back up to AbyssFaceCount, placing copies within ~12m of an
        // existing face.
        private static void KeepFaces()
        {
            List<DEN_Face> faces = DEN_Face.faceInstances;
            if (faces == null) return;
            // Dead, destroyed or inactive faces do not count as alive.
            List<DEN_Face> alive = faces.Where(f => f != null && f.gameObject.activeInHierarchy && !f.dead).ToList();
            // With no living face there is nothing to copy from, so the faces are left alone.
            if (alive.Count == 0 || alive.Count >= Cfg.AbyssFaceCount.Value) return;

            // Cap the copies made per visit at twice the face count.
            if (faceClonesThisVisit >= Cfg.AbyssFaceCount.Value * 2) return;

            DEN_Face template = alive[0];
            int need = Cfg.AbyssFaceCount.Value - alive.Count;
            for (int i = 0; i < need && faceClonesThisVisit < Cfg.AbyssFaceCount.Value * 2; i++)
            {
                // The offset is anywhere inside a 12 m sphere, so a copy can appear above or below
                // the template.
                Vector3 off = UnityEngine.Random.insideUnitSphere * 12f;
                GameObject copy = UnityEngine.Object.Instantiate(template.gameObject,
                    template.transform.position + off, template.transform.rotation, template.transform.parent);
                copy.name = template.gameObject.name;
                if (!copy.activeSelf) copy.SetActive(true);
                MarkClone(copy);
                faceClonesThisVisit++;
            }
            Util.Debug("Abyss: faces topped up to " + Cfg.AbyssFaceCount.Value);
        }
    }
}
