/*
 * Holds a target level for each team stat, raises the whole team to it once the arena is loaded,
 * and then keeps it there. Each StatDef entry pairs a per-player level dictionary from
 * StatsManager with a PunManager upgrade call, and TopUpPlayer sends only the missing levels. Only
 * the host or a single player does this work; other clients return early. The local player's max
 * health and stamina baselines are captured before topping up, so ClampLocal can set them to
 * baseline plus target levels. Reset clears both the levels and these baselines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace ArenaMode
{
    /// <summary>
    /// 属性调整：一共 11 项属性（血量～蹲伏恢复），全都对全队生效
    ///
    /// 每项读存档 StatsManager 里对应的等级字典（按 steamId），
    /// 差多少级就调 PunManager 对应的 UpgradePlayerXxx(id, 差值) 补上。
    /// 本人的血量上限（每级 +20）和体力（每级 +10）另外直接校准。
    /// </summary>
    internal static class AdjustSettings
    {
        /// <summary>每项最多可选几级</summary>
        internal const int MaxLevel = 10;

        /// <summary>
        /// Order matters: Levels, IdxHealth and IdxEnergy index into this array, so health must
        /// stay at 0 and stamina at 1.
        /// </summary>
        internal static readonly StatDef[] All =
        {
            new StatDef("血量", "Health",
                s => s.playerUpgradeHealth,
                (p, id, v) => p.UpgradePlayerHealth(id, v)),
            new StatDef("体力", "Stamina",
                s => s.playerUpgradeStamina,
                (p, id, v) => p.UpgradePlayerEnergy(id, v)),
            new StatDef("冲刺速度", "Sprint",
                s => s.playerUpgradeSpeed,
                (p, id, v) => p.UpgradePlayerSprintSpeed(id, v)),
            new StatDef("额外跳跃", "Extra jump",
                s => s.playerUpgradeExtraJump,
                (p, id, v) => p.UpgradePlayerExtraJump(id, v)),
            new StatDef("抓取力量", "Grab strength",
                s => s.playerUpgradeStrength,
                (p, id, v) => p.UpgradePlayerGrabStrength(id, v)),
            new StatDef("投掷力量", "Throw strength",
                s => s.playerUpgradeThrow,
                (p, id, v) => p.UpgradePlayerThrowStrength(id, v)),
            new StatDef("抓取范围", "Grab range",
                s => s.playerUpgradeRange,
                (p, id, v) => p.UpgradePlayerGrabRange(id, v)),
            new StatDef("起跳力量", "Tumble launch",
                s => s.playerUpgradeLaunch,
                (p, id, v) => p.UpgradePlayerTumbleLaunch(id, v)),
            new StatDef("攀爬能力", "Climb",
                s => s.playerUpgradeTumbleClimb,
                (p, id, v) => p.UpgradePlayerTumbleClimb(id, v)),
            new StatDef("滑翔能力", "Glide",
                s => s.playerUpgradeTumbleWings,
                (p, id, v) => p.UpgradePlayerTumbleWings(id, v)),
            new StatDef("蹲伏恢复", "Crouch rest",
                s => s.playerUpgradeCrouchRest,
                (p, id, v) => p.UpgradePlayerCrouchRest(id, v)),
        };

        /// <summary>
        /// One target level per entry of All, at the same index; 0 means the stat is left alone.
        /// </summary>
        internal static readonly int[] Levels = new int[All.Length];
        internal const int IdxHealth = 0;
        internal const int IdxEnergy = 1;

        // 每人的基准：血量上限、体力基准
        private static readonly Dictionary<string, int> BaseHealth = new Dictionary<string, int>();
        /// <summary>
        /// Negative means no stamina baseline has been taken yet. RememberBase fills it once, and
        /// Reset sets it back to -1.
        /// </summary>
        private static float BaseEnergy = -1f;

        internal static void Reset()
        {
            for (int i = 0; i < Levels.Length; i++) Levels[i] = 0;
            BaseHealth.Clear();
            BaseEnergy = -1f;
        }

        internal static bool Any
        {
            get
            {
                // Apply, TopUpAll and ApplyAfterLoad all skip their work when every level is 0.
                for (int i = 0; i < Levels.Length; i++) if (Levels[i] != 0) return true;
                return false;
            }
        }

        internal static string Summary()
        {
            List<string> list = new List<string>(4);
            for (int i = 0; i < Levels.Length; i++)
                if (Levels[i] != 0) list.Add(All[i].Label + "+" + Levels[i]);
            // Example: health 3 and glide 1 give the two labels with +3 and +1, joined by a space.
            // With no levels set, the fixed not-adjusted text is returned.
            return list.Count == 0 ? "未调整" : string.Join(" ", list.ToArray());
        }

        /// <summary>开始游戏后排一个协程，等进了竞技场再补属性</summary>
        internal static void ApplyAfterLoad()
        {
            if (!Any || AdjustPanel.Instance == null) return;
            // The current avatar is captured here, before the scene changes, so ApplyRoutine can
            // tell the arena avatar apart from it.
            AdjustPanel.Instance.StartCoroutine(AdjustPanel.Instance.ApplyRoutine(PlayerAvatar.instance));
        }

        /// <summary>开局时把每级的数值补到每个人身上（走原版联机 RPC，对全队生效）</summary>
        internal static void Apply()
        {
            if (!Any) return;
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    Logx.Msg("[竞技] 不是房主，属性调整由房主那边同步");
                    return;
                }
                List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
                if (players == null || players.Count == 0) return;
                // Baselines are read before TopUpPlayer sends any upgrade, so the stored values
                // reflect only the saved levels that RememberBase subtracts.
                RememberBase(players);
                int n = 0;
                for (int i = 0; i < players.Count; i++)
                {
                    PlayerAvatar p = players[i];
                    // Null avatars and players without a Steam id are skipped and not counted in
                    // n.
                    if (p == null) continue;
                    string id = SemiFunc.PlayerGetSteamID(p);
                    if (string.IsNullOrEmpty(id)) continue;
                    TopUpPlayer(id);
                    n++;
                }
                // Runs after the upgrades are sent, so the local max health and stamina end up at
                // baseline plus target levels.
                ClampLocal();
                Logx.Msg("[竞技] 属性调整已应用给 " + n + " 人：" + Summary());
            }
            catch (Exception e) { Logx.Err("[竞技] 应用属性调整失败: " + e); }
        }

        /// <summary>
        /// 守护：还在竞技场里时每秒给全队补一次等级并校正本人，最多 3600 秒
        /// </summary>
        internal static System.Collections.IEnumerator KeepAlive()
        {
            float elapsed = 0f;
            // elapsed grows by 1 per tick, so the loop runs at most 3600 one-second ticks and
            // stops early once the run leaves the arena. An exception in one tick is logged, and
            // the next tick still runs.
            while (elapsed < 3600f && SemiFunc.RunIsArena())
            {
                yield return new UnityEngine.WaitForSecondsRealtime(1f);
                elapsed += 1f;
                try { TopUpAll(); }
                catch (Exception e) { Logx.Warn("[竞技] 守护属性失败: " + e.Message); }
            }
        }

        /// <summary>
        /// The same pass as Apply, without the player-count log or the outer catch. KeepAlive calls
        /// it every second, and it rereads StatsManager levels each time, so a player found below
        /// target is sent the difference again.
        /// </summary>
        internal static void TopUpAll()
        {
            if (!Any) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return; // 只有房主补
            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            if (players == null) return;
            RememberBase(players);
            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar p = players[i];
                if (p == null) continue;
                string id = SemiFunc.PlayerGetSteamID(p);
                if (string.IsNullOrEmpty(id)) continue;
                TopUpPlayer(id);
            }
            ClampLocal();
        }

        private static void RememberBase(List<PlayerAvatar> players)
        {
            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar p = players[i];
                if (p == null) continue;
                string id = SemiFunc.PlayerGetSteamID(p);
                if (string.IsNullOrEmpty(id)) continue;
                // Only the first reading per player is kept. Error codes (negative) and 0 are not
                // stored, so that player is retried on the next tick.
                // Saved levels are already in the value read, so those up to the target are taken
                // off: ClampLocal adds the target's levels to the baseline.
                if (!BaseHealth.ContainsKey(id))
                {
                    int max = ReadMaxHealth(p);
                    // Example: read max 120, saved health level 1, target 3. The stored base is
                    // 120 - 20*1 = 100, and ClampLocal later aims at 100 + 20*3 = 160.
                    if (max > 0) BaseHealth[id] = max - 20 * Math.Min(SavedLevel(IdxHealth, id), Levels[IdxHealth]);
                }
            }
            // The stamina baseline comes from the local controller only. Other players get stamina
            // only through the upgrade RPC. It waits for the local avatar, whose saved levels are
            // taken off as above.
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            // Stamina uses the same subtraction at 10 per level. EnergyStart 120, saved level 2
            // and target 1 give 120 - 10*1 = 110, and ClampLocal then aims at 110 + 10*1 = 120.
            if (BaseEnergy < 0f && PlayerController.instance != null && local != null)
                BaseEnergy = PlayerController.instance.EnergyStart
                             - 10f * Math.Min(SavedLevel(IdxEnergy, SemiFunc.PlayerGetSteamID(local)), Levels[IdxEnergy]);
        }

        /// <summary>存档里这个人这一项的等级，没有记录为 0</summary>
        private static int SavedLevel(int stat, string id)
        {
            StatsManager s = StatsManager.instance;
            Dictionary<string, int> dict = s != null && id != null ? All[stat].Dict(s) : null;
            int have = 0;
            // A missing StatsManager, a null id, a null dictionary and an absent entry all give 0.
            if (dict != null) dict.TryGetValue(id, out have);
            return have;
        }

        /// <summary>把这个人的各项等级补到目标值，差多少升多少</summary>
        private static void TopUpPlayer(string id)
        {
            StatsManager s = StatsManager.instance;
            PunManager pm = PunManager.instance;
            if (s == null || pm == null) return;
            for (int i = 0; i < All.Length; i++)
            {
                // Levels are only ever raised. Targets of 0 are skipped, and a player already at
                // or above the target gets nothing. Example: want 5 and have 2 send an upgrade of
                // 3.
                int want = Levels[i];
                if (want <= 0) continue;
                Dictionary<string, int> dict = All[i].Dict(s);
                if (dict == null) continue;
                int have;
                dict.TryGetValue(id, out have);
                if (have >= want) continue;
                All[i].Upgrade(pm, id, want - have);
                if (i == IdxHealth || i == IdxEnergy)
                    Logx.Msg("[竞技] 补 " + All[i].Label + " 等级 " + have + " → " + want);
            }
        }

        /// <summary>本人的血量上限和体力随基准 + 等级更新，对不上就拉回去（血量上限是 PlayerHealth 内部字段，反射）</summary>
        private static void ClampLocal()
        {
            try
            {
                PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
                if (local != null && local.playerHealth != null)
                {
                    string id = SemiFunc.PlayerGetSteamID(local);
                    int baseHp;
                    // Without a stored baseline, RememberBase has not yet read a positive max
                    // health, so health is left untouched this pass.
                    if (id != null && BaseHealth.TryGetValue(id, out baseHp))
                    {
                        int want = baseHp + 20 * Levels[IdxHealth];
                        int have = ReadMaxHealth(local);
                        if (have != want)
                        {
                            SetMaxHealth(local, want);
                            Logx.Msg("[竞技] 校准血量上限 " + have + " → " + want);
                        }
                    }
                }
                if (BaseEnergy >= 0f && PlayerController.instance != null)
                {
                    float want = BaseEnergy + 10f * Levels[IdxEnergy];
                    // Approximately avoids rewriting because of float rounding. When a rewrite
                    // does happen, current stamina is also refilled to the new start value.
                    if (!UnityEngine.Mathf.Approximately(PlayerController.instance.EnergyStart, want))
                    {
                        PlayerController.instance.EnergyStart = want;
                        PlayerController.instance.EnergyCurrent = want;
                    }
                }
            }
            catch (Exception e) { Logx.Warn("[竞技] 校准属性失败: " + e.Message); }
        }

        private static void SetMaxHealth(PlayerAvatar a, int value)
        {
            // Looks up the non-public field on each call; if the field is not found, the write is
            // skipped without notice.
            FieldInfo fi = typeof(PlayerHealth).GetField("maxHealth", BindingFlags.NonPublic | BindingFlags.Instance);
            if (fi != null) fi.SetValue(a.playerHealth, value);
        }

        /// <summary>PlayerHealth.maxHealth 是非公开字段，反射读</summary>
        internal static int ReadMaxHealth(PlayerAvatar a)
        {
            try
            {
                if (a == null || a.playerHealth == null) return -1;
                FieldInfo fi = typeof(PlayerHealth).GetField("maxHealth", BindingFlags.NonPublic | BindingFlags.Instance);
                // Returns -1 for a missing avatar or health component, -2 if the field is not
                // found, and -3 if the read or the int cast throws. RememberBase keeps only
                // positive values.
                return fi == null ? -2 : (int)fi.GetValue(a.playerHealth);
            }
            catch { return -3; }
        }
    }
}
