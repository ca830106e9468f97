using System;
using System.Collections.Generic;
using System.Text;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;

namespace AILimitCoop.Game;

/// <summary>
/// Shared native boss presentation (the boss bar and the arena door/camera) for a co-op lobby.
///
/// The host records what its own game shows for each boss instance. It publishes that as a
/// BossPresentationMsg snapshot, stamped with a per-session epoch and with a revision that moves on every
/// change, level change or scene reset. A client follows those flags only for a boss it is fighting
/// itself, or for the next phase of a fight it was just in. It restores its own state when the host's
/// claim goes away.
///
/// This file owns that cosmetic layer and late-joiner replay: a peer that subscribes gets a snapshot
/// straight away.
/// </summary>
public sealed class BossPresentationSync
{
    private const float PublishInterval = 2f, ApplyInterval = .1f,
                        PhaseFollowSeconds = 60f;
    private readonly CoopRuntime _rt;
    /// <summary>LOCAL boss instance → the presentation this game itself currently shows for it.</summary>
    private readonly Dictionary<int, BossPresentationFlags> _local = new Dictionary<int, BossPresentationFlags>();
    /// <summary>LOCAL boss instance → the flags this mirror currently holds it in (to restore).
    /// Keyed by per-scene instance, so bosses sharing a defineId cannot release each other's state.</summary>
    private readonly Dictionary<int, BossPresentationFlags> _applied = new Dictionary<int, BossPresentationFlags>();
    /// <summary>Instances whose presentation this player follows (it was fighting them when the host
    /// presented them). A non-participant never follows the whole room.</summary>
    private readonly HashSet<int> _joined = new HashSet<int>();
    /// <summary>When each followed boss was last followed by this player, so that the next phase of the
    /// same fight can be followed too.</summary>
    private readonly Dictionary<int, float> _took = new Dictionary<int, float>();
    /// <summary>
    /// Reused by ApplyRemote on every apply beat to avoid allocating a new list each time.
    /// </summary>
    private readonly List<int> _scratch = new List<int>();
    /// <summary>Peer → the encounter subscription that has already been sent a snapshot.</summary>
    private readonly Dictionary<byte, uint> _subscriptions = new Dictionary<byte, uint>();
    /// <summary>
    /// -1 means no level has been seen yet, so the first Tick always counts as a level change.
    /// </summary>
    private int _level = -1;
    private int _localLevel = -1;
    private BossPresentationMsg _remote;
    private ulong _epoch;
    private uint _revision;
    private bool _dirty, _applying;
    private float _nextPublish, _nextApply;
    public int AppliedChanges { get; private set; }

    public BossPresentationSync(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnSessionStarted += ResetSession;
        // Held flags are restored before the state is cleared, because ResetSession forgets
        // _applied without restoring it.
        rt.Session.OnSessionEnded += _ => { ReleaseApplied(); ResetSession(); };
        rt.Session.OnBossPresentation += Receive;
        rt.Session.OnPeerLeft += peer => _subscriptions.Remove(peer.Id);
        rt.Session.OnEncounterReport += (peer, m) =>
        {
            // Only the host answers, and only for a subscribe in its current level, because a
            // snapshot is built from the host's own _level.
            if ((EncounterAction)m.Kind != EncounterAction.Subscribe || !_rt.Session.IsHost ||
                m.Level != _level) return;
            // A peer that repeats the same subscription is not sent a second snapshot; a new
            // subscription value gets a fresh one.
            if (_subscriptions.TryGetValue(peer.Id, out uint old) && old == m.Subscription) return;
            _subscriptions[peer.Id] = m.Subscription;         // keep presentation per subscription
            _rt.Session.SendBossPresentation(Snapshot(), peer.Id);
        };
    }

    private static bool IsBoss(Monster m) =>
        Il2CppUtil.Alive(m) && m._Define != null && !GameState.IsNpc(m) &&
        (m._Define.MyActorType == GameDef.ActorType.Boss0 || m._Define.MyActorType == GameDef.ActorType.Boss1);

    private void ResetSession()
    {
        _applied.Clear(); _joined.Clear(); _took.Clear(); _subscriptions.Clear();
        _remote = null;
        _level = -1;
        // A new session starts from a fresh random, nonzero epoch, so that no client takes it for a
        // replay of an earlier one.
        _epoch = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0) | 1UL;
        // The revision moves on rather than being reset, so a snapshot from the new session never
        // shares a revision with the old one.
        _revision = unchecked(_revision + 1);
        // Skipping zero keeps the revision nonzero even after it wraps around the full uint range.
        if (_revision == 0) _revision = unchecked(_revision + 1);
        _dirty = true;
        _nextPublish = _nextApply = 0f;
    }

    /// <summary>The scene was replaced, and every native boss presentation went with it. Release what
    /// this mirror holds, forget the local flags and move on to a new nonzero revision, so that an
    /// empty snapshot promptly supersedes any earlier one.</summary>
    public void OnSceneReset()
    {
        // The release has to happen before _applied is cleared, or the natural bar and door states
        // would never be put back.
        ReleaseApplied();
        _local.Clear(); _localLevel = -1; _applied.Clear(); _joined.Clear(); _took.Clear(); _remote = null;
        _rt.Music?.OnSceneReset();   // every boss just retired; the scene's music state goes with them
        _revision = unchecked(_revision + 1);
        if (_revision == 0) _revision++;
        _dirty = true;
    }

    /// <summary>The game returned to its root menu. Clear our flags and the session state.</summary>
    public void OnGameClose()
    {
        _local.Clear(); _localLevel = -1; ResetSession();
    }

    /// <summary>Native game presentation calls, patched so we see what the room does and mirror it.</summary>
    public void NativeBar(IActor actor, bool active)
    {
        try
        {
            Monster m = actor?.TryCast<Monster>();
            if (!IsBoss(m)) return;
            int id = GameState.MonsterInstanceId(m);
            Record(id, BossPresentationFlags.Bar, active);
            _rt.Music?.NoteBar(m, active);
            // The natural boss path also tells the encounter tracker; our own restores do not.
            if (!_applying) _rt.Encounters.NativeBossShown(m, active);
        }
        catch (Exception e) { Log.Debug("[BossPresentation] bar: " + e.Message); }
    }
    public void NativeDoor(bool active, int uniqueId)
    {
        try
        {
            Monster m = ActorManager.Instance?.GetActorByUniqueId(uniqueId)?.TryCast<Monster>();
            if (!IsBoss(m)) return;
            Record(GameState.MonsterInstanceId(m), BossPresentationFlags.Door, active);
        }
        catch (Exception e) { Log.Debug("[BossPresentation] door: " + e.Message); }
    }

    /// <summary>The native bar-reset method closes every local bar. A host publishes that change.</summary>
    public void NativeBarsReset()
    {
        bool changed = false;
        // The key list is copied because Set removes entries whose flags fall to zero.
        foreach (int id in new List<int>(_local.Keys))
            changed |= Set(_local, id, BossPresentationFlags.Bar, false);
        if (changed && !_applying && _rt.Session.IsHost) _dirty = true;
    }

    /// <summary>The local game's own presentation for a boss. Only the host publishes it; a client
    /// keeps it to know what to restore.</summary>
    private void Record(int id, BossPresentationFlags flag, bool active)
    {
        if (id < 0) return;
        int level = GameState.CurrentLevelId;
        // A level change drops flags from the earlier scene, so instance ids reused in a new scene
        // never inherit stale flags.
        if (level != _localLevel) { _local.Clear(); _localLevel = level; }
        if (!Set(_local, id, flag, active)) return;
        // The flags are still recorded so that a restore knows the natural state, but this echo
        // does not mark the host dirty.
        if (_applying || !_rt.Session.IsConnected) return;    // echo of our own restore
        // Publishing happens on the next tick; log only real transitions, never held states.
        if (!_rt.Session.IsHost) return;
        _dirty = true;
        Log.Info($"[BossPresentation] host {(active ? "shows" : "hides")} {flag} for boss {id}");
    }

    private static bool Set(Dictionary<int, BossPresentationFlags> t, int id, BossPresentationFlags flag, bool active)
    {
        t.TryGetValue(id, out BossPresentationFlags cur);
        // Example: cur = Bar|Door, clearing Bar leaves Door; clearing Door after that leaves zero,
        // and the entry is removed.
        BossPresentationFlags now = active ? cur | flag : cur & ~flag;
        if (now == cur) return false;
        // An id holding no flags is never stored, so a key in _local or _applied always carries at
        // least one flag.
        if (now == 0) t.Remove(id); else t[id] = now;
        return true;
    }

    /// <summary>The host's flags for the current level. An empty snapshot tells a late joiner that
    /// nothing is shown.</summary>
    private BossPresentationMsg Snapshot()
    {
        var m = new BossPresentationMsg { Level = _level, Epoch = _epoch, Revision = _revision };
        // The local flags belong to another level while the new one is only partly recorded, so an
        // empty snapshot is sent instead.
        if (_localLevel != _level) return m;
        foreach (var kv in _local)
        {
            // At most 32 entries are sent; any further bosses are left out of the snapshot.
            if (m.Entries.Count >= 32) break;
            m.Entries.Add((kv.Key, kv.Value));
        }
        return m;
    }

    public void Tick(float now)
    {
        // Nothing to publish or follow while the lobby is closed, monster sync is off, or a level loads.
        if (!_rt.Session.IsConnected || !CoopConfig.SyncMonsters.Value || !_rt.GameActive ||
            GameState.IsLoadingLevel) return;
        int level = GameState.CurrentLevelId;
        if (level != _level)
        {
            // Held flags are restored first, before _applied and _joined forget which instances
            // they belong to.
            ReleaseApplied();
            _level = level; _applied.Clear(); _joined.Clear(); _took.Clear();
            _subscriptions.Clear(); _remote = null;
            // A new level starts its local presentation clean.
            if (_localLevel != level) { _local.Clear(); _localLevel = level; }
            _revision = unchecked(_revision + 1);
            if (_revision == 0) _revision++;             // a new scene has its own revision line
            _dirty = true;
        }

        if (_rt.Session.IsHost)
        {
            // Publish each change at once, and otherwise repeat the snapshot every PublishInterval.
            if (level <= 0 || (!_dirty && now < _nextPublish)) return;
            // Each published change gets a higher revision, so that a client's Accept check can
            // order snapshots.
            if (_dirty) { _revision = unchecked(_revision + 1); if (_revision == 0) _revision++; }
            _dirty = false; _nextPublish = now + PublishInterval;
            _rt.Session.SendBossPresentation(Snapshot(), 255);
        }
        else
        {
            // A client's flags are the host's authoritative claim.
            if (now < _nextApply) return; _nextApply = now + ApplyInterval; ApplyRemote(now);
        }
    }

    private void Receive(BossPresentationMsg m)
    {
        // A snapshot for any level other than the one this player is standing in is ignored.
        if (!_rt.Session.IsClient || m.Level != GameState.CurrentLevelId) return;
        if (!BossPresentationMsg.Accept(_remote, m, _rt.Encounters.Subscription,
                _rt.Session.LocalGeneration)) return;
        _remote = m; _nextApply = 0f;                    // reconcile on the next apply beat
    }

    /// <summary>The host's current claim, or null once it is superseded by a level, subscription or
    /// generation change — this player cannot know which instances the host intended any more.</summary>
    private BossPresentationMsg CurrentRemote()
    {
        var r = _remote;
        if (r != null && (r.Level != _level || r.Subscription != _rt.Encounters.Subscription ||
                          r.Generation != _rt.Session.LocalGeneration))
            r = _remote = null;
        return r;
    }
    private bool HostShares => _rt.Session.GetPeer(0)?.LastState?.LevelId == GameState.CurrentLevelId;

    /// <summary>Make this player follow the host's bar and door presentation, but only for a boss it is
    /// fighting, or for the next phase of a fight it was just in. Never the whole room.</summary>
    private void ApplyRemote(float now)
    {
        // The host's peer must report the same level; otherwise its claim does not apply here and
        // everything held is restored.
        if (!HostShares) { ReleaseApplied(); _remote = null; return; }   // host left/changed level: release everything we hold
        BossPresentationMsg snapshot = CurrentRemote();  // never follow an obsolete level/subscription
        _scratch.Clear();
        // The ids come from the snapshot, from what is held now and from the local flags, so a
        // boss the host stopped showing still gets restored.
        if (snapshot != null) foreach ((int id, _) in snapshot.Entries)
            if (!_scratch.Contains(id)) _scratch.Add(id);
        foreach (int id in _applied.Keys)
            if (!_scratch.Contains(id)) _scratch.Add(id);
        // Local flags are reconciled only against a current snapshot of the same level.
        if (snapshot != null && _localLevel == _level)
            foreach (int id in _local.Keys) if (!_scratch.Contains(id)) _scratch.Add(id);

        foreach (int id in _scratch)
        {
            Monster m = _rt.MonsterIndex.Find(id);
            // A boss owned here or diverged stops being mirrored. It is dropped from the held set
            // without a restore.
            if (!IsBoss(m) || _rt.Authority.IsMine(id) || (_rt.MonsterClient?.IsDiverged(id) ?? false))
            { _applied.Remove(id); _joined.Remove(id); continue; }

            // A boss whose profile presents it explicitly is not mirrored here.
            if (BossEncounterProfile.For(m)?.ExplicitPresentation ?? false) continue;

            // Only flags that the host is actually showing count.
            BossPresentationFlags target = BossPresentationFlags.None;
            if (snapshot != null)
                foreach ((int sid, BossPresentationFlags f) in snapshot.Entries)
                    if (sid == id) { target = f; break; }

            // A non-participant follows only what it is fighting itself — or a phase of a fight it
            // was in moments ago.
            if (target == BossPresentationFlags.None) _joined.Remove(id);
            else if (!_joined.Contains(id))
            {
                bool phase = false;
                // The phase check runs only when this player is not a direct participant; phase
                // records which path allowed the join.
                if (Participant(m) || (phase = FollowsTakenFight(m, id, now)))
                {
                    _joined.Add(id);
                    Log.Info($"[BossPresentation] joined boss {id} presentation" +
                             $"{(phase ? " (the next phase of a fight this player was in)" : "")}");
                }
            }
            // Refreshing the time on every beat keeps the 60-second phase window counting from the
            // last beat this boss was followed.
            if (_joined.Contains(id)) _took[id] = now;
            // A boss that is not joined is driven to None, which puts back the player's own
            // natural state.
            BossPresentationFlags mirrored = _joined.Contains(id) ? target : BossPresentationFlags.None;
            Apply(m, id, mirrored);
        }
    }

    /// <summary>Is this player inside this boss's encounter right now — a declared local participant,
    /// or a living player within the awake circle.</summary>
    private bool Participant(Monster m)
    {
        if (_rt.Encounters.IsLocalParticipant(m)) return true;
        Player p = GameState.LocalPlayer;
        if (p == null || _rt.Life.IsSpectating || GameState.SafeHp(p) <= 0f) return false;
        // Dead or spectating players do not count, and the awake-circle test uses a radius of 8.
        return BossEncounterSync.InsideAwakeCircle(m, GameState.SafePosition(p), 8f);
    }

    /// <summary>True when a boss this player followed within PhaseFollowSeconds has just died, and its
    /// action group's NextStageDefineId is this boss's define, so this is the same fight continuing.</summary>
    private bool FollowsTakenFight(Monster m, int id, float now)
    {
        int define = m._Define?.ID ?? 0;
        if (define <= 0 || _took.Count == 0) return false;
        foreach ((int other, float took) in _took)
        {
            // Only other bosses followed within the last 60 seconds count.
            if (other == id || now - took > PhaseFollowSeconds) continue;
            Monster prev = _rt.MonsterIndex.Find(other);
            try
            {
                // The earlier phase must still exist and have zero HP, so a living boss never
                // links to the next stage.
                if (!Il2CppUtil.Alive(prev) || GameState.SafeHp(prev) > 0f) continue;
                if (prev.CurrentActionGroup?.NextStageDefineId == define) return true;
            }
            catch (Exception e) { Log.Debug($"[BossPresentation] phase link {other}: {e.Message}"); }
        }
        return false;
    }

    private void Apply(Monster m, int id, BossPresentationFlags target)
    {
        _local.TryGetValue(id, out BossPresentationFlags local);      // our own natural state
        _applied.TryGetValue(id, out BossPresentationFlags held);     // what the host holds us in now
        // _applying lets the patched native hooks tell these calls apart from the game's own, so
        // Record treats them as echoes.
        _applying = true;
        try
        {
            // A native event fires only where the target differs from this game's own state; held
            // records the difference the mirror caused.
            if ((target & BossPresentationFlags.Bar) != 0 && (local & BossPresentationFlags.Bar) == 0)
            { EventDispatcher.TriggerEvent((GameEvent)44, m.Cast<IActor>(), true); held |= BossPresentationFlags.Bar; Changed(id, "bar on"); }
            else if ((target & BossPresentationFlags.Bar) == 0 && (local & BossPresentationFlags.Bar) != 0)
            { EventDispatcher.TriggerEvent((GameEvent)44, m.Cast<IActor>(), false); held &= ~BossPresentationFlags.Bar; Changed(id, "bar off"); }
            if ((target & BossPresentationFlags.Door) != 0 && (local & BossPresentationFlags.Door) == 0)
            {
                EventDispatcher.TriggerEvent((GameEvent)26, true, m.GetUniqueId());
                EventDispatcher.TriggerEvent((GameEvent)1800, m, false);
                held |= BossPresentationFlags.Door;
                Changed(id, "door/camera on");
            }
            else if ((target & BossPresentationFlags.Door) == 0 && (local & BossPresentationFlags.Door) != 0)
            {
                EventDispatcher.TriggerEvent((GameEvent)26, false, m.GetUniqueId());
                EventDispatcher.TriggerEvent((GameEvent)1800, m, true);
                held &= ~BossPresentationFlags.Door;
                Changed(id, "door/camera off");
            }
        }
        catch (Exception e) { Log.Warn($"[BossPresentation] applying boss {id}: {e.Message}"); }
        finally { _applying = false; }

        // Only the difference from the natural state is kept, so that ReleaseApplied can undo
        // exactly that much.
        if (held == 0) _applied.Remove(id); else _applied[id] = held;
    }

    private void Changed(int id, string what)
    {
        AppliedChanges++;
        Log.Info($"[BossPresentation] boss {id} {what}");
    }

    private void ReleaseApplied()
    {
        if (_applied.Count == 0) return;
        foreach (int id in new List<int>(_applied.Keys))
        {
            Monster m = _rt.MonsterIndex.Find(id);
            // Only a boss still in the scene is restored.
            if (Il2CppUtil.Alive(m) && IsBoss(m))
                Apply(m, id, BossPresentationFlags.None);
        }
        // Every held entry is forgotten, including bosses that are no longer alive and could not
        // be restored.
        _applied.Clear(); _joined.Clear();
    }

    /// <summary>A shown bar belonging to some OTHER instance, or -1.</summary>
    public int BarShownExcept(int exceptInstance)
    {
        // Local flags from another level are never reported as shown.
        if (_localLevel != GameState.CurrentLevelId) return -1;
        foreach (var kv in _local)
            if (kv.Key != exceptInstance && (kv.Value & BossPresentationFlags.Bar) != 0) return kv.Key;
        return -1;
    }
    public bool AnyBarShownExcept(int exceptInstance) =>
        BarShownExcept(exceptInstance) >= 0;

    /// <summary>True when this exact instance currently holds its NATIVE bar.</summary>
    public bool BarShownFor(int instance) =>
        _localLevel == GameState.CurrentLevelId && _local.TryGetValue(instance, out BossPresentationFlags fl) &&
        (fl & BossPresentationFlags.Bar) != 0;

    /// <summary>A shown bar of some OTHER instance whose boss is still alive here and not dead on the
    /// host, or -1.</summary>
    public int FightingBarExcept(int exceptInstance)
    {
        if (_localLevel != GameState.CurrentLevelId) return -1;
        foreach (var kv in _local)
        {
            if (kv.Key == exceptInstance || (kv.Value & BossPresentationFlags.Bar) == 0) continue;
            Monster m = _rt.MonsterIndex.Find(kv.Key);
            // A bar counts only if its boss is alive here and the host has not reported it dead.
            if (Il2CppUtil.Alive(m) && GameState.SafeHp(m) > 0f &&
                _rt.MonsterClient?.GetControlled(kv.Key)?.IsDeadOnHost != true) return kv.Key;
        }
        return -1;
    }
    public bool AnyFightingBarExcept(int exceptInstance) =>
        FightingBarExcept(exceptInstance) >= 0;

    public string Describe()
    {
        var sb = new StringBuilder($"presentation level={_level} rev={_revision} local(level {_localLevel})=[");
        foreach (var kv in _local) sb.Append(kv.Key).Append(':').Append(kv.Value).Append(' ');
        sb.Append("] remote=[");
        if (_remote != null)
        {
            sb.Append("sub ").Append(_remote.Subscription).Append(" rev ").Append(_remote.Revision).Append(": ");
            foreach ((int id, BossPresentationFlags f) in _remote.Entries) sb.Append(id).Append(':').Append(f).Append(' ');
        }
        sb.Append("] joined=[").Append(string.Join(",", _joined)).Append("] took=[").Append(string.Join(",", _took.Keys)).Append("] changes=").Append(AppliedChanges);
        return sb.ToString();
    }
}
