/*
 * Lets VSS link containers from other mods that players build, by adding a postfix to VSS's
 * Supported(Container) check that can only turn a false result into true. Apply first checks that
 * VSS is loaded, the fix is enabled, the old bridge is absent and VSS lacks the newer
 * Supported(Container, bool) overload. Only then does it fill the name lists and install the
 * patches. Each prefab's verdict is cached by name, while the creator check runs on every call. A
 * second postfix on Piece.SetCreator calls VSS's own registration, so a newly placed container
 * links without a reload.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace InventoryHarmonizer
{
    internal static class VssModdedContainers
    {
        internal const string VssGuid = "georo.vss";
        private const string OldBridgeGuid = "vssbridge.containers";

        /// <summary>
        /// Names are matched case-insensitively; Evaluate consults Excluded first, so a name in
        /// both lists is never linked.
        /// </summary>
        private static readonly HashSet<string> Extra =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Excluded =
            new(StringComparer.OrdinalIgnoreCase);
        private static ConfigEntry<bool> _logContainers;
        /// <summary>
        /// Per-prefab verdicts from Evaluate, filled lazily and never cleared.
        /// </summary>
        private static readonly Dictionary<string, bool> Cache = new();
        private static MethodInfo _vssRegister;

        internal static void Apply(ConfigFile config, Harmony harmony)
        {
            if (!HarmonizerPlugin.Loaded(VssGuid)) return;
            var enabled = config.Bind("VSS + modded containers", "Enabled", true,
                "Let VSS link standalone containers from other mods that players build with the hammer. " +
                "Carts, ships, graves, the Obliterator and world loot stay excluded.");
            var extra = config.Bind("VSS + modded containers", "ExtraPrefabs", "",
                "Comma-separated prefab names to always link.");
            var excluded = config.Bind("VSS + modded containers", "ExcludedPrefabs", "",
                "Comma-separated prefab names to never link through this fix.");
            _logContainers = config.Bind("VSS + modded containers", "LogContainerPrefabs", false,
                "Log each container prefab this fix evaluates (once per prefab), to find names for the lists above.");
            if (!enabled.Value) return;
            // Running alongside the old bridge would patch the same methods twice.
            if (HarmonizerPlugin.Loaded(OldBridgeGuid))
            {
                HarmonizerPlugin.Log.LogWarning(
                    "VSS: the old VSS Container Bridge is installed; remove it. Skipping this fix to avoid patching twice.");
                return;
            }
            var scanner = AccessTools.TypeByName("VSS.VssStorageScanner");
            // A Supported overload taking (Container, bool) is the signal that VSS handles modded
            // containers natively.
            if (scanner != null && scanner.GetMethod("Supported",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(Container), typeof(bool) }, null) != null)
            {
                HarmonizerPlugin.Log.LogInfo("VSS: this VSS version supports modded containers itself; fix not needed.");
                return;
            }
            var target = AccessTools.Method("VSS.VssStorageScanner:Supported", new[] { typeof(Container) });
            if (target == null)
            {
                HarmonizerPlugin.Log.LogWarning("VSS: VssStorageScanner.Supported(Container) not found; this fix is inactive.");
                return;
            }
            // Lists are parsed only once the target method is confirmed, so a missing VSS method
            // leaves them empty.
            Parse(extra.Value, Extra);
            Parse(excluded.Value, Excluded);
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(VssModdedContainers), nameof(SupportedPostfix)));
            // VSS's Awake postfix is reused as a registration call for containers that already
            // exist when placement finishes.
            _vssRegister = AccessTools.Method("VSS.VssContainerAwakePatch:Postfix", new[] { typeof(Container) });
            var setCreator = AccessTools.Method(typeof(Piece), "SetCreator");
            if (_vssRegister != null && setCreator != null)
                harmony.Patch(setCreator, postfix: new HarmonyMethod(typeof(VssModdedContainers), nameof(SetCreatorPostfix)));
            else
                HarmonizerPlugin.Log.LogWarning("VSS: could not hook piece placement; new modded containers link after the area reloads.");
            HarmonizerPlugin.Log.LogInfo("VSS: modded containers can be linked.");
        }

        private static void SupportedPostfix(Container container, ref bool __result)
        {
            // A container VSS already accepts is left untouched; the patch only widens the set.
            if (__result) return;
            // Wagon containers and containers flagged to auto-destroy when empty are never linked.
            if (container == null || container.m_wagon != null || container.m_autoDestroyEmpty) return;
            var view = container.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab()) : null;
            // Without a scene prefab, the object name is cleaned instead, e.g. "MyChest(Clone)"
            // becomes "MyChest".
            string name = prefab != null ? prefab.name : container.gameObject.name.Replace("(Clone)", "").Trim();
            if (!Cache.TryGetValue(name, out var ok))
            {
                ok = Evaluate(container, view, name);
                Cache[name] = ok;
                if (_logContainers.Value)
                    HarmonizerPlugin.Log.LogInfo("VSS: container prefab '" + name + "' -> " + (ok ? "linked" : "ignored"));
            }
            // The creator check stays outside the cache because it varies per instance: a copy of
            // a linkable prefab with creator 0 is still rejected.
            __result = ok && view.GetZDO().GetLong(ZDOVars.s_creator, 0L) != 0L;
        }

        private static bool Evaluate(Container container, ZNetView view, string name)
        {
            // Excluded wins over Extra, and Extra skips every structural test below.
            if (Excluded.Contains(name)) return false;
            if (Extra.Contains(name)) return true;
            if (container.m_rootObjectOverride != null) return false;
            if (view.GetComponent<Piece>() == null) return false;
            // Ships, tombstones and incinerators are filtered out even when they carry a Piece.
            return view.GetComponent<Ship>() == null && view.GetComponent<TombStone>() == null && view.GetComponent<Incinerator>() == null;
        }

        private static void SetCreatorPostfix(Piece __instance)
        {
            var container = __instance.GetComponent<Container>();
            if (container == null) return;
            // MethodInfo.Invoke wraps a thrown exception in TargetInvocationException, so the
            // inner message is the useful one.
            try { _vssRegister.Invoke(null, new object[] { container }); }
            catch (Exception e) { HarmonizerPlugin.Log.LogWarning("VSS: registration failed: " + (e.InnerException ?? e).Message); }
        }

        private static void Parse(string value, HashSet<string> into)
        {
            if (string.IsNullOrEmpty(value)) return;
            // Blank entries are dropped and each name is trimmed, so " a, ,b " yields {"a", "b"}.
            foreach (var part in value.Split(','))
                if (part.Trim().Length > 0) into.Add(part.Trim());
        }
    }
}
