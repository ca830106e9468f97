using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using AILimitCoop;
using AILimitCoop.Game;
using AILimitCoop.Net;
using BepInEx;
using Xunit;

namespace Coop.Tests;

/// <summary>
/// The test process is the Steam user Ann on the Steam stand-in (its managed part and its native library), with Bo and
/// Dee as friends; set before anything in the process asks Steam about itself.
/// </summary>
internal static class SteamUsers
{
    public const ulong Ann = 76561190000000101, Bo = 76561190000000202, Cy = 76561190000000303, Dee = 76561190000000404;
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "coop-tests-" + Environment.ProcessId, "steam");

    [ModuleInitializer]
    internal static void SignIn()
    {
        Set("STEAM_STANDIN_DIR", Dir);
        Set("STEAM_STANDIN_ID", Ann.ToString());
        Set("STEAM_STANDIN_NAME", "Ann");
        Set("STEAM_STANDIN_FRIENDS", Bo + "," + Dee);
        Set("STEAM_STANDIN_PING", "fra=20,ams=25");
    }

    /// <summary>.NET keeps its own copy of the environment; the native library reads the process's.</summary>
    static void Set(string key, string value)
    {
        Environment.SetEnvironmentVariable(key, value);
        setenv(key, value, 1);
    }

    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);
}

/// <summary>
/// Another player's game: a host process signed in to the Steam stand-in as its own user, from its own folder, with
/// the co-op set to Steam and its game public (hosting once its level has loaded, with <c>host</c>); driven by its input
/// lines and read from its output.
/// </summary>
internal sealed class SteamPlayer : IDisposable
{
    readonly Process _process;
    readonly List<string> _output = new();

    public SteamPlayer(string name, ulong id, string friends, string ping, bool host = false, params string[] args)
    {
        var dir = Path.Combine(World.Root, name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.ailimit.coop.cfg"),
            "[General]\nTransport = Steam\nPublicGame = true\nJoinAddress = " + SteamUsers.Ann + "\n");
        var run = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        run.ArgumentList.Add(typeof(Host.GameHost).Assembly.Location);
        foreach (var arg in args) run.ArgumentList.Add(arg);
        run.Environment["STEAM_STANDIN_ID"] = id == 0 ? null : id.ToString();
        run.Environment["STEAM_STANDIN_NAME"] = id == 0 ? null : name;
        run.Environment["STEAM_STANDIN_FRIENDS"] = friends;
        run.Environment["STEAM_STANDIN_PING"] = ping;
        var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        run.Environment["AILIMITCOOP_PORT"] = ((IPEndPoint)probe.Client.LocalEndPoint).Port.ToString();
        probe.Dispose();
        run.Environment["AILIMITCOOP_AUTOHOST"] = host ? "1" : null;
        _process = Process.Start(run);
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Do("level 10101", "frames 5");
    }

    /// <summary>Its input lines; false, so a wait can send them while it isn't done.</summary>
    public bool Do(params string[] lines)
    {
        foreach (var line in lines) _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
        return false;
    }

    public bool Saw(string text) => Count(text) > 0;

    public int Count(string text)
    {
        lock (_output) return _output.Count(l => l.Contains(text));
    }

    public override string ToString()
    {
        lock (_output) return string.Join("\n", _output.Where(l => !SteamTests.Drawn.IsMatch(l)).TakeLast(30));
    }

    /// <summary>What its last frame drew, as the host's `screen` prints it (the line after it marks the end).</summary>
    public string Screen()
    {
        int from;
        lock (_output) from = _output.Count;
        var end = "unknown line: screen-end-" + from;
        Do("screen", end.Substring("unknown line: ".Length));
        var clock = Stopwatch.StartNew();
        while (!Saw(end) && clock.Elapsed.TotalSeconds < 20) Thread.Sleep(20);
        lock (_output) return string.Join("\n", _output.Skip(from).Where(l => SteamTests.Drawn.IsMatch(l)));
    }

    public void Dispose()
    {
        try
        {
            Do("quit");
            if (!_process.WaitForExit(15000)) _process.Kill();
        }
        catch (InvalidOperationException) { }
        catch (IOException) { }
        _process.Dispose();
    }
}

/// <summary>The co-op's Steam jobs, the runtime Plugin.Load created signed in as Ann, the other players host processes.</summary>
public class SteamTests
{
    internal static readonly Regex Drawn = new(@"^\w+ \((-?\d+),(-?\d+) (\d+)x(\d+)\) (.*)$", RegexOptions.Multiline);
    static CoopRuntime Rt => World.Runtime;
    static Session S => Rt.Session;
    static string Screen() => World.Run("screen");

    /// <summary>Runs the runtime's frames until <paramref name="done"/>, for up to <paramref name="seconds"/> of real time.</summary>
    internal static bool Pump(Func<bool> done, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            World.Host.Frames(1);
            Thread.Sleep(5);
        }
        return true;
    }

    /// <summary>The click on <paramref name="label"/> drawn in the line of <paramref name="row"/>'s text, or null while there is none.</summary>
    static string ClickFor(string screen, string row, string label)
    {
        var items = Drawn.Matches(screen).Select(m => (Y: float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
            X: float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), W: float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
            H: float.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture), Text: m.Groups[5].Value.TrimEnd())).ToList();
        var named = items.LastOrDefault(i => i.Text == row);
        var item = items.LastOrDefault(i => i.Text == label && Math.Abs(i.Y - named.Y) < 6);
        return named.Text == null || item.Text == null ? null : FormattableString.Invariant($"click {item.X + item.W / 2} {item.Y + item.H / 2}");
    }

    /// <summary>Clicks <paramref name="label"/> beside <paramref name="row"/> once the runtime, or <paramref name="player"/>, draws it.</summary>
    internal static void Click(string row, string label = null, SteamPlayer player = null)
    {
        string click = null, screen = null;
        Assert.True(Pump(() => (click = ClickFor(screen = player?.Screen() ?? Screen(), row, label ?? row)) != null, 10),
            "no " + (label ?? row) + " beside " + row + ":\n" + screen + "\n" + player);
        if (player != null) player.Do(click, "frames 5");
        else World.Run(click, "frames 2");
    }

    /// <summary>The runtime's menu open on its first page, from whichever page it was left on.</summary>
    internal static void MainPage()
    {
        if (!Rt.MenuVisible) World.Run("key F5", "frames 2");
        for (var i = 0; i < 4 && Screen().Contains(") BACK\n"); i++) Click("BACK");
        Assert.DoesNotContain(") BACK\n", Screen());
    }

    /// <summary>A level loaded, no session, the menu closed, and the co-op's transport set to Steam.</summary>
    static void Fresh()
    {
        if (S.IsActive) { Rt.LeaveSession(); World.Host.Frames(2); }
        if (GameState.CurrentLevelId != 10101) World.Level(10101);
        Rt.MenuVisible = false;
        CoopConfig.Transport.Value = TransportKind.Steam;
        World.Host.Frames(2);
    }

    static void End()
    {
        Rt.MenuVisible = false;
        if (S.IsActive) Rt.LeaveSession();
        CoopConfig.Transport.Value = TransportKind.UDP;
        CoopConfig.PublicGame.Value = false;
        World.Host.Frames(3);
    }

    /// <summary>The runtime hosts over Steam with F6 until its lobby is up.</summary>
    static void HostOverSteam()
    {
        World.Run("key F6", "frames 2");
        Assert.True(S.IsHost && S.Transport is SteamP2PTransport, S.StatusText);
        Assert.True(Pump(() => SteamLobby.Code != null), "no lobby");
    }

    [Fact]
    public void NonFriendsJoinFromTheGameListWaitsOnTheRequestPageUntilAccepted()
    {
        Fresh();
        CoopConfig.PublicGame.Value = true;
        using var cy = new SteamPlayer("Cy", SteamUsers.Cy, "", "ams=50");
        try
        {
            HostOverSteam();
            // Cy finds Ann's game under FIND GAMES and joins it: its lobby lets Cy reach Ann, who asks before letting in.
            Assert.True(Pump(() => cy.Screen().Contains(") FIND GAMES") || cy.Do("key F5", "frames 5")), "Cy's menu didn't open");
            Click("FIND GAMES", player: cy);
            Click("Ann", "JOIN", cy);
            Assert.True(Pump(() => S.JoinRequests.Count == 1), "no join request");
            Assert.Empty(S.Peers);
            Assert.Contains("Someone wants to join.", Screen());
            World.Run("key F5", "frames 2");
            Assert.Contains("wants to join your game. They aren't on your Steam friends list.", Screen());
            Click("ACCEPT");
            Assert.True(Pump(() => S.Peers.Count == 1 && S.Peers[0].SteamId == SteamUsers.Cy), "Cy wasn't let in");
        }
        finally { End(); }
    }

    [Fact]
    public void FriendJoinsStraightInThenTheBanIsKeptAndRefusedAtTheTransport()
    {
        Fresh();
        var bans = Path.Combine(Paths.ConfigPath, "com.ailimit.coop.bans.json");
        try
        {
            HostOverSteam();
            // Bo was invited before his game started (the game's connect argument): he joins through Ann's lobby.
            using var bo = new SteamPlayer("Bo", SteamUsers.Bo, SteamUsers.Ann.ToString(), "fra=30", false, "+coop", SteamUsers.Ann.ToString());
            Assert.True(Pump(() => S.Peers.Count == 1), "Bo didn't join");
            Assert.Equal(SteamUsers.Bo, S.Peers[0].SteamId);
            Assert.Empty(S.JoinRequests);

            MainPage();
            Click("PLAYERS");
            Click("LOCK GAME", "PLAYERS");
            Click("BAN");
            Assert.True(Pump(() => S.Peers.Count == 0 && bo.Saw("rejected: Banned by host")), "Bo wasn't sent away\n" + bo);
            Assert.True(new SteamBanList(bans).Contains(SteamUsers.Bo));

            // Bo joins Ann's Steam id again (F7): the transport drops him, so the session doesn't even answer.
            bo.Do("key F7", "frames 2");
            Assert.True(Pump(() => bo.Count("[Steam] Connecting to Steam id") == 2), "Bo didn't try again\n" + bo);
            Assert.False(Pump(() => S.Peers.Count > 0 || S.JoinRequests.Count > 0 || bo.Count("Join rejected") > 1, 2));
        }
        finally
        {
            End();
            S.SteamBans.Unban(SteamUsers.Bo);
        }
    }

    [Fact]
    public void WithoutSteamTheCoopHostsOverUdp()
    {
        using var nobody = new SteamPlayer("Nobody", 0, "", "", host: true);
        Assert.True(Pump(() => nobody.Saw("[Session] Hosting"), 30), "it didn't host");
        Assert.True(nobody.Saw("[Coop] Steam is not initialised; falling back to UDP."));
        Assert.True(nobody.Saw("[Session] Hosting (UDP)"));
    }
}

/// <summary>Bo, Cy and Dee each host a public game over Steam: Bo and Cy with their ping locations, Dee with none.</summary>
public sealed class SteamHosts : IDisposable
{
    internal readonly SteamPlayer Bo, Cy, Dee;

    public SteamHosts()
    {
        Bo = new SteamPlayer("Bo", SteamUsers.Bo, SteamUsers.Ann.ToString(), "fra=60,lhr=5", host: true);
        Cy = new SteamPlayer("Cy", SteamUsers.Cy, "", "ams=5,waw=20", host: true);
        Dee = new SteamPlayer("Dee", SteamUsers.Dee, SteamUsers.Ann.ToString(), "", host: true);
        var clock = Stopwatch.StartNew();
        while (!new[] { Bo, Cy, Dee }.All(p => p.Saw("[Lobby] the session has a Steam lobby")) && clock.Elapsed.TotalSeconds < 30)
            Thread.Sleep(50);
    }

    public void Dispose()
    {
        Bo.Dispose();
        Cy.Dispose();
        Dee.Dispose();
    }
}

/// <summary>Games hosted by other players, as the runtime finds and joins them.</summary>
public class SteamGameListTests : IClassFixture<SteamHosts>
{
    readonly SteamHosts _hosts;
    static CoopRuntime Rt => World.Runtime;
    static Session S => Rt.Session;
    static string Screen() => World.Run("screen");

    public SteamGameListTests(SteamHosts hosts) => _hosts = hosts;

    /// <summary>The runtime's FIND GAMES page once it lists all three games.</summary>
    static string Games()
    {
        if (Rt.Session.IsActive) { Rt.LeaveSession(); World.Host.Frames(2); }
        if (GameState.CurrentLevelId != 10101) World.Level(10101);
        SteamTests.MainPage();
        SteamTests.Click("FIND GAMES");
        Assert.True(SteamTests.Pump(() => new[] { "Bo", "Cy", "Dee" }.All(n => Screen().Contains(") " + n + "\n"))), "not listed:\n" + Screen());
        return Screen();
    }

    [Fact]
    public void GameListShowsEachGamesPingLowestFirstAndUnknownLast()
    {
        try
        {
            static string[] Rows(string screen) => SteamTests.Drawn.Matches(screen).Select(m => m.Groups[5].Value.TrimEnd())
                .Where(t => t is "Bo" or "Cy" or "Dee" || t.EndsWith(" ms")).ToArray();
            // Ann is at fra 20 ms, ams 25 ms: Cy through ams (30 ms), Bo through fra (80 ms), Dee has no location.
            // More players sort first, and a game Ann has just left counts her until its lobby is next published (over
            // old P2P the host only hears of it through its 20 s timeout), so the list is asked for again until then.
            Assert.True(SteamTests.Pump(() => Rows(Games()).SequenceEqual(new[] { "Cy", "30 ms", "Bo", "80 ms", "Dee" }), 45), Screen());
        }
        finally { Rt.MenuVisible = false; }
    }

    [Fact]
    public void FriendsHostingShowsTheFriendsWhoHostAndNoOneElse()
    {
        try
        {
            if (GameState.CurrentLevelId != 10101) World.Level(10101);
            SteamTests.MainPage();
            // Bo and Dee are Ann's friends and advertise their games; Cy hosts too but isn't a friend.
            Assert.True(SteamTests.Pump(() => Screen().Contains(") Bo\n") && Screen().Contains(") Dee\n")), Screen());
            Assert.Contains(") FRIENDS HOSTING", Screen());
            Assert.DoesNotContain(") Cy\n", Screen());
        }
        finally { Rt.MenuVisible = false; }
    }

    [Fact]
    public void JoinsOverTheNewerNetworkingOrOldP2PWhenItsMessagesDontArrive()
    {
        CoopConfig.Transport.Value = TransportKind.Steam;
        try
        {
            Games();
            SteamTests.Click("Bo", "JOIN");
            Assert.True(SteamTests.Pump(() => S.IsConnected && _hosts.Bo.Saw("(conn 1, newer networking)")), S.StatusText);
            Assert.True(SteamTests.Pump(() => World.Saw("runs through Steam's relays (newer networking, ping 80 ms)")));
            Rt.LeaveSession();

            // Dee has no ping location, so nothing reaches him over the newer networking. The code's wait for an
            // answer passes (the transport's clock moved on) and the join goes over old P2P.
            Games();
            SteamTests.Click("Dee", "JOIN");
            Assert.True(SteamTests.Pump(() => S.Transport is SteamP2PTransport && S.IsActive));
            var transport = (SteamP2PTransport)S.Transport;
            var clock = Stopwatch.StartNew();
            World.Host.Frames(30);
            Assert.False(_hosts.Dee.Saw("new peer Steam id " + SteamUsers.Ann));
            transport.TestClock = () => 16f + (float)clock.Elapsed.TotalSeconds;
            Assert.True(SteamTests.Pump(() => S.IsConnected && _hosts.Dee.Saw("(conn 1, older networking)")), S.StatusText);
            Assert.True(World.Saw("no answer over Steam's newer networking; trying the older one"));
        }
        finally
        {
            Rt.MenuVisible = false;
            if (S.IsActive) Rt.LeaveSession();
            CoopConfig.Transport.Value = TransportKind.UDP;
            World.Host.Frames(3);
        }
    }
}
