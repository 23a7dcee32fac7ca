// Stand-in for Unity's immediate-mode GUI: nothing is rendered. Buttons, labels and boxes record their texts
// for the host; a button reports the click and a text field the typing that StandInEngine holds for this frame.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }

    public static class GUI
    {
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static Color contentColor = Color.white;
        public static Matrix4x4 matrix;
        public static GUISkin skin = new GUISkin();

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            StandInEngine.Drawn.Add(text);
            if (StandInEngine.Click != text) return false;
            StandInEngine.Click = null;
            return true;
        }

        public static void Box(Rect position, string text) { StandInEngine.Drawn.Add(text); }
        public static void Box(Rect position, string text, GUIStyle style) { StandInEngine.Drawn.Add(text); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static void Label(Rect position, string text) { StandInEngine.Drawn.Add(text); }
        public static void Label(Rect position, string text, GUIStyle style) { StandInEngine.Drawn.Add(text); }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        public static void SetNextControlName(string name) { StandInEngine.NextControlName = name; }
        public static string GetNameOfFocusedControl() { return StandInEngine.Focused; }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string name = StandInEngine.NextControlName;
            StandInEngine.NextControlName = "";
            if (StandInEngine.Typed == null) return text;
            StandInEngine.Focused = name;
            text = StandInEngine.Typed.Length > maxLength ? StandInEngine.Typed.Substring(0, maxLength) : StandInEngine.Typed;
            StandInEngine.Typed = null;
            return text;
        }

        /// <summary>
        /// Returns the given position unchanged, so nothing ever scrolls; Unity returns the
        /// position after the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            return scrollPosition;
        }

        public static void EndScrollView() { }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle();
        public GUIStyle verticalScrollbarThumb = new GUIStyle();
        public GUIStyle verticalScrollbarUpButton = new GUIStyle();
        public GUIStyle verticalScrollbarDownButton = new GUIStyle();
        public GUISettings settings = new GUISettings();
    }

    public class GUISettings
    {
        public Color cursorColor = Color.white;
        public Color selectionColor = Color.clear;
    }

    public class GUIContent
    {
        public static GUIContent none = new GUIContent();
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    // Nothing is rendered, so a style only holds what the mod sets.
    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border, padding, margin;
        public FontStyle fontStyle;
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap;
        public TextClipping clipping;
        public Vector2 contentOffset;
        public float fixedWidth, fixedHeight;

        public GUIStyle()
        {
        }

        /// <summary>
        /// Copies nothing from other, unlike Unity, which copies all of its settings; a style made
        /// this way starts blank.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
        }
    }
}
