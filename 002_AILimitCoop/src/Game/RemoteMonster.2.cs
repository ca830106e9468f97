using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using GameDef;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.AI;

namespace AILimitCoop.Game;

/// <summary>
/// One enemy whose state comes from its simulator over the network. Its states wait in a short
/// playback buffer: the newest arrival drives health, death and the other flags, while the
/// buffered samples give the presented pose.
/// </summary>
public sealed partial class RemoteMonster
{
    public readonly Monster Monster;
    public readonly int InstanceId;

    /// <summary>When set and returning false, the replica is left untouched for this update.</summary>
    public Func<Monster, bool> AllowPresentation;

    private AnimatorApplier _applier;
    private Animator _animator;
    private float _nextAnimatorProbe;
    private bool _originalRootMotion;
    private float _originalSpeed = 1f;
    private bool _hasLatest;
    private readonly EnemyHealthScaling _health;
    private BehaviorDesigner.Runtime.BehaviorTree _bt;
    private NavMeshAgent _agent;
    private bool _btDisabled;
    private bool _agentDisabled;
    private bool _controlled;
    private bool _deadApplied;
    private bool _animErrorLogged;
    private bool _visibilityErrorLogged;
    private bool _invincibleErrorLogged;

    private const float SettledUpdateInterval = 0.1f;
    private int _received;
    private int _applied;
    private float _nextSettledUpdate;

    public const float ControlCheckInterval = 0.25f;
    private float _nextControlCheck;
    private bool _controlReassertLogged;
    public int ControlReasserted;

    public static int ActivationsMirrored;
    public static int ActivationsAbandoned;
    private const float ActivationCheckInterval = 0.5f;
    private const float ActivationBounceWindow = 3f;
    private const int MaxActivationBounces = 3;
    private float _nextActivationCheck;
    private bool _offSeen;
    private float _offX;
    private float _offY;
    private float _offZ;
    private int _activationBounces;
    private bool _activationAbandoned;
    private float _activatedAt = -1f;

    private bool _weakApplied;
    private bool _breakEntered;
    private bool _breakErrorLogged;
    private static bool _breakMeasured;
    public int BreaksApplied;
    public int BreaksEnded;

    public int FloorKills;

    /// <summary>
    /// The simulator's own death verdict.
    /// </summary>
    public bool IsDeadOnHost => _hasLatest && (_latest.Flags & MonsterFlags.Dead) != 0;

    /// <summary>
    /// The simulator hides the monster. Mirroring that hide makes a summon leaving the
    /// battlefield read the same on the other players' clients.
    /// </summary>
    public bool HiddenOnSimulator => _hasLatest && (_latest.Flags & MonsterFlags.Hidden) != 0;

    /// <summary>
    /// Boss actors get their behaviour tree closed once the simulator's death is applied locally.
    /// </summary>
    private bool IsBossActor
    {
        get
        {
            try
            {
                ActorType? t = Monster._Define?.MyActorType;
                return t == ActorType.BOSS || t == ActorType.BOSS_NORMAL;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Whether the monster is done for, counting the simulator's reported health as well as its
    /// death flag.
    /// </summary>
    private bool IsDeadOnSimulator => IsDeadOnHost || _latest.Hp <= 0f;

    /// <summary>
    /// The encounter is over on the simulator: the monster is dead or hidden there.
    /// </summary>
    public bool GoneOnSimulator => _hasLatest && (IsDeadOnHost || HiddenOnSimulator || _latest.Hp <= 0f);

    /// <summary>The pose currently presented, read from the playback buffer.</summary>
    private readonly MonsterState _presentation = new();

    /// <summary>
    /// The newest state received. It determines health and the flags even while the presented
    /// pose lags within the local playback buffer.
    /// </summary>
    private readonly MonsterState _latest = new();
    public Transform Tf { get; private set; }
    public int TimelineChanges { get; private set; }

    /// <summary>Real time the newest state was received.</summary>
    public float LatestAt { get; private set; } = -1f;
    /// <summary>Real time this client last dealt the monster damage itself, to which an echo of the
    /// same hit coming back from the wire must not be applied a second time.</summary>
    public float LastLocalHitAt = -10f;

    private readonly MonsterPlayback _playback = new();
    private readonly List<float> _pendingImpacts = new();
    private readonly MonsterDeathPresentation _deathPresentation = new();

    /// <summary>
    /// The timeline this replica presents and the playback clock recorded per frame.
    /// </summary>
    public readonly PresentationHistory History = new();

    public RemoteMonster(Monster m, int instanceId, EnemyHealthScaling health = null)
    {
        Monster = m;
        InstanceId = instanceId;
        _health = health;
    }

    public void OnState(MonsterState s, float now)
        => OnState(s, now, now);
    public void OnState(MonsterState s, float now, float senderTime)
    {
        TimelineId sender = History.HasTimeline ? History.Timeline : default;
        OnState(s, now, senderTime, sender);
    }

    public void OnState(MonsterState s, float now, float senderTime, TimelineId timeline)
    {
        // A change of timeline empties the buffer and the impact fences before the new state is
        // pushed. Clearing after the push would drop the first sample of the new timeline.
        if (History.Adopt(timeline))
        {
            TimelineChanges++;
            // These samples and impact times belong to the previous simulation. Keeping them
            // would react to an old pose or synchronize impacts at offsets from another timeline.
            _playback.Clear();
            _pendingImpacts.Clear();
            _applier?.Reset();
            Log.Debug($"[MonsterSync] monster {InstanceId} now presents {timeline}");
        }

        _playback.Push(s, senderTime, now);
        _deathPresentation.Observe(s);
        // Engagement is read from the old latest state before CopyState overwrites it, so the
        // music notice fires only on an actual change. The first state counts as a change from not
        // engaged.
        bool wasEngaged = _hasLatest && (_latest.Flags & MonsterFlags.Engaged) != 0;
        CopyState(s, _latest);
        LatestAt = now;
        _hasLatest = true;
        _received++;
        bool engaged = (s.Flags & MonsterFlags.Engaged) != 0;
        if (engaged != wasEngaged)
            CoopRuntime.Instance?.Music?.NoteEngaged(Monster, InstanceId, engaged, IsDeadOnSimulator);
    }

    /// <summary>
    /// An update is due when a state arrived since the last apply, playback still trails the newest
    /// sample, an impact fence is pending, or the settled interval of 0.1 s has passed. This keeps
    /// a quiet replica refreshed about ten times a second.
    /// </summary>
    public bool NeedsUpdate(float now) =>
        _received != _applied || !_playback.AtNewest || _pendingImpacts.Count > 0 || now >= _nextSettledUpdate;

    public const float AnimatorProbeInterval = 0.25f;

    /// <summary>Buffered within-timeline evaluation, advanced by received presentation time.</summary>
    public float PresentationClock => _playback.Clock;

    /// <summary>
    /// The simulator's measured pose samples.
    /// </summary>
    public MonsterPlayback Playback => _playback;

    /// <summary>Exact simulator layer state last displayed by this replica.</summary>
    public AnimLayerState PresentedLayer => _presentation.LayerCount > 0
        ? _presentation.Layers[0]
        : default;

    /// <summary>Whether this client currently drives the monster from the network.</summary>
    public bool IsControlled => _controlled;

    /// <summary>Total corrections made to this replica's clip timeline.</summary>
    public int DriftCorrections => _applier?.DriftCorrections ?? 0;

    /// <summary>The subset where the replica was behind the simulator.</summary>
    public int DriftCorrectionsBehind => _applier?.DriftCorrectionsBehind ?? 0;

    /// <summary>The subset where the replica was ahead of the simulator.</summary>
    public int DriftCorrectionsAhead => _applier?.DriftCorrectionsAhead ?? 0;

    /// <summary>The largest observed clip timeline offset.</summary>
    public float LargestDriftSeconds => _applier?.LargestDriftSeconds ?? 0f;

    /// <summary>
    /// Schedules a simulator damage impact. Playback does not read past its time until the
    /// impact is removed again.
    /// </summary>
    public void AddPendingImpact(float impactTime, MonsterState impactState, float now)
    {
        // A NaN or infinite time would become a fence that never clears or never applies, so such
        // a time is dropped before anything is pushed.
        if (!float.IsFinite(impactTime)) return;
        if (impactState != null) _playback.PushImpact(impactState, impactTime, now);
        // Impact times are matched by exact float equality, so RemovePendingImpact needs the same
        // value that was added here. A duplicate time is stored only once.
        if (!_pendingImpacts.Contains(impactTime)) _pendingImpacts.Add(impactTime);
    }

    public void RemovePendingImpact(float impactTime) => _pendingImpacts.Remove(impactTime);

    /// <summary>The nearest pending impact boundary still ahead of presentation.</summary>
    private float NextFence()
    {
        float clock = _playback.Clock;
        float next = float.PositiveInfinity;
        foreach (float candidate in _pendingImpacts)
            if (candidate < next && (!float.IsFinite(clock) || candidate > clock)) next = candidate;
        return next;
    }

    internal static void CopyState(MonsterState from, MonsterState to)
    {
        to.InstanceId = from.InstanceId;
        to.DefineId = from.DefineId;
        to.EncounterEpoch = from.EncounterEpoch;
        to.EncounterAttempt = from.EncounterAttempt;
        to.X = from.X; to.Y = from.Y; to.Z = from.Z; to.Yaw = from.Yaw;
        to.Hp = from.Hp; to.HpMax = from.HpMax; to.Flags = from.Flags;
        to.HpBase = from.HpBase;
        to.AnimSpeed = from.AnimSpeed;
        to.TenacityFraction = from.TenacityFraction;
        to.ConfidenceFraction = from.ConfidenceFraction;
        to.LayerCount = from.LayerCount;
        to.ParamCount = from.ParamCount;
        // Whole arrays are copied regardless of LayerCount and ParamCount. The target arrays must
        // be at least as long as the source arrays, or Array.Copy throws.
        Array.Copy(from.Layers, to.Layers, from.Layers.Length);
        Array.Copy(from.Params, to.Params, from.Params.Length);
    }

    public void TakeControl()
    {
        // TakeControl runs only once until Release. Repeating it would record the already disabled
        // tree and agent as this copy's own, and Release would leave them off.
        if (_controlled) return;
        _controlled = true;
        Tf = GameState.SafeRoot(Monster);
        if (Tf == null) Tf = Monster.transform;

        // Behaviour tree and navigation are switched off while the network drives the body.
        try
        {
            _bt = Monster.GetBehaviourTree();
            if (_bt != null) { _bt.DisableBehavior(); _btDisabled = true; }
        }
        catch (Exception e) { Log.Debug($"[MonsterSync] disable BT {InstanceId}: {e.Message}"); }

        try
        {
            _agent = Monster.GetNavMeshAgent();
            // Only an agent that was enabled here is marked, so Release never enables an agent
            // that was already off.
            if (_agent != null && _agent.enabled) { _agent.enabled = false; _agentDisabled = true; }
        }
        catch (Exception e) { Log.Debug($"[MonsterSync] disable agent {InstanceId}: {e.Message}"); }

        // Register both the body and its state machine.
        nint bodyKey = Monster.Pointer;
        nint machineKey = IntPtr.Zero;
        try { MonsterMachine machine = Monster.Machine; if (machine != null) machineKey = machine.Pointer; }
        catch { }
        RemoteMonsterRegistry.Register(bodyKey, machineKey, this);
        Log.Debug($"[MonsterSync] took control of monster {InstanceId} (bt={_btDisabled} agent={_agentDisabled})");
    }

    /// <summary>
    /// Hands the monster back to its own AI, restoring whatever TakeControl had switched off.
    /// With <paramref name="reconcileLocalWake"/>, inherited sleep is cleared first and an engaged
    /// monster is put into a neutral state before its tree starts again.
    /// </summary>
    public bool Release(bool reconcileLocalWake = false)
    {
        if (!_controlled) return true;
        _controlled = false;

        // The simulator's death is applied before the AI gets the body back. Otherwise a monster
        // reported dead would be handed back alive with a running tree.
        if (_hasLatest && IsDeadOnSimulator && Il2CppUtil.Alive(Monster) && GameState.SafeHp(Monster) > 0f)
        {
            // ApplyingNetHp marks this health change as coming from the network for the duration
            // of the call. The finally block clears it even when the kill throws.
            MonsterSyncClient.ApplyingNetHp = true;
            try
            {
                KillLocally(GameState.SafeHp(Monster));
                Log.Info($"[MonsterSync] monster {InstanceId}: taken over alive although its simulator had reported it dead; applied that death first");
            }
            catch (Exception e) { Log.Debug($"[MonsterSync] kill on release {InstanceId}: {e.Message}"); }
            finally { MonsterSyncClient.ApplyingNetHp = false; }
        }

        // The body is unregistered before the animator and AI are restored. After this point
        // network lookups no longer resolve to this replica while it changes hands.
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
            if (_agentDisabled && _agent != null && Il2CppUtil.Alive(Monster)) _agent.enabled = true;
        }
        catch (Exception e) { Log.Warn($"[MonsterSync] restoring navigation {InstanceId}: {e.Message}"); }

        // Sleep is reconciled before the tree restarts. When reconcileLocalWake is false this
        // counts as applied and the method returns true.
        bool wakeTruthApplied = !reconcileLocalWake ||
            MonsterSyncClient.ClearInheritedSleep(Monster, InstanceId);
        try
        {
            if (_btDisabled && _bt != null && Il2CppUtil.Alive(Monster))
            {
                var runtime = CoopRuntime.Instance;
                if (runtime != null && !runtime.GameActive)
                {
                    // While the game is not active, keep the tree parked and let it start once
                    // play resumes.
                    _bt.DisableBehavior(false);
                    // While the game is inactive the tree is left disabled with the disable flag
                    // set to false, and starting it is handed to DeferTreeStart.
                    MonsterSyncClient.DeferTreeStart(Monster, _bt);
                }
                else if (_btDisabled && _bt != null && Il2CppUtil.Alive(Monster))
                {
                    _bt.DisableBehavior(false);
                    if (reconcileLocalWake && _hasLatest && (_latest.Flags & MonsterFlags.Engaged) != 0 &&
                        (_latest.Flags & (MonsterFlags.Dead | MonsterFlags.Hidden)) == 0 &&
                        GameState.SafeHp(Monster) > 0f && !Monster.IsHide())
                    {
                        // Put the monster into a neutral state before its tree starts again; the
                        // simulator's next engaged state sets the target again.
                        Monster.SetTarget(null, 0);
                        Monster.Return(null);
                        Log.Info($"[MonsterSync] emergency simulator recovery {InstanceId}: entered neutral state");
                    }
                    // The target variable is cleared only when the monster's own target is null. A
                    // tree variable that still held a stale target would send the restarted tree
                    // after it.
                    if (Monster._Target == null)
                    {
                        // Clear the tree's target variable so it matches the monster's empty target.
                        var boxed = _bt.GetVariable("Target");
                        var shared = boxed?.TryCast<BehaviorDesigner.Runtime.SharedGameObject>();
                        if (shared != null) shared.Value = null;
                    }
                    _bt.EnableBehavior();
                }
            }
        }
        catch (Exception e) { Log.Debug($"[MonsterSync] restarting behaviour tree {InstanceId}: {e.Message}"); }
        // The flags are reset even when restoring threw, so a later Release cannot enable an agent
        // or tree that was never disabled here.
        _btDisabled = _agentDisabled = false;
        Log.Debug($"[MonsterSync] released monster {InstanceId}");
        return wakeTruthApplied;
    }

    public void Update(float now)
    {
        EnforceControl(now);
        // When presentation is refused, nothing counts as applied, so NeedsUpdate stays true and
        // the replica is retried on the next update.
        if (AllowPresentation?.Invoke(Monster) == false) return;
        _applied = _received;
        _nextSettledUpdate = now + SettledUpdateInterval;
        if (!_hasLatest || !Il2CppUtil.Alive(Monster)) return;
        // Sleep and pose come before health and animation, so a kill or an animation is applied to
        // a body that already stands at the simulator's position.
        ApplySleep();
        Interpolate(now);
        ApplyActivation(now);
        ApplyVisibility();
        ApplyInvincibility();
        ApplyHp(now);
        ApplyBreakState();
        ApplyAnim(now);
    }

    public void ReassertNow()
    {
        _nextControlCheck = 0f;
        EnforceControl(Time.realtimeSinceStartup);
    }

    /// <summary>
    /// Switches a replica back on that this game switched off while its simulator still moves or
    /// fights it. A body that is switched off again each time within the bounce window is left off.
    /// </summary>
    private void ApplyActivation(float now)
    {
        // The check runs at most every 0.5 s and never again once abandoned. An abandoned body
        // stays off for the life of this object.
        if (now < _nextActivationCheck || _activationAbandoned) return;
        _nextActivationCheck = now + ActivationCheckInterval;
        try
        {
            GameObject go = Il2CppUtil.Alive(Tf) ? Tf.gameObject : null;
            if (!Il2CppUtil.Alive(go) || go.activeSelf)
            {
                _offSeen = false;
                // A body that stays on for more than 3 s after being switched on clears the bounce
                // count, so only rapid repeats lead to it being left off.
                if (_activatedAt >= 0f && now - _activatedAt > ActivationBounceWindow)
                {
                    _activatedAt = -1f;
                    _activationBounces = 0;
                }
                return;
            }

            if (!_offSeen && _activatedAt >= 0f && now - _activatedAt <= ActivationBounceWindow)
            {
                // The third switch-off within 3 s of being switched on abandons the body, so the
                // two games do not keep toggling it on and off.
                if (++_activationBounces >= MaxActivationBounces)
                {
                    _activationAbandoned = true;
                    ActivationsAbandoned++;
                    Log.Info($"[MonsterSync] monster {InstanceId}: this game switched it off again each time it was switched on; left off");
                    return;
                }
            }

            // The position at the first sighting of the body as off is kept as an anchor. The
            // squared distance from it tells whether the simulator has moved the monster since
            // then.
            if (!_offSeen)
            {
                _offSeen = true;
                _offX = _latest.X;
                _offY = _latest.Y;
                _offZ = _latest.Z;
            }
            float dx = _latest.X - _offX;
            float dy = _latest.Y - _offY;
            float dz = _latest.Z - _offZ;
            bool engaged = (_latest.Flags & MonsterFlags.Engaged) != 0;
            if (!ReplicaActivation.ShouldSwitchOn(engaged, dx * dx + dy * dy + dz * dz, IsDeadOnSimulator, HiddenOnSimulator))
                return;

            go.SetActive(true);
            _activatedAt = now;
            // Activating the object can restart its tree and agent, so both are switched off again
            // right away.
            StopRestartedTree();
            try
            {
                NavMeshAgent agent = Monster.GetNavMeshAgent();
                if (agent != null && agent.enabled)
                {
                    agent.enabled = false;
                    _agent = agent;
                    _agentDisabled = true;
                }
            }
            catch { }
            _applier?.Reset();
            _offSeen = false;
            ActivationsMirrored++;
            // The first ten activations are logged, then every fiftieth: 50, 100 and so on.
            if (ActivationsMirrored <= 10 || ActivationsMirrored % 50 == 0)
                Log.Info($"[MonsterSync] monster {InstanceId} was switched off in this game but {(engaged ? "fights" : "moves")} " +
                         $"on its simulator: switched on ({ActivationsMirrored} so far)");
        }
        catch (Exception e) { Log.Debug($"[MonsterSync] activation {InstanceId}: {e.Message}"); }
    }

    /// <summary>Bodies are hidden via Hide(); this catches the simulator toggling it.</summary>
    private void ApplyVisibility()
    {
        try
        {
            bool wanted = (_latest.Flags & MonsterFlags.Hidden) != 0;
            if (Monster.IsHide() == wanted) return;
            if (wanted) Monster.Hide(false);
            else if ((_latest.Flags & MonsterFlags.Dead) == 0 && _latest.Hp > 0f) Monster.Show();
            else return;
            Log.Debug($"[MonsterSync] monster {InstanceId} hidden -> {wanted}");
        }
        catch (Exception e)
        {
            if (!_visibilityErrorLogged)
            {
                _visibilityErrorLogged = true;
                Log.Warn($"[MonsterSync] visibility apply failed for monster {InstanceId}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Whether this replica's machine is currently in its weak (broken) state.
    /// </summary>
    private bool InBreakState()
    {
        try { return Monster.Machine?.CurrentState?.TryCast<MonsterWeakState>() != null; }
        catch { return false; }
    }

    /// <summary>
    /// Stops the replica's behaviour tree again if something has restarted it.
    /// </summary>
    private void StopRestartedTree()
    {
        BehaviorDesigner.Runtime.BehaviorTree bt = Monster.GetBehaviourTree();
        if (bt == null ||
            bt.ExecutionStatus != BehaviorDesigner.Runtime.Tasks.TaskStatus.Running) return;
        bt.DisableBehavior();
        _bt = bt;
        _btDisabled = true;
        ControlReasserted++;
    }

    /// <summary>
    /// Copies the simulator's confidence and tenacity onto the replica and puts it into the same
    /// break when the simulator reports its monster as weak, returning it once the break ends there.
    /// </summary>
    private void ApplyBreakState()
    {
        if (!CoopConfig.SyncEnemyBreakState.Value) return;

        try
        {
            ApplyConfidence();

            SyncValue<int> nowTenacity = Monster.NowTenacity;
            int maxTenacity = Monster._Define?.MaxTenacity ?? 0;
            // Adopt the simulator's remaining tenacity when it differs by more than one step.
            if (nowTenacity != null && maxTenacity > 0)
            {
                // Tenacity travels as a fraction out of 255. For example, a fraction of 128 with a
                // maximum of 200 gives round(100.39), which is 100.
                int target = (int)Math.Round(_latest.TenacityFraction * maxTenacity / 255.0);
                // The tolerance is one wire step plus one. With a maximum of 200 that is 200/255 =
                // 0 plus 1, so a difference of 1 is kept and 2 is corrected.
                if (Math.Abs(nowTenacity.Value - target) > maxTenacity / 255 + 1)
                    nowTenacity.Value = target;
            }

            // When the simulator is not weak, a break that this replica entered is ended with
            // Return. This happens only while the monster is still alive, so a dying body is not
            // pulled out of its death.
            if ((_latest.Flags & MonsterFlags.Weak) == 0)
            {
                _weakApplied = false;
                if (_breakEntered)
                {
                    _breakEntered = false;
                    if (!IsDeadOnSimulator && GameState.SafeHp(Monster) > 0f)
                    {
                        Monster.Return(null);
                        BreaksEnded += 1;
                    }
                }
                return;
            }

            // A weak report is applied once per report. While the flag stays set, or the machine
            // is already broken, no second parry is forced.
            if (_weakApplied || IsDeadOnSimulator || InBreakState()) return;
            // The flag is set before the hurtbox lookup, so when no hurtbox is found the break is
            // skipped for this whole weak period.
            _weakApplied = true;

            var weakpoints = HitRelay.LocalHurtboxes(GameState.LocalPlayer);
            if (weakpoints.Length == 0) return;
            BreaksApplied += 1;
            if (!_breakMeasured)
            {
                _breakMeasured = true;
                // Logged once: the received and local meters at the moment of the first break.
                float nowBreak = float.NaN;
                try { SyncValue<float> t = Monster.NowTenacityBreak; if (t != null) nowBreak = t.Value; }
                catch { }
                Log.Info($"[MonsterSync] monster {InstanceId} broke on its simulator: sync rate received " +
                         $"{_latest.ConfidenceFraction}/255, local {SafeConfidence()}; tenacity received " +
                         $"{_latest.TenacityFraction}/255 of {maxTenacity}, " +
                         $"local NowTenacity {nowTenacity?.Value.ToString() ?? "null"}, local NowTenacityBreak {nowBreak}");
            }

            StopRestartedTree();

            // Force the stock parry break with the behaviour tree held off.
            bool btForce = Monster._ForceDisableBT;
            // The previous _ForceDisableBT value is restored in finally, so a throwing BeParryWeak
            // cannot leave the tree held off.
            Monster._ForceDisableBT = true;
            try { Monster.CurrentActionGroup.BeParryWeak(weakpoints[0]); }
            finally { Monster._ForceDisableBT = btForce; }

            _breakEntered = InBreakState();
            if (!_breakEntered)
                Log.Info($"[MonsterSync] monster {InstanceId} broke on its simulator, but its replica did not enter the broken state");
        }
        catch (Exception e)
        {
            if (!_breakErrorLogged)
            {
                _breakErrorLogged = true;
                Log.Warn($"[MonsterSync] applying the break state for monster {InstanceId} failed: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Copies the simulator's confidence onto this copy when it differs by more than one step.
    /// </summary>
    private void ApplyConfidence()
    {
        SyncValue<float> sync = Monster._ActorModel?.Confidence;
        if (sync == null) return;
        float max = Monster.GetConfidenceMax();
        // A maximum that is zero, negative, NaN or infinite would make the scaled target
        // meaningless, so such a maximum is skipped.
        if (!(max > 0f) || !float.IsFinite(max)) return;
        // For example, a fraction of 51 with a maximum of 100 gives a target of 20. The tolerance
        // of 100/255, about 0.39, leaves differences below one wire step alone.
        float target = (_latest.ConfidenceFraction * max) / 255f;
        if (UnityMath.Abs(sync.Value - target) > max / 255f) sync.Value = target;
    }

    private string SafeConfidence()
    {
        try { return Monster.GetConfidence().ToString("0.#") + "/" + Monster.GetConfidenceMax().ToString("0.#"); }
        catch { return "?"; }
    }

    private void ApplyInvincibility()
    {
        try
        {
            SyncValue<bool> inv = Monster._ActorModel?.IsInvincible;
            if (inv == null) return;
            bool wanted = (_latest.Flags & MonsterFlags.Invincible) != 0;
            if (inv.Value == wanted) return;
            inv.Value = wanted;
            Log.Debug($"[MonsterSync] monster {InstanceId} invincible -> {wanted}");
        }
        catch (Exception e)
        {
            if (!_invincibleErrorLogged)
            {
                _invincibleErrorLogged = true;
                Log.Warn($"[MonsterSync] invincibility apply failed for monster {InstanceId}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Presents the buffered pose for the current playback time. Without a bounding pair,
    /// playback holds the newest true state.
    /// </summary>
    private void Interpolate(float now)
    {
        // Playback reads behind now by the configured delay and never past the next fence. When it
        // has no bounding pair, the newest true state is shown and no history frame is recorded.
        if (!_playback.Read(now, CoopConfig.InterpolationDelay.Value, _presentation, NextFence()))
        {
            CopyState(_latest, _presentation);
        }
        else
        {
            History.Record(UnityEngine.Time.frameCount, _playback.Clock);
        }
        if (!Il2CppUtil.Alive(Tf)) return;
        Tf.position = Il2CppUtil.MakeVec3(_presentation.X, _presentation.Y, _presentation.Z);
        Tf.rotation = Il2CppUtil.Yaw(_presentation.Yaw);
    }

    /// <summary>
    /// True while the replica was put to sleep by the synced sleep flag.
    /// </summary>
    public bool SleepForcedByUs { get; private set; }

    /// <summary>
    /// Copies the simulator's sleep state onto the replica.
    /// </summary>
    private void ApplySleep()
    {
        bool wanted = (_latest.Flags & MonsterFlags.Sleeping) != 0;
        bool actual;
        try { actual = Monster.IsSleep(); } catch { return; }
        if (actual == wanted) return;
        try
        {
            Monster.Sleep(wanted);
            // SleepForcedByUs follows only changes made here. A monster that was already in the
            // wanted state keeps its earlier value.
            SleepForcedByUs = wanted;
            Log.Debug($"[MonsterSync] monster {InstanceId} sleep -> {wanted}");
        }
        catch (Exception e) { Log.Debug($"[MonsterSync] sleep {InstanceId}: {e.Message}"); }
    }

    /// <summary>
    /// Kills the replica locally. When a health floor stops the kill, the floor is lifted for
    /// one more push so the replica reaches 0.
    /// </summary>
    private void KillLocally(float localHp)
    {
        // The push of local HP plus 1 aims below zero, so rounding cannot leave the replica at a
        // fraction of a point.
        Monster.DecreaseHp(localHp + 1f, default(ActorDefine.DeadType), true, false, false);
        float left = GameState.SafeHp(Monster);
        if (left <= 0f) return;
        if (!Monster._LockHpToOne)
        {
            // No health floor: the replica stops where it stopped and is not topped up.
            Log.Debug($"[MonsterSync] kill {InstanceId}: {left:F0} HP left without a floor");
            return;
        }
        // The floor is restored in finally, so the replica's later phases keep their floor even
        // when the second push throws.
        Monster._LockHpToOne = false;
        try { Monster.DecreaseHp(left + 1f, default(ActorDefine.DeadType), true, false, false); }
        finally { Monster._LockHpToOne = true; }
        FloorKills++;
        Log.Info($"[MonsterSync] monster {InstanceId}: its simulator's kill stopped at this phase's health floor ({left:F0}); finished it");
    }

    private void ApplyHp(float now)
    {
        // A non-finite health or maximum is ignored entirely. It is written neither to the health
        // bar nor as a death.
        if (!float.IsFinite(_latest.Hp) || !float.IsFinite(_latest.HpMax)) return;

        // Adopt the simulator's maximum too, so the health bar matches it.
        if (_health != null) _health.Adopt(Monster, _latest);
        else if (_latest.HpMax > 0f && (object)Monster._ActorModel?.HPMax != null)
            Monster._ActorModel.HPMax.Value = _latest.HpMax;
        float local = GameState.SafeHp(Monster);

        if (IsDeadOnSimulator)
        {
            // _deadApplied limits the kill to one attempt per death report. It is cleared only
            // once the simulator reports the monster alive again.
            if (local > 0f && !_deadApplied)
            {
                _deadApplied = true;
                MonsterSyncClient.ApplyingNetHp = true;
                try
                {
                    KillLocally(local);
                    if (IsBossActor) Monster.CloseBehaviorTree();
                }
                catch (Exception e) { Log.Debug($"[MonsterSync] kill {InstanceId}: {e.Message}"); }
                finally { MonsterSyncClient.ApplyingNetHp = false; }
                _applier?.Reset();
            }
            return;
        }

        _deadApplied = false;
        float target = _latest.Hp;
        float diffWake = target - local;
        // Differences below half a point are ignored, so float jitter does not rewrite health
        // every frame.
        if (UnityMath.Abs(diffWake) < 0.5f) return;
        // A rise shortly after this client's own hit is an echo from before that hit.
        if (diffWake > 0f && now - LastLocalHitAt < 0.75f) return;

        MonsterSyncClient.ApplyingNetHp = true;
        try
        {
            MonsterModel am = Monster._ActorModel;
            if (am != null && am.HP != null)
            {
                // Health written directly never drops below 1. Death comes only through the
                // simulator's death verdict and KillLocally, not through this write.
                float clamped = UnityMath.Max(1f, _latest.Hp);
                am.HP.Value = clamped;
            }
            else if (diffWake < 0f) Monster.DecreaseHp(-diffWake, default(ActorDefine.DeadType), false, false, false);
            else Monster.IncreaseHp(diffWake);
        }
        catch (Exception e) { Log.Debug($"[MonsterSync] hp {InstanceId}: {e.Message}"); }
        finally { MonsterSyncClient.ApplyingNetHp = false; }
    }
}
