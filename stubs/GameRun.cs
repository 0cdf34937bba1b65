// Stand-in for the host game's run and players: its levels and level loading, the players'
// avatars, health and stamina, the saved upgrade tables and the upgrade calls the game sends
// over the network (applied here directly). Global namespace, as the game has them.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// RunManager.StartRun takes debugLevel when it is set and otherwise goes through the two normal
/// levels in turn (Warehouse, then Mansion, then Warehouse again). Its coroutine waits one frame,
/// loads the level's scene, sets levelCurrent and spawns an avatar for each steam ID in
/// Game.Players, adding 20 max health per saved health level. Only the local player's avatar also
/// gets a PlayerController, with 10 more starting energy per saved stamina level. PunManager's
/// calls add levels to StatsManager's tables and raise health or energy on avatars that have
/// already spawned.
/// </summary>
public class Level : Object
{
    public enum Status { Normal, Arena }

    public Status status;

    public Level(string name, Status status)
    {
        this.name = name;
        this.status = status;
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels;
    public List<Level> levelArena;
    public Level levelCurrent;
    public Level debugLevel;
    int levelsStarted;

    void Awake()
    {
        instance = this;
        levels = new List<Level> { new Level("Level - Warehouse", Level.Status.Normal), new Level("Level - Mansion", Level.Status.Normal) };
        levelArena = new List<Level> { new Level("Level - Arena Fight", Level.Status.Arena), new Level("Level - Arena Race", Level.Status.Arena) };
    }

    /// <summary>
    /// Picks the next level now, debugLevel when set, and loads it on a later frame, its players
    /// spawning with their saved health and stamina upgrades.
    /// </summary>
    internal void StartRun()
    {
        Level next = debugLevel != null ? debugLevel : levels[levelsStarted++ % levels.Count];
        StartCoroutine(Load(next));
    }

    IEnumerator Load(Level level)
    {
        yield return null;
        SceneManager.LoadScene(level.name);
        levelCurrent = level;
        foreach (string steamID in Game.Players)
        {
            var go = new GameObject("Player Avatar");
            PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
            avatar.steamID = steamID;
            avatar.playerHealth = go.AddComponent<PlayerHealth>();
            StatsManager.instance.playerUpgradeHealth.TryGetValue(steamID, out int health);
            avatar.playerHealth.maxHealth += 20 * health;
            if (steamID != Game.LocalSteamID) continue;
            PlayerAvatar.instance = avatar;
            StatsManager.instance.playerUpgradeStamina.TryGetValue(steamID, out int stamina);
            go.AddComponent<PlayerController>().EnergyStart += 10f * stamina;
        }
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> all = new List<PlayerAvatar>();
    public PlayerHealth playerHealth;
    internal string steamID;

    void Awake() { all.Add(this); }
}

public class PlayerHealth : MonoBehaviour
{
    internal int maxHealth = 100;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;

    void Awake() { instance = this; }
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => Game.IsHost;

    public static bool RunIsArena()
    {
        RunManager rm = RunManager.instance;
        return rm != null && rm.levelCurrent != null && rm.levelArena.Contains(rm.levelCurrent);
    }

    public static List<PlayerAvatar> PlayerGetAll()
    {
        PlayerAvatar.all.RemoveAll(a => a == null);
        return new List<PlayerAvatar>(PlayerAvatar.all);
    }

    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;

    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;

    /// <summary>Makes this player the host of a new game and asks for its password.</summary>
    public static void MenuActionHostGame(string saveFileName, List<string> saveFileBackups)
    {
        Game.IsHost = true;
        MenuManager.instance.PageOpen(MenuPageIndex.Password, false);
    }
}

/// <summary>The saved upgrade levels, by steam ID.</summary>
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeThrow = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeRange = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeLaunch = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleClimb = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleWings = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeCrouchRest = new Dictionary<string, int>();

    void Awake() { instance = this; }
}

/// <summary>The upgrade calls: each adds levels to the player's table and returns the new level.</summary>
public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    void Awake() { instance = this; }

    static int Add(Dictionary<string, int> table, string steamID, int levels)
    {
        table.TryGetValue(steamID, out int have);
        return table[steamID] = have + levels;
    }

    static StatsManager Stats => StatsManager.instance;

    /// <summary>Also raises that player's max health by 20 a level.</summary>
    public int UpgradePlayerHealth(string steamID, int levels)
    {
        foreach (PlayerAvatar a in SemiFunc.PlayerGetAll())
            if (a.steamID == steamID) a.playerHealth.maxHealth += 20 * levels;
        return Add(Stats.playerUpgradeHealth, steamID, levels);
    }

    /// <summary>Also raises this player's stamina by 10 a level.</summary>
    public int UpgradePlayerEnergy(string steamID, int levels)
    {
        if (steamID == Game.LocalSteamID && PlayerController.instance != null) PlayerController.instance.EnergyStart += 10f * levels;
        return Add(Stats.playerUpgradeStamina, steamID, levels);
    }

    public int UpgradePlayerSprintSpeed(string steamID, int levels) => Add(Stats.playerUpgradeSpeed, steamID, levels);
    public int UpgradePlayerExtraJump(string steamID, int levels) => Add(Stats.playerUpgradeExtraJump, steamID, levels);
    public int UpgradePlayerGrabStrength(string steamID, int levels) => Add(Stats.playerUpgradeStrength, steamID, levels);
    public int UpgradePlayerThrowStrength(string steamID, int levels) => Add(Stats.playerUpgradeThrow, steamID, levels);
    public int UpgradePlayerGrabRange(string steamID, int levels) => Add(Stats.playerUpgradeRange, steamID, levels);
    public int UpgradePlayerTumbleLaunch(string steamID, int levels) => Add(Stats.playerUpgradeLaunch, steamID, levels);
    public int UpgradePlayerTumbleClimb(string steamID, int levels) => Add(Stats.playerUpgradeTumbleClimb, steamID, levels);
    public int UpgradePlayerTumbleWings(string steamID, int levels) => Add(Stats.playerUpgradeTumbleWings, steamID, levels);
    public int UpgradePlayerCrouchRest(string steamID, int levels) => Add(Stats.playerUpgradeCrouchRest, steamID, levels);
}
