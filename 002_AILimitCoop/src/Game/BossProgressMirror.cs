/*
 * Shares scripted boss victories as save records. Between matching BeginVictory and EndVictory
 * calls, it collects monster ids that die or cannot relive and interactive states that get set,
 * then sends them, trimmed to 32 of each, as one message. Received messages are queued, up to 16,
 * and Tick applies one per call once the player is in that level. Applying only marks records dead
 * and raises interactive states, and saves the archive when anything changed. Staged-defeat flags
 * take a separate path: the player for whom Authority.IsMine(50) holds sends each change at once,
 * and receivers set the flags directly without saving. _applying marks flag changes caused by
 * received records, for logging and so they are not sent again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace AILimitCoop.Game;

/// <summary>
/// Makes a scripted boss victory a shared fact. During the victory, this
/// client records the monster records marked dead and the interactive states
/// set, and sends them; other players apply them once they are in that level.
/// </summary>
public sealed class BossProgressMirror
{
    private readonly CoopRuntime _rt;
    private BossProgressMsg? _capture;
    private int _depth;

    public int Sent, Applied, Dropped;
    private int _flagsLogged;
    // Set while received records are being applied here.
    private bool _applying;
    // Each distinct flag change is logged once per session, up to this many.
    private const int MaxFlagsLogged = 400;
    /// <summary>
    /// Keyed by level, id and state, so the same id and state in another level is logged again.
    /// </summary>
    private readonly HashSet<(int level, int id, int state)> _flagsSeen = new();
    // Received records, applied once the scene is stable.
    private readonly Queue<BossProgressMsg> _pending = new();
    // Monster records added during the current victory capture.
    private readonly List<ArchiveDef.MonsterStateModel> _added = new();

    public int StagedSent, StagedApplied, StagedRespawns;
    /// <summary>
    /// The last staged-defeat id and state sent, so an immediate repeat is not sent twice.
    /// </summary>
    private ValueTuple<int, int> _lastStaged;

    public BossProgressMirror(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnBossProgress += m =>
        {
            // Staged-defeat messages for the current, loaded level are applied at once. Everything
            // else waits for Tick, and messages arriving while 16 are queued are dropped without
            // counting in Dropped.
            if (m.IsStagedDefeat && m.LevelId == GameState.CurrentLevelId &&
                !GameState.IsLoadingLevel && InteractiveManager.Instance != null)
                ApplyStaged(m);
            else if (_pending.Count < 16)
                _pending.Enqueue(m);
        };
    }

    /// <summary>Opens the victory capture; nested calls only count depth.</summary>
    public void BeginVictory()
    {
        // Example: Begin, Begin, End, End sends one message, on the second End.
        if (_depth++ > 0) return;
        _capture = new BossProgressMsg { LevelId = GameState.CurrentLevelId };
        _added.Clear();
    }

    public void EndVictory(string source)
    {
        // An End without an open Begin is ignored.
        if (_depth == 0 || --_depth > 0) return;
        var m = _capture;
        _capture = null;
        try
        {
            if (m == null) return;
            // Records added during the capture count only if they are dead, are in the captured
            // level, and their id is not already listed.
            foreach (var s in _added)
                if (s != null && s.IsDead && s.LevelID == m.LevelId && !m.DeadActors.Contains(s.ID))
                    m.DeadActors.Add(s.ID);
            _added.Clear();
            // Nothing is sent when no dead ids or states were captured, or when the level id is
            // not positive.
            if (m.IsEmpty || m.LevelId <= 0) return;
            if (m.DeadActors.Count > 32)
                m.DeadActors.RemoveRange(32, m.DeadActors.Count - 32);
            if (m.Interactive.Count > 32)
                m.Interactive.RemoveRange(32, m.Interactive.Count - 32);
            Log.Info($"[Progress] {source} victory in level {m.LevelId}: dead records [{string.Join(",", m.DeadActors)}] " +
                $"states [{string.Join(",", m.Interactive.ConvertAll(e => $"{e.Instance}={e.State}"))}]");
            // The capture is logged even when offline, but only sent while connected.
            if (!_rt.Session.IsConnected) return;
            _rt.Session.SendBossProgress(m);
            Sent++;
        }
        catch (Exception ex) { Log.Warn("[Progress] capturing a scripted victory failed: " + ex.Message); }
    }

    /// <summary>A monster that cannot relive during the victory counts as
    /// dead in the capture.</summary>
    public void CannotRelive(Monster m)
    {
        if (_capture == null || m == null) return;
        int id = GameState.MonsterInstanceId(m);
        if (id >= 0 && !_capture.DeadActors.Contains(id))
            _capture.DeadActors.Add(id);
    }

    public void StateAdded(ArchiveDef.MonsterStateModel s)
    {
        if (_capture != null && s != null) _added.Add(s);
    }

    // Logs each distinct save-flag change once, with where it came from.
    void NoteFlag(int id, int state)
    {
        // Up to 400 distinct changes are logged per session; the 400th line says further flags are
        // not logged.
        if (!_rt.Session.IsConnected || _flagsLogged >= MaxFlagsLogged || id <= 0) return;
        if (_flagsSeen.Add((GameState.CurrentLevelId, id, state))) _flagsLogged++;
        else return;
        // The origin is this mirror when applying received records, the shared world when it is
        // applying, and otherwise the local game.
        var origin = _applying ? "boss-progress mirror"
            : _rt.World.Applying ? "shared world" : "this game";
        Log.Info($"[Progress] save flag {id}={state} in level " +
            $"{GameState.CurrentLevelId} ({(_rt.Session.IsHost ? "host" : "client")}, {origin})" +
            (_flagsLogged == MaxFlagsLogged ? "; further flags not logged this session" : ""));
    }

    public void Interactive(int id, int state)
    {
        NoteFlag(id, state);
        ShareStaged(id, state);
        if (_capture == null || id <= 0 || state < 0) return;
        // Only the latest state per id is kept in the capture.
        _capture.Interactive.RemoveAll(e => e.Instance == id);
        _capture.Interactive.Add((id, state));
    }

    /// <summary>A staged-defeat flag set by the player who runs the final
    /// staged boss is sent to the other players, once per distinct state.</summary>
    void ShareStaged(int id, int state)
    {
        if (_applying || state < 0 || !_rt.Session.IsConnected) return;
        var level = GameState.CurrentLevelId;
        if (!BossProgressMsg.IsStagedDefeatFlag(level, id)) return;
        try
        {
            // Flags set while the shared world applies, or on a player for whom
            // Authority.IsMine(50) is false, are not sent.
            if (_rt.World.Applying || !_rt.Authority.IsMine(50))
                return;
            // Only the last sent pair is remembered, so toggling between two states still sends
            // each change.
            if ((_lastStaged.Item1, _lastStaged.Item2) == (id, state)) return;
            _lastStaged = (id, state);
            var m = new BossProgressMsg { LevelId = level };
            m.Interactive.Add((id, state));
            _rt.Session.SendBossProgress(m);
            StagedSent++;
            Log.Info($"[Progress] staged defeat flag {id}={state} in level {level} sent to the other players here");
        }
        catch (Exception ex) { Log.Debug("[Progress] staged defeat flag: " + ex.Message); }
    }

    void ApplyStaged(BossProgressMsg m)
    {
        try
        {
            var im = InteractiveManager.Instance;
            _applying = true;
            try
            {
                // Unlike Apply, this sets any differing state, including a lower one, and does not
                // save the archive. Its caller checks that InteractiveManager exists first.
                foreach (var (id, state) in m.Interactive)
                    if ((im!.GetInteractiveStateModelByID(id)?.State ?? 0) != state)
                        im.ChangeInteractiveStateAndDontSaveArchive(id, state);
            }
            finally { _applying = false; }
            StagedApplied++;
            Log.Info($"[Progress] staged defeat flags from the boss's game applied in level {m.LevelId}: [{string.Join(",", m.Interactive.ConvertAll(e => $"{e.Instance}={e.State}"))}]");
        }
        catch (Exception ex) { Log.Warn("[Progress] applying staged defeat flags failed: " + ex.Message); }
    }

    /// <summary>Before the native respawn in the staged final level: when the
    /// staged defeat flag is set and another player runs the boss, this
    /// player's rest point is set to the staged destination, as the boss
    /// player's game does.</summary>
    public void BeforeNativeRespawn()
    {
        try
        {
            // Returns unless connected, in level 10601, with flag 399991 at 1, run by another
            // player, and with the rest point not already 2511.
            if (!_rt.Session.IsConnected || GameState.CurrentLevelId != 10601) return;
            var im = InteractiveManager.Instance;
            var archive = PlayerSys.Instance?.Archive;
            if (im == null || archive == null) return;
            var staged = im.GetInteractiveStateModelByID(399991)?.State ?? 0;
            var mine = _rt.Authority.IsMine(50);
            Log.Info($"[Progress] staged defeat check at respawn: flag {staged}, rest point {archive.CurrentTransferID}, boss run {(mine ? "here" : "by another player")}");
            if (staged != 1 || mine || archive.CurrentTransferID == 2511) return;
            archive.CurrentTransferID = 2511;
            StagedRespawns++;
            Log.Info("[Progress] staged defeat: this player's rest point set to 2511, " +
                "as the boss's game does for its own player");
        }
        catch (Exception ex) { Log.Warn("[Progress] staged defeat respawn: " + ex.Message); }
    }

    public void Tick()
    {
        // Waits while no game is active, a level is loading or there is no local player.
        if (_pending.Count == 0 || !_rt.GameActive || GameState.IsLoadingLevel ||
            GameState.LocalPlayer == null)
            return;
        var m = _pending.Peek();
        // The head is peeked first, so a message for another level is discarded, while one for
        // this level waits in the queue until InteractiveManager exists.
        if (m.LevelId != GameState.CurrentLevelId)
        {
            _pending.Dequeue();
            Dropped++;
            Log.Info($"[Progress] ignored boss records for level {m.LevelId}: this player is in level {GameState.CurrentLevelId}");
            return;
        }
        if (InteractiveManager.Instance == null) return;
        _pending.Dequeue();
        if (m.IsStagedDefeat)
        {
            ApplyStaged(m);
            return;
        }
        try
        {
            _applying = true;
            int n;
            try { n = Apply(m); }
            finally { _applying = false; }
            Applied++;
            Log.Info($"[Progress] applied shared boss victory records for level {m.LevelId}: {n} changed " +
                $"(dead [{string.Join(",", m.DeadActors)}], states [{string.Join(",", m.Interactive.ConvertAll(e => $"{e.Instance}={e.State}"))}])");
        }
        catch (Exception ex) { Log.Warn("[Progress] applying shared boss records failed: " + ex.Message); }
    }

    /// <summary>
    /// Example: a record already dead adds nothing, and a missing record is created and marked
    /// dead. An incoming state 1 with current state 2 is skipped, and a missing state counts as 0.
    /// The count is how many changes were made; the archive is saved only when it is above zero.
    /// </summary>
    static int Apply(BossProgressMsg m)
    {
        var im = InteractiveManager.Instance;
        int n = 0;
        foreach (var id in m.DeadActors)
        {
            var state = im!.GetActorStateModelByID(m.LevelId, id);
            if (state == null)
            {
                state = new ArchiveDef.MonsterStateModel { LevelID = m.LevelId, ID = id };
                im.AddMonsterState(state);
            }
            if (!state.IsDead) { state.IsDead = true; n++; }
        }
        foreach (var (id, state) in m.Interactive)
        {
            int current = im!.GetInteractiveStateModelByID(id)?.State ?? 0;
            if (current < state)
            {
                im.ChangeInteractiveStateAndDontSaveArchive(id, state);
                n++;
            }
        }
        if (n > 0) PlayerSys.Instance?.SaveArchive();
        return n;
    }

    /// <summary>
    /// Resets the queue, the open capture, the log limit and staged dedup; the Sent, Applied,
    /// Dropped and Staged counters are kept.
    /// </summary>
    public void Clear()
    {
        _pending.Clear();
        _capture = null;
        _depth = 0;
        _added.Clear();
        _flagsLogged = 0;
        _flagsSeen.Clear();
        _lastStaged = default;
    }
    public string Describe() => $"progress(sent={Sent} applied={Applied} dropped={Dropped} pending={_pending.Count} staged={StagedSent}/{StagedApplied}/{StagedRespawns})";
}
