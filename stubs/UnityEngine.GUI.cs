// Stand-in for Unity's immediate-mode GUI: GUI (groups, scroll views, matrix, colour, buttons, labels,
// textures), GUIUtility, GUIStyle and GUISkin. Nothing is rasterised: each Label, Button and DrawTexture of
// a Repaint pass is recorded in Engine.Drawn with its screen rect, text and colour.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Records each Label, Button and DrawTexture of a Repaint pass at its screen rect, placed
    /// through group and scroll offsets and GUI.matrix; styles change nothing that is recorded.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left, right, top, bottom;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap;
            border = other.border; margin = other.margin; padding = other.padding;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
        }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public GUIStyleState hover { get; private set; } = new GUIStyleState();
        public GUIStyleState active { get; private set; } = new GUIStyleState();
        public GUIStyleState focused { get; private set; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { alignment = TextAnchor.UpperLeft };
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        static readonly List<Vector2> offsets = new List<Vector2>();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        internal static Vector2 Offset
        {
            get
            {
                Vector2 sum = Vector2.zero;
                foreach (Vector2 o in offsets) sum += o;
                return sum;
            }
        }

        internal static void ResetPass()
        {
            offsets.Clear();
            matrix = Matrix4x4.identity;
            color = Color.white;
        }

        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)matrix.inverse.MultiplyPoint3x4(screen) - Offset;
        internal static Vector2 ToScreen(Vector2 local) => matrix.MultiplyPoint3x4(local + Offset);

        static Rect ToScreen(Rect r)
        {
            Vector2 a = ToScreen(new Vector2(r.xMin, r.yMin)), b = ToScreen(new Vector2(r.xMax, r.yMax));
            Vector2 c = ToScreen(new Vector2(r.xMin, r.yMax)), d = ToScreen(new Vector2(r.xMax, r.yMin));
            Vector2 min = Vector2.Min(Vector2.Min(a, b), Vector2.Min(c, d)), max = Vector2.Max(Vector2.Max(a, b), Vector2.Max(c, d));
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        static bool Repaint => Event.current != null && Event.current.type == EventType.Repaint;

        static void Record(string kind, Rect rect, string text)
        {
            if (Repaint) Engine.Drawn.Add(new Drawn { Kind = kind, Rect = ToScreen(rect), Text = text, Color = color });
        }

        /// <summary>
        /// The style is ignored in this stub, unlike Unity, which lays out and draws the text with
        /// that style.
        /// </summary>
        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);

        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        /// <summary>
        /// Here any left-button MouseUp inside the rect counts as a click; Unity also needs the
        /// press to have started on the same button.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("button", position, text);
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseUp || e.button != 0 || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        /// <summary>
        /// scaleMode and alphaBlend are ignored; only the rect and the texture's name are kept.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) =>
            Record("texture", position, image == null ? "" : image.name);

        /// <summary>
        /// Groups here only shift later coordinates; Unity also clips what is drawn to the group's
        /// rect.
        /// </summary>
        public static void BeginGroup(Rect position) => offsets.Add(position.position);
        public static void EndGroup() => offsets.RemoveAt(offsets.Count - 1);

        // Scrolls with the wheel over the view, then shifts what follows by the view's corner less the scroll.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, Mathf.Max(0f, viewRect.height - position.height));
                e.Use();
            }
            offsets.Add(position.position - scrollPosition);
            return scrollPosition;
        }
        public static void EndScrollView() => EndGroup();
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 pivot = pivotPoint + GUI.Offset;
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)) * Matrix4x4.Translate(-(Vector3)pivot) * GUI.matrix;
        }
    }
}
