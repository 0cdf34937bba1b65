/*
 * Chooses which arena level a run starts in, writes it into the game's run manager before the
 * start button's own handler, and removes it afterwards. Apply runs first: it picks a level by
 * name from the shared Active and Mode fields and sets the non-public debugLevel field through
 * cached reflection. ClearDebugLevel runs after and clears the field only if Apply had set it. The
 * same class also holds the locale check and the short labels the menus show.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ArenaMode
{
    /// <summary>
    /// 角斗场 / 赛车模式
    ///
    /// 开始游戏前按选的模式在竞技场关卡里挑一局，写进 RunManager.debugLevel；
    /// 最后进场还是走原版的开局流程。
    /// </summary>
    internal enum FightMode { Arena, Race }

    internal static class ModeState
    {
        /// <summary>本局是不是竞技模式开的房间（不是就不动任何原版逻辑）</summary>
        internal static bool Active;

        /// <summary>本局选的模式（角斗场 / 赛车）；回到主菜单时重置为角斗场</summary>
        internal static FightMode Mode = FightMode.Arena;

        /// <summary>本局已经把 DebugLevel 设上了（开始游戏后据此清掉）</summary>
        private static bool _applied;
        private const string ArenaName = "Arena Fight";
        private const string RaceName = "Arena Race";

        /// <summary>
        /// 在游戏列出的竞技场关卡里挑要进的那局：角斗场 → 名字带 Arena Fight 的，
        /// 赛车 → 名字带 Arena Race 的。
        ///
        /// 名字对不上时，角斗场退而求其次挑第一个名字不带 Race 的
        /// （不然"角斗场"点进去会开成赛车）；都没中才返回 null，落回原版流程。
        /// </summary>
        internal static Level PickLevel(RunManager rm)
        {
            // A null manager or an empty arena list returns null, which Apply treats as falling
            // back to the game's normal flow.
            if (rm == null || rm.levelArena == null || rm.levelArena.Count == 0) return null;

            string want = Mode == FightMode.Race ? RaceName : ArenaName;
            Level notRace = null;
            for (int i = 0; i < rm.levelArena.Count; i++)
            {
                Level c = rm.levelArena[i];
                if (c == null) continue;
                string n = c.name ?? string.Empty;
                // Case-insensitive substring match; the first hit wins. Example: with names Arena
                // Race then Arena Fight 2 in Arena mode, the second is returned. With no Fight
                // match, the first name without Race is kept as a fallback; Race mode has no
                // fallback.
                if (n.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0) return c;
                if (Mode == FightMode.Arena
                    && n.IndexOf("Race", StringComparison.OrdinalIgnoreCase) < 0
                    && notRace == null) notRace = c;
            }
            return notRace;
        }

        /// <summary>
        /// 开始游戏前调：给 Host 补上匹配的 Arena 关卡
        /// </summary>
        internal static void Apply()
        {
            if (!Active) return;
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    Logx.Msg("[竞技] 不是房主，关卡由房主那边同步");
                    return;
                }

                RunManager rm = RunManager.instance;
                Level level = PickLevel(rm);
                if (level == null)
                {
                    Logx.Warn("[竞技] 找不到对应关卡，按原版流程走");
                    return;
                }

                SetDebugLevel(rm, level);
                // Only a successful write sets this flag, so in a run where no level was picked,
                // debugLevel is left alone afterwards.
                _applied = true;
                Logx.Msg("[竞技] 本局进入 " + level.name + "（模式 " + Mode + "）");
            }
            catch (Exception e)
            {
                Logx.Err("[竞技] 设置关卡失败: " + e);
            }
        }

        /// <summary>
        /// 开始游戏后把本 mod 设上的 DebugLevel 抹掉，免得影响后面的流程
        /// </summary>
        internal static void ClearDebugLevel()
        {
            if (!_applied) return;
            // Cleared before the reflection call, so a failure there cannot make a later call try
            // again.
            _applied = false;
            try
            {
                RunManager rm = RunManager.instance;
                if (rm != null && GetDebugLevel(rm) != null) SetDebugLevel(rm, null);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        private static FieldInfo _debugLevel;

        private static FieldInfo DebugLevelField()
        {
            // Caches the FieldInfo. While the field is missing, the lookup and its error log
            // repeat on every call.
            if (_debugLevel == null)
            {
                _debugLevel = typeof(RunManager).GetField("debugLevel",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (_debugLevel == null) Logx.Err("[竞技] 找不到 RunManager.debugLevel，功能会失效");
            }
            return _debugLevel;
        }

        private static Level GetDebugLevel(RunManager rm)
        {
            FieldInfo fi = DebugLevelField();
            return fi == null ? null : fi.GetValue(rm) as Level;
        }

        /// <summary>自检用：取当前 DebugLevel</summary>
        internal static Level PeekDebugLevel()
        {
            // A null run manager and a reflection failure both return null.
            try { return GetDebugLevel(RunManager.instance); }
            catch { return null; }
        }

        private static void SetDebugLevel(RunManager rm, Level lv)
        {
            FieldInfo fi = DebugLevelField();
            if (fi != null) fi.SetValue(rm, lv);
        }

        // ------------------------------------------------------------------
        internal static bool UseChinese()
        {
            try
            {
                LocalizationManager loc = LocalizationManager.instance;
                if (loc != null && loc.ActiveLocale != null)
                {
                    string n = loc.ActiveLocale.NativeName ?? string.Empty;
                    for (int i = 0; i < n.Length; i++)
                        if (n[i] >= 0x4E00 && n[i] <= 0x9FFF) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>模式文案：中文「角斗场 / 赛车」，其他语言「Arena / Racing」</summary>
        internal static string Label(FightMode m)
        {
            bool zh = UseChinese();
            return m == FightMode.Race ? (zh ? "赛车" : "Racing") : (zh ? "角斗场" : "Arena");
        }

        internal static string EntryLabel()
        {
            return UseChinese() ? "竞技模式" : "Arena Mode";
        }

        internal static string AdjustLabel()
        {
            return UseChinese() ? "调整" : "Adjust";
        }
    }
}
