// Stand-in for the part of the Unity engine API that the game's scripts call.
// This file: IMGUI (GUI, GUILayout, GUIUtility, GUIContent, GUIStyle, GUISkin, RectOffset and the enums) and GuiHost,
// which runs the IMGUI passes of a frame, does the hit tests and records every control drawn in the Repaint pass.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Implements a subset of Unity's immediate-mode GUI: controls, styles, skins, layout, scroll
    /// views, windows, and the host that runs each frame's passes. Every drawing call goes through
    /// GuiHost.Record. Record keeps only the clipped screen rect and text of what is visible during
    /// Repaint, so LastFrame holds the result of the frame. Clickable controls call GuiHost.Clicked
    /// with a per-action sequence number in every pass; the Layout pass stores hit rects that the
    /// input passes later test against. GuiLayout keeps a stack of groups plus measurements keyed
    /// by action index and group sequence. Groups can size themselves from the measurements of the
    /// previous frame. Windows, areas and scroll views push clip entries that shift the origin;
    /// GUI.Window saves the host's window state, clip depth and layout stack and restores them in a
    /// finally block.
    /// </summary>
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip ?? ""; }
        public static GUIContent none => new GUIContent();
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    // Text metric: a character is 0.55 * fontSize wide, a line 1.3 * fontSize high; fontSize 0 means 13.
    public class GUIStyle
    {
        internal string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap, richText;
        public TextClipping clipping;
        public ImagePosition imagePosition;

        public GUIStyle() { }
        /// <summary>
        /// A null source silently leaves the default-constructed style here; Unity instead logs an
        /// error and copies its error style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy(); overflow = other.overflow.Copy();
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
        }

        /// <summary>
        /// Each read builds a new style, so changes made to it are lost on the next read; Unity
        /// returns one shared instance.
        /// </summary>
        public static GUIStyle none => new GUIStyle();
        public static implicit operator GUIStyle(string str) => GUI.skin.Find(str);

        static readonly Regex tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.Compiled);
        internal string Plain(string text) => string.IsNullOrEmpty(text) ? "" : richText ? tags.Replace(text, "") : text;
        float Px => fontSize > 0 ? fontSize : 13f;
        float LineHeight => Px * 1.3f;

        public Vector2 CalcSize(GUIContent content)
        {
            string t = content == null ? "" : Plain(content.text);
            float w = 0f, h = 0f;
            if (t.Length > 0 && imagePosition != ImagePosition.ImageOnly)
                foreach (var line in t.Split('\n')) { w = Math.Max(w, line.Length * 0.55f * Px); h += LineHeight; }
            return AddImage(content, w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            string t = content == null ? "" : Plain(content.text);
            float h = 0f;
            if (t.Length > 0 && imagePosition != ImagePosition.ImageOnly)
            {
                int perLine = Math.Max(1, (int)((width - padding.horizontal) / (0.55f * Px)));
                foreach (var line in t.Split('\n')) h += Math.Max(1, (line.Length + perLine - 1) / perLine) * LineHeight;
            }
            return AddImage(content, 0f, h).y;
        }

        Vector2 AddImage(GUIContent content, float w, float h)
        {
            Texture img = imagePosition == ImagePosition.TextOnly ? null : content?.image;
            if (img != null)
            {
                if (w == 0f && h == 0f) { w = img.width; h = img.height; }
                else if (imagePosition == ImagePosition.ImageAbove) { w = Math.Max(w, img.width); h += img.height; }
                else { w += img.width; h = Math.Max(h, img.height); }
            }
            if (h == 0f) h = LineHeight;
            return new Vector2(w + padding.horizontal, h + padding.vertical);
        }
    }

    public class GUISkin
    {
        public GUIStyle box, button, label, toggle, window;

        internal GUIStyle Find(string styleName)
        {
            switch ((styleName ?? "").ToLowerInvariant())
            {
                case "box": return box;
                case "button": return button;
                case "label": return label;
                case "toggle": return toggle;
                case "window": return window;
                // An unknown name gives a new empty style that carries the name; Unity logs that
                // it cannot find the style and returns its error style. Only the five styles held
                // by this skin can be found by name.
                default: return new GUIStyle { name = styleName ?? "" };
            }
        }

        internal static GUISkin CreateDefault()
        {
            GUIStyle S(string n, RectOffset pad, TextAnchor a, bool wrap) => new GUIStyle { name = n, padding = pad, margin = new RectOffset(4, 4, 2, 2), alignment = a, wordWrap = wrap, richText = true };
            return new GUISkin
            {
                box = S("box", new RectOffset(4, 4, 4, 4), TextAnchor.UpperCenter, false),
                button = S("button", new RectOffset(6, 6, 3, 3), TextAnchor.MiddleCenter, false),
                label = S("label", new RectOffset(2, 2, 1, 2), TextAnchor.UpperLeft, true),
                toggle = S("toggle", new RectOffset(15, 0, 3, 0), TextAnchor.UpperLeft, false),
                window = S("window", new RectOffset(8, 8, 20, 8), TextAnchor.UpperCenter, false),
            };
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin defaultSkin = GUISkin.CreateDefault(), currentSkin;
        static int currentDepth;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";
        public static GUISkin skin { get => currentSkin ?? defaultSkin; set => currentSkin = value; }
        // A lower depth is drawn on top and wins the hit test over controls drawn at a higher depth.
        public static int depth { get => currentDepth; set { currentDepth = value; GuiHost.NoteDepth(value); } }

        internal static void ResetState()
        {
            color = backgroundColor = contentColor = Color.white;
            enabled = true; matrix = Matrix4x4.identity; tooltip = ""; currentSkin = null; currentDepth = 0;
        }
        internal static void ResetForHost() { ResetState(); defaultSkin = GUISkin.CreateDefault(); }

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GuiHost.Show("Label", position, content, style);

        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => GuiHost.Show("Box", position, content, style);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        /// <summary>
        /// Returns true on the left-button press itself, and only if the press is inside the rect
        /// and not covered by another control; Unity's GUI.Button returns true when the button is
        /// released inside a control that took the press.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            GuiHost.Show("Button", position, content, style);
            if (!GuiHost.Clicked(position, true, false)) return false;
            Event.current.Use();
            return true;
        }

        // The recorded text starts with "[x] " or "[ ] " to show the toggle's state.
        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, text, skin.toggle);
        /// <summary>
        /// The value flips on the left-button press rather than on release as in Unity. The style
        /// only decides whether rich-text tags are stripped from the recorded text; nothing is
        /// drawn with it.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            var content = new GUIContent(text);
            GuiHost.Tooltip(position, content);
            GuiHost.Record("Toggle", (value ? "[x] " : "[ ] ") + GuiHost.TextOf(content, style), position);
            if (!GuiHost.Clicked(position, true, false)) return value;
            Event.current.Use();
            return !value;
        }

        /// <summary>
        /// Nothing is drawn with a thumb; only the value is recorded. A left press or left drag
        /// anywhere in the rect sets the value straight from the pointer's x position. For example,
        /// a rect at x 100 of width 200 over the range 0 to 10, pressed at x 150, gives t 0.25 and
        /// returns 2.5.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            GuiHost.Record("Slider", value.ToString("0.###", CultureInfo.InvariantCulture), position);
            if (!GuiHost.Clicked(position, true, true)) return value;
            var e = Event.current;
            float t = position.width > 0f ? Mathf.Clamp01((e.mousePosition.x - position.x) / position.width) : 0f;
            e.Use();
            return leftValue + (rightValue - leftValue) * t;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);
        /// <summary>
        /// scaleMode and alphaBlend are ignored and no pixels are drawn; only the texture's name
        /// and the visible rect are recorded, whereas Unity fits the image according to scaleMode.
        /// A null image records nothing.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (image != null) GuiHost.Record("Texture", image.name ?? "", position);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);
        /// <summary>
        /// texCoords and alphaBlend are ignored, so the whole texture's name is recorded for the
        /// rect; Unity draws only the given part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image != null) GuiHost.Record("Texture", image.name ?? "", position);
        }

        public static void BeginGroup(Rect position) => GuiHost.PushClip(position, Vector2.zero);
        public static void EndGroup() => GuiHost.PopClip();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        /// <summary>
        /// Scrollbars are neither drawn nor draggable, and their thickness is fixed at 16 whatever
        /// the skin says. Only the mouse wheel moves the view here. For example, a 200x100 view
        /// over a 300x400 content rect needs a vertical bar, which gives maxX 300 - 184 = 116. That
        /// width also forces a horizontal bar, so maxY is 400 - 84 = 316.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            bool vbar = alwaysShowVertical || viewRect.height > position.height;
            float maxX = viewRect.width - (position.width - (vbar ? 16f : 0f));
            bool hbar = alwaysShowHorizontal || maxX > 0f;
            float maxY = viewRect.height - (position.height - (hbar ? 16f : 0f));
            scrollPosition = GuiHost.Scroll(position, scrollPosition, maxX, maxY);
            GuiHost.PushClip(position, scrollPosition + viewRect.position);
            return scrollPosition;
        }
        public static void EndScrollView() => GuiHost.PopClip();

        // The window function runs at once, with the window's top-left as origin and GUILayout laid out inside
        // the window style's padding. The window is recorded as kind "Window" with its title.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GuiHost.Record("Window", text ?? "", clientRect);
            int prevWin = GuiHost.WinFlag; bool prevIn = GuiHost.InWindow; int prevId = GuiHost.WindowId; Rect prevRect = GuiHost.WindowRect;
            GuiHost.WinFlag = 1;
            // Registers the window body as a hit rect during Layout, so controls beneath it cannot
            // take clicks that land on the window. In input passes the result is discarded; unlike
            // Unity, a click on a window does not focus it or bring it to the front.
            GuiHost.Clicked(clientRect, true, false);
            GuiHost.InWindow = true; GuiHost.WindowId = id; GuiHost.WindowRect = clientRect;
            int clips = GuiHost.ClipCount;
            var savedLayout = GuiLayout.Save();
            GuiHost.PushClip(clientRect, Vector2.zero);
            GuiLayout.PushRoot(new Rect(0f, 0f, clientRect.width, clientRect.height), skin.window.padding, false);
            try { func?.Invoke(id); }
            finally
            {
                Rect result = GuiHost.WindowRect;
                GuiHost.PopClipsTo(clips);
                GuiLayout.Restore(savedLayout);
                GuiHost.WinFlag = prevWin; GuiHost.InWindow = prevIn; GuiHost.WindowId = prevId; GuiHost.WindowRect = prevRect;
                clientRect = result;
            }
            return clientRect;
        }

        public static void DragWindow() => DragWindow(new Rect(0f, 0f, 10000f, 10000f));
        public static void DragWindow(Rect position) => GuiHost.DragWindow(position);
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = pivotPoint + GuiHost.Origin;
            GUI.matrix = Matrix4x4.TRS(new Vector3(p.x, p.y, 0f), Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(new Vector3(-p.x, -p.y, 0f), Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly bool IsWidth;
        internal readonly float Value;
        internal GUILayoutOption(bool isWidth, float value) { IsWidth = isWidth; Value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(true, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(false, height);

        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), options);
        /// <summary>
        /// Only the skin's label and button styles are used, with the layout rules described above,
        /// rather than Unity's two-pass layout. Width and Height are the only options honoured; any
        /// later option of the same kind overrides an earlier one.
        /// </summary>
        public static void Label(GUIContent content, params GUILayoutOption[] options) { var s = GUI.skin.label; GUI.Label(GuiLayout.ItemRect(content, s, options), content, s); }
        public static bool Button(GUIContent content, params GUILayoutOption[] options) { var s = GUI.skin.button; return GUI.Button(GuiLayout.ItemRect(content, s, options), content, s); }

        public static void Space(float pixels) => GuiLayout.Space(pixels);
        public static void FlexibleSpace() => GuiLayout.FlexibleSpace();

        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiLayout.Begin(true, null, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GuiLayout.Begin(true, style, options);
        public static void EndHorizontal() => GuiLayout.End();
        /// <summary>
        /// Only the horizontal overload without a style and these styled overloads exist. A group
        /// is recorded as a Box only if its style has a normal background or is named box or
        /// window; Unity draws any style's background.
        /// </summary>
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GuiLayout.Begin(false, style, options);
        public static void EndVertical() => GuiLayout.End();

        public static void BeginArea(Rect screenRect, GUIStyle style) => GuiLayout.BeginArea(screenRect, style);
        public static void EndArea() => GuiLayout.EndArea();

        /// <summary>
        /// Unity's scroll view draws scrollbars and can be scrolled by dragging them. Here the view
        /// is only clipped, and it moves by 20 px per wheel unit, using the content size measured
        /// when the scroll view was last drawn.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => GuiLayout.BeginScroll(scrollPosition, options);
        public static void EndScrollView() => GuiLayout.EndScroll();
    }

    // One-pass layout: groups stack their items (rows left to right, columns top to bottom, gaps 4/2 px); an item's
    // size comes from its options or its style's CalcSize. Each group remembers its measured content from the last
    // pass that drew it, so a group of fixed size can hand its spare room to stretching items (buttons and labels in
    // rows share it; FlexibleSpace takes almost all of it; a scroll view without Height fills a fixed column).
    internal sealed class LGroup
    {
        public bool Horiz, Fixed, Root, Area, Scroll;
        public Rect R, View;
        public RectOffset Pad;
        public string Key;
        public float Cursor, Used, Weight, Cross, BaseCross, Extra;
        public int Count;
        public float? OptW, OptH;
    }

    internal static class GuiLayout
    {
        const float GapH = 4f, GapV = 2f, Flexible = 10000f, Scrollbar = 16f;
        static readonly List<LGroup> stack = new List<LGroup>();
        static readonly Dictionary<string, (float used, float weight, float cross)> measures = new Dictionary<string, (float, float, float)>();

        internal static void Reset() => stack.Clear();
        internal static void ResetForHost() { stack.Clear(); measures.Clear(); }
        internal static List<LGroup> Save() { var s = new List<LGroup>(stack); stack.Clear(); return s; }
        internal static void Restore(List<LGroup> saved) { stack.Clear(); stack.AddRange(saved); }

        static string NewKey() => GuiHost.ActionIndex + "/" + (++GuiHost.GroupSeq);

        internal static LGroup PushRoot(Rect r, RectOffset pad, bool area)
        {
            var g = new LGroup { R = r, Pad = pad ?? new RectOffset(), Key = NewKey(), Fixed = true, Root = true, Area = area };
            SetExtra(g);
            stack.Add(g);
            return g;
        }

        static LGroup Top()
        {
            if (stack.Count == 0) PushRoot(new Rect(0f, 0f, Screen.width, Screen.height), null, false);
            return stack[stack.Count - 1];
        }

        static void SetExtra(LGroup g)
        {
            g.Extra = 0f;
            if (!(g.Horiz || g.Fixed) || !measures.TryGetValue(g.Key, out var m) || m.weight <= 0f) return;
            float inner = g.Horiz ? g.R.width - g.Pad.horizontal : g.R.height - g.Pad.vertical;
            g.Extra = Math.Max(0f, inner - m.used) / m.weight;
        }

        static float Gap(LGroup g) => g.Count == 0 ? 0f : g.Horiz ? GapH : GapV;
        static float InnerWidth(LGroup g) => g.R.width - g.Pad.horizontal;

        static Vector2 Next(LGroup g)
        {
            float gap = Gap(g);
            return g.Horiz ? new Vector2(g.R.x + g.Pad.left + g.Cursor + gap, g.R.y + g.Pad.top)
                           : new Vector2(g.R.x + g.Pad.left, g.R.y + g.Pad.top + g.Cursor + gap);
        }

        static void Advance(LGroup g, float w, float h, float baseW, float baseH, float weight)
        {
            float gap = Gap(g);
            if (g.Horiz) { g.Cursor += gap + w; g.Used += gap + baseW; g.Cross = Math.Max(g.Cross, h); g.BaseCross = Math.Max(g.BaseCross, baseH); }
            else { g.Cursor += gap + h; g.Used += gap + baseH; g.Cross = Math.Max(g.Cross, w); g.BaseCross = Math.Max(g.BaseCross, baseW); }
            g.Weight += weight;
            g.Count++;
        }

        static void Options(GUILayoutOption[] options, out float? w, out float? h)
        {
            w = null; h = null;
            if (options == null) return;
            foreach (var o in options) { if (o == null) continue; if (o.IsWidth) w = o.Value; else h = o.Value; }
        }

        internal static Rect ItemRect(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var g = Top();
            Options(options, out var ow, out var oh);
            Vector2 nat = style.CalcSize(content);
            float w, weight = 0f;
            if (ow.HasValue) w = ow.Value;
            else if (g.Horiz) { w = nat.x + g.Extra; weight = 1f; }
            else w = InnerWidth(g);
            float h = oh ?? (style.wordWrap && !g.Horiz ? style.CalcHeight(content, w) : nat.y);
            var p = Next(g);
            Advance(g, w, h, ow ?? nat.x, h, weight);
            return new Rect(p.x, p.y, w, h);
        }

        internal static void Space(float pixels)
        {
            var g = Top();
            g.Cursor += pixels; g.Used += pixels;
        }

        internal static void FlexibleSpace()
        {
            var g = Top();
            g.Cursor += g.Extra * Flexible; g.Weight += Flexible;
        }

        internal static void Begin(bool horiz, GUIStyle style, GUILayoutOption[] options)
        {
            var p = Top();
            Options(options, out var ow, out var oh);
            var g = new LGroup { Horiz = horiz, Pad = style?.padding ?? new RectOffset(), Key = NewKey(), OptW = ow, OptH = oh, Fixed = oh.HasValue };
            measures.TryGetValue(g.Key, out var m);
            float natW = (horiz ? m.used : m.cross) + g.Pad.horizontal, natH = (horiz ? m.cross : m.used) + g.Pad.vertical;
            var pos = Next(p);
            g.R = new Rect(pos.x, pos.y, ow ?? (p.Horiz ? natW + p.Extra : InnerWidth(p)), oh ?? natH);
            SetExtra(g);
            if (style != null && (style.normal.background != null || style.name == "box" || style.name == "window")) GuiHost.Record("Box", "", g.R);
            stack.Add(g);
        }

        internal static void End()
        {
            if (stack.Count == 0) return;
            var g = stack[stack.Count - 1];
            if (g.Root || g.Scroll) return;
            stack.RemoveAt(stack.Count - 1);
            measures[g.Key] = (g.Used, g.Weight, g.BaseCross);
            var p = Top();
            float baseW = g.OptW ?? (g.Horiz ? g.Used : g.BaseCross) + g.Pad.horizontal;
            float baseH = g.OptH ?? (g.Horiz ? g.BaseCross : g.Used) + g.Pad.vertical;
            float h = g.OptH ?? (g.Horiz ? g.Cross : g.Cursor) + g.Pad.vertical;
            Advance(p, g.R.width, h, baseW, baseH, p.Horiz && !g.OptW.HasValue ? 1f : 0f);
        }

        internal static void BeginArea(Rect r, GUIStyle style)
        {
            if (style != null && (style.normal.background != null || style.name == "box" || style.name == "window")) GuiHost.Record("Box", "", r);
            GuiHost.PushClip(r, Vector2.zero);
            PushRoot(new Rect(0f, 0f, r.width, r.height), style?.padding, true);
        }

        internal static void EndArea()
        {
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                if (!stack[i].Area) continue;
                stack.RemoveRange(i, stack.Count - i);
                GuiHost.PopClip();
                return;
            }
        }

        internal static Vector2 BeginScroll(Vector2 scroll, GUILayoutOption[] options)
        {
            var p = Top();
            Options(options, out var ow, out var oh);
            var g = new LGroup { Scroll = true, Pad = new RectOffset(), Key = NewKey(), OptW = ow, OptH = oh };
            measures.TryGetValue(g.Key, out var m);
            var pos = Next(p);
            float w = ow ?? (p.Horiz ? m.cross + Scrollbar + p.Extra : InnerWidth(p));
            float h = oh ?? (!p.Horiz && p.Extra > 0f ? p.Extra : m.used);
            g.View = new Rect(pos.x, pos.y, w, h);
            bool vbar = m.used > h;
            float innerW = w - (vbar ? Scrollbar : 0f);
            scroll = GuiHost.Scroll(g.View, scroll, m.cross - innerW, m.used - h);
            g.R = new Rect(0f, 0f, innerW, m.used);
            GuiHost.PushClip(g.View, scroll);
            stack.Add(g);
            return scroll;
        }

        internal static void EndScroll()
        {
            int i = stack.Count - 1;
            while (i >= 0 && !stack[i].Scroll && !stack[i].Root) i--;
            if (i < 0 || !stack[i].Scroll) return;
            var g = stack[i];
            stack.RemoveRange(i, stack.Count - i);
            measures[g.Key] = (g.Used, g.Weight, g.BaseCross);
            GuiHost.PopClip();
            var p = Top();
            float baseW = g.OptW ?? g.BaseCross + Scrollbar, baseH = g.OptH ?? 0f;
            float weight = p.Horiz ? (g.OptW.HasValue ? 0f : 1f) : (g.OptH.HasValue ? 0f : 1f);
            Advance(p, g.View.width, g.View.height, baseW, baseH, weight);
        }
    }

    // The host's side of IMGUI. RunFrame calls every OnGUI action in a Layout pass (list order), then once per input
    // event of the frame (top-most first: lower GUI.depth first, later in the list first at equal depth), then in a
    // Repaint pass (bottom-most first). A frame has an input event for each of: a mouse button pressed (MouseDown,
    // clickCount 2 for a second press within 0.3 s and 4 px), released (MouseUp), the pointer moved with a button held
    // and no press/release (MouseDrag), the wheel (ScrollWheel, delta.y = -3 per notch up; scroll views move 20 px
    // per unit), each key pressed (KeyDown). Hit test: the Layout pass records every enabled clickable rect with its
    // depth and window/draw order; a control reacts to an input event only if no recorded control above it contains
    // the pointer. Drawn.Text is the content's text (rich-text tags stripped), else its tooltip, else its image name.
    public static class GuiHost
    {
        public class Drawn
        {
            public string Kind;
            public string Text;
            public Rect Rect;
            public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" ({2:0},{3:0} {4:0}x{5:0})", Kind, Text, Rect.x, Rect.y, Rect.width, Rect.height);
        }

        public static List<Drawn> LastFrame = new List<Drawn>();

        enum Phase { None, Layout, Input, Repaint }
        struct Hit { public Rect R; public int Depth, Win; public long Order; }
        struct Clip { public Vector2 Origin; public Rect Screen; }

        static Phase phase;
        static readonly List<Hit> hits = new List<Hit>();
        static readonly List<Clip> clips = new List<Clip>();
        static int[] actionDepth = new int[0];
        static bool depthSet;
        static int minDepth;
        static int draggedWindow, lastClickButton = -1, lastClickCount;
        static bool dragging;
        static float lastClickTime;
        static Vector2 lastClickPos;

        internal static int ActionIndex, Seq, GroupSeq, WinFlag, WindowId;
        internal static bool InWindow;
        internal static Rect WindowRect;

        internal static bool InPass => phase != Phase.None;

        internal static void RunFrame(List<Action> onGuiCalls)
        {
            if (onGuiCalls == null) return;
            int n = onGuiCalls.Count;
            hits.Clear();
            if (actionDepth.Length != n) actionDepth = new int[n];
            var order = new int[n];
            for (int i = 0; i < n; i++) order[i] = i;
            var events = BuildInputEvents();
            bool released = events.Exists(e => e.type == EventType.MouseUp);

            RunPass(onGuiCalls, order, NewEvent(EventType.Layout), Phase.Layout);

            var input = (int[])order.Clone();
            Array.Sort(input, (a, b) => actionDepth[a] != actionDepth[b] ? actionDepth[a].CompareTo(actionDepth[b]) : b.CompareTo(a));
            foreach (var e in events) RunPass(onGuiCalls, input, e, Phase.Input);
            if (released) dragging = false;

            LastFrame.Clear();
            var repaint = (int[])order.Clone();
            Array.Sort(repaint, (a, b) => actionDepth[a] != actionDepth[b] ? actionDepth[b].CompareTo(actionDepth[a]) : a.CompareTo(b));
            RunPass(onGuiCalls, repaint, NewEvent(EventType.Repaint), Phase.Repaint);
            Event.current = null;
        }

        internal static void ResetForHost()
        {
            LastFrame = new List<Drawn>();
            hits.Clear(); clips.Clear();
            actionDepth = new int[0];
            phase = Phase.None; dragging = false; lastClickButton = -1; lastClickCount = 0; lastClickTime = 0f;
            InWindow = false; WinFlag = 0;
            Event.current = null;
            GUI.ResetForHost();
            GuiLayout.ResetForHost();
        }

        static void RunPass(List<Action> calls, int[] order, Event e, Phase p)
        {
            phase = p;
            foreach (int i in order)
            {
                if (i >= calls.Count) continue;
                ActionIndex = i; Seq = 0; GroupSeq = 0; WinFlag = 0; InWindow = false;
                depthSet = false; minDepth = 0;
                clips.Clear(); GuiLayout.Reset(); GUI.ResetState();
                Event.current = e;
                try { calls[i]?.Invoke(); }
                catch (Exception ex) { Debug.LogException(ex); }
                if (p == Phase.Layout) actionDepth[i] = depthSet ? minDepth : 0;
            }
            clips.Clear(); GuiLayout.Reset(); GUI.ResetState();
            phase = Phase.None;
        }

        static Event NewEvent(EventType type) => new Event
        {
            type = type, screenPosition = Input.GuiMouse,
            shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
            control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
            alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt),
        };

        static List<Event> BuildInputEvents()
        {
            var list = new List<Event>();
            Vector2 pos = Input.GuiMouse;
            bool edge = false;
            for (int b = 0; b < 7; b++)
            {
                if (!Input.ButtonDown(b)) continue;
                edge = true; dragging = false;
                float now = Time.unscaledTime;
                bool again = b == lastClickButton && now - lastClickTime <= 0.3f && (pos - lastClickPos).sqrMagnitude <= 16f;
                lastClickCount = again ? lastClickCount + 1 : 1;
                lastClickButton = b; lastClickTime = now; lastClickPos = pos;
                var e = NewEvent(EventType.MouseDown); e.button = b; e.clickCount = lastClickCount;
                list.Add(e);
            }
            for (int b = 0; b < 7; b++)
            {
                if (!Input.ButtonUp(b)) continue;
                edge = true;
                var e = NewEvent(EventType.MouseUp); e.button = b; e.clickCount = b == lastClickButton ? lastClickCount : 1;
                list.Add(e);
            }
            Vector2 d = Input.GuiMouseDelta;
            if (!edge && (d.x != 0f || d.y != 0f))
                for (int b = 0; b < 7; b++)
                {
                    if (!Input.ButtonHeld(b)) continue;
                    var e = NewEvent(EventType.MouseDrag); e.button = b; e.delta = d;
                    list.Add(e);
                    break;
                }
            if (Input.ScrollThisFrame != 0f)
            {
                var e = NewEvent(EventType.ScrollWheel); e.delta = new Vector2(0f, -3f * Input.ScrollThisFrame);
                list.Add(e);
            }
            foreach (var k in Input.KeysDownThisFrame)
            {
                var e = NewEvent(EventType.KeyDown); e.keyCode = k; e.character = CharOf(k, e.shift);
                list.Add(e);
            }
            return list;
        }

        static char CharOf(KeyCode k, bool shift)
        {
            if (k >= KeyCode.A && k <= KeyCode.Z) return (char)((shift ? 'A' : 'a') + (k - KeyCode.A));
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return (char)('0' + (k - KeyCode.Alpha0));
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return (char)('0' + (k - KeyCode.Keypad0));
            switch (k)
            {
                case KeyCode.Space: return ' ';
                case KeyCode.Return: case KeyCode.KeypadEnter: return '\n';
                case KeyCode.Tab: return '\t';
                case KeyCode.Comma: return ',';
                case KeyCode.Period: return '.';
                case KeyCode.Slash: return '/';
                case KeyCode.Minus: return '-';
                default: return '\0';
            }
        }

        internal static void NoteDepth(int value)
        {
            if (phase != Phase.Layout) return;
            if (!depthSet || value < minDepth) minDepth = value;
            depthSet = true;
        }

        // Coordinates: a local point p is at GUI point p + Origin (groups, scroll views, windows, areas), and on the
        // screen at GUI.matrix * that point. Rects are carried to the screen as the bounding box of their corners.
        internal static Vector2 Origin => clips.Count > 0 ? clips[clips.Count - 1].Origin : Vector2.zero;
        static Rect ClipRect => clips.Count > 0 ? clips[clips.Count - 1].Screen : new Rect(0f, 0f, Screen.width, Screen.height);
        internal static int ClipCount => clips.Count;

        internal static void PushClip(Rect local, Vector2 scroll)
        {
            var screen = Visible(local);
            clips.Add(new Clip { Origin = Origin + local.position - scroll, Screen = screen });
        }
        internal static void PopClip() { if (clips.Count > 0) clips.RemoveAt(clips.Count - 1); }
        internal static void PopClipsTo(int count) { while (clips.Count > count) clips.RemoveAt(clips.Count - 1); }

        static Rect ToScreen(Rect r)
        {
            Vector2 o = Origin;
            Matrix4x4 m = GUI.matrix;
            float x0 = r.x + o.x, y0 = r.y + o.y, x1 = x0 + r.width, y1 = y0 + r.height;
            Vector3 a = m.MultiplyPoint3x4(new Vector3(x0, y0, 0f)), b = m.MultiplyPoint3x4(new Vector3(x1, y0, 0f));
            Vector3 c = m.MultiplyPoint3x4(new Vector3(x0, y1, 0f)), d = m.MultiplyPoint3x4(new Vector3(x1, y1, 0f));
            float minX = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), maxX = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float minY = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)), maxY = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        static Rect Visible(Rect local)
        {
            Rect s = ToScreen(local), c = ClipRect;
            float x0 = Math.Max(s.x, c.x), y0 = Math.Max(s.y, c.y), x1 = Math.Min(s.xMax, c.xMax), y1 = Math.Min(s.yMax, c.yMax);
            return new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
        }

        internal static Vector2 ToLocal(Vector2 screen)
        {
            Matrix4x4 m = GUI.matrix;
            Vector3 o = m.MultiplyPoint3x4(new Vector3(0f, 0f, 0f));
            Vector3 ex = m.MultiplyPoint3x4(new Vector3(1f, 0f, 0f)) - o, ey = m.MultiplyPoint3x4(new Vector3(0f, 1f, 0f)) - o;
            float det = ex.x * ey.y - ey.x * ex.y;
            float dx = screen.x - o.x, dy = screen.y - o.y;
            Vector2 g = Math.Abs(det) < 1e-9f ? screen : new Vector2((dx * ey.y - ey.x * dy) / det, (ex.x * dy - dx * ex.y) / det);
            return g - Origin;
        }

        internal static string TextOf(GUIContent c, GUIStyle s)
        {
            if (c == null) return "";
            if (!string.IsNullOrEmpty(c.text)) return s != null ? s.Plain(c.text) : c.text;
            if (!string.IsNullOrEmpty(c.tooltip)) return c.tooltip;
            return c.image != null ? c.image.name ?? "" : "";
        }

        internal static void Record(string kind, string text, Rect local)
        {
            if (phase != Phase.Repaint) return;
            Rect r = Visible(local);
            if (r.width < 1f || r.height < 1f) return;
            LastFrame.Add(new Drawn { Kind = kind, Text = text ?? "", Rect = r });
        }

        internal static void Tooltip(Rect local, GUIContent c)
        {
            if (phase == Phase.None || c == null || string.IsNullOrEmpty(c.tooltip)) return;
            if (Visible(local).Contains(Input.GuiMouse)) GUI.tooltip = c.tooltip;
        }

        internal static void Show(string kind, Rect local, GUIContent c, GUIStyle s)
        {
            Tooltip(local, c);
            Record(kind, TextOf(c, s), local);
        }

        static long OrderOf(int seq) => ((long)ActionIndex << 24) | (uint)seq;

        static bool Above(Hit h, int depth, int win, long order) =>
            h.Depth < depth || (h.Depth == depth && (h.Win > win || (h.Win == win && h.Order > order)));

        static bool Free(Rect screen, long order)
        {
            Vector2 m = Input.GuiMouse;
            if (!screen.Contains(m)) return false;
            int depth = GUI.depth;
            foreach (var h in hits) if (h.R.Contains(m) && Above(h, depth, WinFlag, order)) return false;
            return true;
        }

        // Every clickable control calls this in every pass (so its draw order is the same in each). In the Layout
        // pass it records the control; in an input pass it tells whether the control takes the event: a left-button
        // MouseDown (or MouseDrag when drag is set) inside it, GUI.enabled, the event not used, nothing above it.
        internal static bool Clicked(Rect local, bool register, bool drag)
        {
            int seq = ++Seq;
            if (!GUI.enabled) return false;
            if (phase == Phase.Layout)
            {
                if (register) hits.Add(new Hit { R = Visible(local), Depth = GUI.depth, Win = WinFlag, Order = OrderOf(seq) });
                return false;
            }
            if (phase != Phase.Input) return false;
            var e = Event.current;
            if (e == null || e.button != 0 || !(e.type == EventType.MouseDown || (drag && e.type == EventType.MouseDrag))) return false;
            return Free(Visible(local), OrderOf(seq));
        }

        internal static Vector2 Scroll(Rect view, Vector2 scroll, float maxX, float maxY)
        {
            var e = Event.current;
            if (phase == Phase.Input && e != null && e.type == EventType.ScrollWheel && (maxX > 0f || maxY > 0f) && Visible(view).Contains(Input.GuiMouse))
            {
                scroll += e.delta * 20f;
                e.Use();
            }
            scroll.x = Mathf.Clamp(scroll.x, 0f, Math.Max(0f, maxX));
            scroll.y = Mathf.Clamp(scroll.y, 0f, Math.Max(0f, maxY));
            return scroll;
        }

        internal static void DragWindow(Rect local)
        {
            if (!InWindow || phase != Phase.Input) return;
            var e = Event.current;
            if (e == null) return;
            if (e.type == EventType.MouseDown && e.button == 0 && GUI.enabled && Free(Visible(local), OrderOf(Seq)))
            {
                dragging = true; draggedWindow = WindowId; e.Use();
            }
            else if (e.type == EventType.MouseDrag && dragging && draggedWindow == WindowId)
            {
                var r = WindowRect; r.position += e.delta; WindowRect = r; e.Use();
            }
        }
    }
}
