using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace InventoryHarmonizer
{
    // MultiCraft's GetAvailableItems does not see the contents of an AdventureBackpacks backpack,
    // so MultiCraft thinks you have no materials. AdventureBackpacks' CraftingContext.Enter makes
    // the backpack items visible and Exit removes them again, so bracketing MultiCraft's
    // GetAvailableItems with Enter/Exit makes it count the backpack.
    internal static class MultiCraftAdventureBackpacks
    {
        internal const string AdventureBackpacksGuid = "vapok.mods.adventurebackpacks";

        private static MethodInfo _enter, _exit;

        internal static void Apply(ConfigFile config, Harmony harmony)
        {
            // Both mods must be present: one provides the method being patched and the other the
            // Enter/Exit pair.
            if (!HarmonizerPlugin.Loaded(AdventureBackpacksGuid) || !HarmonizerPlugin.Loaded(MultiCraftChestNetwork.MultiCraftGuid)) return;
            var enabled = config.Bind("MultiCraft + AdventureBackpacks", "Enabled", true,
                "Let MultiCraft count materials in your equipped backpack when working out how many items you can craft.");
            if (!enabled.Value) return;

            var getAvailable = AccessTools.Method("MultiCraft.Helper:GetAvailableItems", new[] { typeof(string) });
            var context = AccessTools.TypeByName("AdventureBackpacks.Features.CraftingContext");
            // Only the parameterless static overloads are accepted, so they can be invoked with
            // null target and no arguments.
            _enter = context != null ? context.GetMethod("Enter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null) : null;
            _exit = context != null ? context.GetMethod("Exit", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null) : null;
            if (getAvailable == null || _enter == null || _exit == null)
            {
                HarmonizerPlugin.Log.LogWarning("MultiCraft + AdventureBackpacks: a mod changed internally; this fix is inactive.");
                return;
            }

            // Pair the Exit with its Enter (in a finalizer) so a throwing Enter doesn't
            // unbalance it and leave the backpack items stuck in the grid for this process.
            harmony.Patch(getAvailable, prefix: new HarmonyMethod(typeof(MultiCraftAdventureBackpacks), nameof(Prefix)),
                finalizer: new HarmonyMethod(typeof(MultiCraftAdventureBackpacks), nameof(Finalizer)));
            HarmonizerPlugin.Log.LogInfo("MultiCraft + AdventureBackpacks: MultiCraft now counts backpack contents.");
        }

        private static void Prefix(out bool __state)
        {
            // __state starts false so that if Enter throws, the finalizer knows there is nothing
            // to exit.
            __state = false;
            try
            {
                _enter.Invoke(null, null);
                __state = true;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so MultiCraft still runs, just without
                // backpack items.
                HarmonizerPlugin.Log.LogWarning("MultiCraft + AdventureBackpacks: " + (ex.InnerException ?? ex).Message);
            }
        }

        private static Exception Finalizer(bool __state, Exception __exception)
        {
            // Runs whether GetAvailableItems returned normally or threw, so every successful Enter
            // gets exactly one Exit.
            if (__state) _exit.Invoke(null, null);
            return __exception; // keep the error MultiCraft's own handler reports
        }
    }
}
