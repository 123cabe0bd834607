// Stand-ins for the other game mods that the plug-in mends, written from how the plug-in calls
// them: each is a plug-in of the GUID the plug-in checks, doing its part of the work for real.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace VSS
{
    [BepInPlugin("georo.vss", "VSS", "1.0.0")]
    public class VssPlugin : BaseUnityPlugin
    {
        // A container is judged when it awakes, before SetCreator gives it a creator.
        private void Awake() => new Harmony("georo.vss").Patch(AccessTools.Method(typeof(Container), "Awake"),
            postfix: new HarmonyMethod(typeof(VssContainerAwakePatch), nameof(VssContainerAwakePatch.Postfix)));
    }

    public static class VssStorageScanner
    {
        public static readonly HashSet<Container> Linked = new HashSet<Container>();

        // VSS's own rule: only a vanilla chest, a piece whose prefab name starts with "piece_chest".
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Supported(Container container) =>
            container.GetComponent<Piece>() != null && container.gameObject.name.StartsWith("piece_chest", StringComparison.Ordinal);
    }

    public static class VssContainerAwakePatch
    {
        public static void Postfix(Container __instance)
        {
            if (VssStorageScanner.Supported(__instance)) VssStorageScanner.Linked.Add(__instance);
        }
    }
}

namespace ChestNetwork.Plugin
{
    [BepInPlugin("jordan.chestnetwork", "ChestNetwork", "1.0.0")]
    public class ChestNetworkPlugin : BaseUnityPlugin
    {
        // The items held in the network's chests.
        public static readonly Inventory Network = new Inventory();

        private void Awake() => new Harmony("jordan.chestnetwork").Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.CountItems)),
            postfix: new HarmonyMethod(typeof(Patches.RequirementPatches), nameof(Patches.RequirementPatches.CountItemsPostfix)));
    }
}

namespace ChestNetwork.Plugin.Patches
{
    public static class RequirementPatches
    {
        private static int _openChecks;

        // While a requirement check is open, the game's inventory count adds the network's items.
        public static void CountItemsPostfix(Inventory __instance, string name, ref int __result)
        {
            if (_openChecks > 0 && __instance != ChestNetworkPlugin.Network) __result += ChestNetworkPlugin.Network.CountItems(name);
        }

        public static class CheckScope
        {
            public static void Prefix() => _openChecks++;

            public static Exception Finalizer(Exception __exception)
            {
                _openChecks--;
                return __exception;
            }
        }
    }
}

namespace MultiCraft
{
    [BepInPlugin("maximods.valheim.multicraft", "MultiCraft", "1.0.0")]
    public class MultiCraftPlugin : BaseUnityPlugin { }

    public static class Helper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetAvailableItems(string itemName) => Player.m_localPlayer.GetInventory().CountItems(itemName);
    }
}

namespace AdventureBackpacks
{
    [BepInPlugin("vapok.mods.adventurebackpacks", "AdventureBackpacks", "1.0.0")]
    public class AdventureBackpacksPlugin : BaseUnityPlugin
    {
        // The equipped backpack's contents; null while no backpack is equipped.
        public static Inventory EquippedBackpack;
    }
}

namespace AdventureBackpacks.Features
{
    public static class CraftingContext
    {
        // Puts the equipped backpack's items into the player's inventory grid.
        public static void Enter()
        {
            if (AdventureBackpacksPlugin.EquippedBackpack == null) throw new InvalidOperationException("no backpack is equipped");
            Player.m_localPlayer.GetInventory().m_inventory.AddRange(AdventureBackpacksPlugin.EquippedBackpack.m_inventory);
        }

        // Takes them out again.
        public static void Exit()
        {
            foreach (var item in AdventureBackpacksPlugin.EquippedBackpack.m_inventory)
                Player.m_localPlayer.GetInventory().m_inventory.Remove(item);
        }
    }
}

namespace AutomaticFuel
{
    [BepInPlugin("TastyChickenLegs.AutomaticFuel", "AutomaticFuel", "1.0.0")]
    public class AutomaticFuelPlugin : BaseUnityPlugin
    {
        // Null until the world loads; then the containers collected so far.
        public static List<Container> ContainerList;

        private void Awake() => new Harmony("TastyChickenLegs.AutomaticFuel").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
            postfix: new HarmonyMethod(typeof(AutomaticFuelPlugin), nameof(WorldLoaded)));

        private static void WorldLoaded() => ContainerList = new List<Container>();
    }

    public static class TastyUtils
    {
        public static void AddContainer(Container container, ZNetView nview)
        {
            if (nview != null && nview.IsValid()) AutomaticFuelPlugin.ContainerList.Add(container);
        }
    }
}

// The plug-ins that the plug-in steps aside for: empty, with their GUIDs.
namespace OldPlugins
{
    [BepInPlugin("inventoryharmonizer", "Inventory Harmonizer", "1.0.0")]
    public class InventoryHarmonizerPlugin : BaseUnityPlugin { }

    [BepInPlugin("vssbridge.containers", "VSS Container Bridge", "1.0.0")]
    public class VssBridgePlugin : BaseUnityPlugin { }

    [BepInPlugin("ixsazanite.goblins", "IxsazaGoblins", "1.0.0")]
    public class IxsazaGoblinsPlugin : BaseUnityPlugin { }
}
