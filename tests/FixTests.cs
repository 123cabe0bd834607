/*
 * Tests the fixes the plug-in applies when another mod is loaded: which containers VSS links, what
 * MultiCraft's item count includes, and when a built container enters AutomaticFuel's list. Each
 * test starts from the reset state that HostTest sets up. It loads the named mod types and then
 * checks state those mods expose as statics, along with the console output. The last test shows
 * that a fix whose second mod is absent binds no config and patches nothing.
 */
using System.IO;
using System.Linq;
using AdventureBackpacks;
using AutomaticFuel;
using ChestNetwork.Plugin;
using MultiCraft;
using VSS;
using Xunit;

public class FixTests : HostTest
{
    /// <summary>
    /// VssStorageScanner.Linked holds every container VSS has linked so far.
    /// </summary>
    private static bool Links(Container container) => VssStorageScanner.Linked.Contains(container);

    [Fact]
    public void VssLinksPlayerBuiltModdedContainersOnly()
    {
        Start(null, typeof(VssPlugin));
        World.LoadWorld();
        // A built modded chest must be both linked and Supported; a spawned copy of the same
        // prefab must be neither.
        var built = World.Build("ModChestA");
        Assert.True(Links(built) && VssStorageScanner.Supported(built));
        var loot = World.Spawn("ModChestA");
        Assert.False(Links(loot) || VssStorageScanner.Supported(loot));
        Assert.True(Links(World.Build("piece_chest_wood")));
        // A container whose m_rootObjectOverride points to another object's ZNetView, and a second
        // container, are both registered as prefabs here so that they can be built below.
        World.NewContainer("RootChestA", true).m_rootObjectOverride = new UnityEngine.GameObject().AddComponent<ZNetView>();
        World.NewContainer("CrateA", false);
        // The name is passed as the assertion message, so a failure names the prefab that was
        // wrongly linked.
        foreach (string name in new[] { "Cart", "Karve", "Player_tombstone", "incinerator", "CargoCrate", "RootChestA", "CrateA" })
            Assert.False(Links(World.Build(name)), name);
    }

    [Fact]
    public void VssExtraAndExcludedPrefabs()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // The lists have stray spaces, empty entries and mixed case. RootChestB is linked below
        // despite its root override, and ModChestB is excluded by an upper-case entry. ModChestC
        // appears in both lists and ends up unlinked, so the exclusion wins.
        File.WriteAllText(ConfigPath, "[VSS + modded containers]\nExtraPrefabs = , rootchestb, ModChestC ,\nExcludedPrefabs = MODCHESTB, , modchestc\nLogContainerPrefabs = true\n");
        Start(null, typeof(VssPlugin));
        World.NewContainer("RootChestB", true).m_rootObjectOverride = new UnityEngine.GameObject().AddComponent<ZNetView>();
        Assert.True(Links(World.Build("RootChestB")));
        // Building the same prefab a second time must not log it again; the logging happens once
        // per prefab.
        World.Build("RootChestB");
        Assert.Equal(1, Count("VSS: container prefab 'RootChestB' -> linked"));
        Assert.False(Links(World.Build("ModChestB")));
        Assert.False(Links(World.Build("ModChestC")));
    }

    [Fact]
    public void VssStepsAsideForTheOldBridge()
    {
        Start(null, typeof(VssPlugin), typeof(OldPlugins.VssBridgePlugin));
        Assert.Contains("VSS: the old VSS Container Bridge is installed", Output.ToString());
        // With the old bridge installed, VSS does not link a modded chest that it links otherwise.
        Assert.False(Links(World.Build("ModChestD")));
    }

    [Fact]
    public void MultiCraftCountsChestNetworkDuringTheCallOnly()
    {
        Start(null, typeof(MultiCraftPlugin), typeof(ChestNetworkPlugin));
        World.LocalPlayer.GetInventory().AddItem("Wood", 5);
        ChestNetworkPlugin.Network.AddItem("Wood", 7);
        // 5 Wood in the inventory plus 7 in the chest network gives 12. Afterwards the inventory
        // still counts only its own 5, so the network items are present only during the call.
        Assert.Equal(12, Helper.GetAvailableItems("Wood"));
        Assert.Equal(5, World.LocalPlayer.GetInventory().CountItems("Wood"));
    }

    [Fact]
    public void MultiCraftCountsTheBackpackAndLeavesNoneOfItInTheInventory()
    {
        Start(null, typeof(MultiCraftPlugin), typeof(AdventureBackpacksPlugin));
        World.LocalPlayer.GetInventory().AddItem("Wood", 5);
        // With no backpack equipped, only the 5 Wood in the inventory count, and a warning is
        // logged.
        Assert.Equal(5, Helper.GetAvailableItems("Wood"));
        Assert.Contains("[Warning:IxsazaNite Patches] MultiCraft + AdventureBackpacks: no backpack is equipped", Output.ToString());
        AdventureBackpacksPlugin.EquippedBackpack = new Inventory();
        AdventureBackpacksPlugin.EquippedBackpack.AddItem("Wood", 3);
        // 5 Wood in the inventory plus 3 in the backpack gives 8, and the inventory keeps its
        // single entry.
        Assert.Equal(8, Helper.GetAvailableItems("Wood"));
        Assert.Single(World.LocalPlayer.GetInventory().m_inventory);
    }

    [Fact]
    public void AutomaticFuelHoldsABuiltContainerAtOnceAndOnce()
    {
        Start(null, typeof(AutomaticFuelPlugin));
        // A build before the world loads leaves the list null.
        World.Build("ModChestE");
        Assert.Null(AutomaticFuelPlugin.ContainerList);
        World.LoadWorld();
        var built = World.Build("ModChestE");
        built.GetComponent<Piece>().SetCreator(1L);
        // SetCreator runs after the build and must not add the container a second time.
        Assert.Equal(1, AutomaticFuelPlugin.ContainerList.Count(c => c == built));
    }

    [Fact]
    public void AFixWhoseSecondModIsMissingBindsAndPatchesNothing()
    {
        Start(null, typeof(MultiCraftPlugin));
        Assert.DoesNotContain("MultiCraft", File.ReadAllText(ConfigPath));
        Assert.False(Patched("GetAvailableItems"));
    }
}
