/*
 * Runs the example program with a command-line flag and checks its console output. InOrder
 * requires the expected log markers in sequence, and ScreenshotsWritten counts the screenshot
 * paths the run reports and checks that each file exists.
 */
using System.IO;
using System.Linq;
using Xunit;

public class SelfTestRuns
{
    /// <summary>Each part appears in the output, after the one before it.</summary>
    static void InOrder(string output, params string[] parts)
    {
        // at is where the next search starts. After each match it moves past that part, so parts
        // must appear in order without overlapping. With output "ab" and parts "a", "b", a is
        // found at 0, at becomes 1, and b is found at 1.
        int at = 0;
        foreach (string part in parts)
        {
            int found = output.IndexOf(part, at, System.StringComparison.Ordinal);
            Assert.True(found >= 0, "missing after position " + at + ": " + part);
            at = found + part.Length;
        }
    }

    static void ScreenshotsWritten(string output, int count)
    {
        // The path is whatever follows the marker. Trim drops a trailing carriage return left by
        // splitting on '\n' alone.
        string[] shots = output.Split('\n').Where(l => l.Contains("[dump] 截图 ")).Select(l => l.Split("[dump] 截图 ")[1].Trim()).ToArray();
        Assert.Equal(count, shots.Length);
        Assert.All(shots, s => Assert.True(File.Exists(s), s));
    }

    [Fact]
    public void TheDumpRunWalksTheMenusAndQuits()
    {
        string output = Host.RunExample("--Arena-Dump");

        InOrder(output, "[dump] levelArena 共 2 个：", "name='Level - Arena Fight'", "name='Level - Arena Race'",
            "[dump] 主菜单（已注入）：", "Menu Button - Arena Mode", "[dump] 已点击竞技模式按钮",
            "[dump] 区域选择页已打开", "[dump] 大厅页（未注入）：", "[dump] 大厅页（注入后）：", "Arena Mode Selector",
            "Mode - Arena", "Mode - Race", "Mode - Adjust",
            "[dump] 模式 Arena → debugLevel=Level - Arena Fight", "[dump] 清空后 debugLevel=null",
            "[dump] 模式 Race → debugLevel=Level - Arena Race", "[dump] 清空后 debugLevel=null",
            "[dump] 已打开调整面板", "arena_lobby.png");
        Assert.DoesNotContain("[dump] 出错", output);
        // The dump run must report exactly three screenshots.
        ScreenshotsWritten(output, 3);
    }

    [Fact]
    public void TheFlowRunStartsAnArenaMatchAndKeepsTheStats()
    {
        string output = Host.RunExample("--arena-flow");

        // The same player-stat line is listed twice, around the respawn marker, so it must be
        // printed again after that step.
        InOrder(output, "[flow] 已点击竞技模式", "[flow] 区域页已打开", "[flow] 已选区域 asia", "[flow] 有密码页，点跳过",
            "[flow] 大厅页 已打开", "[dump] 大厅页（真实场景）：", "Arena Mode Selector",
            "[flow] 已设定属性调整 Health+2 Stamina+2", "[flow] 按下开始游戏（角斗场）",
            "[flow] 开始后关卡 = Level - Arena Fight", "[flow] RunIsArena = True",
            "[flow] 本地玩家：maxHealth=140，体力上限=60", "[flow] 模拟重生：已把上限打回 100",
            "[flow] 本地玩家：maxHealth=140，体力上限=60", "flow_arena.png");
        // The flow run must report exactly two screenshots.
        ScreenshotsWritten(output, 2);
    }
}
