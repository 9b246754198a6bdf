/*
 * Swaps a fixed set of SUPER HARD config values for EXTREME ones and puts them back later. Targets
 * builds the entry and value pairs, skipping null entries. Apply(true) turns off the config file's
 * save-on-set, backs up each entry and writes the new value. Apply(false) writes the backups back
 * and restores the flag. Because of the applied flag, a repeated call with the same state does
 * nothing, so the backup is never replaced by EXTREME values.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ExtremeKnuckle
{
    public static class Overrides
    {
        /// <summary>
        /// Original values by entry: filled by Apply(true), then written back and cleared by
        /// Apply(false).
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, object> backup = new Dictionary<ConfigEntryBase, object>();
        private static bool applied;
        /// <summary>
        /// The file's save-on-set value from before Apply(true), restored by Apply(false).
        /// </summary>
        private static bool savedSaveFlag;

        public const float Gravity = 1.5f;

        private static List<KeyValuePair<ConfigEntryBase, object>> Targets()
        {
            List<KeyValuePair<ConfigEntryBase, object>> targets = new List<KeyValuePair<ConfigEntryBase, object>>();
            void Set(ConfigEntryBase e, object v) { if (e != null) targets.Add(new KeyValuePair<ConfigEntryBase, object>(e, v)); }
            // force SUPER HARD-style values (EXTREME replaces whatever SUPER HARD left)
            Set(SHB.Cfg.ForceHardMode, true);
            Set(SHB.Cfg.ForceSurvival, true);
            Set(SHB.Cfg.DisableLeaderboards, true);
            Set(SHB.Cfg.GravityMult, Gravity);
            Set(SHB.Cfg.HangSeconds, 7f);
            Set(SHB.Cfg.HammerDamageMult, 0.35f);
            Set(SHB.Cfg.EngravedDoorChance, 0.8f);
            Set(SHB.Cfg.RemainsInterval, 240f);
            Set(SHB.Cfg.MassSpeedMult, 2.2f);
            Set(SHB.Cfg.HopperInstakill, true);
            Set(SHB.Cfg.TicksHoldOn, true);
            Set(SHB.Cfg.RedRoachExtra, 5);
            Set(SHB.Cfg.RedRoachSpawnSeconds, 10f);
            Set(SHB.Cfg.RedRoachMax, 16);
            Set(SHB.Cfg.TurretExtra, 3);
            Set(SHB.Cfg.BuddyEnabled, true);
            Set(SHB.Cfg.BuddyPetSeconds, 60f);
            Set(SHB.Cfg.SilosSturgeInterval, 12f);
            Set(SHB.Cfg.SilosSturgeMax, 16);
            Set(SHB.Cfg.SilosSturgeExtra, 3);
            Set(SHB.Cfg.SilosBloodbugExtra, 3);
            Set(SHB.Cfg.SilosMassMult, 0.5f);
            Set(SHB.Cfg.SturgeDamageMult, 3f);
            Set(SHB.Cfg.PipeworksBarnacleExtra, 4);
            Set(SHB.Cfg.PipeworksHopperExtra, 3);
            Set(SHB.Cfg.SteamDamageMult, 4f);
            Set(SHB.Cfg.CavityRoute, false);
            Set(SHB.Cfg.TeethSpeedMult, 3f);
            Set(SHB.Cfg.TeethStaysUntilHidden, true);
            Set(SHB.Cfg.VentThingSpeedMult, 3f);
            Set(SHB.Cfg.TurretDamageMult, 4f);
            Set(SHB.Cfg.TurretDroneChance, 1f);
            Set(SHB.Cfg.AbyssFaceCount, 8);
            Set(SHB.Cfg.AbyssFallDeath, 40f);
            Set(SHB.Cfg.NestBarnacleExtra, 5);
            Set(SHB.Cfg.MotherSeconds, 15f);
            Set(SHB.Cfg.NestWaterDps, 20f);
            return targets;
        }

        public static void Apply(bool on)
        {
            if (on == applied) return;
            // The file is reached through the DebugLog entry; without it, values still change but
            // the save flag is left as is.
            ConfigFile file = SHB.Cfg.DebugLog != null ? SHB.Cfg.DebugLog.ConfigFile : null;
            if (on)
            {
                // With save-on-set off, writing EXTREME values does not save the file each time,
                // so the saved config keeps the user's own numbers.
                if (file != null) { savedSaveFlag = file.SaveOnConfigSet; file.SaveOnConfigSet = false; }
                backup.Clear();
                foreach (KeyValuePair<ConfigEntryBase, object> kv in Targets())
                {
                    try
                    {
                        // The backup is taken before the write, so an entry whose write fails is
                        // later just written back with its own value.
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
                    // Restore errors are ignored so one bad entry doesn't stop the rest.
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
