/*
 * Runs EXTREME's per-frame timer rules in place of SUPER HARD's Timers.Tick: a Remains spawner and
 * a Mother chase countdown. Tick_Pre calls Tick and returns false, so the original is skipped
 * while the mode is on. SHB.Timers.MotherLeft is shared with the HUD, where -1 means no countdown.
 * timedMother and motherDone let each Mother instance start at most one chase, and Reset clears
 * them for a new run.
 */
using System;
using UnityEngine;

namespace ExtremeKnuckle
{
    public static class ExtTimers
    {
        private static DEN_Mother timedMother;
        private static bool motherDone;

        public const float MotherStart = 50f;
        public const float MotherEscape = 100f;

        public static void Reset()
        {
            timedMother = null;
            motherDone = false;
        }

        public static bool Tick_Pre()
        {
            if (!Ext.IsOn()) return true;
            try { Tick(); }
            catch (Exception e) { Ext.LogOnce("timers", "Timer rule failed: " + e.Message); }
            return false;
        }

        private static void Tick()
        {
            ENT_Player p = Ext.Player();
            if (p == null || p.dead || CL_GameManager.isDead() || Ext.Paused()) return;

            // ---- Remains timer: counts outside safe rooms.
            if (!Ext.InSafeRoom()) SHB.Timers.RemainsTimer += Time.deltaTime;
            // The timer resets whether or not a Remains spawns, so a skipped spawn waits a full
            // interval before the next check.
            if (SHB.Timers.RemainsTimer >= SHB.Cfg.RemainsInterval.Value)
            {
                SHB.Timers.RemainsTimer = 0f;
                DEN_Remains_Active[] all = UnityEngine.Object.FindObjectsByType<DEN_Remains_Active>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                int alive = 0;
                foreach (DEN_Remains_Active r in all)
                    if (r != null && !r.dead) alive++;
                if (alive < 2) SHB.Timers.SpawnRemains();
                else Ext.Debug("Remains timer: already 2 Remains hunting you.");
            }

            // ---- Mother chase: Nest, 50 m -> 15 s -> escape at 100 m.
            if (Ext.Zone != SHB.Zone.Nest) { if (SHB.Timers.MotherLeft >= 0f) motherDone = true; SHB.Timers.MotherLeft = -1f; return; }
            DEN_Mother m = DEN_Mother.instance;
            if (m == null || !m.gameObject.activeInHierarchy || m.dead)
            {
                if (SHB.Timers.MotherLeft >= 0f)
                {
                    SHB.Timers.MotherLeft = -1f;
                    motherDone = true;
                }
                return;
            }
            // A different Mother instance re-arms the chase; without this, motherDone left from an
            // earlier one would block it.
            if (m != timedMother)
            {
                timedMother = m;
                motherDone = false;
                SHB.Timers.MotherLeft = -1f;
            }
            float d = Vector3.Distance(p.transform.position, m.transform.position);
            // Example: with MotherSeconds at 15, coming within 50 m starts a 15 s count; getting
            // past 100 m before it reaches zero ends it as escaped.
            if (SHB.Timers.MotherLeft < 0f && !motherDone && d < MotherStart)
            {
                SHB.Timers.MotherLeft = SHB.Cfg.MotherSeconds.Value;
                SHB.Hud.Flash("SHE SEES YOU - RUN");
                Ext.Debug("Mother: " + SHB.Timers.MotherLeft + " s to get " + Math.Round(MotherEscape, 0) + " m away.");
            }
            if (SHB.Timers.MotherLeft < 0f) return;

            if (d > MotherEscape)
            {
                SHB.Timers.MotherLeft = -1f;
                motherDone = true;
                SHB.Hud.Flash("ESCAPED");
                Ext.Debug("Escaped the Mother.");
                return;
            }
            SHB.Timers.MotherLeft -= Time.deltaTime;
            if (SHB.Timers.MotherLeft > 0f) return;
            SHB.Timers.MotherLeft = -1f;
            motherDone = true;
            Ext.Debug("Mother escape countdown ran out.");
            // Each call has its own try, so a failed enrage still leads to the kill.
            try { m.Enrage(true); }
            catch (Exception e) { Ext.LogOnce("enrage", "Enrage failed: " + e.Message); }
            // If the Mother's own kill throws, the player is killed directly, so a timeout still
            // ends the run.
            try { m.KillPlayer(); }
            catch (Exception e) { Ext.LogOnce("mkill", "Mother kill failed: " + e.Message); p.Kill("mother"); }
        }
    }

}
