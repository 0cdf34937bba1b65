/*
 * An in-game self-test that waits for the main menu, drives the arena-mode menus through their
 * real buttons and pages, logs component trees and game state, takes screenshots, and then quits
 * the game. Install creates a persistent object whose Runner starts one of two coroutines.
 * FullFlow clicks through region choice and room creation into the lobby, sets the mode and
 * attribute levels, presses start, and checks health before and after forcing it. DumpFlow logs
 * the level list and the menu tree, then skips networking by opening the lobby page directly,
 * injects the selector into it, and checks level picking for each mode. FindDeep, DumpPage/Walk
 * and Shot are shared by both paths.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace ArenaMode
{
    /// <summary>
    /// 游戏内自测：等主菜单出现，点开竞技模式相关页面，枚举组件并截图，然后退出游戏。
    /// </summary>
    internal static class SelfTest
    {
        // ====================================================================
        // 两个版本：逐页枚举（直接打开大厅页） / 全流程（点开区域页 + 建房 + 进大厅页 + 开始游戏）
        // ====================================================================
        internal static void Install(bool flow)
        {
            // DontDestroyOnLoad keeps the runner alive when FullFlow's start button loads the
            // fight scene; otherwise the coroutine would be destroyed before the arena checks run.
            var go = new GameObject("ArenaModeSelfTest");
            UnityEngine.Object.DontDestroyOnLoad(go);
            // FlowMode is set straight after AddComponent, and Unity calls Start later, so Start
            // sees the chosen mode.
            go.AddComponent<Runner>().FlowMode = flow;
        }

        // ====================================================================
        // 协程：等→点开竞技菜单→枚举组件→截图→异常打日志→退出
        // ====================================================================
        private sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// True runs FullFlow and false runs DumpFlow; it must be set before Start runs.
            /// </summary>
            internal bool FlowMode;

            private void Start()
            {
                StartCoroutine(FlowMode
                    ? FullFlow()
                    : DumpFlow());
            }

            /// <summary>
            /// 全流程实测：真实点开竞技模式 → 区域页 → 建房 → 大厅页 → 开始游戏。大厅页与战斗场景都截图。
            /// </summary>
            private IEnumerator FullFlow()
            {
                // Realtime waits keep counting even when Time.timeScale is 0, so a paused menu
                // cannot stall the test.
                yield return new WaitForSecondsRealtime(14f);   // 等主场景的 Awake / Init 跑完

                // 1) 等主菜单页出现 + 再等页面淡入完成
                float waited = 0f;
                // This polls each frame until the main menu exists and is active, or until 25
                // unscaled seconds pass. A timeout does not stop the test: the button lookup below
                // then fails and the game quits.
                while ((MenuPageMain.instance == null || !MenuPageMain.instance.gameObject.activeInHierarchy) && waited < 25f)
                {
                    waited += Time.unscaledDeltaTime;
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(2f);

                // 2) 真实点竞技模式 —— 走原版联网流程
                var arenaBtn = MenuPageMain.instance == null ? null
                    : FindDeep(MenuPageMain.instance.transform, "Menu Button - Arena Mode")?.GetComponent<Button>();
                // yield break ends the coroutine so no further step runs while Application.Quit
                // takes effect.
                if (arenaBtn == null) { Logx.Err("[flow] 找不到竞技模式按钮"); Application.Quit(); yield break; }
                arenaBtn.onClick.Invoke();
                Logx.Msg("[flow] 已点击竞技模式");
                yield return new WaitForSecondsRealtime(6f);

                // Unity adds "(Clone)" to instantiated prefabs, so the exact name is needed;
                // GameObject.Find only returns active objects.
                var regions = GameObject.Find("Menu Page Regions(Clone)");
                if (regions == null) { Logx.Err("[flow] 区域页没打开"); Application.Quit(); yield break; }
                Logx.Msg("[flow] 区域页已打开，准备选区域");

                // 3) 选亚服，然后等密码页 / 大厅页出现
                regions.GetComponent<MenuPageRegions>().PickRegion("asia");
                Logx.Msg("[flow] 已选区域 asia，等建房");

                float t = 0f;
                bool pwdDone = false;
                // This waits up to 70 unscaled seconds for the lobby page. Each frame it also
                // looks for a password page, but pwdDone ensures the page is confirmed at most
                // once.
                while (t < 70f && MenuPageLobby.instance == null)
                {
                    if (!pwdDone)
                    {
                        var pwd = FindFirstObjectByType<MenuPagePassword>();
                        if (pwd != null)
                        {
                            Logx.Msg("[flow] 有密码页，点跳过");
                            pwd.ConfirmButton();
                            pwdDone = true;
                        }
                    }
                    t += Time.unscaledDeltaTime;
                    yield return null;
                }
                Logx.Msg($"[flow] 当前关卡 = {(RunManager.instance.levelCurrent != null ? RunManager.instance.levelCurrent.name : "?")}，等了 {t:0}s");
                Logx.Msg($"[flow] 大厅页 {(MenuPageLobby.instance != null ? "已打开" : "没出现")}");

                // The screenshot is taken even if the lobby never appeared, so the failure state
                // is recorded too.
                yield return Shot("flow_lobby.png");
                if (MenuPageLobby.instance != null)
                    DumpPage("大厅页（真实场景）", MenuPageLobby.instance.gameObject);

                if (MenuPageLobby.instance != null)
                {
                    // 4) 模拟"开始游戏"：先把意图设好，再让原版按钮处理器把它带进场景。
                    ModeState.Active = true;
                    ModeState.Mode = FightMode.Arena;
                    AdjustSettings.Levels[AdjustSettings.IdxHealth] = 2;
                    AdjustSettings.Levels[AdjustSettings.IdxEnergy] = 2;

                    Logx.Msg($"[flow] 已设定属性调整 {AdjustSettings.Summary()}");
                    Logx.Msg("[flow] 按下开始游戏（角斗场）");
                    MenuPageLobby.instance.ButtonStart();
                    // This gives the fight scene 30 seconds to load before its state is read.
                    yield return new WaitForSecondsRealtime(30f);

                    // 5) 进战斗场景之后检查状态
                    Logx.Msg($"[flow] 开始后关卡 = {(RunManager.instance.levelCurrent != null ? RunManager.instance.levelCurrent.name : "?")}");
                    Logx.Msg($"[flow] RunIsArena = {SemiFunc.RunIsArena()}");
                    // Stats are logged once here and again after max health is forced to 100, so
                    // the two log lines can be compared.
                    LogStats();

                    // 6) 模拟"重生"：把生命上限直接打回 100
                    var localPlayer = SemiFunc.PlayerAvatarLocal();
                    if (localPlayer != null)
                    {
                        SetMaxHealthRaw(localPlayer, 100);
                        Logx.Msg("[flow] 模拟重生：已把上限打回 100，等 3 秒看是否自愈");
                    }
                    yield return new WaitForSecondsRealtime(3f);
                    LogStats();

                    yield return Shot("flow_arena.png");
                }
                yield return new WaitForSecondsRealtime(0.6f);
                Application.Quit();
            }

            /// <summary>
            /// Reflection writes the non-public maxHealth field on the avatar's PlayerHealth. If
            /// the field is missing, nothing happens, and any exception is swallowed, so the flow
            /// continues either way.
            /// </summary>
            private static void SetMaxHealthRaw(PlayerAvatar a, int value)
            {
                try
                {
                    var f = typeof(PlayerHealth).GetField("maxHealth", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (f != null) f.SetValue(a.playerHealth, value);
                }
                catch { }
            }

            /// <summary>
            /// This logs the local player's max health, read through the same private field, and
            /// PlayerController's EnergyStart rounded to a whole number. A health of -1 means the
            /// health component or the field was not found; a "?" means there is no controller.
            /// </summary>
            private static void LogStats()
            {
                try
                {
                    var a = SemiFunc.PlayerAvatarLocal();
                    if (a == null) { Logx.Warn("[flow] 拿不到本地玩家"); return; }
                    var ph = a.playerHealth;
                    var pc = PlayerController.instance;
                    int hp = -1;
                    if (ph != null)
                    {
                        var f = typeof(PlayerHealth).GetField("maxHealth", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (f != null) hp = (int)f.GetValue(ph);
                    }
                    Logx.Msg($"[flow] 本地玩家：maxHealth={hp}，体力上限={(pc != null ? pc.EnergyStart.ToString("0") : "?")}");
                }
                catch (Exception e) { Logx.Warn("[flow] 读属性失败: " + e.Message); }
            }

            /// <summary>
            /// Every try block closes before the next yield, because C# does not allow yield return
            /// inside a try that has a catch.
            /// </summary>
            private IEnumerator DumpFlow()
            {
                // 1) 等主菜单页出现（Awake → Init(false) 建好按钮）
                yield return new WaitForSecondsRealtime(14f);
                float waited = 0f;
                while ((MenuPageMain.instance == null || !MenuPageMain.instance.gameObject.activeInHierarchy) && waited < 25f)
                {
                    waited += Time.unscaledDeltaTime;
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(2f);

                // 2) 枚举当前关卡总名单 + 主菜单按钮
                string error = null;
                try
                {
                    DumpLevels();
                    // If the menu never appeared, the null reference lands in error, and the
                    // screenshot and later steps still run.
                    DumpPage("主菜单（已注入）", MenuPageMain.instance.gameObject);
                }
                catch (Exception e) { error = e.ToString(); }

                yield return Shot("arena_menu.png");

                // 3) 点「竞技模式」→ 区域选择页
                try
                {
                    var arenaRoot = FindDeep(MenuPageMain.instance.transform, "Menu Button - Arena Mode");
                    var btn = arenaRoot != null ? arenaRoot.GetComponent<Button>() : null;
                    if (btn != null)
                    {
                        btn.onClick.Invoke();
                        Logx.Msg("[dump] 已点击竞技模式按钮");
                    }
                    else Logx.Warn("[dump] 找不到竞技模式按钮");
                }
                catch (Exception e) { error += "\n" + e; }
                // The regions page is only checked and photographed here. The networking path is
                // not followed any further.
                yield return new WaitForSecondsRealtime(2.5f);

                try
                {
                    var regionsPage = GameObject.Find("Menu Page Regions(Clone)");
                    Logx.Msg($"[dump] 区域选择页{(regionsPage != null ? "已打开（原版开房流程）" : "没有出现")}");
                }
                catch (Exception e) { Logx.Warn("[dump] 检查区域页失败: " + e.Message); }
                yield return Shot("arena_host.png");

                // 4) 绕过联网，直接把大厅页打开给真实布局验证
                MenuPage lobby = null;
                // All pages are closed first so the directly opened lobby is the only page on
                // screen.
                MenuManager.instance.PageCloseAll();
                yield return new WaitForSecondsRealtime(0.8f);
                try
                {
                    // This opens the lobby through the menu manager instead of creating a room.
                    lobby = MenuManager.instance.PageOpen(MenuPageIndex.Lobby, false);
                    if (lobby != null)
                    {
                        // The tree is dumped before and after injection so the two logs show
                        // exactly what AddLobbySelector added.
                        DumpPage("大厅页（未注入）", lobby.gameObject);
                        ModeState.Active = true;
                        ModeState.Mode = FightMode.Arena;
                        UiInject.AddLobbySelector(lobby.GetComponent<MenuPageLobby>());
                        DumpPage("大厅页（注入后）", lobby.gameObject);
                        // After these two calls, ModeState.Mode is left at Race.
                        VerifyLevelPick(FightMode.Arena);
                        VerifyLevelPick(FightMode.Race);
                        // 打开一次调整面板
                        var adjust = FindDeep(lobby.transform, "Mode - Adjust")?.GetComponent<Button>();
                        if (adjust != null) { adjust.onClick.Invoke(); Logx.Msg("[dump] 已打开调整面板"); }
                    }
                }
                catch (Exception e) { error += "\n" + e; }
                yield return new WaitForSecondsRealtime(1f);
                // Shot is only taken when the lobby page was actually opened.
                if (lobby != null) yield return Shot("arena_lobby.png");

                if (error != null) Logx.Err("[dump] 出错: " + error);
                yield return new WaitForSecondsRealtime(0.6f);
                Application.Quit();
            }

            // ====================================================================
            // 截图（CaptureScreenshot，下一帧存盘）
            // ====================================================================
            private IEnumerator Shot(string file)
            {
                // The file goes one folder above Application.dataPath. For example, a data path
                // ending in "Game_Data" puts flow_lobby.png in that folder's parent.
                string path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", file));
                // CaptureScreenshot writes the file after the frame renders, so the 0.8 second
                // wait gives it time before the next page change or the quit.
                ScreenCapture.CaptureScreenshot(path);
                Logx.Msg("[dump] 截图 " + path);
                yield return new WaitForSecondsRealtime(0.8f);
            }
        }

        /// <summary>
        /// This sets the mode and calls Apply, then logs the debug level it chose. It then calls
        /// ClearDebugLevel and logs the value again to show whether the clear worked.
        /// </summary>
        private static void VerifyLevelPick(FightMode mode)
        {
            ModeState.Active = true;
            ModeState.Mode = mode;
            ModeState.Apply();
            var got = ModeState.PeekDebugLevel();
            Logx.Msg($"[dump] 模式 {mode} → debugLevel={(got != null ? got.name : "null")}");
            ModeState.ClearDebugLevel();
            Logx.Msg($"[dump] 清空后 debugLevel={(ModeState.PeekDebugLevel() != null ? "还在" : "null")}");
        }

        /// <summary>
        /// This logs how many levels levelArena holds, with each level's name and status. Null
        /// entries are printed as "(null)" so the count still matches.
        /// </summary>
        private static void DumpLevels()
        {
            var rm = RunManager.instance;
            if (rm == null) { Logx.Msg("[dump] RunManager 为空"); return; }
            Logx.Msg($"[dump] levelArena 共 {rm.levelArena?.Count ?? 0} 个：");
            if (rm.levelArena != null)
                foreach (var lv in rm.levelArena)
                {
                    if (lv == null) { Logx.Msg("  (null)"); continue; }
                    Logx.Msg($"  name='{lv.name}' status={lv.status}");
                }
        }

        // ====================================================================
        // 枚举组件
        // ====================================================================
        private static void DumpPage(string title, GameObject root)
        {
            var sb = new StringBuilder();
            sb.Append($"[dump] {title}：");
            Walk(root.transform, 0, sb);
            Logx.Msg(sb.ToString());
        }

        /// <summary>
        /// This is a depth-first search that checks the root first and then each child in order. It
        /// returns the first match, including inactive children, or null if nothing matches.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var r = FindDeep(root.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Each node is indented two spaces per depth level. The "(停用)" mark uses activeSelf, so it
        /// reflects only the node's own flag, not its parents'.
        /// </summary>
        private static void Walk(Transform t, int depth, StringBuilder sb)
        {
            var rt = t as RectTransform;
            sb.Append('\n').Append(new string(' ', depth * 2)).Append(t.name).Append(t.gameObject.activeSelf ? "" : "(停用)");

            // 组件清单
            var comps = t.GetComponents<Component>().Where(c => c != null).Select(c => c.GetType().Name)
                .Where(n => n != "Transform" && n != "RectTransform" && n != "CanvasRenderer").ToArray();
            if (comps.Length > 0) sb.Append(" {").Append(string.Join(",", comps)).Append('}');

            // 布局
            if (rt != null)
                sb.Append($" pos={rt.localPosition.x:0.#},{rt.localPosition.y:0.#} size={rt.sizeDelta.x:0.#}x{rt.sizeDelta.y:0.#}");

            // 文本
            var txt = t.GetComponent<TMPro.TMP_Text>();
            if (txt != null) sb.Append($" text='{txt.text}'");

            // 点击器
            var btn = t.GetComponent<Button>();
            if (btn != null)
            {
                sb.Append(" onClick=[");
                // Only persistent listeners set in the inspector are listed; listeners added in
                // code with AddListener do not show up here.
                for (int i = 0; i < btn.onClick.GetPersistentEventCount(); i++)
                {
                    if (i > 0) sb.Append(',');
                    var tgt = btn.onClick.GetPersistentTarget(i);
                    // A missing target prints as "?." followed by the method name.
                    sb.Append(tgt != null ? tgt.GetType().Name + "." : "?.");
                    sb.Append(btn.onClick.GetPersistentMethodName(i));
                }
                sb.Append(']');
            }

            // 游戏原版菜单按钮的参数
            var mb = t.GetComponent<MenuButton>();
            if (mb != null) sb.Append($" [MenuButton '{mb.buttonTextString}' id='{mb.MenuID}']");

            // 布局组件
            var lg = t.GetComponent<LayoutGroup>();
            if (lg != null) sb.Append($" <{lg.GetType().Name}>");

            // The function calls itself for every child, so the whole subtree under the root is
            // written.
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1, sb);
        }
    }
}
