/*
 * BepInEx entry point. Awake binds the config, creates a Harmony instance under the GUID and
 * installs all patches. Update runs every frame: it ticks the menu, treats a changed
 * CL_GameManager as a new run and resets every rule module, applies the global toggles, and then
 * ticks each module only while the mode is active and a game manager exists. ItemRules gets a
 * slower tick once per unscaled second, and OnGUI draws the HUD. Errors in Update and OnGUI are
 * caught and passed to Util.LogOnce.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SuperHardKnuckle
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.wkmods.superhardknuckle";
        public const string NAME = "SuperHardKnuckle";
        public const string VERSION = "1.0.12";

        /// <summary>
        /// These statics give the other classes access to the plugin, its logger and its Harmony
        /// instance.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static Harmony Harmony;

        /// <summary>
        /// The last manager seen, compared by reference; a change to a non-null manager counts as a
        /// new run.
        /// </summary>
        CL_GameManager lastGameManager;
        float nextSlowTick;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            Cfg.Bind(Config);
            Harmony = new Harmony(GUID);
            Patches.ApplyAll(Harmony);
            Log.LogInfo("SuperHardKnuckle " + VERSION + " loaded. Pick SUPER HARD next to Hard Mode / Iron Knuckle on the run setup screen.");
        }

        void Update()
        {
            try
            {
                // The menu ticks every frame, even before a game exists.
                Mode.MenuTick();

                CL_GameManager gm = CL_GameManager.gMan;
                if (gm != lastGameManager)
                {
                    lastGameManager = gm;
                    if (gm != null) OnNewRun();
                }

                bool active = Mode.IsActive();
                // The toggles are also applied with false while the mode is off.
                Mode.ApplyGlobalToggles(active);
                if (!active || gm == null) return;

                Zones.Tick();
                PlayerRules.Tick();
                EntityRules.Tick();
                Timers.Tick();
                CavityRoute.Tick();
                Buddy.Tick();
                SilosSturges.Tick();
                RedRoaches.Tick();
                // Fallback for when the DeathFloor Update prefix failed to install.
                if (!Patches.MassPatched) Patches.ApplyMass(DEN_DeathFloor.instance);

                if (Time.unscaledTime >= nextSlowTick)
                {
                    // Unscaled time keeps the one-second spacing independent of timeScale.
                    nextSlowTick = Time.unscaledTime + 1f;
                    ItemRules.SlowTick();
                }
            }
            catch (Exception ex) { Util.LogOnce("update", "Update error: " + ex); }
        }

        /// <summary>
        /// Runs on every new game manager, whether or not the mode is on, so no static state from
        /// the last run carries over.
        /// </summary>
        void OnNewRun()
        {
            EntityRules.Reset();
            ItemRules.Reset();
            Timers.Reset();
            PlayerRules.Reset();
            Zones.Reset();
            CavityRoute.Reset();
            Buddy.Reset();
            SilosSturges.Reset();
            RedRoaches.Reset();
            SpawnRules.RegisterAssetOwners();
            ClearOldSavedFlags();
        }

        // Clears saved flags left over from older versions.
        static void ClearOldSavedFlags()
        {
            foreach (string flag in new[] { Buddy.OldSavedFlag, CavityRoute.OldSavedFlag })
            {
                try
                {
                    if (CL_GameManager.HasActiveFlag(flag, false))
                    {
                        // While the mode is on, this call also passes through SetGameFlag_Pre.
                        CL_GameManager.SetGameFlag(flag, false, "", true, false);
                        Log.LogInfo("Cleared leftover saved flag " + flag);
                    }
                }
                catch { }
            }
        }

        void OnGUI()
        {
            try { Hud.Draw(); }
            catch (Exception ex) { Util.LogOnce("gui", "HUD error: " + ex.Message); }
        }
    }
}
