// Stand-in for the engine's immediate-mode GUI: a label is recorded as text (the Host prints it).
namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState { public Color textColor = new Color(1, 1, 1, 1); }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle { fontSize = 12 }; }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>
        /// Only the text is recorded and position and style are ignored, unlike Unity, which draws
        /// the label on screen.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { Engine.guiLabels.Add(text); }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
