using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace InventoryHarmonizer
{
    // AutomaticFuel only picks up containers when an area is loaded. A container built while you
    // are in the area is not in its list yet, so it supplies nothing until you leave and re-enter.
    // This is the same kind of bug the VSS and ChestNetwork+MultiCraft fixes address. There is no
    // component event to hook, so this catches the Piece.SetCreator call that a build gives each
    // new piece and runs the existing TastyUtils.AddContainer path.
    internal static class AutomaticFuelNewContainers
    {
        internal const string AutomaticFuelGuid = "TastyChickenLegs.AutomaticFuel";

        private static MethodInfo _addContainer;
        private static FieldInfo _containerList;

        internal static void Apply(ConfigFile config, Harmony harmony)
        {
            if (!HarmonizerPlugin.Loaded(AutomaticFuelGuid)) return;
            var enabled = config.Bind("AutomaticFuel + new containers", "Enabled", true,
                "Let freshly built modded containers supply fuel right away instead of after the area reloads.");
            if (!enabled.Value) return;

            // The lookup names both parameter types so only the two-argument overload matches; a
            // changed signature leaves this null and the fix stays off.
            _addContainer = AccessTools.Method("AutomaticFuel.TastyUtils:AddContainer", new[] { typeof(Container), typeof(ZNetView) });
            var pluginType = AccessTools.TypeByName("AutomaticFuel.AutomaticFuelPlugin");
            _containerList = pluginType != null ? AccessTools.Field(pluginType, "ContainerList") : null;
            var creator = AccessTools.Method(typeof(Piece), nameof(Piece.SetCreator));
            if (_addContainer == null || _containerList == null || creator == null)
            {
                HarmonizerPlugin.Log.LogWarning("AutomaticFuel + new containers: a mod changed internally; this fix is inactive.");
                return;
            }

            harmony.Patch(creator, postfix: new HarmonyMethod(typeof(AutomaticFuelNewContainers), nameof(SetCreatorPostfix)));
            HarmonizerPlugin.Log.LogInfo("AutomaticFuel + new containers: newly built containers supply fuel right away.");
        }

        private static void SetCreatorPostfix(Piece __instance)
        {
            var container = __instance.GetComponent<Container>();
            if (container == null) return;
            // ContainerList is a static field, hence the null target. It is null before the plugin
            // has collected anything, and then nothing is added.
            var list = _containerList.GetValue(null) as List<Container>;
            // Contains guards against SetCreator firing for a container already collected, which
            // would otherwise add it a second time.
            if (list == null || list.Contains(container)) return; // already collected (or no game state yet)
            // Only pieces with a Container component reach here; the ZNetView is looked up on the
            // same object and passed as the second argument.
            _addContainer.Invoke(null, new object[] { container, container.GetComponent<ZNetView>() });
        }
    }
}
