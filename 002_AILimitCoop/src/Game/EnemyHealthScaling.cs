using AILimitCoop.Net;
using AILimitCoop.Util;
using GameDef;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Scales every monster's maximum HP by the number of players in the local level. Only the
/// monster's authority scales it. The authored maximum is kept so it can be restored when the
/// session ends. A decided value is locked once combat or damage has begun.
/// </summary>
public sealed partial class EnemyHealthScaling
{
    public int Newcomers;
    public const float SessionSettleSeconds = 5f;
    readonly Session _session;
    readonly MonsterAuthority _authority;
    /// <summary>
    /// Keyed by native pointer. NativeMax is the authored maximum used on restore, BaseMax the
    /// value scaling multiplies, and AppliedMax the maximum last written.
    /// </summary>
    readonly Dictionary<nint, Entry> _entries = new();
    /// <summary>
    /// -1 means no session start has been seen yet; UpdateSimulator starts the clock on first use
    /// if no event did.
    /// </summary>
    float _connectedAt = -1f;
    public EnemyHealthScaling(Session session, MonsterAuthority authority)
    {
        _session = session; _authority = authority;
        // Restore runs before the clock is cleared, so monsters return to their native maximum
        // when the session ends.
        session.OnSessionEnded += _ => { RestoreAll(); _connectedAt = -1f; };
        session.OnSessionStarted += () => _connectedAt = Time.realtimeSinceStartup;
        session.OnJoinedAsClient += () => _connectedAt = Time.realtimeSinceStartup;
    }
    public static float Multiplier(int players, float extra) => CoopDifficulty.HpMultiplier(players, extra);
    public static int PlayersHere(Session session)
    {
        var levels = new List<int?>();
        foreach (var peer in session.Peers)
        {
            var s = peer.LastState;
            // Peers standing inside a PvP arena are left out of the count.
            if (s == null || !PvpArenaRules.Inside(s.LevelId, s.X, s.Y, s.Z)) levels.Add(s?.LevelId);
        }
        return CoopDifficulty.PlayersInLevel(GameState.CurrentLevelId, levels);
    }
    public static bool IsBossLike(Monster m) =>
        m?._Define?.MyActorType is ActorType.Boss or ActorType.MultiPhaseBoss || GameState.IsGuardian(m);
    /// <summary>
    /// An untracked monster reports its current maximum.
    /// </summary>
    public float NativeMax(Monster m) => m != null && _entries.TryGetValue(m.Pointer, out var e) ? e.NativeMax : GameState.SafeHpMax(m);
    Entry? Get(Monster m)
    {
        if (!Il2CppUtil.Alive(m) || m._ActorModel?.HP == null || m._ActorModel.HPMax == null) return null;
        if (_entries.TryGetValue(m.Pointer, out var existing)) return existing;
        // NPCs and helpers are never tracked, so they are never scaled.
        if (GameState.IsNpc(m) || GameState.IsHelper(m)) return null;
        float max = GameState.SafeHpMax(m);
        // A zero, negative or non-finite maximum is not tracked. This also keeps the ratio in
        // InheritPhase from dividing by zero.
        if (!float.IsFinite(max) || max <= 0) return null;
        var entry = new Entry { Monster = m, NativeMax = max, BaseMax = max, AppliedMax = max };
        _entries.Add(m.Pointer, entry);
        return entry;
    }
    public void UpdateSimulator(Monster m, bool beforeDamage = false)
    {
        if (!_session.IsConnected || !CoopConfig.SyncMonsters.Value ||
            !_authority.IsMine(GameState.MonsterInstanceId(m))) return;
        float now = Time.realtimeSinceStartup;
        if (_connectedAt < 0) _connectedAt = now;
        try
        {
            // Only the creation read decides: re-appraising a known monster on every damage call
            // would rescale a boss whose difficulty changed mid-fight.
            bool creation = !_entries.TryGetValue(m.Pointer, out var existing) || !existing.Decided;
            var entry = Get(m);
            if (entry == null || entry.Locked) return;
            float before = GameState.SafeHp(m), beforeMax = GameState.SafeHpMax(m);
            if (!float.IsFinite(before)) return;
            // A monster first seen in combat once the session has settled is a newcomer: it is
            // scaled once and locked. A dead, damaged or otherwise fighting monster keeps its value.
            bool inCombat = !beforeDamage && m.IsInCombat();
            bool newcomer = creation && inCombat && now - _connectedAt >= SessionSettleSeconds;
            // Dead, hurt (more than 0.01 below maximum) or already fighting monsters lock at their
            // current value without scaling.
            if (before <= 0 || before < beforeMax - 0.01f || (inCombat && !newcomer))
            { entry.Locked = true; entry.Decided = true; return; }
            float multiplier = IsBossLike(m) ? _session.BossHpPerExtraPlayer : _session.EnemyHpPerExtraPlayer;
            // If Multiplier returns 1.5, a BaseMax of 1000 becomes 1500. An unlocked entry is
            // recomputed on each call, following the player count until it locks.
            float max = entry.BaseMax * Multiplier(PlayersHere(_session), multiplier);
            if (!float.IsFinite(max)) return;
            SetMaximum(entry, max, before, beforeMax); entry.Decided = true;
            if (beforeDamage || newcomer) entry.Locked = true;
            if (newcomer) Newcomers++;
        }
        catch (Exception e) { Log.Debug("[Enemy HP] scale: " + e.Message); }
    }
    public void InheritPhase(Monster previous, Monster next)
    {
        if (!_session.IsConnected || !CoopConfig.SyncMonsters.Value ||
            !_authority.IsMine(GameState.MonsterInstanceId(next))) return;
        try
        {
            if (!_entries.TryGetValue(previous.Pointer, out var old) || !old.Locked) return;
            var entry = Get(next);
            // A next phase that already has its own locked value keeps it.
            if (entry == null || entry.Locked) return;
            // If the previous phase went from 1000 to 1500 (bonus 1.5), a next phase with base
            // 2000 gets 3000.
            float bonus = old.AppliedMax / old.BaseMax, max = entry.BaseMax * bonus;
            if (!float.IsFinite(max) || max <= 0) return;
            SetMaximum(entry, max, GameState.SafeHp(next), GameState.SafeHpMax(next)); entry.Locked = true; entry.Decided = true;
        }
        catch (Exception e) { Log.Debug("[Enemy HP] phase: " + e.Message); }
    }
    static void SetMaximum(Entry entry, float max, float hp, float oldMax)
    {
        entry.AppliedMax = max;
        // A change under 0.01 leaves both maximum and HP untouched.
        if (Math.Abs(oldMax - max) < 0.01f) return;
        var model = entry.Monster._ActorModel;
        // Keep an already-dead monster dead; otherwise carry the HP fraction over to the new maximum.
        float protectedHp = hp <= 0 ? hp : max * Math.Clamp(hp / Math.Max(oldMax, 1), 0, 1);
        model.HPMax.Value = max; SetHpQuietly(entry.Monster, protectedHp);
    }
    public void Sample(Monster m, MonsterState state)
    {
        // An untracked monster sends its current maximum as its base, so receivers see it as
        // unscaled.
        if (_entries.TryGetValue(m.Pointer, out var e)) { state.HpBase = e.BaseMax; if (e.Locked) state.Flags |= MonsterFlags.HealthLocked; }
        else state.HpBase = state.HpMax;
    }
    public void Adopt(Monster m, MonsterState state)
    {
        // Non-finite or non-positive figures from the authority are ignored.
        if (!float.IsFinite(state.HpMax) || state.HpMax <= 0 || !float.IsFinite(state.HpBase) || state.HpBase <= 0) return;
        var e = Get(m);
        if (e == null)
        {
            // Helpers are not tracked but still take the authority's maximum; any failure is
            // ignored.
            try { if (GameState.IsHelper(m) && Math.Abs(m._ActorModel.HPMax.Value - state.HpMax) >= 0.01f) m._ActorModel.HPMax.Value = state.HpMax; } catch { }
            return;
        }
        e.BaseMax = state.HpBase; e.AppliedMax = state.HpMax;
        // Locked whenever the authority locked it, or the monster is dead or hurt.
        e.Locked = (state.Flags & (MonsterFlags.Dead | MonsterFlags.HealthLocked)) != 0 || state.Hp < state.HpMax - 0.01f;
        // A base below the maximum means the authority has already scaled it.
        e.Decided = e.Locked || state.HpBase < state.HpMax - 0.01f;
        if (Math.Abs(m._ActorModel.HPMax.Value - state.HpMax) >= 0.01f) m._ActorModel.HPMax.Value = state.HpMax;
    }
    // Puts every tracked monster back to its native maximum, keeping its HP fraction.
    public void RestoreAll()
    {
        foreach (var e in _entries.Values)
        {
            try
            {
                if (!Il2CppUtil.Alive(e.Monster)) continue;
                var m = e.Monster._ActorModel;
                if (m?.HP == null || m.HPMax == null) continue;
                float before = m.HP.Value, max = m.HPMax.Value;
                // Min keeps HP from rising on restore: 750 of 1500 with native 1000 becomes 500.
                float protectedHp = before <= 0 ? before : Math.Min(before, e.NativeMax * Math.Clamp(before / Math.Max(max, 1), 0, 1));
                m.HPMax.Value = e.NativeMax; SetHpQuietly(e.Monster, protectedHp);
            }
            catch (Exception ex) { Log.Debug("[Enemy HP] restore: " + ex.Message); }
        }
        // Entries that failed to restore are dropped as well.
        _entries.Clear();
    }
    sealed class Entry
    {
        public Monster? Monster; public float NativeMax, BaseMax, AppliedMax;
        public bool Locked, Decided;
    }
}
