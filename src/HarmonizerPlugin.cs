using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;

namespace InventoryHarmonizer
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("georo.vss", BepInDependency.DependencyFlags.SoftDependency)]                    // Valheim Stackable Storage
    [BepInDependency("jordan.chestnetwork", BepInDependency.DependencyFlags.SoftDependency)]          // ChestNetwork
    [BepInDependency("maximods.valheim.multicraft", BepInDependency.DependencyFlags.SoftDependency)]  // MultiCraft
    [BepInDependency("vapok.mods.adventurebackpacks", BepInDependency.DependencyFlags.SoftDependency)] // AdventureBackpacks
    [BepInDependency("TastyChickenLegs.AutomaticFuel", BepInDependency.DependencyFlags.SoftDependency)] // AutomaticFuel
    [BepInDependency("ixsazanite.goblins", BepInDependency.DependencyFlags.SoftDependency)]          // IxsazaGoblins (old name of the soundpack here)
    public sealed class HarmonizerPlugin : BaseUnityPlugin
    {
        public const string Guid = "ixsazanite.patches";
        public const string Name = "IxsazaNite Patches";
        public const string Version = "1.2.0";

        internal static ManualLogSource Log;

        private FileSystemWatcher _watcher;
        private volatile bool _reloadConfig;
        private DateTime _configWritten;

        private void Awake()
        {
            Log = Logger;
            // Checked before any Bind or Patch, so nothing of this mod is applied while the old
            // one is present.
            if (Loaded(OldGuid))
            {
                // Both mods writing the same config file and running the same patches would
                // clash, so stay off entirely until the old one is removed.
                Log.LogWarning("Inventory Harmonizer (the old name of this mod) is also installed; remove it. IxsazaNite Patches stays inactive until then.");
                return;
            }
            // One Harmony instance under this plugin's Guid owns every patch the features below
            // install.
            var harmony = new Harmony(Guid);
            VssModdedContainers.Apply(Config, harmony);
            MultiCraftChestNetwork.Apply(Config, harmony);
            MultiCraftAdventureBackpacks.Apply(Config, harmony);
            AutomaticFuelNewContainers.Apply(Config, harmony);
            GoblinSoundpack.Apply(this, Config, harmony);

            _watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath));
            // FileSystemWatcher raises events on a worker thread; Config.Reload and Unity calls
            // must stay on the main thread, so the handler only sets a volatile flag.
            _watcher.Changed += (_, __) => _reloadConfig = true; // flag only; reloaded on the main thread.
            // Editors that save by writing a new file, or by renaming one over the old, raise these instead.
            _watcher.Created += (_, __) => _reloadConfig = true;
            _watcher.Renamed += (_, __) => _reloadConfig = true;
            _watcher.EnableRaisingEvents = true;
            // The write time is recorded at startup so the first watcher event after the file is
            // saved can be compared against it.
            _configWritten = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
        }

        private void Update()
        {
            // Only reload when the file's write time actually changed since the last load.
            if (!_reloadConfig) return;
            _reloadConfig = false;
            // Editors and Config saves often raise several Changed events for one write; an
            // unchanged write time skips the duplicate reload.
            if (File.GetLastWriteTimeUtc(Config.ConfigFilePath) == _configWritten) return;
            Config.Reload();
            // Read again after Reload because Reload itself may rewrite the file; storing that
            // time stops it triggering another reload.
            _configWritten = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            Log.LogInfo("Config reloaded.");
        }

        private void OnDestroy()
        {
            if (_watcher != null) _watcher.Dispose();
        }

        private const string OldGuid = "inventoryharmonizer";

        internal static bool Loaded(string guid)
        {
            // True only for plugins the BepInEx chainloader has already registered; the soft
            // dependencies above make sure those load before Awake runs.
            return Chainloader.PluginInfos.ContainsKey(guid);
        }
    }
}
