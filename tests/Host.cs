using System.Diagnostics;
using System.IO;
using System.Linq;
using ArenaMode;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in the example's way over a fresh engine and walks the game's menus.</summary>
static class Host
{
    public const string Friend = "76561190000000002";

    /// <summary>Unpatches the last load, starts the engine afresh, loads the plug-in and shows the main menu.</summary>
    public static void Start()
    {
        new Harmony(ArenaPlugin.Guid).UnpatchAll(ArenaPlugin.Guid);
        EngineLoop.Reset();
        Program.Load();
        EngineLoop.Step();
    }

    public static Transform Find(Transform root, string name) =>
        root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    public static void Click(Transform root, string name)
    {
        Find(root, name).GetComponent<Button>().onClick.Invoke();
        EngineLoop.Step();
    }

    /// <summary>Starts afresh, then enters arena mode and hosts: the host's lobby.</summary>
    public static MenuPageLobby HostLobby()
    {
        Start();
        return EnterArenaLobby();
    }

    /// <summary>Enters arena mode from the main menu and hosts, as a player clicks through: the host's lobby.</summary>
    public static MenuPageLobby EnterArenaLobby()
    {
        Click(MenuPageMain.instance.transform, "Menu Button - Arena Mode");
        Object.FindFirstObjectByType<MenuPageRegions>().PickRegion("asia");
        EngineLoop.Step();
        Object.FindFirstObjectByType<MenuPagePassword>().ConfirmButton();
        EngineLoop.Step();
        EngineLoop.Step();
        return MenuPageLobby.instance;
    }

    /// <summary>Starts afresh and opens the lobby in arena mode as a player who joined another's game.</summary>
    public static MenuPageLobby ClientLobby()
    {
        Start();
        ModeState.Active = true;
        Game.IsHost = false;
        MenuManager.instance.PageOpen(MenuPageIndex.Lobby, false);
        EngineLoop.Step();
        return MenuPageLobby.instance;
    }

    /// <summary>Runs the built example with those arguments in a fresh folder; its output, after checking it exits 0.</summary>
    public static string RunExample(string args)
    {
        string dir = Directory.CreateTempSubdirectory("arena").FullName;
        var start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "Example.dll") + " " + args)
        { WorkingDirectory = dir, RedirectStandardOutput = true };
        using Process p = Process.Start(start);
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }
}
