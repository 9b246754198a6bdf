using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ExtremeKnuckle
{
    /// <summary>
    /// Swaps the SUPER HARD config values for EXTREME ones and puts the old values back afterwards.
    /// </summary>
    public static class Overrides
    {
        private static readonly Dictionary<ConfigEntryBase, object> backup = new Dictionary<ConfigEntryBase, object>();
        private static bool applied;
        private static bool savedSaveFlag;

        public const float Gravity = 1.5f;

        /// <summary>
        /// Null entries are skipped, so a config entry that does not exist does not stop the rest.
        /// </summary>
        private static List<KeyValuePair<ConfigEntryBase, object>> Targets()
        {
            List<KeyValuePair<ConfigEntryBase, object>> t = new List<KeyValuePair<ConfigEntryBase, object>>();
            void S(ConfigEntryBase e, object v) { if (e != null) t.Add(new KeyValuePair<ConfigEntryBase, object>(e, v)); }
            // force SUPER HARD-style values (EXTREME replaces whatever SUPER HARD left)
            S(SHB.Cfg.ForceHardMode, true);
            S(SHB.Cfg.ForceSurvival, true);
            S(SHB.Cfg.DisableLeaderboards, true);
            S(SHB.Cfg.GravityMult, Gravity);
            S(SHB.Cfg.HangSeconds, 7f);
            S(SHB.Cfg.HammerDamageMult, 0.35f);
            S(SHB.Cfg.EngravedDoorChance, 0.8f);
            S(SHB.Cfg.RemainsInterval, 240f);
            S(SHB.Cfg.MassSpeedMult, 2.2f);
            S(SHB.Cfg.HopperInstakill, true);
            S(SHB.Cfg.TicksHoldOn, true);
            S(SHB.Cfg.RedRoachExtra, 5);
            S(SHB.Cfg.RedRoachSpawnSeconds, 10f);
            S(SHB.Cfg.RedRoachMax, 16);
            S(SHB.Cfg.TurretExtra, 3);
            S(SHB.Cfg.BuddyEnabled, true);
            S(SHB.Cfg.BuddyPetSeconds, 60f);
            S(SHB.Cfg.SilosSturgeInterval, 12f);
            S(SHB.Cfg.SilosSturgeMax, 16);
            S(SHB.Cfg.SilosSturgeExtra, 3);
            S(SHB.Cfg.SilosBloodbugExtra, 3);
            S(SHB.Cfg.SilosMassMult, 0.5f);
            S(SHB.Cfg.SturgeDamageMult, 3f);
            S(SHB.Cfg.PipeworksBarnacleExtra, 4);
            S(SHB.Cfg.PipeworksHopperExtra, 3);
            S(SHB.Cfg.SteamDamageMult, 4f);
            S(SHB.Cfg.CavityRoute, false);
            S(SHB.Cfg.TeethSpeedMult, 3f);
            S(SHB.Cfg.TeethStaysUntilHidden, true);
            S(SHB.Cfg.VentThingSpeedMult, 3f);
            S(SHB.Cfg.TurretDamageMult, 4f);
            S(SHB.Cfg.TurretDroneChance, 1f);
            S(SHB.Cfg.AbyssFaceCount, 8);
            S(SHB.Cfg.AbyssFallDeath, 40f);
            S(SHB.Cfg.NestBarnacleExtra, 5);
            S(SHB.Cfg.MotherSeconds, 15f);
            S(SHB.Cfg.NestWaterDps, 20f);
            return t;
        }

        /// <summary>
        /// Calling it again with the current state does nothing, so the backup is never overwritten
        /// with EXTREME values.
        /// </summary>
        public static void Apply(bool on)
        {
            if (on == applied) return;
            ConfigFile file = SHB.Cfg.DebugLog != null ? SHB.Cfg.DebugLog.ConfigFile : null;
            if (on)
            {
                // Saving on set is turned off, so EXTREME values are never written into the user's
                // config file. Any loaded entry's ConfigFile serves as the shared file.
                if (file != null) { savedSaveFlag = file.SaveOnConfigSet; file.SaveOnConfigSet = false; }
                backup.Clear();
                foreach (KeyValuePair<ConfigEntryBase, object> kv in Targets())
                {
                    try
                    {
                        // The old value is stored before the new one is set. If the setter throws,
                        // restoring the stored copy is harmless.
                        backup[kv.Key] = kv.Key.BoxedValue;
                        kv.Key.BoxedValue = kv.Value;
                    }
                    catch (Exception e)
                    {
                        Ext.LogOnce("ov" + kv.Key.Definition, "Could not override " + kv.Key.Definition + ": " + e.Message);
                    }
                }
                applied = true;
                Ext.Debug("SUPER HARD numbers switched to EXTREME (" + backup.Count + " values).");
            }
            else
            {
                foreach (KeyValuePair<ConfigEntryBase, object> kv in backup)
                {
                    // Restored while saving is still off, so the restore is not written either.
                    // The flag is put back only after this loop.
                    try { kv.Key.BoxedValue = kv.Value; } catch { }
                }
                backup.Clear();
                if (file != null) file.SaveOnConfigSet = savedSaveFlag;
                applied = false;
                Ext.Debug("EXTREME off: SUPER HARD numbers restored.");
            }
        }
    }
}
