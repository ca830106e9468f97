using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using AILimitCoop.Net;
using AILimitCoop.Util;
using ArchiveDef;
using GameDef;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using RootMotion.Dynamics;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SenseGame;
using SenseGame.Logic;

namespace AILimitCoop.Game
{
    /// <summary>
    /// A ghost of another player.
    ///
    /// Position is buffered and interpolated: we draw the world as it stood
    /// InterpolationDelay seconds ago, which is what the other player saw back
    /// then.
    /// </summary>
    public sealed partial class RemotePlayer : IRemoteEquipmentLoader
    {
        public readonly Peer Peer;
        public GameObject Root { get; private set; }
        public Player PlayerComp { get; private set; }
        public PlayerMachine Machine { get; private set; }
        public Transform Tf { get; private set; }
        public Animator Anim { get; private set; }

        public const int GhostIdBase = 9000;

        /// <summary>
        /// A single reused instance: OnState copies each message into it, so flags, level, HP and
        /// animation layers always come from the newest message, not from the interpolated pose.
        /// </summary>
        readonly PlayerStateMsg _latest = new PlayerStateMsg();
        /// <summary>
        /// Time-ordered snapshot buffer that Interpolate reads at the configured delay;
        /// PushSnapshot is its only feeder here.
        /// </summary>
        readonly PlayerPlayback _playback = new PlayerPlayback();
        /// <summary>
        /// Hit receivers collected in hierarchy order during Setup; HurtboxAt and HurtboxIndexOf
        /// translate between a list index and a native pointer using this order.
        /// </summary>
        readonly List<BaseGetHit> _hurtboxes = new List<BaseGetHit>();
        AnimatorApplier _applier;
        /// <summary>
        /// The pending Addressables instantiate operation, meaningful only while _spawning is true.
        /// </summary>
        AsyncOperationHandle<GameObject> _handle;
        bool _spawning;
        float _spawnStartedAt;
        /// <summary>
        /// _spawnFailures sets the retry delay in SpawnFailed; _nextSpawnAttempt is the earliest
        /// time TrySpawn may start again.
        /// </summary>
        int _spawnFailures;
        float _nextSpawnAttempt;
        /// <summary>
        /// _latestAt is the local clock at the last OnState, used by Update to treat state older
        /// than 5 seconds as stale.
        /// </summary>
        bool _hasLatest;
        float _latestAt;
        /// <summary>
        /// _initialized is set at the very end of Setup, so a half-built object is never driven;
        /// _visible mirrors the last SetActive request.
        /// </summary>
        bool _initialized;
        bool _visible;
        public bool SpacingHidden;
        public static float AnimTraceUntil;

        // send-pacing statistics, for the diagnostic report.
        const int IntervalWindow = 64;
        /// <summary>
        /// Ring buffers of up to IntervalWindow samples: seconds between send times and metres
        /// moved between consecutive snapshots.
        /// </summary>
        readonly float[] _sendGaps = new float[IntervalWindow];
        readonly float[] _sendSteps = new float[IntervalWindow];
        /// <summary>
        /// _gapHead is the next slot to write and wraps at 64; _gapCount counts filled slots and
        /// stops at 64.
        /// </summary>
        int _gapCount, _gapHead;
        /// <summary>
        /// Negative means no snapshot seen yet, so the first snapshot only seeds _lastSnapSend and
        /// _lastSnapPos.
        /// </summary>
        float _lastSnapSend = -1f;
        Vector3 _lastSnapPos;

        public int InterpLerps => _playback.Lerps;
        public int InterpHoldNewest => _playback.HoldNewest;
        public int InterpHoldOldest => _playback.HoldOldest;
        public float LastLeadSeconds => _playback.LeadSeconds;
        public int SnapshotDepth => _playback.Count;

        public int AnimRestarts => _applier?.Restarts ?? 0;
        // base-layer animation changes and quick flip-backs, as received.
        public int AnimChanges, AnimFlipBacks;
        /// <summary>
        /// The last two distinct base-layer hashes and when the newest arrived, used by
        /// PushSnapshot to detect A to B to A flips.
        /// </summary>
        int _animPrevHash, _animLastHash;
        float _animLastChangeAt;

        /// <summary>
        /// One line per layer: what the ghost is playing, and what was last
        /// applied from the sender.
        /// </summary>
        public string DescribeAnimLayers()
        {
            // One summary line per animator layer, with the received layer's hash, time and weight
            // appended when a state exists for that layer index.
            if (Anim == null) return "ghost has no animator";
            var sb = new StringBuilder();
            try
            {
                var ctrl = Anim.runtimeAnimatorController;
                sb.Append($"ghost ctrl={(ctrl == null ? "none" : ctrl.name)} layers={Anim.layerCount} received={(_hasLatest ? _latest.LayerCount : 0)}");
                for (int l = 0; l < Anim.layerCount; l++)
                {
                    var st = Anim.GetCurrentAnimatorStateInfo(l);
                    string rx = "";
                    if (_hasLatest && l < _latest.LayerCount)
                    {
                        int got = _latest.Layers[l].Hash;
                        bool has = false;
                        // HasState can throw through the interop layer; a throw is reported as
                        // has=False rather than aborting the whole description.
                        try { has = Anim.HasState(l, got); } catch { }
                        rx = $" got={got} t={_latest.Layers[l].NormalizedTime:F2} w={_latest.Layers[l].Weight:F2} has={has}";
                    }
                    sb.Append($" | L{l} plays={st.fullPathHash}/{st.shortNameHash} t={st.normalizedTime:F2} w={Anim.GetLayerWeight(l):F2}{rx}");
                }
            }
            catch (System.Exception e) { sb.Append(" err " + e.Message); }
            return sb.ToString();
        }

        /// <summary>
        /// The weapon and animator section and the puppet section sit in separate try blocks, so a
        /// failing animator read still reports the puppet state.
        /// </summary>
        public string DescribeAnimatorState()
        {
            if (Anim == null) return "ghost has no animator";
            var sb = new StringBuilder();
            try
            {
                // Reads the flag from _latest even before any state arrived; the record is then
                // freshly constructed.
                bool wantDrawn = (_latest.Flags & PlayerFlags.WeaponDrawn) != 0;
                string ghostHolds;
                try { ghostHolds = PlayerComp == null ? "?" : PlayerComp.IsHoldWeapon().ToString(); }
                catch { ghostHolds = "err"; }
                string localHolds;
                try { var lp = GameState.LocalPlayer; localHolds = lp == null ? "?" : lp.IsHoldWeapon().ToString(); }
                catch { localHolds = "err"; }
                sb.Append($"weapon: sender says {wantDrawn}, ghost {ghostHolds}, our own player {localHolds} | ");
                sb.Append($"replicated hash {(_hasLatest && _latest.LayerCount > 0 ? _latest.Layers[0].Hash : 0)} ");
                sb.Append($"gen {(_hasLatest && _latest.LayerCount > 0 ? _latest.Layers[0].Generation : 0)} | ");
                var st = Anim.GetCurrentAnimatorStateInfo(0);
                sb.Append($"animator hash {st.fullPathHash} t {st.normalizedTime:F2} ");
                sb.Append($"speed {Anim.speed:F2} enabled {Anim.enabled} inTransition {Anim.IsInTransition(0)} | ");
            }
            catch (System.Exception e) { sb.Append("animator read failed: " + e.Message + " | "); }
            try
            {
                var pm = PlayerComp?.GetPuppetMaster();
                if (pm == null) sb.Append("no puppet");
                else sb.Append($"puppet state {pm.state} mode {pm.mode} weight {pm.pinWeight:F2}/{pm.muscleWeight:F2}");
            }
            catch (System.Exception e) { sb.Append("puppet read failed: " + e.Message); }
            return sb.ToString();
        }

        /// <summary>
        /// Mean, population standard deviation and maximum over the filled ring slots; slot order
        /// does not matter because every filled slot is summed. Fewer than 4 samples returns early.
        /// </summary>
        public string DescribeSendCadence()
        {
            if (_gapCount < 4) return "not enough samples";
            float gs = 0, ms = 0;
            float gmax = 0, mmax = 0;
            for (int i = 0; i < _gapCount; i++)
            {
                gs += _sendGaps[i]; if (_sendGaps[i] > gmax) gmax = _sendGaps[i];
                ms += _sendSteps[i]; if (_sendSteps[i] > mmax) mmax = _sendSteps[i];
            }
            // Gaps 0.05 and 0.07 s give mean 0.06 (60.0ms) and sd sqrt((0.0001+0.0001)/2)=0.01
            // (10.0ms); steps are metres, so the times 1000 yields millimetres.
            float gavg = gs / _gapCount, mavg = ms / _gapCount;
            float gv = 0, mv = 0;
            for (int i = 0; i < _gapCount; i++)
            {
                gv += (_sendGaps[i] - gavg) * (_sendGaps[i] - gavg);
                mv += (_sendSteps[i] - mavg) * (_sendSteps[i] - mavg);
            }
            float gsd = UnityMath.Sqrt(gv / _gapCount);
            float msd = UnityMath.Sqrt(mv / _gapCount);
            return $"send gap {gavg * 1000:F1}ms sd {gsd * 1000:F1}ms max {gmax * 1000:F1}ms | " +
                   $"move per packet {mavg * 1000:F1}mm sd {msd * 1000:F1}mm max {mmax * 1000:F1}mm | " +
                   $"anim changes {AnimChanges} flip-backs {AnimFlipBacks}";
        }

        /// <summary>
        /// The equipment sequencer receives this object as its loader and a callback that logs its
        /// problems as warnings tagged with the peer id.
        /// </summary>
        public RemotePlayer(Peer peer)
        {
            Peer = peer;
            _equipment = new RemoteEquipment(this, reason => Log.Warn($"[Ghost] peer {Peer.Id} equipment: {reason}"));
        }

        readonly RemoteEquipment _equipment;

        /// <summary>
        /// Captured into each ready callback; ResetEquipment increments it, so a callback from a
        /// load begun before a reset carries an older number than the current one.
        /// </summary>
        int _equipmentGeneration;

        // The visible model goes through the game's own equipment channels.
        void IRemoteEquipmentLoader.InitializeEquipment(PlayerEquipMsg equip, Action completed)
        {
            var local = GameState.LocalPlayer;
            PlayerDefine define = null;
            if (equip.PlayerDefineId != 0) define = GameState.PlayerDefineById(equip.PlayerDefineId);
            if (define == null && local != null) define = local._Define;
            if (define == null) throw new InvalidOperationException("No PlayerDefine available");
            // Negative ids are clamped to 0, which the game receives as no item.
            int weapon = Math.Max(0, equip.WeaponDefineId);
            int reserve = Math.Max(0, equip.ReserveWeaponDefineId);
            int head = Math.Max(0, equip.HeadId), body = Math.Max(0, equip.BodyId), acc = Math.Max(0, equip.AccessoriesId);
            var mainWeapon = MakeWeaponInfo(weapon);
            var reserveWeapon = MakeWeaponInfo(reserve);
            // The player object and generation are captured now, so the callback reports against
            // the object and generation the load started with, even if a respawn replaces
            // PlayerComp meanwhile.
            var initializedPlayer = PlayerComp;
            int generation = _equipmentGeneration;
            // The managed closure is converted to an Il2Cpp Action and kept in _equipmentReady, so
            // the object holds a reference to it until the next load replaces it.
            _equipmentReady = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(() =>
                EquipmentReady(initializedPlayer, generation, completed)));
            PlayerComp.SetInformation(GhostIdBase + Peer.Id, define, mainWeapon, reserveWeapon,
                head, body, acc, _equipmentReady);
            Log.Info($"[Ghost] equipment load started for peer {Peer.Id}: weapon={weapon} reserve={reserve} head={head} body={body} acc={acc}");
        }
        /// <summary>
        /// Runs a single-part change; the game calls _equipmentReady when the part has loaded.
        /// </summary>
        void IRemoteEquipmentLoader.ChangeEquipment(EquipmentPart part, int id, Action completed)
        {
            var player = PlayerComp;
            if (!Il2CppUtil.Alive(player)) throw new InvalidOperationException("Remote player was destroyed");
            int generation = _equipmentGeneration;
            _equipmentReady = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(() =>
                EquipmentReady(player, generation, completed)));
            switch (part) {
            case EquipmentPart.Body: player.ChangeBody(id, _equipmentReady); break;
            case EquipmentPart.Head: player.ChangeHead(id, _equipmentReady); break;
            case EquipmentPart.Accessories:
                // ChangeAccessories takes no callback, so completion is reported straight away
                // with the same generation.
                player.ChangeAccessories(id); EquipmentReady(player, generation, completed); break;
            case EquipmentPart.Weapon:
                player.GetNewWeaponAndChangeCurrent(MakeWeaponInfo(id), _equipmentReady, false); break;
            case EquipmentPart.Reserve:
                player.GetNewWeaponAndChangeReserve(MakeWeaponInfo(id), true, _equipmentReady, false); break;
            }
        }
        /// <summary>
        /// Builds a weapon record for an id. For id 0 UniqueId and SpecialSkillSlot become -1;
        /// otherwise UniqueId is 90000 plus the id, so id 12 gives 90012. A failing
        /// RefreshWeaponDefine is logged and the partly filled record is still returned.
        /// </summary>
        static WeaponInfo MakeWeaponInfo(int defineId)
        {
            defineId = Math.Max(0, defineId);
            var info = new WeaponInfo();
            info.UniqueId = defineId > 0 ? 90000 + defineId : -1;
            info.DefineId = defineId;
            if (defineId == 0) info.SpecialSkillSlot = -1;
            try { info.RefreshWeaponDefine(defineId); }
            catch (Exception e) { Log.Debug("[Ghost] RefreshWeaponDefine: " + e.Message); }
            return info;
        }
        public string Name => Peer.Name;
        public bool IsSpawned => Root != null && _initialized;
        public bool IsVisible => IsSpawned && _visible;
        /// <summary>
        /// Before any state has arrived these read as level -1, zero HP and false flags.
        /// </summary>
        public int LevelId => _hasLatest ? _latest.LevelId : -1;
        public float Hp => _hasLatest ? _latest.Hp : 0;
        public float HpMax => _hasLatest ? _latest.HpMax : 0;
        public bool IsDead => _hasLatest && (_latest.Flags & PlayerFlags.Dead) != 0;
        public bool IsLoading => _hasLatest && (_latest.Flags & PlayerFlags.Loading) != 0;
        public bool ClientSideHits => _hasLatest && (_latest.Flags & PlayerFlags.ClientSideHits) != 0;
        public float LastStateAt => _latestAt;
        public bool HasState => _hasLatest;
        public int HurtboxCount => _hurtboxes.Count;

        public Vector3 Position
        {
            // Uses the drawn transform while the object is shown and alive; otherwise the newest
            // received position, which is not interpolated, or the zero vector with no state at
            // all.
            get
            {
                if (_visible && Il2CppUtil.Alive(Tf)) return Tf.position;
                if (!_hasLatest) return default;
                return Il2CppUtil.MakeVec3(_latest.X, _latest.Y, _latest.Z);
            }
        }

        /// <summary>
        /// Stamps the receive time with the caller's clock, then feeds the same message to the
        /// snapshot statistics and the playback buffer.
        /// </summary>
        public void OnState(PlayerStateMsg s, float now)
        {
            _latest.CopyFrom(s);
            _latestAt = now;
            _hasLatest = true;
            PushSnapshot(s, now);
        }

        /// <summary>
        /// Records pacing statistics, counts base-layer animation changes, then hands the message
        /// to the playback buffer.
        /// </summary>
        void PushSnapshot(PlayerStateMsg s, float now)
        {
            var pose = (s.SendTime, new Vector3(s.X, s.Y, s.Z));
            // A gap is sampled only when send time strictly increases, so duplicated or reordered
            // packets add no zero or negative gaps; the last send time and position are updated
            // either way.
            if (_lastSnapSend >= 0f && pose.Item1 > _lastSnapSend)
            {
                // Previous send at 10.00 at the origin and new send at 10.05 at (0.3, 0, 0.4)
                // store a gap of 0.05 s and a step of 0.5 m.
                _sendGaps[_gapHead] = pose.Item1 - _lastSnapSend;
                _sendSteps[_gapHead] = (pose.Item2 - _lastSnapPos).magnitude;
                _gapHead = (_gapHead + 1) % IntervalWindow;
                if (_gapCount < IntervalWindow) _gapCount++;
            }
            _lastSnapSend = pose.Item1;
            _lastSnapPos = pose.Item2;
            // the base layer's hash changing between received states is what a
            // shot-and-back-to-idle flip looks like, locally or across the wire.
            int h = s.LayerCount > 0 ? s.Layers[0].Hash : 0;
            // Hash 0 means no base layer and is ignored. For A, B, A with B lasting under 0.4 s,
            // this counts two changes and one flip-back.
            if (h != 0 && h != _animLastHash)
            {
                AnimChanges++;
                if (h == _animPrevHash && now - _animLastChangeAt < 0.4f) AnimFlipBacks++;
                _animPrevHash = _animLastHash;
                _animLastHash = h;
                _animLastChangeAt = now;
            }
            _playback.Push(s, now);
        }

        /// <summary>
        /// Equipment messages go to the sequencer, which calls back through the loader methods
        /// above.
        /// </summary>
        public void OnEquip(PlayerEquipMsg e) => _equipment.Receive(e);

        // The game destroyed the ghost's object (level reload or death);
        // forget it so the next update rebuilds it.
        void OnRootDestroyed()
        {
            Log.Info($"[Ghost] object of {Peer} was destroyed by the game (level reload or death); rebuilding it");
            StopMud();
            _fallen = FallenPhase.None;
            _hasAlivePose = false;
            _shieldShown = false;
            GhostRegistry.Unregister(this);
            Root = null;
            Tf = null;
            PlayerComp = null;
            Machine = null;
            Anim = null;
            _applier = null;
            _hurtboxes.Clear();
            _initialized = false;
            // Increments the equipment generation, so callbacks still pending from the destroyed
            // object no longer carry the current number.
            ResetEquipment();
            _visible = false;
            _spawning = false;
            _hittableLogged = false;
            _nextSpawnAttempt = 0;
            _zombieRoot = null;
        }

        /// <summary>
        /// Per-frame driver. The order matters: detect a destroyed object, decide visibility,
        /// spawn, handle a fall, interpolate, remember the live pose, tick equipment, apply
        /// visuals, keep the object hittable.
        /// </summary>
        public void Update(float now, int localLevelId, bool localLoading, Transform holder)
        {
            if (Root != null && !Il2CppUtil.Alive(Root)) OnRootDestroyed();

            bool wantVisible = _hasLatest
                && localLevelId >= 0
                && !localLoading
                && _latest.LevelId == localLevelId
                && (_latest.Flags & PlayerFlags.Loading) == 0
                && now - _latestAt < 5.0f
                && !SpacingHidden;

            if (!wantVisible)
            {
                // Hiding deactivates the object but keeps it, and the early return also skips
                // spawning.
                if (Root != null && _visible) SetVisible(false);
                return;
            }

            if (Root == null)
            {
                // With equipment replication on, spawning waits until an equipment message has
                // arrived.
                if (CoopConfig.GhostEquipment.Value && !_equipment.HasEquipment) return;
                TrySpawn(now, holder);
                // Spawning spans several frames; nothing is driven until TrySpawn has assigned
                // Root and Setup has completed.
                if (Root == null) return;
            }
            if (!_initialized) return;

            // a dead player stays where they fell for a moment rather than
            // blinking out.
            if (IsDead && CoopConfig.ShowFallenPlayers.Value)
            {
                // While dead, UpdateFallen replaces the normal drive, so interpolation and
                // equipment stop.
                UpdateFallen(now);
                return;
            }
            if (_fallen != FallenPhase.None) EndFallen("alive again");

            if (!_visible) SetVisible(true);
            Interpolate(now);
            if (TraceUntil > now && Tf != null) TraceFrame(now);
            // The pose is recorded after interpolation, giving UpdateFallen a spot to freeze at
            // when a death flag arrives.
            if (Tf != null) { _lastAlivePos = Tf.position; _lastAliveRot = Tf.rotation; _hasAlivePose = true; }

            if (PlayerComp != null && CoopConfig.GhostEquipment.Value) _equipment.Tick(now);
            // With equipment on and a Player present, visuals wait for Ready; while a change is
            // Busy, weapon, enchant and shield are skipped but animation still runs.
            if (!CoopConfig.GhostEquipment.Value || PlayerComp == null || _equipment.Ready)
            {
                if (!_equipment.Busy) { ApplyWeaponDrawn(); ApplyEnchant(now); ApplyShield(); }
                ApplyAnim(now);
            }
            KeepHittable(now);
        }

        // ---- trace (diagnostic) ---------------------------------------------
        public static float TraceUntil;
        Vector3 _tracePos;
        int _traceFrame = -1;

        /// <summary>
        /// Logs how far the object moved since the previous traced frame, in cm and m/s; with the
        /// previous trace at frame 100 and this one at 103, skipped is 2.
        /// </summary>
        void TraceFrame(float now)
        {
            var p = Tf.position;
            int f = Time.frameCount;
            float step = _traceFrame >= 0 ? (p - _tracePos).magnitude : 0;
            Log.Info($"[Ghost trace] peer {Peer.Id} frame={f} dt={Time.unscaledDeltaTime * 1000:F1}ms step={step * 100:F1}cm " +
                $"speed={(Time.unscaledDeltaTime > 0 ? step / Time.unscaledDeltaTime : 0):F2}m/s " +
                $"skipped={(_traceFrame >= 0 ? f - _traceFrame - 1 : 0)}");
            _tracePos = p;
            _traceFrame = f;
        }

        // ---- spawning --------------------------------------------------------
        void TrySpawn(float now, Transform holder)
        {
            if (!_spawning)
            {
                if (now < _nextSpawnAttempt || holder == null) return;
                BeginSpawn(holder, now);
                return;
            }
            try
            {
                if (!_handle.IsDone)
                {
                    if (now - _spawnStartedAt > 30f) SpawnFailed(now, "timed out");
                    return;
                }
                if (_handle.Status != AsyncOperationStatus.Succeeded || _handle.Result == null)
                {
                    SpawnFailed(now, "Addressables status " + _handle.Status.ToString());
                    return;
                }
                // _spawning is cleared before Setup, so an exception in Setup goes through
                // DestroyRoot and SpawnFailed rather than polling the handle again.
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
        }

        void BeginSpawn(Transform holder, float now)
        {
            string key = GameState.PlayerPrefabKey(GameState.LocalPlayer);
            Log.Info($"[Ghost] Spawning ghost for {Peer} from '{key}'");
            try
            {
                // Instantiated under the holder in local space; Setup later unparents it and
                // places it in world space.
                _handle = Addressables.InstantiateAsync(Il2CppUtil.StringKey(key), holder,
                    instantiateInWorldSpace: false, trackHandle: true);
                _spawning = true;
                _spawnStartedAt = now;
            }
            catch (Exception e)
            {
                Log.Error("[Ghost] InstantiateAsync", e);
                SpawnFailed(now, e.Message);
            }
        }

        /// <summary>
        /// Backoff grows 5 s per failure up to 60 s: first failure 5 s, second 10 s, twelfth or
        /// later 60 s.
        /// </summary>
        void SpawnFailed(float now, string why)
        {
            _spawning = false;
            _spawnFailures++;
            _nextSpawnAttempt = now + UnityMath.Min(60f, 5f * _spawnFailures);
            Log.Warn($"[Ghost] Ghost spawn for {Peer} failed ({why}); retry in {_nextSpawnAttempt - now:F0}s");
        }

        void Setup()
        {
            Root.name = $"CoopGhost_{Peer.Id}_{Peer.Name}";
            Tf = Root.transform;
            // Each component is looked up on the root first, then in children, inactive ones
            // included.
            PlayerComp = Root.GetComponent<Player>();
            if (PlayerComp == null) PlayerComp = Root.GetComponentInChildren<Player>(true);
            Machine = Root.GetComponent<PlayerMachine>();
            if (Machine == null) Machine = Root.GetComponentInChildren<PlayerMachine>(true);

            // with equipment on, the ghost gets its own Player and machine when
            // the bundle lacks them.
            if (CoopConfig.GhostEquipment.Value)
            {
                try
                {
                    // AddComponent failures are caught, leaving a model with no Player logic that
                    // is still positioned and animated if an Animator is found.
                    if (PlayerComp == null) { PlayerComp = Root.AddComponent<Player>(); Log.Debug("[Ghost] added Player component"); }
                    if (PlayerComp != null && Machine == null)
                    {
                        Machine = Root.GetComponent<PlayerMachine>();
                        if (Machine == null) { Machine = Root.AddComponent<PlayerMachine>(); Log.Debug("[Ghost] added PlayerMachine component"); }
                    }
                }
                catch (Exception e) { Log.Warn("[Ghost] adding Player components failed; ghost will be a bare model: " + e.Message); }
            }
            if (PlayerComp != null) GhostRegistry.RegisterPlayer(PlayerComp.Pointer, this);
            if (Machine != null) GhostRegistry.RegisterMachine(Machine.Pointer, this);

            int ccDisabled = 0, puppetDisabled = 0, rbKinematic = 0;
            try
            {
                // CharacterControllers follow the GhostCollision setting; the counter counts every
                // controller touched, enabled or not.
                foreach (var cc in Il2CppUtil.Each(Root.GetComponentsInChildren<CharacterController>(true)))
                {
                    cc.enabled = CoopConfig.GhostCollision.Value;
                    ccDisabled++;
                }
            }
            catch (Exception e) { Log.Debug("[Ghost] CharacterController: " + e.Message); }

            try
            {
                foreach (var pm in Il2CppUtil.Each(Root.GetComponentsInChildren<PuppetMaster>(true)))
                {
                    // PuppetMaster and rigidbodies are switched off or made kinematic without
                    // collisions, so only transform writes from Interpolate move the model.
                    pm.enabled = false;
                    puppetDisabled++;
                }
            }
            catch (Exception e) { Log.Debug("[Ghost] PuppetMaster: " + e.Message); }

            try
            {
                foreach (var rb in Il2CppUtil.Each(Root.GetComponentsInChildren<Rigidbody>(true)))
                {
                    rb.isKinematic = true;
                    rb.detectCollisions = false;
                    rbKinematic++;
                }
            }
            catch (Exception e) { Log.Debug("[Ghost] Rigidbody: " + e.Message); }

            try
            {
                foreach (var hb in Il2CppUtil.Each(Root.GetComponentsInChildren<BaseGetHit>(true)))
                {
                    // List order here defines the indices HurtboxAt and HurtboxIndexOf use.
                    _hurtboxes.Add(hb);
                    GhostRegistry.RegisterHurtbox(hb.Pointer, this);
                }
            }
            catch (Exception e) { Log.Debug("[Ghost] hurtboxes: " + e.Message); }

            var start = _hasLatest ? new Vector3(_latest.X, _latest.Y, _latest.Z) : Vector3.zero;
            // Unparented without keeping world position, then placed at the newest received
            // position with yaw only; with no state it starts at the origin facing yaw 0.
            Tf.SetParent(null, false);
            Tf.position = start;
            Tf.rotation = Quaternion.Euler(0, _hasLatest ? _latest.Yaw : 0, 0);

            Root.SetActive(true);

            if (PlayerComp != null)
            {
                IActor actor = null;
                try { actor = PlayerComp.Cast<IActor>(); }
                catch (Exception e) { Log.Debug("[Ghost] Player->IActor cast: " + e.Message); }
                if (actor != null)
                    foreach (var hb in _hurtboxes)
                        try { hb.SetOwner(actor); }
                        catch (Exception e) { Log.Debug("[Ghost] SetOwner: " + e.Message); }
            }

            FindAnimator();

            _initialized = true;
            _visible = true;
            Log.Msg($"[Ghost] Ghost ready for {Peer}: player={PlayerComp != null} machine={Machine != null} anim={Anim != null} " +
                $"hurtboxes={_hurtboxes.Count} cc={ccDisabled} puppet={puppetDisabled} rb={rbKinematic}");
            // more than one machine in the bundle, and which one Player drives
            try
            {
                int n = 0;
                foreach (var m in Il2CppUtil.Each(Root.GetComponentsInChildren<PlayerMachine>(true)))
                {
                    n++;
                    if (m != null && !GhostRegistry.IsGhostMachine(m.Pointer))
                    {
                        GhostRegistry.RegisterMachine(m.Pointer, this);
                        Log.Debug($"[Ghost] registered extra PlayerMachine {m.Pointer.ToInt64():X}");
                    }
                }
                var inPlayer = PlayerComp?.Machine;
                Log.Debug($"[Ghost] machines on ghost: {n}; ours {(Machine == null ? "null" : Machine.Pointer.ToInt64().ToString("X"))}, " +
                    $"Player.Machine {(inPlayer == null ? "null" : inPlayer.Pointer.ToInt64().ToString("X"))}");

                // when Player brings a machine of its own it may drive that one,
                // not the one we found first - keep the static in step with what
                // Player.Update will actually use.
                if (inPlayer != null && !GhostRegistry.IsGhostMachine(inPlayer.Pointer))
                {
                    GhostRegistry.RegisterMachine(inPlayer.Pointer, this);
                    Machine = inPlayer;
                }
            }
            catch (Exception e) { Log.Debug("[Ghost] machine check: " + e.Message); }
            // Dumps the hierarchy only when verbose logging is on.
            if (Log.Verbose) Log.Debug("[Ghost] hierarchy:\n" + Il2CppUtil.DescribeHierarchy(Root, 2, 40));
        }

        /// <summary>
        /// Prefers the Player's own animator and falls back to the first in the hierarchy. Root
        /// motion is turned off so only interpolation moves the transform, and the applier's
        /// smoothing and cross-fade come from config.
        /// </summary>
        void FindAnimator()
        {
            try
            {
                Animator a = PlayerComp != null ? PlayerComp._Animator : null;
                if (!Il2CppUtil.Alive(a)) a = Root.GetComponentInChildren<Animator>(true);
                if (Il2CppUtil.Alive(a))
                {
                    Anim = a;
                    Anim.applyRootMotion = false;
                    _applier = new AnimatorApplier(Anim) { ParamSmoothTime = CoopConfig.GhostAnimSmoothing.Value, CrossFadeSeconds = CoopConfig.GhostAnimCrossFade.Value, DriftThreshold = 0.35f, CorrectPlayhead = false };
                }
            }
            catch (Exception e) { Log.Debug("[Ghost] FindAnimator: " + e.Message); }
        }


        // ---- equipment -------------------------------------------------------
        Il2CppSystem.Action _equipmentReady;

        /// <summary>
        /// Stops any death fade, bumps the generation and tells the sequencer a new object will
        /// need equipment again.
        /// </summary>
        void ResetEquipment()
        {
            StopMud();
            _equipmentGeneration++;
            _equipment.ResetSpawn();
        }

        // ---- fallen ----------------------------------------------------------
        enum FallenPhase { None, Falling, Gone }
        /// <summary>
        /// None to Falling to Gone, or straight from None to Gone; EndFallen returns it to None.
        /// </summary>
        FallenPhase _fallen;
        float _fallenAt;
        Vector3 _lastAlivePos;
        Quaternion _lastAliveRot;
        bool _hasAlivePose;
        SenseGame.Tasks.Task _mudTask;
        public static int FallenShown, FallenRestored;

        // the same mud-and-disappear the game gives a player's own death, on the
        // ghost after it.
        const float MudDelay = 1.0f, MudTime = 2.0f, HideAfter = 3.3f;

        /// <summary>
        /// On the first dead frame it chooses a phase. With no recorded live pose or already
        /// hidden, it goes straight to Gone. Falling pins the object to its last live pose while
        /// animation keeps playing; a fall at 20.0 hides it at 23.3. Gone persists until Update
        /// sees the player alive and calls EndFallen.
        /// </summary>
        void UpdateFallen(float now)
        {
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
            if (Tf != null)
            {
                Tf.position = _lastAlivePos;
                Tf.rotation = _lastAliveRot;
            }
            ApplyAnim(now);
            if (now - _fallenAt >= HideAfter)
            {
                _fallen = FallenPhase.Gone;
                SetVisible(false);
            }
        }

        /// <summary>
        /// Stops any earlier fade first. With no renderers or a throwing effect call, _mudTask
        /// stays null and only the hide step of the fall remains.
        /// </summary>
        void StartMud()
        {
            StopMud();
            try
            {
                var renderers = PlayerComp?.GetRenderers();
                if (renderers == null) return;
                var dissolve = new ShaderDissolveData
                {
                    DissolveDelayTimer = MudDelay,
                    DissolveTimer = MudTime,
                    StartTimePercent = 0f,
                    DissolveUseCurve = Utility.DissolveAnimationCurve
                };
                _mudTask = Utility.ShaderBlackWater(dissolve, renderers, null);
            }
            catch (Exception e)
            {
                _mudTask = null;
                Log.Debug("[Ghost] death fade: " + e.Message);
            }
        }

        void StopMud()
        {
            // Stop may throw through interop; the task is dropped either way.
            try { if (_mudTask != null && _mudTask.Running) _mudTask.Stop(); }
            catch { }
            _mudTask = null;
        }

        /// <summary>
        /// Reverses the dissolve on the renderers, clears the live pose so a fresh one is recorded,
        /// and resets the animator applier so the next apply starts clean.
        /// </summary>
        void EndFallen(string why)
        {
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

        /// <summary>
        /// Tracks lift-car riding, for LiftCars.DrawHeight and RideBehind.
        /// </summary>
        readonly RideFollower _ride = new RideFollower();

        /// <summary>
        /// How far the drawn rider trails the draw.
        /// </summary>
        public float RideBehind => _rideCar == null || !_ride.Aboard ? 0 : _ride.Behind;

        LiftCars.Car _rideCar;

        /// <summary>
        /// The configured interpolation delay as adjusted by the playback buffer's jitter estimate.
        /// </summary>
        public float DrawDelay(float now) => _playback.Jitter.Delay(CoopConfig.InterpolationDelay.Value, now);

        /// <summary>
        /// Leaves the transform as it is when the buffer yields no pose for this time.
        /// </summary>
        void Interpolate(float now)
        {
            if (Tf == null) return;
            PlayerPlayback.Pose pose;
            if (!_playback.Read(now, CoopConfig.InterpolationDelay.Value, out pose)) return;

            // A rider in a lift car is drawn where the car is by the draw-delayed
            // clock the draw is on.
            float drawY = LiftCars.DrawHeight(_ride, ref _rideCar, pose.X, pose.Y, pose.Z,
                DrawDelay(now), now);

            Tf.position = Il2CppUtil.MakeVec3(pose.X, drawY, pose.Z);
            Tf.rotation = Il2CppUtil.Yaw(pose.Yaw);
        }

        // what we last applied, so the setter runs only on a change
        bool _weaponErrorLogged;
        bool _shieldShown;
        bool _shieldErrorLogged;
        public static int ShieldsShown;

        /// <summary>
        /// The ghost's own shield, from what arrived.
        /// </summary>
        void ApplyShield()
        {
            if (PlayerComp == null) return;
            bool wanted = DefensePolicy.ShieldStage(_latest.ShieldStage);
            if (wanted == _shieldShown) return;
            try
            {
                PlayerComp.OpenShield(wanted);
                _shieldShown = wanted;
                if (wanted) ShieldsShown++;
            }
            catch (Exception e)
            {
                _shieldShown = wanted;        // a game that refuses would otherwise retry every frame
                if (!_shieldErrorLogged) { _shieldErrorLogged = true; Log.Warn($"[Ghost] could not show the shield for {Peer}: {e.Message}"); }
            }
        }

        public byte ReceivedShieldStage => _latest.ShieldStage;
        public bool ShieldShown => _shieldShown;

        /// <summary>
        /// Compares against the game's actual hold state every frame rather than a cached value; a
        /// throw from IsHoldWeapon skips this frame. After a change the applier is reset so
        /// animation is reapplied on the new stance.
        /// </summary>
        void ApplyWeaponDrawn()
        {
            if (PlayerComp == null) return;
            bool want = (_latest.Flags & PlayerFlags.WeaponDrawn) != 0;
            bool have;
            try { have = PlayerComp.IsHoldWeapon(); }
            catch { return; }
            if (have == want) return;
            try
            {
                PlayerComp.HoldWeapon(want, true);
                _applier?.Reset();
                Log.Debug($"[Ghost] {Peer} weapon drawn -> {want}");
            }
            catch (Exception e)
            {
                if (!_weaponErrorLogged) { _weaponErrorLogged = true; Log.Warn($"[Ghost] could not set the weapon state for {Peer}: {e.Message}"); }
            }
        }

        // ---- enchant ---------------------------------------------------------
        readonly EnchantMirror _enchant = new EnchantMirror();
        /// <summary>
        /// Enchant mirroring state and counters, read by code outside these methods.
        /// </summary>
        nint _enchantWeapon;
        bool _enchantErrorLogged;
        public static int EnchantsApplied, EnchantsCleared, EnchantsCorrected;

        void ApplyAnim(float now)
        {
            if (_applier == null) { FindAnimator(); if (_applier == null) return; }
            try
            {
                _applier.Apply(_latest.Layers, _latest.LayerCount, _latest.Params, _latest.ParamCount,
                    withWeight: true, now: now, terminal: false);
                if (AnimTraceUntil > now && _latest.LayerCount > 1 && Anim != null)
                {
                    var l1 = Anim.GetCurrentAnimatorStateInfo(1);
                    Log.Info($"[Anim trace] peer {Peer.Id} f={Time.frameCount} got L1 {_latest.Layers[1].Hash} t={_latest.Layers[1].NormalizedTime:F2} w={_latest.Layers[1].Weight:F2} " +
                        $"| plays {l1.fullPathHash} t={l1.normalizedTime:F2} w={Anim.GetLayerWeight(1):F2}");
                }
            }
            catch (Exception e)
            {
                if (!_animErrorLogged) { _animErrorLogged = true; Log.Warn($"[Ghost] animator apply failed for {Peer}: {e.Message}"); }
            }
        }
        bool _animErrorLogged;

        // ---- hits ------------------------------------------------------------
        float _nextHittableCheck;

        // Once a second the ghost's invincibility and immortality are cleared,
        // so local attacks can land on it.
        void KeepHittable(float now)
        {
            // Throttled to once a second. The three invincibility flags and immortality are
            // cleared whenever set; the state is logged once per spawned object.
            if (PlayerComp == null || now < _nextHittableCheck) return;
            _nextHittableCheck = now + 1.0f;
            try
            {
                var model = PlayerComp._ActorModel;
                if (model != null)
                {
                    // The model is viewed as its CommonModel base to reach IsInvincible.
                    CommonModel common = model;
                    if (common.IsInvincible != null && common.IsInvincible.Value) common.IsInvincible.Value = false;
                    if (model.RealInvincible != null && model.RealInvincible.Value) model.RealInvincible.Value = false;
                    if (model.BuffInvincible != null && model.BuffInvincible.Value) model.BuffInvincible.Value = false;
                }
            }
            catch (Exception e) { Log.Debug("[Ghost] invincibility reset: " + e.Message); }
            try { if (PlayerComp._Immortal) PlayerComp.SetImmortal(false); }
            catch { }
            if (!_hittableLogged)
            {
                _hittableLogged = true;
                Log.Debug($"[Ghost] {Peer} hittable: invincible={IsInvincible} immortal={IsImmortal} hidden={IsHiddenLocally}");
            }
        }
        bool _hittableLogged;

        /// <summary>
        /// Each query reads as false when there is no Player or the call throws.
        /// </summary>
        public bool IsInvincible { get { try { return PlayerComp != null && PlayerComp.IsInvincible(); } catch { return false; } } }
        public bool IsImmortal { get { try { return PlayerComp != null && PlayerComp.GetImmortal(); } catch { return false; } } }
        public bool IsHiddenLocally { get { try { return PlayerComp != null && PlayerComp.IsHide(); } catch { return false; } } }

        // ---- visibility and despawn ------------------------------------------
        GameObject _zombieRoot;

        /// <summary>
        /// _visible is set before SetActive, so a failing SetActive still records the request;
        /// showing also resets the applier so animation restarts from received state.
        /// </summary>
        void SetVisible(bool v)
        {
            _visible = v;
            try { Root.SetActive(v); }
            catch (Exception e) { Log.Debug("[Ghost] SetActive: " + e.Message); }
            if (v) _applier?.Reset();
        }

        /// <summary>
        /// The hurtbox at <paramref name="index"/> (in the ghost model's own
        /// hierarchy order), or null if the ghost is gone.
        /// </summary>
        public BaseGetHit HurtboxAt(int index)
        {
            // Out-of-range index or a destroyed hurtbox yields null.
            if (index < 0 || index >= _hurtboxes.Count) return null;
            var hb = _hurtboxes[index];
            return Il2CppUtil.Alive(hb) ? hb : null;
        }

        public int HurtboxIndexOf(nint hurtboxPtr)
        {
            for (int i = 0; i < _hurtboxes.Count; i++)
                if (_hurtboxes[i].Pointer == hurtboxPtr) return i;
            return -1;
        }

        /// <summary>
        /// True while an object released by DestroyRoot still exists.
        /// </summary>
        public bool IsZombieAlive => _zombieRoot != null && Il2CppUtil.Alive(_zombieRoot);

        /// <summary>
        /// Unlike OnRootDestroyed, this releases the object itself and clears registry entries
        /// first.
        /// </summary>
        public void Despawn()
        {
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
            Anim = null;
            PlayerComp = null;
            Machine = null;
            Tf = null;
        }

        /// <summary>
        /// Belt-and-braces for the leftover-ghost problem: if a poll still finds
        /// the root alive a while after we released it, destroy it directly.
        /// </summary>
        public void ForceDestroyZombie()
        {
            // Acts only on the object DestroyRoot remembered.
            if (!IsZombieAlive) return;
            Log.Warn($"[Ghost] object of {Peer} still alive after despawn; destroying it directly");
            try { UnityEngine.Object.Destroy(_zombieRoot); }
            catch (Exception e) { Log.Warn("[Ghost] force destroy: " + e.Message); }
        }

        /// <summary>
        /// Keeps the object in _zombieRoot for ForceDestroyZombie, tries
        /// Addressables.ReleaseInstance, and falls back to Object.Destroy when that returns false
        /// or throws.
        /// </summary>
        void DestroyRoot()
        {
            if (Root == null) return;
            _zombieRoot = Root;
            bool released = false;
            try { released = Addressables.ReleaseInstance(Root); }
            catch (Exception e) { Log.Debug("[Ghost] ReleaseInstance threw: " + e.Message); }
            if (!released)
            {
                try { UnityEngine.Object.Destroy(Root); }
                catch (Exception e) { Log.Warn("[Ghost] Destroy failed: " + e.Message); }
            }
            Log.Debug($"[Ghost] despawned {Peer} (addressables release: {released})");
            Root = null;
        }
    }
}
