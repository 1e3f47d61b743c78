// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, Event). Nothing is rendered: the Repaint
// pass records each label, box and button with its rect, so the host can print the screen and
// click a button by its text. GUI.Button is true for a MouseUp inside its rect.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, Repaint, Used }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public enum TextAnchor { MiddleCenter, LowerCenter }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { normal = new GUIStyleState(); }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; private set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        // What the last Repaint pass drew: "Label text", "Box text" or "Button text", and where
        public static readonly List<KeyValuePair<string, Rect>> Drawn = new List<KeyValuePair<string, Rect>>();

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Box(Rect position, string text) { Record("Box", text, position); }
        public static void Label(Rect position, string text) { Record("Label", text, position); }
        public static void Label(Rect position, string text, GUIStyle style) { Record("Label", text, position); }
        public static void DrawTexture(Rect position, Texture image) { }

        public static bool Button(Rect position, string text)
        {
            Record("Button", text, position);
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseUp || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        static void Record(string kind, string text, Rect position)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint)
                Drawn.Add(new KeyValuePair<string, Rect>(kind + " " + text, position));
        }
    }
}
