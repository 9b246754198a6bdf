/*
 * Controls the Mass (DEN_DeathFloor) for EXTREME. CurrentMult picks a speed multiplier from the
 * zone and elapsed time. ApplyMass_Pre replaces SUPER HARD's ApplyMass: it applies that multiplier
 * and cuts each Mass's volume to 60% the first time its instance is seen. It logs when the speed
 * moves more than 0.04 from the last logged value and returns false so the original is skipped.
 * Reset clears both for a new run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtremeKnuckle
{
    public static class MassRules
    {
        private static readonly HashSet<int> quieted = new HashSet<int>();
        private static float lastLogged = -1f;

        public static void Reset()
        {
            quieted.Clear();
            lastLogged = -1f;
        }

        // What speed the Mass should have right now.
        public static float CurrentMult()
        {
            // Rules are checked in order and the first matching zone wins. In Pipeworks,
            // InverseLerp clamps, so the multiplier stays 2.2 below 90 s and 2.6 above 300 s.
            SHB.Zone z = Ext.Zone;
            // Example for the fallback: t = 400 s gives Floor(2.22) = 2, so 2.4x; from t = 1080 s,
            // 2.8 is capped to 2.75.
            float t = Ext.RegionTime;
            float st = Ext.SubregionTime;

            // Silos: 1.1x, then 1.4x after 4 min.
            if (z == SHB.Zone.Silos)
            {
                if (st >= 240f) return 1.4f;
                return 1.1f;
            }

            // Pipeworks organ: 2.2x..2.6x between 90 s and 300 s in the stretch.
            if (z == SHB.Zone.Pipeworks && Ext.Sub("organ"))
                return Mathf.Lerp(2.2f, 2.6f,
                    Mathf.InverseLerp(90f, 300f, st));

            // Nest, final stretch: 2.2x, 2.75x after 3 min.
            if (z == SHB.Zone.Nest && (SHB.Zones.NestLastSection || Ext.Sub("feeding", "trough")))
            {
                if (st >= 180f) return 2.75f;
                return 2.2f;
            }

            // Everywhere else: from 2.2x +0.1x every 3 min, cap 2.75x.
            return Mathf.Min(2.75f, 2.2f + 0.1f * Mathf.Floor(t / 180f));
        }

        public static bool ApplyMass_Pre(DEN_DeathFloor __0)
        {
            if (__0 == null || !Ext.IsOn()) return true;
            try
            {
                float mult = CurrentMult();
                __0.SetUpdateSpeedMultiplier(mult);
                if (quieted.Add(__0.GetInstanceID()))
                {
                    __0.globalVolume *= 0.6f;
                    Ext.Debug("The Mass: 40% quieter, speed x" + mult.ToString("0.00"));
                }
                if (Mathf.Abs(mult - lastLogged) > 0.04f)
                {
                    lastLogged = mult;
                    Ext.Debug("Mass speed now x" + mult.ToString("0.00") + " (" + Ext.Zone + ")");
                }
            }
            catch (Exception e)
            {
                Ext.LogOnce("mass", "Mass rule failed: " + e.Message);
            }
            return false;
        }
    }
}
