// Stand-in for Unity's IMGUI (see README). Nothing is rendered: each frame's OnGUI records the
// labels, buttons, toggles and text fields it draws, in draw order, and GuiHost lets the game
// stand-in click, type and right-click on what was drawn in the frame before.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum GuiControlKind { Label, Button, Toggle, TextField }

    public sealed class GuiControl
    {
        public GuiControlKind Kind;
        public string Text;
        public bool On;
        public Rect? Rect;

        public override string ToString() => Kind switch
        {
            GuiControlKind.Button => "[" + Text + "]",
            GuiControlKind.Toggle => (On ? "[x] " : "[ ] ") + Text,
            _ => Text
        };
    }

    /// <summary>What the game stand-in sees of and does to the panel.</summary>
    public static class GuiHost
    {
        internal static List<GuiControl> Current = new List<GuiControl>();
        internal static (string Text, int Number)? PendingClick, ActiveClick;
        internal static (int Number, string Text)? PendingType, ActiveType;
        internal static string PendingRightClick;
        internal static int ClicksSeen, FieldsSeen;
        internal static float NextRowY;

        /// <summary>The controls drawn in the last frame, in draw order.</summary>
        public static IReadOnlyList<GuiControl> Drawn { get; internal set; } = new List<GuiControl>();

        /// <summary>The Nth (from 1) button or toggle with this text is clicked in the next frame.</summary>
        public static void Click(string text, int number) => PendingClick = (text, number);

        /// <summary>The Nth (from 1) text field holds this text in the next frame.</summary>
        public static void Type(int number, string text) => PendingType = (number, text);

        /// <summary>A right mouse press on the middle of the label with this text, in the next frame.</summary>
        public static void RightClick(string text) => PendingRightClick = text;

        /// <summary>
        /// Unity returns true from a button when the mouse is released over it. Here the only click
        /// is the queued one. It lands on the Nth control drawn this frame whose text matches,
        /// counting only those, and then clears so it fires once. For example, Click("Save", 2)
        /// passes over the first Save button and reports the second.
        /// </summary>
        internal static bool Clicked(string text)
        {
            if (text == ActiveClick?.Text && ++ClicksSeen == ActiveClick?.Number)
            {
                ActiveClick = null;
                return true;
            }
            return false;
        }

        internal static void Record(GuiControlKind kind, string text, bool on = false, Rect? rect = null)
            => Current.Add(new GuiControl { Kind = kind, Text = text ?? "", On = on, Rect = rect });
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        internal static void Reset()
        {
            GuiHost.Drawn = new List<GuiControl>();
            GuiHost.PendingClick = null;
            GuiHost.PendingType = null;
            GuiHost.PendingRightClick = null;
        }

        internal static void BeginFrame()
        {
            GuiHost.Current = new List<GuiControl>();
            GuiHost.ActiveClick = GuiHost.PendingClick;
            GuiHost.ActiveType = GuiHost.PendingType;
            GuiHost.PendingClick = null;
            GuiHost.PendingType = null;
            GuiHost.ClicksSeen = 0;
            GuiHost.FieldsSeen = 0;
            GuiHost.NextRowY = 0f;
            GuiControl target = GuiHost.PendingRightClick == null ? null
                : GuiHost.Drawn.FirstOrDefault(c => c.Kind == GuiControlKind.Label && c.Text == GuiHost.PendingRightClick && c.Rect != null);
            GuiHost.PendingRightClick = null;
            // Unity calls OnGUI several times a frame, with a Layout event first and one call per
            // input event. Here OnGUI runs once per frame. It sees either a Repaint or the queued
            // right mouse press on the centre of the label drawn in the frame before.
            Event.current = target == null
                ? new Event { type = EventType.Repaint }
                : new Event
                {
                    type = EventType.MouseDown,
                    button = 1,
                    mousePosition = new Vector2(target.Rect.Value.x + target.Rect.Value.width / 2f, target.Rect.Value.y + target.Rect.Value.height / 2f)
                };
        }

        internal static void EndFrame()
        {
            GuiHost.Drawn = GuiHost.Current;
            Event.current = null;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        // The window function draws in place.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            func(id);
            return clientRect;
        }

        /// <summary>
        /// This does nothing here, and Window hands back the rect it was given, so a window never
        /// moves. In Unity, dragging a window's title moves it.
        /// </summary>
        public static void DragWindow(Rect position)
        {
        }

        public static void FocusControl(string name)
        {
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            GuiHost.Record(GuiControlKind.Button, text, rect: position);
            return GuiHost.Clicked(text);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
            => GuiHost.Record(GuiControlKind.Label, content?.text, rect: position);
    }

    public static class GUILayout
    {
        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        /// <summary>
        /// This hands back the position it was given, so the view never scrolls. Unity returns the
        /// position after wheel or scrollbar input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
            => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
            => GuiHost.Record(GuiControlKind.Label, text);

        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GuiHost.Record(GuiControlKind.Label, content?.text);

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GuiHost.Record(GuiControlKind.Button, text);
            return GuiHost.Clicked(text);
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GuiHost.Record(GuiControlKind.Toggle, text, value);
            return GuiHost.Clicked(text) ? !value : value;
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            // The typed text replaces the whole field at once, in the frame after Type. Unity
            // edits the field key by key while it has focus. Fields are counted from 1 in draw
            // order, so Type(2, ...) fills the second field drawn.
            if (++GuiHost.FieldsSeen == GuiHost.ActiveType?.Number)
            {
                text = GuiHost.ActiveType.Value.Text;
                GuiHost.ActiveType = null;
            }
            GuiHost.Record(GuiControlKind.TextField, text);
            return text;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUILayoutUtility
    {
        // Rows are handed out one under another, the same from frame to frame.
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            // Unity sizes the rect from the layout, but here the width and options are ignored.
            // Each row is 600 wide at x 0 and starts where the last one ended; for example,
            // heights 20 then 30 give rows at y 0 and y 20.
            var rect = new Rect(0f, GuiHost.NextRowY, 600f, height);
            GuiHost.NextRowY += height;
            return rect;
        }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextClipping { Overflow, Clip }

    public sealed class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            onNormal = other.onNormal.Copy();
            hover = other.hover.Copy();
            onHover = other.onHover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            border = other.border;
            padding = other.padding;
            margin = other.margin;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
        }

        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle window { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle textField { get; } = new GUIStyle();
        public GUIStyle toggle { get; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; } = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public GUIContent(string text, string tooltip = "")
        {
            this.text = text;
            this.tooltip = tooltip;
        }

        public static GUIContent none { get; } = new GUIContent("");

        public string text { get; }
        public string tooltip { get; }
    }

    public enum EventType
    {
        MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint,
        DragUpdated, DragPerform, Used, ContextClick
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }

        public void Use() => type = EventType.Used;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D _white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
        }

        public static Texture2D whiteTexture => _white == null ? _white = new Texture2D(1, 1, TextureFormat.RGBA32, false) : _white;

        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }
}
