// Starts the game with TrioMod as the loader does, in a new world for each test (the engine stand-in is global).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TrioMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class World
{
    /// <summary>A new process, as far as the plug-in can tell: new engine world, no patches, statics back to their start.
    /// The lines are written into the .cfg before the load, as a user sets them.</summary>
    public static Plugin Load(params string[] cfgLines)
    {
        Engine.Reset();
        new Harmony("tests").UnpatchAll(Plugin.Guid);
        typeof(CustomItems).GetField("done", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        PlayerSizeSync.WheelSize = -1f;
        PlayerSizeSync.PauseUntil = 0f;
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "triomod-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        if (cfgLines.Length > 0) File.WriteAllLines(CfgPath, cfgLines);
        var plugin = (Plugin)Chainloader.Load(typeof(Plugin));
        Game.Boot();
        return plugin;
    }

    public static string CfgPath => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

    /// <summary>Everything drawn on screen during the last frame, one string.</summary>
    public static string Screen => string.Join("\n", Engine.Labels);

    public static PlayerAvatar Player(string name) => GameDirector.instance.PlayerList.First(p => p.playerName == name);

    public static void Press(UnityEngine.InputSystem.Key key)
    {
        UnityEngine.InputSystem.Keyboard.current.Press(key);
        Engine.Frame();
    }
}
