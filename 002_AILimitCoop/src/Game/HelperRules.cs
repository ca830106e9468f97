using System;
using System.Collections.Generic;
using UnityEngine;
using Logic;
using Il2CppInterop.Runtime;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Monster = Logic.Monster;

namespace AILimitCoop.Game;

/// Tracks the level's helper monsters: a helper never targets a player, and nothing targets a parked helper.
public static partial class HelperRules
{
    /// A helper above this height counts as parked.
    public const float ParkHeight = 900f;

    /// How often the level is rescanned for helpers.
    private const float RefreshInterval = 1f;
    private static float _nextRefresh;

    /// Rescans the level's helpers; at once on a level change or when forced.
    public static void Refresh(float now, bool force = false)
    {
        int level = GameState.CurrentLevelId;
        // Moving to another level drops what was known and rescans at once.
        if (level != _level) { Clear(); _level = level; force = true; }
        if (!force && now < _nextRefresh) return;
        _nextRefresh = now + RefreshInterval;
        _helpers.Clear();
        _privateIds.Clear();
        // Nothing is scanned while a level loads; helpers count as absent until the next scan.
        if (GameState.IsLoadingLevel) { GameState.HelpersPresent = false; return; }
        try
        {
            foreach (Monster m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
                if (m.Alive() && GameState.IsHelper(m))
                {
                    // Keyed by native pointer, so target checks can match an actor without casting
                    // it to Monster.
                    _helpers[m.Pointer] = m;
                    if (GameState.IsPrivateHelper(m)) _privateIds.Add(GameState.MonsterInstanceId(m));
                }
        }
        catch (Exception ex) { Log.Debug("[Helper] scanning the level's helpers: " + ex.Message); }
        GameState.HelpersPresent = _helpers.Count > 0;
    }

    public static void Clear()
    {
        _helpers.Clear();
        _privateIds.Clear();
        _nextRefresh = 0f;
        GameState.HelpersPresent = false;
    }

    /// Helper actors by native pointer.
    private static readonly Dictionary<nint, Monster> _helpers = new();
    private static readonly HashSet<int> _privateIds = new();
    private static int _level = -1;

    /// Counters shown by Describe.
    public static int Calls, CallsOnCopies, TargetsRefused;

    /// Whether the instance id belongs to one of this level's private helpers.
    public static bool IsPrivateId(int instanceId) => _privateIds.Count > 0 && _privateIds.Contains(instanceId);

    /// How many helpers the last scan found.
    public static int Count => _helpers.Count;

    /// Whether a helper is parked: gone, hidden, above ParkHeight or dead.
    public static bool IsParked(Monster m)
    {
        if (!m.Alive()) return true;
        try
        {
            if (m.IsHide()) return true;
            // Height is a sign of parking: a helper moved above 900 units counts as parked.
            if (GameState.SafePosition(m).y > ParkHeight) return true;
            return GameState.SafeHp(m) <= 0f;
        }
        catch { return true; }
    }

    /// The same, by native pointer; false for anything that is not a known helper.
    public static bool IsParked(nint pointer) =>
        _helpers.TryGetValue(pointer, out Monster m) && IsParked(m);

    /// Helper attacks refused because the target was a player.
    public static int PlayerTargetsRefused;

    public static int ParkedTargetsDropped;

    /// Whether `attacker` may target `other`: a helper never targets a player, and nothing targets a parked helper.
    public static bool AllowTarget(Monster attacker, IActor other)
    {
        // With no helpers in the level, or a missing attacker or target, every target is allowed.
        if (!GameState.HelpersPresent || attacker == null || other == null) return true;

        if (IsKnown(attacker.Pointer))
        {
            Player player = null;
            // A failed cast is treated as not a player.
            try { player = other.TryCast<Player>(); } catch { /* not a player */ }
            if (player == null) return true;
            PlayerTargetsRefused++;
            return false;
        }
        // Only known helpers can be parked; a target unknown to the last scan is always allowed.
        if (!IsKnown(other.Pointer) || !IsParked(other.Pointer)) return true;
        TargetsRefused++;
        return false;
    }

    /// Diagnostics line for the helpers and their hits.
    public static string Describe(CoopRuntime rt)
    {
        int shown = 0, mine = 0;
        foreach (Monster m in _helpers.Values)
            if (m.Alive())
            {
                if (!IsParked(m)) shown++;
                try { if (rt != null && rt.Authority.IsMine(GameState.MonsterInstanceId(m))) mine++; } catch { }
            }
        return $"helpers(level={_helpers.Count} shown={shown} mine={mine} private={_privateIds.Count} shared={rt?.Summons.SharedHelperCount ?? 0} " +
            $"calls={Calls} callsOnCopies={CallsOnCopies} targetsRefused={TargetsRefused} playerTargetsRefused={PlayerTargetsRefused} " +
            $"parkedTargetsDropped={ParkedTargetsDropped} " +
            $"hitsForwarded={HitRelay.HelperHitsForwarded} hitsApplied={HitRelay.HelperHitsApplied} " +
            $"replicaHitsRefused={HitRelay.HelperReplicaHitsRefused} hitsOnPlayersRefused={HitRelay.HelperHitsOnPlayersRefused} " +
            $"ghostHitsDropped={HitRelay.HelperGhostHitsDropped} droppedWithPlayer={rt?.Session.HelpersDroppedWithPlayer ?? 0})";
    }
}
