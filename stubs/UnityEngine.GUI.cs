/*
 * Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event, Texture2D, Screen).
 * Nothing is rendered: each control is recorded in GUIUser.Drawn, and GUIUser holds what the user
 * does next (a button clicked by its label, a slider dragged, text typed into a named field, focus
 * moved, a key pressed).
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] m_pixels;
        public Texture2D(int width, int height) { m_pixels = new Color[width * height]; }
        /// <summary>
        /// The y argument is ignored, so the color lands in slot x and every row writes the same
        /// slots; Unity's SetPixel sets the pixel at column x of row y.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { m_pixels[x] = color; }
        public void Apply() { }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// The new size can be read back at once; in Unity the switch takes effect only when the
        /// current frame is finished.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(),
            focused = new GUIStyleState(), onFocused = new GUIStyleState();
        public bool wordWrap, richText;
        public int fontSize;
        public GUIStyle() { }
        /// <summary>
        /// Only wordWrap, richText and fontSize are copied, and the four states start empty with no
        /// background or text color; Unity's copy constructor copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other) { wordWrap = other.wordWrap; richText = other.richText; fontSize = other.fontSize; }
    }

    public sealed class GUISkin
    {
        public GUIStyle window = new GUIStyle(), label = new GUIStyle();
    }

    public enum EventType { Layout, Repaint, KeyDown, Used }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type = EventType.Repaint;
        public KeyCode keyCode;
        public void Use() { type = EventType.Used; }
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        internal static string s_nextName, s_focused;

        public static GUISkin skin { get; } = new GUISkin();
        public static int depth { get; set; }

        public static void DrawTexture(Rect position, Texture image) { }

        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            GUIUser.Drawn.Add("Window: " + text);
            func(id);
            return clientRect;
        }

        public static void SetNextControlName(string name) { s_nextName = name; }
        public static string GetNameOfFocusedControl() { return s_focused ?? ""; }
        public static void FocusControl(string name) { s_focused = name; }
    }

    public static class GUILayout
    {
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUIUser.Drawn.Add("Button: " + text);
            return GUIUser.s_clicks.Remove(text);
        }

        public static void Label(string text, params GUILayoutOption[] options) { GUIUser.Drawn.Add("Label: " + text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Label(text); }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUIUser.Drawn.Add("Slider: " + value);
            float? drag = GUIUser.s_drag;
            GUIUser.s_drag = null;
            return drag.HasValue ? Mathf.Clamp(drag.Value, leftValue, rightValue) : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            string name = GUI.s_nextName ?? "";
            GUI.s_nextName = null;
            GUIUser.Drawn.Add("TextField " + name + ": " + text);
            if (!GUIUser.s_typed.TryGetValue(name, out string typed)) return text;
            GUIUser.s_typed.Remove(name);
            return typed;
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
    }

    /// <summary>The user at the screen, driven by the host: what is drawn and what is done next.</summary>
    public static class GUIUser
    {
        public static readonly List<string> Drawn = new List<string>();
        internal static readonly HashSet<string> s_clicks = new HashSet<string>();
        internal static readonly Dictionary<string, string> s_typed = new Dictionary<string, string>();
        internal static float? s_drag;

        /// <summary>The next button drawn with this label is clicked.</summary>
        public static void ClickButton(string label) { s_clicks.Add(label); }
        /// <summary>The next slider drawn is dragged to this value.</summary>
        public static void DragSlider(float value) { s_drag = value; }
        /// <summary>The named text field takes focus and the text is typed into it.</summary>
        public static void Type(string controlName, string text) { GUI.s_focused = controlName; s_typed[controlName] = text; }
        public static void Focus(string controlName) { GUI.s_focused = controlName; }
        public static void PressKey(KeyCode key) { Event.current = new Event { type = EventType.KeyDown, keyCode = key }; }

        public static void Reset()
        {
            Drawn.Clear();
            s_clicks.Clear();
            s_typed.Clear();
            s_drag = null;
            GUI.s_focused = GUI.s_nextName = null;
            Event.current = new Event();
        }
    }
}
