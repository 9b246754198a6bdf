/*
 * Draws EXTREME's HUD in place of SUPER HARD's. Draw_Pre is hooked as a prefix on SUPER HARD's Hud
 * Draw method: it lets the original run when the mode is off, and otherwise draws here and returns
 * false to skip it. Draw builds its two styles once. It then shows a pulsing EXTREME banner, the
 * Mother countdown while SHB.Timers.MotherLeft is zero or more, and SHB.Hud.flash until flashUntil
 * passes.
 */
using System;
using UnityEngine;

namespace ExtremeKnuckle
{
    public static class ExtHud
    {
        private static GUIStyle label;
        private static GUIStyle big;

        public static bool Draw_Pre()
        {
            if (!Ext.IsOn()) return true;
            try { Draw(); }
            catch (Exception e) { Ext.LogOnce("hud", "HUD failed: " + e.Message); }
            return false;
        }

        private static void Draw()
        {
            if (!SHB.Cfg.ShowHud.Value) return;
            if (Ext.Paused()) return;

            if (label == null)
            {
                label = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperCenter };
                big = new GUIStyle(label) { fontSize = 30 };
                big.normal.textColor = new Color(1f, 0.12f, 0.08f, 1f);
            }

            if (Plugin.ShowLabel.Value)
            {
                // pulse cycles from 0 to 1 about every 2 s, shifting the banner's red, alpha and
                // size by up to 2 points.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3.2f);
                label.normal.textColor = new Color(0.45f + 0.25f * pulse, 0f, 0f, 0.55f + 0.45f * pulse);
                label.fontSize = 15 + Mathf.RoundToInt(pulse * 2f);
                GUI.Label(new Rect(0, 6, Screen.width, 26), "EXTREME", label);
            }

            if (SHB.Timers.MotherLeft >= 0f)
                GUI.Label(new Rect(0, 34, Screen.width, 40), "MOTHER: " + Mathf.CeilToInt(SHB.Timers.MotherLeft) + "s", big);

            if (SHB.Hud.flash != null && Time.unscaledTime < SHB.Hud.flashUntil)
                GUI.Label(new Rect(0, Screen.height * 0.3f, Screen.width, 40), SHB.Hud.flash, big);
        }
    }
}
