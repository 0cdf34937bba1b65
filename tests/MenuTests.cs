/*
 * Drives the main menu, region page and lobby through the Host and EngineLoop helpers and checks
 * what the arena-mode code adds to them: a single entry button at the top of the main menu, a
 * region pick that leads straight to the password page, and a three-button mode row in the host's
 * lobby. Every check finds scene objects by name, so these strings must match the names the menu
 * code gives them. ModeState and AdjustSettings hold static state that the tests set and read, and
 * the last test expects a return to the main menu to reset it.
 */
using System.Linq;
using System.Reflection;
using ArenaMode;
using TMPro;
using UnityEngine;
using Xunit;

public class MenuTests
{
    /// <summary>
    /// The path is looked up again on every read, so checks see the children as they are after
    /// Start or DestroyImmediate. It reads MenuPageMain.instance, so each test calls Host.Start
    /// before using it.
    /// </summary>
    static Transform Buttons => MenuPageMain.instance.transform.Find("LeftTransform/Buttons");

    /// <summary>
    /// Start is non-public, so reflection runs it again on the existing instance without reloading
    /// the menu.
    /// </summary>
    static void RunMainStart() =>
        typeof(MenuPageMain).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(MenuPageMain.instance, null);

    [Fact]
    public void TheEntryButtonIsFirstOnceAndKeepsItsLabel()
    {
        Host.Start();
        // A second of frames passes first, so a later reorder or a duplicate entry would show up
        // in the checks below.
        EngineLoop.RunFor(1f);

        Transform entry = Buttons.GetChild(0);
        Assert.Equal("Menu Button - Arena Mode", entry.name);
        // The search includes inactive objects, so exactly one object anywhere under Buttons may
        // carry the entry's name.
        Assert.Single(Buttons.GetComponentsInChildren<Transform>(true), t => t.name == entry.name);
        Assert.Equal("Arena Mode", entry.GetComponentInChildren<TMP_Text>(true).text);
        // The label is checked both on the shown text and on the button's stored string, so a
        // later refresh cannot change it.
        Assert.Equal("Arena Mode", entry.GetComponent<MenuButton>().buttonTextString);
    }

    [Fact]
    public void TheEntryOpensTheRegionsPageInArenaMode()
    {
        Host.Start();
        Host.Click(Buttons, "Menu Button - Arena Mode");

        Assert.True(ModeState.Active);
        Assert.NotNull(GameObject.Find("Menu Page Regions(Clone)"));
    }

    [Fact]
    public void ARegionPickInArenaModeHostsAtOnce()
    {
        Host.Start();
        Host.Click(Buttons, "Menu Button - Arena Mode");
        GameObject.Find("Menu Page Regions(Clone)").GetComponent<MenuPageRegions>().PickRegion("asia");
        // One frame lets the page switch finish before the test checks which pages exist.
        EngineLoop.Step();

        Assert.NotNull(GameObject.Find("Menu Page Password(Clone)"));
        // Saves, regions and main must all be gone, so the saves page is skipped entirely.
        Assert.Null(GameObject.Find("Menu Page Saves(Clone)"));
        Assert.Null(GameObject.Find("Menu Page Regions(Clone)"));
        Assert.Null(GameObject.Find("Menu Page Main(Clone)"));
    }

    [Fact]
    public void ARegionPickOutsideArenaModeKeepsTheSavePage()
    {
        Host.Start();
        // The ordinary host button makes the same pick outside arena mode for comparison.
        Host.Click(Buttons, "Menu Button - host game");
        GameObject.Find("Menu Page Regions(Clone)").GetComponent<MenuPageRegions>().PickRegion("asia");
        EngineLoop.Step();

        Assert.NotNull(GameObject.Find("Menu Page Saves(Clone)"));
        Assert.Null(GameObject.Find("Menu Page Password(Clone)"));
    }

    [Fact]
    public void TheHostsLobbyShowsTheModeRowRightOfStartAtItsTextHeight()
    {
        MenuPageLobby lobby = Host.HostLobby();
        Transform selector = lobby.transform.Find("Arena Mode Selector");
        // Order matters: the row must hold Arena, then Race, then Adjust.
        Assert.Equal(new[] { "Mode - Arena", "Mode - Race", "Mode - Adjust" },
            Enumerable.Range(0, selector.childCount).Select(i => selector.GetChild(i).name));

        // The row follows the start button while the lobby settles, then stops realigning,
        // whatever the page's pivot.
        lobby.startButton.transform.localPosition = new Vector3(300f, 150f, 0f);
        ((RectTransform)lobby.transform).pivot = new Vector2(0.5f, 0.5f);
        EngineLoop.RunFor(1f);
        var corners = new Vector3[4];
        ((RectTransform)lobby.startButton.transform).GetWorldCorners(corners);
        // GetWorldCorners gives bottom-left, top-left, top-right, bottom-right, so corners[2].x is
        // the start button's right edge.
        float edge = corners[2].x;
        float textY = lobby.startButton.GetComponentInChildren<TMP_Text>(true).transform.position.y;
        for (int i = 0; i < selector.childCount; i++)
        {
            var child = (RectTransform)selector.GetChild(i);
            child.GetWorldCorners(corners);
            // Each button must begin right of the previous right edge, so the row cannot overlap
            // itself or the start button.
            Assert.True(corners[0].x > edge, child.name + " overlaps what is left of it");
            // The button's vertical centre must match the start text's world y to three decimals.
            Assert.Equal(textY, (corners[0].y + corners[2].y) / 2f, 3);
            edge = corners[2].x;
        }
        // An empty component list is how the test checks that realigning has stopped.
        Assert.Empty(selector.GetComponents<MonoBehaviour>());
    }

    [Fact]
    public void ANonHostsLobbyShowsNoModeRow()
    {
        MenuPageLobby lobby = Host.ClientLobby();

        // A non-host has no active start button and so gets no mode row.
        Assert.False(lobby.startButton.gameObject.activeSelf);
        Assert.Null(lobby.transform.Find("Arena Mode Selector"));
    }

    [Fact]
    public void ModeClicksMoveTheGold()
    {
        Transform lobby = Host.HostLobby().transform;
        // Gold marks the selected mode and gray the others.
        Color gold = new Color(1f, 0.85f, 0.05f);
        Color Normal(string name) => Host.Find(lobby, name).GetComponent<MenuButton>().colorNormal;

        Assert.Equal(gold, Normal("Mode - Arena"));
        Host.Click(lobby, "Mode - Race");
        Assert.Equal(FightMode.Race, ModeState.Mode);
        Assert.Equal(gold, Normal("Mode - Race"));
        Assert.Equal(Color.gray, Normal("Mode - Arena"));
        Host.Click(lobby, "Mode - Arena");
        Assert.Equal(FightMode.Arena, ModeState.Mode);
        Assert.Equal(Color.gray, Normal("Mode - Race"));
        Assert.Equal(Color.gray, Normal("Mode - Adjust"));
    }

    [Fact]
    public void LabelsAreChineseUnderAChineseLocale()
    {
        Host.Start();
        // The locale is set before the menu is rebuilt, so the new labels come from it.
        LocalizationManager.instance.ActiveLocale = new Locale("简体中文");
        Game.MainMenu();
        EngineLoop.Step();
        Assert.Equal("竞技模式", Buttons.GetChild(0).GetComponentInChildren<TMP_Text>(true).text);

        Transform selector = Host.EnterArenaLobby().transform.Find("Arena Mode Selector");
        Assert.Equal(new[] { "角斗场", "赛车", "调整" },
            selector.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text));
    }

    [Fact]
    public void MainMenuStartRules()
    {
        // A second Start adds no second entry.
        Host.Start();
        RunMainStart();
        Assert.Single(Buttons.GetComponentsInChildren<MenuButton>(true), b => b.name == "Menu Button - Arena Mode");

        // With no singleplayer button, another menu button is cloned.
        Object.DestroyImmediate(Buttons.Find("Menu Button - Arena Mode").gameObject);
        // With both buttons gone, Start has to clone another menu button for the entry.
        Object.DestroyImmediate(Buttons.Find("Menu Button - singleplayer").gameObject);
        RunMainStart();
        Transform entry = Buttons.GetChild(0);
        Assert.Equal("Menu Button - Arena Mode", entry.name);
        Assert.Equal("Arena Mode", entry.GetComponentInChildren<TMP_Text>(true).text);

        // Going back to the main menu resets the mode and the levels.
        ModeState.Active = true;
        ModeState.Mode = FightMode.Race;
        // One nonzero level makes AdjustSettings.Any true before the reset.
        AdjustSettings.Levels[3] = 4;
        Game.MainMenu();
        EngineLoop.Step();
        Assert.False(ModeState.Active);
        Assert.Equal(FightMode.Arena, ModeState.Mode);
        Assert.False(AdjustSettings.Any);
    }
}
