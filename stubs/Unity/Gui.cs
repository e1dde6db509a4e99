// Part of a stand-in for Unity's engine, written for IxraTia from what its code calls. It is not Unity.
// Immediate-mode GUI: each OnGUI pass records what the game draws (kind, text, screen rectangle), and a
// button, toggle or text field answers the terminal device's click or typed text. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>One thing drawn in an OnGUI pass.</summary>
    public sealed class GuiItem
    {
        /// <summary>label, box, button, toggle or field.</summary>
        public string Kind;
        public string Text;
        public Rect Rect;
        public bool Enabled;
        /// <summary>A toggle's state as drawn.</summary>
        public bool On;
    }

    /// <summary>Where each line of text is placed in its rectangle.</summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerRight }

    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleToFit }

    /// <summary>Spacing around an element.</summary>
    public sealed class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int left, right, top, bottom;
    }

    /// <summary>A style state's colours, kept.</summary>
    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    /// <summary>How an element looks: kept, except that fixed sizes size GUILayout's elements.</summary>
    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            fixedHeight = other.fixedHeight;
            fixedWidth = other.fixedWidth;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }

        public static GUIStyle none => new GUIStyle();

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedHeight { get; set; }
        public float fixedWidth { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
    }

    /// <summary>The default styles.</summary>
    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 12 };
        public GUIStyle button { get; } = new GUIStyle { fontSize = 12, alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; } = new GUIStyle { fontSize = 12 };
        public GUIStyle box { get; } = new GUIStyle { fontSize = 12, alignment = TextAnchor.UpperCenter };
        public GUIStyle textField { get; } = new GUIStyle { fontSize = 12 };
    }

    /// <summary>Text with an optional image.</summary>
    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent("");

        public GUIContent(string text) => this.text = text;
        public string text;
    }

    /// <summary>Immediate-mode controls at given rectangles.</summary>
    public static class GUI
    {
        private static readonly Stack<Vector2> offsets = new Stack<Vector2>();
        private static Vector2 offset;

        /// <summary>What this pass drew so far, in order.</summary>
        public static List<GuiItem> Drawn { get; private set; } = new List<GuiItem>();

        /// <summary>Numbers (1-based, in the last printed pass) or labels to click in the next pass.</summary>
        public static readonly List<string> PendingClicks = new List<string>();

        /// <summary>Texts to put into fields (1-based number in the last printed pass) in the next pass.</summary>
        public static readonly Dictionary<int, string> PendingText = new Dictionary<int, string>();

        /// <summary>What the last complete pass drew, which the numbers of clicks refer to.</summary>
        public static List<GuiItem> LastPass { get; private set; } = new List<GuiItem>();

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        internal static void BeginPass()
        {
            if (Drawn.Count > 0 || LastPass.Count > 0) LastPass = Drawn;
            Drawn = new List<GuiItem>();
            offsets.Clear();
            offset = Vector2.zero;
            enabled = true;
            color = Color.white;
            GUILayout.BeginPass();
        }

        /// <summary>Finishes the pass: clicks and texts that found no control are dropped.</summary>
        internal static void EndPass()
        {
            PendingClicks.Clear();
            PendingText.Clear();
        }

        internal static GuiItem Record(string kind, string text, Rect r, bool on = false)
        {
            var item = new GuiItem { Kind = kind, Text = text ?? "", Rect = new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height), Enabled = enabled, On = on };
            Drawn.Add(item);
            return item;
        }

        /// <summary>Whether this control (the next one recorded) was clicked: by its number in the last pass or its label.</summary>
        private static bool Clicked(GuiItem item)
        {
            if (!item.Enabled) return false;
            int index = Drawn.Count;      // 1-based position of this item in this pass
            string plain = Plain(item.Text);
            foreach (string c in PendingClicks)
            {
                bool hit = int.TryParse(c, out int n)
                    ? n == index && n - 1 < LastPass.Count && LastPass[n - 1].Kind == item.Kind && LastPass[n - 1].Text == item.Text
                    : string.Equals(plain, Meant(c.Trim()), System.StringComparison.OrdinalIgnoreCase);
                if (hit)
                {
                    PendingClicks.Remove(c);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The control a typed label means: one in the last pass with that very text, else the first
        /// whose text begins with it ("Play offline" for "Play offline (practice with bots)").
        /// </summary>
        private static string Meant(string label)
        {
            var texts = LastPass.Where(i => i.Kind == "button" || i.Kind == "toggle").Select(i => Plain(i.Text)).ToList();
            return texts.FirstOrDefault(t => string.Equals(t, label, System.StringComparison.OrdinalIgnoreCase))
                ?? texts.FirstOrDefault(t => t.StartsWith(label, System.StringComparison.OrdinalIgnoreCase))
                ?? label;
        }

        /// <summary>The text with rich-text tags taken out.</summary>
        public static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]+>", "").Trim();

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, position);
        public static void Box(Rect position, GUIContent content) => Record("box", content.text, position);
        public static void Box(Rect position, string text, GUIStyle style) => Record("box", text, position);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("box", content.text, position);

        public static bool Button(Rect position, string text) => Clicked(Record("button", text, position));
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(Record("button", text, position));
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clicked(Record("button", content.text, position));

        public static bool Toggle(Rect position, bool value, string text) => Clicked(Record("toggle", text, position, value)) ? !value : value;
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, text);

        internal static string Field(GuiItem item, string text, int maxLength)
        {
            int index = Drawn.Count;
            if (item.Enabled && PendingText.TryGetValue(index, out string typed))
            {
                PendingText.Remove(index);
                return typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            }
            return text;
        }

        /// <summary>Draws nothing.</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true) { }

        /// <summary>Draws nothing.</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }

        /// <summary>Moves what follows into the view's inner coordinates; the scroll position is kept as given.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal = false, bool alwaysShowVertical = false)
        {
            offsets.Push(offset);
            offset += new Vector2(position.x - scrollPosition.x, position.y - scrollPosition.y);
            return scrollPosition;
        }

        public static void EndScrollView() => offset = offsets.Count > 0 ? offsets.Pop() : Vector2.zero;
    }

    /// <summary>A size hint for a GUILayout element.</summary>
    public sealed class GUILayoutOption
    {
        internal float? width, height;
    }

    /// <summary>Controls placed one after another in areas, rows and columns.</summary>
    public static class GUILayout
    {
        private sealed class Group
        {
            public Rect area;
            public bool horizontal;
            public Vector2 cursor;
            public float extent;     // the tallest element of a row, or the widest of a column
        }

        private static readonly Stack<Group> groups = new Stack<Group>();

        internal static void BeginPass()
        {
            groups.Clear();
            groups.Push(new Group { area = new Rect(0, 0, Screen.width, Screen.height) });
        }

        public static GUILayoutOption Width(float w) => new GUILayoutOption { width = w };
        public static GUILayoutOption Height(float h) => new GUILayoutOption { height = h };

        public static void BeginArea(Rect screenRect) => groups.Push(new Group { area = screenRect });
        public static void EndArea() { if (groups.Count > 1) groups.Pop(); }

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginRow(true, options);
        public static void EndHorizontal() => EndRow();

        private static void BeginRow(bool horizontal, GUILayoutOption[] options)
        {
            Rect r = Next(options, 0, 0, false);
            groups.Push(new Group { area = r, horizontal = horizontal });
        }

        private static void EndRow()
        {
            if (groups.Count <= 1) return;
            Group g = groups.Pop();
            float w = g.horizontal ? g.cursor.x : g.extent;
            float h = g.horizontal ? g.extent : g.cursor.y;
            Advance(w, h);
        }

        public static void Space(float pixels) => Advance(Top.horizontal ? pixels : 0, Top.horizontal ? 0 : pixels);
        public static void FlexibleSpace() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("label", text, Next(options, Measure(text), Height(style, 20)));
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(Next(options, Measure(text) + 12, 22), text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(Next(options, Measure(text) + 12, Height(style, 22)), text);

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Field(GUI.Record("field", text, Next(options, 120, 22)), text, maxLength);

        private static Group Top => groups.Peek();

        private static float Measure(string text) => GUI.Plain(text).Length * 7f;

        private static float Height(GUIStyle style, float fallback) => style != null && style.fixedHeight > 0 ? style.fixedHeight : fallback;

        /// <summary>The next element's rectangle in the current group, which then moves on past it.</summary>
        private static Rect Next(GUILayoutOption[] options, float width, float height, bool advance = true)
        {
            Group g = Top;
            foreach (var o in options)
            {
                if (o.width.HasValue) width = o.width.Value;
                if (o.height.HasValue) height = o.height.Value;
            }
            if (!g.horizontal && !options.Any(o => o.width.HasValue)) width = g.area.width;
            var r = new Rect(g.area.x + g.cursor.x, g.area.y + g.cursor.y, width, height);
            if (advance) Advance(width, height);
            return r;
        }

        private static void Advance(float width, float height)
        {
            Group g = Top;
            if (g.horizontal)
            {
                g.cursor.x += width + 4;
                g.extent = Mathf.Max(g.extent, height);
            }
            else
            {
                g.cursor.y += height + 2;
                g.extent = Mathf.Max(g.extent, width);
            }
        }
    }

    public enum EventType { MouseDown = 0, Repaint = 7 }

    /// <summary>The GUI event of this pass: a mouse-down when a mouse button went down this frame, else a repaint.</summary>
    public sealed class Event
    {
        public EventType type { get; private set; }
        public int button { get; private set; }

        /// <summary>The event being handled.</summary>
        public static Event current
        {
            get
            {
                var mouse = InputSystem.Mouse.current;
                var e = new Event { type = EventType.Repaint };
                if (mouse == null) return e;
                if (mouse.leftButton.wasPressedThisFrame) e.type = EventType.MouseDown;
                else if (mouse.rightButton.wasPressedThisFrame) { e.type = EventType.MouseDown; e.button = 1; }
                return e;
            }
        }
    }
}
