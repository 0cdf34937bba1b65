/*
 * Draws a draggable IMGUI window that edits AdjustSettings.Levels, and runs the coroutine that
 * waits for the arena avatar after a game starts and then hands over to AdjustSettings. One panel
 * component is expected; Awake stores it in Instance so the static Open and Close can toggle the
 * window, and AdjustSettings can start coroutines on it. The window draws only while open, and
 * each row edit writes straight into the shared Levels array.
 */
using System.Collections;
using UnityEngine;

namespace ArenaMode
{
    /// <summary>
    /// 属性调整面板：在菜单里调每项属性的等级（11 项属性），开始游戏时对全队生效
    /// </summary>
    internal sealed class AdjustPanel : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. While it is null, Open, Close and AdjustSettings.ApplyAfterLoad do
        /// nothing.
        /// </summary>
        internal static AdjustPanel Instance;

        private bool _open;
        private Rect _window = new Rect(0f, 0f, 360f, 500f);
        /// <summary>
        /// Set after the first centred placement, so later frames keep the window wherever the user
        /// dragged it.
        /// </summary>
        private bool _centered;
        private Vector2 _scroll;

        private static GUIStyle _label;

        private void Awake()
        {
            Instance = this;
        }

        internal static void Open()
        {
            if (Instance != null) Instance._open = true;
        }

        internal static void Close()
        {
            if (Instance != null) Instance._open = false;
        }

        /// <summary>最多等 60 秒，等到竞技场里换了新的玩家对象，再过 2 秒补属性并开始守护</summary>
        internal System.Collections.IEnumerator ApplyRoutine(PlayerAvatar before)
        {
            // Counts real time, so a paused or slowed timescale does not stretch the 60-second
            // limit. The avatar captured before loading lets the loop ignore the menu avatar and
            // break only on a different avatar inside the arena.
            float t = 0f;
            while (t < 60f)
            {
                PlayerAvatar now = PlayerAvatar.instance;
                if (SemiFunc.RunIsArena() && now != null && now != before) break;
                t += UnityEngine.Time.unscaledDeltaTime;
                yield return null;
            }
            if (t >= 60f)
            {
                Logx.Warn("[竞技] 等了 60 秒没等到竞技场里的玩家，属性调整放弃");
                yield break;
            }
            yield return new WaitForSecondsRealtime(2f);
            AdjustSettings.Apply();
            yield return AdjustSettings.KeepAlive();
        }

        // ------------------------------------------------------------------
        private void OnGUI()
        {
            if (!_open) return;

            // Scales the GUI to a 900-pixel-high layout, never below 1 or above 3. At 1800 pixels
            // high the scale is 2, so w and h are the screen size in layout units, which the
            // centring step uses.
            float scale = Mathf.Clamp(Screen.height / 900f, 1f, 3f);
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            float w = Screen.width / scale;
            float h = Screen.height / scale;
            if (!_centered)
            {
                _centered = true;
                _window.x = (w - _window.width) * 0.5f;
                _window.y = (h - _window.height) * 0.5f;
            }

            GUI.depth = 0;
            _window = GUI.Window(771234, _window, DrawWindow, "竞技模式 · 属性调整");
        }

        private void DrawWindow(int id)
        {
            bool host = SemiFunc.IsMasterClientOrSingleplayer();
            GUILayout.Space(2f);

            _scroll = GUILayout.BeginScrollView(_scroll, false, true, GUILayout.Height(390f));
            for (int i = 0; i < AdjustSettings.All.Length; i++)
                Row(AdjustSettings.All[i].Label, i);
            GUILayout.EndScrollView();

            GUILayout.Label(host
                    ? "开始游戏时对全队生效；每级数值就是游戏自己的升级量"
                    : "只有房主能调整，数值跟随房主",
                Label());

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("全部清零", GUILayout.Height(26f))) AdjustSettings.Reset();
            if (GUILayout.Button("关闭", GUILayout.Height(26f))) Close();
            GUILayout.EndHorizontal();

            // The drag strip is 22 units tall and wide enough to cover the whole title bar at any
            // window width.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
        }

        private static void Row(string label, int idx)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(86f));
            // The minus and plus buttons keep each level within 0 to MaxLevel.
            if (GUILayout.Button("−", GUILayout.Width(30f)))
                AdjustSettings.Levels[idx] = Mathf.Max(0, AdjustSettings.Levels[idx] - 1);
            GUILayout.Label("+" + AdjustSettings.Levels[idx], GUILayout.Width(34f));
            if (GUILayout.Button("+", GUILayout.Width(30f)))
                AdjustSettings.Levels[idx] = Mathf.Min(AdjustSettings.MaxLevel, AdjustSettings.Levels[idx] + 1);
            GUILayout.EndHorizontal();
        }

        private static GUIStyle Label()
        {
            // Built lazily because GUI.skin can only be read during OnGUI; after that the same
            // style is reused.
            if (_label == null) _label = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 11 };
            return _label;
        }
    }
}
