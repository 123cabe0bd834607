using System;
using System.IO;
using System.Linq;
using System.Threading;
using AdventureBackpacks;
using AutomaticFuel;
using BepInEx;
using BepInEx.Bootstrap;
using ChestNetwork.Plugin;
using HarmonyLib;
using InventoryHarmonizer;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Each test starts as the game starts: no Harmony patch, no plug-in, a config folder of its own;
// then the host loads the mods it is given and HarmonizerPlugin, as BepInEx does.
public abstract class HostTest : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    protected readonly StringWriter Output = new StringWriter();
    private readonly TextWriter _console = Console.Out;

    protected HostTest()
    {
        Console.SetOut(Output);
        Reset();
    }

    protected void Reset()
    {
        Engine.Reset();
        new Harmony("tests").UnpatchAll();
        Chainloader.PluginInfos.Clear();
        Paths.ConfigPath = Path.Combine(Dir, "config");
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        World.LocalPlayer.GetInventory().m_inventory.Clear();
        ChestNetworkPlugin.Network.m_inventory.Clear();
        AdventureBackpacksPlugin.EquippedBackpack = null;
        AutomaticFuelPlugin.ContainerList = null;
        Engine.RunFrame(200f); // game time moves past any cooldown an earlier test started
    }

    protected string ConfigPath => Path.Combine(Dir, "config", HarmonizerPlugin.Guid + ".cfg");

    // Mods first, then the plug-in (at its own location when one is given), then frames so clips load.
    protected HarmonizerPlugin Start(string location, params Type[] mods)
    {
        foreach (var mod in mods) Chainloader.Load(mod);
        var plugin = (HarmonizerPlugin)Chainloader.Load(typeof(HarmonizerPlugin), location);
        Engine.RunFrame(0.02f);
        Engine.RunFrame(0.02f);
        return plugin;
    }

    // Whether the plug-in has a patch on a method of that name.
    protected static bool Patched(string method) =>
        Harmony.GetAllPatchedMethods().Any(m => m.Name == method && Harmony.GetPatchInfo(m).Owners.Contains(HarmonizerPlugin.Guid));

    protected int Count(string text) => Output.ToString().Split(text).Length - 1;

    // Saves the .cfg with one value changed, as a player's editor does, and runs frames until the reload.
    protected void EditConfig(string key, string value)
    {
        var lines = File.ReadAllLines(ConfigPath).Select(l => l.StartsWith(key + " =") ? key + " = " + value : l);
        int before = Count("Config reloaded.");
        File.WriteAllLines(ConfigPath, lines.ToArray());
        for (int i = 0; i < 300 && Count("Config reloaded.") == before; i++)
        {
            Thread.Sleep(10);
            Engine.RunFrame(0.01f);
        }
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Engine.Reset();
    }
}
