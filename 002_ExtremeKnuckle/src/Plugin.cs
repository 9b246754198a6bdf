/*
 * Hosts the mode as a BepInEx plugin. Awake binds two config options and applies the Harmony
 * patches through Patches.ApplyAll. Update drives the per-frame rules while the mode is on. A
 * change of game manager object marks a new run and resets each rule's state before the ticks use
 * it, and the heavier scans run on their own unscaled-time timers.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using static ExtremeKnuckle.SHB;

namespace ExtremeKnuckle
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.wkmods.superhardknuckle", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.eltatia.extremeknuckle";
        public const string NAME = "ExtremeKnuckle";
        public const string VERSION = "1.2.0";

        public static Plugin Instance;
        public static ManualLogSource Log;
        public static Harmony Harmony;

        public static ConfigEntry<bool> DebugLog;
        public static ConfigEntry<bool> ShowLabel;

        private CL_GameManager lastGameManager;
        private float nextSlowTick, nextEntityScan, nextWorldScan;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            DebugLog = Config.Bind("General", "DebugLog", true, "Write everything EXTREME changes (tuned enemies, extra copies, hazards, vendors, deaths) to BepInEx/LogOutput.log.");
            ShowLabel = Config.Bind("General", "ShowLabel", true, "Show the pulsing EXTREME label at the top of the screen.");
            Harmony = new Harmony(GUID);
            Patches.ApplyAll(Harmony);
            Log.LogInfo(NAME + " " + VERSION + " loaded. Pick EXTREME on the run setup screen (next to SUPER HARD).");
        }

        /// <summary>
        /// Lets a hook apply the overrides outside Update; errors are logged once under one key
        /// instead of being thrown.
        /// </summary>
        public static void BeforeSuperHard()
        {
            try { Overrides.Apply(Ext.IsOn()); }
            catch (Exception e) { Ext.LogOnce("pre", "Pre-tick error: " + e); }
        }

        void Update()
        {
            try
            {
                Ext.MenuTick();

                var gm = CL_GameManager.gMan;
                // A reference comparison detects a fresh manager; when it becomes null the field
                // is updated, but nothing is reset.
                if (gm != lastGameManager)
                {
                    lastGameManager = gm;
                    if (gm != null) OnNewRun();
                }

                bool on = Ext.IsOn();
                // Runs even when the mode is off, passing false.
                Overrides.Apply(on);
                if (!on || CL_GameManager.gMan == null) return;

                Ext.TrackRegion();
                PlayerRules.Tick();
                Pressure.Tick();
                Striders.Tick();
                Chaser.Tick();

                // Unscaled time keeps the throttles running when the time scale is changed or set
                // to zero. The next* fields start at zero, so each scan runs on the first active
                // frame; after that, entities are scanned every 0.25 s, items every 1 s and the
                // world every 1.5 s.
                float now = Time.unscaledTime;
                if (now >= nextEntityScan) { nextEntityScan = now + 0.25f; EntityTuner.Scan(); }
                if (now >= nextWorldScan) { nextWorldScan = now + 1.5f; WorldTuner.Scan(); }
                if (now >= nextSlowTick) { nextSlowTick = now + 1f; Items.SlowTick(); }
            }
            catch (Exception e) { Ext.LogOnce("update", "Update error: " + e); }
        }

        /// <summary>
        /// Clears the state of each listed class, so the previous run's state does not carry over.
        /// </summary>
        static void OnNewRun()
        {
            EntityTuner.Reset();
            WorldTuner.Reset();
            Items.Reset();
            PlayerRules.Reset();
            Pressure.Reset();
            Striders.Reset();
            Chaser.Reset();
            ExtTimers.Reset();
            MassRules.Reset();
            Ext.ResetRegion();
        }

        void OnGUI()
        {
        }
    }
}
