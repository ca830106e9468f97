using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AILimitCoop;
using AILimitCoop.Game;
using AILimitCoop.Net;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Coop.Tests;

/// <summary>Game/ part B: the patch installer, the ghost registry, the seasonal shop windows and
/// the monster side of the hit relay.</summary>
public class GameBTests
{
    [Fact]
    public void HooksApplyInstallsEveryPatchAndSkipsADisabledGroup()
    {
        _ = World.Runtime;
        var classes = typeof(Hooks).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0).ToList();
        int monster = classes.Count(t => Hooks.GroupOf(t) == "Monster");
        var decreaseHp = AccessTools.DeclaredMethod(typeof(Monster), nameof(Monster.DecreaseHp));
        string defaults = (string)CoopConfig.PatchGroups.DefaultValue;
        try
        {
            Reapply("Lifecycle, Ghost;Hit,overlay");
            Assert.Equal((classes.Count - monster, 0, monster), (Hooks.Applied, Hooks.Failed, Hooks.Skipped));
            Assert.DoesNotContain("com.ailimit.coop", (System.Collections.Generic.IEnumerable<string>)Harmony.GetPatchInfo(decreaseHp)?.Owners ?? Array.Empty<string>());

            Reapply(defaults);
            Assert.Equal((classes.Count, 0, 0), (Hooks.Applied, Hooks.Failed, Hooks.Skipped));
            Assert.Contains("com.ailimit.coop", Harmony.GetPatchInfo(decreaseHp).Owners);
        }
        finally { CoopConfig.PatchGroups.Value = defaults; }
    }

    private static void Reapply(string groups)
    {
        // Each method loses all of the co-op's patches at once, so no half-unpatched method is rebuilt.
        var harmony = new Harmony("com.ailimit.coop");
        foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            harmony.Unpatch(method, HarmonyPatchType.All, "com.ailimit.coop");
        Hooks.Applied = Hooks.Failed = Hooks.Skipped = 0;
        CoopConfig.PatchGroups.Value = groups;
        Hooks.Apply();
    }

    [Fact]
    public void GhostRegistryFindsRegisteredBodiesAndLetsZombiesExpire()
    {
        var ghost = new RemotePlayer(new Peer { Id = 7, Name = "gameb" });
        // Addresses of objects of their own, so no live object of the run shares one.
        nint player = new Il2CppSystem.Object().Pointer, machine = new Il2CppSystem.Object().Pointer,
            late = new Il2CppSystem.Object().Pointer;
        GhostRegistry.RegisterPlayer(player, ghost);
        GhostRegistry.RegisterMachine(machine, ghost);
        Assert.True(GhostRegistry.IsGhostPlayer(player) && GhostRegistry.IsGhostMachine(machine));
        Assert.False(GhostRegistry.IsGhostPlayer(machine) || GhostRegistry.IsGhostMachine(0));

        // Unregistered: its pointers stay ghosts as a zombie, a machine found later through its
        // owner too, until Prune sees the zombie's body gone.
        GhostRegistry.Unregister(ghost);
        GhostRegistry.RegisterMachineForOwner(late, player);
        Assert.True(GhostRegistry.IsGhostPlayer(player) && GhostRegistry.IsGhostMachine(late));
        GhostRegistry.Prune(100, 50f);
        Assert.False(GhostRegistry.IsGhostPlayer(player) || GhostRegistry.IsGhostMachine(machine) || GhostRegistry.IsGhostMachine(late));

        // Cleared: ten frames of grace, counted by Prune.
        GhostRegistry.RegisterPlayer(player, ghost);
        GhostRegistry.RegisterMachine(machine, ghost);
        GhostRegistry.Clear();
        GhostRegistry.Prune(109, 51f);
        Assert.True(GhostRegistry.IsGhostPlayer(player) && GhostRegistry.IsGhostMachine(machine));
        GhostRegistry.Prune(110, 51f);
        Assert.False(GhostRegistry.IsGhostPlayer(player) || GhostRegistry.IsGhostMachine(machine));
    }

    [Fact]
    public void SeasonalHatsSellOnlyWithinTheirDateWindows()
    {
        // Witch Hat and Pumpkin Head: Oct 1 - Nov 15. Antlers and Ribbon: Dec 1 - Jan 6, across the year.
        foreach (var hat in new[] { HolidayItemCatalog.WitchHat, HolidayItemCatalog.PumpkinHead })
        {
            Assert.Equal(HolidayItemCatalog.GrayrhinoGrocery, hat.ShopId);
            Assert.True(HolidayItemCatalog.InShop(hat, new DateTime(2025, 10, 1)));
            Assert.True(HolidayItemCatalog.InShop(hat, new DateTime(2025, 11, 15, 23, 59, 0)));
            Assert.False(HolidayItemCatalog.InShop(hat, new DateTime(2025, 9, 30)));
            Assert.False(HolidayItemCatalog.InShop(hat, new DateTime(2025, 11, 16)));
        }
        foreach (var hat in new[] { HolidayItemCatalog.BranchAntlers, HolidayItemCatalog.RibbonBow })
        {
            Assert.True(HolidayItemCatalog.InShop(hat, new DateTime(2025, 12, 1)));
            Assert.True(HolidayItemCatalog.InShop(hat, new DateTime(2026, 1, 6)));
            Assert.False(HolidayItemCatalog.InShop(hat, new DateTime(2026, 1, 7)));
            Assert.False(HolidayItemCatalog.InShop(hat, new DateTime(2025, 11, 30)));
        }
        Assert.False(HolidayItemCatalog.InShop((HolidayItemCatalog.Item)null, new DateTime(2025, 10, 31)));
    }

    [Fact]
    public void HitOnAMonsterSimulatedElsewhereIsForwardedAndItsSimulatorAppliesItOnce()
    {
        var rt = World.Runtime;
        var player = Level(10101);
        // No monster of the stand-in levels has more than one hurtbox: the teammate's is the test's own, with two.
        var theirs = Foe(731, 500f, 2);
        try
        {
            HitGoesToTheSimulatorAndLandsOnce(rt, player, theirs);
        }
        finally
        {
            // It leaves the level with the test, so no later test meets it there.
            LevelLoadManager.Instance.CurLevelRoot.ActorList.Remove(theirs);
            UnityEngine.Object.Destroy(theirs.gameObject);
        }
    }

    private static void HitGoesToTheSimulatorAndLandsOnce(CoopRuntime rt, Player player, Monster theirs)
    {
        var ours = rt.MonsterIndex.Find(5);
        using var link = new Link(rt.Session);
        var got = new List<MonsterHitMsg>();
        link.Client.OnMonsterHit += (_, m) => got.Add(m);
        Teammate(rt, link, 3f, 0f);
        rt.Authority.Assign(731, link.Client.LocalPeerId);

        // The local player's hit on the teammate's monster goes to the teammate; the copy here still shows it.
        var hurtbox = theirs.GetComponentsInChildren<BaseGetHit>()[1];
        float theirHp = theirs.Hp;
        Assert.True(HitRelay.OnCommonGetHit(hurtbox, player.transform, (ActorDefine.FightType)1, Vector3.forward,
            Vector3.back, new Vector3(1f, 1f, 0f), new FinalAttackInfo { TotalHurt = 40 }));
        link.Pump();
        var sent = Assert.Single(got);
        Assert.Equal((10101, 731, (byte)0, (byte)1, 40, 1f), (sent.LevelId, sent.InstanceId, sent.AttackerPeerId, sent.HurtboxIndex, sent.Final.TotalHurt, sent.PX));
        Assert.Equal(theirHp, theirs.Hp);

        // The teammate's hit on this side's monster, sent twice, lands once.
        var (epoch, attempt) = rt.Encounters.Stamp(5);
        var hit = new MonsterHitMsg { HitId = 9, LevelId = 10101, InstanceId = 5, FightType = 1, AttackerInstanceId = -1,
            EncounterEpoch = epoch, EncounterAttempt = attempt, Final = new FinalAttackInfoData { TotalHurt = 40 } };
        link.Client.SendMonsterHit(hit);
        link.Client.SendMonsterHit(hit);
        link.Pump();
        // The simulator's hit runs through Monster.DecreaseHp, which scales its full health to the party first.
        Assert.Equal(ours.HpMax - 40f, ours.Hp);
    }

    [Fact]
    public void HitOnAMonsterBuiltDifferentlyOnTheTwoGamesStaysOnItsOwnGame()
    {
        var rt = World.Runtime;
        var player = Level(10101);
        var warden = rt.MonsterIndex.Find(9);
        var host = new Session();
        using var link = new Link(host, rt.Session);
        var got = new List<MonsterHitMsg>();
        host.OnMonsterHit += (_, m) => got.Add(m);

        // The host's save has Lore beaten, so its warden is the awakened kind: the monster sync here marks it diverged.
        var state = new MonsterState { InstanceId = 9, DefineId = 1004, X = -30f, Z = -10f, Hp = 800f, HpMax = 800f };
        Assert.True(World.Until(() => rt.MonsterClient.IsDiverged(9), () =>
        {
            host.SendMonsterOwners(10101, new List<KeyValuePair<int, byte>>(), 1);
            host.SendMonsterStates(10101, Time.realtimeSinceStartup, 1, new[] { state });
            link.Pump();
        }));

        // The local player's hit on this game's own warden lands here and is not sent to the host's.
        Assert.True(HitRelay.OnCommonGetHit(warden.GetComponentInChildren<BaseGetHit>(), player.transform, (ActorDefine.FightType)1,
            Vector3.forward, Vector3.back, Vector3.zero, new FinalAttackInfo { TotalHurt = 40 }));
        link.Pump();
        Assert.Empty(got);
    }

    [Fact]
    public void RelayedExecutionAndBackstabRunOnceOnTheSimulator()
    {
        var rt = World.Runtime;
        Level(10101);
        var husk = rt.MonsterIndex.Find(6);
        using var link = new Link(rt.Session);
        Teammate(rt, link, -16f, 28f);

        // The teammate's execution, sent twice, runs once here with the damage it sent; then its backstab.
        var (epoch, attempt) = rt.Encounters.Stamp(6);
        var execution = new MonsterHitMsg { HitId = 31, LevelId = 10101, InstanceId = 6, FightType = 254, AttackerInstanceId = -1,
            EncounterEpoch = epoch, EncounterAttempt = attempt, Final = new FinalAttackInfoData { TotalHurt = 120 } };
        link.Client.SendMonsterHit(execution);
        link.Client.SendMonsterHit(execution);
        link.Pump();
        Assert.Equal(husk.HpMax - 120f, husk.Hp);
        float hp = husk.Hp;
        link.Client.SendMonsterHit(execution with { HitId = 32, FightType = MonsterHitMsg.BackStabFightType,
            Final = new FinalAttackInfoData { TotalHurt = 90 } });
        link.Pump();
        Assert.Equal(hp - 90f, husk.Hp);
    }

    [Fact]
    public void ForwardedHitsAreJudgedTimedAndCancelledByTheirRules()
    {
        // The victim's reaction against the forwarded hit: accepted once, each stale field refused.
        var ledger = new ForwardedHitLedger();
        var sent = new ForwardedHit { VictimPeer = 1, HitId = 5, LevelId = 7302, InstanceId = 40, OwnerEpoch = 3,
            EncounterEpoch = 2, EncounterAttempt = 1, Actor = 77, Path = AttackPath.Melee, ForwardedAt = 10f };
        ledger.Record(sent);
        var facts = new AttackerFacts { LevelId = 7302, Mine = true, OwnerEpoch = 3, EncounterEpoch = 2,
            EncounterAttempt = 1, Actor = 77, Alive = true };
        var reply = new GhostHitResultMsg { VictimPeerId = 1, HitId = 5, LevelId = 7302, InstanceId = 40,
            EncounterEpoch = 2, EncounterAttempt = 1, Path = AttackPath.Melee, FightType = 4 };
        ReactionVerdict Judge(GhostHitResultMsg r, AttackerFacts f, float now = 10.5f) => ledger.Validate(r, _ => f, now, out _);
        Assert.Equal(ReactionVerdict.ActorDead, Judge(reply, facts with { Alive = false }));
        Assert.Equal(ReactionVerdict.ActorReplaced, Judge(reply, facts with { Actor = 78 }));
        Assert.Equal(ReactionVerdict.OwnershipChanged, Judge(reply, facts with { Mine = false }));
        Assert.Equal(ReactionVerdict.Expired, Judge(reply, facts, 11.6f));
        Assert.Equal(ReactionVerdict.WrongPath, Judge(reply with { FightType = 2 }, facts));
        Assert.Equal(ReactionVerdict.EncounterChanged, Judge(reply with { EncounterAttempt = 2 }, facts));
        Assert.Equal(ReactionVerdict.WrongInstance, Judge(reply with { InstanceId = 41 }, facts));
        Assert.Equal(ReactionVerdict.UnknownHit, Judge(reply with { HitId = 6 }, facts));
        Assert.Equal(ReactionVerdict.Accepted, Judge(reply, facts));
        Assert.Equal(ReactionVerdict.Duplicate, Judge(reply, facts));
        Assert.Equal(1, ledger.Verdicts[(int)ReactionVerdict.Accept]);

        // The timeline: a hit is held until one full frame shows its impact, on time if it came before.
        var timeline = new HitTimeline<int>();
        var outcomes = new List<HitOutcome>();
        var found = new PresentationView { HasReplica = true, TimelineMatches = true, Clock = 11f,
            Crossing = PresentationHistory.Crossing.Found, PresentedFrame = 100 };
        timeline.Enqueue(new GhostHitMsg { SimulatorPeerId = 1, HitId = 1, ImpactTime = 10f }, 0, 10f, 99, 10f, out _);
        timeline.Enqueue(new GhostHitMsg { SimulatorPeerId = 1, HitId = 2, ImpactTime = 10f }, 0, 10f, 103, 10f, out _);
        timeline.Tick(100, 10f, _ => CancelReason.None, _ => found, (_, r) => outcomes.Add(r.Outcome), null);
        Assert.Empty(outcomes);
        timeline.Enqueue(new GhostHitMsg { SimulatorPeerId = 1, HitId = 3, ImpactTime = -1f }, 0, 10f, 103, 10f, out _);
        timeline.Tick(103, 10.1f, _ => CancelReason.None, _ => found, (_, r) => outcomes.Add(r.Outcome), null);
        Assert.Equal(new[] { HitOutcome.Immediate, HitOutcome.Late, HitOutcome.Fallback }, outcomes);
        Assert.Equal((1, 1), (timeline.OnTime, timeline.Late));
        Assert.Contains("fallback=1 NoImpactTime=1", timeline.Diagnostics);

        // The relay's own check cancels a waiting hit once the level goes or the victim dies.
        var rt = World.Runtime;
        var player = Level(10101);
        using var link = new Link(rt.Session);
        var ghostHit = new GhostHitMsg { SimulatorPeerId = 1, VictimPeerId = 0, HitId = 21, LevelId = 10101, InstanceId = 5,
            ImpactTime = -1f, HasFinal = true };
        int levelChanged = HitRelay.TimelineCancels(CancelReason.LevelChanged), died = HitRelay.TimelineCancels(CancelReason.VictimDied);
        HitRelay.ReceiveGhostHit(ghostHit);
        Assert.Equal(1, HitRelay.PendingHits);
        LevelLoadManager.Instance.LoadingLevel = true;
        HitRelay.TickTimeline(Time.frameCount, Time.realtimeSinceStartup);
        LevelLoadManager.Instance.LoadingLevel = false;
        HitRelay.ReceiveGhostHit(ghostHit with { HitId = 22 });
        player.Hp = 0f;
        HitRelay.TickTimeline(Time.frameCount, Time.realtimeSinceStartup);
        player.Hp = 100f;
        Assert.Equal((0, levelChanged + 1, died + 1), (HitRelay.PendingHits, HitRelay.TimelineCancels(CancelReason.LevelChanged), HitRelay.TimelineCancels(CancelReason.VictimDied)));
    }

    private static Player Level(int id)
    {
        var player = World.Level(id);
        if (!World.Runtime.GameActive) World.Runtime.OnGameStart();
        return player;
    }

    /// <summary>The linked teammate's ghost stands at (x, z) of level 10101, its body built.</summary>
    private static void Teammate(CoopRuntime rt, Link link, float x, float z)
    {
        link.Client.SendPlayerEquip(new PlayerEquipMsg());
        Assert.True(World.Until(() =>
        {
            link.Client.SendPlayerState(new PlayerStateMsg { LevelId = 10101, Hp = 100f, HpMax = 100f, X = x, Z = z });
            link.Pump();
            return rt.Ghosts.Get(link.Client.LocalPeerId)?.PlayerComp != null;
        }));
    }

    /// <summary>A monster of the current level with its hurtboxes.</summary>
    private static Monster Foe(int instance, float hp, int hurtboxes)
    {
        var m = new GameObject("GameBTests_Monster" + instance).AddComponent<Monster>();
        m.InstanceId = instance;
        m._Define = new MonsterDefine { ID = 9001 };
        m._ActorModel = new SenseGame.Logic.CommonModel { HP = new SyncValue<float> { Value = hp }, HPMax = new SyncValue<float> { Value = hp } };
        for (int i = 0; i < hurtboxes; i++)
            new GameObject("GameBTests_Hurtbox" + i).AddComponent<BaseGetHit>().transform.SetParent(m.transform, false);
        LevelLoadManager.Instance.CurLevelRoot.ActorList.Add(m);
        return m;
    }
}
