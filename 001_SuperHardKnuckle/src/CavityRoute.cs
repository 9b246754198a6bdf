using System;
using System.Collections.Generic;
using UnityEngine;

namespace SuperHardKnuckle
{
    // BODY CAVITY ROUTE - the Security Shaft stays sealed until the Body Cavity
    // is beaten: stepping into it pushes you back to safe ground. The cavity
    // counts as beaten when you leave it by another level than you came in,
    // after the Rat King is dealt with, or on a matching game flag; you are
    // then sent back to the break room if it is still loaded. All config-driven.
    internal static class CavityRoute
    {
        // Run-scoped flag: set when the cavity route is beaten this run.
        public const string Flag = "skmod_run_cavity_done";
        public const string OldSavedFlag = "skmod_cavity_done";
        private static bool doneLocal;
        /// <summary>
        /// The local bool covers a failed flag write. A failed flag read counts as not done.
        /// </summary>
        public static bool Done
        {
            get
            {
                if (doneLocal) return true;
                try { return CL_GameManager.HasActiveFlag(Flag, false); } catch { return false; }
            }
        }
        private static M_Level lastLevel;          // for routing-time level tracking
        private static M_Level levelBeforeCavity;
        private static bool inCavity;
        private static bool ratKingSeen;
        private static bool ratKingDealt;
        private static bool hasBreakRoom;
        private static Vector3 breakRoomPos;
        private static M_Level breakRoomLevel;
        private static bool hasOutside;
        private static Vector3 lastOutsidePos;
        /// <summary>
        /// Holds up to 10 grounded positions sampled every 0.5 s, so the oldest is about 5 s old.
        /// </summary>
        private static readonly Queue<Vector3> history = new Queue<Vector3>();
        private static float blockCooldown;
        private static float nextTick;

        public static void Reset()
        {
            doneLocal = false; lastLevel = null; levelBeforeCavity = null; inCavity = false;
            ratKingSeen = ratKingDealt = false;
            hasBreakRoom = false; breakRoomLevel = null;
            hasOutside = false; blockCooldown = 0f;
            history.Clear();
        }

        /// <summary>
        /// Comma-separated keywords are trimmed and lowercased, and empty entries are skipped. The
        /// text must already be lowercase to match.
        /// </summary>
        private static bool HasAny(string text, string csv)
        {
            foreach (string raw in csv.Split(','))
            {
                string k = raw.Trim().ToLowerInvariant();
                if (k.Length > 0 && text.Contains(k)) return true;
            }
            return false;
        }

        public static void Tick()
        {
            if (!Cfg.CavityRoute.Value) return;
            ENT_Player player = Util.Player();
            if (player == null || player.dead || CL_GameManager.isDead()) return;
            M_Level level = CL_EventManager.currentLevel;
            M_Subregion sub = CL_EventManager.currentSubregion;
            // "cavity" anywhere in the level or subregion names marks the cavity.
            string text = ((level != null ? level.levelName + " " + level.name : "") + " " +
                           (sub != null ? sub.subregionName + " " + sub.name : "")).ToLowerInvariant();
            bool isCavity = text.Contains("cavity");
            bool isShaft = IsServiceShaft(level, sub);
            bool grounded = false;
            // If the grounded check throws, this stays false, which stops both break-room and
            // safe-ground tracking for that frame.
            try { grounded = player.IsGrounded(false); } catch { }

            // Remember the break room (safe area in the starting zone, away from
            // both the cavity and the security shaft, on solid ground).
            if (Zones.Current == Zone.Habitation && level != null && level.safeArea && !isCavity && !isShaft && grounded)
            { hasBreakRoom = true; breakRoomPos = player.transform.position; breakRoomLevel = level; }

            // Track safe ground BEFORE entering the shaft / cavity.
            if (!isShaft && !isCavity && grounded && Time.unscaledTime >= nextTick)
            {
                // Using the oldest sample means a push-back lands about 5 s (10 × 0.5 s) before
                // the player reached the shaft, not at its edge.
                nextTick = Time.unscaledTime + 0.5f;
                history.Enqueue(player.transform.position);
                while (history.Count > 10) history.Dequeue();
                hasOutside = true;
                lastOutsidePos = history.Peek();   // delayed position = a few seconds back
            }

            // Cavity state: Rat King present -> (died / despawned) => beaten.
            if (inCavity)
            {
                // ratKingSeen latches once any live, active Rat King exists. It counts as dealt
                // with only when none remains afterwards. A cavity where one was never seen cannot
                // be beaten this way.
                List<DEN_RatKing> ratKings = DEN_RatKing.activeRatKings;
                bool ratNow = false;
                if (ratKings != null)
                    foreach (DEN_RatKing r in ratKings)
                        if (r != null && !r.dead && r.gameObject.activeInHierarchy) { ratNow = true; ratKingSeen = true; }
                if (ratKingSeen && !ratNow && !ratKingDealt)
                { ratKingDealt = true; Util.Debug("Body cavity: Rat King dealt with."); }
            }

            // Level transitions.
            if (level != lastLevel)
            {
                // lastLevel starts null, so the first tick after Reset is treated as a transition.
                M_Level prevLevel = lastLevel;
                lastLevel = level;
                if (isCavity && !inCavity)
                {
                    inCavity = true; levelBeforeCavity = prevLevel; ratKingSeen = ratKingDealt = false;
                    Util.Debug("Entered the body cavity from " + (prevLevel != null ? prevLevel.levelName : "?"));
                }
                else if (!isCavity && inCavity)
                {
                    inCavity = false;
                    // Leaving into a level other than the one entered from counts as reaching the
                    // end.
                    bool reachedEnd = level != levelBeforeCavity;
                    if ((reachedEnd || ratKingDealt) && !Done) Complete(reachedEnd ? "reached the end of the body cavity" : "came back after dealing with the Rat King");
                    else Util.Debug("Left the body cavity without finishing it.");
                }
            }

            // Route back if you climb into the shaft without beating the cavity.
            if (isShaft && !Done && Time.unscaledTime >= blockCooldown)
            {
                // The 1.5 s unscaled cooldown stops the teleport and flash from repeating every
                // frame while inside the shaft.
                blockCooldown = Time.unscaledTime + 1.5f;
                // The delayed outside spot is preferred, then the break room. With neither, or no
                // ground under the target, the player is only warned.
                Vector3? dest = hasOutside ? (Vector3?)lastOutsidePos : (hasBreakRoom ? (Vector3?)breakRoomPos : null);
                if (dest != null && GroundBelow(dest.Value))
                {
                    CL_GameManager.gMan.TeleportPlayer(dest.Value + Vector3.up * 0.2f);
                    Util.Debug("Security Shaft is sealed - pushed back to " + dest.Value);
                }
                Hud.Flash("SECURITY GATE SEALED - beat the Body Cavity first");
            }
        }

        // Leaving the cavity chamber while inside the cavity counts as getting
        // through it.
        public static void OnChamberLeft()
        {
            if (Cfg.CavityRoute.Value && inCavity && !Done) Complete("left the body cavity chamber");
        }

        /// <summary>
        /// doneLocal is set first, so the shaft unlocks even when the flag write throws.
        /// </summary>
        private static void Complete(string why)
        {
            doneLocal = true;
            try { CL_GameManager.SetGameFlag(Flag, true, "", false, false); } catch (Exception e) { Util.LogOnce("cavflag", "Could not save the body cavity flag: " + e.Message); }
            Util.Debug("Body cavity beaten (" + why + "). Security Shaft unlocked.");
            Hud.Flash("BODY CAVITY BEATEN - the security gate opens");
            // The teleport only happens if the break-room level is still active and has ground
            // under the saved spot.
            if (hasBreakRoom && breakRoomLevel != null && breakRoomLevel.gameObject.activeInHierarchy && GroundBelow(breakRoomPos))
            { CL_GameManager.gMan.TeleportPlayer(breakRoomPos + Vector3.up * 0.2f); Util.Debug("Teleported back to the break room (" + breakRoomLevel.levelName + ")."); }
            else Util.Debug("Break room isn't loaded any more, so no teleport back.");
        }

        /// <summary>
        /// The order matters: intro, interlude and cavity names and safe areas are rejected before
        /// any keyword test. A subregion match needs a named level and rejects "ending" subregions.
        /// </summary>
        private static bool IsServiceShaft(M_Level lv, M_Subregion sr)
        {
            string t = lv != null ? (lv.levelName + " " + lv.name).ToLowerInvariant() : "";
            // Exclude the intro/interlude/cavity chambers up front.
            if (t.Contains("intro") || t.Contains("interlude") || t.Contains("cavity")) return false;
            if (lv != null && lv.safeArea) return false;   // break rooms are not shaft chambers, even if a keyword matches
            if (t.Length > 0 && HasAny(t, Cfg.ServiceShaftKeywords.Value)) return true;   // chamber names come first
            string s = sr != null ? (sr.subregionName + " " + sr.name).ToLowerInvariant() : "";
            if (t.Length > 0)
                if (s.Contains("service shaft") || s.Contains("service_shaft")) return !s.Contains("ending");
            return false;
        }

        // Called for every game flag that is set.
        public static void OnFlag(string name, bool state)
        {
            // Only flags being turned on count. Once the route is done, later flags are ignored.
            if (!state || string.IsNullOrEmpty(name) || !Cfg.CavityRoute.Value || Done) return;
            string n = name.ToLowerInvariant();
            // Any flag naming the cavity, but not an intro, completes the route if it contains one
            // of these broad substrings.
            if (!n.Contains("cavity") || n.Contains("intro")) return;
            if (n.Contains("complete") || n.Contains("finish") || n.Contains("beat") || n.Contains("end") || n.Contains("escape") || n.Contains("exit") || n.Contains("done") || n.Contains("win"))
                Complete("game flag " + name);
        }

        /// <summary>
        /// Casts down from 1 m above the spot for 3 m, which finds solid ground up to 2 m below it.
        /// Triggers are ignored and every layer is hit.
        /// </summary>
        private static bool GroundBelow(Vector3 pos)
        { return Physics.Raycast(pos + Vector3.up * 1f, Vector3.down, 3f, ~0, QueryTriggerInteraction.Ignore); }

        // True if the name matches one of the configured amalgam keywords.
        public static bool IsAmalgam(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return HasAny(name.ToLowerInvariant(), Cfg.AmalgamKeywords.Value);
        }
    }
}
