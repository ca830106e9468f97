using System;
using System.Collections.Generic;
using AILimitCoop;
using AILimitCoop.Game;
using AILimitCoop.Net;
using BepInEx.Logging;
using Logic;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Coop.Tests;

/// <summary>Game/ part A: enemy health and break scaling, the defence capture and timeline, the boss
/// encounter ledger, the boss music's safety nets and the chest watchdog.</summary>
public class GameATests
{
    [Fact]
    public void EnemyHealthAndBreakScaleWithThePlayersInTheLevelAndComeBackAtSessionEnd()
    {
        var rt = Runtime();
        World.Level(10101);
        var monster = rt.MonsterIndex.Find(5);
        float resist = rt.Session.ConfiguredBreakResistPerExtraPlayer;
        rt.Session.ConfiguredEnemyHpPerExtraPlayer = 0.5f;
        rt.Session.ConfiguredBreakResistPerExtraPlayer = 1f;
        using (var link = new Link(rt.Session, new Session()))
        {
            link.Client.SendPlayerState(new PlayerStateMsg { LevelId = 10101, Hp = 100f, HpMax = 100f });
            link.Pump();
            Assert.Equal(2, EnemyHealthScaling.PlayersHere(rt.Session));

            // Two players: half again as much health, full health kept full; the break limit halves.
            rt.HealthScaling.UpdateSimulator(monster, true);
            Assert.Equal((450f, 450f), Health(monster));
            Assert.Equal(0.5f, BreakScaling.Scale(monster), 3);

            // The teammate leaves for another level: the break limit follows, the locked health doesn't.
            link.Client.SendPlayerState(new PlayerStateMsg { LevelId = 10201, Hp = 100f, HpMax = 100f });
            link.Pump();
            Assert.Equal(1, EnemyHealthScaling.PlayersHere(rt.Session));
            Assert.Equal(1f, BreakScaling.Scale(monster));
            rt.HealthScaling.UpdateSimulator(monster, true);
            Assert.Equal(450f, Health(monster).Max);
            monster._ActorModel.HP.Value = 225f;
        }
        // The session ends: the husk's authored maximum comes back with the same share of health.
        Assert.Equal((300f, 150f), Health(monster));
        rt.Session.ConfiguredBreakResistPerExtraPlayer = resist;
    }

    [Fact]
    public void DefenceCaptureBelongsToOneHurtboxOnOneFrameAndItsScopesNest()
    {
        // The level's husk swings at the local player; the stalker's hurtbox is not hit.
        var victim = World.Level(10101).GetComponentInChildren<BaseGetHit>();
        var attacker = Runtime().MonsterIndex.Find(5);
        var other = Runtime().MonsterIndex.Find(7).GetComponentInChildren<BaseGetHit>();
        var param = new GameDef.DamageParamDefine { SkipShield = true, CanParry = true, ParryCheckLevel = 2, AttackLevel = 3, ID = 77 };
        AttackDefenseCapture.Begin(attacker, victim, new AttackInfo { PhysicsDamage = 12f }, param,
            ActorDefine.FightType.Normal, Vector3.one, Vector3.forward, Vector3.back, 0.1f);

        Assert.True(AttackDefenseCapture.For(victim, out var c));
        Assert.Same(attacker, c.Attacker);
        Assert.Equal((byte)7, c.Defense.Flags);
        Assert.Equal((2, 3, true, 77, 12f), (c.Defense.ParryCheckLevel, c.Defense.AttackLevel, c.HasInfo, c.Native.ParamId, c.Native.PhysicsDamage));
        int missing = AttackDefenseCapture.Missing;
        Assert.False(AttackDefenseCapture.For(other, out c));
        Assert.Null(c.Attacker);
        EngineLoop.Frame();
        Assert.False(AttackDefenseCapture.For(victim, out _));
        Assert.Equal(missing + 2, AttackDefenseCapture.Missing);

        // Without a param nothing is known about the defence; End forgets the capture.
        AttackDefenseCapture.Begin(attacker, victim, new AttackInfo(), null, ActorDefine.FightType.Normal,
            Vector3.zero, Vector3.zero, Vector3.zero, 0f);
        Assert.True(AttackDefenseCapture.For(victim, out c));
        Assert.Equal(((byte)0, false), (c.Defense.Flags, c.HasInfo));
        AttackDefenseCapture.End();
        Assert.False(AttackDefenseCapture.For(victim, out _));

        // A projectile scope wins over melee, nested ones unwind innermost first, melee never goes below zero.
        AttackDefenseCapture.ResetScopes();
        AttackDefenseCapture.BeginMelee();
        Assert.Equal(AttackPath.Melee, AttackDefenseCapture.CurrentPath(out _));
        var outer = AttackDefenseCapture.BeginProjectile(AttackPath.BulletFactory, Vector3.right);
        var inner = AttackDefenseCapture.BeginProjectile(AttackPath.FlyingObject, Vector3.up);
        Assert.Equal(AttackPath.FlyingObject, AttackDefenseCapture.CurrentPath(out _));
        AttackDefenseCapture.EndProjectile(inner);
        Assert.Equal(AttackPath.BulletFactory, AttackDefenseCapture.CurrentPath(out var dir));
        Assert.Equal(Vector3.right, dir);
        AttackDefenseCapture.EndProjectile(outer);
        AttackDefenseCapture.EndMelee();
        AttackDefenseCapture.EndMelee();
        Assert.Equal(AttackPath.Unknown, AttackDefenseCapture.CurrentPath(out _));
    }

    [Fact]
    public void DefenceTimelineJudgesAHitByTheGuardOfTheFrameItLanded()
    {
        var watch = new DefenseWatch();
        var plain = new AttackDefense { Flags = AttackDefense.HasParams };
        var parryable = new AttackDefense { Flags = AttackDefense.HasParams | AttackDefense.CanParry };
        var unblockable = new AttackDefense { Flags = AttackDefense.HasParams | AttackDefense.SkipShield };
        watch.Timeline.BeginFrame(100, 1f, DefensePolicy.StageParry);
        watch.Timeline.AddCandidate(41, false, 2);
        watch.Timeline.BeginFrame(101, 1.02f, DefensePolicy.StageShield);
        watch.Timeline.AddCandidate(41, true, DefenseTimeline.NoParryHurtbox);
        watch.Timeline.BeginFrame(102, 1.03f, DefensePolicy.StageNone);

        // The parry of that frame holds for a parryable attack only.
        var c = watch.EvaluateAt(100, 41, null, null, in parryable, AttackPath.Melee, default, out var lookup);
        Assert.Equal((DefenseTimeline.Lookup.Recorded, true, (byte)2), (lookup, c.Parry, c.ParryHurtbox));
        c = watch.EvaluateAt(100, 41, null, null, in plain, AttackPath.Melee, default, out _);
        Assert.Equal((false, DefenseTimeline.NoParryHurtbox), (c.Parry, c.ParryHurtbox));

        // The shield of that frame holds unless the attack skips shields.
        c = watch.EvaluateAt(101, 41, null, null, in plain, AttackPath.Melee, default, out _);
        Assert.Equal((true, false), (c.Shield, c.Bounce));
        c = watch.EvaluateAt(101, 41, null, null, in unblockable, AttackPath.Melee, default, out _);
        Assert.False(c.Shield);

        // No guard, a frame never recorded and an attacker the frame didn't know grant nothing.
        c = watch.EvaluateAt(102, 41, null, null, in parryable, AttackPath.Melee, default, out lookup);
        Assert.Equal((DefenseTimeline.Lookup.NoGuard, false, false), (lookup, c.Parry, c.Shield));
        c = watch.EvaluateAt(50, 41, null, null, in parryable, AttackPath.Melee, default, out lookup);
        Assert.Equal((DefenseTimeline.Lookup.FrameMissing, false), (lookup, c.Parry));
        c = watch.EvaluateAt(100, 42, null, null, in parryable, AttackPath.Melee, default, out lookup);
        Assert.Equal((DefenseTimeline.Lookup.AttackerMissing, false), (lookup, c.Parry));
        Assert.Equal((4, 1, 1, 1), (watch.RecordedDecisions, watch.NoGuardDecisions, watch.HistoryMissing, watch.StageOnlyDecisions));
    }

    [Fact]
    public void EncounterLedgerRunsIntroVotesReadinessAndDefeat()
    {
        var book = new EncounterBook(0x1234);
        var s = book.Ensure(10101, 1202, 1202);
        Assert.True(book.Begin(s, 1202, 91202, new Dictionary<byte, uint> { [0] = 5, [1] = 9 }));
        Assert.Equal((EncounterStage.Intro, (ushort)0b11), (s.Stage, s.Participants));
        Assert.False(book.Begin(s, 1202, 91202, new Dictionary<byte, uint> { [0] = 5 }));

        EncounterReport From(byte peer, EncounterReportKind kind) => new EncounterReport
        {
            Kind = kind, Level = s.Level, Boss = s.Boss, Timeline = s.Timeline, Epoch = s.Epoch,
            Attempt = s.Attempt, Cycle = s.Cycle, Generation = peer == 0 ? 5u : 9u,
        };
        // Only a watcher votes; the skip passes once every watcher voted and nobody else is left.
        Assert.False(book.Report(s, 1, From(1, EncounterReportKind.Vote)));
        Assert.True(book.Report(s, 1, From(1, EncounterReportKind.Watching)));
        Assert.True(book.Report(s, 1, From(1, EncounterReportKind.Vote)));
        Assert.False(s.Skip);
        Assert.True(book.Report(s, 0, From(0, EncounterReportKind.Ready)));
        Assert.True(s.Skip);
        // A stale cycle is refused; everyone ready starts the fight.
        var stale = From(1, EncounterReportKind.Ready);
        stale.Cycle--;
        Assert.False(book.Report(s, 1, stale));
        Assert.True(book.Report(s, 1, From(1, EncounterReportKind.Ready)));
        Assert.Equal((EncounterStage.Combat, false), (s.Stage, s.Skip));

        // A new phase asks for readiness again; the win is final and a new start is refused.
        Assert.True(book.Phase(s, 120202));
        Assert.Equal((EncounterStage.Transition, (ushort)0), (s.Stage, s.Ready));
        Assert.True(book.Complete(s));
        Assert.False(book.Abort(s));
        Assert.False(book.Begin(s, 1202, 91202, new Dictionary<byte, uint> { [0] = 5 }));
        Assert.Equal(EncounterStage.Defeated, s.Stage);

        // Everyone leaving an intro aborts it; the next start is a new attempt.
        var t = book.Ensure(10201, 1203, 1203);
        book.Begin(t, 1203, 91203, new Dictionary<byte, uint> { [1] = 9 });
        Assert.True(book.Report(t, 1, new EncounterReport { Kind = EncounterReportKind.Failed, Level = 10201, Boss = 1203,
            Timeline = 91203, Epoch = t.Epoch, Attempt = t.Attempt, Cycle = t.Cycle, Generation = 9 }));
        Assert.Equal(EncounterStage.Aborted, t.Stage);
        Assert.True(book.Begin(t, 1203, 0, new Dictionary<byte, uint> { [0] = 5 }));
        Assert.Equal((EncounterStage.Preparing, 2u), (t.Stage, t.Attempt));
    }

    [Fact]
    public void HostStartsTheSharedIntroForTheTeammateAndKnowsTheCutsceneIsRecent()
    {
        var rt = Runtime();
        World.Level(10101);
        using var link = new Link(rt.Session, new Session());
        var got = new List<EncounterState>();
        link.Client.OnEncounterState += got.Add;
        link.Client.SendPlayerState(new PlayerStateMsg { LevelId = 10101, Hp = 100f, HpMax = 100f, X = 3f, Z = 50f });
        link.Pump();
        link.Client.SendEncounterReport(new EncounterReport { Kind = EncounterReportKind.Subscribe, Level = 10101, Subscription = 1 });
        link.Pump();
        Assert.False(rt.Encounters.BossCutsceneRecent(8f));

        // The host walks into Lore's arena: the game's boss show plays the intro.
        var director = TimelineDirectorMananger.Instance._TimelineDic[91202];
        World.Run("arena 1");
        Assert.Equal(UnityEngine.Playables.PlayState.Playing, director._PlayableDirector.state);
        link.Pump();
        var state = Assert.Single(got);
        Assert.Equal((EncounterStage.Intro, 91202, (ushort)0b11), (state.Stage, state.Timeline, state.Participants));
        var stamp = rt.Encounters.Stamp(1);
        Assert.Equal((state.Epoch, state.Attempt), (stamp.Epoch, stamp.Attempt));
        Assert.True(rt.Encounters.BossCutsceneRecent(8f));

        // The teammate's watching and vote reach the host's ledger.
        foreach (var kind in new[] { EncounterReportKind.Watching, EncounterReportKind.Vote })
            link.Client.SendEncounterReport(new EncounterReport { Kind = kind, Level = 10101, Boss = state.Boss,
                Timeline = 91202, Epoch = state.Epoch, Attempt = state.Attempt, Cycle = state.Cycle,
                Subscription = 1 });
        link.Pump();
        Assert.Equal(((ushort)0b10, (ushort)0b10), (got[^1].Watching, got[^1].Votes));

        // The intro ends; the cutscene stays recent for the spacing window only.
        Assert.Contains("local(started=True ended=False", rt.Encounters.Describe());
        director.StopTimeline();
        Assert.Contains("local(started=True ended=True", rt.Encounters.Describe());
        Assert.True(rt.Encounters.BossCutsceneRecent(8f));
        Frames(8.5f);
        Assert.False(rt.Encounters.BossCutsceneRecent(8f));
    }

    [Fact]
    public void BossRewardReachesTheTeammateRevivesItAndTheLedgerEndsDefeated()
    {
        var rt = Runtime();
        World.Level(10101);
        if (!rt.GameActive) rt.OnGameStart();
        using var link = new Link(rt.Session, new Session());
        var rewards = new List<BossRewardMsg>();
        link.Client.OnBossReward += rewards.Add;
        var answers = new List<PartyLifeMsg>();
        link.Client.OnPartyLife += answers.Add;
        link.Client.SendPlayerState(new PlayerStateMsg { LevelId = 10101, Hp = 100f, HpMax = 100f, X = 1f, Z = 50f });
        link.Pump();
        // The teammate is down before the victory.
        link.Client.SendPartyLife(new PartyLifeMsg { Kind = PartyLifeKind.Down, DeathId = 7, LevelId = 10101 });
        link.Pump();

        // The level's Lore falls in both phases on the host: its drop goes to the host's backpack and to the teammate.
        var backpack = BackPackManager.Instance.Items.Count;
        var save = InteractiveManager.Instance;
        try
        {
            var first = rt.MonsterIndex.Find(1);
            first.DecreaseHp(1e7f, ActorDefine.DeadType.Normal, true);
            var last = rt.MonsterIndex.Find(173);
            last.DecreaseHp(1e7f, ActorDefine.DeadType.Normal, true);
            Assert.True(World.Until(() => rewards.Count > 0 && rt.Encounters.Describe().Contains("Defeated"), link.Pump));
            var reward = Assert.Single(rewards);
            Assert.Equal((10101, 173, 120202, 1202), (reward.LevelId, reward.InstanceId, reward.BossDefineId, reward.DropDefineId));
            Assert.Equal(backpack + reward.Items.Count, BackPackManager.Instance.Items.Count);
            Assert.Contains(answers, a => (a.Kind, a.DeathId) == (PartyLifeKind.ReviveAfterBoss, 7u));
            // A death that reaches the host just after the win still gets the win's revive.
            link.Client.SendPartyLife(new PartyLifeMsg { Kind = PartyLifeKind.Down, DeathId = 8, LevelId = 10101 });
            link.Pump();
            Assert.Contains(answers, a => (a.Kind, a.DeathId) == (PartyLifeKind.ReviveAfterBoss, 8u));
        }
        finally
        {
            // Lore stands again for the other tests of this level.
            save.MonsterStates.RemoveAll(m => m.LevelID == 10101);
            save.StateDic.Remove(360000);
            save.StateDic.Remove(360050);
        }
    }

    [Fact]
    public void WhileTheHostIsDownItsSleepingBossWakesForTheTeammateInFrontOfIt()
    {
        var rt = Runtime();
        World.Level(10101);
        if (!rt.GameActive) rt.OnGameStart();
        using var link = new Link(rt.Session, new Session());
        var teammate = new PlayerStateMsg { LevelId = 10101, Hp = 100f, HpMax = 100f, Z = 52f };
        void Step() { link.Client.SendPlayerState(teammate); link.Pump(); }
        link.Client.SendPlayerEquip(new PlayerEquipMsg());
        Step();
        var lore = rt.MonsterIndex.Find(1);
        World.Host.Frames(30);
        Assert.True(lore.IsSleep());

        World.Run("hit 100");
        Assert.True(World.Until(() => !lore.IsSleep(), Step));
        // The teammate rests; the host stands up again.
        link.Client.SendPartyLife(new PartyLifeMsg { Kind = PartyLifeKind.Rest, LevelId = 10101, Z = 52f });
        Assert.True(World.Until(() => !rt.Life.IsSpectating, Step));
    }

    [Fact]
    public void BossMusicLeftPlayingGoesBackToTheAreaAfterTheQuietRunOrTheBossDeath()
    {
        var rt = Runtime();
        World.Level(10101);
        if (!rt.GameActive) rt.OnGameStart();
        // The level's boss, Lore: its first phase (instance 1) fights to track 12, its last (instance 173) to 13.
        var audio = ProcedureMonoSingleton<AudioManager>.Instance;
        var host = new Session();
        using var link = new Link(host, rt.Session);
        host.SendPlayerState(new PlayerStateMsg { LevelId = 10101, Hp = 100f, HpMax = 100f });
        link.Pump();
        Frames(15f); // past the loaded level's reset rechecks

        // A client hears the boss track with no fight anywhere: kept under 10 s, put back after.
        audio.PlayMusic((GameDef.AudioType)12);
        float t = Time.realtimeSinceStartup + 1f;
        int watchdog = rt.Music.WatchdogCleared, fallback = rt.Music.FallbackCleared;
        rt.Music.Tick(t);
        rt.Music.Tick(t + 5f);
        Assert.False(audio.IsPlayingAreaBgm());
        rt.Music.Tick(t + 10.5f);
        Assert.True(audio.IsPlayingAreaBgm());
        Assert.Equal(watchdog + 1, rt.Music.WatchdogCleared);

        // The host's boss died in its last phase and the game left the first phase's track on: 6 s later the area's music is back.
        Frames(11f);
        audio.PlayMusic((GameDef.AudioType)12);
        rt.Music.NoteDeath(173);
        t = Time.realtimeSinceStartup;
        rt.Music.Tick(t + 3f);
        Assert.False(audio.IsPlayingAreaBgm());
        rt.Music.Tick(t + 6.5f);
        Assert.True(audio.IsPlayingAreaBgm());
        Assert.Equal((watchdog + 1, fallback + 1), (rt.Music.WatchdogCleared, rt.Music.FallbackCleared));
    }

    [Fact]
    public void StuckChestViewIsReportedAndEndedOnceWhileAClosedOneIsForgotten()
    {
        var rt = Runtime();
        var player = World.Level(6401);
        using var link = new Link(rt.Session, new Session());
        var logged = new List<string>();
        Action<LogLevel, string, string> listen = (_, _, line) => { lock (logged) logged.Add(line); };
        ManualLogSource.Logged += listen;
        try
        {
            PlayerShowState Show(PlayerShowState.ShowType type)
            {
                var s = new PlayerShowState { ShowTypeInst = type, _Owner = player, EndTimer = Time.time + 1f };
                player.Machine.CurrentState = s;
                ChestInteractionSafety.Enter(s);
                return s;
            }

            Show(PlayerShowState.ShowType.ChestView);
            ChestInteractionSafety.Tick(true);
            Frames(ChestInteractionSafety.StuckSeconds + 0.5f);
            ChestInteractionSafety.Tick(true);
            ChestInteractionSafety.Tick(true);
            Assert.Single(logged, l => l.Contains("chest view stuck"));
            Assert.Single(logged, l => l.Contains("ended the stuck chest view"));

            // A view that closed, or another kind of show, is not watched.
            ChestInteractionSafety.Exit(Show(PlayerShowState.ShowType.DarkChestView));
            Show(PlayerShowState.ShowType.Normal);
            Frames(ChestInteractionSafety.StuckSeconds + 0.5f);
            ChestInteractionSafety.Tick(true);
            Assert.Single(logged, l => l.Contains("chest view stuck"));
        }
        finally { ManualLogSource.Logged -= listen; }
    }

    [Fact]
    public void AllySpellsSoldInTheShopAndEachCastReachesTheTeammateInRange()
    {
        var rt = Runtime();
        var player = World.Level(6501);
        if (!rt.GameActive) rt.OnGameStart();
        using var link = new Link(rt.Session, new Session());
        var got = new List<AllySpellMsg>();
        link.Client.OnAllySpell += got.Add;
        Assert.True(World.Until(() => GlobalConfig.ConfigData._MagicByID.ContainsKey(AllySpellCatalog.Heal.Id)));
        var stock = World.Run("shop " + AllySpellCatalog.Shop);
        Assert.Contains("Kindred Mending", stock);
        Assert.Contains("Kindred Oath", stock);
        World.Run("buy " + AllySpellCatalog.Heal.ShopItemId, "buy " + AllySpellCatalog.Buff.ShopItemId);

        // The oath goes to the party as it succeeds, the heal on its first recovery tick.
        World.Run("cast " + AllySpellCatalog.Buff.Id, "cast " + AllySpellCatalog.Heal.Id);
        Assert.True(World.Until(() => got.Count == 2, link.Pump));
        Assert.Equal(new[] { (byte)AllySpellCatalog.Kind.Buff, (byte)AllySpellCatalog.Kind.Heal }, got.ConvertAll(m => m.Kind));

        // A teammate's heal reaches this player only from within range.
        var buffs = player._MyBuffController;
        buffs.StopBuff(AllySpellCatalog.Heal.BuffId);
        link.Client.SendAllySpell(new AllySpellMsg { LevelId = 6501, Kind = (byte)AllySpellCatalog.Kind.Heal, X = 30f });
        link.Pump();
        Assert.Null(buffs.GetBuff(AllySpellCatalog.Heal.BuffId));
        link.Client.SendAllySpell(new AllySpellMsg { LevelId = 6501, Kind = (byte)AllySpellCatalog.Kind.Heal, X = 3f });
        link.Pump();
        Assert.NotNull(buffs.GetBuff(AllySpellCatalog.Heal.BuffId));
    }

    private static CoopRuntime Runtime() => World.Runtime;

    private static (float Max, float Hp) Health(Monster m) => (m._ActorModel.HPMax.Value, m._ActorModel.HP.Value);

    private static void Frames(float seconds) => World.Host.Frames((int)(seconds * 60f) + 1);
}
