/*
 * Keeps a list of the current level's monsters and, on a throttled tick, streams the state of
 * those this peer owns or has locally claimed through the session. Rebuild refreshes the list from
 * the level root, reusing entries whose native object and instance id are unchanged, and links
 * boss phase stages. On the host, each tick first runs one arbitration pass: owned monsters report
 * combat, death and sleep facts, phase links pass on ownership, and every live monster is
 * considered for ownership. Health scaling then updates between two rounds of phase inheritance,
 * and due states are sampled and sent. ContinueDeathStream decides how long a monster that died
 * here keeps streaming.
 */
using System.Runtime.CompilerServices;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AILimitCoop.Game;

/// Streams monster state to every client so everyone sees the same encounter.
///
/// Each monster has ONE owner at a time, chosen by the host's arbitration, and only that owner streams it.

public sealed partial class MonsterSyncHost
{
    /// <summary>
    /// Seconds between pose-less refreshes of a dead, sleeping or hidden monster, so its position
    /// stays current.
    /// </summary>
    public const float IdleInterval = 2f;
    /// How long a monster that died on this client streams its death instead of vanishing.
    public const float DeathStreamMinSeconds = 1f;
    /// <summary>
    /// Hard cap on a death stream, used even if the monster never settles.
    /// </summary>
    public const float DeathStreamMaxSeconds = 10f;
    /// <summary>
    /// Motion and the death animation must each stay unchanged this long before a death stream
    /// counts as settled.
    /// </summary>
    private const float SettledAnimationSeconds = 0.5f;

    private readonly Session _session;
    private readonly MonsterAuthority _authority;
    private readonly EnemyHealthScaling? _health;

    /// <summary>
    /// Per-monster tracking record; it survives rebuilds only while both its native pointer and its
    /// instance id stay the same.
    /// </summary>
    private sealed class Entry
    {
        public Monster M = null!;
        public int InstanceId;
        public AnimatorSampler? Sampler;
        public readonly MonsterState State = new();
        /// When >= 0 this monster already died locally and is being streamed until it is gone.
        public float DyingSince = -1f;
        public float NextSamplerProbe;
        /// <summary>
        /// Tick time whose cached facts are valid; starts at -1 so the first BeginFacts always
        /// resets the cache.
        /// </summary>
        public float FactsAt = -1f;
        public bool WasDead;

        public float NextIdleSend;                                     // next time a state-less refresh is due
        public bool Sampled;                                           // sampler output is in State
        // Death-stream convergence (client-local). Continue while either motion or the death animation
        // still changes.
        public int AnimHash;
        /// <summary>
        /// The first-layer animation hash and generation last seen while dying, with the time they
        /// changed.
        /// </summary>
        public byte AnimGeneration;
        public float AnimTime;
        public float AnimChangedAt;
        /// <summary>
        /// Last position and yaw that counted as movement, and when that movement was recorded.
        /// </summary>
        public float MotionX;
        public float MotionY;
        public float MotionZ;
        public float MotionYaw;
        public float MotionChangedAt;
        /// <summary>
        /// Recorded living animation; any first-layer hash or generation that differs from it marks
        /// the death animation as seen.
        /// </summary>
        public int LivingAnimHash;
        public byte LivingAnimGeneration;
        public bool DeathAnimationSeen;
        /// <summary>
        /// Per-tick cache, cleared by BeginFacts and filled lazily by StateName and Engaged.
        /// </summary>
        internal string? StateName;
        internal bool Engaged, EngagedKnown;
        /// <summary>
        /// The awake circle is read once per entry and reused from then on, even if reading it
        /// failed.
        /// </summary>
        internal bool CircleRead;
        internal MonsterAuthority.AwakeCircle Circle;
    }

    /// <summary>
    /// NPCs, helpers and Boss or Senate types keep a default circle, and any exception during the
    /// read also leaves the default.
    /// </summary>
    private static MonsterAuthority.AwakeCircle CircleOf(Entry e)
    {
        if (e.CircleRead) return e.Circle;
        e.CircleRead = true;
        try
        {
            if (!GameState.IsNpc(e.M) && !GameState.IsHelper(e.M) && e.M._Define is { } define
                && define.MyActorType is not (GameDef.ActorType.Boss or GameDef.ActorType.Senate))
                e.Circle = new MonsterAuthority.AwakeCircle
                {
                    Distance = e.M.GetAIActiveDistance(),
                    Up = e.M.GetAIActiveUpHeight(),
                    Down = e.M.GetAIActiveDownHeight(),
                };
        }
        catch { e.Circle = default; }
        return e.Circle;
    }


    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Parallel lists filled together in Rebuild: ids for ownership inheritance, live objects for
    /// health scaling.
    /// </summary>
    private readonly List<(int Source, int Next)> _phaseLinks = new(); // source instance -> compatible next stage
    private readonly List<(Monster Source, Monster Next)> _healthPhaseLinks = new();
    private int _levelId = -1;
    private float _nextSend;
    private float _nextRebuild;
    /// <summary>
    /// Reused every tick to gather the states to send, which avoids a new list per send.
    /// </summary>
    private readonly List<MonsterState> _due = new();

    public int TrackedCount => _entries.Count;
    public int LastTargetCount { get; private set; }
    /// <summary>
    /// States sent in the last tick that got past the recipient check; an early return before that
    /// keeps the previous count.
    /// </summary>
    public int SimulatedCount { get; private set; }
    public Func<int, (ulong Epoch, uint Attempt)>? EncounterStamp;

    public MonsterSyncHost(Session session, MonsterAuthority authority, EnemyHealthScaling? health = null)
    { _session = session; _authority = authority; _health = health; }

    /// Positions of the monsters this peer owns that are fighting or dying; bosses among them also go to
    /// `bosses`. When a boss is found, the live puppets of its current action group are added to `into` too,
    /// since those puppet objects run the boss's group attacks.
    public void CollectFightingSimulated(List<(float X, float Y, float Z)> into,
        List<(float X, float Y, float Z)>? bosses = null)
    {
        // First pass collects owned, live monsters that are engaged or dying; the second pass adds
        // boss puppets.
        into.Clear(); bosses?.Clear();
        foreach (var e in _entries)
        {
            if (!_authority.IsMine(e.InstanceId) || !Il2CppUtil.Alive(e.M)) continue;
            if ((e.State.Flags & MonsterFlags.Engaged) == 0 && e.DyingSince < 0f) continue;
            into.Add((e.State.X, e.State.Y, e.State.Z));
            if (bosses != null && IsBoss(e.M)) bosses.Add((e.State.X, e.State.Y, e.State.Z));
        }
        // Puppets are only searched when the caller asked for bosses and at least one was found.
        if (bosses == null || bosses.Count == 0) return;
        foreach (var e in _entries)
        {
            if (!_authority.IsMine(e.InstanceId) || !Il2CppUtil.Alive(e.M) || !IsBoss(e.M)) continue;
            if ((e.State.Flags & MonsterFlags.Engaged) == 0 && e.DyingSince < 0f) continue;
            Il2CppSystem.Collections.Generic.List<Monster>? puppets = null;
            // The cast yields null when the boss's current group is not that group type;
            // exceptions here just skip the boss.
            try { puppets = e.M.GetCurrentActionGroup()?.TryCast<Monster1210NormalActionGroup>()?._Puppets; }
            catch { }
            if (puppets == null) continue;
            for (var i = 0; i < puppets.Count; i++)
            {
                var p = puppets[i];
                // Dead or destroyed puppets are skipped, so only active puppet positions count.
                if (!Il2CppUtil.Alive(p) || GameState.SafeHp(p) <= 0f) continue;
                var pos = GameState.SafePosition(p);
                into.Add((pos.x, pos.y, pos.z));
            }
        }
    }

    private static bool IsBoss(Monster m)
    { try { var t = m._Define?.MyActorType; return t == GameDef.ActorType.Boss || t == GameDef.ActorType.Senate; } catch { return false; } }

    public void OnLevelChanged()
    {
        _entries.Clear();
        _phaseLinks.Clear(); _healthPhaseLinks.Clear(); _levelId = -1;
    }

    /// <summary>
    /// Zero makes the next Tick that gets past its send throttle rebuild.
    /// </summary>
    public void RebuildSoon() => _nextRebuild = 0f;

    public void Tick(float now, int levelId, bool loading)
    {
        if (!_session.IsConnected || !CoopConfig.SyncMonsters.Value) return;
        if (levelId < 0 || loading) return;
        if (now < _nextSend) return;
        // Send throttle: a rate of 20 gives one pass every 0.05 s, while rates below 1 clamp to
        // one pass per second.
        _nextSend = now + 1f / UnityMath.Max(1f, CoopConfig.MonsterSendRate.Value);

        // Rebuild on a level change and otherwise at most every 2 s.
        if (levelId != _levelId || now >= _nextRebuild) { Rebuild(levelId); _nextRebuild = now + 2f; }

        // One host election for the whole party.
        if (_session.IsHost)
        {
            _authority.BeginArbitration(now, levelId);
            for (var i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                // Only monsters this host owns report facts, since its own simulation of the
                // others is not authoritative.
                if (!Il2CppUtil.Alive(e.M) || !_authority.IsMine(e.InstanceId)) continue;
                BeginFacts(e, now);
                var combatant = Engaged(e);
                var dead = GameState.SafeHp(e.M) <= 0f;
                var awakePeer = false;
                // Sleep and target are only checked for living monsters that are not fighting and
                // have a known circle; awake means asleep with no target.
                if (!combatant && !dead)
                {
                    var circle = CircleOf(e);
                    if (circle.Known)
                    { try { awakePeer = e.M.IsSleep() && e.M._Target == null; } catch { } }
                }
                _authority.ObserveCombat(e.InstanceId, combatant, dead, awakePeer);
            }
            // Phase links run after facts are observed and before ownership is considered, so a
            // next stage can take over its source's state.
            foreach (var (src, next) in _phaseLinks) _authority.InheritPhase(src, next);
            for (var i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                if (!Il2CppUtil.Alive(e.M)) continue;
                // Every live monster is considered, owned or not.
                _authority.Consider(e.InstanceId, GameState.SafePosition(e.M), CircleOf(e));
            }
            _authority.EndArbitration();
        }
        // Phase inheritance is applied both before and after the health simulator runs.
        foreach (var (src, next) in _healthPhaseLinks) _health?.InheritPhase(src, next);
        // Runs for every entry, including ones this peer does not own.
        foreach (var e in _entries) _health?.UpdateSimulator(e.M);
        foreach (var (src, next) in _healthPhaseLinks) _health?.InheritPhase(src, next);

        // With no recipients in this level nothing is sampled, so Sampled flags and death streams
        // stay as they are.
        LastTargetCount = _session.MonsterRecipientCount(levelId);
        if (LastTargetCount == 0 || _entries.Count == 0) return;

        // Send only what we actually own; everything else mirrors the owner's stream.
        _due.Clear();
        foreach (var e in _entries)
        {
            // Entries neither owned nor claimed drop their Sampled flag, since their State no
            // longer holds this peer's sampler output.
            if (!Il2CppUtil.Alive(e.M) || (!_authority.IsMine(e.InstanceId) && !_authority.IsLocalClaim(e.InstanceId)))
            { e.Sampled = false; continue; }
            Sample(e, now, levelId);
            // Dying monsters and ones that are not dead, sleeping or hidden send every pass; the
            // rest drop their pose and send only once per IdleInterval.
            if (e.DyingSince >= 0f || (e.State.Flags & (MonsterFlags.Dead
                | MonsterFlags.Sleeping | MonsterFlags.Hidden)) == 0)
            { _due.Add(e.State); continue; }
            e.State.ParamCount = 0;                                    // no pose for this one
            if (now >= e.NextIdleSend)
            {
                e.NextIdleSend = now + IdleInterval;                   // position stays live for late joiners
                _due.Add(e.State);
            }
        }
        SimulatedCount = _due.Count;
        if (_due.Count == 0) return;
        _session.SendMonsterStates(levelId, now, _authority.Revision, _due);
    }

    /// Fresh snapshot of a monster this peer owns: last streamed state plus current position, health and pose.
    /// Null when the monster is gone, not owned, or has no sampler yet.
    public MonsterState? CaptureImpact(int instanceId)
    {
        // Linear search; the first entry with a matching id decides the result.
        foreach (var e in _entries)
        {
            if (e.InstanceId != instanceId) continue;
            if (!Il2CppUtil.Alive(e.M) || e.Sampler == null || !_authority.IsMine(instanceId)) return null;
            var captured = new MonsterState();
            // Works on a copy, so the streamed State stays untouched.
            RemoteMonster.CopyState(e.State, captured);
            captured.InstanceId = instanceId;
            // Without a stamp callback the epoch and attempt stay zero.
            var stamp = EncounterStamp?.Invoke(instanceId) ?? default;
            captured.EncounterEpoch = stamp.Epoch;
            captured.EncounterAttempt = stamp.Attempt;
            var root = GameState.SafeRoot(e.M);
            // Uses the root transform when there is one; yaw is only overwritten in that case, so
            // otherwise the last streamed yaw is kept.
            var p = root != null ? root.position : GameState.SafePosition(e.M);
            captured.X = p.x; captured.Y = p.y; captured.Z = p.z;
            if (root != null) captured.Yaw = root.eulerAngles.y;
            captured.Hp = GameState.SafeHp(e.M);
            captured.LayerCount = e.Sampler.Sample(captured.Layers, captured.Params, out captured.ParamCount, true);
            captured.AnimSpeed = e.Sampler.Animator.speed;
            return captured;
        }
        return null;
    }

    /// <summary>
    /// Rebuilds the entry list and phase links from the current level root.
    /// </summary>
    private void Rebuild(int levelId)
    {
        var monsters = GameState.CollectMonsters(GameState.CurrentLevelRoot);
        // Keyed by native pointer so an entry's caches and death stream survive a rebuild; an id
        // mismatch yields a fresh entry instead.
        var prior = new Dictionary<nint, Entry>();
        foreach (var e in _entries)
            if (Il2CppUtil.Alive(e.M))
                prior[e.M.Pointer] = e;
        _entries.Clear();

        foreach (var m in monsters)
        {
            // NPCs and private helpers are never tracked.
            if (GameState.IsNpc(m) || GameState.IsPrivateHelper(m)) continue;
            var id = GameState.MonsterInstanceId(m);
            if (!prior.TryGetValue(m.Pointer, out var e) || e.InstanceId != id)
                e = new Entry { M = m, InstanceId = id };
            _entries.Add(e);
        }

        // Boss phases: a monster can hand off to another at run time. Link each stage to its next stage.
        _phaseLinks.Clear();
        _healthPhaseLinks.Clear();
        foreach (var a in _entries)
        {
            try
            {
                // A zero or missing next-stage id means the monster has no later phase.
                var next = a.M.CurrentActionGroup?.NextStageDefineId ?? 0;
                if (next <= 0) continue;
                foreach (var b in _entries)
                {
                    if (b.InstanceId == a.InstanceId) continue;
                    // The first other entry whose define id matches becomes the next stage; any
                    // later matches are ignored.
                    if (b.M._Define?.ID != next) continue;
                    _phaseLinks.Add((a.InstanceId, b.InstanceId));
                    _healthPhaseLinks.Add((a.M, b.M));
                    break;
                }
            }
            catch (Exception ex) { Log.Debug($"[MonsterSync] phase link {a.InstanceId}: {ex.Message}"); }
        }

        if (_levelId != levelId)
            Log.Info($"[MonsterSync] tracking {_entries.Count} monsters in level {levelId}");
        _levelId = levelId;
    }

    private static void BeginFacts(Entry e, float now)
    {
        // Repeated calls in the same tick keep the cached facts.
        if (e.FactsAt == now) return;
        e.FactsAt = now;
        e.StateName = null;
        e.EngagedKnown = false;
    }

    private static string StateName(Entry e) => e.StateName ??= GameState.SafeStateName(e.M) ?? "";

    /// <summary>
    /// Engaged means in combat, or awake with a state name equal to MonsterActiveState; exceptions
    /// count as not engaged.
    /// </summary>
    private static bool Engaged(Entry e)
    {
        if (e.EngagedKnown) return e.Engaged;
        e.EngagedKnown = true;
        try
        {
            e.Engaged = e.M.IsInCombat()
                || (!e.M.IsSleep() && StateName(e) == nameof(MonsterActiveState));
        }
        catch { e.Engaged = false; }
        return e.Engaged;
    }

    /// <summary>
    /// A missing root and any exception both count as active.
    /// </summary>
    private static bool ObjectOn(Transform? root)
    { try { return root == null || root.gameObject.activeInHierarchy; } catch { return true; } }

    /// <summary>
    /// Updates the convergence snapshots from the freshly sampled State; first marks the call that
    /// starts the stream.
    /// </summary>
    private static void ContinueDeathStream(Entry e, float now, bool first)
    {
        var s = e.State;
        var dx = s.X - e.MotionX; var dy = s.Y - e.MotionY; var dz = s.Z - e.MotionZ;
        // C# remainder keeps the sign, so the delta is wrapped into -180..180: yaw 350 against 10
        // gives 340, then -20.
        var dyaw = (s.Yaw - e.MotionYaw) % 360f;
        if (dyaw > 180f) dyaw -= 360f; else if (dyaw < -180f) dyaw += 360f;
        // Movement above 0.01 units (squared 0.0001) or above 1 degree of turn resets the motion
        // timer.
        if (first || dx * dx + dy * dy + dz * dz > 0.0001f || Math.Abs(dyaw) > 1f)
        { e.MotionX = s.X; e.MotionY = s.Y; e.MotionZ = s.Z; e.MotionYaw = s.Yaw; e.MotionChangedAt = now; }
        if (s.LayerCount > 0)
        {
            if (s.Layers[0].Hash != e.LivingAnimHash || s.Layers[0].Generation != e.LivingAnimGeneration)
                e.DeathAnimationSeen = true;
            if (first || s.Layers[0].Hash != e.AnimHash || s.Layers[0].Generation != e.AnimGeneration)
            { e.AnimHash = s.Layers[0].Hash; e.AnimGeneration = s.Layers[0].Generation; e.AnimChangedAt = now; }
            e.AnimTime = s.Layers[0].NormalizedTime;
        }
        // Settled needs 0.5 s without motion, plus either no layers, a hidden flag, or a death
        // animation unchanged for 0.5 s and at normalized time 1 or more.
        var settled = now - e.MotionChangedAt >= SettledAnimationSeconds
            && (s.LayerCount == 0 || (s.Flags & MonsterFlags.Hidden) != 0
                || (e.DeathAnimationSeen
                    && now - e.AnimChangedAt >= SettledAnimationSeconds && e.AnimTime >= 1f));
        var streamAge = now - e.DyingSince;
        // Example: settled at 0.6 s still streams until the stream is 1 s old; a monster that
        // never settles stops at 10 s.
        if (streamAge >= DeathStreamMaxSeconds || (streamAge >= DeathStreamMinSeconds && settled))
        { e.DyingSince = -1f; return; }
        // The first call never carries the death-stream flag; later calls set it until the stream
        // ends.
        if (!first) s.Flags |= MonsterFlags.DeathStream;
    }
}
