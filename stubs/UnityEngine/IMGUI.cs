// Stand-in for the Unity engine's IMGUI (GUI, GUILayout, Event, GUIStyle, ...): real layout and hit-testing, draws no pixels.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine;

public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Ignore = 11, Used = 12 }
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

    /// <summary>The host sets screen pixels; inside OnGUI it reads in the coordinates of the current matrix, window,
    /// area and scroll view. A MouseDown or ScrollWheel outside the visible part reads as far away.</summary>
    public Vector2 mousePosition
    {
        get => this == current && GUIHost.InPass ? GUIHost.Local(_mouse, type) : _mouse;
        set => _mouse = value;
    }
    internal Vector2 ScreenPosition => _mouse;

    public void Use()
    {
        if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used;
    }

    // While another control holds hotControl, mouse events read as Ignore.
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
}

public class GUIStyleState
{
    public Texture2D background;
    public Color textColor = Color.black;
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
        fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText; alignment = other.alignment;
        padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border);
        normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
    }
    private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);
    private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };

    // Rough metrics: a glyph is half the font size wide, a line 1.15 times its size; wrapped text takes more lines.
    internal float Width(string text) => GUIHost.Plain(text ?? "").Length * (fontSize > 0 ? fontSize : 13) * 0.5f + padding.horizontal;
    internal float Height(string text, float width)
    {
        float line = (float)Math.Ceiling((fontSize > 0 ? fontSize : 13) * 1.15f);
        int lines = wordWrap ? Math.Max(1, (int)Math.Ceiling((Width(text) - padding.horizontal) / Math.Max(1f, width - padding.horizontal))) : 1;
        return lines * line + padding.vertical;
    }
}

public class GUIContent
{
    public static GUIContent none => new GUIContent("");
    public string text = "";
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
        Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };
        Array.Fill(t._pixels, Color.white);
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

    public static void Label(Rect position, string text, GUIStyle style) => GUIHost.Record(text, position);
    public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

    // One click, one true: true on the MouseUp inside that follows a MouseDown inside.
    public static bool Button(Rect position, GUIContent content, GUIStyle style)
    {
        EventType t = Press(GUIUtility.GetControlID(FocusType.Passive), position);
        if (t == EventType.Repaint) GUIHost.Record(content?.text, position);
        return t == EventType.MouseUp && position.Contains(Event.current.mousePosition);
    }

    // A click focuses the field and selects its text, so the first character typed replaces it; later ones append,
    // Backspace deletes the last one (or the selection); maxLength caps the length.
    public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
    {
        int id = GUIUtility.GetControlID(FocusType.Keyboard);
        bool had = GUIUtility.keyboardControl == id;
        text ??= "";
        Event e = Event.current;
        EventType t = Press(id, position);
        if (t == EventType.MouseDown)
        {
            GUIHost.SelectAll = !had;
            GUIUtility.keyboardControl = id;
        }
        else if (t == EventType.Repaint)
        {
            GUIHost.Record(text, position);
        }
        else if (t == EventType.KeyDown && had && (e.keyCode == KeyCode.Backspace || e.character >= ' '))
        {
            if (GUIHost.SelectAll) text = "";
            if (e.keyCode == KeyCode.Backspace) text = text.Length > 0 ? text.Substring(0, text.Length - 1) : "";
            else if (maxLength <= 0 || text.Length < maxLength) text += e.character;
            GUIHost.SelectAll = false;
            e.Use();
        }
        return text;
    }

    public static void SetNextControlName(string name) => GUIHost.NextName = name;
    public static string GetNameOfFocusedControl() => GUIHost.Names.TryGetValue(GUIUtility.keyboardControl, out string n) ? n : "";

    public static void FocusControl(string name)
    {
        GUIUtility.keyboardControl = 0;
        foreach (KeyValuePair<int, string> p in GUIHost.Names) if (!string.IsNullOrEmpty(name) && p.Value == name) GUIUtility.keyboardControl = p.Key;
        GUIHost.SelectAll = true;
    }

    // The window function runs at once inside the window's rect; GUILayout in it lays out in the window.
    public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
    {
        Rect saved = GUIHost.WindowRect;
        GUIHost.WindowRect = clientRect;
        GUIHost.Push(GUIHost.Root(clientRect, true));
        func(id);
        GUIHost.Pop();
        Rect moved = GUIHost.WindowRect;
        GUIHost.WindowRect = saved;
        return moved;
    }

    // A MouseDown in the rect grabs the window; each MouseDrag then moves it with the mouse.
    public static void DragWindow(Rect position)
    {
        Event e = Event.current;
        EventType t = Press(GUIUtility.GetControlID(FocusType.Passive), position);
        Vector2 mouse = GUIHost.ToGui(e.ScreenPosition);
        if (t == EventType.MouseDown)
        {
            GUIHost.DragFrom = GUIHost.WindowRect.position - mouse;
        }
        else if (t == EventType.MouseDrag)
        {
            Vector2 p = GUIHost.DragFrom + mouse;
            GUIHost.WindowRect = new Rect(p.x, p.y, GUIHost.WindowRect.width, GUIHost.WindowRect.height);
        }
    }

    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
        Color color, float borderWidth, float borderRadius)
    {
    }

    // Shared mouse handling: a left MouseDown inside takes hotControl, MouseDrag and MouseUp come back to the holder
    // (MouseUp releases it); those are Used and returned. Repaint and KeyDown pass through; the rest reads Ignore.
    private static EventType Press(int id, Rect r)
    {
        Event e = Event.current;
        EventType t = e.GetTypeForControl(id);
        if (t == EventType.Repaint || t == EventType.KeyDown) return t;
        if (t == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition)) GUIUtility.hotControl = id;
        else if ((t != EventType.MouseUp && t != EventType.MouseDrag) || GUIUtility.hotControl != id) return EventType.Ignore;
        if (t == EventType.MouseUp) GUIUtility.hotControl = 0;
        e.Use();
        return t;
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
    public static void EndVertical() => GUIHost.End();
    public static void BeginHorizontal(params GUILayoutOption[] options) => GUIHost.Begin(true, GUIStyle.none, options);
    public static void EndHorizontal() => GUIHost.End();
    public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) =>
        GUIHost.Begin(false, GUIStyle.none, options, scrollPosition);
    public static void EndScrollView() => GUIHost.End();

    public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
        GUI.Label(GUIHost.Place(style.Width(text), w => style.Height(text, w), style.margin, options, false), text, style);
    public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
        GUI.Button(GUIHost.Place(style.Width(text), w => style.Height(text, w), style.margin, options, false), text, style);

    // Space runs along the group: down in a column, across in a row.
    public static void Space(float pixels)
    {
        bool row = GUIHost.Top.Row;
        GUIHost.Place(row ? pixels : 0, w => row ? 0 : pixels, GUIStyle.none.margin, null, false);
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
    // A layout group: children go down a column or across a row from Cursor, inside Content (local coordinates);
    // Outer is its rect in the parent. Window, area and scroll view groups clip and move the origin.
    internal sealed class Group
    {
        public bool Row, Clips, First = true;
        public Rect Content, Outer, SavedClip;
        public float Bottom = float.PositiveInfinity, Cursor, LastMargin, MaxHeight, FixedSum;
        public int Flex;
        public RectOffset Margin = GUIStyle.none.margin, Padding = GUIStyle.none.padding;
        public float? FixedHeight;
        public Vector2 SavedOffset, Scroll;
        public Memory Mem = new Memory();
    }

    // What a group learnt in the previous pass: a row's fixed width and flexible count, a column's content height,
    // a scroll position the wheel set.
    internal sealed class Memory
    {
        public float FixedSum, ContentHeight;
        public int Flex;
        public Vector2? Apply;
    }

    private static readonly List<Event> Pending = new List<Event>();
    private static readonly Stack<Group> Groups = new Stack<Group>();
    private static readonly Dictionary<int, Memory> Memories = new Dictionary<int, Memory>();
    private static List<(string text, Rect screenRect)> _drawing;
    private static Vector2 _offset, _lastMouse;
    private static Rect _clip;
    private static int _idBase, _idCount, _ordinal;
    internal static bool InPass, SelectAll;
    internal static string NextName;
    internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
    internal static Rect WindowRect;
    internal static Vector2 DragFrom;

    /// <summary>Text and screen rect of each Label, Button and TextField the last Repaint drew, cut to the visible part.</summary>
    public static List<(string text, Rect screenRect)> Drawn { get; private set; } = new List<(string text, Rect screenRect)>();

    /// <summary>Queued events all go to the next frame's GUI pass, in order.</summary>
    public static void Queue(Event e) => Pending.Add(e);

    public static void Click(Vector2 screenPos)
    {
        Queue(new Event { type = EventType.MouseDown, mousePosition = screenPos });
        Queue(new Event { type = EventType.MouseUp, mousePosition = screenPos });
    }

    /// <summary>Clicks the centre of the drawn item Find finds; false when nothing visible shows the text.</summary>
    public static bool Click(string text)
    {
        Rect? r = Find(text);
        if (r.HasValue) Click(r.Value.center);
        return r.HasValue;
    }

    /// <summary>MouseDown at from, four MouseDrag steps, MouseUp at to.</summary>
    public static void Drag(Vector2 from, Vector2 to)
    {
        Queue(new Event { type = EventType.MouseDown, mousePosition = from });
        for (int i = 1; i <= 4; i++) Queue(new Event { type = EventType.MouseDrag, mousePosition = from + (to - from) * (i / 4f), delta = (to - from) / 4f });
        Queue(new Event { type = EventType.MouseUp, mousePosition = to });
    }

    /// <summary>The mouse wheel at a screen point; positive lines scroll down, 20 units a line.</summary>
    public static void Scroll(Vector2 screenPos, float lines) =>
        Queue(new Event { type = EventType.ScrollWheel, mousePosition = screenPos, delta = new Vector2(0, lines) });

    /// <summary>One KeyDown per character, as character events come (keyCode None); '\b' is Backspace, '\n' Return.</summary>
    public static void Type(string text)
    {
        foreach (char c in text)
        {
            KeyCode k = c == '\b' ? KeyCode.Backspace : c == '\n' ? KeyCode.Return : KeyCode.None;
            Queue(new Event { type = EventType.KeyDown, keyCode = k, character = c < ' ' ? '\0' : c });
        }
    }

    /// <summary>Screen rect of the drawn item whose text (raw or without rich-text tags) equals the text, else contains it.</summary>
    public static Rect? Find(string text)
    {
        foreach ((string t, Rect r) in Drawn) if (t == text || Plain(t) == text) return r;
        foreach ((string t, Rect r) in Drawn) if (!string.IsNullOrEmpty(text) && Plain(t).Contains(text)) return r;
        return null;
    }

    internal static string Plain(string s) => s.IndexOf('<') < 0 ? s : Regex.Replace(s, "</?(color|b|i|size)(=[^>]*)?>", "");

    // Each queued event, then a Repaint; each OnGUI call gets a Layout pass right before it.
    internal static void Run(List<Action> onGuiCalls)
    {
        List<Event> events = new List<Event>(Pending) { null };
        Pending.Clear();
        foreach (Event ev in events)
        {
            // Key events happen where the mouse last was.
            if (ev != null && (ev.type == EventType.KeyDown || ev.type == EventType.KeyUp)) ev.mousePosition = _lastMouse;
            else if (ev != null) _lastMouse = ev.ScreenPosition;
            if (ev == null) _drawing = new List<(string text, Rect screenRect)>();
            for (int i = 0; i < onGuiCalls.Count; i++)
            {
                Call(i, onGuiCalls[i], new Event { type = EventType.Layout, mousePosition = _lastMouse });
                Call(i, onGuiCalls[i], ev ?? new Event { type = EventType.Repaint, mousePosition = _lastMouse });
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
        _clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        _idBase = _ordinal = (index + 1) << 20;
        _idCount = 0;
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
        InPass = false;
        Event.current = null;
    }

    internal static int NextId()
    {
        int id = _idBase + ++_idCount;
        if (NextName != null) Names[id] = NextName;
        NextName = null;
        return id;
    }

    // Screen pixels to GUI units: undoes the matrix's scale and translation.
    internal static Vector2 ToGui(Vector2 screen)
    {
        Matrix4x4 m = GUI.matrix;
        return new Vector2((screen.x - m.m03) / (m.m00 == 0 ? 1 : m.m00), (screen.y - m.m13) / (m.m11 == 0 ? 1 : m.m11));
    }

    internal static Vector2 Local(Vector2 screen, EventType type)
    {
        Vector2 g = ToGui(screen);
        bool hidden = (type == EventType.MouseDown || type == EventType.ScrollWheel) && !_clip.Contains(g);
        return hidden ? new Vector2(-10000, -10000) : g - _offset;
    }

    internal static void Record(string text, Rect local)
    {
        if (_drawing == null || !InPass || Event.current.type != EventType.Repaint) return;
        Rect g = Intersect(new Rect(local.x + _offset.x, local.y + _offset.y, local.width, local.height), _clip);
        if (g.width <= 0 || g.height <= 0) return;
        Vector3 a = GUI.matrix.MultiplyPoint3x4(new Vector3(g.x, g.y, 0)), b = GUI.matrix.MultiplyPoint3x4(new Vector3(g.xMax, g.yMax, 0));
        _drawing.Add((text ?? "", new Rect(a.x, a.y, b.x - a.x, b.y - a.y)));
    }

    private static Rect Intersect(Rect a, Rect b)
    {
        float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
        return new Rect(x, y, Math.Max(0, Math.Min(a.xMax, b.xMax) - x), Math.Max(0, Math.Min(a.yMax, b.yMax) - y));
    }

    internal static Group Top => Groups.Peek();

    // A fixed-size column (screen, window, area) filled from its top left.
    internal static Group Root(Rect r, bool clips) => new Group { Clips = clips, Outer = r, Content = new Rect(0, 0, r.width, r.height), Bottom = r.height };

    internal static void Push(Group g)
    {
        if (g.Clips)
        {
            g.SavedOffset = _offset;
            g.SavedClip = _clip;
            _clip = Intersect(_clip, new Rect(_offset.x + g.Outer.x, _offset.y + g.Outer.y, g.Outer.width, g.Outer.height));
            _offset = _offset + g.Outer.position - g.Scroll;
        }
        Groups.Push(g);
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

    private static float? Option(GUILayoutOption[] options, int kind)
    {
        float? v = null;
        foreach (GUILayoutOption o in options ?? Array.Empty<GUILayoutOption>()) if (o.Kind == kind) v = o.Value;
        return v;
    }

    // x, y and width of g's next child. In a column a child spans the width; in a row, flexible children share what
    // the row's fixed children left over in the previous pass. Neighbouring margins collapse to the larger one.
    private static Rect Start(Group g, float width, RectOffset m, bool fixedWidth, bool flexible)
    {
        if (!g.Row)
        {
            float y = g.Cursor + (g.First ? m.top : Math.Max(g.LastMargin, m.top));
            return new Rect(g.Content.x + m.left, y, fixedWidth ? width : g.Content.width - m.horizontal, 0);
        }
        float gap = g.First ? m.left : Math.Max(g.LastMargin, m.left);
        bool flex = flexible && !fixedWidth;
        if (flex) width = Math.Max(0, (g.Content.width - g.Mem.FixedSum) / Math.Max(1, g.Mem.Flex));
        g.FixedSum += gap + (flex ? 0 : width);
        g.Flex += flex ? 1 : 0;
        return new Rect(g.Cursor + gap, g.Content.y + m.top, width, 0);
    }

    private static void Finish(Group g, Rect r, RectOffset m)
    {
        g.Cursor = g.Row ? r.xMax : r.yMax;
        g.LastMargin = g.Row ? m.right : m.bottom;
        if (g.Row) g.MaxHeight = Math.Max(g.MaxHeight, r.height + m.vertical);
        g.First = false;
    }

    internal static Rect Place(float width, Func<float, float> height, RectOffset m, GUILayoutOption[] options, bool flexible)
    {
        float? w = Option(options, 0), h = Option(options, 1);
        Rect r = Start(Top, w ?? width, m, w.HasValue, flexible || Option(options, 2) > 0);
        r.height = h ?? height(r.width);
        Finish(Top, r, m);
        return r;
    }

    // A column or row in the parent's flow; a scroll view is a clipping column that fills the parent's remaining
    // height (else fits its content) and shows its content moved up by the scroll position.
    internal static Vector2 Begin(bool row, GUIStyle style, GUILayoutOption[] options, Vector2? scroll = null)
    {
        Group parent = Top;
        float? w = Option(options, 0), h = Option(options, 1);
        Rect outer = Start(parent, w ?? 0, style.margin, w.HasValue, true);
        RectOffset p = style.padding;
        Group g = new Group
        {
            Row = row, Outer = outer, Margin = style.margin, Padding = p, FixedHeight = h, Mem = NextMemory(),
            Content = new Rect(outer.x + p.left, outer.y + p.top, outer.width - p.horizontal, 0)
        };
        if (scroll.HasValue)
        {
            float left = parent.Bottom - outer.y;
            g.Outer.height = h ?? (left > 0 && left < float.PositiveInfinity ? left : g.Mem.ContentHeight);
            g.Scroll = new Vector2(0, Math.Clamp((g.Mem.Apply ?? scroll.Value).y, 0, Math.Max(0, g.Mem.ContentHeight - g.Outer.height)));
            g.Mem.Apply = null;
            g.Clips = true;
            g.Content = new Rect(0, 0, outer.width, 0);
        }
        g.Cursor = row ? g.Content.x : g.Content.y;
        Push(g);
        return g.Scroll;
    }

    // The wheel over a scroll view scrolls it 20 units a line; the next BeginScrollView returns the new position.
    internal static void End()
    {
        Group g = Pop();
        float content = g.Row ? g.MaxHeight : g.Cursor + g.LastMargin - g.Content.y;
        g.Mem.FixedSum = g.FixedSum + g.LastMargin;
        g.Mem.Flex = g.Flex;
        g.Mem.ContentHeight = content;
        Event e = Event.current;
        if (g.Clips && e.type == EventType.ScrollWheel && g.Outer.Contains(e.mousePosition))
        {
            float y = Math.Clamp(g.Scroll.y + e.delta.y * 20f, 0, Math.Max(0, content - g.Outer.height));
            g.Mem.Apply = new Vector2(0, y);
            if (y != g.Scroll.y) e.Use();
        }
        if (!g.Clips) g.Outer.height = g.FixedHeight ?? content + g.Padding.vertical;
        Finish(Top, g.Outer, g.Margin);
    }

    private static Memory NextMemory()
    {
        if (!Memories.TryGetValue(_ordinal, out Memory m)) Memories[_ordinal] = m = new Memory();
        _ordinal++;
        return m;
    }
}
