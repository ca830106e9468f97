/*
 * Scales the maximum HP of enemies this client has authority over, using one entry per monster
 * keyed by its native pointer with its native, base and applied maximum. UpdateSimulator
 * multiplies the base by a multiplier for the players in the level until the monster is hurt or
 * fought, then locks the entry. InheritPhase carries a locked multiple over to a next phase.
 * Sample writes the base and the lock into outgoing state, and Adopt takes them from another
 * owner's state. When the session ends, RestoreAll puts each native maximum back and empties the
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using AILimitCoop.Net;
using AILimitCoop.Util;

namespace AILimitCoop.Game;

/// <summary>
/// Scales owned enemies' maximum HP by the number of players in the level and restores the
/// native values when the session ends.
/// </summary>
public sealed partial class EnemyHealthScaling {
    private readonly Session _session;
    private readonly MonsterAuthority _authority;
    private sealed class Entry {
        public Monster Monster = null!;
        public float NativeMax, BaseMax, AppliedMax;
        /// <summary>
        /// A Locked entry is never scaled again. Decided records that a scaling decision has
        /// already been made.
        /// </summary>
        public bool Locked, Decided;
    }
    private readonly Dictionary<nint, Entry> _entries = new();
    /// <summary>Combat this soon after connecting is not counted as a newcomer's arrival.</summary>
    public const float SessionSettleSeconds = 5f;
    /// <summary>
    /// -1 means no connection time is known. It is set on start or join, or on the first
    /// UpdateSimulator call if still unset.
    /// </summary>
    private float _connectedAt = -1f;
    public int Newcomers;

    public EnemyHealthScaling(Session session, MonsterAuthority authority) {
        _session = session;
        _authority = authority;
        session.OnSessionEnded += _ => { RestoreAll(); _connectedAt = -1f; };
        session.OnSessionStarted += () => _connectedAt = UnityEngine.Time.realtimeSinceStartup;
        session.OnJoinedAsClient += () => _connectedAt = UnityEngine.Time.realtimeSinceStartup;
    }

    public static float Multiplier(int players, float extra) => CoopDifficulty.HpMultiplier(players, extra);

    public static bool IsBossLike(Monster? m)
        => m?._Define?.MyActorType is GameDef.ActorType.Boss or GameDef.ActorType.KeyMonster;

    /// <summary>
    /// A peer with no state, a different level or a position outside the arena bounds counts with
    /// its level id, which is null when it has no state. Peers inside the arena in that level are
    /// left out.
    /// </summary>
    public static int PlayersHere(Session session) {
        var levels = new List<int?>();
        foreach (var peer in session.Peers) {
            var state = peer.LastState;
            if (state == null || state.LevelId != 10101 ||
                !PvpArenaRules.Inside(state.X, state.Y, state.Z))
                levels.Add(state?.LevelId);
        }
        return CoopDifficulty.PlayersInLevel(GameState.CurrentLevelId, levels);
    }
    public float NativeMax(Monster m) =>
        m != null && _entries.TryGetValue(m.Pointer, out var entry) ? entry.NativeMax : GameState.SafeHpMax(m);

    /// <summary>
    /// Returns null for a dead or model-less monster, an NPC, a helper, or a maximum that is not
    /// finite and positive. On first sighting, the current maximum becomes the native, base and
    /// applied value.
    /// </summary>
    private Entry? Get(Monster m) {
        if (!Util.Il2CppUtil.Alive(m) || m._ActorModel?.HP == null || m._ActorModel.HPMax == null) return null;
        if (_entries.TryGetValue(m.Pointer, out var entry)) return entry;
        if (GameState.IsNpc(m) || GameState.IsHelper(m)) return null;
        float hpMax = GameState.SafeHpMax(m);
        if (!float.IsFinite(hpMax) || hpMax <= 0f) return null;
        entry = new Entry { Monster = m, NativeMax = hpMax, BaseMax = hpMax, AppliedMax = hpMax };
        _entries.Add(m.Pointer, entry);
        return entry;
    }

    /// <summary>
    /// Scale an owned monster's maximum to the players in its level until it is damaged or
    /// fought, stamping its sampled base.
    /// </summary>
    public void UpdateSimulator(Monster m, bool beforeDamage = false) {
        if (!_session.IsConnected || !CoopConfig.SyncMonsters.Value ||
            !_authority.IsMine(GameState.MonsterInstanceId(m))) return;
        float now = UnityEngine.Time.realtimeSinceStartup;
        if (_connectedAt < 0f) _connectedAt = now;
        try {
            // initial is read before Get, because Get creates the entry.
            bool initial = !_entries.TryGetValue(m.Pointer, out var existing) || !existing.Decided;
            var entry = Get(m);
            if (entry == null || entry.Locked) return;
            float hp = GameState.SafeHp(m), hpMax = GameState.SafeHpMax(m);
            if (!float.IsFinite(hp)) return;
            // Damage already or about to be applied on this simulator is its own stake; do not
            // make arrival later roll an already-weakened monster up on only the simulator.
            bool combat = !beforeDamage && m.IsInCombat();
            // An arrival is a first decision on a monster already in combat, at least 5 seconds
            // after connecting.
            bool arrival = initial && combat && now - _connectedAt >= SessionSettleSeconds;
            // The entry locks without scaling when the monster is dead, damaged by more than 0.01,
            // or in combat but not an arrival.
            if (hp <= 0f || hp < hpMax - 0.01f || combat && !arrival) {
                entry.Locked = true; entry.Decided = true;
                return;
            }
            float extra = IsBossLike(m) ? _session.BossHpPerExtraPlayer
                : _session.EnemyHpPerExtraPlayer;
            // Example: a base of 1000 with a multiplier of 1.5 wants 1500.
            float wanted = entry.BaseMax * Multiplier(PlayersHere(_session), extra);
            if (!float.IsFinite(wanted)) return;
            SetMaximum(entry, wanted, hp, hpMax);
            entry.Decided = true;
            // Ordinary scaling before combat stays unlocked, so a later change in the player count
            // rescales it.
            if (beforeDamage || arrival) entry.Locked = true;
            if (arrival) Newcomers++;
        } catch (Exception e) { Log.Debug($"[Enemy HP] scale: {e.Message}"); }
    }

    /// <summary>Give a next phase the same multiple over its own base as its locked previous phase.</summary>
    public void InheritPhase(Monster? previous, Monster? next) {
        if (!_session.IsConnected || !CoopConfig.SyncMonsters.Value ||
            !_authority.IsMine(GameState.MonsterInstanceId(next))) return;
        try {
            if (!_entries.TryGetValue(previous!.Pointer, out var old) || !old.Locked) return;
            var entry = Get(next!);
            if (entry == null || entry.Locked) return;
            // Example: a previous phase with base 1000 and applied 1500 has a multiple of 1.5, so
            // a next base of 2000 becomes 3000.
            float wanted = entry.BaseMax * (old.AppliedMax / old.BaseMax);
            if (!float.IsFinite(wanted) || wanted <= 0f) return;
            SetMaximum(entry, wanted, GameState.SafeHp(next!), GameState.SafeHpMax(next!));
            entry.Locked = true; entry.Decided = true;
        } catch (Exception e) { Log.Debug($"[Enemy HP] phase: {e.Message}"); }
    }

    private static void SetMaximum(Entry entry, float max, float hp, float oldMax) {
        entry.AppliedMax = max;
        // AppliedMax is stored even when the native values are within 0.01 and stay untouched.
        if (Math.Abs(oldMax - max) < 0.01f) return;
        var model = entry.Monster._ActorModel;
        // HP keeps the same fraction of the maximum: 600/1000 scaled to a maximum of 1500 becomes
        // 900. Zero or negative HP is kept as is, and Max(oldMax, 1) avoids a division by zero.
        float wantedHp = hp <= 0f ? hp
            : max * Math.Clamp(hp / Math.Max(oldMax, 1f), 0f, 1f);
        model.HPMax.Value = max;
        SetHpQuietly(entry.Monster, wantedHp);
    }

    /// <summary>Transmit the durable owned base and current scale in every enemy frame.</summary>
    public void Sample(Monster m, MonsterState state) {
        if (_entries.TryGetValue(m.Pointer, out var entry)) {
            state.HpBase = entry.BaseMax;
            if (entry.Locked) state.Flags |= MonsterFlags.HealthLocked;
        } else {
            // An untracked monster reports its current maximum as its base.
            state.HpBase = state.HpMax;
        }
    }

    /// <summary>Only inherit a stake proved by the current owner's timeline.</summary>
    public void Adopt(Monster m, MonsterState state) {
        if (!float.IsFinite(state.HpMax) || state.HpMax <= 0f ||
            !float.IsFinite(state.HpBase) || state.HpBase <= 0f) return;
        var entry = Get(m)!;
        if (entry == null) return;
        // The entry locks on a dead or health-locked flag, or on damage. It counts as decided when
        // locked or when its base is already below the maximum, that is, already scaled.
        entry.BaseMax = state.HpBase; entry.AppliedMax = state.HpMax;
        bool evidence = state.Hp < state.HpMax - 0.01f;
        entry.Locked = (state.Flags & (MonsterFlags.Dead | MonsterFlags.HealthLocked)) != 0 || evidence;
        entry.Decided = entry.Locked || state.HpBase < state.HpMax - 0.01f;
        // The maximum is written only when it differs by 0.01 or more. HP is left unchanged.
        if (Math.Abs(m._ActorModel.HPMax.Value - state.HpMax) >= 0.01f)
            m._ActorModel.HPMax.Value = state.HpMax;
    }

    public void RestoreAll() {
        foreach (var entry in _entries.Values) {
            try {
                if (!Util.Il2CppUtil.Alive(entry.Monster)) continue;
                var model = entry.Monster._ActorModel;
                if (model?.HP == null || model.HPMax == null) continue;
                float oldHp = model.HP.Value, oldMax = model.HPMax.Value;
                // HP keeps its fraction of the native maximum but is never raised. Example: 900 of
                // 1500 with a native maximum of 1000 becomes 600.
                float restoredHp = oldHp <= 0f ? oldHp
                    : Math.Min(oldHp, entry.NativeMax * Math.Clamp(oldHp / Math.Max(oldMax, 1f), 0f, 1f));
                model.HPMax.Value = entry.NativeMax;
                SetHpQuietly(entry.Monster, restoredHp);
            } catch (Exception e) { Log.Debug($"[Enemy HP] restore: {e.Message}"); }
        }
        // Entries are cleared even when restoring one of them failed.
        _entries.Clear();
    }
}
