/*
 * Drives the arena mode through the lobby and the stub game: the adjust panel's rows and bounds,
 * the level chosen for each mode, and the upgrades sent once a run loads. Most tests open a lobby
 * through Host, press menu buttons or set AdjustSettings.Levels, then step the frame loop with
 * RunFor so coroutines and the one-frame-delayed load run. Panel is the list of controls recorded
 * by GUIRecord, read by position. Upgrades are checked both in StatsManager's saved tables and in
 * the spawned players' max health and stamina.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ArenaMode;
using UnityEngine;
using Xunit;

public class MatchTests
{
    /// <summary>
    /// Reached through reflection because maxHealth is not public; the respawn check writes it
    /// directly.
    /// </summary>
    static readonly FieldInfo MaxHealth = typeof(PlayerHealth).GetField("maxHealth", BindingFlags.Instance | BindingFlags.NonPublic);

    static IReadOnlyList<string> Panel => GUIRecord.Controls;

    /// <summary>
    /// Two frames are stepped after the click, and the assertions that follow read the controls as
    /// recorded afterwards.
    /// </summary>
    static void ClickPanel(int index)
    {
        GUIRecord.Click(index);
        EngineLoop.Step();
        EngineLoop.Step();
    }

    static PlayerAvatar Avatar(string steamID) => SemiFunc.PlayerGetAll().Single(a => SemiFunc.PlayerGetSteamID(a) == steamID);

    [Fact]
    public void TheAdjustPanelListsElevenRowsKeptWithinZeroToTen()
    {
        Transform lobby = Host.HostLobby().transform;
        Host.Click(lobby, "Mode - Adjust");

        // Each row takes four controls: its label at 4*i and its value at 4*i+2, with 1 and 3
        // lowering and raising row 0, and 5 and 7 doing so for row 1.
        Assert.Equal(AdjustSettings.All.Select(s => s.En), Enumerable.Range(0, 11).Select(i => Panel[4 * i]));
        // Eleven raises from +0 would reach +11, but the value stops at +10; one lowering then
        // gives +9.
        for (int i = 0; i < 11; i++) ClickPanel(3);
        Assert.Equal("+10", Panel[2]);
        ClickPanel(1);
        Assert.Equal("+9", Panel[2]);
        // Lowering row 1 at +0 leaves it at +0, the lower bound.
        ClickPanel(5);
        Assert.Equal("+0", Panel[6]);
        ClickPanel(7);
        Assert.Equal("+1", Panel[6]);

        // Found by text, as these buttons follow the rows rather than sitting at a fixed index.
        ClickPanel(Panel.ToList().IndexOf("全部清零"));
        Assert.Equal(Enumerable.Repeat("+0", 11), Enumerable.Range(0, 11).Select(i => Panel[4 * i + 2]));
        ClickPanel(Panel.ToList().IndexOf("关闭"));
        Assert.Empty(Panel);
    }

    [Fact]
    public void StartingInRaceModeLoadsTheRaceLevel()
    {
        MenuPageLobby lobby = Host.HostLobby();
        Host.Click(lobby.transform, "Mode - Adjust");
        Host.Click(lobby.transform, "Mode - Race");
        lobby.ButtonStart();

        Assert.Null(ModeState.PeekDebugLevel());
        // RunManager.Load waits one frame before loading, so 0.1 s (five 0.02 s frames) is enough
        // for levelCurrent to be set.
        EngineLoop.RunFor(0.1f);
        Assert.Equal("Level - Arena Race", RunManager.instance.levelCurrent.name);
        Assert.True(SemiFunc.RunIsArena());
        Assert.Empty(Panel);
    }

    [Fact]
    public void AfterTheLoadEveryPlayerIsToppedUpAndThisPlayerKeptThere()
    {
        MenuPageLobby lobby = Host.HostLobby();
        Game.Players.Add(Host.Friend);
        // Index 0 is health, 1 stamina and 5 throw: 2 health levels give 100 + 20 * 2 = 140 max
        // health, and 2 stamina levels give 40 + 10 * 2 = 60.
        AdjustSettings.Levels[0] = 2;
        AdjustSettings.Levels[1] = 2;
        AdjustSettings.Levels[5] = 3;
        lobby.ButtonStart();
        EngineLoop.RunFor(2.5f);

        StatsManager stats = StatsManager.instance;
        foreach (string id in new[] { Game.LocalSteamID, Host.Friend })
        {
            Assert.Equal(2, stats.playerUpgradeHealth[id]);
            Assert.Equal(2, stats.playerUpgradeStamina[id]);
            Assert.Equal(3, stats.playerUpgradeThrow[id]);
            Assert.Equal(140, AdjustSettings.ReadMaxHealth(Avatar(id)));
        }
        // Only the local player gets a PlayerController, so stamina is checked for that player
        // alone.
        Assert.Equal(60f, PlayerController.instance.EnergyStart);

        // A respawn puts max health and stamina back; a second later they are corrected.
        MaxHealth.SetValue(PlayerAvatar.instance.playerHealth, 100);
        PlayerController.instance.EnergyStart = 40f;
        EngineLoop.RunFor(1.1f);
        Assert.Equal(140, AdjustSettings.ReadMaxHealth(PlayerAvatar.instance));
        Assert.Equal(60f, PlayerController.instance.EnergyStart);
        Assert.Equal(60f, PlayerController.instance.EnergyCurrent);
        // The saved level stays 2, so the correction adds no further upgrade.
        Assert.Equal(2, stats.playerUpgradeHealth[Game.LocalSteamID]);
    }

    [Fact]
    public void LevelPickRules()
    {
        Host.Start();
        ModeState.Active = true;
        RunManager rm = RunManager.instance;
        // Index 1 of the stub's arena list is the race level.
        Level race = rm.levelArena[1], pit = new Level("Level - Arena Pit", Level.Status.Arena);

        // Arena takes the first level without "Race" when none is named Arena Fight ...
        rm.levelArena = new List<Level> { race, pit, new Level("Level - Arena Pit 2", Level.Status.Arena) };
        ModeState.Mode = FightMode.Arena;
        Assert.Equal(pit, ModeState.PickLevel(rm));
        // ... but a later exact name still wins.
        rm.levelArena.Add(new Level("Level - Arena Fight", Level.Status.Arena));
        Assert.Equal("Level - Arena Fight", ModeState.PickLevel(rm).name);

        // Race has no fallback: no level, so the game's own choice stays.
        rm.levelArena = new List<Level> { pit };
        ModeState.Mode = FightMode.Race;
        Assert.Null(ModeState.PickLevel(rm));
        ModeState.Apply();
        Assert.Null(rm.debugLevel);
    }

    [Fact]
    public void ANonHostSetsNoLevelAndSendsNoUpgrade()
    {
        MenuPageLobby lobby = Host.ClientLobby();
        AdjustPanel.Open();
        EngineLoop.Step();
        Assert.Contains("只有房主能调整，数值跟随房主", Panel);

        AdjustSettings.Levels[0] = 3;
        lobby.ButtonStart();
        // The run falls back to the game's round robin, which picks levels[0] on the first start.
        Assert.Null(RunManager.instance.debugLevel);
        EngineLoop.RunFor(3f);
        Assert.Equal("Level - Warehouse", RunManager.instance.levelCurrent.name);
        // No upgrade is sent, so max health keeps its default of 100.
        Assert.Empty(StatsManager.instance.playerUpgradeHealth);
        Assert.Equal(100, AdjustSettings.ReadMaxHealth(PlayerAvatar.instance));
    }

    [Fact]
    public void ClearingLeavesALevelThePluginDidNotSet()
    {
        Host.Start();
        RunManager rm = RunManager.instance;
        rm.debugLevel = rm.levels[1];
        MenuManager.instance.PageOpen(MenuPageIndex.Lobby, false);
        MenuPageLobby.instance.ButtonStart();

        // The plugin leaves a debugLevel it did not set, and the run loads that level (levels[1]).
        Assert.Equal(rm.levels[1], rm.debugLevel);
        EngineLoop.RunFor(0.1f);
        Assert.Equal(rm.levels[1], rm.levelCurrent);
    }

    [Fact]
    public void LevelsAreOnlyRaised()
    {
        MenuPageLobby lobby = Host.HostLobby();
        StatsManager.instance.playerUpgradeSpeed[Game.LocalSteamID] = 5;
        StatsManager.instance.playerUpgradeHealth[Game.LocalSteamID] = 1;
        StatsManager.instance.playerUpgradeStamina[Game.LocalSteamID] = 3;
        AdjustSettings.Levels[0] = 2;
        AdjustSettings.Levels[1] = 2;
        AdjustSettings.Levels[2] = 3;
        lobby.ButtonStart();
        EngineLoop.RunFor(2.5f);

        // Speed: saved 5 above a target of 3, so unchanged. Health: saved 1, target 2, so one
        // level is added and max health goes from 120 at spawn to 140.
        Assert.Equal(5, StatsManager.instance.playerUpgradeSpeed[Game.LocalSteamID]);
        Assert.Equal(2, StatsManager.instance.playerUpgradeHealth[Game.LocalSteamID]);
        // Saved levels count toward the target: they are already in the spawned player's values.
        Assert.Equal(140, AdjustSettings.ReadMaxHealth(PlayerAvatar.instance));
        // Stamina was saved at 3, above the target of 2, so nothing is added and EnergyStart stays
        // at 40 + 10 * 3 = 70.
        Assert.Equal(70f, PlayerController.instance.EnergyStart);
    }

    [Fact]
    public void TheTopUpGivesUpAfterAMinuteWithNoArena()
    {
        Host.Start();
        AdjustSettings.Levels[0] = 2;
        MenuManager.instance.PageOpen(MenuPageIndex.Lobby, false);
        MenuPageLobby.instance.ButtonStart();
        EngineLoop.RunFor(61f);
        // The run stays on a non-arena level for 61 s; once the level is switched to an arena
        // level, five more seconds bring no upgrade.
        RunManager.instance.levelCurrent = RunManager.instance.levelArena[0];
        EngineLoop.RunFor(5f);

        Assert.Empty(StatsManager.instance.playerUpgradeHealth);
    }
}
