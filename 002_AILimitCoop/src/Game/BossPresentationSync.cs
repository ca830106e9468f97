/*
 * Shares which boss presentations (native boss bar and room door) are up between host and clients
 * in a coop session. Native hooks report bar and door changes through NativeBar, NativeDoor and
 * NativeBarsReset, which Record into _local, a per-level table of what is shown on this machine.
 * On the host, Tick publishes a snapshot of _local on change or every two seconds, and answers
 * each new encounter subscription with a direct snapshot. On a client, Receive stores the latest
 * accepted message and ApplyRemote turns native events on or off per boss, but only for bosses
 * this player has joined as a fight participant or phase follower. _applying stops those
 * self-caused native events from being reported back as local changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AILimitCoop.Net;
using AILimitCoop.Util;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace AILimitCoop.Game;

/// <summary>
/// Shares the native presentation state of boss encounters (boss bar and
/// room door) from the host; clients taking part in the fight apply it.
/// </summary>
public sealed class BossPresentationSync
{
    private const float PublishInterval = 2f;
    private const float ApplyInterval = 0.1f;
    private readonly CoopRuntime _rt;
    // How long after being joined to a boss's presentation this player
    // follows that boss's next phase.
    private const float PhaseFollowSeconds = 60f;
    private BossPresentationMsg? _remote;
    private ulong _epoch;
    private uint _revision = 0;
    private bool _dirty;
    private bool _applying;
    private float _nextPublish;
    private float _nextApply;
    public int AppliedChanges { get; private set; }
    private readonly Dictionary<int, BossPresentationFlags> _local = new();
    private readonly Dictionary<int, BossPresentationFlags> _applied = new();
    private readonly HashSet<int> _joined = new();
    // Instance -> when this player was last joined to that boss's
    // presentation, for resolving phase links.
    private readonly Dictionary<int, float> _took = new();
    private readonly List<int> _scratch = new();
    private readonly Dictionary<byte, uint> _subscriptions = new();
    private int _level = -1;
    private int _localLevel = -1;

    public BossPresentationSync(CoopRuntime rt)
    {
        _rt = rt;
        // Every session start and end gets a fresh epoch and an empty remote and join state, so
        // nothing carries over from an earlier session.
        rt.Session.OnSessionStarted += ResetSession;
        rt.Session.OnSessionEnded += _ =>
        {
            ReleaseApplied();
            ResetSession();
        };
        rt.Session.OnBossPresentation += Receive;
        rt.Session.OnPeerLeft += peer => _subscriptions.Remove(peer.Id);
        // Host-only: a peer reporting a new subscription for the host's current level gets a
        // direct snapshot. A repeated report with the same subscription is ignored, so one
        // snapshot is sent per change.
        rt.Session.OnEncounterReport += (peer, m) =>
        {
            if (m.Kind != 0 ||
                !_rt.Session.IsHost ||
                m.Level != _level ||
                (_subscriptions.TryGetValue(peer.Id, out var previous) &&
                 previous == m.Subscription))
                return;
            _subscriptions[peer.Id] = m.Subscription;
            _rt.Session.SendBossPresentation(Snapshot(), peer.Id);
        };
    }

    /// <summary>
    /// NPCs are excluded even when their define marks them as BOSS or BOSS_MULTI.
    /// </summary>
    static bool IsBoss(Monster? m) => Il2CppUtil.Alive(m) && m!._Define != null &&
        !GameState.IsNpc(m) &&
        (m._Define.MyActorType == GameDef.ActorType.BOSS ||
         m._Define.MyActorType == GameDef.ActorType.BOSS_MULTI);

    void ResetSession()
    {
        _applied.Clear();
        _joined.Clear();
        _took.Clear();
        _subscriptions.Clear();
        _remote = null;
        _level = -1;
        // The low bit is forced to 1, so the epoch is never zero.
        _epoch = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0) | 1UL;
        // The revision skips zero after wrapping: uint.MaxValue + 1 becomes 0 and is then bumped
        // to 1. Each revision bump in this class follows this pattern.
        _revision = unchecked(_revision + 1);
        if (_revision == 0) _revision++;
        _dirty = true;
        _nextPublish = _nextApply = 0f;
    }

    /// <summary>
    /// Undoes what this client applied before the scene goes, then drops all local, remote and join
    /// state. The revision is bumped and marked dirty, so the host republishes.
    /// </summary>
    public void OnSceneReset()
    {
        ReleaseApplied();
        _local.Clear();
        _localLevel = -1;
        _applied.Clear();
        _joined.Clear();
        _took.Clear();
        _remote = null;
        _rt.Music?.OnSceneReset();
        _revision = unchecked(_revision + 1);
        if (_revision == 0) _revision++;
        _dirty = true;
    }

    public void OnGameClose()
    {
        _local.Clear();
        _localLevel = -1;
        ResetSession();
    }

    /// <summary>The native boss bar changed for one monster instance.</summary>
    public void NativeBar(IActor actor, bool active)
    {
        try
        {
            var m = actor?.TryCast<Monster>();
            if (!IsBoss(m)) return;
            // Negative instance ids are dropped by Record.
            Record(GameState.MonsterInstanceId(m!), BossPresentationFlags.Bar, active);
            _rt.Music?.NoteBar(m!, active);
            // Encounters is told only of native bar changes, not of ones caused by Apply.
            if (!_applying) _rt.Encounters.NativeBossShown(m!, active);
        }
        catch (Exception ex) { Log.Debug("[BossPresentation] bar: " + ex.Message); }
    }

    /// <summary>Native boss-door event for the boss actor with this unique id.</summary>
    public void NativeDoor(bool active, int uniqueId)
    {
        try
        {
            var m = ActorManager.Instance?.GetActorByUniqueId(uniqueId)?.TryCast<Monster>();
            if (!IsBoss(m)) return;
            Record(GameState.MonsterInstanceId(m!), BossPresentationFlags.Door, active);
        }
        catch (Exception ex) { Log.Debug("[BossPresentation] door: " + ex.Message); }
    }

    /// <summary>Every boss bar was hidden at once: clear all bar flags so the
    /// next bosses don't start pre-applied.</summary>
    public void NativeBarsReset()
    {
        var dirty = false;
        // A copy of the keys is needed because Set removes entries whose flags drop to None.
        foreach (var id in new List<int>(_local.Keys))
            dirty |= Set(_local, id, BossPresentationFlags.Bar, false);
        // Unlike Record, this does not check IsConnected before marking dirty.
        if (dirty && !_applying && _rt.Session.IsHost) _dirty = true;
    }

    /// <summary>
    /// _local is cleared whenever the level differs from the one it was filled in. Only a real
    /// change made by the host's own game, while connected, marks the snapshot dirty.
    /// </summary>
    void Record(int id, BossPresentationFlags flag, bool active)
    {
        if (id < 0) return;
        var level = GameState.CurrentLevelId;
        if (level != _localLevel)
        {
            _local.Clear();
            _localLevel = level;
        }
        if (!Set(_local, id, flag, active)) return;
        if (_applying || !_rt.Session.IsConnected || !_rt.Session.IsHost) return;
        _dirty = true;
        Log.Info($"[BossPresentation] host {(active ? "shows" : "hides")} {flag} for boss {id}");
    }

    /// <summary>
    /// Returns whether the flags changed, and keeps only non-empty flag sets in the table. Example:
    /// Bar|Door with Door cleared leaves Bar; clearing Bar then leaves None, and the id is removed.
    /// </summary>
    static bool Set(Dictionary<int, BossPresentationFlags> table, int id,
        BossPresentationFlags flag, bool active)
    {
        table.TryGetValue(id, out var old);
        var value = active ? old | flag : old & ~flag;
        if (value == old) return false;
        if (value == BossPresentationFlags.None) table.Remove(id);
        else table[id] = value;
        return true;
    }

    BossPresentationMsg Snapshot()
    {
        var m = new BossPresentationMsg { Level = _level, Epoch = _epoch,
            Revision = _revision };
        // If _local was filled in another level than the one tracked, the snapshot still goes out,
        // but with no entries.
        if (_localLevel != _level) return m;
        foreach (var e in _local)
        {
            // At most 32 entries are sent; the rest are left out.
            if (m.Entries.Count >= 32) break;
            m.Entries.Add((e.Key, e.Value));
        }
        return m;
    }

    /// <summary>
    /// Does nothing while disconnected, with monster sync off, outside a game or during a level
    /// load.
    /// </summary>
    public void Tick(float now)
    {
        if (!_rt.Session.IsConnected || !CoopConfig.SyncMonsters.Value ||
            !_rt.GameActive || GameState.IsLoadingLevel)
            return;
        var level = GameState.CurrentLevelId;
        // On a level change, applied shows are undone before the level switches, and all per-level
        // state is reset. _local is kept only if it was already recorded for the new level.
        if (level != _level)
        {
            ReleaseApplied();
            _level = level;
            _applied.Clear();
            _joined.Clear();
            _took.Clear();
            _subscriptions.Clear();
            _remote = null;
            if (_localLevel != level)
            {
                _local.Clear();
                _localLevel = level;
            }
            _revision = unchecked(_revision + 1);
            if (_revision == 0) _revision++;
            _dirty = true;
        }

        if (_rt.Session.IsHost)
        {
            // The host publishes only in a positive level, either at once when dirty or when the
            // two-second interval runs out. A dirty publish bumps the revision, so receivers can
            // tell it is newer.
            if (level <= 0 || (!_dirty && now < _nextPublish)) return;
            if (_dirty)
            {
                _revision = unchecked(_revision + 1);
                if (_revision == 0) _revision++;
            }
            _dirty = false;
            _nextPublish = now + PublishInterval;
            _rt.Session.SendBossPresentation(Snapshot(), 255);
            return;
        }

        // Clients re-evaluate at most every 0.1 seconds; Receive sets _nextApply to zero so a new
        // message is applied on the next Tick.
        if (now < _nextApply) return;
        _nextApply = now + ApplyInterval;
        ApplyRemote(now);
    }

    void Receive(BossPresentationMsg m)
    {
        // Only clients in the message's level keep it. Accept gets the current remote, the
        // client's subscription and the session generation to decide.
        if (!_rt.Session.IsClient || m.Level != GameState.CurrentLevelId) return;
        if (!BossPresentationMsg.Accept(_remote, m, _rt.Encounters.Subscription,
                _rt.Session.LocalGeneration))
            return;
        _remote = m;
        _nextApply = 0f;
    }

    /// <summary>
    /// A stored message goes stale, and is dropped, once the tracked level, the encounter
    /// subscription or the session generation no longer matches it.
    /// </summary>
    BossPresentationMsg? CurrentRemote()
    {
        var m = _remote;
        if (m != null && (m.Level != _level ||
            m.Subscription != _rt.Encounters.Subscription ||
            m.Generation != _rt.Session.LocalGeneration))
            _remote = m = null;
        return m;
    }

    /// <summary>
    /// True when peer 0's last reported level equals this client's current level.
    /// </summary>
    bool HostShares => _rt.Session.GetPeer(0)?.LastState?.LevelId is int level &&
        level == GameState.CurrentLevelId;

    void ApplyRemote(float now)
    {
        if (!HostShares)
        {
            // Never leave a show behind once the host is in another level
            // than the one shown here.
            ReleaseApplied();
            _remote = null;
            return;
        }
        var wanted = CurrentRemote();
        // The candidate ids are the union of three sets: bosses in the host message, bosses this
        // client turned on, and, when a message is present and _local belongs to this level,
        // bosses showing natively here. This way bosses that left the message are turned off too.
        _scratch.Clear();
        if (wanted != null)
            foreach (var e in wanted.Entries)
                if (!_scratch.Contains(e.Instance)) _scratch.Add(e.Instance);
        foreach (var id in _applied.Keys)
            if (!_scratch.Contains(id)) _scratch.Add(id);
        if (wanted != null && _localLevel == _level)
            foreach (var id in _local.Keys)
                if (!_scratch.Contains(id)) _scratch.Add(id);

        foreach (var id in _scratch)
        {
            var m = _rt.MonsterIndex.Find(id);
            // Bosses gone, owned by this player, or diverged are forgotten without undoing
            // anything on them.
            if (!IsBoss(m) || _rt.Authority.IsMine(id) ||
                (_rt.MonsterClient?.IsDiverged(id) ?? false))
            {
                _applied.Remove(id);
                _joined.Remove(id);
                continue;
            }
            // Explicitly authored bosses own their whole visual flow; native
            // bosses use the generic path.
            var profile = BossEncounterProfile.For(m!);
            // These bosses keep their _applied and _joined entries untouched.
            if (profile != null && profile.ExplicitPresentation) continue;
            var target = BossPresentationFlags.None;
            if (wanted != null)
                foreach (var e in wanted.Entries)
                    if (e.Instance == id) { target = e.Flags; break; }
            // A presentation is joined only by a participant of the fight or
            // by a player following the fight into its next phase.
            if (target == BossPresentationFlags.None) _joined.Remove(id);
            else if (!_joined.Contains(id))
            {
                var phaseFollow = false;
                if (Participant(m!) || (phaseFollow = FollowsTakenFight(m!, id, now)))
                {
                    _joined.Add(id);
                    Log.Info($"[BossPresentation] joined boss {id} presentation{(phaseFollow ? " (the next phase of a fight this player was in)" : "")}");
                }
            }
            // _took is refreshed on every pass while joined, so the phase-follow window counts
            // from the last pass this player was joined, not from the first.
            if (_joined.Contains(id)) _took[id] = now;
            // A boss not joined is driven to None, which turns off any native display of it here.
            var effective = _joined.Contains(id) ? target : BossPresentationFlags.None;
            Apply(m!, id, effective);
        }
    }

    /// <summary>True if this boss is the next phase of a fight this player
    /// was joined to within the last minute: that boss is down and its current
    /// action group names this boss's define as the next stage.</summary>
    bool FollowsTakenFight(Monster m, int id, float now)
    {
        // Example: boss 7 was joined last at t=100 and is now at zero HP, with its current action
        // group naming define 42 as the next stage. A boss with define 42 seen at t=130 follows
        // (30 ≤ 60); at t=161 it does not.
        int myDefine = m._Define?.ID ?? 0;
        if (myDefine <= 0 || _took.Count == 0) return false;
        foreach (var (fought, at) in _took)
        {
            if (fought == id || now - at > PhaseFollowSeconds) continue;
            var prev = _rt.MonsterIndex.Find(fought);
            try
            {
                if (Il2CppUtil.Alive(prev) && GameState.SafeHp(prev) <= 0f &&
                    prev!.CurrentActionGroup?.NextStageDefineId == myDefine)
                    return true;
            }
            catch (Exception ex)
            {
                Log.Debug($"[BossPresentation] phase link {fought}: {ex.Message}");
            }
        }
        return false;
    }

    bool Participant(Monster m)
    {
        // Otherwise a living, non-spectating local player counts when InsideAwakeCircle holds for
        // its position, with 8 passed as the last argument.
        if (_rt.Encounters.IsLocalParticipant(m)) return true;
        var p = GameState.LocalPlayer;
        if (p == null || _rt.Life.IsSpectating || GameState.SafeHp(p) <= 0f) return false;
        return BossEncounterSync.InsideAwakeCircle(m, GameState.SafePosition(p), 8f);
    }

    /// <summary>
    /// Each flag is compared with _local, the display the native hooks report here, not with
    /// _applied, so an event fires only when the native state differs from the target. _applied
    /// records what this class turned on, and ReleaseApplied can undo it. _applying is set during
    /// the events, so NativeBar and NativeDoor calls coming from them update _local without
    /// publishing or notifying Encounters.
    /// </summary>
    void Apply(Monster m, int id, BossPresentationFlags target)
    {
        _local.TryGetValue(id, out var wasLocal);
        _applied.TryGetValue(id, out var wasApplied);
        _applying = true;
        try
        {
            if ((target & BossPresentationFlags.Bar) != 0 &&
                (wasLocal & BossPresentationFlags.Bar) == 0)
            {
                EventDispatcher.TriggerEvent(GameEvent.SHOW_BOSS_BAR, m.Cast<IActor>(), true);
                wasApplied |= BossPresentationFlags.Bar;
                Changed(id, "bar on");
            }
            else if ((target & BossPresentationFlags.Bar) == 0 &&
                     (wasLocal & BossPresentationFlags.Bar) != 0)
            {
                EventDispatcher.TriggerEvent(GameEvent.SHOW_BOSS_BAR, m.Cast<IActor>(), false);
                wasApplied &= ~BossPresentationFlags.Bar;
                Changed(id, "bar off");
            }
            if ((target & BossPresentationFlags.Door) != 0 &&
                (wasLocal & BossPresentationFlags.Door) == 0)
            {
                // Turning the door on shuts the room door and fires CAMERA_HIDE_ENEMIES with
                // false; turning it off does the opposite pair.
                EventDispatcher.TriggerEvent(GameEvent.SHUT_OFF_ROOM_DOOR, true, m.GetUniqueId());
                EventDispatcher.TriggerEvent(GameEvent.CAMERA_HIDE_ENEMIES, m, false);
                wasApplied |= BossPresentationFlags.Door;
                Changed(id, "door/camera on");
            }
            else if ((target & BossPresentationFlags.Door) == 0 &&
                     (wasLocal & BossPresentationFlags.Door) != 0)
            {
                EventDispatcher.TriggerEvent(GameEvent.SHUT_OFF_ROOM_DOOR, false, m.GetUniqueId());
                EventDispatcher.TriggerEvent(GameEvent.CAMERA_HIDE_ENEMIES, m, true);
                wasApplied &= ~BossPresentationFlags.Door;
                Changed(id, "door/camera off");
            }
        }
        catch (Exception ex) { Log.Warn($"[BossPresentation] applying boss {id}: {ex.Message}"); }
        finally { _applying = false; }
        // Like the flag tables, _applied keeps only non-empty entries.
        if (wasApplied == BossPresentationFlags.None) _applied.Remove(id);
        else _applied[id] = wasApplied;
    }

    void Changed(int id, string what)
    {
        AppliedChanges++;
        Log.Info($"[BossPresentation] boss {id} {what}");
    }

    /// <summary>
    /// Drives every boss this client turned on back to None, copying the keys first because Apply
    /// edits _applied. Bosses no longer found are just forgotten.
    /// </summary>
    void ReleaseApplied()
    {
        if (_applied.Count == 0) return;
        foreach (var id in new List<int>(_applied.Keys))
        {
            var m = _rt.MonsterIndex.Find(id);
            if (IsBoss(m)) Apply(m!, id, BossPresentationFlags.None);
        }
        _applied.Clear();
        _joined.Clear();
    }

    /// <summary>The instance of any boss other than the named one whose
    /// native bar is up at this client, or -1.</summary>
    public int BarShownExcept(int exceptInstance)
    {
        // _local is cleared lazily on the next Record after a level change, so a table from
        // another level counts as empty here.
        if (_localLevel != GameState.CurrentLevelId) return -1;
        foreach (var kv in _local)
            if (kv.Key != exceptInstance && (kv.Value & BossPresentationFlags.Bar) != 0)
                return kv.Key;
        return -1;
    }

    /// <summary>Same question, existence only.</summary>
    public bool AnyBarShownExcept(int exceptInstance)
    {
        if (_localLevel != GameState.CurrentLevelId) return false;
        foreach (var kv in _local)
            if (kv.Key != exceptInstance && (kv.Value & BossPresentationFlags.Bar) != 0)
                return true;
        return false;
    }

    /// <summary>This one boss's native bar is up at this client.</summary>
    public bool BarShownFor(int instance) =>
        _localLevel == GameState.CurrentLevelId &&
        _local.TryGetValue(instance, out var flags) &&
        (flags & BossPresentationFlags.Bar) != 0;

    /// <summary>The other boss whose bar is up and that is alive, not hidden
    /// and not gone on the simulator, or -1.</summary>
    public int FightingBarExcept(int exceptInstance)
    {
        if (_localLevel != GameState.CurrentLevelId) return -1;
        foreach (var kv in _local)
        {
            if (kv.Key == exceptInstance ||
                (kv.Value & BossPresentationFlags.Bar) == 0)
                continue;
            var m = _rt.MonsterIndex.Find(kv.Key);
            if (!Il2CppUtil.Alive(m) || GameState.SafeHp(m) <= 0f) continue;
            // An exception from IsHide is ignored and the boss counts as not hidden.
            try { if (m!.IsHide()) continue; } catch { }
            // Bosses whose controlled entry reports GoneOnSimulator are skipped.
            if (_rt.MonsterClient?.GetControlled(kv.Key)?.GoneOnSimulator == true)
                continue;
            return kv.Key;
        }
        return -1;
    }

    public bool AnyFightingBarExcept(int exceptInstance) =>
        FightingBarExcept(exceptInstance) >= 0;

    public string Describe()
    {
        var sb = new StringBuilder($"presentation level={_level} rev={_revision} ");
        sb.Append("local(level ").Append(_localLevel).Append(")=[");
        foreach (var kv in _local) sb.Append(kv.Key).Append(':').Append(kv.Value).Append(' ');
        sb.Append("] remote=[");
        if (_remote != null)
        {
            sb.Append("sub ").Append(_remote.Subscription)
              .Append(" rev ").Append(_remote.Revision).Append(": ");
            foreach (var e in _remote.Entries)
                sb.Append(e.Instance).Append(':').Append(e.Flags).Append(' ');
        }
        sb.Append("] joined=[").Append(string.Join(",", _joined))
            .Append("] took=[").Append(string.Join(",", _took.Keys))
            .Append("] changes=").Append(AppliedChanges);
        return sb.ToString();
    }
}
