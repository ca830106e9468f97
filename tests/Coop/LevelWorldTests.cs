/*
 * Checks that game-world events reach a teammate through a real hosted session. The Joined helper
 * hosts the runtime on a chosen level and joins a client over loopback UDP. It finishes only once
 * the host has seen that client standing on the level. Each test then either acts on the host's
 * world (killing monsters, running console commands, moving the player) or sends messages from the
 * client. It steps frames until the expected message arrives on the client's events or the
 * expected change shows on the host. All tests share one World, so each disposes its helper to
 * leave both sessions before the next test hosts again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AILimitCoop.Game;
using AILimitCoop.Net;
using Xunit;

namespace Coop.Tests;

/// <summary>The jobs that run on what the stand-in's levels hold: the roguelike run and its rooms (a shared-bar room's
/// revive, the events of a teammate's hit), the shared world and its trigger volume,
/// a blader's summon, the guardians' fight, a weak point and a remote execution; the runtime hosts, a session joins.</summary>
public class LevelWorldTests
{
    /// <summary>The runtime hosts (as F6 does) on a level, and a session joins it over loopback and stands in the level.</summary>
    sealed class Joined : IDisposable
    {
        /// <summary>
        /// The joined side: tests subscribe to its events to see what the host sends and call its
        /// Send methods to act as the teammate.
        /// </summary>
        public readonly Session Client = new();

        public Joined(int level, float x = 0f, float z = 0f)
        {
            // A session still active from an earlier test is left first, and two frames run, so
            // every test hosts a fresh session.
            if (World.Runtime.Session.IsActive) { World.Runtime.LeaveSession(); World.Host.Frames(2); }
            World.Level(level);
            World.Runtime.HostSession();
            // World.Port is the port the runtime hosts on, so the client reaches it through the
            // loopback address.
            Assert.True(Client.Join(new UdpTransport(), "127.0.0.1:" + World.Port, 7777));
            // Until resends this one state every step, so the host keeps seeing the teammate on
            // this level at (x, z) with full health.
            _state = new PlayerStateMsg { LevelId = level, Hp = 100f, HpMax = 100f, X = x, Z = z };
            // The constructor returns only once the host's peer record holds a state for this
            // level, so each test starts with the teammate already present. After 10 s of waiting
            // the assert fails instead.
            Assert.True(Until(() => World.Runtime.Session.GetPeer(Client.LocalPeerId)?.LastState?.LevelId == level));
        }

        readonly PlayerStateMsg _state;

        /// <summary>Frames run until <paramref name="done"/>, the joined player sending its state each frame.</summary>
        public bool Until(Func<bool> done)
        {
            // The state is sent only while connected, and the client is polled each step so its
            // event handlers receive what the host sent.
            void Step() { if (Client.IsConnected && _state != null) Client.SendPlayerState(_state); Client.Poll(); }
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // World.Until is called again for as long as it returns false, until the stopwatch
            // passes 10 s. A false result means time ran out, which is why callers wrap Until in
            // Assert.True.
            while (!World.Until(done, Step))
                if (clock.Elapsed.TotalSeconds > 10) return false;
            return true;
        }

        public void Dispose()
        {
            // The client leaves before the host session closes. The two frames let the host finish
            // leaving before the next test hosts.
            Client.Leave();
            World.Runtime.LeaveSession();
            World.Host.Frames(2);
        }
    }

    [Fact]
    public void RunSeedAndTheRoomsItBuiltReachTheTeammate()
    {
        using var link = new Joined(LevelWorld.Hub);
        var layouts = new List<RogueLayoutMsg>();
        link.Client.OnRogueLayout += layouts.Add;
        // While still in the hub, the teammate must already receive a layout for the run's first
        // level that carries a non-zero seed.
        Assert.True(link.Until(() => layouts.Any(l => l.LevelId == LevelWorld.RunFirst && l.Seed != 0)));

        // Entering the run's first level on the host builds its rooms, so a second layout is
        // expected, this time with three room picks.
        World.Level(LevelWorld.RunFirst);
        // Meta picks are not rooms, so only the picks that RogueProgress.IsMeta rejects are
        // counted.
        static IEnumerable<(string AreaKey, int Index)> Rooms(RogueLayoutMsg l) => l.Picks.Where(p => !RogueProgress.IsMeta(p.AreaKey));
        Assert.True(link.Until(() => layouts.Any(l => l.LevelId == LevelWorld.RunFirst && Rooms(l).Count() == 3)));
        // Each room holds the preset its pick names: preset n puts 2 + n monsters in the room.
        var rooms = UnityEngine.Object.FindObjectsOfType<SenseGame.MonsterPresetGroup_Rogue>();
        // Each pick's area key is matched to the single room whose name it ends with. Single fails
        // when no room matches, or more than one does.
        foreach (var (area, index) in Rooms(layouts.Last(l => Rooms(l).Count() == 3)))
            Assert.Equal(2 + index, rooms.Single(r => area.EndsWith(r.name)).MonsterCount);
    }

    [Fact]
    public void ARoomClearedHereOpensForTheTeammate()
    {
        using var link = new Joined(LevelWorld.RunFirst);
        var clears = new List<RoomClearMsg>();
        link.Client.OnRoomClear += clears.Add;
        var room = UnityEngine.Object.FindObjectsOfType<SenseGame.MonsterPresetGroup_Rogue>().First();
        // Setting every monster's Hp to zero clears the first room on the host without any
        // fighting.
        foreach (var m in room.GetComponentsInChildren<Logic.Monster>()) m.Hp = 0f;
        Assert.True(link.Until(() => clears.Any(c => c.Kind == RoomClearKind.RogueRoom && c.Path.EndsWith(room.name))));
        // The host's own view of the room opens as well: its first area door is no longer active.
        Assert.False(room.AreaDoors[0].activeSelf);
    }

    [Fact]
    public void TheSharedBarRoomWonHereRevivesTheDownedTeammate()
    {
        using var link = new Joined(LevelWorld.RunFirst);
        var answers = new List<PartyLifeMsg>();
        link.Client.OnPartyLife += answers.Add;
        // The teammate reports itself down with death id 3, and the answer must carry that same
        // id.
        link.Client.SendPartyLife(new PartyLifeMsg { Kind = PartyLifeKind.Down, DeathId = 3, LevelId = LevelWorld.RunFirst });
        int frames = 0;
        // Thirty frames run first, with the result ignored, so the down report is handled before
        // the room is won.
        link.Until(() => ++frames > 30);
        var room = UnityEngine.Object.FindObjectsOfType<SenseGame.MonsterPresetGroup_Rogue>().Single(r => r.name == "Room_3");
        foreach (var m in room.GetComponentsInChildren<Logic.Monster>()) m.Hp = 0f;
        // The id is compared as 3u because the DeathId field is unsigned.
        Assert.True(link.Until(() => answers.Any(a => (a.Kind, a.DeathId) == (PartyLifeKind.ReviveAfterVictory, 3u))));
    }

    [Fact]
    public void TeammatesHitOnARoomMonsterRaisesItsEventsInTheTeammatesGame()
    {
        using var link = new Joined(LevelWorld.RunFirst);
        var procs = new List<AbilityProcMsg>();
        link.Client.OnAbilityProc += procs.Add;
        // An empty equipment message is enough to have the host build the teammate's ghost. The
        // wait holds until that ghost has a PlayerComp.
        link.Client.SendPlayerEquip(new PlayerEquipMsg());
        Assert.True(link.Until(() => World.Runtime.Ghosts.Get(link.Client.LocalPeerId)?.PlayerComp != null));
        int id = LevelWorld.Instance(LevelWorld.RunFirst, 1);
        // The hit carries the encounter epoch and attempt that the host's Encounters currently
        // stamp for this monster.
        var (epoch, attempt) = World.Runtime.Encounters.Stamp(id);
        var hit = new MonsterHitMsg { HitId = 41, LevelId = LevelWorld.RunFirst, InstanceId = id, FightType = 1, AttackerInstanceId = -1,
            EncounterEpoch = epoch, EncounterAttempt = attempt, Final = new FinalAttackInfoData { TotalHurt = 40 } };
        link.Client.SendMonsterHit(hit);
        // Event 2047 must come back to the teammate for that very monster instance.
        Assert.True(link.Until(() => procs.Any(p => (p.Event, p.InstanceId) == (2047, id))));
        // Its killing hit raises its defeat there too.
        link.Client.SendMonsterHit(hit with { HitId = 42, Final = new FinalAttackInfoData { TotalHurt = 100000 } });
        Assert.True(link.Until(() => procs.Any(p => (p.Event, p.InstanceId) == (2009, id))));
    }

    [Fact]
    public void TeammateWalkingIntoTheTriggerVolumeWakesTheMonsterItCalls()
    {
        // The teammate stands at (-30, -20) on level 10101, the spot from which the trigger volume
        // is expected to fire.
        using var link = new Joined(10101, -30f, -20f);
        var husk = World.Runtime.MonsterIndex.Find(6);
        // The monster found under index 6 must start asleep, so waking it can only come from the
        // teammate.
        Assert.True(husk.IsSleep());
        // Equipment makes the host build the teammate's ghost; the monster is then expected to
        // wake.
        link.Client.SendPlayerEquip(new PlayerEquipMsg());
        Assert.True(link.Until(() => !husk.IsSleep()));
    }

    [Fact]
    public void DoorUsedHereReachesTheTeammateWhoseFarRequestIsRefused()
    {
        // The door id is taken before joining, then used both in the console command and in the
        // request.
        int door = LevelWorld.Id(10101, 1);
        // At (200, 200) the teammate is far from the door, which is why its request gets refused
        // below.
        using var link = new Joined(10101, 200f, 200f);
        var states = new List<WorldStateMsg>();
        link.Client.OnWorldState += states.Add;
        // Subscription 1 on level 10101 is what makes the host send WorldState updates for that
        // level.
        link.Client.SubscribeWorld(10101, 1);
        World.Run("use " + door);
        Assert.True(link.Until(() => states.Any(s => s.ObjectId == door && s.Value == 1)));

        // From far away the teammate's request to close it is answered with the door still open.
        var open = states.Last(s => s.ObjectId == door);
        // The request echoes the epoch and revision of the latest door state and asks to set Value
        // 0, with request id 1.
        link.Client.RequestWorld(new WorldRequestMsg { Level = 10101, ObjectId = door, Kind = WorldKind.Door, Value = 0,
            Epoch = open.Epoch, Revision = open.Revision, Subscription = 1, Request = 1 });
        Assert.True(link.Until(() => states.Any(s => s.AckRequest == 1)));
        // The acknowledgement answers request 1 but still reports Value 1, and the host's door
        // stays open.
        Assert.Equal(1, states.Last(s => s.AckRequest == 1).Value);
        Assert.True(((LevelEdit.Door)InteractiveManager.Instance.InteractiveList[door]).IsOpen);
    }

    [Fact]
    public void BladerSummonedHereReachesTheTeammateAndGoesWhenItEnds()
    {
        using var link = new Joined(10101);
        var summons = new List<SummonSpawnMsg>();
        link.Client.OnSummonSpawn += summons.Add;
        // The console spawns the first entry of LevelWorld.Bladers on the host.
        World.Run("spawn " + LevelWorld.Bladers[0]);
        Assert.True(link.Until(() => summons.Any(s => s.Helper && !s.Gone)));
        // The id announced to the teammate must also be the id of a live monster under the host's
        // level root.
        int id = summons.First(s => s.Helper).InstanceId;
        Assert.Contains(GameState.CollectMonsters(GameState.CurrentLevelRoot), m => m.InstanceId == id);
        // The host runs 1320 frames without the client being polled. Afterwards the summon is gone
        // from the host's level, and only then is the Gone notice awaited.
        World.Host.Frames(22 * 60);
        Assert.DoesNotContain(GameState.CollectMonsters(GameState.CurrentLevelRoot), m => m.InstanceId == id);
        Assert.True(link.Until(() => summons.Any(s => s.Gone && s.InstanceId == id)));
    }

    [Fact]
    public void GuardianFightHereStartsAndEndsForTheTeammate()
    {
        using var link = new Joined(LevelWorld.GuardianLevel);
        var fights = new List<GuardianFightMsg>();
        link.Client.OnGuardianFight += fights.Add;
        // Moving the host player to (0, 0, 70) is expected to start the guardian fight.
        World.Run("move 0 0 70", "frames 2");
        Assert.True(link.Until(() => fights.Any(f => f.Kind == GuardianFightKind.Start && f.Running)));
        var guardians = MonsterGroupManager.Boss1208GroupManager.Instance.GroupMonsters;
        // Only the group's first five monsters are killed, and the end message must count exactly
        // five dead.
        for (int i = 0; i < 5; i++) guardians[i].Hp = 0f;
        Assert.True(link.Until(() => fights.Any(f => f.Kind == GuardianFightKind.End && f.DeadCount == 5)));
        // Puts the host player back at the origin.
        World.Run("move 0 0 0");
    }

    [Fact]
    public void TeammatesWeakPointHitIsAppliedAndAckedThenItsExecutionRunsHere()
    {
        // The teammate joins at (0, 22), where weak-point states for the boss are expected to
        // arrive.
        using var link = new Joined(LevelWorld.WeakPointLevel, 0f, 22f);
        var states = new List<WeakPointStateMsg>();
        link.Client.OnWeakPointState += states.Add;
        // The first state names the boss; its level, instance and define ids are echoed in every
        // hit.
        Assert.True(link.Until(() => states.Count > 0));
        var boss = states[0];
        var crystal = UnityEngine.Object.FindObjectOfType<CrystalShieldGetHit>();
        var hit = new WeakPointHitMsg { LevelId = boss.LevelId, InstanceId = boss.InstanceId, DefineId = boss.DefineId,
            Kind = WeakPointKind.Crystal, Index = 0, Seq = 1, Damage = crystal.GetHitQuality.HP };
        link.Client.SendWeakPointHit(hit);
        // An acknowledgement whose second item is 1 confirms sequence 1. ExecOpen means the
        // execution is now available.
        Assert.True(link.Until(() => states.Any(s => s.ExecOpen && s.Acks.Any(a => a.Item2 == 1))));
        Assert.Equal(CrystalShieldGetHit.GethitState.Break, crystal.m_GethitState);

        // The execution is run here on the teammate's character, built once its equipment has arrived.
        link.Client.SendPlayerEquip(new PlayerEquipMsg { Name = "Ann", PlayerDefineId = PlayerEquipMsg.Unknown });
        Assert.True(link.Until(() => World.Runtime.Ghosts.Get(link.Client.LocalPeerId)?.Tf != null));
        var owner = crystal.GetOwner();
        float before = owner.Hp;
        // Execute uses sequence 2, after the crystal hit's sequence 1. The check only requires the
        // owner's Hp to drop below its earlier value.
        link.Client.SendWeakPointHit(new WeakPointHitMsg { LevelId = boss.LevelId, InstanceId = boss.InstanceId,
            DefineId = boss.DefineId, Kind = WeakPointKind.Execute, Seq = 2, Damage = 1f });
        Assert.True(link.Until(() => owner.Hp < before));
    }
}
