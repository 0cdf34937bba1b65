/*
 * BepInEx entry point: on load it reads two command-line switches, applies four Harmony patch
 * classes and creates a persistent holder for the adjustment panel. The patches chain the mode's
 * flow: the main menu resets mode and stat settings and adds the entry button, and picking a
 * region hosts straight away when the mode is active. The lobby start button sets the arena level
 * before the game's own handler, and after it clears that level and schedules the stat adjustment.
 * Logx wraps the plugin logger, so calls made before Awake assigns it are dropped instead of
 * throwing.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ArenaMode
{
    /// <summary>
    /// Arena Mode（角斗场 / 赛车）
    ///
    /// 主菜单加入口，选模式 → 建房间 → 在大厅页调关卡 → 开始游戏。
    /// </summary>
    [BepInPlugin(Guid, DisplayName, Version)]
    public class ArenaPlugin : BaseUnityPlugin
    {
        internal const string Guid = "zennonor.ArenaMode";
        internal const string DisplayName = "Arena Mode";
        internal const string Version = "1.0.2";

        internal static ManualLogSource Log;

        /// <summary>命令行带 --arena-dump：启用自检</summary>
        internal static bool DumpRequested;

        /// <summary>命令行带 --arena-flow：启用自检并一并跑开局流程</summary>
        internal static bool FlowRequested;

        private void Awake()
        {
            Log = Logger;

            try
            {
                string[] args = Environment.GetCommandLineArgs();
                // Flags match case-insensitively anywhere in the argument list. If reading the
                // arguments fails, both stay false.
                for (int i = 0; i < args.Length; i++)
                {
                    if (string.Equals(args[i], "--arena-dump", StringComparison.OrdinalIgnoreCase))
                        DumpRequested = true;
                    if (string.Equals(args[i], "--arena-flow", StringComparison.OrdinalIgnoreCase))
                        FlowRequested = true;
                }
            }
            catch { }

            try
            {
                // Each PatchAll call applies only the Harmony attributes on the given class. If
                // one throws, the classes after it are not patched, and the error is logged below.
                Harmony harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Patch_MenuPageMain_Start));
                harmony.PatchAll(typeof(Patch_MenuPageLobby_Start));
                harmony.PatchAll(typeof(Patch_MenuPageRegions_PickRegion));
                harmony.PatchAll(typeof(Patch_MenuPageLobby_ButtonStart));
                Logx.Msg("补丁已挂上：" + harmony.GetPatchedMethods().Count() + " 个方法");
            }
            catch (Exception e)
            {
                Logx.Err("挂补丁失败：" + e);
            }

            GameObject holder = new GameObject("ArenaModeAdjustPanel");
            // DontDestroyOnLoad keeps the panel, and any coroutine started on it, alive across the
            // scene load into the arena.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.AddComponent<AdjustPanel>();

            // Either switch installs the self-test; the flow switch is passed on as its argument.
            if (DumpRequested || FlowRequested)
                SelfTest.Install(FlowRequested);

            Logx.Msg(DisplayName + " v" + Version + " 已加载");
        }
    }

    internal static class Logx
    {
        internal static ManualLogSource Raw => ArenaPlugin.Log;
        internal static void Msg(string s) { if (ArenaPlugin.Log != null) ArenaPlugin.Log.LogInfo(s); }
        internal static void Warn(string s) { if (ArenaPlugin.Log != null) ArenaPlugin.Log.LogWarning(s); }
        internal static void Err(string s) { if (ArenaPlugin.Log != null) ArenaPlugin.Log.LogError(s); }
    }

    /// <summary>回到主菜单：重置模式和属性调整 → 加入口按钮</summary>
    [HarmonyPatch(typeof(MenuPageMain), "Start")]
    internal static class Patch_MenuPageMain_Start
    {
        static void Postfix(MenuPageMain __instance)
        {
            try
            {
                // On each main menu start, the previous session's mode, levels and baselines are
                // dropped before the entry button is added again.
                ModeState.Active = false;
                ModeState.Mode = FightMode.Arena;
                AdjustSettings.Reset();
                AdjustPanel.Close();
                UiInject.AddMainButton(__instance);
            }
            catch (Exception e) { Logx.Err("[竞技] 主菜单注入失败: " + e); }
        }
    }

    /// <summary>大厅页打开时加上模式选择</summary>
    [HarmonyPatch(typeof(MenuPageLobby), "Start")]
    internal static class Patch_MenuPageLobby_Start
    {
        static void Postfix(MenuPageLobby __instance)
        {
            try
            {
                UiInject.AddLobbySelector(__instance);
            }
            catch (Exception e) { Logx.Err("[竞技] 大厅页注入失败: " + e); }
        }
    }

    /// <summary>竞技模式下选完地区就跳过选存档页，直接建房</summary>
    [HarmonyPatch(typeof(MenuPageRegions), "PickRegion")]
    internal static class Patch_MenuPageRegions_PickRegion
    {
        static void Postfix()
        {
            if (!ModeState.Active) return;
            try
            {
                Logx.Msg("[竞技] 跳过选存档，直接建房");
                // Runs after the game's own region pick. With the mode active, it closes every
                // menu page and hosts directly.
                MenuManager.instance.PageCloseAll();
                SemiFunc.MenuActionHostGame(null, null);
            }
            catch (Exception e)
            {
                Logx.Err("[竞技] 直接建房失败: " + e);
            }
        }
    }

    /// <summary>大厅页"开始游戏"按钮：之前设关卡，之后清字段并排程属性调整</summary>
    [HarmonyPatch(typeof(MenuPageLobby), "ButtonStart")]
    internal static class Patch_MenuPageLobby_ButtonStart
    {
        /// <summary>先把关卡设好</summary>
        static void Prefix()
        {
            // A prefix, so the level is written before the game's start handler runs.
            try { ModeState.Apply(); }
            catch (Exception e) { Logx.Err("[竞技] 开始游戏前设置关卡失败: " + e); }
        }

        /// <summary>用完清掉 DebugLevel、关闭面板，再排程属性调整</summary>
        static void Postfix()
        {
            // Runs after the original handler. It needs no try block of its own because
            // ClearDebugLevel catches its own errors.
            ModeState.ClearDebugLevel();
            AdjustPanel.Close();
            try { AdjustSettings.ApplyAfterLoad(); }
            catch (Exception e) { Logx.Err("[竞技] 排程属性调整失败: " + e); }
        }
    }
}
