using BepInEx.Configuration;
using HarmonyLib;

namespace InventoryHarmonizer
{
    // Craft-cost checks in MultiCraft don't count ChestNetwork chests on their own. ChestNetwork's
    // RequirementPatches.CheckScope marks a requirement check in progress, so while MultiCraft runs
    // GetAvailableItems, borrow that scope and MultiCraft counts network material too.
    internal static class MultiCraftChestNetwork
    {
        internal const string ChestNetworkGuid = "jordan.chestnetwork";
        internal const string MultiCraftGuid = "maximods.valheim.multicraft";

        internal static void Apply(ConfigFile config, Harmony harmony)
        {
            // Both mods must be installed; otherwise no config entry is created and nothing is
            // patched.
            if (!HarmonizerPlugin.Loaded(ChestNetworkGuid) || !HarmonizerPlugin.Loaded(MultiCraftGuid)) return;
            var enabled = config.Bind("MultiCraft + ChestNetwork", "Enabled", true,
                "Let MultiCraft count materials in ChestNetwork chests when working out how many items you can craft.");
            if (!enabled.Value) return;

            // ChestNetwork's RequirementPatches.CheckScope prefix/finalizer pair brackets a
            // requirement check; reuse it around MultiCraft's call.
            var getAvailable = AccessTools.Method("MultiCraft.Helper:GetAvailableItems", new[] { typeof(string) });
            // AccessTools.Inner handles a null outer type, so one null check below covers both a
            // renamed outer class and a missing CheckScope.
            var checkScope = AccessTools.Inner(AccessTools.TypeByName("ChestNetwork.Plugin.Patches.RequirementPatches"), "CheckScope");
            var prefix = checkScope != null ? AccessTools.Method(checkScope, "Prefix") : null;
            // CheckScope's Finalizer is used as a Harmony finalizer here too, so it runs even when
            // GetAvailableItems throws.
            var finalizer = checkScope != null ? AccessTools.Method(checkScope, "Finalizer") : null;
            if (getAvailable == null || prefix == null || finalizer == null)
            {
                HarmonizerPlugin.Log.LogWarning("MultiCraft + ChestNetwork: a mod changed internally; this fix is inactive.");
                return;
            }
            // MultiCraft's call is synchronous, so the marker is opened and closed within it.
            harmony.Patch(getAvailable, prefix: new HarmonyMethod(prefix), finalizer: new HarmonyMethod(finalizer));
            HarmonizerPlugin.Log.LogInfo("MultiCraft + ChestNetwork: MultiCraft now counts ChestNetwork chests.");
        }
    }
}
