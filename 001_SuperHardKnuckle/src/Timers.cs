/*
 * Runs two per-frame timers from Tick, using Time.deltaTime. Both freeze while the player is
 * missing or dead, or the game is paused. The Remains timer spawns a Remains near the player at
 * each configured interval. The Mother timer runs a small state machine per Mother instance: it
 * arms within 35 m, finishes harmlessly beyond 70 m, and on expiry enrages her and kills the
 * player. OnButtonPressed counts distinct buttons near her and can mark her saved, which stops the
 * timer for good. Reset returns everything to its starting state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SuperHardKnuckle
{
    internal static class Timers
    {
        public static float RemainsTimer;

        /// <summary>
        /// A value of -1 means "no countdown running"; any value of zero or more is the seconds
        /// left.
        /// </summary>
        public static float MotherLeft = -1f;
        /// <summary>
        /// The Mother the other fields refer to. When a different instance appears, the state is
        /// reset.
        /// </summary>
        private static DEN_Mother timedMother;
        /// <summary>
        /// Set once the countdown has ended in any way. It stops the countdown from re-arming for
        /// the same Mother.
        /// </summary>
        private static bool motherDone;
        private static bool motherSaved;
        private static readonly HashSet<int> motherButtons = new HashSet<int>();

        public static void Reset()
        {
            RemainsTimer = 0f;
            MotherLeft = -1f;
            timedMother = null;
            motherDone = false;
            motherSaved = false;
            motherButtons.Clear();
        }

        public static void Tick()
        {
            ENT_Player p = Util.Player();
            // Returning early means neither timer advances while the player is dead or paused.
            if (p == null || p.dead || CL_GameManager.isDead()) return;
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;

            RemainsTimer += Time.deltaTime;
            if (RemainsTimer >= Cfg.RemainsInterval.Value)
            {
                RemainsTimer = 0f;
                SpawnRemains();
            }

            if (Zones.Current == Zone.Nest)
            {
                DEN_Mother m = DEN_Mother.instance;
                if (m != null && m.gameObject.activeInHierarchy && !m.dead)
                {
                    // A new Mother instance gets a fresh state, so an earlier success or failure
                    // does not carry over.
                    if (!ReferenceEquals(m, timedMother))
                    {
                        timedMother = m;
                        MotherLeft = -1f;
                        motherDone = false;
                        motherSaved = false;
                        motherButtons.Clear();
                    }
                    // Once she is saved, the countdown stays off for this Mother.
                    if (motherSaved) { MotherLeft = -1f; return; }
                    float dist = Vector3.Distance(p.transform.position, m.transform.position);
                    // The countdown arms only once per Mother. The 35 m start and 70 m escape
                    // distances leave a gap, so hovering between them does not restart it.
                    if (MotherLeft < 0f && !motherDone && dist < 35f)
                    {
                        MotherLeft = Cfg.MotherSeconds.Value;
                        Util.Debug("Mother section: " + MotherLeft + " seconds.");
                    }
                    if (MotherLeft >= 0f)
                    {
                        if (dist > 70f)
                        {
                            MotherLeft = -1f;
                            motherDone = true;
                            Util.Debug("Made it past the Mother.");
                        }
                        else
                        {
                            MotherLeft -= Time.deltaTime;
                            // On expiry the state is marked done before the calls. Each call is
                            // guarded on its own, so a failing Enrage still lets KillPlayer run.
                            if (MotherLeft <= 0f)
                            {
                                MotherLeft = -1f;
                                motherDone = true;
                                Util.Debug("Mother timer ran out.");
                                try { m.Enrage(true); }
                                catch (System.Exception e) { Util.LogOnce("enrage", "Enrage failed: " + e.Message); }
                                try { m.KillPlayer(); }
                                catch (System.Exception e) { Util.LogOnce("motherkill", "Mother kill failed: " + e.Message); }
                            }
                        }
                    }
                }
                else if (MotherLeft >= 0f)
                {
                    MotherLeft = -1f;
                    motherDone = true;
                }
            }
            else
            {
                // Leaving the Nest clears a running countdown but keeps motherDone. The countdown
                // can re-arm on return only if it never finished.
                MotherLeft = -1f;
            }
        }

        /// <summary>Every button pressed in the Mother's room counts towards
        /// saving her.</summary>
        public static void OnButtonPressed(Component button)
        {
            if (button == null || motherSaved) return;
            if (Zones.Current != Zone.Nest) return;
            DEN_Mother m = DEN_Mother.instance;
            if (m == null || m.dead) return;
            if (Vector3.Distance(button.transform.position, m.transform.position) > Cfg.MotherRoomRadius.Value) return;
            // HashSet.Add returns false for a button already counted, so repeated presses of one
            // button count once.
            if (!motherButtons.Add(button.GetInstanceID())) return;
            Util.Debug("Mother's room button pressed: " + button.gameObject.name + " (" + motherButtons.Count + "/" + Cfg.MotherButtons.Value + ")");
            if (motherButtons.Count >= Cfg.MotherButtons.Value)
            {
                motherSaved = true;
                motherDone = true;
                // Setting timedMother to this Mother stops the next Tick from treating her as a
                // new instance, which would clear motherSaved.
                timedMother = m;
                MotherLeft = -1f;
                Util.Debug("The Mother is saved - her timer stops.");
                Hud.Flash("SHE IS SAVED");
            }
        }

        private static void SpawnRemains()
        {
            GameObject prefab = Util.FindPrefabWith<DEN_Remains_Active>();
            // With no prefab, the timer has already been reset, so the next attempt waits a full
            // interval.
            if (prefab == null) return;
            Vector3 spot;
            // With no spot 14 to 26 m from the player, the next attempt comes 15 seconds later
            // instead of after a full interval.
            if (!Util.SpotAroundPlayer(14f, 26f, out spot)) { RemainsTimer = Cfg.RemainsInterval.Value - 15f; return; }
            Transform parent = null;
            // If the level root cannot be found, the Remains spawns with no parent.
            try { parent = WorldLoader.GetCurrentLevelParentRoot(); } catch { }
            GameObject obj = Util.Spawn(prefab, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), parent);
            DEN_Remains_Active remains = obj != null ? obj.GetComponentInChildren<DEN_Remains_Active>(true) : null;
            // The spawned Remains is switched active at once rather than left in its prefab state.
            if (remains != null) remains.active = true;
            Util.Debug("Remains spawned at " + spot + " (" + (obj != null ? obj.name : "failed") + ")");
            Hud.Flash("Something remains...");
        }
    }
}
