// Stand-in for Unity's immediate-mode GUI. Nothing is drawn: each label and button of an OnGUI
// pass is recorded in order, and GUIRecord holds the last pass and lets a caller click a control.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyle
    {
        public bool wordWrap;
        public int fontSize;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { wordWrap = other.wordWrap; fontSize = other.fontSize; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>A layout hint; nothing is laid out here, so it carries nothing.</summary>
    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Matrix4x4 matrix;
        public static int depth;
        public static GUISkin skin = new GUISkin();

        static List<string> pass = new List<string>();
        static int clickThisPass = -1;

        internal static void BeginPass()
        {
            pass = new List<string>();
            clickThisPass = GUIRecord.pendingClick;
            GUIRecord.pendingClick = -1;
        }

        internal static void EndPass() { GUIRecord.controls = pass; }

        internal static bool Record(string text)
        {
            pass.Add(text);
            return pass.Count - 1 == clickThisPass;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            func(id);
            return clientRect;
        }

        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void Space(float pixels) { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Record(text);
    }

    /// <summary>What the last OnGUI pass showed, label and button texts in order.</summary>
    public static class GUIRecord
    {
        internal static List<string> controls = new List<string>();
        internal static int pendingClick = -1;

        public static IReadOnlyList<string> Controls => controls;

        /// <summary>Clicks the control at that index of the record on the next pass.</summary>
        public static void Click(int index) { pendingClick = index; }

        internal static void Clear()
        {
            controls = new List<string>();
            pendingClick = -1;
        }
    }
}
