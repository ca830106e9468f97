using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// A monster driven by the simulator.
///
/// Disable the locomotion that would fight an authoritative transform (Behavior Tree +
/// NavMeshAgent), then drive position / rotation / animation / HP ourselves from the
/// snapshot stream.
/// </summary>
public sealed partial class RemoteMonster
{
    public readonly Monster Monster;
    public readonly int InstanceId;
    public Transform Tf { get; private set; }

    private AnimatorApplier? _applier;
    private Animator? _animator;
    private float _nextAnimatorProbe;
    private bool _originalRootMotion;
    private bool _hasLatest;
    private readonly EnemyHealthScaling? _health;
    private bool _animErrorLogged;
    private bool _visibilityErrorLogged;

    internal static readonly int ActiveSwitchHash = Animator.StringToHash("Active");
    internal static readonly int GuardianPedestalHash = Animator.StringToHash("Base Layer.Unactive");
    private const float SettledUpdateInterval = 0.1f;
    public const float AnimatorProbeInterval = 0.25f;

    private bool _activeSwitch;
    private bool? _activeWritten;
    private float _nextActiveCheck;
    public static int ActiveSwitchWrites;

    public static System.Func<Monster, int, bool, bool>? GuardianLayers;
    public static int GuardianLayerSwitches;
    private bool? _guardianFighting;
    private float _nextGuardianLayers;
    private float _nextGuardianKeep;

    public float LatestAt { get; private set; } = -1f;

    public float LastLocalHitAt = -10f;

    private float _originalSpeed = 1f;

    // Everything applied each frame comes from a timeline rendered a fixed delay in the past.
    private readonly MonsterPlayback _playback = new();
    public readonly PresentationHistory History = new();
    private readonly List<float> _pendingImpacts = new();
    private readonly MonsterDeathPresentation _deathPresentation = new();
    private readonly MonsterState _presentation = new(); // the interpolated view applied this frame
    private readonly MonsterState _latest = new();       // newest snapshot, kept for HP / visibility / layers
    private readonly HealthPrediction _prediction = new();
    private int _received;
    private int _applied;
    private float _nextSettledUpdate;
    public static int RestPosesRestored;

    public RemoteMonster(Monster m, int instanceId, EnemyHealthScaling? health = null)
    {
        Monster = m;
        InstanceId = instanceId;
        _health = health;
    }

    public bool IsDeadOnHost => _hasLatest && (_latest.Flags & MonsterFlags.Dead) != 0;
    public bool HiddenOnSimulator => _hasLatest && (_latest.Flags & MonsterFlags.Hidden) != 0;

    /// <summary>
    /// Boss actors: their behaviour tree is closed once the simulator's death has been applied.
    /// </summary>
    private bool IsBossActor
    {
        get
        {
            try
            {
                var at = Monster._Define?.MyActorType;
                return at == GameDef.ActorType.BOSS
                    || at == GameDef.ActorType.BOSSTWO;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Dead on the simulator: either flagged dead or reporting zero HP.
    /// </summary>
    private bool IsDeadOnSimulator => IsDeadOnHost || _latest.Hp <= 0f;

    /// <summary>
    /// The simulator's copy is dead, hidden, or sitting at zero HP.
    /// </summary>
    public bool GoneOnSimulator => _hasLatest
        && (IsDeadOnHost || HiddenOnSimulator || _latest.Hp <= 0f);

    /// <summary>
    /// The simulator reports this monster engaged in a fight.
    /// </summary>
    public bool EngagedOnSimulator =>
        _hasLatest && (_latest.Flags & MonsterFlags.Engaged) != 0;

    /// <summary>
    /// Record an authoritative snapshot. `now` is the local clock it arrived on;
    /// the playback buffer keeps both clocks.
    /// </summary>
    public void OnState(MonsterState s, float now) => OnState(s, now, now);

    public void OnState(MonsterState s, float now, float senderTime)
    {
        OnState(s, now, senderTime, History.HasTimeline ? History.Timeline : default);
    }

    public void OnState(MonsterState s, float now, float senderTime, TimelineId timeline)
    {
        // A new timeline runs on another clock, so buffered snapshots and impact fences from the
        // old one would be read at the wrong times and are dropped.
        if (History.Adopt(timeline))
        {
            TimelineChanges++;
            _playback.Clear();
            _pendingImpacts.Clear();
            _applier?.Reset();   // locomotion measured on the old body is gone with it
            Log.Debug($"[MonsterSync] monster {InstanceId} now presents {timeline}");
        }

        _playback.Jitter = AdaptiveDelay.ForMonstersOf(timeline.Simulator);
        _playback.Push(s, senderTime, now);
        _deathPresentation.Observe(s);
        // Read before CopyState overwrites _latest. Before any snapshot this is false, so a first
        // snapshot that is already engaged is reported as a change.
        var wasEngaged = _hasLatest && (_latest.Flags & MonsterFlags.Engaged) != 0;
        CopyState(s, _latest);
        LatestAt = now;
        _hasLatest = true;
        _received++;

        // Report engagement changes to the fight music.
        var engaged = (s.Flags & MonsterFlags.Engaged) != 0;
        if (engaged != wasEngaged)
            CoopRuntime.Instance?.Music?.NoteEngaged(Monster, InstanceId,
                engaged, IsDeadOnSimulator);
    }

    // Optional gate: when it returns false, presentation is skipped this frame.
    public System.Func<Monster, bool>? AllowPresentation;

    /// <summary>
    /// Whether this monster's presentation should be advanced this frame.
    /// A monster with nothing new to show, no settling motion and nothing else
    /// to apply is skipped entirely.
    /// </summary>
    public bool NeedsUpdate(float now) =>
        _received != _applied
        || !_playback.AtNewest
        || _pendingImpacts.Count > 0
        || now >= _nextSettledUpdate;

    /// <summary>
    /// Exact timeline position last presented.
    /// </summary>
    public float PresentationClock => _playback.Clock;
    public MonsterPlayback Playback => _playback;

    /// <summary>The simulator's current layer-0 animator state.</summary>
    public AnimLayerState PresentedLayer =>
        _presentation.LayerCount > 0 ? _presentation.Layers[0] : default;

    public bool IsControlled => _controlled;

    public int DriftCorrections => _applier?.DriftCorrections ?? 0;
    public int DriftCorrectionsBehind => _applier?.DriftCorrectionsBehind ?? 0;
    public int DriftCorrectionsAhead => _applier?.DriftCorrectionsAhead ?? 0;
    public float LargestDriftSeconds => _applier?.LargestDriftSeconds ?? 0f;

    public int TimelineChanges { get; private set; }

    public void AddPendingImpact(float impactTime, MonsterState? impactState, float now)
    {
        // A NaN or infinite time could never be passed by the playback clock. Contains also keeps
        // duplicate times out.
        if (!float.IsFinite(impactTime))
            return;

        if (impactState != null)
            _playback.PushImpact(impactState, impactTime, now);

        if (!_pendingImpacts.Contains(impactTime))
            _pendingImpacts.Add(impactTime);
    }

    public void RemovePendingImpact(float impactTime)
    {
        _pendingImpacts.Remove(impactTime);
    }

    /// <summary>
    /// The earliest still-undelivered impact fence, or +∞ when there is none.
    /// Already-past fences are ignored so their passing cannot block motion forever.
    /// </summary>
    private float NextFence()
    {
        var presentedAt = _playback.Clock;
        var next = float.PositiveInfinity;
        foreach (var fence in _pendingImpacts)
        {
            // When the clock is not finite, every fence counts. For example, with the clock at 5.0
            // and fences {4.8, 5.3, 6.0}, the result is 5.3.
            if (fence < next && (!float.IsFinite(presentedAt) || fence > presentedAt))
                next = fence;
        }
        return next;
    }

    internal static void CopyState(MonsterState from, MonsterState to)
    {
        to.InstanceId = from.InstanceId;
        to.DefineId = from.DefineId;
        to.EncounterEpoch = from.EncounterEpoch;
        to.EncounterAttempt = from.EncounterAttempt;
        to.X = from.X; to.Y = from.Y; to.Z = from.Z;
        to.Yaw = from.Yaw;
        to.Hp = from.Hp; to.HpMax = from.HpMax;
        to.Flags = from.Flags;
        to.HpBase = from.HpBase;
        to.AnimSpeed = from.AnimSpeed;
        to.TenacityFraction = from.TenacityFraction;
        to.ConfidenceFraction = from.ConfidenceFraction;
        to.LayerCount = from.LayerCount;
        to.ParamCount = from.ParamCount;
        // Copies the full arrays regardless of LayerCount/ParamCount. The target arrays must be at
        // least as long as the source's.
        System.Array.Copy(from.Layers, to.Layers, from.Layers.Length);
        System.Array.Copy(from.Params, to.Params, from.Params.Length);
    }

    private bool _controlled;
    private bool _keepAlive;
    private BehaviorTree? _bt;
    private UnityEngine.AI.NavMeshAgent? _agent;
    private bool _btDisabled, _agentDisabled;
    private bool _deadApplied;

    public void TakeControl()
    {
        if (_controlled) return;
        _controlled = true;
        // Decided once, when control is taken. Later changes to SharedAllies do not affect this
        // replica.
        _keepAlive = GameState.SharedAllies.Count > 0
                     && GameState.SharedAllies.ContainsKey(Monster.Pointer);

        Tf = GameState.SafeRoot(Monster);
        if (Tf == null) Tf = Monster.transform;

        try
        {
            _bt = Monster.GetBehaviourTree();
            // The flags record what this class switched off, so Release re-enables only that. An
            // agent already off stays off.
            if (_bt != null)
            {
                _bt.DisableBehavior();
                _btDisabled = true;
            }
        }
        catch (System.Exception e) { Log.Debug($"[MonsterSync] disable BT {InstanceId}: {e.Message}"); }

        try
        {
            _agent = Monster.GetNavMeshAgent();
            if (_agent != null && _agent.enabled)
            {
                _agent.enabled = false;
                _agentDisabled = true;
            }
        }
        catch (System.Exception e) { Log.Debug($"[MonsterSync] disable agent {InstanceId}: {e.Message}"); }

        nint machinePtr = nint.Zero;
        try
        {
            var machine = Monster.Machine;
            // If the machine cannot be read, the monster is registered with a zero machine
            // pointer.
            if (machine != null) machinePtr = machine.Pointer;
        }
        catch { }

        RemoteMonsterRegistry.Register(Monster.Pointer, machinePtr, this);

        Log.Debug($"[MonsterSync] took control of monster {InstanceId} (bt={_btDisabled} agent={_agentDisabled})");
    }

    /// <summary>
    /// Release control: apply a death the simulator already reported, hand back the
    /// navigation agent and restart the behaviour tree. Returns false only when an
    /// inherited sleep could not be cleared.
    /// </summary>
    public bool Release(bool refresh = false)
    {
        // Idempotent: a second Release or one without TakeControl does nothing and reports
        // success.
        if (!_controlled) return true;
        _controlled = false;

        // A monster the simulator reported dead must not be handed back standing.
        if (_hasLatest && !_keepAlive && IsDeadOnSimulator
            && Il2CppUtil.Alive(Monster) && GameState.SafeHp(Monster) > 0f)
        {
            // Raised only around the HP write and lowered in finally, so a throwing write cannot
            // leave it set.
            MonsterSyncClient.ApplyingNetHp = true;
            try
            {
                KillLocally(GameState.SafeHp(Monster));
                Log.Info($"[MonsterSync] monster {InstanceId}: taken over alive although its simulator had reported it dead; applied that death first");
            }
            catch (System.Exception e) { Log.Debug($"[MonsterSync] kill on release {InstanceId}: {e.Message}"); }
            finally { MonsterSyncClient.ApplyingNetHp = false; }
        }

        // Hand the simulator's HP to a body whose predicted hits are still pending.
        if (_prediction.Pending && !IsDeadOnSimulator && _latest.Hp >= 1f)
        {
            MonsterSyncClient.ApplyingNetHp = true;
            try
            {
                var model = Monster._ActorModel;
                if (model?.HP != null) model.HP.Value = _latest.Hp;
            }
            catch (System.Exception e) { Log.Debug($"[MonsterSync] hp on release {InstanceId}: {e.Message}"); }
            finally { MonsterSyncClient.ApplyingNetHp = false; }
        }
        _prediction.Clear();
        RemoteMonsterRegistry.Unregister(this);

        try
        {
            if (Il2CppUtil.Alive(_animator))
            {
                _animator.applyRootMotion = _originalRootMotion;
                _animator.speed = _originalSpeed;
            }
        }
        catch { }
        _applier = null;
        _animator = null;

        try
        {
            // Only an agent this class disabled is re-enabled, and only on a live monster.
            if (_agentDisabled && _agent != null && Il2CppUtil.Alive(Monster))
                _agent.enabled = true;
        }
        catch (System.Exception e)
        {
            Log.Warn($"[MonsterSync] restoring navigation {InstanceId}: {e.Message}");
        }

        RestoreRestPose(Monster, InstanceId);

        // The caller says whether a sleep flag inherited from the host has to be cleared.
        var cleared = !refresh || MonsterSyncClient.ClearInheritedSleep(Monster, InstanceId);

        try
        {
            if (_btDisabled && _bt != null && Il2CppUtil.Alive(Monster))
            {
                // While the game is inactive, the tree start is deferred and the method returns
                // here, skipping the neutral-state and target reset below.
                if (CoopRuntime.Instance is { GameActive: false })
                {
                    _bt.DisableBehavior(disableExternallyControlledBranches: false);
                    MonsterSyncClient.DeferTreeStart(Monster, _bt);
                    _btDisabled = _agentDisabled = false;
                    Log.Debug($"[MonsterSync] released monster {InstanceId}");
                    return cleared;
                }

                _bt.DisableBehavior(disableExternallyControlledBranches: false);

                // An engaged monster woken in place is first sent to a neutral state.
                if (refresh && _hasLatest
                    && (_latest.Flags & MonsterFlags.Engaged) != 0
                    && (_latest.Flags & (MonsterFlags.Dead | MonsterFlags.Hidden)) == 0
                    && GameState.SafeHp(Monster) > 0f
                    && !Monster.IsHide())
                {
                    Monster.SetTarget(null);
                    Monster.Return();
                    Log.Info($"[MonsterSync] emergency simulator recovery {InstanceId}: entered neutral state");
                }

                if (_keepAlive)
                    Monster.SetTarget(null);
                // A monster without its own target also gets the tree's Target variable cleared,
                // so the restarted tree does not start on a stale one.
                if (Monster._Target == null
                    && _bt.GetVariable("Target")?.TryCast<SharedGameObject>() is { } t)
                    t.Value = null;
                _bt.EnableBehavior();
            }
        }
        catch (System.Exception e) { Log.Debug($"[MonsterSync] restarting behaviour tree {InstanceId}: {e.Message}"); }

        _btDisabled = _agentDisabled = false;
        Log.Debug($"[MonsterSync] released monster {InstanceId}");
        return cleared;
    }

    public const float ControlCheckInterval = 0.25f;
    private float _nextControlCheck;
    private bool _controlReassertLogged;
    public int ControlReasserted;
    public static int ActivationsMirrored;
    public static int ActivationsAbandoned;

    /// <summary>
    /// Mirror a monster that this game switched off while its simulator still moves or
    /// fights it. A monster switched off again each time it is switched on is left off.
    /// </summary>
    private float _nextActivationCheck;
    private bool _offSeen;
    private float _offX, _offY, _offZ;
    private int _activationBounces;
    private bool _activationAbandoned;
    private float _activatedAt = -1f;
    private const float ActivationCheckInterval = 0.5f;
    private const float ActivationBounceWindow = 3f;
    private const int MaxActivationBounces = 3;

    public int FloorKills;
    internal static void RestoreRestPose(Monster monster, int instanceId)
    {
        try
        {
            if (!Il2CppUtil.Alive(monster) || GameState.IsNpc(monster)
                || GameState.IsHelper(monster) || GameState.SafeHp(monster) <= 0f)
                return;
            // Only a living, shown, sleeping monster whose current state is MonsterUnactiveState
            // has that state re-entered.
            if (monster.IsHide() || !monster.IsSleep())
                return;

            // Re-enter the unactive state so a sleeping monster takes its rest pose.
            var state = monster.Machine?.CurrentState?.TryCast<MonsterUnactiveState>();
            if (state == null) return;
            state.OnEnter();
            RestPosesRestored++;
        }
        catch (System.Exception e)
        {
            Log.Debug($"[MonsterSync] rest pose {instanceId}: {e.Message}");
        }
    }

    public void Update(float now)
    {
        // Runs before the presentation gate, so ownership is enforced even on frames where
        // presentation is skipped.
        EnforceControl(now);

        if (AllowPresentation?.Invoke(Monster) == false) return;
        // _applied and the settled timer are advanced even when there is no snapshot or the
        // monster is gone, so such a monster is polled only every SettledUpdateInterval.
        _applied = _received;
        _nextSettledUpdate = now + SettledUpdateInterval;
        if (!_hasLatest || !Il2CppUtil.Alive(Monster)) return;

        ApplySleep();
        Interpolate(now);
        // Runs after Interpolate, so an object switched on this frame already stands at the
        // presented position.
        ApplyActivation(now);
        ApplyVisibility();
        ApplyInvincibility();
        ApplyHp(now);
        ApplyBreakState();
        ApplyAnim(now);
    }

    /// <summary>
    /// Run ownership enforcement immediately, even while presentation is skipped.
    /// </summary>
    public void ReassertNow()
    {
        // Zero puts the next check in the past, so the interval in EnforceControl cannot delay it.
        _nextControlCheck = 0f;
        EnforceControl(UnityEngine.Time.realtimeSinceStartup);
    }

    private void ApplyActivation(float now)
    {
        if (now < _nextActivationCheck) return;
        if (_activationAbandoned) return;           // bouncing; leave the object off
        _nextActivationCheck = now + ActivationCheckInterval;
        try
        {
            var go = Il2CppUtil.Alive(Tf) ? Tf.gameObject : null;
            if (!Il2CppUtil.Alive(go) || go.activeSelf) { _offSeen = false;
                // The bounce count is cleared only after the object has been seen on for more than
                // 3 s since the last switch-on.
                if (_activatedAt >= 0f && now - _activatedAt > ActivationBounceWindow)
                    { _activatedAt = -1f; _activationBounces = 0; } return; }
            // Switched off again shortly after our own switch-on: count it as a bounce.
            if (!_offSeen && _activatedAt >= 0f && now - _activatedAt <= ActivationBounceWindow && ++_activationBounces >= MaxActivationBounces)
            {
                _activationAbandoned = true;
                ActivationsAbandoned++;
                Log.Info($"[MonsterSync] monster {InstanceId}: this game switched it off again each time it was switched on; left off");
                return;
            }

            // On the first look at it while off, remember where it is.
            if (!_offSeen) { _offSeen = true; _offX = _latest.X; _offY = _latest.Y; _offZ = _latest.Z; }

            var dx = _latest.X - _offX;
            var dy = _latest.Y - _offY;
            var dz = _latest.Z - _offZ;
            if (!ReplicaActivation.ShouldSwitchOn(
                    (_latest.Flags & MonsterFlags.Engaged) != 0,
                    dx * dx + dy * dy + dz * dz,
                    IsDeadOnSimulator,
                    HiddenOnSimulator))
                return;

            go.SetActive(true);
            _activatedAt = now;

            // Switching the object on can restart its behaviour tree and navigation agent.
            StopRestartedTree();
            try
            {
                var agent = Monster.GetNavMeshAgent();
                if (agent != null && agent.enabled)
                { agent.enabled = false; _agent = agent; _agentDisabled = true; }
            }
            catch { }
            _applier?.Reset();   // the first movement after re-activation is a teleport
            _offSeen = false;

            if (++ActivationsMirrored <= 10 || ActivationsMirrored % 50 == 0)
                Log.Info($"[MonsterSync] monster {InstanceId} was switched off in this game but "
                    + $"{((_latest.Flags & MonsterFlags.Engaged) != 0 ? "fights" : "moves")} " +
                    $"on its simulator: switched on ({ActivationsMirrored} so far)");
        }
        catch (System.Exception e) { Log.Debug($"[MonsterSync] activation {InstanceId}: {e.Message}"); }
    }

    private void ApplyVisibility()
    {
        try
        {
            bool shouldHide = (_latest.Flags & MonsterFlags.Hidden) != 0;
            if (Monster.IsHide() == shouldHide) return;

            if (shouldHide)
            {
                Monster.Hide(false);
            }
            else
            {
                // Show() would re-enter a dead monster into combat pose.
                if ((_latest.Flags & MonsterFlags.Dead) != 0 || _latest.Hp <= 0f)
                    return;
                Monster.Show();
            }
            Log.Debug($"[MonsterSync] monster {InstanceId} hidden -> {shouldHide}");
        }
        catch (System.Exception e)
        {
            if (!_visibilityErrorLogged)
            {
                _visibilityErrorLogged = true;
                Log.Warn($"[MonsterSync] visibility apply failed for monster {InstanceId}: {e.Message}");
            }
        }
    }

    private bool InBreakState()
    {
        try { return Monster.Machine?.CurrentState?.TryCast<MonsterWeakState>() != null; }
        catch { return false; }
    }

    private void StopRestartedTree()
    {
        var tree = Monster.GetBehaviourTree();
        if (tree == null || tree.ExecutionStatus != TaskStatus.Running) return;

        tree.DisableBehavior();
        _bt = tree;
        _btDisabled = true;
        ControlReasserted++;
    }

    private bool _weakApplied;
    private bool _breakEntered;
    private bool _breakErrorLogged;

    /// <summary>
    /// Mirror the simulator's confidence, tenacity and broken state onto this replica.
    /// </summary>
    private void ApplyBreakState()
    {
        if (!CoopConfig.SyncEnemyBreakState.Value) return;

        try
        {
            ApplyConfidence();

            // Nudge the tenacity gauge toward the simulator's rather than assigning it every frame.
            var nowT = Monster.NowTenacity;
            var maxT = Monster._Define?.MaxTenacity ?? 0;
            if (nowT != null && maxT > 0)
            {
                // TenacityFraction is sent as 0..255. For example, with maxT 1000 and fraction
                // 128, wantT = round(501.96) = 502. The tolerance is 1000/255 (integer) + 1 = 4,
                // so local values 498..506 are left alone.
                var wantT = (int)System.Math.Round(_latest.TenacityFraction * maxT / 255.0);
                if (UnityMath.Abs(nowT.Value - wantT) > maxT / 255 + 1)
                    nowT.Value = wantT;
            }

            if ((_latest.Flags & MonsterFlags.Weak) == 0)
            {
                _weakApplied = false;
                // Only end a broken state this system entered.
                if (_breakEntered)
                {
                    _breakEntered = false;
                    if (!IsDeadOnSimulator && GameState.SafeHp(Monster) > 0f)
                    {
                        Monster.Return();
                        BreaksEnded++;
                    }
                }
                return;
            }
            // Idempotent: re-entering the machine on every snapshot would restart the
            // broken animation.
            if (_weakApplied || IsDeadOnSimulator || InBreakState()) return;
            _weakApplied = true;

            var wounds = HitRelay.LocalHurtboxes(GameState.LocalPlayer);
            if (wounds.Length == 0) return;

            BreaksApplied++;

            // _breakMeasured is static, so this diagnostic is logged once per process across all
            // monsters.
            if (!_breakMeasured)
            {
                _breakMeasured = true;
                var bar = float.NaN;
                try { bar = Monster.NowTenacityBreak?.Value ?? float.NaN; } catch { }
                Log.Info($"[MonsterSync] monster {InstanceId} broke on its simulator: "
                    + $"sync rate received {_latest.ConfidenceFraction}/255, local {SafeConfidence()}; "
                    + $"tenacity received {_latest.TenacityFraction}/255 of {maxT}, "
                    + $"local NowTenacity {nowT?.Value.ToString() ?? "null"}, local NowTenacityBreak {bar}");
            }

            StopRestartedTree();
            // Enter the broken state with the behaviour tree forced off, then restore the flag.
            bool prevForce = Monster._ForceDisableBT;
            try
            {
                // The previous _ForceDisableBT value is restored in finally even if BeParryWeak
                // throws.
                Monster._ForceDisableBT = true;
                Monster.CurrentActionGroup.BeParryWeak(wounds[0]);
            }
            finally { Monster._ForceDisableBT = prevForce; }
            _breakEntered = InBreakState();
            if (!_breakEntered)
                Log.Info($"[MonsterSync] monster {InstanceId} broke on its simulator, but its replica did not enter the broken state");
        }
        catch (System.Exception e)
        {
            if (!_breakErrorLogged)
            {
                _breakErrorLogged = true;
                Log.Warn($"[MonsterSync] applying the break state for monster {InstanceId} failed: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Keep this replica's Confidence bar on the simulator's.
    /// </summary>
    private void ApplyConfidence()
    {
        var conf = Monster._ActorModel?.Confidence;
        if (conf == null) return;
        var max = Monster.GetConfidenceMax();
        if (!(max > 0f) || !float.IsFinite(max)) return;

        // For example, with max 200 and fraction 64, want = 50.2 and the tolerance is about 0.78,
        // so only a gap larger than one step of the 0..255 scale is written.
        var want = _latest.ConfidenceFraction * max / 255f;
        if (UnityMath.Abs(conf.Value - want) > max / 255f)
            conf.Value = want;
    }

    private string SafeConfidence()
    {
        try { return Monster.GetConfidence().ToString("0.#") + "/" + Monster.GetConfidenceMax().ToString("0.#"); }
        catch { return "?"; }
    }

    private bool _invincibleErrorLogged;

    /// <summary>
    /// Mirror the simulator's invincibility flag onto this replica.
    /// </summary>
    private void ApplyInvincibility()
    {
        try
        {
            var invincible = Monster._ActorModel?.IsInvincible;
            if (invincible == null) return;
            bool want = (_latest.Flags & MonsterFlags.Invincible) != 0;
            if (invincible.Value == want) return;
            invincible.Value = want;
            Log.Debug($"[MonsterSync] monster {InstanceId} invincible -> {want}");
        }
        catch (System.Exception e)
        {
            if (!_invincibleErrorLogged)
            {
                _invincibleErrorLogged = true;
                Log.Warn($"[MonsterSync] invincibility apply failed for monster {InstanceId}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Place the body at the delayed playback position, or at the newest state when
    /// there is nothing to interpolate.
    /// </summary>
    private void Interpolate(float now)
    {
        // When Read reports nothing to interpolate, the newest snapshot is shown and History is
        // not recorded for this frame.
        if (!_playback.Read(now, CoopConfig.InterpolationDelay.Value, _presentation, NextFence()))
            CopyState(_latest, _presentation);
        else
            History.Record(Time.frameCount, _playback.Clock,
                _presentation.X, _presentation.Y, _presentation.Z, _presentation.Yaw);

        if (!Il2CppUtil.Alive(Tf)) return;
        Tf.position = Il2CppUtil.MakeVec3(_presentation.X, _presentation.Y, _presentation.Z);
        Tf.rotation = Il2CppUtil.Yaw(_presentation.Yaw);
    }

    private static bool HasBool(Animator animator, int hash)
    {
        try
        {
            foreach (var p in Il2CppUtil.Each<AnimatorControllerParameter>(animator.parameters))
            {
                if (p != null && p.type == AnimatorControllerParameterType.Bool && p.nameHash == hash)
                    return true;
            }
        }
        catch { }
        // A parameter list that throws counts as having no such bool.
        return false;
    }

    private void MirrorActiveSwitch(bool awake, float now)
    {
        if (!_activeSwitch) return;
        // An unchanged value is re-checked at most every 0.5 s. A changed value is written at
        // once.
        if (_activeWritten == awake && now < _nextActiveCheck) return;
        _nextActiveCheck = now + 0.5f;
        if (_animator!.GetBool(ActiveSwitchHash) != awake)
        {
            _animator.SetBool(ActiveSwitchHash, awake);
            ActiveSwitchWrites++;
        }
        _activeWritten = awake;
    }

    /// <summary>Whether a guardian is fighting: alive, awake, shown and off its
    /// pedestal state.</summary>
    public static bool GuardianFighting(int define, MonsterFlags flags, int layer0Hash, bool dead)
    {
        return GuardianDefine(define)
            && !dead
            && (flags & (MonsterFlags.Dead | MonsterFlags.Sleeping | MonsterFlags.Hidden)) == 0
            && layer0Hash != 0
            && layer0Hash != GuardianPedestalHash;
    }

    public static bool GuardianDefine(int define)
    {
        // Arithmetic only: the digits below the millions are kept and the last two dropped. For
        // example, 3120805 gives 120805 / 100 = 1208.
        return define > 0 && define % 1000000 / 100 == 1208;
    }

    private void MirrorGuardianLayers(float now)
    {
        if (!_hasLatest || !GuardianDefine(_latest.DefineId) || now < _nextGuardianLayers)
            return;
        _nextGuardianLayers = now + 0.25f;
        // A guardian dead on the simulator gets no layer call at all, not even the stand-down.
        if (IsDeadOnSimulator) return;
        bool fighting = GuardianFighting(_latest.DefineId, _latest.Flags,
            _latest.LayerCount > 0 ? _latest.Layers[0].Hash : 0, IsDeadOnSimulator);
        // While fighting, the callback is repeated at most once a second. While not fighting, it
        // fires only on the step down from a fight, so a guardian never seen fighting (null) is
        // never switched.
        if (fighting ? _guardianFighting == true && now < _nextGuardianKeep
                     : _guardianFighting != true)
        { _guardianFighting = fighting; return; }
        _nextGuardianKeep = now + 1f;
        if (GuardianLayers != null && GuardianLayers(Monster, InstanceId, fighting))
            GuardianLayerSwitches++;
        _guardianFighting = fighting;
    }

    /// <summary>The sleep state this replica last wrote from the simulator.</summary>
    public bool SleepForcedByUs { get; private set; }
    private void ApplySleep()
    {
        bool want = (_latest.Flags & MonsterFlags.Sleeping) != 0;
        bool is_;
        // If the sleep state cannot be read, nothing is written this frame.
        try { is_ = Monster.IsSleep(); } catch { return; }
        if (is_ == want) return;

        try
        {
            Monster.Sleep(want);
            SleepForcedByUs = want;
            Log.Debug($"[MonsterSync] monster {InstanceId} sleep -> {want}");
        }
        catch (System.Exception e) { Log.Debug($"[MonsterSync] sleep {InstanceId}: {e.Message}"); }
    }

    public int BreaksApplied;
    public int BreaksEnded;
    private void KillLocally(float localHp)
    {
        // localHp + 1 makes the decrease lethal from the current value.
        Monster.DecreaseHp(localHp + 1f, ActorDefine.DeadType.Normal, true, false, false);
        var stuck = GameState.SafeHp(Monster);
        if (stuck <= 0f) return;

        // A phase's health floor can stop the lethal write. The simulator really killed
        // the monster, so lower the floor for this one call only.
        if (!Monster._LockHpToOne)
        {
            Log.Debug($"[MonsterSync] kill {InstanceId}: {stuck:F0} HP left without a floor");
            return;
        }
        Monster._LockHpToOne = false;
        try { Monster.DecreaseHp(stuck + 1f, ActorDefine.DeadType.Normal, true, false, false); }
        finally { Monster._LockHpToOne = true; }
        FloorKills++;
        Log.Info($"[MonsterSync] monster {InstanceId}: its simulator's kill stopped at this phase's "
                 + $"health floor ({stuck:F0}); finished it");
    }

    /// <summary>The received break figures against this replica's bars, logged once.</summary>
    private static bool _breakMeasured;

    /// <summary>
    /// A hit that really landed on this replica. The HP prediction and the hit reaction
    /// make it feel immediate before the next snapshot arrives.
    /// </summary>
    public void Struck(BaseGetHit hurtbox, Transform? attacker, UnityEngine.Vector3 direction,
        float damage, float roundTrip, float now)
    {
        _prediction.Strike(damage, roundTrip, now);

        // The prediction records every strike. The hit reaction is skipped for zero, negative or
        // NaN damage and for monsters dead on the simulator.
        if (IsDeadOnSimulator || !(damage > 0f)) return;
        try { hurtbox.GeneralHitReact(attacker, direction); Jolts++; }
        catch (System.Exception e)
        {
            // Only the first few failures are logged.
            if (JoltFailures++ < 3) Log.Debug($"[MonsterSync] hit reaction {InstanceId}: {e.Message}");
        }
    }

    /// <summary>Hit reactions played on replicas, and those that failed.</summary>
    public static int Jolts, JoltFailures;

    private void ApplyHp(float now)
    {
        // A non-finite HP or maximum skips the whole frame's HP work, including the kill.
        if (float.IsNaN(_latest.Hp) || float.IsInfinity(_latest.Hp)) return;
        if (float.IsNaN(_latest.HpMax) || float.IsInfinity(_latest.HpMax)) return;

        // Maximum first, so the current HP is never written below a ceiling not yet sent.
        if (_health != null)
        {
            _health.Adopt(Monster, _latest);
        }
        else if (_latest.HpMax > 0f && Monster._ActorModel?.HPMax != null)
            Monster._ActorModel.HPMax.Value = _latest.HpMax;

        var localHp = GameState.SafeHp(Monster);
        if (IsDeadOnSimulator)
        {
            if (_keepAlive) return; // shared allies are not killed here
            // _deadApplied makes the kill run once per death. It is cleared in the else branch, so
            // a monster the simulator later reports alive again can be killed again.
            if (localHp > 0f && !_deadApplied)
            {
                _deadApplied = true;
                MonsterSyncClient.ApplyingNetHp = true;
                try
                {
                    KillLocally(localHp);
                    if (IsBossActor)
                        Monster.CloseBehaviorTree();
                }
                catch (System.Exception e) { Log.Debug($"[MonsterSync] kill {InstanceId}: {e.Message}"); }
                finally { MonsterSyncClient.ApplyingNetHp = false; }
                // After a kill, locomotion measured before the death no longer applies.
                _applier?.Reset();
            }
            return;
        }
        else _deadApplied = false;

        // The shown HP merges the snapshot with locally predicted hits. Gaps under half a point
        // are not written.
        var want = _prediction.Show(_latest.Hp, now);
        var delta = want - localHp;
        if (UnityMath.Abs(delta) < 0.5f) return;

        // Do not heal a body right after a local hit; the snapshot has not caught up yet.
        if (delta > 0f && now - LastLocalHitAt < 0.75f) return;

        MonsterSyncClient.ApplyingNetHp = true;
        try
        {
            var model = Monster._ActorModel;
            if (model != null && model.HP != null)
            {
                // Floor at 1: the death itself is applied by the dead-on-simulator path above.
                float set = UnityMath.Max(1f, want);
                model.HP.Value = set;
            }
            else if (delta < 0f)
                Monster.DecreaseHp(-delta, ActorDefine.DeadType.Normal, false, false, false);
            else
                Monster.IncreaseHp(delta);
        }
        catch (System.Exception e)
        {
            Log.Debug($"[MonsterSync] hp {InstanceId}: {e.Message}");
        }
        finally { MonsterSyncClient.ApplyingNetHp = false; }
    }
}
