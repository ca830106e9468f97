using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;


namespace AILimitCoop.Game;

/// <summary>
/// A completed boss fight's victory records, mirrored across the lobby the way a checkpoint is: what
/// the player who won the fight wrote to their own save has to reach everyone in it.
///
/// Two kinds of record are kept. The first is a defeated boss, which is a MonsterStateModel with IsDead.
/// The second is an interactive progress state written during the victory. The winner sends them once
/// per victory. Every other player applies them when it stands in that level, and only ever moves a
/// state forward.
/// </summary>
public sealed class BossProgressMirror
{
    private readonly CoopRuntime _rt;

    // Victory inside the actor-synced level: the boss's native death, a scripted stage's commands,
    // frame-deferred actions. Capture records what was written; a depth counter keeps a victory call
    // inside another one from sending its own records twice.
    private BossProgressMsg _capture;
    private int _depth;
    public int Sent, Applied, Dropped;
    private readonly List<ArchiveDef.MonsterStateModel> _added = new List<ArchiveDef.MonsterStateModel>();
    private readonly Queue<BossProgressMsg> _pending = new Queue<BossProgressMsg>();

    public BossProgressMirror(CoopRuntime rt)
    {
        _rt = rt;
        // The queue holds at most 16 messages; any further message is discarded until Tick drains
        // the queue.
        rt.Session.OnBossProgress += m =>
            { if (_pending.Count < 16) _pending.Enqueue(m); };   // a flood of records is bounded, not buffered
    }

    public void BeginVictory()
    {
        // Only the outermost BeginVictory starts a capture; nested calls only raise the depth.
        if (_depth++ > 0) return;
        _capture = new BossProgressMsg { LevelId = GameState.CurrentLevelId };
        _added.Clear();
    }

    /// <summary>The outermost EndVictory sends whatever was written — one message per win,
    /// carrying its death list rather than one per death.</summary>
    public void EndVictory(string source)
    {
        // An unmatched EndVictory at depth 0 does nothing, and nested ends only lower the depth.
        if (_depth == 0 || --_depth > 0) return;
        BossProgressMsg m = _capture; _capture = null;
        try
        {
            if (m == null) return;
            // Every record created while this victory ran that ended dead in this level is a kill.
            foreach (ArchiveDef.MonsterStateModel s in _added)
                if (s != null && s.IsDead && s.LevelID == m.LevelId && !m.DeadActors.Contains(s.ID))
                    m.DeadActors.Add(s.ID);
            _added.Clear();
            // A victory that wrote nothing, or one in a level with an id of 0 or below, sends
            // nothing.
            if (m.IsEmpty || m.LevelId <= 0) return;
            // Both lists are cut down to their first 32 entries to keep the message bounded.
            if (m.DeadActors.Count > 32)
                m.DeadActors.RemoveRange(32, m.DeadActors.Count - 32);
            if (m.Interactive.Count > 32)
                m.Interactive.RemoveRange(32, m.Interactive.Count - 32);
            Log.Info($"[Progress] {source} victory in level {m.LevelId}: dead records [{string.Join(",", m.DeadActors)}] " +
                     $"states [{string.Join(",", m.Interactive.ConvertAll(e => e.Item1 + "=" + e.Item2))}]");
            if (!_rt.Session.IsConnected) return;   // solo: the local save already holds all of it
            _rt.Session.SendBossProgress(m);
            Sent++;
        }
        catch (Exception e) { Log.Warn("[Progress] capturing a scripted victory failed: " + e.Message); }
    }

    /// <summary>A boss the local defeat routine finished with but did NOT mark dead still counts as
    /// killed in this victory.</summary>
    public void CannotRelive(Monster m)
    {
        if (_capture == null || (UnityEngine.Object)m == (UnityEngine.Object)null) return;
        int id = GameState.MonsterInstanceId(m);
        if (id >= 0 && !_capture.DeadActors.Contains(id)) _capture.DeadActors.Add(id);
    }

    /// <summary>A MonsterState created while this victory ran. Whether it ended dead is checked when
    /// the victory ends.</summary>
    public void StateAdded(ArchiveDef.MonsterStateModel s)
    {
        if (_capture != null && (object)s != null) _added.Add(s);
    }

    /// <summary>An interactive progress state written by the game. It is logged, and while a victory
    /// runs it is captured as well, so that the lobby carries it too.</summary>
    public void Interactive(int id, int state)
    {
        NoteFlag(id, state);
        if (_capture == null || id <= 0 || state < 0) return;
        // A later write to the same flag replaces the earlier one, so the capture holds the last
        // state written.
        _capture.Interactive.RemoveAll(e => e.Item1 == id);
        _capture.Interactive.Add((id, state));
    }

    /// <summary>Applies a host's records the moment this player is standing in that level with the
    /// world loaded. A message for another level is dropped.</summary>
    public void Tick()
    {
        if (_pending.Count == 0 || !_rt.GameActive || GameState.IsLoadingLevel || (UnityEngine.Object)GameState.LocalPlayer == (UnityEngine.Object)null) return;
        BossProgressMsg m = _pending.Peek();
        // A message for another level is dropped rather than kept, because it would block the head
        // of the queue forever.
        if (m.LevelId != GameState.CurrentLevelId)
        {
            _pending.Dequeue(); Dropped++;
            Log.Info($"[Progress] ignored boss records for level {m.LevelId}: this player is in level {GameState.CurrentLevelId}");
            return;
        }
        // The message stays queued until the interactive manager exists, and is then tried again
        // on a later tick.
        if (InteractiveManager.Instance == null) return;
        _pending.Dequeue();
        try
        {
            int n;
            // The _applying flag lets NoteFlag credit any writes to this mirror rather than to the
            // game.
            try { _applying = true; n = Apply(m); }
            finally { _applying = false; }   // the writes below are inbound, not our own victory record
            Applied++;
            Log.Info($"[Progress] applied shared boss victory records for level {m.LevelId}: {n} changed " +
                     $"(dead [{string.Join(",", m.DeadActors)}], states [{string.Join(",", m.Interactive.ConvertAll(e => e.Item1 + "=" + e.Item2))}])");
        }
        catch (Exception e) { Log.Warn("[Progress] applying shared boss records failed: " + e.Message); }
    }

    /// <summary>Logs each distinct (level, flag, state) save flag change while connected, bounded so
    /// that a flag which keeps changing cannot flood the log.</summary>
    private int _flagsLogged;
    private bool _applying;
    private const int MaxFlagsLogged = 400;
    private readonly HashSet<(int, int, int)> _flagsSeen = new HashSet<(int, int, int)>();
    private void NoteFlag(int id, int state)
    {
        if (!_rt.Session.IsConnected || _flagsLogged >= MaxFlagsLogged || id <= 0) return;
        // Each distinct (level, flag, state) is logged once, and at most 400 lines are written per
        // session.
        if (!_flagsSeen.Add((GameState.CurrentLevelId, id, state))) return;
        _flagsLogged++;
        string by = _applying ? "boss-progress mirror" : _rt.World.Applying ? "shared world" : "this game";
        Log.Info($"[Progress] save flag {id}={state} in level {GameState.CurrentLevelId} ({(_rt.Session.IsHost ? "host" : "client")}, {by})" +
                 (_flagsLogged == MaxFlagsLogged ? "; further flags not logged this session" : ""));
    }

    private static int Apply(BossProgressMsg m)
    {
        InteractiveManager im = InteractiveManager.Instance;
        int changed = 0;
        foreach (int id in m.DeadActors)
        {
            ArchiveDef.MonsterStateModel state = im.GetActorStateModelByID(m.LevelId, id);
            // A missing dead record is created, so that a boss this player never met is still
            // saved as dead.
            if (state == null) { state = new ArchiveDef.MonsterStateModel { LevelID = m.LevelId, ID = id }; im.AddMonsterState(state); }
            if (!state.IsDead) { state.IsDead = true; changed++; }
        }
        foreach ((int id, int state) in m.Interactive)
        {
            int current = im.GetInteractiveStateModelByID(id)?.State ?? 0;
            // A state only ever moves forward; an equal or lower incoming state is skipped, and a
            // missing state counts as 0.
            if (current >= state) continue;
            im.ChangeInteractiveStateAndDontSaveArchive(id, state);
            changed++;
        }
        // The states are written without a save, and the archive is saved once, only if something
        // changed.
        if (changed > 0) PlayerSys.Instance?.SaveArchive();
        return changed;
    }

    public void Clear()
    {
        // The depth is reset too, so a victory that never reached its end does not block later
        // captures.
        _pending.Clear(); _capture = null; _depth = 0; _added.Clear();
        _flagsLogged = 0; _flagsSeen.Clear();
    }
    public string Describe() => $"progress(sent={Sent} applied={Applied} dropped={Dropped} pending={_pending.Count})";
}
