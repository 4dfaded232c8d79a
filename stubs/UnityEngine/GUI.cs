// Stand-in for the engine's immediate-mode GUI. GUI.Window keeps the window function, which runs
// at the end of the frame's GUI pass, as in the engine. Each GUILayout control adds one line of
// text to what the window shows this frame. Between frames the game's part acts as the user: Click
// presses a button, a toggle or a grid cell by its text, and SetSlider moves the slider that
// follows a label starting with the given text.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static List<string> _drawing = new List<string>();
        private static List<string> _shown = new List<string>();
        private static readonly List<string> _clicks = new List<string>();
        private static readonly Dictionary<string, float> _sliders = new Dictionary<string, float>();
        private static readonly List<System.Action> _windows = new List<System.Action>();
        internal static string LastLabel = "";

        /// <summary>
        /// Stand-in only: the lines that the last frame showed.
        /// </summary>
        public static IList<string> Lines { get { return _shown.AsReadOnly(); } }

        /// <summary>
        /// Stand-in only: clicks the control with this text in the next frame.
        /// </summary>
        public static void Click(string text)
        {
            _clicks.Add(text.Trim());
        }

        /// <summary>
        /// Stand-in only: sets, in the next frame, the slider after the label starting with
        /// labelStart.
        /// </summary>
        public static void SetSlider(string labelStart, float value)
        {
            _sliders[labelStart] = value;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            _windows.Add(() =>
            {
                Add("== " + text + " ==");
                func(id);
            });
            return clientRect;
        }

        public static void DragWindow()
        {
        }

        internal static void Add(string line)
        {
            _drawing.Add(line);
        }

        internal static bool TakeClick(string text)
        {
            return _clicks.Remove(text.Trim());
        }

        internal static bool TakeSlider(out float value)
        {
            foreach (var kv in _sliders)
            {
                if (LastLabel.StartsWith(kv.Key))
                {
                    value = kv.Value;
                    _sliders.Remove(kv.Key);
                    return true;
                }
            }
            value = 0f;
            return false;
        }

        internal static void BeginFrame()
        {
            _drawing = new List<string>();
            _windows.Clear();
            LastLabel = "";
        }

        /// <summary>
        /// Runs the window functions kept this frame, then takes the frame's lines.
        /// </summary>
        internal static void EndFrame()
        {
            foreach (System.Action window in _windows) window();
            _shown = _drawing;
            _clicks.Clear();
            _sliders.Clear();
        }

        internal static void Clear()
        {
            BeginFrame();
            EndFrame();
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }

        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.LastLabel = text;
            GUI.Add(text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Add("[" + text + "]");
            return GUI.TakeClick(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (GUI.TakeClick(text)) value = !value;
            GUI.Add((value ? "[x]" : "[ ]") + text);
            return value;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            float set;
            if (GUI.TakeSlider(out set)) value = Mathf.Clamp(set, leftValue, rightValue);
            GUI.Add(string.Format(CultureInfo.InvariantCulture, "<slider {0:0.####} in {1:0.####}..{2:0.####}>", value, leftValue, rightValue));
            return value;
        }

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            for (int i = 0; i < texts.Length; i++)
            {
                if (GUI.TakeClick(texts[i])) selected = i;
            }
            GUI.Add(string.Join(" | ", texts.Select((t, i) => i == selected ? "(" + t + ")" : t)));
            return selected;
        }
    }
}
