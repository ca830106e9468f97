using System;
using System.Collections.Generic;
using System.IO;
using AILimitCoop;
using AILimitCoop.Game;
using AILimitCoop.Net;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Coop.Tests;

/// <summary>Game/ part C: the threat table, party life, the menu's input capture and the monster host.</summary>
public class GameCTests
{
    [Fact]
    public void ThreatTableChoosesTheLeaderButHoldsItsTargetAndLetsThreatFade()
    {
        var t = new ThreatTable();
        var both = new List<byte> { 0, 1 };
        Assert.Equal(ThreatTable.None, t.Choose(new List<byte>(), 0f));
        t.Add(0, 2f);
        t.Add(1, 5f);
        Assert.Equal(1, t.Choose(both, 0f));
        t.Commit(1, 0f);

        // The committed target is kept inside its hold, and after it until a challenger leads by the margin.
        t.Add(0, 4f);
        Assert.Equal(1, t.Choose(both, 1f));
        Assert.Equal(1, t.Choose(both, 3f));
        t.Add(0, 0.5f);
        Assert.Equal(0, t.Choose(both, 3f));
        // A target the monster may no longer pursue is given up at once.
        Assert.Equal(0, t.Choose(new List<byte> { 0 }, 1f));

        // Threat fades by a tenth a second and is forgotten once it is small.
        t.Decay(10f);
        Assert.Equal(6.5f * MathF.Exp(-1f), t.Score(0), 3);
        t.Decay(60f);
        Assert.Equal(0f, t.Score(0));
        Assert.Equal(ThreatTable.None, t.Choose(new List<byte>(), 0f));
        t.Clear();
        Assert.Equal(ThreatTable.None, t.Current);
    }

    [Fact]
    public void PartyLifeRevivesADownedTeammateOnceWhenTheHostRestsAndGivesUpAWipedLevel()
    {
        var rt = Runtime();
        var player = World.Level(5151);
        player.transform.position = new Vector3(4f, 0f, 2f);
        using var link = new Link(rt.Session);
        var answers = new List<PartyLifeMsg>();
        link.Client.OnPartyLife += answers.Add;
        link.Client.SendPlayerState(new PlayerStateMsg { LevelId = 5151, Hp = 100f, HpMax = 100f });
        link.Pump();

        // The teammate goes down and reports it twice; resting revives it once, next to the host.
        link.Client.SendPartyLife(new PartyLifeMsg { Kind = PartyLifeKind.Down, DeathId = 1, LevelId = 5151 });
        link.Client.SendPartyLife(new PartyLifeMsg { Kind = PartyLifeKind.Down, DeathId = 1, LevelId = 5151 });
        link.Pump();
        World.Run("rest");
        link.Pump();
        var revive = Assert.Single(answers);
        Assert.Equal((PartyLifeKind.ReviveAtRest, 1u, 5151), (revive.Kind, revive.DeathId, revive.LevelId));
        Assert.Equal((4f, 2f), (revive.X, revive.Z));

        // A late copy of that death does not down the teammate again.
        link.Client.SendPartyLife(new PartyLifeMsg { Kind = PartyLifeKind.Down, DeathId = 1, LevelId = 5151 });
        link.Pump();
        Assert.Single(answers);

        // The next death with nobody else in the level: after 3 s all down, the death goes to the game.
        link.Client.SendPartyLife(new PartyLifeMsg { Kind = PartyLifeKind.Down, DeathId = 2, LevelId = 5151 });
        link.Pump();
        // The runtime's own frames tick party life.
        World.Level(5152);
        World.Host.Frames(60);
        link.Pump();
        Assert.Single(answers);
        World.Host.Frames(160);
        link.Pump();
        Assert.Equal((PartyLifeKind.Vanish, 2u), (answers[^1].Kind, answers[^1].DeathId));
    }

    [Fact]
    public void LocalDeathIsHeldWhileSpectatingAndTheTeammatesRestBringsThePlayerBack()
    {
        var rt = Runtime();
        var player = World.Level(5153);
        using var link = new Link(rt.Session);
        link.Client.SendPlayerState(new PlayerStateMsg { LevelId = 5153, Hp = 100f, HpMax = 100f, X = 6f });
        link.Pump();

        // A hit that leaves health is not a death; one that takes it to 0 enters the game's death state, held here.
        World.Run("hit 40");
        Assert.False(rt.Life.IsSpectating);
        World.Run("hit 100");
        Assert.True(rt.Life.IsSpectating);
        Assert.Equal("PlayerDeadState", player.GetCurrentStateName());

        // The teammate rests where the host sees it: the player is back there at full health.
        link.Client.SendPartyLife(new PartyLifeMsg { Kind = PartyLifeKind.Rest, LevelId = 5153, X = 6f });
        Assert.True(World.Until(() => !rt.Life.IsSpectating, link.Pump));
        Assert.Equal((100f, 6f), (player.Hp, player.transform.position.x));
    }

    [Fact]
    public void MenuCaptureRefusesTheGamesInputRequestsAndRestoresThemAfterClosing()
    {
        var rt = Runtime();
        var focus = rt.MenuFocus;
        // The game's own input asset: its player map with attack on and dodge off.
        var asset = InputManager.Instance._inputCodeGen.asset;
        var map = asset.FindActionMap("Player");
        var attack = map.FindAction("Attack");
        var dodge = map.FindAction("Dodge");
        var before = new List<(InputAction Action, bool On)>();
        foreach (var m in asset.actionMaps)
            foreach (var a in m.actions) before.Add((a, a.enabled));
        attack.Enable();
        dodge.Disable();
        try
        {
            // Nothing captured: the game's own requests run.
            focus.Release();
            Assert.True(focus.ActionRequest(dodge, true) && focus.MapRequest(map, false) && focus.AssetRequest(asset, true));

            rt.MenuVisible = true;
            focus.Tick();
            Assert.True(focus.Blocked);
            Assert.False(attack.enabled);
            // While captured the game's requests are refused and remembered: the last one per action wins.
            Assert.False(focus.MapRequest(map, true));
            Assert.False(focus.ActionRequest(attack, false));
            Assert.False(attack.enabled || dodge.enabled);

            // Closing lingers 0.12 s, then hands everything back as the game last asked.
            rt.MenuVisible = false;
            focus.Tick();
            Assert.True(focus.Blocked);
            for (int i = 0; i < 10; i++) EngineLoop.Frame();
            focus.Tick();
            Assert.False(focus.Blocked);
            Assert.False(attack.enabled);
            Assert.True(dodge.enabled);
        }
        finally
        {
            rt.MenuVisible = false;
            focus.Release();
            foreach (var (a, on) in before)
                if (on) a.Enable(); else a.Disable();
        }
    }

    [Fact]
    public void MonsterHostSampleReachesTheTeammateAsAMonsterBatch()
    {
        var rt = Runtime();
        World.Level(10201);
        // The level's husk, placed at (20, 15).
        var monster = rt.MonsterIndex.Find(8);
        using var link = new Link(rt.Session);
        var got = new List<MonsterState>();
        link.Client.OnMonsterBatch += (_, _, count, reader) =>
        {
            for (int i = 0; i < count; i++) { var s = new MonsterState(); s.ReadInto(reader); got.Add(s); }
        };
        link.Client.SendPlayerState(new PlayerStateMsg { LevelId = 10201, Hp = 100f, HpMax = 100f });
        link.Pump();

        float t = Time.realtimeSinceStartup + 1000f;
        rt.MonsterHost.Tick(t, 10201, false);
        link.Pump();
        var alive = Assert.Single(got, s => s.InstanceId == 8);
        Assert.Equal((20f, 15f, 0), (alive.X, alive.Z, (int)(alive.Flags & MonsterFlags.Dead)));

        // A monster that dies streams its death: the first dying sample plain, the next ones marked.
        monster.Hp = 0f;
        got.Clear();
        rt.MonsterHost.Tick(t + 1f, 10201, false);
        rt.MonsterHost.Tick(t + 1.2f, 10201, false);
        link.Pump();
        got.RemoveAll(s => s.InstanceId != 8);
        Assert.Equal(2, got.Count);
        Assert.Equal(MonsterFlags.Dead, got[0].Flags & (MonsterFlags.Dead | MonsterFlags.DeathStream));
        Assert.Equal(MonsterFlags.Dead | MonsterFlags.DeathStream, got[1].Flags & (MonsterFlags.Dead | MonsterFlags.DeathStream));
    }

    [Fact]
    public void AMonsterBuiltDifferentlyOnTheTwoGamesKeepsItsOwnDefineOnEach()
    {
        var rt = Runtime();
        World.Level(10101);
        if (!rt.GameActive) rt.OnGameStart();
        var warden = rt.MonsterIndex.Find(9);
        using var link = new Link(rt.Session);
        link.Client.SendPlayerState(new PlayerStateMsg { LevelId = 10101, Hp = 100f, HpMax = 100f, X = -30f, Z = -12f });
        link.Pump();
        rt.Authority.Assign(9, link.Client.LocalPeerId);

        // The teammate's save has Lore beaten, so its warden is the awakened kind: this game keeps its own.
        var state = new MonsterState { InstanceId = 9, DefineId = 1004, X = -30f, Z = -10f, Hp = 800f, HpMax = 800f };
        Assert.True(World.Until(() => rt.MonsterClient.IsDiverged(9), () =>
        {
            link.Client.SendMonsterStates(10101, Time.realtimeSinceStartup, rt.Authority.Revision, new[] { state });
            link.Pump();
        }));
        Assert.Equal(1003, warden._Define.ID);
        Assert.False(RemoteMonsterRegistry.IsRemote(warden.Pointer));
    }

    [Fact]
    public void AReplicaThisGameSwitchesOffOnceIsSwitchedOnAgainWhenItsSimulatorFights()
    {
        var rt = Runtime();
        World.Level(10101);
        if (!rt.GameActive) rt.OnGameStart();
        var husk = rt.MonsterIndex.Find(6).gameObject;
        using var link = new Link(rt.Session);
        link.Client.SendPlayerState(new PlayerStateMsg { LevelId = 10101, Hp = 100f, HpMax = 100f, X = -18f, Z = 28f });
        link.Pump();
        rt.Authority.Assign(6, link.Client.LocalPeerId);
        var state = new MonsterState { InstanceId = 6, DefineId = 1001, X = -18f, Z = 30f, Hp = 300f, HpMax = 300f, Flags = MonsterFlags.Engaged };
        void Send() { link.Client.SendMonsterStates(10101, Time.realtimeSinceStartup, rt.Authority.Revision, new[] { state }); link.Pump(); }

        // Switched off in this game while its simulator fights it: the replica is switched on.
        husk.SetActive(false);
        Assert.True(World.Until(() => husk.activeSelf, Send));
        // The game switches it off once, and the simulator stands idle for two seconds: it stays off, not given up.
        husk.SetActive(false);
        state.Flags = 0;
        for (int i = 0; i < 120; i++) { World.Host.Frames(1); Send(); }
        Assert.False(husk.activeSelf);
        state.Flags = MonsterFlags.Engaged;
        Assert.True(World.Until(() => husk.activeSelf, Send));
    }

    /// <summary>The co-op runtime, as Plugin.Load made it.</summary>
    private static CoopRuntime Runtime() => World.Runtime;

}
