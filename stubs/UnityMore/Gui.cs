// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI, GUILayout, GUIStyle, GUISkin, GUIUtility): styles hold their
// settings; nothing is drawn, but a host can read the boxes of the last repaint (StandIn.Drawn), and a button reads as
// clicked only when a host clicks it. Plain; not Unity's code.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleCenter = 4 }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment;
            fontSize = other.fontSize;
            richText = other.richText;
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool richText { get; set; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    public static class GUI
    {
        static GUISkin s_skin;
        public static GUISkin skin
        {
            get => s_skin != null ? s_skin : s_skin = ScriptableObject.CreateInstance<GUISkin>();
            set => s_skin = value;
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            if (Event.current?.type == EventType.Repaint) StandIn.Drawn.Box(text);
        }
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUILayout
    {
        /// <summary>The label of the button a host clicked; the next button drawn with it returns true once.</summary>
        internal static string s_click;

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static string TextField(string text, params GUILayoutOption[] options) => text;
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            if (s_click == null || s_click != text) return false;
            s_click = null;
            return true;
        }
    }
}

namespace StandIn
{
    /// <summary>The texts of the boxes GUI.Box drew in this frame's repaint.</summary>
    public static class Drawn
    {
        static readonly System.Collections.Generic.List<string> s_boxes = new System.Collections.Generic.List<string>();
        static int s_frame = -1;

        public static System.Collections.Generic.IReadOnlyList<string> Boxes => s_frame == UnityEngine.Time.frameCount ? s_boxes : System.Array.Empty<string>();

        internal static void Box(string text)
        {
            if (s_frame != UnityEngine.Time.frameCount) { s_boxes.Clear(); s_frame = UnityEngine.Time.frameCount; }
            s_boxes.Add(text);
        }
    }
}
