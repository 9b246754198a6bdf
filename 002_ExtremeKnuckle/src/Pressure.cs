/*
 * Adds pressure around the player from per-frame position checks and kill reactions. Tick adds up
 * time spent outside safe rooms to flag a bonus copy for EntityTuner. It also measures how long
 * the player stays within 3 m of an anchor, to alert enemies and ambush the player, and watches
 * registered Engraved Doors to schedule a delayed wave. An ambush copies a random recent hostile
 * near the player and points it at them; OnKill picks at most one zone reaction per death. Reset
 * clears the timers, the kill record and the door lists at the start of a run.
 */
using System.Collections.Generic;
using UnityEngine;
using static ExtremeKnuckle.SHB;

namespace ExtremeKnuckle
{
    // The pressure mechanics: camping punishment, the Engraved Door ambush
    // wave, the 5-minute bonus copy, and reactions to kills.
    public static class Pressure
    {
        static Vector3 anchor;
        static float campTime;
        static float nextAmbushAt;
        /// <summary>
        /// Grows only outside safe rooms and is not cleared on entering one, so the five minutes
        /// may be split across several stretches.
        /// </summary>
        static float bonusTimer;
        static bool alerted;
        static bool hasAnchor;

        /// <summary>
        /// Instance IDs of denizens already handled, so each death reacts at most once per run.
        /// </summary>
        static readonly HashSet<int> killed = new HashSet<int>();
        static readonly List<DEN_EngravedDoor> doors = new List<DEN_EngravedDoor>();
        /// <summary>
        /// Doors the player has already come near; each one triggers at most one wave.
        /// </summary>
        static readonly HashSet<int> doorsPassed = new HashSet<int>();
        /// <summary>
        /// Time of the pending door wave; -1 means there is none.
        /// </summary>
        static float waveAt = -1f;
        static readonly List<GameObject> attracted = new List<GameObject>();

        public static void Reset()
        {
            hasAnchor = false;
            campTime = 0f;
            alerted = false;
            nextAmbushAt = 60f;
            bonusTimer = 0f;
            killed.Clear();
            doors.Clear();
            doorsPassed.Clear();
            waveAt = -1f;
        }

        public static void Tick()
        {
            if (!Ext.PlayerAlive() || Ext.Paused()) return;
            Vector3 pos = Ext.Player().transform.position;
            float dt = Time.deltaTime;
            bool safe = Ext.InSafeRoom();

            // 5 minutes outside safe rooms earns one bonus copy later
            if (!safe)
            {
                bonusTimer += dt;
                // Restarts from zero after 300 s, so a flag is raised every five minutes of
                // exposure.
                if (bonusTimer >= 300f)
                {
                    bonusTimer = 0f;
                    EntityTuner.PendingBonusCopy = true;
                    Ext.Debug("5 minutes outside safe rooms: next spawn may get a bonus copy.");
                }
            }

            // camping detection (safe rooms reset it)
            if (!hasAnchor || safe || (pos - anchor).sqrMagnitude > 3f * 3f)
            {
                // Moving more than 3 m from the anchor (squared distance 9), standing in a safe
                // room or having no anchor yet restarts camping from the current position.
                anchor = pos;
                hasAnchor = true;
                campTime = 0f;
                alerted = false;
                nextAmbushAt = 60f;
            }
            else
            {
                campTime += dt;
                // The 30 s alert fires once per camping spell and has no limit on how many
                // hostiles within 45 m it calls.
                if (campTime >= 30f && !alerted)
                {
                    alerted = true;
                    int n = AlertAround(pos, 45f, int.MaxValue, null);
                    Ext.Debug("Camping for 30 s: " + n + " enemies come to investigate.");
                }
                // Ambush rolls come at 60 s and then every 20 s: staying put for 100 s rolls at
                // 60, 80 and 100, each a 50% chance of one copy.
                if (campTime >= nextAmbushAt)
                {
                    nextAmbushAt += 20f; // keep going while you stay
                    if (Random.value < 0.5f) Ambush("Camping ambush", 1);
                }
            }

            // Engraved Door sequences
            for (int i = doors.Count - 1; i >= 0; i--)
            {
                // Iterating backwards lets RemoveAt drop destroyed doors without skipping the next
                // entry.
                var d = doors[i];
                if (d == null) { doors.RemoveAt(i); continue; }
                if (doorsPassed.Contains(d.GetInstanceID())) continue;
                if ((d.transform.position - pos).sqrMagnitude < 3.5f * 3.5f)
                {
                    doorsPassed.Add(d.GetInstanceID());
                    // Reaching a second door within 4 s pushes the same single wave later instead
                    // of adding another.
                    waveAt = Time.time + 4f;
                }
            }
            if (waveAt > 0f && Time.time >= waveAt)
            {
                waveAt = -1f;
                // The wave is cleared before this check, so a wave due while the player is in a
                // safe room is dropped, not delayed.
                if (!safe) Ambush("Engraved Door wave", 2);
            }
        }

        public static void OnEngravedDoor(GameEntity g)
        {
            // Registers a door once; entities that are not Engraved Doors are ignored.
            var d = g as DEN_EngravedDoor;
            if (d != null && !doors.Contains(d)) doors.Add(d);
        }

        static void Ambush(string why, int count)
        {
            var pool = EntityTuner.RecentHostiles;
            for (int i = 0; i < count; i++)
            {
                GameEntity src = null;
                // Makes up to 8 random picks per copy, skipping dead or inactive entities,
                // turrets, barnacles and striders.
                for (int tries = 0; tries < 8 && pool.Count > 0; tries++)
                {
                    var cand = pool[Random.Range(0, pool.Count)];
                    if (cand != null && !cand.dead && cand.gameObject.activeInHierarchy &&
                        !(cand is DEN_Turret) && !(cand is DEN_Barnacle) && !(cand is DEN_Strider)) { src = cand; break; }
                }
                // With no candidate the whole ambush stops, not just this copy.
                if (src == null) { Ext.DebugOnce("noamb" + Ext.Where, why + ": nothing nearby to send."); return; }
                // The copy is made from the picked entity's own GameObject, passing 9 and 18 as
                // distances, and its AI is then pointed at the player.
                var spawned = EntityTuner.SpawnNearPlayer(src.gameObject, 9f, 18f, why);
                if (spawned != null)
                {
                    var ai = spawned.GetComponent<AIGameEntity>();
                    if (ai != null) Alert(ai);
                }
            }
        }

        static void Alert(AIGameEntity ai)
        {
            var player = Ext.Player();
            if (ai == null || player == null) return;
            // Separate try blocks mean that a failure to set the transform target still lets the
            // position target be set.
            try { ai.SetTarget(player.transform); } catch { }
            try { ai.SetTargetPosition(player.transform.position); } catch { }
        }

        static int AlertAround(Vector3 pos, float radius, int max, System.Func<GameEntity, bool> filter)
        {
            int n = 0;
            var list = GameEntity.entities;
            if (list == null) return 0;
            // Iterates over a copy, so alerting cannot disturb the enumeration of the live list.
            // Stops after max alerts; mothers, turrets, non-AI entities and non-hostile entities
            // are never counted.
            foreach (var e in list.ToArray())
            {
                if (n >= max) break;
                if (e == null || e.dead) continue;
                var ai = e as AIGameEntity;
                if (ai == null || !Rules.IsHostile(e)) continue;
                if (e is DEN_Mother) continue;
                if (e is DEN_Turret) continue;
                if (filter != null && !filter(e)) continue;
                if ((e.transform.position - pos).sqrMagnitude > radius * radius) continue;
                Alert(ai);
                n++;
            }
            return n;
        }

        public static void OnKill(Denizen d)
        {
            if (d == null || !Ext.IsOn()) return;
            // de-dupe: the kill event can arrive twice per death
            if (!killed.Add(d.GetInstanceID())) return;
            try
            {
                // The reactions are checked in order and each one returns, so a death triggers at
                // most one of them.
                string nm = d.gameObject.name.ToLowerInvariant();
                var zone = Ext.Zone;
                Vector3 pos = d.transform.position;

                // Silos: bloodbugs sometimes come in twos
                if (zone == Zone.Silos && (d is DEN_Bloodbug || nm.Contains("bloodbug")))
                {
                    if (Random.value < 0.35f)
                    {
                        // Uses the dead bloodbug's own object if no prefab of that name is found;
                        // a successful 35% roll spawns two.
                        var prefab = Util.FindPrefabNamed("Denizen_Bloodbug") ?? d.gameObject;
                        for (int i = 0; i < 2; i++) EntityTuner.SpawnNearPlayer(prefab, 10f, 20f, "Bloodbug death attracts another");
                    }
                    return;
                }

                // The Pipeworks: a killed barnacle wakes the ones nearby
                if (zone == Zone.Pipeworks && d is DEN_Barnacle && Random.value < 0.4f)
                {
                    var player = Ext.Player();
                    int n = 0;
                    foreach (var e in GameEntity.entities.ToArray())
                    {
                        var b = e as DEN_Barnacle;
                        if (b == null || b == d || b.dead) continue;
                        // Each other live barnacle within 18 m reaches toward the player; failures
                        // are skipped and not counted.
                        if ((b.transform.position - pos).sqrMagnitude < 18f * 18f && player != null)
                        {
                            try { b.ReachTongues(player.transform); n++; } catch { }
                        }
                    }
                    if (n > 0) Ext.Debug("Barnacle killed: " + n + " nearby barnacles lash out.");
                    return;
                }

                // Hive: spider calls
                if (zone == Zone.Nest && (nm.Contains("sprider") || nm.Contains("spider")))
                {
                    // Alerts at most 4 hostiles within 35 m whose names contain either spelling.
                    int n = AlertAround(pos, 35f, 4, e => { string n2 = e.gameObject.name.ToLowerInvariant(); return n2.Contains("sprider") || n2.Contains("spider"); });
                    if (n > 0) Ext.Debug("Sprider killed: " + n + " Spriders alerted.");
                    return;
                }

                // Hive: shoot one Flier Swarm blob, the other chases
                if (zone == Zone.Nest && (d is DEN_BasicDenizen_Flier_Swarm || nm.Contains("swarm")))
                {
                    AlertAround(pos, 30f, 6, e => e is DEN_BasicDenizen_Flier_Swarm || e.gameObject.name.ToLowerInvariant().Contains("swarm"));
                    return;
                }

                // Hive: killing an aunt wakes nearby aunts
                if (zone == Zone.Nest && nm.Contains("aunt"))
                {
                    AlertAround(pos, 30f, 2, e => e.gameObject.name.ToLowerInvariant().Contains("aunt"));
                    return;
                }
            }
            catch (System.Exception e) { Ext.LogOnce("onkill", "Kill rule failed: " + e.Message); }
        }
    }
}
