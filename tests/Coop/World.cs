using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using AILimitCoop;
using BepInEx;
using Host;
using UnityEngine;

namespace Coop.Tests;

/// <summary>
/// Both plugins as the chainloader loads them into one host for the whole run: Plugin.Load binds the config, creates the
/// runtime, applies the patches and registers the frame and input drivers; the host's player loop drives them.
/// </summary>
internal static class World
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "coop-tests-" + Environment.ProcessId);
    public static readonly List<string> Logged = new();
    /// <summary>The UDP port the runtime hosts on, free on this machine when the run starts.</summary>
    public static readonly int Port = FreePort();
    public static GameHost Host { get; } = Start();

    static GameHost Start()
    {
        Paths.SetGameRoot(Root);
        Environment.SetEnvironmentVariable("AILIMITCOOP_PORT", Port.ToString());
        BepInEx.Logging.ManualLogSource.Logged += (_, _, line) => { lock (Logged) Logged.Add(line); };
        var host = new GameHost();
        host.Start(GameHost.AllPlugins);
        host.Frames(2);
        return host;
    }

    static int FreePort()
    {
        var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        probe.Dispose();
        return port;
    }

    public static CoopRuntime Runtime
    {
        get
        {
            _ = Host;
            return CoopRuntime.Instance;
        }
    }

    /// <summary>The game loads a level: its root and id, the local player at the origin, the camera and the HUD.</summary>
    public static Player Level(int id)
    {
        Host.Do("level " + id);
        Host.Frames(2);
        return LocalPlayerController._Instance_k__BackingField.MainActor;
    }

    public static string Run(params string[] lines) => string.Concat(lines.Select(Host.Do));

    /// <summary>Runs frames (each also polling <paramref name="others"/>) until <paramref name="done"/> or 600 frames.</summary>
    public static bool Until(Func<bool> done, params Action[] others)
    {
        for (var i = 0; i < 600; i++)
        {
            if (done()) return true;
            Host.Frames(1);
            foreach (var o in others) o();
            System.Threading.Thread.Sleep(1);
        }
        return done();
    }

    public static bool Saw(string text)
    {
        lock (Logged) return Logged.Any(l => l != null && l.Contains(text));
    }
}
