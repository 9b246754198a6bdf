/*
 * Keeps one flash message that expires after four seconds and draws an IMGUI overlay on each Draw
 * call: a title, a Mother countdown and any unexpired flash.
 */
using UnityEngine;

namespace SuperHardKnuckle
{
    // Small readout so you always know the run state.
    internal static class Hud
    {
        private static string flash;
        private static float flashUntil;

        /// <summary>
        /// A new Flash replaces any message still showing and restarts its four seconds.
        /// </summary>
        public static void Flash(string text)
        {
            flash = text;
            flashUntil = Time.unscaledTime + 4f;
        }

        private static GUIStyle style, big;
        public static void Draw()
        {
            if (!Cfg.ShowHud.Value || !Mode.IsActive()) return;
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;   // pause menu: no HUD
            // Styles are built once, on the first draw, and then reused; big copies style and only
            // overrides size and colour.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperCenter };
                style.normal.textColor = new Color(1f, 0.25f, 0.2f, 0.85f);
                big = new GUIStyle(style) { fontSize = 30 };
                big.normal.textColor = new Color(1f, 0.15f, 0.1f, 1f);
            }
            float w = Screen.width;
            GUI.Label(new Rect(0, 6, w, 24), "SUPER HARD", style);
            // A negative value hides this line; CeilToInt rounds up, so 2.1 seconds left shows as
            // "3s".
            if (Timers.MotherLeft >= 0f)
                GUI.Label(new Rect(0, 34, w, 40), "MOTHER: " + Mathf.CeilToInt(Timers.MotherLeft) + "s", big);
            if (flash != null && Time.unscaledTime < flashUntil)
                GUI.Label(new Rect(0, Screen.height * 0.30f, w, 40), flash, big);
        }
    }
}
