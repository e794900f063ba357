// Stands in for Unity's immediate-mode GUI (UnityEngine.IMGUIModule): GUI, GUIStyle, GUIContent, GUISkin, Event, GUIUtility.
// Controls answer Event.current by their rects; what a Repaint pass draws with text is recorded for the host (StubHost.Screen).
// A control named by SetNextControlName is found and focused by that name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
        Ignore = 11, Used = 12,
    }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed class Event
    {
        internal Vector2 m_ScreenMouse;
        public static Event current { get; set; }

        public Event() { }
        internal Event(EventType t) { type = rawType = t; }

        public EventType type { get; set; }
        public EventType rawType { get; internal set; }
        public Vector2 mousePosition { get => GUI.ToLocal(m_ScreenMouse); set => m_ScreenMouse = GUI.ToScreen(value); }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool command { get; set; }
        public int clickCount { get; set; }
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        const int DefaultFontSize = 13;
        /// <summary>
        /// This stub hands out a new style on each call, where Unity's GUIStyle.none is one shared
        /// instance.
        /// </summary>
        public static GUIStyle none => new GUIStyle();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; name = other.name;
        }

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }

        // Plain text metrics: a fixed advance of 0.55 em per character, 1.2 em per line.
        float Em => fontSize > 0 ? fontSize : DefaultFontSize;
        float LineHeight => (float)Math.Ceiling(Em * 1.2f);
        float Width(string line) => (float)Math.Ceiling(line.Length * Em * 0.55f);

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            return new Vector2(lines.Max(Width), lines.Length * LineHeight);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            int n = 0;
            foreach (var line in (content?.text ?? "").Split('\n'))
                n += width > 0 ? Math.Max(1, (int)Math.Ceiling(Width(line) / width)) : 1;
            return n * LineHeight;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1) } };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1) } };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield", normal = { textColor = new Color(0.8f, 0.8f, 0.8f, 1) } };
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
        /// <summary>
        /// This stub keeps the text in memory only, so it never reaches the system clipboard that
        /// Unity's systemCopyBuffer reads and writes.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        static GUISkin s_DefaultSkin, s_Skin;
        static readonly Stack<Vector2> s_Groups = new Stack<Vector2>();
        static int s_IdBase, s_IdNext;
        static string s_NextName;
        static readonly Dictionary<string, int> s_Names = new Dictionary<string, int>(); // control name -> its id when last drawn
        internal static List<string> s_Drawn; // set during a Repaint pass

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin
        {
            get => s_Skin ?? (s_DefaultSkin ?? (s_DefaultSkin = ScriptableObject.CreateInstance<GUISkin>()));
            set => s_Skin = value;
        }

        // Each OnGUI call starts from the default state, as in Unity.
        internal static void Begin(MonoBehaviour mb)
        {
            color = backgroundColor = contentColor = Color.white;
            enabled = true; changed = false; depth = 0;
            matrix = Matrix4x4.identity; s_Skin = null; s_Groups.Clear();
            s_IdBase = mb.GetInstanceID() << 12; s_IdNext = 0; s_NextName = null;
        }

        static Vector2 GroupOffset => s_Groups.Count == 0 ? Vector2.zero : s_Groups.Peek();

        internal static Vector2 ToScreen(Vector2 p) => matrix.MultiplyPoint3x4(p + GroupOffset);
        internal static Vector2 ToLocal(Vector2 s)
        {
            var m = matrix;
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            if (det == 0) return s - GroupOffset;
            float x = s.x - m.m03, y = s.y - m.m13;
            return new Vector2((m.m11 * x - m.m01 * y) / det, (m.m00 * y - m.m10 * x) / det) - GroupOffset;
        }

        static void Record(Rect r, string kind, string text)
        {
            if (s_Drawn == null || string.IsNullOrEmpty(text) || Event.current == null || Event.current.type != EventType.Repaint) return;
            Vector2 a = ToScreen(new Vector2(r.x, r.y)), b = ToScreen(new Vector2(r.xMax, r.yMax));
            s_Drawn.Add(string.Format(CultureInfo.InvariantCulture, "{0:0},{1:0},{2:0},{3:0} {4} {5}",
                a.x, a.y, b.x - a.x, b.y - a.y, kind, text.Replace("\r", "").Replace("\n", "\\n")));
        }

        static int NextId()
        {
            int id = s_IdBase + ++s_IdNext;
            if (s_NextName == null) return id;
            foreach (var kv in s_Names.Where(kv => kv.Value == id).ToList()) s_Names.Remove(kv.Key);
            s_Names[s_NextName] = id;
            s_NextName = null;
            return id;
        }

        // Control names: the next control drawn takes the name; keyboard focus is found and moved by it.
        public static void SetNextControlName(string name) => s_NextName = name;
        public static string GetNameOfFocusedControl() =>
            GUIUtility.keyboardControl == 0 ? "" : s_Names.FirstOrDefault(kv => kv.Value == GUIUtility.keyboardControl).Key ?? "";
        public static void FocusControl(string name) =>
            GUIUtility.keyboardControl = name != null && s_Names.TryGetValue(name, out int id) ? id : 0;
        static Event E => Event.current ?? new Event(EventType.Ignore);
        static bool Hit(Rect r) => r.Contains(E.mousePosition);

        public static void Label(Rect position, string text) => Record(position, "Label", text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, "Label", text);
        public static void Label(Rect position, GUIContent content) => Record(position, "Label", content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, "Label", content?.text);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = NextId();
            var e = E;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && Hit(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        if (Hit(position)) { changed = true; return true; }
                    }
                    break;
                case EventType.Repaint:
                    Record(position, "Button", content?.text);
                    break;
            }
            return false;
        }

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        /// <summary>
        /// Edits here act only at the end of the text, and Ctrl+C copies the whole text; Unity's
        /// field edits at a cursor and copies only the selection.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = NextId();
            var e = E;
            text = text ?? "";
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && Hit(position)) { GUIUtility.keyboardControl = id; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (!enabled || GUIUtility.keyboardControl != id) break;
                    string before = text;
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                    else if ((e.control || e.command) && e.keyCode == KeyCode.V) text += GUIUtility.systemCopyBuffer ?? "";
                    else if ((e.control || e.command) && e.keyCode == KeyCode.C) GUIUtility.systemCopyBuffer = text;
                    else if (e.character != '\0' && !char.IsControl(e.character)) text += e.character;
                    else break;
                    if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                    if (text != before) changed = true;
                    e.Use();
                    break;
                case EventType.Repaint:
                    Record(position, "TextField", text);
                    break;
            }
            return text;
        }

        // Shared by the slider and the scrollbar: the pointer's fraction along the rect while the control holds the mouse.
        static float Drag(Rect r, bool vertical, float value, Func<float, float> fromFraction)
        {
            int id = NextId();
            var e = E;
            bool grab = e.type == EventType.MouseDown && enabled && Hit(r);
            if (grab) GUIUtility.hotControl = id;
            if (grab || (e.type == EventType.MouseDrag && GUIUtility.hotControl == id))
            {
                var m = e.mousePosition;
                float f = vertical ? (r.height > 0 ? (m.y - r.y) / r.height : 0) : (r.width > 0 ? (m.x - r.x) / r.width : 0);
                float v = fromFraction(Mathf.Clamp01(f));
                if (v != value) changed = true;
                e.Use();
                return v;
            }
            if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            return value;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) =>
            Drag(position, false, value, f => leftValue + (rightValue - leftValue) * f);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) =>
            HorizontalSlider(position, value, leftValue, rightValue);

        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue) =>
            Drag(position, true, value, f =>
            {
                float lo = Math.Min(topValue, bottomValue), hi = Math.Max(topValue, bottomValue) - size;
                return Mathf.Clamp(topValue + (bottomValue - topValue) * f - size / 2f, lo, Math.Max(lo, hi));
            });
        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue, GUIStyle style) =>
            VerticalScrollbar(position, value, size, topValue, bottomValue);

        /// <summary>
        /// These overloads draw and record nothing in this stub, unlike Unity, which draws the
        /// texture during Repaint.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }

        public static void BeginGroup(Rect position) => BeginGroup(position, GUIContent.none, GUIStyle.none);
        public static void BeginGroup(Rect position, GUIStyle style) => BeginGroup(position, GUIContent.none, style);
        public static void BeginGroup(Rect position, string text, GUIStyle style) => BeginGroup(position, new GUIContent(text), style);
        /// <summary>
        /// The group here only shifts later controls by its origin; Unity also clips them to the
        /// rect, so in this stub controls lying outside the group are still recorded and still take
        /// mouse hits.
        /// </summary>
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style)
        {
            Record(position, "Group", content?.text);
            s_Groups.Push(GroupOffset + new Vector2(position.x, position.y));
        }
        public static void EndGroup() { if (s_Groups.Count > 0) s_Groups.Pop(); }
    }
}
