// Stand-in for the Unity engine's IMGUI (GUI, GUILayout, Event, GUIStyle, ...): real layout and hit-testing, draws no pixels.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12
    }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Event
    {
        private Vector2 _mouse;

        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        public char character { get; set; }

        /// <summary>Set by the host in screen pixels; read inside OnGUI in the coordinates of the current matrix,
        /// window, area and scroll view. A MouseDown or ScrollWheel outside the visible part reads far away.</summary>
        public Vector2 mousePosition
        {
            get => this == current && GUIHost.InPass ? GUIHost.Local(_mouse, type) : _mouse;
            set => _mouse = value;
        }

        internal Vector2 ScreenPosition => _mouse;

        public void Use()
        {
            if (type != EventType.Repaint && type != EventType.Layout)
            {
                type = EventType.Used;
            }
        }

        // While another control holds hotControl, mouse events read as Ignore for this one.
        public EventType GetTypeForControl(int controlID)
        {
            bool mouse = type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove;
            return mouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID ? EventType.Ignore : type;
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap, richText;
        public TextAnchor alignment;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText;
            alignment = other.alignment; padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
        }

        // Rough metrics: a glyph is about half the font size wide, a line 1.15 times its height.
        internal float TextWidth(string text)
        {
            float fs = fontSize > 0 ? fontSize : 13;
            return GUIHost.Plain(text ?? "").Length * fs * (fontStyle == FontStyle.Normal ? 0.5f : 0.55f);
        }
        internal float Height(string text, float width)
        {
            float line = (float)Math.Ceiling((fontSize > 0 ? fontSize : 13) * 1.15f);
            float inner = Math.Max(1f, width - padding.horizontal);
            int lines = wordWrap ? Math.Max(1, (int)Math.Ceiling(TextWidth(text) / inner)) : 1;
            return lines * line + padding.vertical;
        }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { padding = new RectOffset(2, 2, 1, 2), margin = new RectOffset(4, 4, 2, 2), wordWrap = true };
        public GUIStyle box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(4, 4, 4, 4), alignment = TextAnchor.UpperCenter };
        public GUIStyle button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 2, 2), alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 2, 2) };
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public static Texture2D whiteTexture { get; } = White();

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) => _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void Apply() { }

        private static Texture2D White()
        {
            Texture2D t = new Texture2D(4, 4) { name = "white" };
            for (int i = 0; i < t._pixels.Length; i++) t._pixels[i] = Color.white;
            return t;
        }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        public static int GetControlID(FocusType focus) => GUIHost.NextId();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin _skin;
        public static GUISkin skin { get => _skin ??= new GUISkin(); set => _skin = value; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Event.current?.type == EventType.Repaint) GUIHost.Record(text, position);
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        // One click is one true: MouseDown inside takes hotControl, MouseUp inside releases it and returns true.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && position.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return position.Contains(e.mousePosition);
                    }
                    break;
                case EventType.Repaint:
                    GUIHost.Record(content?.text ?? "", position);
                    break;
            }
            return false;
        }

        // A click focuses the field and selects its text, so the first typed character replaces it; later
        // characters append, Backspace deletes the last one (or the selection); maxLength caps the length.
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            text ??= "";
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && position.Contains(e.mousePosition))
                    {
                        GUIHost.SelectAll = GUIUtility.keyboardControl != id;
                        GUIUtility.keyboardControl = id;
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id) break;
                    if (e.keyCode == KeyCode.Backspace)
                    {
                        text = GUIHost.SelectAll || text.Length == 0 ? "" : text.Substring(0, text.Length - 1);
                    }
                    else if (e.character >= ' ')
                    {
                        if (GUIHost.SelectAll) text = "";
                        if (maxLength <= 0 || text.Length < maxLength) text += e.character;
                    }
                    else
                    {
                        break;
                    }
                    GUIHost.SelectAll = false;
                    e.Use();
                    break;
                case EventType.Repaint:
                    GUIHost.Record(text, position);
                    break;
            }
            return text;
        }

        public static void SetNextControlName(string name) => GUIHost.NextName = name;

        public static string GetNameOfFocusedControl() =>
            GUIUtility.keyboardControl != 0 && GUIHost.Names.TryGetValue(GUIUtility.keyboardControl, out string n) ? n : "";

        public static void FocusControl(string name)
        {
            int id = 0;
            foreach (KeyValuePair<int, string> p in GUIHost.Names) if (!string.IsNullOrEmpty(name) && p.Value == name) id = p.Key;
            GUIUtility.keyboardControl = id;
            GUIHost.SelectAll = id != 0;
        }

        // The window function runs at once, inside the window's rect; GUILayout in it lays out in the window.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Rect saved = GUIHost.WindowRect;
            GUIHost.WindowRect = clientRect;
            int depth = GUIHost.Push(GUIHost.Root(clientRect, true));
            try
            {
                func(id);
            }
            finally
            {
                GUIHost.PopTo(depth);
            }
            Rect result = GUIHost.WindowRect;
            GUIHost.WindowRect = saved;
            return result;
        }

        // MouseDown inside the drag rect takes hotControl; each MouseDrag then moves the window by the mouse's move.
        public static void DragWindow(Rect position)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && position.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        GUIHost.DragMouse = GUIHost.ToGui(e.ScreenPosition);
                        GUIHost.DragFrom = GUIHost.WindowRect.position;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        Vector2 p = GUIHost.DragFrom + GUIHost.ToGui(e.ScreenPosition) - GUIHost.DragMouse;
                        GUIHost.WindowRect = new Rect(p.x, p.y, GUIHost.WindowRect.width, GUIHost.WindowRect.height);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
            }
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius)
        {
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly int Kind; // 0 width, 1 height, 2 expand width
        internal readonly float Value;
        internal GUILayoutOption(int kind, float value) { Kind = kind; Value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(0, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(1, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(2, expand ? 1 : 0);

        public static void BeginArea(Rect screenRect) => GUIHost.Push(GUIHost.Root(screenRect, true));
        public static void EndArea() => GUIHost.Pop();

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUIHost.Begin(false, style, options);
        public static void BeginVertical(params GUILayoutOption[] options) => GUIHost.Begin(false, GUIStyle.none, options);
        public static void EndVertical() => GUIHost.End();
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUIHost.Begin(true, GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUIHost.Begin(true, style, options);
        public static void EndHorizontal() => GUIHost.End();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => GUIHost.BeginScroll(scrollPosition, options);
        public static void EndScrollView() => GUIHost.EndScroll();

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Label(GUIHost.Place(style.TextWidth(text) + style.padding.horizontal, w => style.Height(text, w), style.margin, options, false), text, style);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Button(GUIHost.Place(style.TextWidth(text) + style.padding.horizontal, w => style.Height(text, w), style.margin, options, false), text, style);
        }

        public static void Space(float pixels)
        {
            bool h = GUIHost.Top.Horizontal;
            GUIHost.Place(h ? pixels : 0, w => h ? 0 : pixels, GUIStyle.none.margin, null, false);
        }

        public static void FlexibleSpace() => GUIHost.Place(0, w => 0, GUIStyle.none.margin, null, true);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            GUIHost.Place(width, w => height, GUIStyle.none.margin, options, false);
    }

    /// <summary>Host side of IMGUI: queues input events, runs the OnGUI passes and keeps what the last Repaint drew.</summary>
    public static class GUIHost
    {
        internal sealed class Group
        {
            public bool Horizontal, Clips, First = true;
            public Rect Content, Outer;          // Content: where children go (local coords); Outer: the group in its parent
            public float Bottom = float.PositiveInfinity, Cursor, LastMargin, MaxHeight, FixedSum;
            public int Flex;
            public RectOffset Margin, Padding;
            public float? FixedHeight;
            public Memory Mem;
            public Vector2 SavedOffset, Scroll;
            public Rect SavedClip;
        }

        // What a group learnt in the previous pass: the fixed width of a row (for FlexibleSpace), a scroll content height.
        internal sealed class Memory
        {
            public float FixedSum, ContentHeight;
            public int Flex;
            public Vector2? Apply;
        }

        private static readonly List<Event> Pending = new List<Event>();
        private static readonly Stack<Group> Groups = new Stack<Group>();
        private static readonly Dictionary<long, Memory> Memories = new Dictionary<long, Memory>();
        private static readonly Rect Everywhere = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        private static List<(string text, Rect screenRect)> _drawing;
        private static Vector2 _offset, _lastMouse;
        private static Rect _clip;
        private static int _idBase, _idCount, _ordinal;

        internal static bool InPass, SelectAll;
        internal static string NextName;
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        internal static Rect WindowRect;
        internal static Vector2 DragMouse, DragFrom;

        /// <summary>Text and screen rect of every Label, Button and TextField the last Repaint drew (clipped to what shows).</summary>
        public static List<(string text, Rect screenRect)> Drawn { get; private set; } = new List<(string text, Rect screenRect)>();

        public static void Queue(Event e) => Pending.Add(e);

        public static void Click(Vector2 screenPos)
        {
            Queue(new Event { type = EventType.MouseDown, mousePosition = screenPos });
            Queue(new Event { type = EventType.MouseUp, mousePosition = screenPos });
        }

        /// <summary>Clicks the centre of the drawn item found by text; false when nothing shows it.</summary>
        public static bool Click(string text)
        {
            Rect? r = Find(text);
            if (r.HasValue) Click(r.Value.center);
            return r.HasValue;
        }

        public static void Drag(Vector2 from, Vector2 to)
        {
            Queue(new Event { type = EventType.MouseDown, mousePosition = from });
            Vector2 last = from;
            for (int i = 1; i <= 4; i++)
            {
                Vector2 p = from + (to - from) * (i / 4f);
                Queue(new Event { type = EventType.MouseDrag, mousePosition = p, delta = p - last });
                last = p;
            }
            Queue(new Event { type = EventType.MouseUp, mousePosition = to });
        }

        /// <summary>Wheel at a screen point; positive lines scroll down (20 units a line).</summary>
        public static void Scroll(Vector2 screenPos, float lines) =>
            Queue(new Event { type = EventType.ScrollWheel, mousePosition = screenPos, delta = new Vector2(0, lines) });

        /// <summary>One KeyDown per character; '\b' is Backspace, '\n' Return.</summary>
        public static void Type(string text)
        {
            foreach (char c in text)
            {
                KeyCode k = c == '\b' ? KeyCode.Backspace : c == '\n' ? KeyCode.Return
                    : char.IsLetter(c) && Enum.TryParse(char.ToUpperInvariant(c).ToString(), out KeyCode l) ? l
                    : c >= '0' && c <= '9' ? KeyCode.Alpha0 + (c - '0') : c == ' ' ? KeyCode.Space : KeyCode.None;
                Queue(new Event { type = EventType.KeyDown, keyCode = k, character = c < ' ' ? '\0' : c });
            }
        }

        /// <summary>Screen rect of the drawn item whose text (raw or without rich-text tags) equals the text, else contains it.</summary>
        public static Rect? Find(string text)
        {
            foreach ((string t, Rect r) in Drawn) if (t == text || Plain(t) == text) return r;
            if (string.IsNullOrEmpty(text)) return null;
            foreach ((string t, Rect r) in Drawn) if (t.Contains(text) || Plain(t).Contains(text)) return r;
            return null;
        }

        internal static string Plain(string s) => s.IndexOf('<') < 0 ? s : Regex.Replace(s, "</?(color|b|i|size)(=[^>]*)?>", "");

        // Each queued event, then a Repaint; every OnGUI call gets a Layout pass right before it.
        internal static void Run(List<Action> onGuiCalls)
        {
            List<Event> events = new List<Event>(Pending);
            Pending.Clear();
            events.Add(null);
            foreach (Event ev in events)
            {
                Event e = ev ?? new Event { type = EventType.Repaint, mousePosition = _lastMouse };
                if (ev != null && ev.type != EventType.KeyDown && ev.type != EventType.KeyUp) _lastMouse = ev.ScreenPosition;
                if (ev == null) _drawing = new List<(string text, Rect screenRect)>();
                for (int i = 0; i < onGuiCalls.Count; i++)
                {
                    Call(i, onGuiCalls[i], new Event { type = EventType.Layout, mousePosition = _lastMouse });
                    Call(i, onGuiCalls[i], e);
                }
                // The button is up: nobody holds the mouse any more, even a control that was not drawn.
                if (ev != null && ev.type == EventType.MouseUp) GUIUtility.hotControl = 0;
            }
            Drawn = _drawing;
            _drawing = null;
        }

        private static void Call(int index, Action onGui, Event e)
        {
            Groups.Clear();
            _offset = Vector2.zero;
            _clip = Everywhere;
            _idBase = (index + 1) << 20;
            _idCount = 0;
            _ordinal = (index + 1) << 20;
            NextName = null;
            GUI.matrix = Matrix4x4.identity;
            Push(Root(new Rect(0, 0, Screen.width, Screen.height), false));
            Event.current = e;
            InPass = true;
            try
            {
                onGui();
            }
            catch (Exception x)
            {
                Console.Error.WriteLine("[engine] OnGUI: " + x);
            }
            finally
            {
                InPass = false;
                Event.current = null;
            }
        }

        internal static int NextId()
        {
            int id = _idBase + ++_idCount;
            if (NextName != null) Names[id] = NextName;
            NextName = null;
            return id;
        }

        internal static Vector2 ToGui(Vector2 screen)
        {
            Matrix4x4 m = GUI.matrix;
            return new Vector2((screen.x - m.m03) / (m.m00 == 0 ? 1 : m.m00), (screen.y - m.m13) / (m.m11 == 0 ? 1 : m.m11));
        }

        internal static Vector2 Local(Vector2 screen, EventType type)
        {
            Vector2 g = ToGui(screen);
            if ((type == EventType.MouseDown || type == EventType.ScrollWheel) && !_clip.Contains(g)) return new Vector2(-10000, -10000);
            return g - _offset;
        }

        internal static void Record(string text, Rect local)
        {
            if (_drawing == null || !InPass) return;
            Rect g = Intersect(new Rect(local.x + _offset.x, local.y + _offset.y, local.width, local.height), _clip);
            if (g.width <= 0 || g.height <= 0) return;
            Matrix4x4 m = GUI.matrix;
            Vector3 a = m.MultiplyPoint3x4(new Vector3(g.x, g.y, 0)), b = m.MultiplyPoint3x4(new Vector3(g.xMax, g.yMax, 0));
            _drawing.Add((text ?? "", new Rect(a.x, a.y, b.x - a.x, b.y - a.y)));
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0, Math.Min(a.xMax, b.xMax) - x), Math.Max(0, Math.Min(a.yMax, b.yMax) - y));
        }

        internal static Group Top => Groups.Peek();

        // A fixed-size group (screen, window, area): children start at its top left; a clipping one moves the origin.
        internal static Group Root(Rect r, bool clips)
        {
            Group g = new Group { Clips = clips, Content = new Rect(0, 0, r.width, r.height), Bottom = r.height, Outer = r, Mem = new Memory() };
            g.Cursor = 0;
            return g;
        }

        internal static int Push(Group g)
        {
            if (g.Clips)
            {
                g.SavedOffset = _offset;
                g.SavedClip = _clip;
                Vector2 origin = _offset + g.Outer.position;
                _clip = Intersect(_clip, new Rect(origin.x, origin.y, g.Outer.width, g.Outer.height));
                _offset = origin - g.Scroll;
            }
            Groups.Push(g);
            return Groups.Count - 1;
        }

        internal static Group Pop()
        {
            Group g = Groups.Count > 1 ? Groups.Pop() : Groups.Peek();
            if (g.Clips)
            {
                _offset = g.SavedOffset;
                _clip = g.SavedClip;
            }
            return g;
        }

        internal static void PopTo(int depth)
        {
            while (Groups.Count > depth) Pop();
        }

        private static Memory NextMemory()
        {
            long key = _ordinal++;
            if (!Memories.TryGetValue(key, out Memory m)) Memories[key] = m = new Memory();
            return m;
        }

        private static void Options(GUILayoutOption[] options, out float? width, out float? height, out bool expand)
        {
            width = height = null;
            expand = false;
            if (options == null) return;
            foreach (GUILayoutOption o in options)
            {
                if (o.Kind == 0) width = o.Value;
                else if (o.Kind == 1) height = o.Value;
                else expand = o.Value != 0;
            }
        }

        // x, y and width of the next child of g. In a column a child spans the width; in a row children go left to right,
        // and flexible ones share what the row's fixed children left over in the previous pass. Margins collapse.
        private static Rect Start(Group g, float width, RectOffset m, bool fixedWidth, bool flexible)
        {
            if (!g.Horizontal)
            {
                float y = g.Cursor + (g.First ? m.top : Math.Max(g.LastMargin, m.top));
                return new Rect(g.Content.x + m.left, y, fixedWidth ? width : g.Content.width - m.horizontal, 0);
            }
            float gap = g.First ? m.left : Math.Max(g.LastMargin, m.left);
            bool flex = flexible && !fixedWidth;
            if (flex) width = Math.Max(0, (g.Content.width - g.Mem.FixedSum) / Math.Max(1, g.Mem.Flex));
            g.FixedSum += gap + (flex ? 0 : width);
            if (flex) g.Flex++;
            return new Rect(g.Cursor + gap, g.Content.y + m.top, width, 0);
        }

        private static void Finish(Group g, Rect r, RectOffset m)
        {
            if (g.Horizontal)
            {
                g.Cursor = r.xMax;
                g.LastMargin = m.right;
                g.MaxHeight = Math.Max(g.MaxHeight, r.height + m.vertical);
            }
            else
            {
                g.Cursor = r.yMax;
                g.LastMargin = m.bottom;
            }
            g.First = false;
        }

        internal static Rect Place(float width, Func<float, float> height, RectOffset m, GUILayoutOption[] options, bool flexible)
        {
            Options(options, out float? w, out float? h, out bool expand);
            Group g = Top;
            Rect r = Start(g, w ?? width, m, w.HasValue, flexible || expand);
            r.height = h ?? height(r.width);
            Finish(g, r, m);
            return r;
        }

        internal static void Begin(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            Options(options, out float? w, out float? h, out bool expand);
            Group parent = Top;
            Rect outer = Start(parent, w ?? 0, style.margin, w.HasValue, true);
            RectOffset p = style.padding;
            Group g = new Group
            {
                Horizontal = horizontal, Outer = outer, Margin = style.margin, Padding = p, FixedHeight = h, Mem = NextMemory(),
                Content = new Rect(outer.x + p.left, outer.y + p.top, outer.width - p.horizontal, 0)
            };
            g.Cursor = horizontal ? g.Content.x : g.Content.y;
            Push(g);
        }

        internal static void End()
        {
            Group g = Pop();
            if (g.Horizontal)
            {
                g.Mem.FixedSum = g.FixedSum + g.LastMargin;
                g.Mem.Flex = g.Flex;
            }
            float content = g.Horizontal ? g.MaxHeight : g.Cursor + (g.First ? 0 : g.LastMargin) - g.Content.y;
            Rect outer = g.Outer;
            outer.height = g.FixedHeight ?? content + g.Padding.vertical;
            Finish(Top, outer, g.Margin);
        }

        // The view fills the parent's remaining height (or the content's); the content scrolls inside it.
        internal static Vector2 BeginScroll(Vector2 pos, GUILayoutOption[] options)
        {
            Options(options, out float? w, out float? h, out bool expand);
            Group parent = Top;
            Memory mem = NextMemory();
            GUIUtility.GetControlID(FocusType.Passive);
            if (mem.Apply.HasValue) pos = mem.Apply.Value;
            mem.Apply = null;
            Rect view = Start(parent, w ?? 0, GUIStyle.none.margin, w.HasValue, true);
            float left = parent.Bottom - view.y;
            view.height = h ?? (left > 0 && !float.IsInfinity(left) ? left : mem.ContentHeight);
            pos = new Vector2(0, Math.Clamp(pos.y, 0, Math.Max(0, mem.ContentHeight - view.height)));
            Group g = new Group { Clips = true, Outer = view, Scroll = pos, Mem = mem, Content = new Rect(0, 0, view.width, 0), Margin = GUIStyle.none.margin };
            Push(g);
            return pos;
        }

        internal static void EndScroll()
        {
            Group g = Pop();
            float content = g.Cursor + (g.First ? 0 : g.LastMargin);
            g.Mem.ContentHeight = content;
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && g.Outer.Contains(e.mousePosition))
            {
                float y = Math.Clamp(g.Scroll.y + e.delta.y * 20f, 0, Math.Max(0, content - g.Outer.height));
                if (y != g.Scroll.y)
                {
                    g.Mem.Apply = new Vector2(0, y);
                    e.Use();
                }
            }
            Finish(Top, g.Outer, g.Margin);
        }
    }
}
