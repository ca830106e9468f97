/*
 * Runs one shared test host with only the photo plugin loaded. The static Host property starts it
 * once, points BepInEx at a per-process temp root, collects every log line and sends the plugin's
 * photos to a temp folder. Tests reset state through Fresh or Open and drive the host with text
 * commands through Run.
 */
using System;
using System.IO;
using System.Linq;
using AILimitPhotoMode;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Host;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Photo.Tests;

/// <summary>The photo plugin alone, loaded by the chainloader into one host for the whole run.</summary>
internal static class World
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "photo-tests-" + Environment.ProcessId);
    public static readonly string Photos = Path.Combine(Root, "photos");
    public static readonly System.Collections.Generic.List<string> Logged = new();
    public static GameHost Host { get; } = Start();

    static GameHost Start()
    {
        Paths.SetGameRoot(Root);
        BepInEx.Logging.ManualLogSource.Logged += (_, _, line) => { lock (Logged) Logged.Add(line); };
        var host = new GameHost();
        host.Start(new[] { "AILimitPhotoMode" });
        // This runs after Start because the config entry only exists once the chainloader has
        // loaded the plugin.
        Entry<string>("Photos", "Folder").Value = Photos;
        return host;
    }

    public static ConfigEntry<T> Entry<T>(string section, string key)
    {
        var plugin = (BasePlugin)IL2CPPChainloader.Instance.Plugins["com.ailimit.photomode"].Instance;
        Assert.True(plugin.Config.TryGetEntry<T>(section, key, out var entry));
        return entry;
    }

    /// <summary>A fresh level, photo mode closed, the clock at normal speed and no pad.</summary>
    public static GameHost Fresh(int level = 10101)
    {
        // Every test shares one host, so photo mode, the pad and the time scale are reset before
        // the level loads.
        PhotoModeApi.Exit("test");
        Gamepad.current = null;
        Time.timeScale = 1f;
        Host.Do("level " + level);
        Host.Frames(2);
        return Host;
    }

    public static GameHost Open()
    {
        var host = Fresh();
        host.Do("key F10");
        host.Frames(1);
        // The test fails here if pressing F10 did not activate photo mode.
        Assert.True(PhotoModeApi.Active);
        return host;
    }

    public static string Run(params string[] lines)
    {
        var output = "";
        foreach (var line in lines) output += Host.Do(line);
        return output;
    }

    /// <summary>
    /// Single throws unless exactly one instance exists, so a stray duplicate fails the test.
    /// </summary>
    public static Camera Camera => UnityEngine.Object.FindObjectsOfType<Camera>().Single();
    public static Player Player => UnityEngine.Object.FindObjectsOfType<Player>().Single();
}
