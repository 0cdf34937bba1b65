// Stand-in for the host game's menus: its managers, menu pages and buttons, the host flow
// (regions, password, lobby) and its language setting. Global namespace, as the game has them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public enum MenuPageIndex { Main, Regions, Saves, Password, Lobby, Settings, Customize }

/// <summary>Starts the game at its main menu, making its managers on the first boot; a run goes back to the main menu the same way.</summary>
public static class Game
{
    public const string LocalSteamID = "76561190000000001";

    /// <summary>Whether this player may run the game: singleplayer or the host of a multiplayer game.</summary>
    public static bool IsHost = true;

    /// <summary>The steam IDs of the players in the game, this player first.</summary>
    public static readonly List<string> Players = new List<string>();

    public static void MainMenu()
    {
        if (MenuManager.instance == null)
        {
            var managers = new GameObject("Game Managers");
            Object.DontDestroyOnLoad(managers);
            managers.AddComponent<MenuManager>();
            managers.AddComponent<RunManager>();
            managers.AddComponent<StatsManager>();
            managers.AddComponent<PunManager>();
            managers.AddComponent<LocalizationManager>();
        }
        SceneManager.LoadScene("Main Menu");
        RunManager.instance.levelCurrent = null;
        IsHost = true;
        Players.Clear();
        Players.Add(LocalSteamID);
        MenuManager.instance.PageOpen(MenuPageIndex.Main, false);
    }
}

public class Locale
{
    public string NativeName;
    public Locale(string nativeName) { NativeName = nativeName; }
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public Locale ActiveLocale = new Locale("English");
    void Awake() { instance = this; }
}

/// <summary>Writes the localized label into its text when it starts.</summary>
public class LocalizeChangedUI : MonoBehaviour
{
    public string label;
    void Start() { GetComponent<TMP_Text>().text = label; }
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    readonly List<MenuPage> pages = new List<MenuPage>();

    void Awake() { instance = this; }

    /// <summary>Builds the page as its prefab would be instantiated.</summary>
    public MenuPage PageOpen(MenuPageIndex menuPageIndex, bool addedPageOnTop)
    {
        var go = new GameObject("Menu Page " + menuPageIndex + "(Clone)", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.pivot = Vector2.zero;
        rt.sizeDelta = new Vector2(Screen.width, Screen.height);
        MenuPage page = go.AddComponent<MenuPage>();
        if (menuPageIndex == MenuPageIndex.Main) go.AddComponent<MenuPageMain>();
        if (menuPageIndex == MenuPageIndex.Regions) go.AddComponent<MenuPageRegions>();
        if (menuPageIndex == MenuPageIndex.Password) go.AddComponent<MenuPagePassword>();
        if (menuPageIndex == MenuPageIndex.Lobby) go.AddComponent<MenuPageLobby>();
        pages.Add(page);
        return page;
    }

    public void PageCloseAll()
    {
        foreach (MenuPage page in pages) Destroy(page.gameObject);
        pages.Clear();
    }
}

public class MenuPage : MonoBehaviour
{
    /// <summary>A menu button as the game's: its page's handler as a persistent listener, and a localized text.</summary>
    internal static RectTransform MakeButton(Transform parent, string name, string label, MonoBehaviour handler, string method, Vector2 position)
    {
        var go = new GameObject("Menu Button - " + name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.localPosition = position;
        go.AddComponent<Button>().onClick.AddPersistentListener(handler, method);
        MenuButton button = go.AddComponent<MenuButton>();
        button.buttonTextString = label;
        button.MenuID = name;
        go.AddComponent<MenuButtonPopUp>();
        var text = new GameObject("ButtonText", typeof(RectTransform));
        text.transform.SetParent(rt, false);
        text.AddComponent<TextMeshProUGUI>();
        text.AddComponent<LocalizeChangedUI>().label = label;
        button.ResizeToText();
        return rt;
    }
}

public class MenuButton : MonoBehaviour
{
    public string buttonTextString;
    public string MenuID;
    public Color colorNormal = Color.white, colorHover = Color.white, colorClick = Color.white;

    /// <summary>Sets the button's width from its text, 14 a character and 20 of margin.</summary>
    public void ResizeToText()
    {
        var rt = (RectTransform)transform;
        rt.sizeDelta = new Vector2((buttonTextString ?? "").Length * 14f + 20f, 40f);
    }
}

/// <summary>The button's pop-up animation; nothing is animated here.</summary>
public class MenuButtonPopUp : MonoBehaviour { }

public class MenuPageMain : MonoBehaviour
{
    public static MenuPageMain instance;

    void Awake()
    {
        instance = this;
        var left = new GameObject("LeftTransform", typeof(RectTransform)).transform;
        left.SetParent(transform, false);
        var buttons = new GameObject("Buttons", typeof(RectTransform)).transform;
        buttons.SetParent(left, false);
        buttons.localPosition = new Vector2(200f, 400f);
        MenuPage.MakeButton(buttons, "singleplayer", "Singleplayer", this, nameof(ButtonEventSinglePlayer), new Vector2(0f, 200f));
        MenuPage.MakeButton(buttons, "host game", "Host Game", this, nameof(ButtonEventHostGame), new Vector2(0f, 140f));
        MenuPage.MakeButton(buttons, "quit", "Quit", this, nameof(ButtonEventQuit), new Vector2(0f, 80f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    public void ButtonEventSinglePlayer() => MenuManager.instance.PageOpen(MenuPageIndex.Saves, false);
    public void ButtonEventHostGame() => MenuManager.instance.PageOpen(MenuPageIndex.Regions, false);
    public void ButtonEventQuit() => Application.Quit();
}

public class MenuPageRegions : MonoBehaviour
{
    /// <summary>The game's next step after a region: the save page.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickRegion(string region) => MenuManager.instance.PageOpen(MenuPageIndex.Saves, false);
}

public class MenuPagePassword : MonoBehaviour
{
    /// <summary>No password is asked for here, so confirming opens the lobby.</summary>
    public void ConfirmButton()
    {
        MenuManager.instance.PageCloseAll();
        MenuManager.instance.PageOpen(MenuPageIndex.Lobby, false);
    }
}

public class MenuPageLobby : MonoBehaviour
{
    public static MenuPageLobby instance;
    public MenuButton startButton;

    void Awake()
    {
        instance = this;
        startButton = MenuPage.MakeButton(transform, "Start", "Start Game", this, nameof(ButtonStart), new Vector2(160f, 120f)).GetComponent<MenuButton>();
        MenuPage.MakeButton(transform, "Settings", "Settings", this, nameof(ButtonSettings), new Vector2(160f, 180f));
        MenuPage.MakeButton(transform, "Customize", "Customize", this, nameof(ButtonCustomize), new Vector2(160f, 240f));
        MenuPage.MakeButton(transform, "Leave", "Leave", this, nameof(ButtonLeave), new Vector2(160f, 300f));
    }

    /// <summary>Only the host starts the game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { startButton.gameObject.SetActive(SemiFunc.IsMasterClientOrSingleplayer()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonStart() => RunManager.instance.StartRun();

    public void ButtonSettings() => MenuManager.instance.PageOpen(MenuPageIndex.Settings, false);
    public void ButtonCustomize() => MenuManager.instance.PageOpen(MenuPageIndex.Customize, false);
    public void ButtonLeave() => Game.MainMenu();
}
