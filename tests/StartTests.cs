/*
 * Tests the plug-in's start-up: the config sections it binds when no other mod is loaded, how it
 * stays inactive beside its old name, and how a saved config is reloaded exactly once.
 */
using System.IO;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class StartTests : HostTest
{
    [Fact]
    public void WithNoOtherModItBindsTheSoundpackAndNoFix()
    {
        Start(null);
        string config = File.ReadAllText(ConfigPath);
        Assert.Contains("[Goblin soundpack]", config);
        // With no other mod loaded, none of the fix sections are written.
        Assert.DoesNotContain("VSS", config);
        Assert.DoesNotContain("MultiCraft", config);
        Assert.DoesNotContain("AutomaticFuel", config);
        Assert.Contains("[Info:IxsazaNite Patches] Goblin soundpack: active.", Output.ToString());
    }

    [Fact]
    public void WithTheOldPluginItWarnsAndStaysInactive()
    {
        Start(null, typeof(OldPlugins.InventoryHarmonizerPlugin), typeof(VSS.VssPlugin));
        Assert.Contains("[Warning:IxsazaNite Patches] Inventory Harmonizer (the old name of this mod) is also installed", Output.ToString());
        // No "[" in the file means that not a single section was bound.
        Assert.DoesNotContain("[", File.ReadAllText(ConfigPath));
        Assert.False(Patched("Supported") || Patched("Play"));
    }

    [Fact]
    public void ASavedConfigReloadsOnceOnTheMainThread()
    {
        var plugin = Start(null);
        EditConfig("Chance", "0.25");
        Assert.Equal(1, Count("Config reloaded."));
        Assert.Equal(0.25f, plugin.Config.Bind("Goblin soundpack", "Chance", 1f, "").Value);
        // The extra wait and frames check that no second reload follows the first.
        Thread.Sleep(200);
        for (int i = 0; i < 20; i++) Engine.RunFrame(0.02f);
        Assert.Equal(1, Count("Config reloaded."));
    }
}
