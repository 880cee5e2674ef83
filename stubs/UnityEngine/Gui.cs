// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUIStyle, GUIContent, Event): a recorder of what is drawn each frame.
using System;
using System.Linq;
namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum EventType { MouseDown = 0, KeyDown = 4, Repaint = 7, Used = 12 }

    public class Event
    {
        public EventType type = EventType.Repaint;
        public KeyCode keyCode;
        internal Vector2 bildschirmMaus;
        public Vector2 mousePosition
        {
            get
            {
                var m = GUI.matrix;
                return new Vector2(m.m00 == 0 ? 0 : (bildschirmMaus.x - m.m03) / m.m00, m.m11 == 0 ? 0 : (bildschirmMaus.y - m.m13) / m.m11);
            }
        }
        public void Use() { type = EventType.Used; }
        public static Event current => Steuerung.ereignis;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }
    public class GUIStyleState { public Color textColor = Color.black; }
    public class RectOffset { public int left, right, top, bottom; }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;
        public GUIStyleState normal = new();
        public RectOffset padding = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            padding = new RectOffset { left = other.padding.left, right = other.padding.right, top = other.padding.top, bottom = other.padding.bottom };
        }
        /// <summary>
        /// Text size comes from a fixed character width and line height scaled from fontSize, 14
        /// when unset, not from font glyphs as in Unity: fontSize 28 gives 16 per character and
        /// 39.2 per line.
        /// </summary>
        float Groesse => fontSize > 0 ? fontSize : 14;
        float Zeichenbreite => 8f * Groesse / 14f;
        float Zeilenhoehe => Groesse * 1.4f;
        public Vector2 CalcSize(GUIContent c)
        {
            var zeilen = (c?.text ?? "").Split('\n');
            return new Vector2(zeilen.Max(z => z.Length) * Zeichenbreite + padding.left + padding.right, zeilen.Length * Zeilenhoehe + padding.top + padding.bottom);
        }
        public float CalcHeight(GUIContent c, float width)
        {
            float platz = Math.Max(Zeichenbreite, width - padding.left - padding.right);
            int zeilen = (c?.text ?? "").Split('\n').Sum(z => wordWrap ? Math.Max(1, (int)Math.Ceiling(z.Length * Zeichenbreite / platz)) : 1);
            return zeilen * Zeilenhoehe + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new() { wordWrap = true, normal = { textColor = Color.white }, padding = { left = 2, right = 2, top = 1, bottom = 2 } };
        public GUIStyle button = new() { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white }, padding = { left = 6, right = 6, top = 3, bottom = 3 } };
        public GUIStyle box = new() { alignment = TextAnchor.UpperCenter, normal = { textColor = Color.white }, padding = { left = 4, right = 4, top = 4, bottom = 4 } };
        public GUIStyle textField = new() { normal = { textColor = Color.white }, padding = { left = 3, right = 3, top = 3, bottom = 3 } };
    }

    public static class GUI
    {
        public static Color color = Color.white, contentColor = Color.white, backgroundColor = Color.white;
        public static GUISkin skin = new();
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static int depth;
        public static bool enabled = true;
        static string naechsterName, fokusName;

        /// <summary>
        /// The style argument is ignored by the drawing calls in this stub; Unity draws with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style = null) => Steuerung.Zeichnen(position, "Label", text);
        public static void Box(Rect position, string text, GUIStyle style = null) => Steuerung.Zeichnen(position, "Box", text);
        public static bool Button(Rect position, string text, GUIStyle style = null) { naechsterName = null; return Steuerung.Knopf(position, text) && enabled; }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string name = naechsterName; naechsterName = null;
            var neu = Steuerung.Feld(position, text ?? "", maxLength, out bool angeklickt);
            if (angeklickt) fokusName = name;
            return enabled ? neu : text;
        }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true, float imageAspect = 0) => Steuerung.Zeichnen(position, "Bild", "");
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => Steuerung.Zeichnen(position, "Bild", "");
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true) => Steuerung.Zeichnen(position, "Bild", "");
        public static void SetNextControlName(string name) { naechsterName = name; }
        public static string GetNameOfFocusedControl() => fokusName ?? "";
        public static void FocusControl(string name) { fokusName = name; }
    }
}
