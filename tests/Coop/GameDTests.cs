/*
 * Pins down the co-op's game-side rules by feeding them fixed numbers, and drives the running
 * simulation for the behaviours that need a world. The pure-rule tests call static helpers or
 * small ledgers directly: PvP eligibility and damage presets, finisher reach, lock sight, arena
 * bounds, room clears, stage exits and weak-point prediction. The world tests share World.Runtime
 * and whatever level it is on, so each one sets its level first and starts the game only when it
 * is not already active. A Link joins a client to the runtime's session, and World.Until keeps
 * pumping it until the expected messages or state show up.
 */
using System.Collections.Generic;
using System.IO;
using AILimitCoop.Game;
using AILimitCoop.Net;
using Xunit;

namespace Coop.Tests;

/// <summary>Game/ part D: PvP rules, the lock's sight rule, the arena and its save, the local attack's
/// sends, the ghost's equipment, room clears, stage exits and weak-point hits.</summary>
public class GameDTests
{
    [Fact]
    public void PvpNeedsBothPlayersReadyOnOneLevelAndScalesDamageByPreset()
    {
        var other = new PlayerStateMsg { LevelId = 10801, Flags = PlayerFlags.PvpOptIn | PlayerFlags.WeaponDrawn };
        // The arguments read as: the host allows PvP, this player opted in, this player's level,
        // and the other player's state. The other player carries both the opt-in and a drawn
        // weapon, so each refused case below changes one condition.
        Assert.True(PvpRules.CanFight(true, true, 10801, other));
        Assert.False(PvpRules.CanFight(false, true, 10801, other));     // the host does not allow it
        Assert.False(PvpRules.CanFight(true, false, 10801, other));     // this player did not opt in
        Assert.False(PvpRules.CanFight(true, true, 10101, other));      // another level
        Assert.False(PvpRules.CanFight(true, true, 10801, null));
        other.Flags |= PlayerFlags.Spectating;
        Assert.False(PvpRules.CanFight(true, true, 10801, other));      // opted in but out of play

        var low = PvpRules.DamageFor(PvpDamagePreset.Low);
        Assert.Equal((0.35f, 0.2f), (low.Weapons, low.Spells));
        var full = PvpRules.DamageFor(PvpDamagePreset.Full);
        Assert.Equal((1f, 1f), (full.Weapons, full.Spells));
        // Every preset in the menu order maps back to itself through PresetOf, so DamageFor gives
        // each preset a distinct pair. A pair that no preset has, such as 0.6/0.6, yields null.
        foreach (var preset in PvpRules.DamageMenuOrder)
            Assert.Equal(preset, PvpRules.PresetOf(PvpRules.DamageFor(preset)));
        Assert.Null(PvpRules.PresetOf(new PvpDamage(0.6f, 0.6f)));
        // A name taken as a spell or item uses the spells factor, so the Standard preset scales a
        // fire spell to 0.3.
        Assert.Equal(0.3f, PvpRules.DamageScale(PvpRules.DamageFor(PvpDamagePreset.Standard), PvpRules.IsSpellOrItem("P_Magic_Fire", true)));
    }

    [Fact]
    public void FinisherReachSpacingAndDamage()
    {
        // Attacker at the origin facing +z; the victim 2 m ahead facing away (its back to the attacker).
        Assert.True(PvpFinisherRules.InReach(PvpFinisherKind.Riposte, 0, 0, 0, 0f, 0, 0, 2f, 0f, false));
        // The arguments read as: kind, the attacker's x, y, z and yaw, the victim's x, y, z and
        // yaw, and whether the test runs on the victim's side.
        Assert.True(PvpFinisherRules.InReach(PvpFinisherKind.Backstab, 0, 0, 0, 0f, 0, 0, 2f, 0f, false));
        // Facing the attacker, a backstab is refused; 3 m is beyond the attacker's reach but within the victim's allowance.
        Assert.False(PvpFinisherRules.InReach(PvpFinisherKind.Backstab, 0, 0, 0, 0f, 0, 0, 2f, 180f, false));
        Assert.False(PvpFinisherRules.InReach(PvpFinisherKind.Riposte, 0, 0, 0, 0f, 0, 0, 3f, 0f, false));
        Assert.True(PvpFinisherRules.InReach(PvpFinisherKind.Riposte, 0, 0, 0, 0f, 0, 0, 3f, 0f, true));
        // The attacker turned away misses; the victim's side does not test the attacker's facing.
        Assert.False(PvpFinisherRules.InReach(PvpFinisherKind.Riposte, 0, 0, 0, 180f, 0, 0, 2f, 0f, false));
        Assert.True(PvpFinisherRules.InReach(PvpFinisherKind.Riposte, 0, 0, 0, 180f, 0, 0, 2f, 0f, true));
        // The victim is raised 2 m at the same 2 m distance and fails even on the victim's side,
        // so height is checked on both sides.
        Assert.False(PvpFinisherRules.InReach(PvpFinisherKind.Riposte, 0, 0, 0, 0f, 0, 2f, 2f, 0f, true)); // too high

        // For a 3 m gap the second item of the spot is 1.4 and the third is a yaw of ±180. A 5 m
        // gap or a near-zero one gives no spot at all.
        var spot = PvpFinisherRules.SpacingSpot(0f, 0f, 0f, 3f);
        Assert.NotNull(spot);
        Assert.Equal(1.4f, spot.Value.Item2, 3);
        Assert.Equal(180f, System.MathF.Abs(spot.Value.Item3), 3);     // facing back at the attacker
        Assert.Null(PvpFinisherRules.SpacingSpot(0f, 0f, 0f, 5f));      // too far to move
        Assert.Null(PvpFinisherRules.SpacingSpot(0f, 0f, 0f, 0.01f));   // no bearing

        // Damage is the base times the factor, 200 × 0.3 = 60. A negative base gives 0.
        Assert.Equal(60f, PvpFinisherRules.Damage(200f, 0.3f), 3);
        Assert.Equal(0f, PvpFinisherRules.Damage(-5f, 1f));
    }

    [Fact]
    public void LockIsLostOnlyAfterSightIsBlockedForTheWholeGrace()
    {
        float hidden = 0f;
        // Nine blocked checks, each one interval long, do not lose the lock, but the tenth does.
        // So the grace is longer than nine intervals and at most ten.
        for (int i = 0; i < 9; i++) hidden = PvpLockRules.HiddenFor(hidden, true, PvpLockRules.SightCheckInterval);
        Assert.False(PvpLockRules.LostSight(hidden));
        hidden = PvpLockRules.HiddenFor(hidden, true, PvpLockRules.SightCheckInterval);
        Assert.True(PvpLockRules.LostSight(hidden));
        // One clear look starts the grace over; a long hitch adds at most one second.
        Assert.Equal(0f, PvpLockRules.HiddenFor(hidden, false, 0.1f));
        // A 30 s hitch adds only 1 s. A NaN total is reset to 0 instead of being carried forward.
        Assert.Equal(1f, PvpLockRules.HiddenFor(0f, true, 30f));
        Assert.Equal(0f, PvpLockRules.HiddenFor(float.NaN, true, 0f));
    }

    [Fact]
    public void ArenaInsideTestTakesTheLevel()
    {
        // The Fog arena surrounds (92, -660, -154) on level 10801. The same point on another
        // level, 60 above it or 72 to the side is outside, and 60 below it counts as having fallen
        // off.
        Assert.True(PvpArenaRules.Inside(10801, 92f, -660f, -154f));
        Assert.Same(PvpArenaRules.Fog, PvpArenaRules.At(10801, 92f, -660f, -154f));
        Assert.False(PvpArenaRules.Inside(10101, 92f, -660f, -154f));   // same spot, another level
        Assert.False(PvpArenaRules.Inside(10801, 92f, -600f, -154f));   // above the copy
        Assert.False(PvpArenaRules.Inside(10801, 20f, -660f, -154f));   // beside it
        Assert.True(PvpArenaRules.Fog.FellOff(92f, -720f, -154f));
    }

    [Fact]
    public void SaveInsideTheArenaIsWrittenWithoutTheArenaPlace()
    {
        // Level 10801 holds the Fog arena, so the first save is taken inside it and the second
        // outside it, at 5,0,5.
        World.Level(10801);
        // Saved moves the local player, runs save and returns the text written to
        // ArchiveManager.SavePath.
        string Saved(string move)
        {
            World.Run(move, "save");
            return File.ReadAllText(ArchiveManager.SavePath);
        }
        // Inside the arena the save records savepos=False, with no place. Outside it, the position
        // is stored.
        Assert.Contains("savepos=False", Saved("move 92 -660 -154"));
        Assert.Contains("savepos=True pos=5,0,5", Saved("move 5 0 5"));
    }

    [Fact]
    public void LocalAttackSendsItsEffectItsShotAndItsWorldEffect()
    {
        var rt = World.Runtime;
        World.Level(10101);
        // The runtime is shared across tests, so the game is started only when it is not already
        // active.
        if (!rt.GameActive) rt.OnGameStart();
        using var link = new Link(rt.Session);
        var effects = new List<string>();
        var shots = new List<(ProjectilePhase, string)>();
        var world = new List<string>();
        link.Client.OnPlayerFx += m => effects.Add(m.Effect);
        link.Client.OnPlayerProjectile += m => shots.Add((m.Phase, m.Address));
        link.Client.OnPlayerWorldFx += m => world.Add(m.Address);
        World.Host.Frames(5);
        World.Run("attack skill");
        // Keeps pumping the link until both a world effect and a first shot have arrived.
        Assert.True(World.Until(() => world.Count > 0 && shots.Count > 0, link.Pump));
        // One skill attack yields exactly one player effect and one world effect, both with the
        // same name. Its first shot message is the Start phase of the bullet.
        Assert.Equal(new[] { "Fx_SwordSkillAttack1" }, effects);
        Assert.Equal((ProjectilePhase.Start, "Bullet_SwordSkillAttack1"), shots[0]);
        Assert.Equal(new[] { "Fx_SwordSkillAttack1" }, world);
        // The shot flies and ends.
        Assert.True(World.Until(() => shots[^1].Item1 == ProjectilePhase.End, link.Pump));
        // Between Start and End, at least one Move update is sent.
        Assert.Contains(shots, s => s.Item1 == ProjectilePhase.Move);
    }

    [Fact]
    public void GhostTakesTheSendersWeaponStateAndEnchantmentOnceItsEquipmentIsReady()
    {
        var rt = World.Runtime;
        World.Level(10101);
        if (!rt.GameActive) rt.OnGameStart();
        using var link = new Link(rt.Session);
        // The equipment message goes first. The ghost's weapon takes the enchantment only once
        // that equipment is ready, so the loop resends the state on every try.
        link.Client.SendPlayerEquip(new PlayerEquipMsg());
        // No Flags are set, so WeaponDrawn is absent and the ghost should show its weapon
        // sheathed. The enchantment is Magic for 30 s.
        var state = new PlayerStateMsg { LevelId = 10101, Hp = 100f, HpMax = 100f, X = 3f, Enchant = (byte)AttrType.Magic, EnchantSeconds = 30f };
        Player ghost = null;
        Assert.True(World.Until(() =>
        {
            link.Client.SendPlayerState(state);
            link.Pump();
            // The ghost is looked up by the client's peer id and may not exist yet, hence the null
            // checks.
            ghost = rt.Ghosts.Get(link.Client.LocalPeerId)?.PlayerComp;
            return ghost?.CurrentWeapon?.GetEnchantsType() == AttrType.Magic;
        }));
        // The sender's weapon is sheathed; the local player's own weapon is untouched.
        Assert.False(ghost.IsHoldWeapon());
        Assert.True(GameState.LocalPlayer.IsHoldWeapon());
        // The local weapon keeps its own enchant type, AttrType.Num, so the ghost's Magic
        // enchantment did not spill onto it.
        Assert.Equal(AttrType.Num, GameState.LocalPlayer.CurrentWeapon.GetEnchantsType());
    }

    [Fact]
    public void RoomClearsAreHeldDeduplicatedAndDroppedOnceCleared()
    {
        // 0.5 is the hold before a clear falls due: a clear offered at 10 is not due at 10.4 but
        // is due at 10.5.
        var ledger = new RoomClearLedger(0.5f);
        var a = new RoomClearMsg { LevelId = 11003, Kind = RoomClearKind.RogueRoom, Path = "Root/RoomA" };
        var b = new RoomClearMsg { LevelId = 11003, Kind = RoomClearKind.BossRushRoom, RushBoss = 4 };
        var due = new List<RoomClearMsg>();
        Assert.True(ledger.Offer(a, 10f));
        Assert.False(ledger.Offer(a, 10.2f));                           // already held
        // A RogueRoom message with no Path is refused.
        Assert.False(ledger.Offer(new RoomClearMsg { LevelId = 11003, Kind = RoomClearKind.RogueRoom }, 10f));
        Assert.True(ledger.Offer(b, 10f));
        ledger.TakeDue(10.4f, due);
        Assert.Empty(due);
        ledger.MarkCleared(b.Key);                                      // opened here during the wait
        // b was marked cleared while it was held, so only a comes out when due, and nothing is
        // left pending.
        ledger.TakeDue(10.5f, due);
        Assert.Equal(new[] { a }, due);
        Assert.Equal(0, ledger.PendingCount);

        // Once a room is cleared, a new offer of it is refused and counted in AlreadyClear. Forget
        // lets it be offered again.
        ledger.MarkCleared(a.Key);
        Assert.False(ledger.Offer(a, 11f));
        Assert.Equal(1, ledger.AlreadyClear);
        ledger.Forget(a.Key);
        Assert.True(ledger.Offer(a, 12f));

        // With the first flag set, the wait holds even at 9 s against a 1 s limit. Otherwise the
        // second flag holds it only while the elapsed time is below the limit: 0.5 holds, 1 does
        // not.
        Assert.True(RoomClearLedger.WaitForOwnReward(true, false, 9f, 1f));
        Assert.True(RoomClearLedger.WaitForOwnReward(false, true, 0.5f, 1f));
        Assert.False(RoomClearLedger.WaitForOwnReward(false, true, 1f, 1f));
    }

    [Fact]
    public void StageExitIsFollowedBySpectatorsAndAnnouncedToOthers()
    {
        // The arguments read as: this level, the sender's level, loading, spectating, the target
        // stage, and whether a move is already underway. A spectator follows the exit and anyone
        // else is only told about it.
        Assert.Equal(RogueStageRules.Reaction.Follow, RogueStageRules.Decide(11003, 11003, false, true, 11004, false));
        Assert.Equal(RogueStageRules.Reaction.Notify, RogueStageRules.Decide(11003, 11003, false, false, 11004, false));
        Assert.Equal(RogueStageRules.Reaction.Ignore, RogueStageRules.Decide(11003, 11005, false, true, 11004, false)); // another level
        Assert.Equal(RogueStageRules.Reaction.Ignore, RogueStageRules.Decide(11003, 11003, true, true, 11004, false));  // loading
        Assert.Equal(RogueStageRules.Reaction.Ignore, RogueStageRules.Decide(11003, 11003, false, true, 11004, true));  // already going
        Assert.Equal(RogueStageRules.Reaction.Ignore, RogueStageRules.Decide(11003, 11003, false, true, 0, false));     // unknown target
        Assert.Equal(RogueStageRules.Reaction.Ignore, RogueStageRules.Decide(11003, 11003, false, true, 11001, false)); // back to the hall
        // The wait for maps holds only while the flag is set, and its limit lies between 7 s and 8
        // s.
        Assert.True(RogueStageRules.WaitForMaps(true, 7f));
        Assert.False(RogueStageRules.WaitForMaps(true, 8f));
        Assert.False(RogueStageRules.WaitForMaps(false, 0f));
    }

    [Fact]
    public void WeakPointHitsStayPredictedUntilTheSimulatorAcksThem()
    {
        var pending = new WeakPointPending();
        // Hits are keyed by a ushort sequence, with their damage and time. Sum(now) totals the
        // hits that have not expired and skips NaN damage, so at 2 s it gives 50 + 30 = 80.
        pending.Add(1, 50f, 0f);
        pending.Add(2, 30f, 1f);
        pending.Add(3, float.NaN, 1f);                                  // never counted
        Assert.Equal(80f, pending.Sum(2f));
        // The replica shows the simulator's HP less what it has not acknowledged yet.
        Assert.Equal(420f, WeakPointPending.Predict(500f, pending.Sum(2f), 600f));
        // Acking 1 drops that hit, which leaves 30.
        pending.Ack(1);
        Assert.Equal(30f, pending.Sum(2f));
        Assert.Equal(0f, pending.Sum(6.5f));                            // expired
        // Both hits are added at 7 s, after the earlier ones have expired, so the sum shows only
        // what the wrap-aware ack leaves: 10.
        pending.Add(ushort.MaxValue, 10f, 7f);
        pending.Add(0, 10f, 7f);
        pending.Ack(ushort.MaxValue);                                   // sequence wrap: 0 is newer
        Assert.Equal(10f, pending.Sum(7f));
        // The prediction never drops below zero: 20 − 30 gives 0.
        Assert.Equal(0f, WeakPointPending.Predict(20f, 30f, 100f));
        // The drop is measured down from Sentinel: 999700 gives 300, and a value above one million
        // gives 0 instead of a negative drop.
        Assert.Equal(300f, WeakPointPending.SentinelDrop(WeakPointPending.Sentinel, 999700f));
        Assert.Equal(0f, WeakPointPending.SentinelDrop(WeakPointPending.Sentinel, 1e6f + 5f));
    }
}
