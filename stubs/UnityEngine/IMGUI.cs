// Stand-in for UnityEngine's IMGUI (GUI, GUILayout, GUILayoutUtility, GUIUtility, GUIStyle, GUISkin,
// GUIContent, RectOffset, Event, Screen, Cursor): not a renderer but a recorder. Every control drawn
// in a pass is recorded (kind, text, value, rect, enabled); GuiHost keeps the Repaint pass's list as
// "the screen" and lets the host click/type/slide one control, which then acts in an input pass.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16,
        MouseEnterWindow = 20, MouseLeaveWindow = 21
    }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Layout };
        public EventType type;
        public int button;
        public KeyCode keyCode;
        // Like Unity's, the position is seen through the current GUI.matrix and group offsets.
        internal Vector2 screenMousePosition;
        public Vector2 mousePosition { get => GuiHost.ToLocal(screenMousePosition); set => screenMousePosition = GuiHost.ToScreen(value); }
        public void Use() { type = EventType.Used; }
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920, unlike Unity, where the width is the real size of the screen or game window
        /// in pixels.
        /// </summary>
        public static int width => 1920;
        /// <summary>
        /// Always 1080, unlike Unity, where the height follows the real screen or game window.
        /// </summary>
        public static int height => 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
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

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";
        /// <summary>
        /// A new GUIContent is built on every read here, while Unity keeps one shared static
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public string name = "";
        public int fontSize;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public float fixedHeight, fixedWidth;
        public Vector2 contentOffset;
        public RectOffset padding = new RectOffset(), border = new RectOffset(), margin = new RectOffset(), overflow = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        /// <summary>
        /// A new empty style is built on every read here, while Unity creates one style and hands
        /// back that same instance each time.
        /// </summary>
        public static GUIStyle none => new GUIStyle();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; fontStyle = other.fontStyle; alignment = other.alignment;
            fixedHeight = other.fixedHeight; fixedWidth = other.fixedWidth; contentOffset = other.contentOffset;
            padding = other.padding.Copy(); border = other.border.Copy(); margin = other.margin.Copy(); overflow = other.overflow.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }

        // Plain text metrics: a glyph is half the font size wide, a line 1.2 font sizes tall (13 when 0).
        float Size => fontSize > 0 ? fontSize : 13f;
        public float lineHeight => (float)Math.Round(Size * 1.2f);
        float TextWidth(string line) => line.Length * Size * 0.5f;
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? ""; float w = 0; int lines = 0;
            foreach (string line in text.Split('\n')) { w = Math.Max(w, TextWidth(line)); lines++; }
            if (content?.image != null) w += content.image.height > 0 ? content.image.width * lineHeight / content.image.height : 0;
            return new Vector2(fixedWidth > 0 ? fixedWidth : w + padding.horizontal, fixedHeight > 0 ? fixedHeight : lines * lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            string text = content?.text ?? ""; float inner = Math.Max(1f, width - padding.horizontal); int lines = 0;
            foreach (string line in text.Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(TextWidth(line) / inner)) : 1;
            return lines * lineHeight + padding.vertical;
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box = Make("box", 6, 6, 6, 6), button = Make("button", 6, 6, 3, 4), toggle = Make("toggle", 15, 0, 3, 0),
            label = Make("label", 2, 2, 1, 2), textField = Make("textfield", 3, 3, 3, 3), textArea = Make("textarea", 3, 3, 3, 3),
            window = Make("window", 8, 8, 18, 8), horizontalSlider = Make("horizontalslider", 0, 0, 0, 0), horizontalSliderThumb = Make("horizontalsliderthumb", 7, 7, 0, 0),
            scrollView = Make("scrollview", 0, 0, 0, 0);
        public GUISkin()
        {
            label.wordWrap = textArea.wordWrap = true; horizontalSlider.fixedHeight = 12; horizontalSliderThumb.fixedWidth = 12; horizontalSliderThumb.fixedHeight = 12;
            button.alignment = TextAnchor.MiddleCenter; box.alignment = TextAnchor.UpperCenter;
            foreach (GUIStyle s in new[] { box, button, toggle, label, textField, textArea, window }) s.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
        }
        static GUIStyle Make(string name, int l, int r, int t, int b) => new GUIStyle { name = name, padding = new RectOffset(l, r, t, b), margin = new RectOffset(4, 4, 2, 2) };
        internal GUIStyle Find(string n)
        {
            foreach (GUIStyle s in new[] { box, button, toggle, label, textField, textArea, window, horizontalSlider, horizontalSliderThumb, scrollView })
                if (string.Equals(s.name, n, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
    }

    public sealed class GUILayoutOption
    {
        internal enum Type { Width, Height, MinWidth, MinHeight, ExpandWidth, ExpandHeight }
        internal readonly Type type; internal readonly float value;
        internal GUILayoutOption(Type type, float value) { this.type = type; this.value = value; }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        static GUISkin currentSkin;
        public static GUISkin skin { get => currentSkin ?? (currentSkin = GuiHost.DefaultSkin); set => currentSkin = value; }

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, Texture image) => Label(position, new GUIContent(image), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        /// <summary>
        /// The style and any image are ignored. Only the text and the rect are recorded, whereas
        /// Unity draws the content with the given style.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GuiHost.Record("label", content?.text, null, position);

        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => GuiHost.Record("box", content?.text, null, position);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, Texture image) => Button(position, new GUIContent(image), skin.button);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, new GUIContent(image), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        /// <summary>
        /// Returns true only when a click queued through GuiHost acts on this control in the input
        /// pass. In Unity it is true when a real mouse press is released over the button.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => GuiHost.Record("button", content?.text, null, position).acts;

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, new GUIContent(text), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
            => GuiHost.Record("toggle", content?.text, value ? "true" : "false", position).acts ? !value : value;

        public static string TextField(Rect position, string text) => TextField(position, text, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        /// <summary>
        /// The whole text is replaced by what the host typed, and the maximum length is applied
        /// afterwards. Unity edits the text at the cursor from keyboard events.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            var hit = GuiHost.Record("field", "", text ?? "", position);
            if (!hit.acts) return text;
            string typed = hit.typed ?? "";
            return maxLength >= 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
            => HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
        /// <summary>
        /// Both style arguments are ignored here. Unity draws the track with the slider style and
        /// the thumb with the thumb style.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
            => GuiHost.Slider(position, value, leftValue, rightValue);

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);
        /// <summary>
        /// Nothing is drawn. Scale mode, alpha blending and aspect are ignored, and only the
        /// texture's name and rect are recorded.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (image == null) throw new ArgumentNullException(nameof(image), "Texture is null");
            GuiHost.Record("texture", image.name, null, position);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);
        /// <summary>
        /// The texture coordinates and alpha blending are ignored. The call records only the
        /// texture's name and the rect.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image == null) throw new ArgumentNullException(nameof(image), "Texture is null");
            GuiHost.Record("texture", image.name, null, position);
        }

        /// <summary>
        /// Only shifts the position of later controls by the group's origin. Unity also clips those
        /// controls to the group's rect.
        /// </summary>
        public static void BeginGroup(Rect position) => GuiHost.PushOffset(position);
        public static void EndGroup() => GuiHost.PopOffset();

        internal static void ResetState()
        {
            color = backgroundColor = contentColor = Color.white; enabled = true; changed = false; depth = 0; matrix = Matrix4x4.identity; currentSkin = null;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Type.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Type.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Type.MinWidth, minWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Type.MinHeight, minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Type.ExpandWidth, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Type.ExpandHeight, expand ? 1 : 0);

        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => Label(new GUIContent(image), GUI.skin.label, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, GUI.skin.label, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Label(GuiHost.Layout.Next(content, style, options), content, style);

        public static void Box(string text, params GUILayoutOption[] options) => Box(text, GUI.skin.box, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options)
        { var c = new GUIContent(text); GUI.Box(GuiHost.Layout.Next(c, style, options), c, style); }

        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
        public static bool Button(Texture image, params GUILayoutOption[] options) => Button(new GUIContent(image), GUI.skin.button, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Button(GuiHost.Layout.Next(content, style, options), content, style);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, new GUIContent(text), GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, new GUIContent(text), style, options);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Toggle(GuiHost.Layout.Next(content, style, options), value, content, style);

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
            => GUI.TextField(GuiHost.Layout.Next(new GUIContent(text), style, options), text, style);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
            => GUI.TextField(GuiHost.Layout.Next(new GUIContent(text), GUI.skin.textField, options), text, maxLength, GUI.skin.textField);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => HorizontalSlider(value, leftValue, rightValue, GUI.skin.horizontalSlider, GUI.skin.horizontalSliderThumb, options);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
            => GUI.HorizontalSlider(GuiHost.Layout.Next(GUIContent.none, slider, options), value, leftValue, rightValue, slider, thumb);

        public static void Space(float pixels) => GuiHost.Layout.Space(pixels);

        public static void BeginArea(Rect screenRect) => GuiHost.Layout.BeginArea(screenRect);
        public static void EndArea() => GuiHost.Layout.EndArea();
        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiHost.Layout.Begin(true, options);
        /// <summary>
        /// The style is ignored, so its padding and background add nothing here. Unity applies both
        /// to the group.
        /// </summary>
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GuiHost.Layout.Begin(true, options);
        public static void EndHorizontal() => GuiHost.Layout.End(false);
        public static void BeginVertical(params GUILayoutOption[] options) => GuiHost.Layout.Begin(false, options);
        /// <summary>
        /// The style is ignored here, unlike Unity, which pads and draws the group with it.
        /// </summary>
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GuiHost.Layout.Begin(false, options);
        public static void EndVertical() => GuiHost.Layout.End(false);
        /// <summary>
        /// Returns the scroll position unchanged and draws no scrollbars. Unity returns a position
        /// that has been updated by scrolling and dragging input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { GuiHost.Layout.Begin(false, options, scrollPosition); return scrollPosition; }
        public static void EndScrollView() => GuiHost.Layout.End(true);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => GuiHost.Layout.Next(null, GUIStyle.none, new[] { GUILayout.Width(width), GUILayout.Height(height) });
        public static Rect GetRect(float width, float height, GUIStyle style) => GuiHost.Layout.Next(null, style, new[] { GUILayout.Width(width), GUILayout.Height(height) });
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            var all = new List<GUILayoutOption> { GUILayout.Width(width), GUILayout.Height(height) }; all.AddRange(options);
            return GuiHost.Layout.Next(null, GUIStyle.none, all.ToArray());
        }
        public static Rect GetLastRect() => GuiHost.Layout.Last;
    }

    /// <summary>One control recorded in an IMGUI pass. Index is 1-based per kind within the pass.</summary>
    public sealed class GuiControl
    {
        public string Kind { get; internal set; }
        public int Index { get; internal set; }
        public string Text { get; internal set; }
        public string Value { get; internal set; }
        public Rect Rect { get; internal set; }
        public bool Enabled { get; internal set; }
        public float Min { get; internal set; }
        public float Max { get; internal set; }
        /// <summary>GUI.color when the control was drawn (the tint of textures and controls).</summary>
        public Color Color { get; internal set; }
        static string F(float v) => Math.Round(v, 1).ToString("0.#", CultureInfo.InvariantCulture);
        public override string ToString()
        {
            var b = new StringBuilder().Append(Kind).Append('#').Append(Index).Append(" \"").Append(Text).Append('"');
            if (Value != null) b.Append(" value=").Append(Value);
            if (Kind == "slider") b.Append(" (").Append(Min.ToString(CultureInfo.InvariantCulture)).Append("..").Append(Max.ToString(CultureInfo.InvariantCulture)).Append(')');
            b.Append(" rect=(").Append(F(Rect.x)).Append(',').Append(F(Rect.y)).Append(',').Append(F(Rect.width)).Append(',').Append(F(Rect.height)).Append(')');
            if (!Enabled) b.Append(" disabled");
            return b.ToString();
        }
    }

    /// <summary>
    /// The host's side of IMGUI. Controls is the last frame's screen (the Repaint pass). Click/Type/Slide
    /// queue one action for the next frame; it acts in an input pass run between Layout and Repaint
    /// (MouseUp for buttons and toggles, KeyDown for text fields, MouseDown for sliders, or MouseDrag while
    /// a slider keeps hotControl; the mouse is then released unless the host holds Mouse0).
    /// Numbers n are 1-based per kind, as in Dump() and Controls[i].Index.
    /// Recorded rects are in screen pixels: group/area offsets and GUI.matrix (scale and translation) applied.
    /// </summary>
    public static class GuiHost
    {
        sealed class Pending { public string kind, text, typed; public int index; public float value; public Vector2 at; }

        static IReadOnlyList<GuiControl> last = Array.Empty<GuiControl>();
        static List<GuiControl> pass = new List<GuiControl>();
        static readonly Dictionary<string, int> counters = new Dictionary<string, int>();
        static readonly List<Vector2> offsets = new List<Vector2>();
        static Pending pending;
        static bool inputPass;
        internal static GuiLayoutEngine Layout = new GuiLayoutEngine();
        internal static GUISkin DefaultSkin { get { if (defaultSkin == null) defaultSkin = new GUISkin { name = "GameSkin", hideFlags = HideFlags.HideAndDontSave }; return defaultSkin; } }
        static GUISkin defaultSkin;

        /// <summary>Where the mouse is on the screen, in pixels from the top-left, outside input passes.</summary>
        public static Vector2 MousePosition { get; set; } = new Vector2(-1f, -1f);

        public static IReadOnlyList<GuiControl> Controls => last;

        public static string Dump()
        {
            var b = new StringBuilder();
            foreach (GuiControl c in last) b.Append(c).Append('\n');
            return b.ToString();
        }

        /// <summary>Queues a click on the first button or toggle whose text (trimmed) equals text, else starts with it.</summary>
        public static bool Click(string text)
        {
            string want = (text ?? "").Trim();
            GuiControl found = Find(c => Clean(c.Text) == want) ?? Find(c => want.Length > 0 && Clean(c.Text).StartsWith(want, StringComparison.Ordinal));
            if (found == null) return false;
            pending = new Pending { kind = found.Kind, index = found.Index, text = found.Text, at = found.Rect.center };
            return true;
        }
        /// <summary>Queues a click on button or toggle number n (kind "button" or "toggle"; 1-based), for same-text controls.</summary>
        public static bool Click(string kind, int n)
        {
            if (kind != "button" && kind != "toggle") return false;
            GuiControl found = Nth(kind, n); if (found == null) return false;
            pending = new Pending { kind = kind, index = n, text = found.Text, at = found.Rect.center };
            return true;
        }
        /// <summary>Queues typing text into text field number n (1-based).</summary>
        public static bool Type(int n, string text)
        {
            GuiControl found = Nth("field", n); if (found == null) return false;
            pending = new Pending { kind = "field", index = n, typed = text ?? "", at = found.Rect.center };
            return true;
        }
        /// <summary>Queues moving slider number n (1-based) to value (clamped to its range when it acts).</summary>
        public static bool Slide(int n, float value)
        {
            GuiControl found = Nth("slider", n); if (found == null) return false;
            pending = new Pending { kind = "slider", index = n, value = value, at = found.Rect.center };
            return true;
        }

        static string Clean(string s) => (s ?? "").Trim();
        static GuiControl Nth(string kind, int n) { foreach (GuiControl c in last) if (c.Kind == kind && c.Index == n) return c; return null; }
        static GuiControl Find(Func<GuiControl, bool> match)
        {
            GuiControl any = null;
            foreach (GuiControl c in last)
                if ((c.Kind == "button" || c.Kind == "toggle") && match(c)) { if (c.Enabled) return c; any ??= c; }
            return any;
        }

        /// <summary>Runs one frame of OnGUI: Layout, the queued input event if any, then Repaint.</summary>
        internal static void RunPasses(Action<EventType> onGui)
        {
            Pending act = pending; pending = null;
            Pass(EventType.Layout, null, onGui);
            if (act != null)
            {
                Pass(act.kind == "field" ? EventType.KeyDown : act.kind != "slider" ? EventType.MouseUp : GUIUtility.hotControl != 0 ? EventType.MouseDrag : EventType.MouseDown, act, onGui);
                if (!Input.GetMouseButton(0)) GUIUtility.hotControl = 0; // the mouse goes up again after the click or drag
            }
            Pass(EventType.Repaint, null, onGui);
            last = pass.ToArray();
            Event.current = new Event { type = EventType.Layout, screenMousePosition = MousePosition };
        }

        static void Pass(EventType type, Pending act, Action<EventType> onGui)
        {
            pass = new List<GuiControl>(); counters.Clear(); offsets.Clear();
            GUI.ResetState(); Layout.BeginPass(type == EventType.Layout);
            inputPass = act != null; pending = act;
            var e = new Event { type = type, button = 0, screenMousePosition = act != null ? act.at : MousePosition };
            if (type == EventType.KeyDown) e.keyCode = KeyCode.Return;
            Event.current = e;
            try { onGui(type); }
            finally { pending = null; inputPass = false; }
        }

        internal static void Reset()
        {
            last = Array.Empty<GuiControl>(); pass = new List<GuiControl>(); counters.Clear(); offsets.Clear();
            pending = null; inputPass = false; Layout = new GuiLayoutEngine(); GUI.ResetState();
            GUIUtility.hotControl = 0; GUIUtility.keyboardControl = 0; MousePosition = new Vector2(-1f, -1f);
            Event.current = new Event { type = EventType.Layout, screenMousePosition = MousePosition };
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }

        // ---- coordinates ----
        static Vector2 Offset() { Vector2 o = Vector2.zero; foreach (Vector2 v in offsets) o += v; return o; }
        internal static void PushOffset(Rect r) => offsets.Add(new Vector2(r.x, r.y));
        internal static void PopOffset() { if (offsets.Count > 0) offsets.RemoveAt(offsets.Count - 1); }
        internal static Vector2 ToScreen(Vector2 local)
        {
            Vector2 p = local + Offset(); Matrix4x4 m = GUI.matrix;
            return new Vector2(m.m00 * p.x + m.m01 * p.y + m.m03, m.m10 * p.x + m.m11 * p.y + m.m13);
        }
        internal static Vector2 ToLocal(Vector2 screen)
        {
            Matrix4x4 m = GUI.matrix;
            float sx = m.m00 == 0 ? 1 : m.m00, sy = m.m11 == 0 ? 1 : m.m11;
            return new Vector2((screen.x - m.m03) / sx, (screen.y - m.m13) / sy) - Offset();
        }

        // ---- recording and acting ----
        internal struct Hit { public bool acts; public string typed; public float value; }

        internal static Hit Record(string kind, string text, string value, Rect local)
        {
            counters.TryGetValue(kind, out int n); counters[kind] = ++n;
            Vector2 a = ToScreen(new Vector2(local.x, local.y)), b = ToScreen(new Vector2(local.xMax, local.yMax));
            var control = new GuiControl { Kind = kind, Index = n, Text = text ?? "", Value = value, Rect = new Rect(a.x, a.y, b.x - a.x, b.y - a.y), Enabled = GUI.enabled, Color = GUI.color };
            pass.Add(control);
            var hit = new Hit();
            Pending act = pending;
            if (inputPass && act != null && act.kind == kind && act.index == n && GUI.enabled && Event.current.type != EventType.Used && (act.text == null || act.text == control.Text))
            {
                pending = null; hit.acts = true; hit.typed = act.typed; hit.value = act.value;
                GUI.changed = true; Event.current.Use();
            }
            return hit;
        }

        internal static float Slider(Rect local, float value, float left, float right)
        {
            float lo = Math.Min(left, right), hi = Math.Max(left, right);
            Hit hit = Record("slider", "", value.ToString("0.###", CultureInfo.InvariantCulture), local);
            GuiControl c = pass[pass.Count - 1]; c.Min = left; c.Max = right;
            if (!hit.acts) return value;
            GUIUtility.hotControl = 1000 + c.Index; // the slider grabs the mouse on MouseDown, as in Unity, under an id that counts sliders only
            return Math.Max(lo, Math.Min(hi, hit.value));
        }
    }

    /// <summary>Plain GUILayout: areas and groups stack their children top-to-bottom or left-to-right.</summary>
    internal sealed class GuiLayoutEngine
    {
        sealed class Group
        {
            public bool horizontal, area, scroll;
            public Rect rect; public float cursor, extent, fixedHeight = -1;
            public int id, flex; public float fixedWidth;
        }
        readonly List<Group> stack = new List<Group>();
        // Per horizontal group (by order of Begin in the pass): flexible child count and fixed width, measured in Layout.
        readonly Dictionary<int, (int flex, float fixedWidth)> measured = new Dictionary<int, (int, float)>();
        int nextId; bool layoutPass;
        internal Rect Last;

        internal void BeginPass(bool layout)
        {
            stack.Clear(); nextId = 0; layoutPass = layout; Last = default;
            if (layout) measured.Clear();
        }

        Group Root()
        {
            if (stack.Count == 0) stack.Add(new Group { area = true, rect = new Rect(0, 0, Screen.width, Screen.height), id = -1 });
            return stack[stack.Count - 1];
        }

        static float Opt(GUILayoutOption[] options, GUILayoutOption.Type type, float fallback)
        {
            if (options != null) foreach (GUILayoutOption o in options) if (o != null && o.type == type) fallback = o.value;
            return fallback;
        }

        // Width of a child in its parent; flexible children in a row share what fixed ones leave.
        float ChildWidth(Group parent, float content, GUILayoutOption[] options, GUIStyle style, bool stretch)
        {
            float w = Opt(options, GUILayoutOption.Type.Width, -1);
            if (w < 0 && style != null && style.fixedWidth > 0) w = style.fixedWidth;
            if (w < 0 && Opt(options, GUILayoutOption.Type.ExpandWidth, stretch ? 1 : 0) == 0) w = content;
            float min = Opt(options, GUILayoutOption.Type.MinWidth, 0);
            if (w >= 0) { w = Math.Max(w, min); if (parent.horizontal) parent.fixedWidth += w; return w; }
            if (!parent.horizontal) return Math.Max(min, parent.rect.width);
            parent.flex++;
            if (!layoutPass && measured.TryGetValue(parent.id, out var m) && m.flex > 0)
                return Math.Max(min, Math.Max(0, parent.rect.width - m.fixedWidth) / m.flex);
            return Math.Max(min, content);
        }

        Rect Place(Group g, float w, float h)
        {
            Rect r = g.horizontal ? new Rect(g.rect.x + g.cursor, g.rect.y, w, h) : new Rect(g.rect.x, g.rect.y + g.cursor, w, h);
            g.cursor += g.horizontal ? w : h;
            g.extent = Math.Max(g.extent, g.horizontal ? h : w);
            return Last = r;
        }

        internal Rect Next(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            Group g = Root(); style ??= GUIStyle.none;
            Vector2 size = content != null ? style.CalcSize(content) : Vector2.zero;
            float w = ChildWidth(g, size.x, options, style, style.stretchWidth && content != null);
            float h = Opt(options, GUILayoutOption.Type.Height, -1);
            if (h < 0) h = Math.Max(content != null ? style.CalcHeight(content, w) : 0, Opt(options, GUILayoutOption.Type.MinHeight, 0));
            return Place(g, w, h);
        }

        internal void Space(float pixels)
        {
            Group g = Root(); g.cursor += pixels;
            if (pixels == 0f && g.horizontal) ChildWidth(g, 0, null, null, true); // a flexible space takes a share
        }

        internal void BeginArea(Rect r)
        {
            Root(); GUI.BeginGroup(r);
            stack.Add(new Group { area = true, rect = new Rect(0, 0, r.width, r.height), id = nextId++ });
        }
        internal void EndArea()
        {
            if (stack.Count > 0 && stack[stack.Count - 1].area) { stack.RemoveAt(stack.Count - 1); GUI.EndGroup(); }
        }

        internal void Begin(bool horizontal, GUILayoutOption[] options, Vector2? scroll = null)
        {
            Group parent = Root();
            float w = ChildWidth(parent, 0, options, null, true);
            Rect at = parent.horizontal ? new Rect(parent.rect.x + parent.cursor, parent.rect.y, w, 0) : new Rect(parent.rect.x, parent.rect.y + parent.cursor, w, 0);
            var g = new Group { horizontal = horizontal, scroll = scroll.HasValue, rect = at, id = nextId++ };
            if (scroll.HasValue) { g.rect = new Rect(0, -scroll.Value.y, w, 0); GUI.BeginGroup(new Rect(at.x, at.y, w, 0)); }
            g.fixedHeight = Opt(options, GUILayoutOption.Type.Height, -1);
            stack.Add(g);
        }
        internal void End(bool scroll)
        {
            if (stack.Count == 0) return;
            Group g = stack[stack.Count - 1];
            if (g.area) return; // unbalanced: leave areas to EndArea
            stack.RemoveAt(stack.Count - 1);
            if (g.horizontal && layoutPass) measured[g.id] = (g.flex, g.fixedWidth);
            float h = g.fixedHeight >= 0 ? g.fixedHeight : g.horizontal ? g.extent : g.cursor;
            if (g.scroll) GUI.EndGroup();
            Group parent = Root();
            if (g.scroll && !parent.horizontal) h = Math.Min(h, Math.Max(0, parent.rect.height - parent.cursor)); // the view shows what fits
            Place(parent, g.rect.width, h);
        }
    }
}
