// Stand-in for Unity's IMGUI: nothing is rendered; each label, box, button and texture drawn on the
// repaint pass is recorded with its rect so the host can print what the screen shows.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
        public Vector2 mousePosition { get; internal set; }
        public bool isMouse => type is EventType.MouseDown or EventType.MouseUp or EventType.MouseMove or EventType.MouseDrag;
        public bool isKey => type is EventType.KeyDown or EventType.KeyUp;
        public void Use() => type = EventType.Used;
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { if (other == null) return; fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap; clipping = other.clipping; font = other.font; fontStyle = other.fontStyle; normal.textColor = other.normal.textColor; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new();
        public GUIStyleState hover { get; } = new();
        public GUIStyleState active { get; } = new();
        /// <summary>No font metrics here: a character is half the font size wide.</summary>
        public Vector2 CalcSize(GUIContent content) => new((content?.text?.Length ?? 0) * (fontSize > 0 ? fontSize : 13) * 0.5f, (fontSize > 0 ? fontSize : 13) * 1.3f);
    }

    public sealed class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) => this.text = text;
    }

    /// <summary>What one repaint drew: kind (label, box, button, texture), text and rect.</summary>
    public readonly record struct GuiDrawn(string Kind, string Text, Rect Rect);

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        /// <summary>Filled during the repaint pass of the current frame.</summary>
        public static readonly List<GuiDrawn> Drawn = new();

        static void Record(string kind, string text, Rect r)
        {
            if (Event.current?.type == EventType.Repaint) Drawn.Add(new GuiDrawn(kind, text, r));
        }

        public static void Label(Rect r, string text) => Record("label", text, r);
        public static void Label(Rect r, string text, GUIStyle style) => Record("label", text, r);
        public static void Box(Rect r, string text) => Record("box", text, r);
        public static void Box(Rect r, string text, GUIStyle style) => Record("box", text, r);
        public static void DrawTexture(Rect r, Texture t) => Record("texture", t?.name ?? "", r);
        public static bool Button(Rect r, string text) { Record("button", text, r); return false; }
        public static bool Button(Rect r, string text, GUIStyle style) { Record("button", text, r); return false; }
    }
}
