/*
 * Adds the EXTREME setting to each gamemode that has SUPER HARD, as a clone of that setting placed
 * right after it, and reports whether the selected run has it on. SafeFillSettings stands in for
 * the game's setting-button code: it cleans each setting's data, builds each button inside its own
 * try, and sets Broken and removes EXTREME if its own button fails. IsOn and SelectedFor read the
 * active setting IDs from the save data, and IsSettingActive_Post makes the bundled settings read
 * as on. The file also keeps the region clocks, the zone speed bonus and the logging and player
 * helpers the other rules use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using static ExtremeKnuckle.SHB;
using UnityEngine;

namespace ExtremeKnuckle
{
    /// <summary>The EXTREME gamemode setting and shared helpers.</summary>
    public static class Ext
    {
        public const string SettingId = "skmod_extreme";
        public const string Title = "EXTREME";
        public static string Description =>
            "The hardest run possible. Includes SUPER HARD, Hard Mode, Survival and Iron Knuckle. " +
            "+50% gravity, half health, a Hunter that never stops chasing you, 1-minute Calming Buddy, " +
            "swarms of red roaches and turrets, a 2.2x Mass, faster and deadlier enemies in every zone, " +
            "3x vendor prices, no trinkets, no shortcuts.";

        static GamemodeSetting setting;
        /// <summary>
        /// Once set, EnsureInjected removes EXTREME from each gamemode it sees instead of adding
        /// it.
        /// </summary>
        public static bool Broken;         // set when my setting's data turns out unusable
        static float nextMenuTick;
        /// <summary>
        /// Every gamemode that EnsureInjected handled is recorded here, so RemoveEverywhere can
        /// reach them later.
        /// </summary>
        static readonly HashSet<M_Gamemode> injected = new HashSet<M_Gamemode>();

        // ------------------------------------------------------------------
        // Run setup screen: the setting buttons are built here with every step caught, so bad
        // setting data can't break the screen.
        // ------------------------------------------------------------------

        /// <summary>One shared, valid ProgressionUnlock for the mod's settings.</summary>
        static ProgressionUnlock safeUnlock;

        public static ProgressionUnlock SafeUnlock()
        {
            // The unlock is created on first use and shared after that. It has no requirements and
            // its state is true, and the hide flag keeps Unity from unloading it.
            if (safeUnlock != null) return safeUnlock;
            safeUnlock = ScriptableObject.CreateInstance<ProgressionUnlock>();
            safeUnlock.name = "Unlock_ModSetting"; safeUnlock.hideFlags = HideFlags.DontUnloadUnusedAsset;
            safeUnlock.id = "skmod_unlock";
            safeUnlock.unlockRequirements = new List<ProgressionUnlock.UnlockRequirement>();
            safeUnlock.state = true;
            safeUnlock.unlockHint = ""; safeUnlock.unlockTitle = ""; safeUnlock.unlockDescription = "";
            safeUnlock.showProgression = false;
            return safeUnlock;
        }

        /// <summary>Fixes setting data that would make the game's screen code throw.</summary>
        public static void Sanitize(GamemodeSetting s)
        {
            if (s == null) return;
            // For EXTREME and SUPER HARD, an unlock with a null requirement list is replaced by
            // the shared unlock. Other settings keep their own unlock and only get an empty list
            // below.
            bool mine = s.id == SettingId || s.id == Mode.SettingId;
            if (s.unlock == null || (mine && s.unlock.unlockRequirements == null))
                s.unlock = SafeUnlock();
            if (s.unlock.unlockRequirements == null) s.unlock.unlockRequirements = new List<ProgressionUnlock.UnlockRequirement>();
            if (s.title == null) s.title = s.id ?? "";
            if (s.description == null) s.description = "";
            if (s.exclusiveSettings == null) s.exclusiveSettings = new List<string>();
        }

        /// <summary>Prefix for UI_GamemodeScreen_Panel.FillSettings: builds the buttons with my own safe code. Returns whether the game's own code should still run.</summary>
        public static bool SafeFillSettings(UI_GamemodeScreen_Panel panel)
        {
            M_Gamemode gm;
            try
            {
                gm = panel.GetGamemode();
                try { EnsureInjected(gm); }
                catch (Exception e) { LogOnce("fill", "EXTREME inject failed: " + e.Message); }
                // Returning true lets the game's FillSettings run when the gamemode, its settings
                // or the button root is missing.
                if (gm == null || gm.gamemodeSettings == null || panel.settingRoot == null) return true;
            }
            catch (Exception e)
            {
                LogOnce("fillpre", "Run setup pre-check failed, using the game's own code: " + e.Message);
                return true;
            }

            // Clear any old buttons first.
            try
            {
                var kids = new List<GameObject>();
                foreach (Transform c in panel.settingRoot) kids.Add(c.gameObject);
                // Children are copied to a list first and then destroyed, so the loop never walks
                // the transform while removing from it.
                foreach (var c in kids) UnityEngine.Object.Destroy(c);
            }
            catch (Exception e) { LogOnce("filldel", "Clearing old setting buttons failed: " + e.Message); }

            // The loop walks a copy, so removing null entries from the live list does not break
            // it.
            foreach (var s in gm.gamemodeSettings.ToArray())
            {
                if (s == null) { gm.gamemodeSettings.Remove(s); continue; }
                UI_GamemodeSetting btn = null;
                try
                {
                    Sanitize(s);
                    var asset = s.gamemodeButtonAsset != null ? s.gamemodeButtonAsset : panel.gamemodeSettingAsset;
                    // This continue leaves the try and skips only this setting.
                    if (asset == null) { LogOnce("noasset" + s.id, "No button asset for setting " + s.id); continue; }
                    btn = UnityEngine.Object.Instantiate(asset, panel.settingRoot);
                    btn.Initialize(s, panel);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Setting button '" + s.id + "' failed to build (the run setup screen still opens): " + e);
                    // A failed button for any other setting is only logged. For EXTREME or SUPER
                    // HARD the half-built button is destroyed, but only an EXTREME failure
                    // disables EXTREME everywhere.
                    if (s.id == SettingId || s.id == Mode.SettingId)
                    {
                        if (btn != null) UnityEngine.Object.Destroy(btn.gameObject);
                        if (s.id == SettingId) { Broken = true; RemoveEverywhere(); }
                    }
                }
            }
            // False stops the game's own FillSettings from running after these buttons are built.
            return false;
        }

        /// <summary>Pulls my setting out of every gamemode that holds it (used when it can't be built).</summary>
        public static void RemoveEverywhere()
        {
            foreach (var m in injected)
                if (m != null && m.gamemodeSettings != null)
                    m.gamemodeSettings.RemoveAll(x => x != null && x.id == SettingId);
        }

        /// <summary>Checks whether `mode` has the setting active in the save data.</summary>
        public static bool SelectedFor(M_Gamemode mode)
        {
            // The inCheck flag is shared with IsSettingActive_Post, so a nested call during a
            // check returns false instead of recursing. Any exception also counts as not selected.
            if (mode == null || StatManager.saveData == null || inCheck) return false;
            inCheck = true;
            try
            {
                var gmd = StatManager.saveData.GetGameMode(mode.gamemodeName);
                return gmd != null && gmd.activeSettings != null && gmd.activeSettings.Contains(SettingId);
            }
            catch { return false; }
            finally { inCheck = false; }
        }

        static int cacheFrame = -1;
        static bool cacheValue;
        /// <summary>
        /// ThreadStatic gives each thread its own re-entry flag.
        /// </summary>
        [ThreadStatic] static bool inCheck;

        /// <summary>True while the selected run's data says EXTREME. Recalculated at most once per frame; both the current and the base gamemode are checked.</summary>
        public static bool IsOn()
        {
            // Repeat calls in the same frame return the cached answer, including a false that was
            // cached after an exception.
            if (cacheFrame == Time.frameCount) return cacheValue;
            cacheFrame = Time.frameCount;
            cacheValue = false;
            try
            {
                if (CL_GameManager.gMan == null) return false;
                // The base gamemode is checked only when the current one doesn't have EXTREME
                // selected.
                cacheValue = SelectedFor(CL_GameManager.GetCurrentGamemode())
                          || SelectedFor(CL_GameManager.GetBaseGamemode());
            }
            catch { cacheValue = false; }
            return cacheValue;
        }

        public static bool IsForcedId(string id)
        {
            // EXTREME itself and empty or null IDs are never forced.
            if (string.IsNullOrEmpty(id) || id == SettingId) return false;
            if (id == Mode.SettingId || id == "hardmode") return true;
            try
            {
                // A failure while reading the ID lists counts as not forced.
                if (Mode.HardIds.Contains(id) || Mode.SurvivalIds.Contains(id)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>Postfix for SaveData.IsSettingActive: with EXTREME on, SUPER HARD, Hard Mode and the other forced settings count as ON.</summary>
        public static void IsSettingActive_Post(StatManager.SaveData __instance, string gameModeName, string settingID, ref bool __result)
        {
            // The postfix only turns false into true. For example, settingID "hardmode" reads as
            // on when that gamemode's active settings contain skmod_extreme, and IDs that are not
            // forced are left unchanged.
            if (__result || inCheck) return;
            inCheck = true;
            try
            {
                if (!IsForcedId(settingID)) return;
                var gmd = __instance.GetGameMode(gameModeName);
                if (gmd != null && gmd.activeSettings != null && gmd.activeSettings.Contains(SettingId)) __result = true;
            }
            catch { }
            finally { inCheck = false; }
        }

        // ------------------------------------------------------------------
        /// <summary>Once a second: puts the EXTREME setting into every gamemode in the game data, right after SUPER HARD.</summary>
        public static void MenuTick()
        {
            // Unscaled time keeps this running while timeScale is 0, and the scan is limited to
            // once per second.
            if (Time.unscaledTime < nextMenuTick) return;
            nextMenuTick = Time.unscaledTime + 1f;
            try
            {
                var db = Util.Db();
                if (db != null && db.gamemodeAssets != null)
                    foreach (var m in db.gamemodeAssets) EnsureInjected(m);
                // The current gamemode is handled too, even if it is not among db.gamemodeAssets.
                EnsureInjected(CL_GameManager.GetCurrentGamemode());
            }
            catch (Exception e) { LogOnce("menutick", "Gamemode scan failed: " + e.Message); }
        }

        public static void EnsureInjected(M_Gamemode mode)
        {
            if (mode == null || mode.gamemodeSettings == null) return;
            var list = mode.gamemodeSettings;
            if (Broken || Mode.Broken)
            {
                // Keep EXTREME off entirely.
                list.RemoveAll(x => x != null && x.id == SettingId);
                return;
            }
            // Gamemodes without SUPER HARD never get EXTREME.
            int superIdx = list.FindIndex(x => x != null && x.id == Mode.SettingId);
            if (superIdx < 0) return; // SUPER HARD not in this gamemode
            if (!list.Any(x => x != null && x.id == SettingId))
            {
                // The same setting instance, cloned from the first SUPER HARD setting found, is
                // inserted into every gamemode.
                if (setting == null) setting = Create(list[superIdx]);
                if (setting == null) return;
                list.Insert(superIdx + 1, setting);
            }
            // HashSet.Add returns true only the first time, so each gamemode is logged once, even
            // if it already had the setting.
            if (injected.Add(mode)) Debug("Added EXTREME to gamemode '" + mode.gamemodeName + "'.");
        }

        static GamemodeSetting Create(GamemodeSetting template)
        {
            // Cloning the template keeps its button asset and any fields not overwritten below.
            var s = UnityEngine.Object.Instantiate(template);
            s.name = "GamemodeSetting_Extreme"; s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            s.id = SettingId;
            s.title = Title;
            s.description = Description;
            s.color = new Color(0.55f, 0f, 0f, 1f);
            s.exclusiveSettings = new List<string>();
            s.nameAppend = "Extreme";
            s.leaderboardAppendID = "extrememod";
            s.allowDownstream = false;
            s.downstreamId = "";
            s.unlock = SafeUnlock();
            return s;
        }

        // ------------------------------------------------------------------
        // Regions and subregions.
        public static float RegionTime, SubregionTime;
        /// <summary>
        /// The last region and subregion names seen, compared by name on each TrackRegion call.
        /// </summary>
        static string lastRegionKey = "", lastSubKey = "";

        public static SHB.Zone Zone => SHB.Zones.Current;
        /// <summary>
        /// This is lowercased so checks can use Contains with lowercase words; a null area name
        /// becomes an empty string.
        /// </summary>
        public static string Where => (SHB.Zones.Where ?? "").ToLowerInvariant();

        /// <summary>Breakroom / safe-room check by the current area's name.</summary>
        public static bool InSafeRoom()
        {
            var w = Where;
            return w.Contains("safe") || w.Contains("break room") || w.Contains("breakroom");
        }

        /// <summary>True if any of these words shows up in the current area's name.</summary>
        public static bool Sub(params string[] keys)
        {
            // Contains is case-sensitive here, so callers must pass lowercase keys.
            var s = Where;
            foreach (var k in keys) if (s.Contains(k)) return true;
            return false;
        }

        /// <summary>Starts the region clocks over.</summary>
        public static void ResetRegion()
        {
            lastRegionKey = lastSubKey = ""; RegionTime = SubregionTime = 0f;
        }

        /// <summary>The "has the player really arrived" clock: back to 0 the instant the player walks into a new region or subregion, counts up once they are inside (not while paused).</summary>
        public static void TrackRegion()
        {
            string r = CL_EventManager.currentRegion != null ? CL_EventManager.currentRegion.name : "";
            string s = CL_EventManager.currentSubregion != null ? CL_EventManager.currentSubregion.name : "";
            if (r != lastRegionKey) { lastRegionKey = r; RegionTime = 0f; }
            if (s != lastSubKey) { lastSubKey = s; SubregionTime = 0f; }
            // The clocks advance only when the game manager exists and is not paused.
            if (CL_GameManager.gMan != null && !CL_GameManager.gMan.isPaused) { RegionTime += Time.deltaTime; SubregionTime += Time.deltaTime; }
        }

        /// <summary>Extra speed fraction for escalating entities, by zone.</summary>
        public static float EscalationBonus()
        {
            // For example, a base speed factor of 1.5 in the Abyss becomes 1.5 × 1.3 = 1.95; zones
            // not listed get no bonus.
            switch (Zone)
            {
                case SHB.Zone.Pipeworks: return 0.10f;
                case SHB.Zone.Habitation: return 0.20f;
                case SHB.Zone.Abyss: return 0.30f;
                case SHB.Zone.Nest: return 0.40f;
            }
            return 0f;
        }

        // ------------------------------------------------------------------
        // Logging and common helpers.
        public static void Debug(string msg) { if (Plugin.DebugLog == null || Plugin.DebugLog.Value) Plugin.Log.LogInfo("[EXTREME] " + msg); }
        /// <summary>
        /// DebugOnce and LogOnce share this set, and LogOnce puts "!" in front of its keys so the
        /// two never block each other.
        /// </summary>
        static readonly HashSet<string> once = new HashSet<string>();
        public static void DebugOnce(string key, string msg) { if (once.Add(key)) Debug(msg); }
        public static void LogOnce(string key, string msg) { if (once.Add("!" + key)) Plugin.Log.LogWarning(msg); }

        public static ENT_Player Player() => Util.Player();
        public static bool PlayerAlive()
        {
            var p = Player();
            if (p == null || p.dead) return false;
            // If the game manager's death check throws, that result is ignored and the player
            // counts as alive.
            try { if (CL_GameManager.isDead()) return false; } catch { }
            return true;
        }
        public static bool Paused() => CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused;

        /// <summary>One lowercase string describing the source object and damage type/tags, for routing damage mods.</summary>
        public static string Describe(Damageable.DamageInfo info, out GameObject src)
        {
            // The source entity is preferred, with the raw source object as the fallback.
            src = info.sourceEntity != null ? info.sourceEntity.gameObject : info.sourceObject;
            // The text has the object's name, its root's name, the damage type and any tags,
            // joined by spaces and lowercased; with no source it starts with the type.
            string s = src != null ? src.name + " " + src.transform.root.name : "";
            s += " " + info.type;
            if (info.tags != null && info.tags.Count > 0) s += " " + string.Join(" ", info.tags.ToArray());
            return s.ToLowerInvariant();
        }
    }
}
