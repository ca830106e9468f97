/*
 * Makes this game follow monster state streamed by whichever player simulates each monster.
 * Batches and events arrive through session callbacks, and each streamed instance id is bound to a
 * local monster wrapped in a RemoteMonster, which drives it until ownership passes to this game,
 * the monster dies, or the level changes. Per-level bookkeeping decides which ids are never taken:
 * those whose define differs from the simulator's, and those no one streams near the host. Update,
 * called with the current time and level id, drives the controlled monsters and runs the periodic
 * checks. Monsters handed back to local AI may also be queued for waking.
 */
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Character;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Receives monster state from the player that simulates each monster and makes the local game
/// follow it.
///
/// For each monster another player reports, we create a <see cref="RemoteMonster"/> that takes
/// control of the local monster. Monsters that exist only in this game stay under local control.
/// </summary>
public sealed class MonsterSyncClient
{
    public static bool ApplyingNetHp;

    private readonly Session _session;
    private readonly MonsterAuthority _authority;
    private readonly EnemyHealthScaling _health;
    private readonly MonsterIndex _index;
    /// <summary>
    /// Instance id to the driver currently replicating it. Entries are added only by GetOrTake, and
    /// removed when the monster is kept local, gained by this game, destroyed, or released.
    /// </summary>
    private readonly Dictionary<int, RemoteMonster> _controlled = new();
    /// <summary>
    /// Ids collected during a pass over _controlled and removed afterwards, since the dictionary
    /// cannot change while it is enumerated.
    /// </summary>
    private readonly List<int> _tmp = new();
    /// <summary>
    /// One MonsterState refilled by ReadInto for every record of every batch.
    /// </summary>
    private readonly MonsterState _scratch = new();
    /// <summary>
    /// Counts unknown ids only to throttle the log: the 1st, 201st, 401st and so on are logged.
    /// </summary>
    private int _unknownIds;
    /// <summary>
    /// Starts at -1 so the first Update with a real level id counts as a level change.
    /// </summary>
    private int _levelId = -1;

    private readonly MonsterActivationRecovery _activationRecovery = new();
    public System.Func<Monster, Player> ActivationTarget;
    public System.Func<Monster, bool> AllowPresentation;
    /// <summary>
    /// Arguments are instance id, encounter epoch, encounter attempt and whether the message
    /// reports a death. A false result drops the record or event; a null callback accepts
    /// everything.
    /// </summary>
    public System.Func<int, ulong, uint, bool, bool> AcceptEncounterStamp;
    /// <summary>
    /// Called when a streamed id has no local monster; anything it throws is logged and ignored.
    /// </summary>
    public System.Action<int> MissingActor;
    public System.Action<int, byte> JoinerOnlyActor;
    /// <summary>
    /// Asked on the host when this game gains a replicated monster. A true result removes the
    /// driver without handing the monster to local AI.
    /// </summary>
    public System.Func<int, bool> JoinerOnlyGone;

    /// <summary>When the last monster batch for the current level arrived.</summary>
    public float LastBatchAt { get; private set; } = -1f;

    /// <summary>
    /// Fed the sender, local receive time and sender send time of every applied record, even one
    /// that finds no local monster.
    /// </summary>
    public readonly ClockOffsetEstimator SnapshotClocks = new();

    public int ControlledCount => _controlled.Count;

    public IEnumerable<RemoteMonster> Controlled => _controlled.Values;

    /// <summary>Define id with which each streamed monster was created on its simulator. A
    /// mismatch means the level was built differently on the two games; such a monster is not
    /// taken and keeps its own AI.</summary>
    private readonly Dictionary<int, int> _streamedDefine = new();
    /// <summary>Monsters kept under local control.</summary>
    private readonly HashSet<int> _diverged = new();
    /// <summary>When a monster that nobody streams was first seen near the host, keyed by instance id.</summary>
    private readonly Dictionary<int, float> _unstreamedSince = new();
    /// <summary>
    /// Ids that passed every filter in the current scan; used to drop timers for monsters no longer
    /// seen.
    /// </summary>
    private readonly HashSet<int> _seenUnstreamed = new();
    private readonly List<int> _unstreamedScratch = new();
    /// <summary>
    /// Ids declared local-only for this level. Their local claims are re-asserted on each scan if
    /// the authority holds fewer claims than this set.
    /// </summary>
    private readonly HashSet<int> _localOnly = new();
    /// <summary>
    /// Limits FindLocalOnly to one scan per second.
    /// </summary>
    private float _nextLocalOnlyCheck;
    public int DivergedCount => _diverged.Count;

    /// <summary>How long a monster must go unstreamed before it is treated as local-only.</summary>
    public const float LocalOnlySettleSeconds = 5f;

    /// <summary>Only monsters within this distance of the host are considered.</summary>
    public const float LocalOnlyHostRange = 150f;

    public bool IsDiverged(int instanceId) => _diverged.Contains(instanceId);
    public int LocalOnlyCount { get; private set; }
    public int JoinerStandInsReturned { get; private set; }

    /// <summary>
    /// True for positive ids outside 11000 to 12999. For example, 10999 and 13000 qualify, while
    /// 11000 and 12999 do not.
    /// </summary>
    public static bool LocalOnlyApplies(int levelId) =>
        levelId > 0 && (levelId < 11000 || levelId >= 13000);

    /// <summary>
    /// Client-only scan that finds monsters near the host that no one streams. A candidate must be
    /// alive, not an NPC or helper, have a valid id outside the summon band, be neither diverged,
    /// define-streamed nor ours, lack a driver with LatestAt of zero or more, have positive HP, and
    /// lie within 150 units of the host. Its first sighting starts a timer, and a later scan at 5
    /// seconds or more keeps it local. For example, if first seen at t=10, it is kept at the t=15
    /// scan. Missing one scan restarts its timer.
    /// </summary>
    private void FindLocalOnly(float now)
    {
        if (!_session.IsClient || now < _nextLocalOnlyCheck || !LocalOnlyApplies(_levelId)) return;
        _nextLocalOnlyCheck = now + 1f;
        var host = _session.GetPeer(0)?.LastState;
        // Without the host in this level, or without a batch applied in the last 3 seconds, no
        // timer is kept, so the 5 seconds must be observed continuously under live streaming.
        if (host == null || host.LevelId != _levelId || GameState.IsLoadingLevel
            || LastBatchAt < 0f || now - LastBatchAt > 3f)
        { _unstreamedSince.Clear(); return; }
        // Regain our local claims in case they were lost.
        if (_localOnly.Count > 0 && _authority.LocalClaimCount < _localOnly.Count)
            foreach (var lid in _localOnly) _authority.ClaimLocal(lid);
        var hostAt = new Vector3(host.X, host.Y, host.Z);
        _seenUnstreamed.Clear();
        var monsters = GameState.CollectMonsters(GameState.CurrentLevelRoot);
        foreach (var m in monsters)
        {
            if (!Il2CppUtil.Alive(m) || GameState.IsNpc(m) || GameState.IsHelper(m)) continue;
            int id = GameState.MonsterInstanceId(m);
            if (id < 0 || SummonIds.IsBand(id)) continue;
            if (_diverged.Contains(id)) continue;
            if (_streamedDefine.ContainsKey(id)) continue;
            if (_authority.IsMine(id)) continue;             // ours to simulate
            _controlled.TryGetValue(id, out var remote);
            // A driver that GetOrTake created but that has LatestAt below zero does not exclude
            // the monster; KeepLocal then releases it.
            if (remote != null && remote.LatestAt >= 0f) continue;
            if (GameState.SafeHp(m) <= 0f) continue;
            // Compares squared distances: 150 squared is 22500.
            if ((GameState.SafePosition(m) - hostAt).sqrMagnitude > LocalOnlyHostRange * LocalOnlyHostRange)
                continue;
            _seenUnstreamed.Add(id);
            if (!_unstreamedSince.TryGetValue(id, out float firstSeen)) _unstreamedSince[id] = now;
            else if (now - firstSeen >= LocalOnlySettleSeconds) KeepLocal(id, remote);
        }
        // Timers whose id was not seen this scan are gathered first and removed afterwards,
        // because the key set cannot change while it is enumerated.
        _unstreamedScratch.Clear();
        foreach (int id in _unstreamedSince.Keys)
            if (!_seenUnstreamed.Contains(id)) _unstreamedScratch.Add(id);
        foreach (int id in _unstreamedScratch) _unstreamedSince.Remove(id);
    }

    /// <summary>
    /// Marks the id diverged so GetOrTake and later scans skip it, and claims it locally. A driver
    /// that had taken it is removed from _controlled before Release, so it stays out of replication
    /// even if Release throws. Logs the first 5, then every 20th.
    /// </summary>
    private void KeepLocal(int id, RemoteMonster takenByHit)
    {
        _diverged.Add(id);
        _localOnly.Add(id);
        _authority.ClaimLocal(id);
        _unstreamedSince.Remove(id);
        LocalOnlyCount++;
        if (takenByHit != null)
        {
            _controlled.Remove(id);
            try { takenByHit.Release(refresh: true); }
            catch (System.Exception e) { Log.Debug($"[MonsterSync] returning {id} to local AI: {e.Message}"); }
        }
        if (LocalOnlyCount <= 5 || LocalOnlyCount % 20 == 0)
            Log.Info($"[MonsterSync] monster {id} exists only in this save (the host's game has none): it stays this game's own " +
                $"({LocalOnlyCount} so far)");
    }

    /// <summary>
    /// Clears all per-level bookkeeping. _unknownIds and LocalOnlyCount keep counting across
    /// levels.
    /// </summary>
    public void OnLevelChanged(int levelId)
    {
        ReleaseAll();
        _index.Invalidate();
        _levelId = levelId;
        _streamedDefine.Clear();
        _diverged.Clear();
        _localOnly.Clear();
        _unstreamedSince.Clear();
    }

    /// <summary>
    /// NPCs and private helpers come back as null, so GetOrTake never takes them.
    /// </summary>
    public Monster FindMonster(int instanceId)
    {
        var monster = _index.Find(instanceId);
        if (monster == null || GameState.IsNpc(monster) || GameState.IsPrivateHelper(monster)) return null;
        return monster;
    }

    /// <summary>
    /// Reads every record even when it will not be applied, which keeps the reader aligned for the
    /// next record. The encounter stamp is checked before anything else. For an applied record, the
    /// steps are: report combat flags, record the define, take or find the driver, observe the
    /// clock, then hand the state over with the owner and its epoch.
    /// </summary>
    private void OnBatch(int levelId, float sendTime, int count, NetReader r)
    {
        if (CoopRuntime.Instance?.GameActive != true) return;
        float now = Time.realtimeSinceStartup;
        bool apply = CoopRuntime.Instance?.GameActive == true
            && CoopConfig.SyncMonsters.Value
            && levelId == GameState.CurrentLevelId
            && GameState.CurrentLevelId >= 0
            && !GameState.IsLoadingLevel;
        // Set only when records apply to the current, loaded level; FindLocalOnly relies on this
        // for its 3-second freshness check.
        if (apply) LastBatchAt = now;
        for (int i = 0; i < count; i++)
        {
            _scratch.ReadInto(r);
            // A packet from another encounter or attempt must not bind to this attempt's actors.
            if (AcceptEncounterStamp?.Invoke(
                    _scratch.InstanceId,
                    _scratch.EncounterEpoch,
                    _scratch.EncounterAttempt,
                    _scratch.Hp <= 0f && (_scratch.Flags & MonsterFlags.Dead) != 0) == false)
                continue;
            if (!apply) continue;

            _authority.ObserveCombat(_scratch.InstanceId,
                (_scratch.Flags & MonsterFlags.Engaged) != 0,
                (_scratch.Flags & MonsterFlags.Dead) != 0);
            // A define id of 0 leaves any earlier value in place. It is stored before GetOrTake so
            // the define check already applies to the first record of an instance.
            if (_scratch.DefineId != 0) _streamedDefine[_scratch.InstanceId] = _scratch.DefineId;
            var remote = GetOrTake(_scratch.InstanceId, now);
            byte sender = _authority.OwnerOf(_scratch.InstanceId);
            SnapshotClocks.Observe(sender, now, sendTime);
            if (remote == null) continue;
            remote.OnState(_scratch, now, sendTime,
                new TimelineId(sender, _authority.EpochOf(_scratch.InstanceId)));
        }
    }

    /// <summary>Queues a behaviour tree to be restarted once a local player exists.</summary>
    public static void DeferTreeStart(Monster actor, BehaviorDesigner.Runtime.BehaviorTree tree)
        => _deferredTrees.Add((actor, tree));

    /// <summary>
    /// Restarts each queued tree by disabling and then enabling it, and skips entries whose monster
    /// or tree is gone. The list is cleared afterwards even if some entries failed.
    /// </summary>
    private static void StartDeferredTrees()
    {
        int n = 0;
        foreach (var (monster, tree) in _deferredTrees)
        {
            try
            {
                if (!Il2CppUtil.Alive(monster) || !Il2CppUtil.Alive(tree)) continue;
                tree.DisableBehavior(false);
                tree.EnableBehavior();
                n++;
            }
            catch (System.Exception e) { Log.Debug("[MonsterSync] starting a deferred behaviour tree: " + e.Message); }
        }
        if (n > 0) Log.Info($"[MonsterSync] started {n} released monster tree(s) kept through a teardown");
        _deferredTrees.Clear();
    }

    /// <summary>
    /// Static, so queued trees are kept across instances of this class and started by whichever
    /// instance's Update first sees a local player.
    /// </summary>
    private static readonly List<(Monster, BehaviorDesigner.Runtime.BehaviorTree)> _deferredTrees = new();

    /// <summary>Wakes a monster that came under local AI asleep, if the local player is within
    /// its activation range. Returns false when it should be retried later.</summary>
    internal static bool ClearInheritedSleep(Monster monster, int instanceId)
    {
        // True means finished and not to be retried; false means retry later. A destroyed, NPC,
        // helper or dead monster, one not asleep, and any exception all count as finished.
        if (!Il2CppUtil.Alive(monster)) return true;
        try
        {
            if (GameState.IsNpc(monster) || GameState.IsHelper(monster)
                || GameState.SafeHp(monster) <= 0f) return true;
            if (monster.IsHide()) return false;
            if (!monster.IsSleep()) return true;
            var player = GameState.LocalPlayer;
            if (player == null || GameState.IsLoadingLevel || GameState.SafeHp(player) <= 0f)
                return false;
            float range;
            // Falls back to 15 when the range cannot be read or is below 1. For example, with
            // range 20 and the player 25 away, 625 > 400, so it retries.
            try { range = monster.GetAIActiveDistance(); } catch { range = 15f; }
            if (range < 1f) range = 15f;
            float sq = (GameState.SafePosition(player) - GameState.SafePosition(monster)).sqrMagnitude;
            if (sq > range * range) return false;
            monster.Sleep(false);
            Log.Debug($"[MonsterSync] monster {instanceId} woken: player {UnityMath.Sqrt(sq):F1}m away (range {range:F1}m)");
            return true;
        }
        catch (System.Exception e)
        {
            Log.Debug($"[MonsterSync] clearing inherited sleep on {instanceId}: {e.Message}");
            return true;
        }
    }

    private void OnOwnershipChanged(int instanceId, bool mine)
    {
        if (!mine)
        {
            _pendingWake.Remove(instanceId);
            _activationRecovery.Forget(instanceId);
            return;
        }
        if (!_controlled.TryGetValue(instanceId, out var remote)) return;
        if (_session.IsHost && JoinerOnlyGone != null)
        {
            bool done = false;
            try { done = JoinerOnlyGone(instanceId); }
            catch (System.Exception e) { Log.Debug($"[MonsterSync] removing stand-in {instanceId}: {e.Message}"); }
            if (done)
            {
                _controlled.Remove(instanceId);
                RemoteMonsterRegistry.Unregister(remote);
                JoinerStandInsReturned++;
                return;
            }
        }
        // Exceptions here are ignored so the handover below still happens.
        try { remote.Update(Time.realtimeSinceStartup); } catch { }
        _controlled.Remove(instanceId);
        try
        {
            if (!remote.Release(refresh: true)) _pendingWake.Add(instanceId);
            else _pendingWake.Remove(instanceId);
            _activationRecovery.Track(instanceId, remote.Monster);
        }
        catch (System.Exception e) { Log.Debug($"[MonsterSync] handing {instanceId} back to local AI: {e.Message}"); }
        Log.Debug($"[MonsterSync] monster {instanceId} is ours now; local AI resumed");
    }

    public void TrackActivation(int id, Monster monster) => _activationRecovery.Track(id, monster);

    /// <summary>
    /// Monsters handed to local AI whose inherited sleep is still to be cleared; retried by
    /// ProcessPendingWakes.
    /// </summary>
    private readonly HashSet<int> _pendingWake = new();
    private readonly List<int> _wakeScratch = new();
    public bool IsWaitingToWake(int instanceId) => _pendingWake.Contains(instanceId);
    public bool IsWatchingActivation(int instanceId) => _activationRecovery.IsWatching(instanceId);

    /// <summary>
    /// Keeps only ids still ours, still found, and for which ClearInheritedSleep asks for a retry.
    /// </summary>
    private void ProcessPendingWakes()
    {
        if (_pendingWake.Count == 0) return;
        _wakeScratch.Clear();
        foreach (int id in _pendingWake)
        {
            if (!_authority.IsMine(id)) { _wakeScratch.Add(id); continue; }   // lost again since
            var monster = FindMonster(id);
            if (monster == null) { _wakeScratch.Add(id); continue; }
            if (ClearInheritedSleep(monster, id)) _wakeScratch.Add(id);
        }
        foreach (int id in _wakeScratch) _pendingWake.Remove(id);
    }

    /// <summary>
    /// Subscribes to authority and session events at construction. Without an index, a private
    /// MonsterIndex is created.
    /// </summary>
    public MonsterSyncClient(Session session, MonsterAuthority authority, EnemyHealthScaling health = null, MonsterIndex index = null)
    {
        _session = session;
        _authority = authority;
        _health = health;
        _index = index ?? new MonsterIndex();
        _authority.OwnershipChanged += OnOwnershipChanged;
        _session.OnMonsterBatch += OnBatch;
        _session.OnMonsterEvent += OnEvent;
        _session.OnSceneReset += OnSceneReset;
        _session.OnJoinedAsClient += OnJoined;
        _session.OnSessionEnded += (_) => ReleaseAll();
    }

    /// <summary>The remote driver for this instance, if replication has one.</summary>
    public RemoteMonster GetControlled(int instanceId) =>
        _controlled.TryGetValue(instanceId, out var r) ? r : null;

    public RemoteMonster EnsureControlled(int instanceId) =>
        GetOrTake(instanceId, Time.realtimeSinceStartup);

    /// <summary>
    /// Returns null, creating nothing, when the monster is ours, absent locally, diverged, of a
    /// different define than streamed, or when TakeControl throws. A failed take is not cached, so
    /// the next record for that id tries again.
    /// </summary>
    private RemoteMonster GetOrTake(int instanceId, float now)
    {
        if (_authority.IsMine(instanceId)) return null;
        if (_controlled.TryGetValue(instanceId, out var remote)) return remote;
        var monster = FindMonster(instanceId);
        if (monster == null)
        {
            if (++_unknownIds % 200 == 1)
                Log.Debug($"[MonsterSync] unknown monster instance {instanceId} in level {GameState.CurrentLevelId}");
            try { MissingActor?.Invoke(instanceId); }
            catch (System.Exception e) { Log.Debug($"[MonsterSync] missing actor {instanceId}: {e.Message}"); }
            return null;
        }
        if (_diverged.Contains(instanceId)) return null;
        // For example, streamed define 101 against local 102 marks the id diverged until the level
        // changes. A local define of 0, or one that cannot be read, is accepted.
        if (_streamedDefine.TryGetValue(instanceId, out int streamed))
        {
            int local = 0;
            try { local = monster._Define?.ID ?? 0; } catch { }
            if (local != 0 && local != streamed)
            {
                _diverged.Add(instanceId);
                if (_diverged.Count <= 5 || _diverged.Count % 20 == 0)
                    Log.Warn($"[MonsterSync] monster {instanceId} is define {local} here but define {streamed} on its simulator: " +
                        $"this level was built differently on the two games; each keeps its own ({_diverged.Count} so far)");
                return null;
            }
        }
        remote = new RemoteMonster(monster, instanceId, _health);
        remote.AllowPresentation = AllowPresentation;
        try { remote.TakeControl(); }
        catch (System.Exception e)
        {
            Log.Warn($"[MonsterSync] could not take control of {instanceId}: {e.Message}");
            return null;
        }
        // Stored only after TakeControl succeeds.
        _controlled[instanceId] = remote;
        if (_controlled.Count == 1)
            Log.Info("[MonsterSync] now replicating monsters driven by another player");
        return remote;
    }

    /// <summary>
    /// Ignores resets for other levels. All ownership is dropped before the respawn.
    /// </summary>
    private void OnSceneReset(SceneResetMsg msg)
    {
        if (CoopRuntime.Instance?.GameActive != true || msg.LevelId != GameState.CurrentLevelId)
            return;

        _authority.Clear();
        Log.Msg($"[MonsterSync] host reset its level ({(msg.IsDead ? "died" : "rested")}); respawning local monsters");
        RespawnLocalMonsters();
    }

    private void OnJoined()
    {
        if (!_session.IsClient) return;
        Log.Msg("[MonsterSync] joined a session; respawning local monsters to resynchronise with the host");
        RespawnLocalMonsters();
    }

    /// <summary>Drops all ownership and rebuilds monsters from their local spawns.</summary>
    public void RespawnForHost()
    {
        if (CoopRuntime.Instance?.GameActive != true) return;
        _authority.Clear();
        RespawnLocalMonsters();
    }

    /// <summary>
    /// Drivers are released before ResetMonster so none of them still holds the monsters being
    /// rebuilt.
    /// </summary>
    private void RespawnLocalMonsters()
    {
        ReleaseAll();
        _index.Invalidate();
        try
        {
            var lr = GameState.CurrentLevelRoot;
            if (lr != null) lr.ResetMonster();
            else Log.Info("[MonsterSync] no level loaded yet; monsters will spawn with the level");
        }
        catch (System.Exception e) { Log.Error("[MonsterSync] respawning local monsters", e); }
    }

    /// <summary>
    /// Death events still update the music after passing the level and stamp checks. A replicated
    /// instance is then updated at once rather than waiting for NeedsUpdate.
    /// </summary>
    private void OnEvent(MonsterEventMsg ev)
    {
        if (ev.LevelId != GameState.CurrentLevelId) return;
        if (AcceptEncounterStamp?.Invoke(
                ev.InstanceId, ev.EncounterEpoch, ev.EncounterAttempt,
                ev.Kind == MonsterEventKind.Died) == false) return;
        // Every reported death drives the music, whether or not a local monster is replicating
        // that instance.
        if (ev.Kind == MonsterEventKind.Died)
        {
            CoopRuntime.Instance?.Music?.NoteDeath(ev.InstanceId);
            if (_controlled.TryGetValue(ev.InstanceId, out var remote))
            {
                Log.Debug($"[MonsterSync] host reports monster {ev.InstanceId} died");
                remote.Update(Time.realtimeSinceStartup);
            }
        }
    }

    /// <summary>Update all controlled monsters and release any that are no longer alive.</summary>
    public void Update(float now, int levelId)
    {
        // Deferred trees wait for an active game with a local player.
        if (_deferredTrees.Count > 0 && CoopRuntime.Instance?.GameActive == true
            && GameState.LocalPlayer != null)
            StartDeferredTrees();
        // Stop controlling the old level as soon as the host is seen in another one.
        if (_session.IsClient)
        {
            var host = _session.GetPeer(0)?.LastState;
            // Returns early, leaving _levelId unchanged, so nothing else runs while the host is in
            // another level.
            if (host != null && host.LevelId != levelId) { ReleaseAll(); return; }
        }
        if (levelId != _levelId) { ReleaseAll(); _levelId = levelId; }
        if (_pendingWake.Count >0) ProcessPendingWakes();
        if (CoopConfig.SyncMonsters.Value && CoopRuntime.Instance?.GameActive == true)
            FindLocalOnly(now);
        // Host only: unclaimed actors are passed to JoinerOnlyActor, but never during level
        // loading.
        if (_session.IsHost && JoinerOnlyActor != null && CoopConfig.SyncMonsters.Value
            && CoopRuntime.Instance?.GameActive == true && !GameState.IsLoadingLevel)
            _authority.DrainUnclaimed(JoinerOnlyActor);
        if (CoopConfig.SyncMonsters.Value && CoopRuntime.Instance?.GameActive == true
            && (_session.IsHost || _session.IsClient))
            _activationRecovery.Update(Time.time, _authority.IsMine, ActivationTarget);
        if (_controlled.Count == 0) return;
        _tmp.Clear();
        foreach (var kv in _controlled)
        {
            var remote = kv.Value;
            // Destroyed monsters are collected and released without refresh after the loop; an
            // update that throws is only logged.
            if (!Il2CppUtil.Alive(remote.Monster)) { _tmp.Add(kv.Key); continue; }
            try { if (remote.NeedsUpdate(now)) remote.Update(now); }
            catch (System.Exception e) { Log.Debug($"[MonsterSync] update {kv.Key}: {e.Message}"); }
        }
        foreach (int id in _tmp)
        {
            try { _controlled[id].Release(false); } catch { }
            _controlled.Remove(id);
        }
        if (_tmp.Count > 0 && _controlled.Count == 0)
            Log.Info("[MonsterSync] monsters back under local control");
    }

    /// <summary>
    /// Frees every driver, ignoring exceptions, and clears wake, activation and registry state.
    /// Diverged and local-only sets survive; OnLevelChanged clears those.
    /// </summary>
    public void ReleaseAll()
    {
        _index.Invalidate();
        _pendingWake.Clear();
        _wakeScratch.Clear();
        _activationRecovery.Clear();
        foreach (var kv in _controlled)
        {
            try { kv.Value.Release(false); } catch { }
        }
        _controlled.Clear();
        RemoteMonsterRegistry.Clear();
    }

    /// <summary>Hand one replicated monster back to its local AI; an id not replicated here is left alone.</summary>
    public void ReleaseOne(int instanceId)
    {
        // The pending wake is dropped even for an id that is not replicated here.
        _pendingWake.Remove(instanceId);
        if (!_controlled.TryGetValue(instanceId, out var remote)) return;
        // Removed before Release, so a throwing Release still leaves it out of replication.
        _controlled.Remove(instanceId);
        try { remote.Release(false); }
        catch (System.Exception e) { Log.Debug($"[MonsterSync] releasing {instanceId}: {e.Message}"); }
    }
}
