// Plain stand-in for the Unity engine's immediate-mode GUI, written from the plug-in's callers: nothing is drawn, windows run their
// function, controls return what was passed in unless StandInPlayerLoop.PressControl clicked a button with that text.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    /// <summary>The event an OnGUI pass handles; the stand-in player loop sets it from the host's input.</summary>
    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public int button { get; set; }
        /// <summary>GUI coordinates: origin top-left.</summary>
        public Vector2 mousePosition { get; set; }
        public bool control { get; set; }
        public bool command { get; set; }
        public bool shift { get; set; }
        public void Use() => type = EventType.Used;

        internal void CopyInput(Event input)
        {
            keyCode = input.keyCode;
            button = input.button;
            mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            command = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }
    }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; } = "";
        public static GUIContent none => new GUIContent();
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    /// <summary>Holds the look values set on it; a copy copies its states and offsets.</summary>
    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other is null) return;
            name = other.name; fontSize = other.fontSize; wordWrap = other.wordWrap; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding);
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);

        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();

        public static GUIStyle none => new GUIStyle { name = "none" };
        /// <summary>The current skin's style of that name.</summary>
        public static implicit operator GUIStyle(string str) => GUI.skin.FindStyle(str) ?? new GUIStyle { name = str };
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle { name = "verticalscrollbarthumb" };
        public GUIStyle verticalScrollbarUpButton { get; set; } = new GUIStyle { name = "verticalscrollbarupbutton" };
        public GUIStyle verticalScrollbarDownButton { get; set; } = new GUIStyle { name = "verticalscrollbardownbutton" };

        IEnumerable<GUIStyle> Styles => new[] { box, button, label, textField, window, horizontalSlider, horizontalSliderThumb, verticalScrollbar, verticalScrollbarThumb, verticalScrollbarUpButton, verticalScrollbarDownButton };
        public GUIStyle FindStyle(string styleName)
        {
            // Looks only through the eleven styles above; Unity's FindStyle also searches the
            // skin's custom styles.
            foreach (GUIStyle s in Styles) if (string.Equals(s.name, styleName, System.StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
        internal override Object CloneObject()
        {
            var copy = (GUISkin)base.CloneObject();
            copy.box = new GUIStyle(box); copy.button = new GUIStyle(button); copy.label = new GUIStyle(label); copy.textField = new GUIStyle(textField);
            copy.window = new GUIStyle(window); copy.horizontalSlider = new GUIStyle(horizontalSlider); copy.horizontalSliderThumb = new GUIStyle(horizontalSliderThumb);
            copy.verticalScrollbar = new GUIStyle(verticalScrollbar); copy.verticalScrollbarThumb = new GUIStyle(verticalScrollbarThumb);
            copy.verticalScrollbarUpButton = new GUIStyle(verticalScrollbarUpButton); copy.verticalScrollbarDownButton = new GUIStyle(verticalScrollbarDownButton);
            return copy;
        }
    }

    public class GUI
    {
        static GUISkin s_Skin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => s_Skin ??= new GUISkin { m_Name = "GameSkin" }; set => s_Skin = value; }

        public delegate void WindowFunction(int id);

        /// <summary>Calls the window function at once and keeps the window where it is.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { func(id); return clientRect; }
        /// <summary>
        /// The rect comes back unchanged and DragWindow below does nothing, so a window never
        /// moves; in Unity the returned rect follows the user's drag.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) { func(id); return clientRect; }
        public static void DragWindow(Rect position) { }

        public static void Box(Rect position, GUIContent content) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static void Label(Rect position, string text) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        /// <summary>No control has keyboard focus in the stand-in.</summary>
        public static void SetNextControlName(string name) { }
        public static string GetNameOfFocusedControl() => "";
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public class GUILayout
    {
        /// <summary>
        /// The size or flag passed in is dropped and the option holds nothing, unlike Unity, where
        /// the option carries its value into layout.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();

        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// Returns the position it was given; Unity returns it moved by scrolling input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) { }
        /// <summary>False, unless StandInPlayerLoop.PressControl asked for a click on a button with this text.</summary>
        public static bool Button(string text, params GUILayoutOption[] options) => StandInPlayerLoop.TakePress(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => StandInPlayerLoop.TakePress(text);
        /// <summary>
        /// Only clamps the value into the range, with either end allowed to be the low one, so it
        /// never changes through input; in Unity it follows the dragged thumb.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => Mathf.Clamp(value, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) => HorizontalSlider(value, leftValue, rightValue);
        /// <summary>
        /// Returns the text unchanged; Unity returns it with the user's typing applied.
        /// </summary>
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => text;
    }

    public class GUILayoutUtility
    {
        /// <summary>
        /// Always a rect at the origin, exactly the size asked for; Unity returns the rect that
        /// layout reserved for it.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }

    public class GUIUtility
    {
        /// <summary>Turns GUI.matrix by the angle (degrees) about the pivot.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var pivot = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            var one = new Vector3(1f, 1f, 1f);
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.identity, one) * Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(angle, Vector3.forward), one)
                * Matrix4x4.TRS(-pivot, Quaternion.identity, one) * GUI.matrix;
        }
    }
}
