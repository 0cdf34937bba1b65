// The host's part: loads the plug-in as the mod loader does, boots the stand-in game's main menu
// and runs the engine's frame loop until the game quits or the cap of simulated time passes.
using ArenaMode;
using UnityEngine;

public static class Program
{
    /// <summary>Seconds of simulated time the example runs when nothing quits the game.</summary>
    public const float CapSeconds = 120f;

    public static int Main()
    {
        Load();
        EngineLoop.Run(CapSeconds);
        return 0;
    }

    /// <summary>The mod loader's manager object gets the plug-in, then the game starts at its main menu.</summary>
    public static ArenaPlugin Load()
    {
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        ArenaPlugin plugin = manager.AddComponent<ArenaPlugin>();
        Game.MainMenu();
        return plugin;
    }
}
