/*
 * Mirrors one network peer as a local ghost character built from the same player prefab the local
 * player uses. OnState records each snapshot as the newest state and buffers it for delayed
 * playback. Each frame, Update decides from level, loading flags and snapshot age whether the
 * ghost should be shown, spawns the prefab asynchronously through Addressables, then places it
 * from the playback buffer, drives its animator and mirrors weapon, shield and enchant state.
 * Equipment messages go to a RemoteEquipment object, which calls back through the
 * IRemoteEquipmentLoader methods; each load captures the current equipment generation, and every
 * reset bumps it. A peer flagged dead is pinned at its last live pose, dissolved and hidden.
 * OnRootDestroyed and Despawn clear the registries and cached components so that a later Update
 * can spawn again.
 */
using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace AILimitCoop.Game;

public sealed partial class RemotePlayer : IRemoteEquipmentLoader
{
    /// <summary>
    /// Added to Peer.Id to form the actor id passed to SetInformation, so peer 4 loads its
    /// equipment as id 9004.
    /// </summary>
    public const int GhostIdBase = 9000;

    /// <summary>
    /// The peer being mirrored; its Id and Name appear in the ghost object's name, in the ghost id
    /// and in every log line.
    /// </summary>
    public readonly Peer Peer;

    /// the instantiated prefab, or null
    public GameObject Root { get; private set; }
    /// <summary>
    /// Components found on the spawned root by Setup; OnRootDestroyed and Despawn set them all back
    /// to null.
    /// </summary>
    public Player PlayerComp { get; private set; }
    public PlayerMachine Machine { get; private set; }
    public Transform Tf { get; private set; }
    public Animator Anim { get; private set; }

    // ----- render target (the playback buffer) -------------------------

    private readonly PlayerStateMsg _latest = new();
    /// <summary>
    /// Every received snapshot is pushed here, and Interpolate reads it back with the configured
    /// delay; its counters feed the overlay properties below.
    /// </summary>
    private readonly PlayerPlayback _playback = new();
    /// <summary>
    /// Created by FindAnimator around the found Animator and null until one is found; Reset is
    /// called whenever the ghost must not resume a clip it was already playing.
    /// </summary>
    private AnimatorApplier _applier;

    // Packet spacing bookkeeping, for the position debug overlay.
    private readonly float[] _sendGaps = new float[IntervalWindow];
    /// <summary>
    /// _sendGaps and _sendSteps are parallel ring buffers of IntervalWindow entries that are always
    /// written at the same _gapHead slot, so entry i of each describes the same pair of snapshots.
    /// </summary>
    private readonly float[] _sendSteps = new float[IntervalWindow];
    /// <summary>
    /// _gapHead is the next slot to write and wraps to 0 after the last slot; _gapCount grows to
    /// IntervalWindow and then stays there.
    /// </summary>
    private int _gapCount, _gapHead;
    /// <summary>
    /// Starts below zero so that the first snapshot only seeds the previous send time and position
    /// and records no gap.
    /// </summary>
    private float _lastSnapSend = -1f;
    private Vector3 _lastSnapPos;

    /// for the debug overlay: playback statistics
    public int InterpLerps => _playback.Lerps;
    public int InterpHoldNewest => _playback.HoldNewest;
    public int InterpHoldOldest => _playback.HoldOldest;
    public float LastLeadSeconds => _playback.LeadSeconds;
    public int SnapshotDepth => _playback.Count;
    /// <summary>
    /// Reports zero while no animator applier exists yet.
    /// </summary>
    public int AnimRestarts => _applier?.Restarts ?? 0;

    /// for the debug overlay: what the ghost is doing right now
    public string DescribeAnimatorState()
    {
        // Each native read below sits in its own try block, so a failing call only replaces its
        // own part of the line and the other parts are still reported.
        if (Anim == null) return "ghost has no animator";
        var sb = new System.Text.StringBuilder();
        try
        {
            // Compares three views of the drawn state: the sender's flag, the ghost's Player
            // component and the local player, with "?" when a component is missing and "err" when
            // the read throws.
            bool senderDrawn = (_latest.Flags & PlayerFlags.WeaponDrawn) != 0;
            string ghostDrawn;
            try { ghostDrawn = PlayerComp != null ? PlayerComp.IsHoldWeapon().ToString() : "?"; }
            catch { ghostDrawn = "err"; }
            string ourDrawn;
            try { var ours = GameState.LocalPlayer; ourDrawn = ours != null ? ours.IsHoldWeapon().ToString() : "?"; }
            catch { ourDrawn = "err"; }
            sb.Append($"weapon: sender says {senderDrawn}, ghost {ghostDrawn}, our own player {ourDrawn} | ");
            // Layer 0 of the newest snapshot is shown only when a snapshot exists and has layers,
            // otherwise 0.
            sb.Append($"replicated hash {(_hasLatest && _latest.LayerCount > 0 ? _latest.Layers[0].Hash : 0)} " +
                      $"gen {(_hasLatest && _latest.LayerCount > 0 ? _latest.Layers[0].Generation : 0)} | ");
            // Reads layer 0 of the ghost's animator, so it can be compared with the replicated
            // hash on the same line.
            var st = Anim.GetCurrentAnimatorStateInfo(0);
            sb.Append($"animator hash {st.fullPathHash} t {st.normalizedTime:F2} ");
            sb.Append($"speed {Anim.speed:F2} enabled {Anim.enabled} inTransition {Anim.IsInTransition(0)} | ");
        }
        catch (Exception e) { sb.Append($"animator read failed: {e.Message} | "); }
        try
        {
            // The puppet read is kept apart from the animator block, so a failure in one does not
            // hide the other.
            var p = PlayerComp?.GetPuppetMaster();
            if (p == null) sb.Append("no puppet");
            else
                sb.Append($"puppet state {p.state} mode {p.mode} weight {p.pinWeight:F2}/{p.muscleWeight:F2}");
        }
        catch (Exception e) { sb.Append($"puppet read failed: {e.Message}"); }
        return sb.ToString();
    }

    /// for the debug overlay: how the snapshots have been spaced,
    /// and how far the sender moved between them.
    public string DescribeSendCadence()
    {
        // At least four samples are needed. Gaps are in seconds and are multiplied by 1000 for the
        // ms labels; steps get the same factor for the mm labels.
        if (_gapCount < 4) return "not enough samples";
        float gapSum = 0, gapMax = 0, stepSum = 0, stepMax = 0;
        // Until the ring wraps, slots 0 to _gapCount-1 are the filled ones; after that, all
        // IntervalWindow slots are filled, so this range always covers only written data.
        for (int i = 0; i < _gapCount; i++)
        {
            gapSum += _sendGaps[i]; if (_sendGaps[i] > gapMax) gapMax = _sendGaps[i];
            stepSum += _sendSteps[i]; if (_sendSteps[i] > stepMax) stepMax = _sendSteps[i];
        }
        // Population statistics: the variance is divided by the count, not by count minus one. For
        // gaps 0.05, 0.05, 0.06 and 0.04 the mean is 0.05 (50.0ms), the variance is 0.0002/4 =
        // 0.00005 and the sd is about 0.0071 (7.1ms).
        float gapMean = gapSum / _gapCount, stepMean = stepSum / _gapCount;
        float gapVar = 0, stepVar = 0;
        for (int i = 0; i < _gapCount; i++)
        {
            gapVar += (_sendGaps[i] - gapMean) * (_sendGaps[i] - gapMean);
            stepVar += (_sendSteps[i] - stepMean) * (_sendSteps[i] - stepMean);
        }
        float gapSd = UnityMath.Sqrt(gapVar / _gapCount), stepSd = UnityMath.Sqrt(stepVar / _gapCount);
        return $"send gap {gapMean * 1000:F1}ms sd {gapSd * 1000:F1}ms max {gapMax * 1000:F1}ms | " +
               $"move per packet {stepMean * 1000:F1}mm sd {stepSd * 1000:F1}mm max {stepMax * 1000:F1}mm | " +
               $"anim changes {AnimChanges} flip-backs {AnimFlipBacks}";
    }

    /// <summary>
    /// Number of gap samples kept; 64 snapshots' worth of history.
    /// </summary>
    private const int IntervalWindow = 64;

    /// <summary>
    /// AnimChanges counts changes of the layer-0 state hash; AnimFlipBacks counts changes that
    /// return to the hash before the last one within 0.4 seconds. Both are only reported by
    /// DescribeSendCadence.
    /// </summary>
    public int AnimChanges, AnimFlipBacks;
    /// <summary>
    /// _animLastHash is the current layer-0 hash and _animPrevHash the one before it; together they
    /// detect an A to B to A bounce.
    /// </summary>
    private int _animPrevHash, _animLastHash;
    private float _animLastChangeAt;

    // ----- equipment (mirrored by mod/Game/RemoteEquipment) -------------

    private readonly RemoteEquipment _equipment;
    /// <summary>
    /// Incremented by ResetEquipment; each equipment load captures the value current when it
    /// started and hands it to EquipmentReady.
    /// </summary>
    private int _equipmentGeneration;
    /// <summary>
    /// _initialized is set only at the end of Setup; _visible follows the root's active state
    /// through SetVisible; _animErrorLogged limits the animator warning to one.
    /// </summary>
    private bool _initialized, _visible, _animErrorLogged;
    /// <summary>
    /// Holds the converted native callback of the most recent equipment request; each new request
    /// replaces it.
    /// </summary>
    private Il2CppSystem.Action _equipmentReady;

    /// <summary>
    /// RemoteEquipment gets this object as its loader, plus a callback that logs its messages as
    /// warnings tagged with the peer id.
    /// </summary>
    public RemotePlayer(Peer peer)
    {
        Peer = peer;
        _equipment = new RemoteEquipment(this,
            message => Log.Warn($"[Ghost] peer {Peer.Id} equipment: {message}"));
    }

    public string Name => Peer.Name;
    /// <summary>
    /// A root whose Setup has not completed does not count as spawned.
    /// </summary>
    public bool IsSpawned => Root != null && _initialized;
    public bool IsVisible => IsSpawned && _visible;
    public int LevelId => _hasLatest ? _latest.LevelId : -1;
    public float Hp => _hasLatest ? _latest.Hp : 0f;
    public float HpMax => _hasLatest ? _latest.HpMax : 0f;
    /// the peer's character is dead (they crawl to safety, fall, recover, or respawn at camp)
    public bool IsDead => _hasLatest && (_latest.Flags & PlayerFlags.Dead) != 0;
    public bool ClientSideHits => _hasLatest && (_latest.Flags & PlayerFlags.ClientSideHits) != 0;
    public float LastStateAt => _latestAt;
    public bool HasState => _hasLatest;
    public int HurtboxCount => _hurtboxes.Count;
    /// <summary>
    /// Uses the live transform while the ghost is shown and alive, else the newest received
    /// coordinates, else the zero vector when nothing has arrived yet.
    /// </summary>
    public Vector3 Position => _visible && Il2CppUtil.Alive(Tf)
        ? Tf.position
        : _hasLatest ? Il2CppUtil.MakeVec3(_latest.X, _latest.Y, _latest.Z) : default;

    // ----- snapshot intake ------------------------------------------------
    private bool _hasLatest;
    private float _latestAt;

    /// <summary>
    /// `now` is the local receive time, used for staleness and playback, while s.SendTime is the
    /// sender's clock and is only used for gap statistics.
    /// </summary>
    public void OnState(PlayerStateMsg s, float now)
    {
        _latest.CopyFrom(s);
        _latestAt = now;
        _hasLatest = true;
        PushSnapshot(s, now);
    }

    private void PushSnapshot(PlayerStateMsg s, float now)
    {
        var pos = new Vector3(s.X, s.Y, s.Z);
        // A gap is recorded only when the send time moves forward, so duplicate or older send
        // times leave the statistics alone but still become the new reference. Example: previous
        // 10.00 and new 10.05 store a gap of 0.05 at _gapHead, and a head of 63 then wraps to 0.
        if (_lastSnapSend >= 0f && s.SendTime > _lastSnapSend)
        {
            _sendGaps[_gapHead] = s.SendTime - _lastSnapSend;
            _sendSteps[_gapHead] = (pos - _lastSnapPos).magnitude;
            _gapHead = (_gapHead + 1) % IntervalWindow;
            if (_gapCount < IntervalWindow) _gapCount++;
        }
        _lastSnapSend = s.SendTime;
        _lastSnapPos = pos;
        // A zero hash, including a snapshot without layers, is never counted as a change. For the
        // hash sequence A, B, A with the last change under 0.4s after the previous one, the second
        // A matches _animPrevHash and counts as a flip-back.
        int hash = s.LayerCount > 0 ? s.Layers[0].Hash : 0;
        if (hash != 0 && hash != _animLastHash)
        {
            AnimChanges++;
            if (hash == _animPrevHash && now - _animLastChangeAt < 0.4f) AnimFlipBacks++;
            _animPrevHash = _animLastHash;
            _animLastHash = hash;
            _animLastChangeAt = now;
        }
        // Every snapshot reaches the playback buffer, whether or not it changed the statistics
        // above.
        _playback.Push(s, now);
    }

    /// <summary>
    /// Equipment messages are handled entirely by RemoteEquipment, which calls back into the loader
    /// methods below.
    /// </summary>
    public void OnEquip(PlayerEquipMsg e) => _equipment.Receive(e);

    /// The ghost game object no longer lives (level reload, etc.).
    private void OnRootDestroyed()
    {
        // The object is already gone, so nothing is released or destroyed here; all per-spawn
        // state is cleared instead, and because _nextSpawnAttempt is zeroed, the next visible
        // Update starts a new spawn at once.
        Log.Info($"[Ghost] object of {Peer} was destroyed by the game (level reload or death); rebuilding it");
        StopMud();
        _fallen = FallenPhase.None;
        _hasAlivePose = false;
        _shieldShown = false;
        GhostRegistry.Unregister(this);
        // Cached components would otherwise point at destroyed native objects.
        Root = null; Tf = null; PlayerComp = null; Machine = null; Anim = null;
        _applier = null;
        _hurtboxes.Clear();
        _initialized = false;
        // Bumps the generation, so equipment callbacks started for the old body can be told apart.
        ResetEquipment();
        _visible = false;
        _spawning = false;
        _hittableLogged = false;
        _nextSpawnAttempt = 0f;
        _zombieRoot = null;
    }

    // ----- per-frame ------------------------------------------------------

    private AsyncOperationHandle<GameObject> _handle;
    private bool _spawning;
    private float _spawnStartedAt;
    private int _spawnFailures;
    private float _nextSpawnAttempt;

    /// <summary>Drive the ghost. localLevelId/localLoading come from the local game state.</summary>
    public void Update(float now, int localLevelId, bool localLoading, Transform holder)
    {
        // Checked first, so that none of the steps below touch a destroyed object.
        if (Root != null && !Il2CppUtil.Alive(Root)) OnRootDestroyed();

        // Shown only when a snapshot exists, both sides are in the same level and not loading, and
        // the snapshot arrived less than 5 seconds ago. A snapshot 6 seconds old, or a peer in
        // level 3 while the local level is 4, hides the ghost.
        bool wantsVisible = _hasLatest
            && localLevelId >= 0
            && !localLoading
            && _latest.LevelId == localLevelId
            && (_latest.Flags & PlayerFlags.Loading) == 0
            && now - _latestAt < 5f;

        if (!wantsVisible)
        {
            // Hiding only deactivates the root; the spawned object is kept for when the conditions
            // hold again.
            if (Root != null && _visible) SetVisible(false);
            return;
        }

        if (Root == null)
        {
            // Ghost equipment mirrors the sender. If the first equipment packet is
            // delayed, keeping the old bare-model fallback permanently disables the
            // feature for that pair.
            if (CoopConfig.GhostEquipment.Value && !_equipment.HasEquipment) return;
            // TrySpawn runs over several frames while the asynchronous instantiate is pending, so
            // Root can still be null afterwards.
            TrySpawn(now, holder);
            if (Root == null) return;
        }

        if (!_initialized) return;

        // The fallen branch returns here, so interpolation, equipment and hit upkeep are skipped
        // while the peer is down.
        if (IsDead && CoopConfig.ShowFallenPlayers.Value)
        {
            UpdateFallen(now);
            return;
        }
        // Reached only when the peer is no longer dead (or fallen display is off) but a fallen
        // phase is still set, so the dissolve is undone before the ghost is shown.
        if (_fallen != FallenPhase.None) EndFallen("alive again");

        if (!_visible) SetVisible(true);

        // The pose is recorded after interpolation, so UpdateFallen can freeze the body exactly
        // where it stood on the last live frame.
        Interpolate(now);
        if (Tf != null)
        {
            _lastAlivePos = Tf.position;
            _lastAliveRot = Tf.rotation;
            _hasAlivePose = true;
        }
        if (PlayerComp != null && CoopConfig.GhostEquipment.Value) _equipment.Tick(now);
        // The animation is driven when mirroring is off, when there is no Player component, or
        // when the equipment is ready; weapon, enchant and shield changes also wait until the
        // equipment is not busy.
        if (!CoopConfig.GhostEquipment.Value || PlayerComp == null || _equipment.Ready)
        {
            if (!_equipment.Busy)
            {
                ApplyWeaponDrawn();
                ApplyEnchant(now);
                ApplyShield();
            }
            ApplyAnim(now);
        }
        // Called every shown frame, but it throttles itself to one check per second.
        KeepHittable(now);
    }

    private void TrySpawn(float now, Transform holder)
    {
        // While a spawn is pending, each call polls the handle; after 30 seconds without
        // completion, or on a failed or empty result, it counts as a failure with back-off.
        if (_spawning)
        {
            try
            {
                if (!_handle.IsDone)
                {
                    if (now - _spawnStartedAt > 30f) SpawnFailed(now, "timed out");
                    return;
                }
                if (_handle.Status != AsyncOperationStatus.Succeeded || _handle.Result == null)
                {
                    SpawnFailed(now, "Addressables status " + _handle.Status);
                    return;
                }
                // _spawning is cleared before Setup, so if Setup throws, the catch below tears
                // down the partly prepared root and schedules a retry instead of polling the
                // handle again.
                Root = _handle.Result;
                _spawning = false;
                Setup();
            }
            catch (Exception e)
            {
                Log.Error($"[Ghost] Spawning ghost for {Peer} failed", e);
                DestroyRoot();
                SpawnFailed(now, e.Message);
            }
            return;
        }

        // Waits for the back-off time and needs a parent transform to instantiate under.
        if (now < _nextSpawnAttempt || holder == null) return;
        BeginSpawn(holder, now);
    }

    private void BeginSpawn(Transform holder, float now)
    {
        // The ghost is built from the prefab key of the local player's character.
        string key = GameState.PlayerPrefabKey(GameState.LocalPlayer);
        Log.Info($"[Ghost] Spawning ghost for {Peer} from '{key}'");
        try
        {
            // trackHandle lets DestroyRoot later free the instance with
            // Addressables.ReleaseInstance.
            _handle = Addressables.InstantiateAsync(key.StringKey(), holder, instantiateInWorldSpace: false, trackHandle: true);
            _spawning = true;
            _spawnStartedAt = now;
        }
        catch (Exception e)
        {
            Log.Error("[Ghost] InstantiateAsync", e);
            SpawnFailed(now, e.Message);
        }
    }

    private void SpawnFailed(float now, string why)
    {
        _spawning = false;
        _spawnFailures++;
        // Linear back-off capped at one minute: 1 failure waits 5s, 2 wait 10s, and 12 or more
        // wait 60s. The failure count is never reset.
        _nextSpawnAttempt = now + UnityMath.Min(60f, 5f * _spawnFailures);
        Log.Warn($"[Ghost] Ghost spawn for {Peer} failed ({why}); retry in {_nextSpawnAttempt - now:F0}s");
    }

    private void Setup()
    {
        // Components are looked up on the root first, then among its children, including inactive
        // ones.
        Root.name = $"CoopGhost_{Peer.Id}_{Peer.Name}";
        Tf = Root.transform;
        PlayerComp = Root.GetComponent<Player>();
        if (PlayerComp == null) PlayerComp = Root.GetComponentInChildren<Player>(true);
        Machine = Root.GetComponent<PlayerMachine>();
        if (Machine == null) Machine = Root.GetComponentInChildren<PlayerMachine>(true);

        // The game prefab is the standard local/remote player actor.
        if (CoopConfig.GhostEquipment.Value)
        {
            try
            {
                // Only with equipment mirroring on, missing Player or PlayerMachine components are
                // added, since the equipment calls need a Player; if this throws, the ghost stays
                // a bare model.
                if (PlayerComp == null) { PlayerComp = Root.AddComponent<Player>(); Log.Debug("[Ghost] added Player component"); }
                if (PlayerComp != null && Machine == null)
                {
                    Machine = Root.GetComponent<PlayerMachine>();
                    if (Machine == null) { Machine = Root.AddComponent<PlayerMachine>(); Log.Debug("[Ghost] added PlayerMachine component"); }
                }
            }
            catch (Exception e) { Log.Warn("[Ghost] adding Player components failed; ghost will be a bare model: " + e.Message); }
        }

        // Registered by native pointer, so code that sees only the native Player or machine can
        // find this ghost.
        if (PlayerComp != null) GhostRegistry.RegisterPlayer(PlayerComp.Pointer, this);
        if (Machine != null) GhostRegistry.RegisterMachine(Machine.Pointer, this);

        int cc = 0, pm = 0, rb = 0;
        try
        {
            // CharacterControllers follow the GhostCollision setting, PuppetMasters are disabled,
            // and Rigidbodies are made kinematic without collisions, so local physics does not
            // move the ghost; positions come only from snapshots.
            foreach (var c in Root.GetComponentsInChildren<CharacterController>(true).Each())
            { c.enabled = CoopConfig.GhostCollision.Value; cc++; }
        }
        catch (Exception e) { Log.Debug("[Ghost] CharacterController: " + e.Message); }

        try
        {
            foreach (var p in Root.GetComponentsInChildren<RootMotion.Dynamics.PuppetMaster>(true).Each())
            { p.enabled = false; pm++; }
        }
        catch (Exception e) { Log.Debug("[Ghost] PuppetMaster: " + e.Message); }

        try
        {
            foreach (var r in Root.GetComponentsInChildren<Rigidbody>(true).Each())
            { r.isKinematic = true; r.detectCollisions = false; rb++; }
        }
        catch (Exception e) { Log.Debug("[Ghost] Rigidbody: " + e.Message); }

        // Hurtboxes are registered so hits on them can be routed to this ghost.
        try
        {
            // Each hurtbox is kept in order and registered by pointer; its position in this list
            // is the index used by HurtboxAt and HurtboxIndexOf.
            foreach (var hb in Root.GetComponentsInChildren<BaseGetHit>(true).Each())
            {
                _hurtboxes.Add(hb);
                GhostRegistry.RegisterHurtbox(hb.Pointer, this);
            }
        }
        catch (Exception e) { Log.Debug("[Ghost] hurtboxes: " + e.Message); }

        var startPos = _hasLatest ? new Vector3(_latest.X, _latest.Y, _latest.Z) : Vector3.zero;
        // Detached from the holder (keeping local values as world values) and then placed at the
        // newest snapshot's position and yaw, or at the origin with zero yaw when no snapshot
        // exists.
        Tf.SetParent(null, false);
        Tf.position = startPos;
        Tf.rotation = Quaternion.Euler(0f, _hasLatest ? _latest.Yaw : 0f, 0f);

        Root.SetActive(true);

        // Hit dispatch checks owner == target.Owner. The local player's
        // hurtboxes carry an IActor; hand that same actor to both the Player
        // component and every hurtbox so ownership is reference-equal.
        if (PlayerComp != null)
        {
            IActor ownerActor = null;
            try { ownerActor = PlayerComp.Cast<IActor>(); }
            catch (Exception e) { Log.Debug("[Ghost] Player->IActor cast: " + e.Message); }
            if (ownerActor != null)
            {
                foreach (var hb in _hurtboxes)
                {
                    try { hb.SetOwner(ownerActor); }
                    catch (Exception e) { Log.Debug("[Ghost] SetOwner: " + e.Message); }
                }
            }
        }

        // Run after activation, so the animator is looked up on the live hierarchy.
        FindAnimator();

        _initialized = true;
        _visible = true;
        Log.Msg($"[Ghost] Ghost ready for {Peer}: player={PlayerComp != null} machine={Machine != null} anim={Anim != null} " +
                $"hurtboxes={_hurtboxes.Count} cc={cc} puppet={pm} rb={rb}");

        // Register every PlayerMachine on this (possibly nested) hierarchy.
        try
        {
            // Registers every PlayerMachine in the hierarchy that is not registered yet, and if
            // Player.Machine is a different, unregistered one, it becomes Machine.
            int found = 0;
            foreach (var m in Root.GetComponentsInChildren<PlayerMachine>(true).Each())
            {
                found++;
                if (m != null && !GhostRegistry.IsGhostMachine(m.Pointer))
                {
                    GhostRegistry.RegisterMachine(m.Pointer, this);
                    Log.Debug($"[Ghost] registered extra PlayerMachine {m.Pointer.ToInt64():X}");
                }
            }
            var actorMachine = PlayerComp?.Machine;
            Log.Debug($"[Ghost] machines on ghost: {found}; ours {(Machine == null ? "null" : Machine.Pointer.ToInt64().ToString("X"))}, " +
                      $"Player.Machine {(actorMachine == null ? "null" : actorMachine.Pointer.ToInt64().ToString("X"))}");
            if (actorMachine != null && !GhostRegistry.IsGhostMachine(actorMachine.Pointer))
            {
                GhostRegistry.RegisterMachine(actorMachine.Pointer, this);
                Machine = actorMachine;
            }
        }
        catch (Exception e) { Log.Debug("[Ghost] machine check: " + e.Message); }

        if (Log.Verbose) Log.Debug("[Ghost] hierarchy:\n" + Il2CppUtil.DescribeHierarchy(Root, 2, 40));
    }

    /// the Player's own Animator, or else the first one in the hierarchy.
    private void FindAnimator()
    {
        try
        {
            Animator anim = null;
            // The Player's own Animator is preferred; only if it is missing or dead is the first
            // Animator among the children used.
            if (PlayerComp != null) anim = PlayerComp._Animator;
            if (!Il2CppUtil.Alive(anim)) anim = Root.GetComponentInChildren<Animator>(true);
            if (Il2CppUtil.Alive(anim))
            {
                Anim = anim;
                // Root motion is off, so the animator does not move the transform that Interpolate
                // sets.
                Anim.applyRootMotion = false;
                _applier = new AnimatorApplier(Anim)
                {
                    ParamSmoothTime = CoopConfig.GhostAnimSmoothing.Value,
                    CrossFadeSeconds = CoopConfig.GhostAnimCrossFade.Value,
                    DriftThreshold = 0.35f,
                    // The parameter blend erases normalized time every update,
                    // so replaying playback media corrupts it. The discrete
                    // layer drive keeps that time and carries the motion.
                    CorrectPlayhead = false,
                };
            }
        }
        catch (Exception e) { Log.Debug("[Ghost] FindAnimator: " + e.Message); }
    }

    private static ArchiveDef.WeaponInfo MakeWeaponInfo(int defineId)
    {
        // Negative ids are clamped to 0. Id 0 gets UniqueId -1 and SpecialSkillSlot -1, while id 7
        // gets UniqueId 90007 and DefineId 7.
        defineId = Math.Max(0, defineId);
        var info = new ArchiveDef.WeaponInfo();
        info.UniqueId = defineId > 0 ? 90000 + defineId : -1;
        info.DefineId = defineId;
        if (defineId == 0) info.SpecialSkillSlot = -1;
        try { info.RefreshWeaponDefine(defineId); }
        catch (Exception e) { Log.Debug("[Ghost] RefreshWeaponDefine: " + e.Message); }
        return info;
    }

    void IRemoteEquipmentLoader.InitializeEquipment(PlayerEquipMsg equip, Action completed)
    {
        // The character definition comes from the message's id, else from the local player's; with
        // neither, the load throws instead of starting.
        var localPlayer = GameState.LocalPlayer;
        var playerDefine = equip.PlayerDefineId != 0
            ? GameState.PlayerDefineById(equip.PlayerDefineId)
            : null;
        if (playerDefine == null && localPlayer != null) playerDefine = localPlayer._Define;
        if (playerDefine == null) throw new InvalidOperationException("No PlayerDefine available");

        // Negative ids from the message are clamped to 0, which MakeWeaponInfo treats as no
        // weapon.
        int weapon = Math.Max(0, equip.WeaponDefineId);
        int reserve = Math.Max(0, equip.ReserveWeaponDefineId);
        int head = Math.Max(0, equip.HeadId);
        int body = Math.Max(0, equip.BodyId);
        int accessories = Math.Max(0, equip.AccessoriesId);
        var equipped = MakeWeaponInfo(weapon);
        var reserveInfo = MakeWeaponInfo(reserve);

        // The Player and generation current at the start are captured, so the completion is tied
        // to this body and this reset generation.
        var initializedPlayer = PlayerComp;
        int generation = _equipmentGeneration;
        _equipmentReady = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(
            new Action(() => EquipmentReady(initializedPlayer, generation, completed)));
        // Use Player.SetInformation as the native player does. Its lower-level
        // body -> weapon -> head -> accessories path can throw during this
        // game's DeformedManager cloning before the body even initializes.
        PlayerComp.SetInformation(GhostIdBase + Peer.Id, playerDefine, equipped,
            reserveInfo, head, body, accessories, _equipmentReady);
        // Only the start is logged here; completion arrives later through _equipmentReady.
        Log.Info($"[Ghost] equipment load started for peer {Peer.Id}: weapon={weapon} reserve={reserve} head={head} body={body} acc={accessories}");
    }

    void IRemoteEquipmentLoader.ChangeEquipment(EquipmentPart part, int id, Action completed)
    {
        // Throws when the ghost's Player is gone, so no change is issued against a destroyed
        // object.
        var player = PlayerComp;
        if (!Il2CppUtil.Alive(player)) throw new InvalidOperationException("Remote player was destroyed");
        int generation = _equipmentGeneration;
        _equipmentReady = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(
            new Action(() => EquipmentReady(player, generation, completed)));
        switch (part)
        {
            // Body, head and weapon changes complete through the native callback; the accessory
            // path calls EquipmentReady directly right after the change.
            case EquipmentPart.Body: player.ChangeBody(id, _equipmentReady); break;
            case EquipmentPart.Head: player.ChangeHead(id, _equipmentReady); break;
            // This native path applies the accessory synchronously.
            case EquipmentPart.Accessories: player.ChangeAccessories(id); EquipmentReady(player, generation, completed); break;
            case EquipmentPart.Weapon:
                // Native remote packets don't request a UI refresh.
                player.GetNewWeaponAndChangeCurrent(MakeWeaponInfo(id), _equipmentReady, false);
                break;
            case EquipmentPart.Reserve:
                player.GetNewWeaponAndChangeReserve(MakeWeaponInfo(id), true, _equipmentReady, false);
                break;
        }
    }

    // ----- fallen players (the native player has crawled to safety and stays there) -----

    private enum FallenPhase { None, Falling, Gone }

    /// <summary>
    /// None while alive, Falling while pinned and dissolving, Gone once hidden until the peer is
    /// alive again or the ghost is rebuilt.
    /// </summary>
    private FallenPhase _fallen;
    private float _fallenAt;
    private Vector3 _lastAlivePos;
    private Quaternion _lastAliveRot;
    private bool _hasAlivePose;
    private SenseGame.Tasks.Task _mudTask;

    /// <summary>
    /// Overlay counters shared by all ghosts: bodies shown falling, and fallen ghosts brought back.
    /// </summary>
    public static int FallenShown, FallenRestored;

    /// <summary>
    /// The dissolve waits MudDelay and then runs for MudTime, 3 seconds in total, and the body is
    /// hidden at 3.3 seconds.
    /// </summary>
    private const float MudDelay = 1f, MudTime = 2f;
    private const float HideAfter = 3.3f;   // a touch over the mud's own sinking

    /// <summary>The peer has gone down (downed crawl or a lost fight). Pin the ghost
    /// where they were, dissolve into the ground, then remove the body until they
    /// are up again - or until the next level.</summary>
    private void UpdateFallen(float now)
    {
        // The first dead frame picks the phase. Without a recorded live pose or while hidden, the
        // ghost goes straight to Gone with no dissolve.
        if (_fallen == FallenPhase.None)
        {
            _fallenAt = now;
            if (!_hasAlivePose || !_visible)
            {
                _fallen = FallenPhase.Gone;
                if (_visible) SetVisible(false);
                return;
            }
            _fallen = FallenPhase.Falling;
            FallenShown++;
            StartMud();
            Log.Info($"[Ghost] {Peer} fell; shown where they fell, then hidden until revived");
        }
        if (_fallen == FallenPhase.Gone) return;

        // Hold the last pose; the far-behind playback stream can still be mid
        // recovery and must not drag the corpse back up or across the level.
        if (Tf != null) { Tf.position = _lastAlivePos; Tf.rotation = _lastAliveRot; }
        // The animator is still driven while falling, from the newest snapshot, even though the
        // position is pinned.
        ApplyAnim(now);

        // A fall at t = 100 is hidden at t = 103.3 and stays Gone until the peer is alive again.
        if (now - _fallenAt >= HideAfter)
        {
            _fallen = FallenPhase.Gone;
            SetVisible(false);
        }
    }

    /// <summary>The game's own downed dissolve, driven by the coroutine Player.Dead
    /// uses when a player loses a fight.</summary>
    private void StartMud()
    {
        // Any previous dissolve is stopped first, so only one task is held in _mudTask.
        StopMud();
        try
        {
            var renderers = PlayerComp?.GetRenderers();
            if (renderers == null) return;
            var data = new ShaderDissolveData
            { DissolveDelayTimer = MudDelay, DissolveTimer = MudTime, StartTimePercent = 0f,
              DissolveUseCurve = Utility.DissolveAnimationCurve };
            // Keeps the returned task so that StopMud can stop it on revive, rebuild or despawn.
            _mudTask = Utility.ShaderBlackWater(data, renderers, null);
        }
        catch (Exception e) { _mudTask = null; Log.Debug("[Ghost] death fade: " + e.Message); }
    }

    private void StopMud()
    {
        // Stops the task only while it is running; exceptions are swallowed because this runs on
        // teardown paths.
        try { if (_mudTask != null && _mudTask.Running) _mudTask.Stop(); } catch { }
        _mudTask = null;
    }

    /// <summary>The peer is standing again: clear the dissolve and show them.</summary>
    private void EndFallen(string why)
    {
        // The dissolve is stopped and the renderers are restored, the live pose is forgotten, and
        // the applier is reset so the clip is rebuilt instead of resumed.
        StopMud();
        try
        {
            var renderers = PlayerComp?.GetRenderers();
            if (renderers != null) Utility.ShaderBlackWaterDisappera(renderers);
        }
        catch (Exception e) { Log.Debug("[Ghost] death fade reset: " + e.Message); }
        _fallen = FallenPhase.None;
        _hasAlivePose = false;
        _applier?.Reset();
        FallenRestored++;
        Log.Info($"[Ghost] {Peer} {why}; shown again");
    }

    private void ResetEquipment()
    {
        StopMud();
        // The generation is bumped before RemoteEquipment resets, so completions from earlier
        // loads carry an outdated generation.
        _equipmentGeneration++;
        _equipment.ResetSpawn();
    }

    private void Interpolate(float now)
    {
        if (Tf == null) return;
        // When the buffer yields no pose, the transform keeps its last value.
        if (!_playback.Read(now, CoopConfig.InterpolationDelay.Value, out var pose)) return;
        Tf.position = new Vector3(pose.X, pose.Y, pose.Z);
        Tf.rotation = Il2CppUtil.Yaw(pose.Yaw);
    }

    private bool _weaponErrorLogged;

    private void ApplyWeaponDrawn()
    {
        if (PlayerComp == null) return;
        // If the ghost's drawn state cannot be read, the frame is skipped; a failed change is
        // warned about only once per ghost.
        bool wantDrawn = (_latest.Flags & PlayerFlags.WeaponDrawn) != 0;
        bool haveDrawn;
        try { haveDrawn = PlayerComp.IsHoldWeapon(); }
        catch { return; }
        if (haveDrawn == wantDrawn) return;
        try
        {
            PlayerComp.HoldWeapon(wantDrawn, true);
            // Holster/draw swaps the body between the reduced one-armed and the
            // full two-armed rigs, so the layer-0 motion clip has to be rebuilt
            // rather than resumed onto a state of the wrong shape.
            _applier?.Reset();
            Log.Debug($"[Ghost] {Peer} weapon drawn -> {wantDrawn}");
        }
        catch (Exception e)
        {
            if (!_weaponErrorLogged) { _weaponErrorLogged = true; Log.Warn($"[Ghost] could not set the weapon state for {Peer}: {e.Message}"); }
        }
    }

    private bool _shieldShown;
    private bool _shieldErrorLogged;
    public static int ShieldsShown;

    public byte ReceivedShieldStage => _latest.ShieldStage;
    public bool ShieldShown => _shieldShown;

    /// <summary>Show the shield only while the synchronized attack/rush holds it.</summary>
    private void ApplyShield()
    {
        if (PlayerComp == null) return;
        // The stage is recorded even when opening fails, so a failing call is not repeated every
        // frame; only a different wanted state tries again.
        bool want = DefensePolicy.ShieldStage(_latest.ShieldStage);
        if (want == _shieldShown) return;
        try
        {
            PlayerComp.OpenShield(want);   // the full client collider lifecycle for a remote player
            _shieldShown = want;
            if (want) ShieldsShown++;
        }
        catch (Exception e)
        {
            _shieldShown = want;            // don't retry every frame
            if (!_shieldErrorLogged) { _shieldErrorLogged = true; Log.Warn($"[Ghost] could not show the shield for {Peer}: {e.Message}"); }
        }
    }

    // ----- motion + enchant glow -------------------------------------------

    private nint _enchantWeapon;
    private bool _enchantErrorLogged;
    public static int EnchantsApplied, EnchantsCleared, EnchantsCorrected;
    private readonly EnchantMirror _enchant = new();

    private void ApplyAnim(float now)
    {
        // The animator is looked up lazily again on each call while none has been found.
        if (_applier == null) { FindAnimator(); if (_applier == null) return; }
        try
        {
            // Layers and parameters always come from the newest snapshot, not from the delayed
            // playback pose.
            _applier.Apply(_latest.Layers, _latest.LayerCount, _latest.Params,
                _latest.ParamCount, hasSample: true, now, false);
        }
        catch (Exception e)
        {
            if (!_animErrorLogged) { _animErrorLogged = true; Log.Warn($"[Ghost] animator apply failed for {Peer}: {e.Message}"); }
        }
    }

    // ----- hittable -------------------------------------------------

    private float _nextHittableCheck;
    private bool _hittableLogged;

    private void KeepHittable(float now)
    {
        // Runs at most once per second, clearing the invincibility flags and the immortal state on
        // the ghost's model.
        if (PlayerComp == null || now < _nextHittableCheck) return;
        _nextHittableCheck = now + 1f;
        try
        {
            var model = PlayerComp._ActorModel;
            if (model != null)
            {
                var common = (CommonModel)model;
                if (common.IsInvincible != null && common.IsInvincible.Value) common.IsInvincible.Value = false;
                if (model.RealInvincible != null && model.RealInvincible.Value) model.RealInvincible.Value = false;
                if (model.BuffInvincible != null && model.BuffInvincible.Value) model.BuffInvincible.Value = false;
            }
        }
        catch (Exception e) { Log.Debug("[Ghost] invincibility reset: " + e.Message); }
        try { if (PlayerComp._Immortal) PlayerComp.SetImmortal(false); } catch { }
        // Logged once per spawn; OnRootDestroyed clears the flag, and Despawn leaves it set.
        if (!_hittableLogged)
        {
            _hittableLogged = true;
            Log.Debug($"[Ghost] {Peer} hittable: invincible={IsInvincible} immortal={IsImmortal} hidden={IsHiddenLocally}");
        }
    }

    public bool IsInvincible
    {
        // The three checks below report false when there is no Player component or the native call
        // throws.
        get { try { return PlayerComp != null && PlayerComp.IsInvincible(); } catch { return false; } }
    }
    public bool IsImmortal
    {
        get { try { return PlayerComp != null && PlayerComp.GetImmortal(); } catch { return false; } }
    }
    public bool IsHiddenLocally
    {
        get { try { return PlayerComp != null && PlayerComp.IsHide(); } catch { return false; } }
    }

    // ----- visibility / lifecycle ------------------------------------------

    private void SetVisible(bool v)
    {
        // _visible is set before SetActive, so a failed activation does not leave the flag behind
        // the request.
        _visible = v;
        try { Root.SetActive(v); }
        catch (Exception e) { Log.Debug("[Ghost] SetActive: " + e.Message); }
        // A ghost that becomes visible after being hidden must not resume a clip
        // that kept playing all the while it was off-screen.
        if (v) _applier?.Reset();
    }

    // ----- hurtboxes - hit exchange --------------

    private readonly List<BaseGetHit> _hurtboxes = new();

    public BaseGetHit HurtboxAt(int index)
    {
        // Returns null for an out-of-range index or a destroyed hurtbox.
        if (index < 0 || index >= _hurtboxes.Count) return null;
        var hb = _hurtboxes[index];
        return Il2CppUtil.Alive(hb) ? hb : null;
    }

    public int HurtboxIndexOf(IntPtr hurtboxPtr)
    {
        // Matches by native pointer in Setup's registration order; returns -1 when no hurtbox
        // matches.
        for (int i = 0; i < _hurtboxes.Count; i++)
            if (_hurtboxes[i].Pointer == hurtboxPtr) return i;
        return -1;
    }

    /// <summary>
    /// True while the object handed to DestroyRoot still exists.
    /// </summary>
    public bool IsZombieAlive =>
        _zombieRoot != null && Il2CppUtil.Alive(_zombieRoot);

    private GameObject _zombieRoot;

    /// <summary>Despawn a ghost whose player left. Idempotent - safe to call more than once.</summary>
    public void Despawn()
    {
        // Calling it again is harmless because DestroyRoot returns at once when Root is already
        // null, and the remaining steps only clear state.
        GhostRegistry.Unregister(this);
        StopMud();
        _fallen = FallenPhase.None;
        _hasAlivePose = false;
        _shieldShown = false;
        DestroyRoot();
        _initialized = false;
        ResetEquipment();
        _hurtboxes.Clear();
        _applier = null;
        Anim = null; PlayerComp = null; Machine = null; Tf = null;
    }

    /// <summary>Last resort when Unity refused to destroy the object.</summary>
    public void ForceDestroyZombie()
    {
        // Acts only on the object remembered by DestroyRoot, and only while it is still alive.
        if (!IsZombieAlive) return;
        Log.Warn($"[Ghost] object of {Peer} still alive after despawn; destroying it directly");
        try { UnityEngine.Object.Destroy(_zombieRoot); }
        catch (Exception e) { Log.Warn("[Ghost] force destroy: " + e.Message); }
    }

    /// <summary>Addressables releases its own tracked instance; Unity destruction is
    /// the fallback for when that path is already gone (level reload).</summary>
    private void DestroyRoot()
    {
        if (Root == null) return;
        // The root is remembered before release, so ForceDestroyZombie can destroy it if it
        // survives.
        _zombieRoot = Root;
        bool released = false;
        try { released = Addressables.ReleaseInstance(Root); }
        catch (Exception e) { Log.Debug("[Ghost] ReleaseInstance threw: " + e.Message); }
        // Unity destruction is used when ReleaseInstance returns false or throws.
        if (!released)
        {
            try { UnityEngine.Object.Destroy(Root); }
            catch (Exception e) { Log.Warn("[Ghost] Destroy failed: " + e.Message); }
        }
        Log.Debug($"[Ghost] despawned {Peer} (addressables release: {released})");
        Root = null;
    }
}
