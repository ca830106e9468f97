// Stand-in for Unity's IMGUI: nothing is rendered; each label, box, button, text field and texture drawn
// on the repaint pass is recorded with its rect on the screen (after GUI.matrix and groups) so the host can
// print what the screen shows. The player loop's mouse and key event passes act for real: a button returns
// true on the mouse-down pass inside its rect, a text field takes focus on a click (or FocusControl) and
// takes the typed characters and Backspace while focused.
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
        /// <summary>The pointer on the screen, as the player loop gives it.</summary>
        internal Vector2 ScreenMouse;
        /// <summary>The pointer in the current GUI space (after GUI.matrix and the open groups).</summary>
        public Vector2 mousePosition { get => GUI.ToLocal(ScreenMouse); internal set => ScreenMouse = value; }
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        public int button { get; internal set; }
        public Vector2 delta { get; internal set; }
        public bool isMouse => type is EventType.MouseDown or EventType.MouseUp or EventType.MouseMove or EventType.MouseDrag;
        public bool isKey => type is EventType.KeyDown or EventType.KeyUp;
        public void Use() => type = EventType.Used;
    }

    public sealed class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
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
        public RectOffset padding { get; set; } = new();
        public GUIStyleState normal { get; } = new();
        public GUIStyleState hover { get; } = new();
        public GUIStyleState active { get; } = new();
        public GUIStyleState focused { get; } = new();
        /// <summary>No font metrics here: a character is half the font size wide.</summary>
        public Vector2 CalcSize(GUIContent content) => new((content?.text?.Length ?? 0) * (fontSize > 0 ? fontSize : 13) * 0.5f, (fontSize > 0 ? fontSize : 13) * 1.3f);
    }

    public sealed class GUIContent
    {
        public string text { get; set; }
        public GUIContent() { }
        public GUIContent(string text) => this.text = text;
    }

    /// <summary>What one repaint drew: kind (label, box, button, field, texture), text and rect on the screen.</summary>
    public readonly record struct GuiDrawn(string Kind, string Text, Rect Rect);

    public static class GUIUtility
    {
        /// <summary>The clipboard, kept in the process.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>Filled during the repaint pass of the current frame.</summary>
        public static readonly List<GuiDrawn> Drawn = new();

        static readonly Stack<Vector2> Groups = new();
        static Vector2 Group => Groups.Count > 0 ? Groups.Peek() : Vector2.zero;
        /// <summary>Controls with keyboard focus are numbered in drawing order, afresh each pass.</summary>
        static int _controls, _focused;
        static string _nextName;
        static readonly Dictionary<string, int> Named = new();

        /// <summary>Called by the player loop before each event pass.</summary>
        internal static void BeginPass()
        {
            _controls = 0;
            _nextName = null;
            Named.Clear();
            Groups.Clear();
            matrix = Matrix4x4.identity;
        }

        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)matrix.inverse.MultiplyPoint(screen) - Group;

        static Rect ToScreen(Rect r)
        {
            var g = Group;
            var a = matrix.MultiplyPoint(new Vector3(r.x + g.x, r.y + g.y));
            var b = matrix.MultiplyPoint(new Vector3(r.x + g.x + r.width, r.y + g.y + r.height));
            var c = matrix.MultiplyPoint(new Vector3(r.x + g.x + r.width, r.y + g.y));
            var d = matrix.MultiplyPoint(new Vector3(r.x + g.x, r.y + g.y + r.height));
            var minX = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x));
            var minY = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y));
            var maxX = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
            var maxY = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        static void Record(string kind, string text, Rect r)
        {
            if (Event.current?.type == EventType.Repaint) Drawn.Add(new GuiDrawn(kind, text, ToScreen(r)));
        }

        static bool ClickedIn(Rect r)
        {
            var e = Event.current;
            if (e == null || !enabled || e.type != EventType.MouseDown || e.button != 0 || !r.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static void Label(Rect r, string text) => Record("label", text, r);
        public static void Label(Rect r, string text, GUIStyle style) => Record("label", text, r);
        public static void Box(Rect r, string text) => Record("box", text, r);
        public static void Box(Rect r, string text, GUIStyle style) => Record("box", text, r);
        public static void DrawTexture(Rect r, Texture t) => Record("texture", t?.name ?? "", r);
        public static bool Button(Rect r, string text) => Button(r, text, null);
        public static bool Button(Rect r, string text, GUIStyle style)
        {
            Record("button", text, r);
            return ClickedIn(r);
        }

        public static void BeginGroup(Rect r) => Groups.Push(Group + r.position);
        public static void EndGroup() { if (Groups.Count > 0) Groups.Pop(); }

        public static void SetNextControlName(string name) => _nextName = name;
        public static void FocusControl(string name) { if (name != null && Named.TryGetValue(name, out var id)) _focused = id; }

        public static string TextField(Rect r, string text, GUIStyle style) => TextField(r, text, -1, style);
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style)
        {
            var id = ++_controls;
            if (_nextName != null) { Named[_nextName] = id; _nextName = null; }
            text ??= "";
            Record("field", text, r);
            if (ClickedIn(r)) _focused = id;
            var e = Event.current;
            if (e == null || e.type != EventType.KeyDown || _focused != id || !enabled) return text;
            if (e.keyCode == KeyCode.Backspace)
            {
                if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                e.Use();
            }
            else if (e.character != '\0' && !char.IsControl(e.character))
            {
                if (maxLength < 0 || text.Length < maxLength) text += e.character;
                e.Use();
            }
            return text;
        }
    }
}
