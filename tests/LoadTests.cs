/*
 * Checks the plugin's loading: after Host.Start exactly four menu methods are patched, and after a
 * scene change the adjust panel holder survives while the cloned main menu page and any self-test
 * object are gone; an empty flag prints the load line and no dump or flow output.
 */
using System.Linq;
using ArenaMode;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadingPatchesTheFourMenuMethodsAndKeepsThePanelAcrossScenes()
    {
        Host.Start();

        var patched = new Harmony(ArenaPlugin.Guid).GetPatchedMethods()
            .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
        Assert.Equal(new[] { "MenuPageLobby.ButtonStart", "MenuPageLobby.Start", "MenuPageMain.Start", "MenuPageRegions.PickRegion" }, patched);

        SceneManager.LoadScene("Level - Warehouse");
        GameObject holder = GameObject.Find("ArenaModeAdjustPanel");
        Assert.NotNull(holder.GetComponent<AdjustPanel>());
        Assert.Null(GameObject.Find("Menu Page Main(Clone)"));
        Assert.Null(GameObject.Find("ArenaModeSelfTest"));
    }

    [Fact]
    public void WithoutAFlagNoSelfTestRuns()
    {
        string output = Host.RunExample("");

        Assert.Contains("Arena Mode v1.0.2 已加载", output);
        Assert.DoesNotContain("[dump]", output);
        Assert.DoesNotContain("[flow]", output);
    }
}
