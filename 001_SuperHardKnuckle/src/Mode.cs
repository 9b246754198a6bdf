/*
 * Adds a "SUPER HARD" setting to the game's gamemodes and drives the global changes tied to it.
 * MenuTick runs at most once per second and passes every database gamemode and the current one to
 * EnsureInjected. EnsureInjected clones an existing setting once, appends that one shared clone to
 * each eligible gamemode, and blacklists non-binding trinkets on first injection. IsActive caches
 * per frame whether the current gamemode has the setting on. ApplyGlobalToggles switches
 * leaderboards off and forces cavity subregions open while active, restoring the saved values when
 * called with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SuperHardKnuckle
{
    internal static class Mode
    {
        /// <summary>
        /// This id tags the cloned setting. It is also what trinket blacklists and HasActiveSetting
        /// are checked against.
        /// </summary>
        public const string SettingId = "skmod_super";
        public const string Title = "SUPER HARD";

        public static string Description
        {
            get { return "Everything at once: +20% gravity, 3-second grip, no trinkets, weaker hammer, Remains every 10 minutes, 40% Engraved Doors, red roaches always, Hard Mode + Survival on. Every zone gets nastier."; }
        }

        // ---- Gamemode setting ---------------------------------------------------

        static GamemodeSetting setting;
        /// <summary>
        /// Gamemodes that EnsureInjected has fully handled; RemoveEverywhere walks this set.
        /// Nothing shown here clears it.
        /// </summary>
        static readonly HashSet<M_Gamemode> injected = new HashSet<M_Gamemode>();
        /// <summary>
        /// Filled with the ids of other settings whose id, title or object name contains "hard" or
        /// "surviv"; nothing in this class reads them.
        /// </summary>
        internal static readonly HashSet<string> HardIds = new HashSet<string>();
        internal static readonly HashSet<string> SurvivalIds = new HashSet<string>();

        static float nextMenuTick;

        public static void MenuTick()
        {
            if (Time.unscaledTime < nextMenuTick) return;
            // Uses unscaled time so the one-second throttle still runs while the game is paused.
            nextMenuTick = Time.unscaledTime + 1f;
            try
            {
                WKAssetDatabase db = Util.Db();
                if (db != null && db.gamemodeAssets != null)
                    foreach (M_Gamemode gm in db.gamemodeAssets) EnsureInjected(gm);
                // The current gamemode is checked separately because it may not be in the database
                // list.
                EnsureInjected(CL_GameManager.GetCurrentGamemode());
            }
            catch (Exception e) { Util.LogOnce("menutick", "Gamemode scan failed: " + e.Message); }
        }

        // Take the setting back out of every gamemode it was added to.
        public static void RemoveEverywhere()
        {
            // Only the list entries are removed. The shared clone and the injected set are kept,
            // so a later EnsureInjected re-adds the same object without logging or blacklisting
            // again.
            foreach (M_Gamemode gm in injected)
            {
                if (gm == null || gm.gamemodeSettings == null) continue;
                gm.gamemodeSettings.RemoveAll(x => x != null && x.id == SettingId);
            }
        }

        public static void EnsureInjected(M_Gamemode mode)
        {
            if (mode == null || mode.gamemodeSettings == null) return;
            List<GamemodeSetting> list = mode.gamemodeSettings;

            // If the mod is marked broken, STAY out. Half-injected is worse than
            // not injected.
            if (Broken)
            {
                list.RemoveAll(x => x != null && x.id == SettingId);
                return;
            }
            // An empty list has no setting to clone from, so it is left alone.
            if (list.Count == 0) return;

            GamemodeSetting template = null;
            GamemodeSetting ironMan = null;
            GamemodeSetting any = null;
            // Only ever examine settings we did NOT create ourselves.
            foreach (GamemodeSetting s in list)
            {
                // The clone is skipped because its title "SUPER HARD" would otherwise be picked as
                // the hard template and its id recorded in HardIds.
                if (s == null || s == setting) continue;
                if (any == null) any = s;
                string n = (s.id + " " + s.title + " " + s.name).ToLowerInvariant();
                if (n.Contains("hard")) { HardIds.Add(s.id); if (template == null) template = s; }
                if (n.Contains("iron") && ironMan == null) ironMan = s;
                if (n.Contains("surviv")) SurvivalIds.Add(s.id);
            }
            // A gamemode qualifies if it has a hard-looking or iron-looking setting, or if
            // allowHardmode is set.
            if (template == null && ironMan == null && !mode.allowHardmode) return;

            if (!list.Any(s => s != null && s.id == SettingId))
            {
                // Cloning prefers a hard setting, then an iron one, then the first non-null
                // setting. Only the first gamemode that creates the clone decides which one is
                // used.
                GamemodeSetting src = template ?? ironMan ?? any;
                if (src == null) return;
                if (setting == null) setting = Create(src);
                list.Add(setting);
            }

            // HashSet.Add returns true only the first time for a gamemode, so the log and trinket
            // blacklist happen once per gamemode. This also holds when the setting was already in
            // its list.
            if (injected.Add(mode))
            {
                Util.Debug("Added SUPER HARD to gamemode '" + mode.gamemodeName + "'. Its settings: "
                    + string.Join(", ", list.Where(s => s != null).Select(s => s.id + " (" + s.title + ")").ToArray()));
                BlacklistTrinkets(mode);
            }
        }

        static GamemodeSetting Create(GamemodeSetting template)
        {
            // Instantiate copies every field of the template, so any field not overwritten below
            // keeps the template's value. DontSave keeps the clone out of saved scenes and assets.
            GamemodeSetting s = UnityEngine.Object.Instantiate(template);
            s.name = "GamemodeSetting_SuperHard";
            s.hideFlags = HideFlags.DontSave;
            s.id = SettingId;
            s.title = Title;
            s.description = Description;
            s.color = new Color(1f, 0.12f, 0.08f, 1f);
            // A fresh empty list means the template's exclusive settings are not carried over.
            s.exclusiveSettings = new List<string>();
            s.nameAppend = "Super Hard";
            s.leaderboardAppendID = "superhardmod";
            s.allowDownstream = false;
            s.downstreamId = "";
            return s;
        }

        // Keep every non-binding trinket out of runs with this setting on.
        static void BlacklistTrinkets(M_Gamemode mode)
        {
            try
            {
                // Trinkets come from the gamemode's own pool and the whole asset database. Overlap
                // is harmless because the Contains check adds the id only once. The changes land
                // on the shared Trinket assets.
                List<Trinket> all = new List<Trinket>();
                if (mode.availableTrinkets != null && mode.availableTrinkets.trinkets != null)
                    all.AddRange(mode.availableTrinkets.trinkets);

                WKAssetDatabase db = Util.Db();
                if (db != null && db.trinketAssets != null) all.AddRange(db.trinketAssets);

                foreach (Trinket t in all)
                {
                    if (t == null || t.isBinding) continue;
                    if (t.settingBlacklist == null) t.settingBlacklist = new List<string>();
                    if (!t.settingBlacklist.Contains(SettingId)) t.settingBlacklist.Add(SettingId);
                }
            }
            catch (Exception e) { Util.LogOnce("trinketbl", "Trinket blacklist failed: " + e.Message); }
        }

        // ---- Active check -------------------------------------------------------

        static int cacheFrame = -1;
        static bool cacheValue;

        /// <summary>
        /// The first call in a frame evaluates the setting and later calls in that frame reuse the
        /// result. A missing game manager or any exception caches false for that frame.
        /// </summary>
        public static bool IsActive()
        {
            if (cacheFrame == Time.frameCount) return cacheValue;
            cacheFrame = Time.frameCount;
            cacheValue = false;
            try
            {
                if (CL_GameManager.gMan == null) return false;
                cacheValue = IsOnFor(CL_GameManager.GetCurrentGamemode());
            }
            catch { cacheValue = false; }
            return cacheValue;
        }

        // HasActiveSetting can throw on some gamemodes; treat that as off.
        [ThreadStatic] internal static bool InCheck;
        /// <summary>
        /// Guarded by the thread-static InCheck flag, so a nested call on the same thread while
        /// HasActiveSetting is running returns false instead of checking again.
        /// </summary>
        public static bool IsOnFor(M_Gamemode mode)
        {
            if (mode == null) return false;
            // Do not re-enter while a check is already running.
            if (InCheck) return false;
            InCheck = true;
            try { return mode.HasActiveSetting(SettingId); }
            catch { return false; }
            finally { InCheck = false; }
        }

        /// <summary>
        /// Stays null until EnsureInjected first clones a setting.
        /// </summary>
        public static GamemodeSetting Setting { get { return setting; } }

        // ---- Leaderboard shield -------------------------------------------------
        // Leaderboards are switched off while the mode is on, and the previous
        // value is restored afterwards.
        static bool leaderboardsTouched;
        /// <summary>
        /// Holds the leaderboard flag as it was before the first active call, and is valid only
        /// while leaderboardsTouched is true.
        /// </summary>
        static bool leaderboardsBefore;

        // ---- Body cavity route --------------------------------------------------
        // Open it by default instead of rolling the dice. Chance 1 is already in
        // the 0-1 range, and guaranteeIfNotVisited makes sure an unvisited zone
        // pops it on first arrival. Restored on disable.
        static readonly Dictionary<M_Subregion, KeyValuePair<float, bool>> cavityBackup =
            new Dictionary<M_Subregion, KeyValuePair<float, bool>>();

        /// <summary>
        /// While true, EnsureInjected strips the setting from every gamemode it sees instead of
        /// adding it.
        /// </summary>
        internal static bool Broken;

        /// <summary>
        /// The leaderboard value is saved only on the first active call, so repeated calls keep the
        /// original. A call with active false, or with DisableLeaderboards off, restores it once.
        /// For example, if the flag starts false, an active call sets it true and a later inactive
        /// call sets it back to false.
        /// </summary>
        public static void ApplyGlobalToggles(bool active)
        {
            try
            {
                if (active && Cfg.DisableLeaderboards.Value)
                {
                    if (!leaderboardsTouched)
                    {
                        leaderboardsBefore = CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards;
                        leaderboardsTouched = true;
                    }
                    CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
                }
                else if (leaderboardsTouched)
                {
                    CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = leaderboardsBefore;
                    leaderboardsTouched = false;
                }
            }
            catch (Exception e) { Util.LogOnce("lb", "Leaderboard toggle failed: " + e.Message); }

            try
            {
                if (active)
                {
                    // Backups are taken only when the dictionary is empty, so repeated active
                    // calls never save already-forced values. If no subregion name contains
                    // "cavity", the scan runs again on every active call.
                    if (cavityBackup.Count == 0)
                    {
                        WKAssetDatabase db = Util.Db();
                        if (db != null && db.subRegionAssets != null)
                        {
                            foreach (M_Subregion r in db.subRegionAssets)
                            {
                                if (r == null) continue;
                                string n = (r.name + " " + r.subregionName).ToLowerInvariant();
                                if (!n.Contains("cavity")) continue;
                                cavityBackup[r] = new KeyValuePair<float, bool>(r.chance, r.guaranteeIfNotVisited);
                                // Mathf.Max raises the chance to at least 1 but leaves a higher
                                // value as it is. For example, 0.3 becomes 1.
                                r.chance = Mathf.Max(r.chance, 1f);
                                r.guaranteeIfNotVisited = true;
                                Util.Debug("Forcing body cavity route: " + r.name);
                            }
                        }
                    }
                }
                else if (cavityBackup.Count > 0)
                {
                    // Each matched subregion gets back its saved chance and guarantee flag, and
                    // clearing the backup lets the next active call take fresh backups.
                    foreach (KeyValuePair<M_Subregion, KeyValuePair<float, bool>> kv in cavityBackup)
                    {
                        if (kv.Key == null) continue;
                        kv.Key.chance = kv.Value.Key;
                        kv.Key.guaranteeIfNotVisited = kv.Value.Value;
                    }
                    cavityBackup.Clear();
                }
            }
            catch (Exception e) { Util.LogOnce("cavity", "Body cavity forcing failed: " + e.Message); }
        }
    }
}
