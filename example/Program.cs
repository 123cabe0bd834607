// The host's part: loads the stand-in mods whose GUIDs are on the command line, then the plug-in, as
// BepInEx orders soft dependencies; runs the engine's frames; loads the world and plays the game
// actions read from standard input, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using AdventureBackpacks;
using AutomaticFuel;
using BepInEx;
using BepInEx.Bootstrap;
using ChestNetwork.Plugin;
using InventoryHarmonizer;
using UnityEngine;

internal static class Program
{
    private const float FrameSeconds = 0.02f;
    private const string Usage = "actions: wait SECONDS | build PREFAB | loot PREFAB | give|backpack|network ITEM N | craft ITEM | goblin PREFAB alert|idle|hit|death | world";

    private static void Main(string[] args)
    {
        // Maps each BepInPlugin GUID to its type, over every type in the assembly that holds
        // VSS.VssPlugin; two types carrying one GUID would make ToDictionary throw before anything
        // loads.
        var mods = typeof(VSS.VssPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null)
            .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
        // Arguments load in the order given, and all of them before HarmonizerPlugin, so their
        // Awake patches are applied and their PluginInfos entries exist by the time it is created;
        // an unknown GUID only prints the known ones and is skipped.
        foreach (string guid in args)
            if (mods.TryGetValue(guid, out var mod)) Chainloader.Load(mod);
            else Console.WriteLine("No stand-in mod has the GUID " + guid + "; known: " + string.Join(", ", mods.Keys));
        Chainloader.Load(typeof(HarmonizerPlugin));
        Engine.RunFrame(FrameSeconds); // the clips load
        Engine.RunFrame(FrameSeconds);
        World.LoadWorld();
        Console.WriteLine(Usage);
        // RunFrame is the loop's step, so one frame runs after every line, blank and failed lines
        // included; the end of standard input ends the program.
        for (string line; (line = Console.ReadLine()) != null; Engine.RunFrame(FrameSeconds))
        {
            string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try { if (word.Length > 0) Act(word); }
            catch (Exception e) when (e is IndexOutOfRangeException or FormatException or KeyNotFoundException) { Console.WriteLine(line + ": " + e.Message); }
        }
    }

    private static void Act(string[] word)
    {
        switch (word[0])
        {
            case "wait":
                // The limit is parsed again on every pass, and each pass sleeps 20 ms and then
                // runs a frame: wait 0.05 runs three frames (t = 0, 0.02, 0.04), and zero or a
                // negative time runs none.
                for (float t = 0f; t < float.Parse(word[1], CultureInfo.InvariantCulture); t += FrameSeconds)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(FrameSeconds));
                    Engine.RunFrame(FrameSeconds);
                }
                break;
            case "build":
                var built = World.Build(word[1]);
                // Instantiate names the copy with (Clone) added; ContainerList stays null while
                // AutomaticFuel hasn't seen a world load, and the == true comparison then prints
                // False instead of throwing.
                Console.WriteLine(built.gameObject.name + ": VSS links it: " + VSS.VssStorageScanner.Linked.Contains(built) +
                                  "; AutomaticFuel holds it: " + (AutomaticFuelPlugin.ContainerList?.Contains(built) == true));
                break;
            case "loot":
                var loot = World.Spawn(word[1]);
                Console.WriteLine(loot.gameObject.name + ": VSS links it: " + VSS.VssStorageScanner.Linked.Contains(loot));
                break;
            case "give":
                Player.m_localPlayer.GetInventory().AddItem(word[1], int.Parse(word[2]));
                break;
            case "backpack":
                (AdventureBackpacksPlugin.EquippedBackpack ??= new Inventory()).AddItem(word[1], int.Parse(word[2]));
                break;
            case "network":
                ChestNetworkPlugin.Network.AddItem(word[1], int.Parse(word[2]));
                break;
            case "craft":
                Console.WriteLine("MultiCraft counts " + MultiCraft.Helper.GetAvailableItems(word[1]) + " " + word[1]);
                break;
            case "goblin":
                World.Sound(word[1], word[2]);
                break;
            case "world":
                // Loads a further ZNetScene over the same prefabs, then reads the interval from
                // each goblin prefab as that load left it.
                World.LoadWorld();
                foreach (string goblin in World.Goblins)
                    Console.WriteLine(goblin + " idle interval: " + World.Prefabs[goblin].GetComponent<BaseAI>().m_idleSoundInterval + " s");
                break;
            default:
                Console.WriteLine(Usage);
                break;
        }
    }
}
