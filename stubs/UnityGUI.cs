// Stand-in for Unity's IMGUI (GUI, GUILayout, GUIStyle, GUISkin, GUIContent, Texture2D, Screen, Cursor); it records what is drawn instead of rendering it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Bold = 1 }
    public enum TextAnchor { UpperCenter = 1, MiddleCenter = 4 }
    public enum CursorLockMode { None, Locked }

    // Stand-in only: each frame's drawn windows, labels and numbered controls; the host clicks and types through it.
    public static class GUIRecorder
    {
        class Act { public bool click; public string text; }
        static List<string> lines = new List<string>(), lastLines = new List<string>();
        static List<string> texts = new List<string>(), lastTexts = new List<string>();
        static Dictionary<int, Act> pending = new Dictionary<int, Act>(), current = new Dictionary<int, Act>();
        static readonly Regex Tags = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public static string Screen() => string.Join("\n", lastLines);
        public static void Click(int n) => pending[n] = new Act { click = true };
        public static bool Click(string text)
        {
            int i = lastTexts.FindIndex(t => t.Contains(text));
            if (i < 0) i = lastTexts.FindIndex(t => t.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            if (i < 0) return false;
            Click(i + 1);
            return true;
        }
        public static void Type(int n, string text) => pending[n] = new Act { text = text ?? "" };

        // Returns whether the host gave input: then, as in Unity, an input pass runs before the repaint pass.
        internal static bool BeginFrame()
        {
            current = pending; pending = new Dictionary<int, Act>();
            lines = new List<string>(); texts = new List<string>();
            return current.Count > 0;
        }
        internal static void Repaint() { current.Clear(); lines = new List<string>(); texts = new List<string>(); }
        internal static void EndFrame() { lastLines = lines; lastTexts = texts; }
        internal static string Plain(string s) => Tags.Replace(s ?? "", "").Replace("\r", "").Replace("\n", " / ").Trim();
        internal static void Line(string s) { if (Frames.InFrame && !string.IsNullOrEmpty(s)) lines.Add(s); }
        internal static void Label(string text) => Line(Plain(text));

        // Records an interactive control; returns the host's action for it this frame, if any.
        static Act Control(string text)
        {
            if (!Frames.InFrame) return null;
            texts.Add(Plain(text));
            if (!GUI.enabled || !current.TryGetValue(texts.Count, out var a)) return null;
            current.Remove(texts.Count);
            return a;
        }
        static void Add(string line) => lines.Add($"#{texts.Count} {line}" + (GUI.enabled ? "" : " (disabled)"));
        internal static bool Button(string text)
        {
            bool r = Control(text)?.click == true;
            if (Frames.InFrame) Add($"[{Plain(text)}]");
            return r;
        }
        internal static bool Toggle(bool value, string text)
        {
            if (Control(text)?.click == true) value = !value;
            if (Frames.InFrame) Add($"[{(value ? "x" : " ")}] {Plain(text)}");
            return value;
        }
        internal static string TextField(string value)
        {
            var a = Control("");
            if (a?.text != null) value = a.text;
            if (Frames.InFrame) Add($"text: \"{value}\"");
            return value;
        }
    }

    public class Texture : Object { }
    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) { pixels = new Color[width * height]; }
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void Apply() { }
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4); white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); } return white; } }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState { public Color textColor = Color.white; }
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyle
    {
        public string name = "";
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public float fixedHeight;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; fixedHeight = other.fixedHeight;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        /// <summary>
        /// An unknown name gives a new default style with that name here, unlike Unity, which
        /// reports an error when the skin lacks the style.
        /// </summary>
        public static implicit operator GUIStyle(string styleName) => GUI.skin.Find(styleName);

        /// <summary>
        /// Sizes come from a fixed per-character estimate rather than from font metrics as in
        /// Unity. At fontSize 0, a line is 13 * 1.25 = 16.25 high and a character is 13 * 0.55 =
        /// 7.15 wide.
        /// </summary>
        float LineHeight => (fontSize > 0 ? fontSize : 13) * 1.25f;
        float CharWidth => (fontSize > 0 ? fontSize : 13) * 0.55f;
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            float perLine = Math.Max(1f, (width - padding.horizontal) / CharWidth);
            int count = 0;
            foreach (var l in (richText ? GUIRecorder.Plain(content?.text).Replace(" / ", "\n") : content?.text ?? "").Split('\n'))
                count += wordWrap ? Math.Max(1, (int)Math.Ceiling(l.Length / perLine)) : 1;
            return count * LineHeight + padding.vertical;
        }
    }

    public class GUISkin : Object
    {
        /// <summary>
        /// This skin holds only label and box styles, unlike Unity's default skin, which also has
        /// button, toggle, textField, window and other styles.
        /// </summary>
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true }, box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle Find(string styleName) =>
            new[] { label, box }
                .FirstOrDefault(s => string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) ?? new GUIStyle { name = styleName };
    }

    public class GUILayoutOption { internal GUILayoutOption() { } }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white, backgroundColor = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static bool enabled = true;

        public static Rect Window(int id, Rect rect, WindowFunction func, string title) { GUIRecorder.Line("== " + GUIRecorder.Plain(title) + " =="); func(id); return rect; }
        public static void DragWindow(Rect r) { }
        public static void Label(Rect r, string text, GUIStyle style) => GUIRecorder.Label(text);
        public static void Label(Rect r, GUIContent content, GUIStyle style) => GUIRecorder.Label(content?.text);
        public static void DrawTexture(Rect r, Texture tex) { }
    }

    public static class GUILayout
    {
        /// <summary>
        /// The size is ignored and no layout is computed, unlike Unity, where these options fix the
        /// control's width or height.
        /// </summary>
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] o) => GUIRecorder.Label(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) => GUIRecorder.Label(text);
        public static bool Button(string text, params GUILayoutOption[] o) => GUIRecorder.Button(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] o) => GUIRecorder.Toggle(value, text);
        public static string TextField(string text, params GUILayoutOption[] o) => GUIRecorder.TextField(text);
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] o) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] o) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 pos, GUIStyle style, params GUILayoutOption[] o) => pos;
        public static void EndScrollView() { }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed, writable values here, unlike Unity, where width and height are
        /// read-only and report the current window size.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }
}
