using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AILimitCoop;
using AILimitCoop.Game;
using AILimitCoop.Net;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Xunit;

namespace Coop.Tests;

/// <summary>
/// The co-op's jobs as a player meets them: the runtime Plugin.Load created in the host (World), driven by its
/// player loop and input lines, with a second side as a Session over UDP on loopback.
/// </summary>
public class RuntimeTests
{
    static CoopRuntime Rt => World.Runtime;
    static Session S => Rt.Session;

    static void Key(string key) => World.Run("key " + key, "frames 2");
    static string Screen() => World.Run("screen");

    /// <summary>Clicks the centre of the text drawn with exactly <paramref name="label"/> (the last one drawn).</summary>
    static void Click(string label)
    {
        var m = Regex.Matches(Screen(), @"^\w+ \((-?\d+),(-?\d+) (\d+)x(\d+)\) (.*)$", RegexOptions.Multiline)
            .LastOrDefault(x => x.Groups[5].Value.TrimEnd() == label);
        Assert.True(m != null, "no '" + label + "' on screen:\n" + Screen());
        float G(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        World.Run(FormattableString.Invariant($"click {G(1) + G(3) / 2} {G(2) + G(4) / 2}"), "frames 2");
    }

    /// <summary>Opens the menu page under <paramref name="button"/> unless <paramref name="shows"/> is already on screen.</summary>
    static void Page(string button, string shows)
    {
        if (!Rt.MenuVisible) Key("F5");
        if (!Screen().Contains(shows)) Click(button);
        Assert.Contains(shows, Screen());
    }

    static void Pump(Func<bool> done, params Session[] others) => Pump(done, 4, others);

    /// <summary>Up to <paramref name="rounds"/> times 600 frames; loss is measured over pings in real time.</summary>
    static void Pump(Func<bool> done, int rounds, params Session[] others)
    {
        var ok = false;
        for (var i = 0; i < rounds && !ok; i++) ok = World.Until(done, others.Select(o => (Action)o.Poll).ToArray());
        Assert.True(ok, "timed out\n" + Screen());
    }

    /// <summary>A level loaded, no session, the menu closed; then F6 hosts.</summary>
    static void Fresh(bool host = false)
    {
        if (S.IsActive) { Rt.LeaveSession(); World.Host.Frames(2); }
        if (GameState.CurrentLevelId != 10101) World.Level(10101);
        Rt.MenuVisible = false;
        World.Host.Frames(2);
        if (!host) return;
        Key("F6");
        Assert.True(S.IsHost, S.StatusText);
    }

    static Session Guest(string name, bool wait = true)
    {
        var g = new Session { LocalName = name };
        Assert.True(g.Join(new UdpTransport(), "127.0.0.1:" + World.Port, 7777));
        if (wait) Pump(() => g.State != SessionState.Connecting, g);
        return g;
    }

    static Session Hosting(out int port)
    {
        var h = new Session { LocalName = "Remote Host", MaxPlayers = 4 };
        var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        port = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint).Port;
        probe.Dispose();
        Assert.True(h.Host(new UdpTransport(), port), h.StatusText);
        return h;
    }

    static void End(params Session[] others)
    {
        foreach (var o in others) o?.Leave();
        if (S.IsActive) Rt.LeaveSession();
        World.Host.Frames(3);
    }

    [Fact]
    public void StartLoadsCoopFirstBindsConfigPatchesAndDrivesTheFrame()
    {
        _ = World.Host;
        var plugins = IL2CPPChainloader.Instance.Plugins;
        Assert.True(plugins.ContainsKey(Plugin.Guid) && plugins.ContainsKey("com.ailimit.photomode"));
        Assert.True(World.Logged.FindIndex(l => l.Contains("Loading [" + Plugin.Name)) < World.Logged.FindIndex(l => l.Contains("Loading [" + AILimitPhotoMode.Plugin.Name)));
        Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "com.ailimit.coop.cfg")));
        Assert.Matches(@"\[Hooks\] [1-9]\d* patches applied, 0 failed", string.Join("\n", World.Logged));
        Assert.True(World.Saw("[Menu input] ready") && World.Saw(Plugin.Name + " loaded. Keys: F5 menu"));
        // The photo plugin runs hosted: the co-op's bridge found it.
        Assert.True(World.Saw("[Photo mode] run by another mod") && World.Saw("[Photo mode] " + AILimitPhotoMode.Plugin.Name + " running"));
        Fresh();
        // Update runs each frame (it tracks the level the host loaded) and the overlay draws.
        Assert.True(Rt.GameActive);
        Assert.Equal(10101, Rt.LevelId);
        Assert.True(World.Saw("[Coop] first Update") && World.Saw("[Coop] first OnGUI"));
        Key("F5");
        Assert.True(Rt.MenuVisible);
        Assert.Contains("CO-OP", Screen());
        Key("F5");
        Assert.DoesNotContain("CO-OP", Screen());
    }

    [Fact]
    public void HostWithF6JoinWithF7AndLeaveWithF8Twice()
    {
        Fresh(host: true);
        var ann = Guest("Ann");
        try
        {
            // The handshake: the guest learns the host's name and the runtime shows the newcomer.
            Assert.True(ann.IsConnected, ann.StatusText);
            Pump(() => ann.GetPeer(0) != null, ann);
            Assert.Equal(CoopConfig.EffectivePlayerName, ann.GetPeer(0).Name);
            Pump(() => Screen().Contains("Ann joined the party"), ann);
            // The guest leaves: the runtime tells it.
            ann.Leave();
            Pump(() => Screen().Contains("Ann left the party"));
            ann = Guest("Ann");
            Key("F8");
            Assert.Contains("Press F8 again to end the session", Screen());
            Assert.True(S.IsHost);
            Key("F8");
            Pump(() => ann.State != SessionState.Connected, ann);
            Assert.False(S.IsActive);
            Assert.Equal("The host ended the session.", ann.StatusText);
        }
        finally { End(ann); }

        // F7 joins [General] JoinAddress; the other side's leave reaches the runtime.
        var host = Hosting(out var port);
        var was = CoopConfig.JoinAddress.Value;
        try
        {
            CoopConfig.JoinAddress.Value = "127.0.0.1:" + port;
            Key("F7");
            Pump(() => S.IsConnected && host.Peers.Count == 1, host);
            Assert.True(S.IsClient);
            Assert.Equal(CoopConfig.EffectivePlayerName, host.Peers[0].Name);
            // The guest's HUD shows its ping to the host.
            Pump(() => Regex.IsMatch(Screen(), @"\) DIRECT  /  \d+ ms$", RegexOptions.Multiline), host);
            host.Leave();
            Pump(() => !S.IsActive);
            Pump(() => Screen().Contains("The host ended the session."));
        }
        finally { CoopConfig.JoinAddress.Value = was; End(host); }
    }

    [Fact]
    public void RefusalsForAFullLockedOrOtherProtocolParty()
    {
        // Full: [General] MaxPlayers 2 leaves room for one guest; the next is told.
        _ = World.Host;
        var max = CoopConfig.MaxPlayers.Value;
        CoopConfig.MaxPlayers.Value = 2;
        Fresh(host: true);
        CoopConfig.MaxPlayers.Value = max;
        var ann = Guest("Ann");
        var late = Guest("Late");
        Session locked = null;
        try
        {
            Assert.True(ann.IsConnected, ann.StatusText);
            Assert.Equal("Couldn't join: the session is full.", late.StatusText);
            // Locked from the PLAYERS page.
            Page("PLAYERS", "MANAGE PLAYERS");
            Click("LOCK GAME");
            Assert.True(S.Locked);
            ann.Leave();
            Pump(() => S.Peers.Count == 0);
            locked = Guest("Locked");
            Assert.Equal("Couldn't join: the host has locked the game.", locked.StatusText);
            Click("UNLOCK GAME");
            Assert.False(S.Locked);

            // Another protocol: a hello of version 47 is refused with the reason.
            string reason = null;
            var old = new UdpTransport();
            old.Connected += id =>
            {
                var w = new NetWriter();
                new HelloMsg { Version = 47, Name = "Old" }.Write(w);
                old.Send(id, w.Buffer, w.Length, true);
            };
            old.Received += (id, data, length, reliable) =>
            {
                var r = new NetReader(data, 0, length);
                if ((MsgId)r.Byte() == MsgId.Reject) reason = RejectMsg.Read(r).Reason;
            };
            Assert.True(old.Connect("127.0.0.1:" + World.Port, 7777));
            Assert.True(World.Until(() => reason != null, old.Poll));
            old.Dispose();
            Assert.StartsWith("Couldn't join: you and the host have different mod versions", SessionText.Refusal(reason));
        }
        finally { Rt.MenuVisible = false; End(ann, late, locked); }
    }

    [Fact]
    public void JoinApprovalLockKickBanAndUnbanKeptInTheBansFile()
    {
        Fresh(host: true);
        // [General] AskBeforeJoin asks for direct connections too when the lobby says so.
        Assert.True(CoopConfig.AskBeforeJoin.Value);
        SteamLobby.AskDirect = true;
        Session ann = null, bo = null;
        try
        {
            ann = Guest("Ann", wait: false);
            Pump(() => S.JoinRequests.Count == 1 && ann.StatusText == SessionText.WaitingForHost, ann);
            Assert.Contains("Someone wants to join.", Screen());
            Key("F5");
            Assert.Contains("wants to join your game.", Screen());
            Click("ACCEPT");
            Pump(() => ann.IsConnected && S.Peers.Count == 1, ann);
            bo = Guest("Bo", wait: false);
            Pump(() => S.JoinRequests.Count == 1, ann, bo);
            Click("DECLINE");
            Pump(() => bo.State == SessionState.Failed, ann, bo);
            Assert.Equal("The host declined your request to join.", bo.StatusText);
            SteamLobby.AskDirect = false;

            // Kick from the PLAYERS page; a direct connection can't be banned.
            Page("PLAYERS", "Direct connection  /  kick only");
            Click("KICK");
            Pump(() => ann.State == SessionState.Failed, ann);
            Assert.Equal("The host removed you from the session.", ann.StatusText);

            // A Steam ban is kept in the bans file, shown under BANS, and UNBAN removes it from the file.
            var file = Path.Combine(Paths.ConfigPath, "com.ailimit.coop.bans.json");
            S.SteamBans.Ban(76561190000000077, "Cy");
            Assert.True(new SteamBanList(file).Contains(76561190000000077));
            World.Host.Frames(1);
            Click("BANS (1)");
            Assert.Contains("Cy", Screen());
            Click("UNBAN");
            Assert.Contains("Unbanned. They can join again.", Screen());
            Assert.False(new SteamBanList(file).Contains(76561190000000077));
        }
        finally { SteamLobby.AskDirect = false; Rt.MenuVisible = false; End(ann, bo); }
    }

    [Fact]
    public void ChatIsTypedWithReturnAndShownOnBothSides()
    {
        Fresh(host: true);
        var ann = Guest("Ann");
        try
        {
            var heard = new List<string>();
            ann.OnChat += (p, text) => heard.Add(text);
            Key("Return");
            World.Run("type hello there", "frames 2");
            Key("Return");
            Pump(() => heard.Contains("hello there"), ann);
            Assert.Contains("hello there", Screen());
            ann.SendChat("hi from Ann");
            Pump(() => Screen().Contains("hi from Ann"), ann);
        }
        finally { End(ann); }
    }

    [Fact]
    public void PartyMenuPagesRebindRulesPadAndOnScreenKeyboard()
    {
        Fresh();
        Page("SETTINGS", "ASK BEFORE JOINING");
        Page("FIND GAMES", "JOIN WITH A CODE");
        Page("SETTINGS", "YOUR CARD");
        World.Run("click 1158 596", "frames 2");
        Assert.Contains("EMBLEM", Screen());
        Click("BACK");
        // A key rebound under KEYBOARD KEYS is saved to the config file.
        Page("SETTINGS", "KEYBOARD KEYS");
        World.Run("click 1158 627", "frames 2");
        Assert.Contains("PING", Screen());
        Click("T");
        Key("Y");
        var cfg = Path.Combine(Paths.ConfigPath, "com.ailimit.coop.cfg");
        Assert.Contains("Key for PING: Y", Screen());
        Assert.Equal("Y", CoopConfig.PingKey.Value.ToString());
        Assert.Contains("Ping = Y", File.ReadAllText(cfg));
        Click("Y");
        Key("T");
        Assert.Contains("Ping = T", File.ReadAllText(cfg));

        // Rules chosen before hosting reach the guest with the welcome.
        Page("RULES", "DIFFICULTY");
        Click("HARD");
        Assert.Equal(DifficultyPreset.Hard, CoopConfig.Difficulty.Value);
        Key("F6");
        var ann = Guest("Ann");
        try
        {
            Pump(() => ann.EnemyHpPerExtraPlayer > 0, ann);
            Assert.Equal(S.EnemyHpPerExtraPlayer, ann.EnemyHpPerExtraPlayer);
            Assert.Equal(CoopConfig.AllowPvp.Value, ann.PvpAllowed);
            Page("PLAYERS", "MANAGE PLAYERS");
            Assert.Contains("Ann", Screen());
        }
        finally
        {
            CoopConfig.Difficulty.Value = DifficultyPreset.Balanced;
            CoopConfig.AllowPvp.Value = true;
            End(ann);
        }

        // Pad: the d-pad moves the focus and A presses; the address field opens the on-screen keyboard.
        Page("SETTINGS", "KEYBOARD KEYS");
        Click("BACK");
        var before = Screen();
        World.Run("pad down", "frames 2", "pad down", "frames 2");
        Assert.NotEqual(before, Screen());
        Rt.MenuVisible = false;
        // A on the address box (under the menu's Steam buttons: the test process is signed in to Steam) opens the
        // on-screen keyboard; A types the focused key into [General] JoinAddress and B deletes it.
        var address = CoopConfig.JoinAddress.Value;
        World.Run("frames 2", "key F5", "frames 2", "pad down", "frames 2", "pad down", "frames 2", "pad down", "frames 2", "pad a", "frames 2");
        Assert.Matches(@"(?m)\) q$[\s\S]*\) DONE$", Screen());
        World.Run("pad a", "frames 2");
        Assert.Equal(address.Length + 1, CoopConfig.JoinAddress.Value.Length);
        World.Run("pad b", "frames 2");
        Assert.Equal(address, CoopConfig.JoinAddress.Value);
        Rt.MenuVisible = false;
    }

    [Fact]
    public void PlayerSyncBothWaysShownInTheHud()
    {
        Fresh(host: true);
        var ann = Guest("Ann");
        try
        {
            // The guest's state moves its ghost here; with [Gameplay] GhostEquipment on, the ghost is built once the
            // guest's equipment has arrived.
            ann.SendPlayerEquip(new PlayerEquipMsg { Name = "Ann", PlayerDefineId = PlayerEquipMsg.Unknown });
            var state = new PlayerStateMsg { LevelId = 10101, X = 4, Y = 0, Z = 6, Hp = 60, HpMax = 100 };
            Pump(() => { ann.SendPlayerState(state); return Rt.Ghosts.Get(ann.LocalPeerId)?.Tf != null && Screen().Contains("7 m away") && Screen().Contains("60 / 100"); }, ann);
            Assert.True(World.Saw("[Ghost] Ghost ready for"));
            Assert.Equal(6f, Rt.Ghosts.Get(ann.LocalPeerId).Position.z, 1);
            // Over the ghost: its name and, under it, its health bar filled to 60%.
            var name = UnityEngine.GUI.Drawn.Last(d => d.Text == "Ann" && d.Rect.width == 180).Rect;
            var bar = UnityEngine.GUI.Drawn.First(d => d.Kind == "texture" && d.Rect.height == 4 && Math.Abs(d.Rect.center.x - name.center.x) < 1
                && d.Rect.y > name.yMax && d.Rect.y < name.yMax + 10).Rect;
            Assert.Contains(UnityEngine.GUI.Drawn, d => d.Kind == "texture" && d.Rect.x == bar.x && d.Rect.y == bar.y && Math.Abs(d.Rect.width - bar.width * 0.6f) < 0.5f);
            // The guest's card in the party list: the loss mark (two dots and a cross) once most of its pings are
            // lost on the way (the session's own conditioner), and its ping on the menu's list (the HUD's shows 81 ms up).
            S.Conditioner.Configure(0, 0, 35);
            Pump(() => { ann.SendPlayerState(state); System.Threading.Thread.Sleep(4); Screen();
                return UnityEngine.GUI.Drawn.Count(d => d.Kind == "texture" && d.Rect.width == 3 && d.Rect.height == 3) == 2; }, 16, ann);
            S.Conditioner.Configure(0, 0, 0);
            Key("F5");
            Assert.Matches(@"\) 7 m away\n.*\) \d+ ms\n", Screen());
            Key("F5");
            // Pings: T marks the ground the view meets and the guest sees it; so does LT held with R3 on a pad. The
            // guest's mark shows here with its distance.
            var marks = new List<MarkerMsg>();
            ann.OnMarker += marks.Add;
            Key("T");
            World.Run("frames 30", "paddown lt", "frames 1", "pad r3", "frames 2", "padup lt");
            Pump(() => marks.Count == 2, ann);
            Assert.All(marks, m => Assert.True(m.Kind == MarkerKind.Spot && m.Y == 0 && m.Z > 0, m.Z + ""));
            ann.SendMarker(new MarkerMsg { LevelId = 10101, Kind = MarkerKind.Spot, Z = 6 });
            Pump(() => Screen().Contains(") 10 m\n"), ann);
            // The local player's moves reach the guest.
            PlayerStateMsg heard = null;
            ann.OnPlayerState += (p, m) => heard = m;
            World.Run("move 2 0 7");
            Pump(() => heard != null && Math.Abs(heard.X - 2) < 0.01f && Math.Abs(heard.Z - 7) < 0.01f, ann);
        }
        finally { S.Conditioner.Configure(0, 0, 0); End(ann); }
    }

    [Fact]
    public void HostedPhotoModeOpensLeavesAndSharesThePose()
    {
        Fresh(host: true);
        var ann = Guest("Ann");
        try
        {
            PhotoPoseMsg pose = null;
            ann.OnPhotoPose += m => pose = m;
            Page("SETTINGS", "SETTINGS");
            Click("PHOTO MODE");
            Assert.True(PhotoBridge.Active);
            Assert.False(Rt.MenuVisible);
            Key("N");
            Pump(() => pose != null && pose.Clip.Length > 0, ann);
            Key("F5");
            Assert.False(PhotoBridge.Active);
            Assert.False(Rt.MenuVisible);
            Key("F10");
            Assert.True(PhotoBridge.Active);
            Key("F5");
            Assert.False(PhotoBridge.Active);
        }
        finally { End(ann); }
    }

    [Fact]
    public void DevConsoleAnswersStatusHostJoinAndLeave()
    {
        Fresh();
        var cmd = Path.Combine(Paths.BepInExRootPath, "coop_cmd.txt");
        var answers = Path.Combine(Paths.BepInExRootPath, "coop_out.txt");
        CoopConfig.DevCommands.Value = true;
        var host = Hosting(out var port);
        try
        {
            string Run(params string[] lines)
            {
                File.Delete(answers);
                File.WriteAllLines(cmd, lines);
                Pump(() => !File.Exists(cmd) && File.Exists(answers), host);
                return File.ReadAllText(answers);
            }
            // Each line is answered in turn; an unknown word and a throwing command are answered too, and the
            // lines after them still run. Comments are skipped.
            var text = Run("# a comment", "status", "nosuchword", "monsters x", "show build");
            Assert.Contains("role=None state=Idle", text);
            Assert.Contains("unknown command 'nosuchword'", text);
            Assert.Contains("!! 'monsters x' failed: FormatException", text);
            Assert.Contains(Plugin.Name + " " + Plugin.DisplayVersion, text);
            Assert.DoesNotContain("comment", text);
            Assert.Contains("teleported", Run("tp 3 0 5"));
            Assert.Equal(new UnityEngine.Vector3(3, 0, 5), GameState.LocalPlayer.transform.position);
            var hosted = Run("host");
            Assert.Contains("host: " + S.StatusText, hosted);
            Assert.True(S.IsHost);
            Assert.Contains("leave: ", Run("leave"));
            Pump(() => !S.IsActive);
            Assert.Contains("join: ", Run("join 127.0.0.1:" + port));
            Pump(() => S.IsConnected, host);
            Assert.Single(host.Peers);
            Run("leave");
            Pump(() => !S.IsActive, host);
        }
        finally { CoopConfig.DevCommands.Value = false; End(host); }
    }

    [Fact]
    public void ConditionerDiagnosticsPerformanceAndLogPrivacy()
    {
        Fresh();
        CoopConfig.SimulatedLatencyMs.Value = 20;
        S.Diagnostics.SummaryInterval = 1;
        Key("F6");
        CoopConfig.SimulatedLatencyMs.Value = 0;
        Assert.True(World.Saw("[UDP] SIMULATED NETWORK CONDITIONS ACTIVE: 20ms"));
        var ann = Guest("Annabel");
        try
        {
            Assert.True(ann.IsConnected);
            // Every 30 s of play a [Perf] line; the [Net] summary at its interval.
            World.Host.Frames(1800);
            Pump(() => World.Saw("[Net] conn=") && World.Saw("[Perf] windowSec="), ann);
            // Names and addresses in the log are labels.
            lock (World.Logged)
                Assert.DoesNotContain(World.Logged, l => l.Contains("Annabel"));
        }
        finally { S.Diagnostics.SummaryInterval = CoopConfig.NetworkDiagnosticsInterval.Value; End(ann); }
    }

    [Fact]
    public void SecondaryInstanceNeverWritesTheSharedConfigAndKeepsSavesReadOnly()
    {
        var dir = Path.Combine(World.Root, "secondary");
        Directory.CreateDirectory(dir);
        var run = new ProcessStartInfo("dotnet", typeof(Host.GameHost).Assembly.Location)
        {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        run.Environment["AILIMITCOOP_PROFILE"] = "b";
        run.Environment["AILIMITCOOP_READONLY_SAVE"] = "1";
        using var p = Process.Start(run);
        p.StandardInput.Write("level 10101\nframes 5\nsave\nframes 5\nquit\n");
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEndAsync();
        Assert.True(p.WaitForExit(60000));
        Assert.Contains("Instance profile: profile='b'", output.Result);
        Assert.Contains("[Save] blocked ArchiveManager.SaveAllArchiveData (read-only instance)", output.Result);
        Assert.False(File.Exists(Path.Combine(dir, "BepInEx", "config", "com.ailimit.coop.cfg")));
        Assert.True(File.Exists(Path.Combine(dir, "BepInEx", "coop_trace.b.txt")));
    }
}
