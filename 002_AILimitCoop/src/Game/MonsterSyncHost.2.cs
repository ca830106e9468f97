/*
 * Streams locally owned monster state to other players at a throttled rate. Tick refreshes the
 * tracked list when the level changes and at most every two seconds otherwise, then checks
 * recipients, samples each owned or locally claimed monster, and sends one batch. On the host,
 * Tick first runs an arbitration pass: it reports combat facts, forwards phase links and offers
 * every living monster's position and wake circle to the authority. Entries keep per-monster
 * caches (per-tick facts, wake circle, death-stream tracking) and are keyed by native pointer, so
 * rebuilds keep that state.
 */
using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace AILimitCoop.Game;

public sealed partial class MonsterSyncHost
{
    /// <summary>
    /// Seconds between repeat sends of a dead, sleeping or hidden monster that is not dying.
    /// </summary>
    public const float IdleInterval = 2f;
    /// <summary>
    /// A death stream lasts at least this long, and ends early only once motion and animation have
    /// settled.
    /// </summary>
    public const float DeathStreamMinSeconds = 1f;
    public const float DeathStreamMaxSeconds = 10f;
    /// <summary>
    /// How long position and the death animation must stay unchanged before they count as settled.
    /// </summary>
    private const float SettledAnimationSeconds = .5f;
    /// <summary>
    /// Reads the wake circle once per entry, then returns the cached value. NPCs, helpers, NpcType
    /// and HiderMonester actors, and any read that throws, keep the default circle.
    /// </summary>
    private static MonsterAuthority.AwakeCircle CircleOf(Entry e)
    {
        if (!e.CircleRead)
        {
            // Set before the read, so an exception is never retried on later calls.
            e.CircleRead = true;
            try
            {
                if (!GameState.IsNpc(e.M) && !GameState.IsHelper(e.M))
                {
                    var d = e.M._Define;
                    if (d != null && d.MyActorType != GameDef.ActorType.NpcType && d.MyActorType != GameDef.ActorType.HiderMonester)
                        e.Circle = new MonsterAuthority.AwakeCircle
                        {
                            Distance = e.M.GetAIActiveDistance(),
                            Up = e.M.GetAIActiveUpHeight(),
                            Down = e.M.GetAIActiveDownHeight()
                        };
                }
            }
            catch
            {
                e.Circle = default;
            }
        }
        return e.Circle;
    }
    private readonly Session _session;
    private readonly MonsterAuthority _authority;
    private readonly EnemyHealthScaling? _health;
    private readonly List<Entry> _entries = new();
    private readonly List<(int From, int To)> _phaseLinks = new();
    private readonly List<(Monster From, Monster To)> _healthPhaseLinks = new();
    private int _levelId = -1;
    private float _nextSend;
    private float _nextRebuild;
    private readonly List<MonsterState> _due = new();
    /// <summary>
    /// Optional callback giving the encounter epoch and attempt for an instance; when null,
    /// CaptureImpact stamps zeros.
    /// </summary>
    public Func<int, (ulong Epoch, uint Attempt)>? EncounterStamp;
    public int TrackedCount => _entries.Count;
    public int LastTargetCount { get; private set; }
    public int SimulatedCount { get; private set; }

    /// <summary>
    /// Clears the list, then fills it with the last sampled positions of living monsters this peer
    /// owns that are engaged or still streaming a death.
    /// </summary>
    public void CollectFightingSimulated(List<(float X, float Y, float Z)> into)
    {
        into.Clear();
        foreach (var e in _entries)
            if (_authority.IsMine(e.InstanceId) && e.M.Alive() &&
                ((e.State.Flags & MonsterFlags.Engaged) != 0 || e.DyingSince >= 0f))
                into.Add((e.State.X, e.State.Y, e.State.Z));
    }

    public MonsterSyncHost(Session session, MonsterAuthority authority, EnemyHealthScaling? health = null)
    { _session = session; _authority = authority; _health = health; }

    /// <summary>
    /// Drops all entries and links, and resets the level id so the next Tick rebuilds at once.
    /// </summary>
    public void OnLevelChanged()
    {
        _entries.Clear();
        _phaseLinks.Clear();
        _healthPhaseLinks.Clear();
        _levelId = -1;
    }

    public void Tick(float now, int levelId, bool loading)
    {
        if (!_session.IsConnected || !CoopConfig.SyncMonsters.Value) return;
        if (levelId < 0 || loading) return; // don't stream during level transitions
        if (now < _nextSend) return;
        // The send rate is clamped to at least one per second: a rate of 10 gives 0.1 s between
        // sends, and a rate of 0 gives 1 s.
        _nextSend = now + 1f / UnityMath.Max(1f, CoopConfig.MonsterSendRate.Value);

        if (levelId != _levelId || now >= _nextRebuild) { Rebuild(levelId); _nextRebuild = now + 2f; }
        if (_session.IsHost)
        {
            // Arbitration order: combat facts for owned monsters, phase inheritance, then every
            // living monster's position and circle, then EndArbitration.
            _authority.BeginArbitration(now, levelId);
            foreach (var e in _entries)
            {
                if (!e.M.Alive() || !_authority.IsMine(e.InstanceId))
                    continue;
                // Clears this entry's cached state name and engaged flag once per timestamp, so
                // Engaged re-reads them in this tick.
                BeginFacts(e, now);
                _authority.ObserveCombat(
                    e.InstanceId, Engaged(e), GameState.SafeHp(e.M) <= 0f);
            }
            foreach (var (from, to) in _phaseLinks)
                _authority.InheritPhase(from, to);
            foreach (var e in _entries)
                if (e.M.Alive()) _authority.Consider(e.InstanceId, GameState.SafePosition(e.M), CircleOf(e));
            _authority.EndArbitration();
        }
        // Phase health is inherited both before and after the simulator update, so a linked
        // next-stage monster sees the value from either side of it.
        foreach (var (from, to) in _healthPhaseLinks) _health?.InheritPhase(from, to);
        foreach (var e in _entries) _health?.UpdateSimulator(e.M, false);
        foreach (var (from, to) in _healthPhaseLinks) _health?.InheritPhase(from, to);

        var targets = _session.MonsterRecipientCount(levelId);
        LastTargetCount = targets;
        // No recipients ⇒ nothing to send.
        if (targets == 0 || _entries.Count == 0) return;

        _due.Clear();
        foreach (var e in _entries)
        {
            // Monsters that are neither owned nor locally claimed are marked unsampled and
            // skipped.
            if (!e.M.Alive() || (!_authority.IsMine(e.InstanceId) && !_authority.IsLocalClaim(e.InstanceId)))
            {
                e.Sampled = false;
                continue;
            }
            Sample(e, now, levelId);
            // Active monsters and dying ones go out every send. Dead, sleeping or hidden ones go
            // out only every IdleInterval, with animator parameters dropped.
            if (e.DyingSince >= 0f || (e.State.Flags & (MonsterFlags.Dead | MonsterFlags.Sleeping | MonsterFlags.Hidden)) == 0)
                _due.Add(e.State);
            else
            {
                e.State.ParamCount = 0;
                if (now >= e.NextIdleSend)
                {
                    e.NextIdleSend = now + IdleInterval;
                    _due.Add(e.State);
                }
            }
        }
        SimulatedCount = _due.Count;
        if (_due.Count == 0) return;
        _session.SendMonsterStates(levelId, now, _authority.Revision, _due);
    }

    /// <summary>
    /// Builds a fresh snapshot for an owned, living, sampled monster, separate from the entry's
    /// streamed State. It returns null for unknown, dead, unowned or never-sampled instances.
    /// </summary>
    public MonsterState? CaptureImpact(int instanceId)
    {
        foreach (var e in _entries)
        {
            if (e.InstanceId != instanceId) continue;
            if (!e.M.Alive() || e.Sampler == null || !_authority.IsMine(instanceId)) return null;
            var s = new MonsterState();
            RemoteMonster.CopyState(e.State, s);
            s.InstanceId = instanceId;
            (s.EncounterEpoch, s.EncounterAttempt) =
                EncounterStamp?.Invoke(instanceId) ?? default;
            var root = GameState.SafeRoot(e.M);
            // Uses the root transform's position when there is one, and falls back to the
            // monster's safe position.
            var p = root != null ? root.position : GameState.SafePosition(e.M);
            (s.X, s.Y, s.Z) = (p.x, p.y, p.z);
            if (root != null) s.Yaw = root.eulerAngles.y;
            s.Hp = GameState.SafeHp(e.M);
            s.LayerCount = e.Sampler.Sample(s.Layers, s.Params, out s.ParamCount, monsters: false);
            s.AnimSpeed = e.Sampler.Animator.speed;
            return s;
        }
        return null;
    }
    private void Rebuild(int levelId)
    {
        var roots = GameState.CollectMonsters(GameState.CurrentLevelRoot);
        // Native pointers map old entries to new monsters, so sampler, death and cache state carry
        // over across rebuilds.
        var previous = new Dictionary<nint, Entry>();
        foreach (var e in _entries)
            if (e.M.Alive()) previous[e.M.Pointer] = e;
        _entries.Clear();
        foreach (var m in roots)
        {
            if (GameState.IsNpc(m)) continue;
            if (GameState.IsPrivateHelper(m)) continue;
            // Only monsters not seen before get a new Entry; its instance id is computed once
            // here.
            if (!previous.TryGetValue(m.Pointer, out var e))
                e = new Entry
                {
                    M = m,
                    InstanceId = GameState.MonsterInstanceId(m),
                };
            _entries.Add(e);
        }
        _phaseLinks.Clear();
        _healthPhaseLinks.Clear();
        foreach (var e in _entries)
        {
            try
            {
                // A phase link joins a monster to the first other tracked monster whose define ID
                // equals its current action group's next stage id; a value of zero or less means
                // no link.
                var next = e.M.CurrentActionGroup?.NextStageDefineId ?? 0;
                if (next <= 0) continue;
                foreach (var o in _entries)
                    if (o.InstanceId != e.InstanceId && o.M._Define?.ID == next)
                    {
                        _phaseLinks.Add((e.InstanceId, o.InstanceId));
                        _healthPhaseLinks.Add((e.M, o.M));
                        break;
                    }
            }
            catch (Exception ex) { Log.Debug($"[MonsterSync] phase link {e.InstanceId}: {ex.Message}"); }
        }
        if (_levelId != levelId) Log.Info($"[MonsterSync] tracking {_entries.Count} monsters in level {levelId}");
        _levelId = levelId;
    }
    /// <summary>
    /// Per-monster tracking state kept across ticks. State is the reused message body sent each
    /// tick.
    /// </summary>
    private sealed class Entry
    {
        public Monster M = null!;
        public int InstanceId;
        public AnimatorSampler? Sampler;
        public float NextSamplerProbe;
        public bool WasDead;
        public float NextIdleSend;
        public bool Sampled;
        /// <summary>
        /// DyingSince is -1 when no death stream is running. The Motion and Anim fields hold the
        /// last changed values and the times they changed, and ContinueDeathStream uses them to
        /// detect settling.
        /// </summary>
        public float DyingSince = -1f, AnimTime, AnimChangedAt, MotionX, MotionY, MotionZ,
            MotionYaw, MotionChangedAt;
        public int AnimHash, LivingAnimHash;
        public byte AnimGeneration, LivingAnimGeneration;
        public bool DeathAnimationSeen;
        /// <summary>
        /// Timestamp of the last BeginFacts; -1 means none yet.
        /// </summary>
        public float FactsAt = -1f;
        public string? StateName;
        public bool Engaged;
        public bool EngagedKnown;
        public bool CircleRead;
        public MonsterAuthority.AwakeCircle Circle;
        public readonly MonsterState State = new();
    }

    private static void BeginFacts(Entry e, float now)
    {
        if (e.FactsAt == now) return;
        e.FactsAt = now; e.StateName = null; e.EngagedKnown = false;
    }
    /// <summary>
    /// Caches the state name until the next BeginFacts; a null read becomes an empty string.
    /// </summary>
    private static string StateName(Entry e) => e.StateName ??= GameState.SafeStateName(e.M) ?? "";
    private static bool Engaged(Entry e)
    {
        if (e.EngagedKnown) return e.Engaged;
        e.EngagedKnown = true;
        try
        {
            // In combat, or awake and in the state named MonsterActiveState; a throw counts as not
            // engaged.
            e.Engaged = e.M.IsInCombat() || (!e.M.IsSleep() && StateName(e) == "MonsterActiveState");
        }
        catch { e.Engaged = false; }
        return e.Engaged;
    }
    /// <summary>
    /// A null root counts as active, and so does any exception.
    /// </summary>
    private static bool ObjectOn(Transform root)
    {
        try { return root == null || root.gameObject.activeInHierarchy; }
        catch { return true; }
    }
    /// <summary>
    /// Extends or ends a running death stream. The first call only records the baseline motion and
    /// animation.
    /// </summary>
    private static void ContinueDeathStream(Entry e, float now, bool first)
    {
        var s = e.State;
        var dx = s.X - e.MotionX; var dy = s.Y - e.MotionY; var dz = s.Z - e.MotionZ;
        // The yaw change is wrapped into -180..180: 350 against 10 gives 340, which becomes -20, a
        // change of more than 1 degree.
        var yaw = (s.Yaw - e.MotionYaw) % 360f;
        if (yaw > 180f) yaw -= 360f;
        else if (yaw < -180f) yaw += 360f;
        // A squared-distance threshold of .0001 means moving more than 1 cm restarts the
        // motion-settle timer.
        if (first || dx * dx + dy * dy + dz * dz > .0001f || Math.Abs(yaw) > 1f)
        {
            e.MotionX = s.X; e.MotionY = s.Y; e.MotionZ = s.Z; e.MotionYaw = s.Yaw;
            e.MotionChangedAt = now;
        }
        if (s.LayerCount > 0)
        {
            // Any layer-0 clip or generation different from the living one marks the death
            // animation as started.
            if (s.Layers[0].Hash != e.LivingAnimHash ||
                s.Layers[0].Generation != e.LivingAnimGeneration)
                e.DeathAnimationSeen = true;
            if (first || s.Layers[0].Hash != e.AnimHash ||
                s.Layers[0].Generation != e.AnimGeneration)
            {
                e.AnimHash = s.Layers[0].Hash; e.AnimGeneration = s.Layers[0].Generation;
                e.AnimChangedAt = now;
            }
            e.AnimTime = s.Layers[0].NormalizedTime;
        }
        var motionSettled = now - e.MotionChangedAt >= SettledAnimationSeconds;
        // With no layers or a hidden monster, the animation counts as settled. Otherwise the death
        // clip must have started, stayed unchanged for 0.5 s and reached normalized time 1.
        var animationSettled = s.LayerCount == 0 || (s.Flags & MonsterFlags.Hidden) != 0 ||
                               (e.DeathAnimationSeen && now - e.AnimChangedAt >= SettledAnimationSeconds &&
                                e.AnimTime >= 1f);
        var settled = motionSettled && animationSettled;
        var elapsed = now - e.DyingSince;
        // Example: death at t=5 and settled by t=5.7 keeps streaming until t=6, the 1 s minimum.
        // The stream always stops by t=15.
        if (elapsed >= DeathStreamMaxSeconds || (elapsed >= DeathStreamMinSeconds && settled))
        {
            e.DyingSince = -1f;
            return;
        }
        // The DeathStream flag is set on later frames only, never on the baseline frame.
        if (!first) s.Flags |= MonsterFlags.DeathStream;
    }
}
