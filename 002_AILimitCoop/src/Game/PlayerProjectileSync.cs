/*
 * Streams the local player's projectiles to the other peers and replays the peers' projectiles as
 * inert copies. OnBulletStart or OnBulletStage registers a local shot and sends a Start message
 * carrying the pool address. Tick then sends its pose at a fixed rate until the object dies,
 * changes or times out, and then sends End. Receive builds one Mirror per (peer, id) from those
 * messages. TickMirrors spawns each copy from the address pool, strips its colliders and
 * projectile logic, and moves it along the buffered track. It removes the copy again and restores
 * the object as it came.
 */
using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game
{
    // Shared player shots, addressed by their effect pool address. The shooting peer announces each of its projectiles with that address, sends its pose about fifteen times a second and tells when it ends; the other peers spawn a copy from the same pool with colliders and projectile logic switched off, and move it along the received track a little behind real time.
    public sealed partial class PlayerProjectileSync
    {
        /// <summary>
        /// Minimum gap between Move messages for one shot; TickOutgoing skips sends until NextSend
        /// is reached.
        /// </summary>
        const float SendInterval = 1f / 15f;            // ~15 Hz
        /// <summary>
        /// A local shot is streamed for at most this many seconds after StartedAt; then End is sent
        /// even if the object is still alive.
        /// </summary>
        const float MaxLife = 12f;
        /// <summary>
        /// Copies are shown this far behind the sender's clock, so the track usually already holds
        /// a later sample to move toward.
        /// </summary>
        const float PresentationDelay = 0.12f;
        /// <summary>
        /// A copy whose track is finished is still kept this long after it first appeared, so very
        /// short shots are seen.
        /// </summary>
        const float MinVisibleSeconds = 0.2f;
        /// <summary>
        /// Caps on shots streamed at once and copies held at once; a new shot or Start past the cap
        /// only increments Dropped.
        /// </summary>
        const int MaxOutgoing = 24, MaxMirrors = 48;
        /// <summary>
        /// For this long after a copy appears, PrepareCopy runs on every tick; after that it runs
        /// every PrepareInterval.
        /// </summary>
        const float PrepareEveryFrameSeconds = 0.5f;
        const float PrepareInterval = 0.25f;

        readonly CoopRuntime _rt;
        /// <summary>
        /// Per-sender projectile id, pre-incremented, so the first id sent is 1; receivers key on
        /// (peer, id), so ids only need to be unique per sender.
        /// </summary>
        int _nextId;
        /// <summary>
        /// Set by the first Fail call so that only one warning is logged, whatever fails
        /// afterwards.
        /// </summary>
        bool _failed;
        /// <summary>
        /// Makes OnSpawned log the details of only the first mirrored copy.
        /// </summary>
        bool _describedSpawn;

        /// <summary>
        /// Diagnostic counters shown by Describe; nothing in this class resets them.
        /// </summary>
        public int Sent, Mirrored, UnknownAddress, Dropped, Brief, Inactive, Early, Continued, ReplacedEffects;

        sealed class Outgoing
        {
            public int Id;
            public Bullets.BulletFactory Factory;
            public GameObject Object;
            public float StartedAt;
            public float NextSend;
        }

        readonly List<Outgoing> _outgoing = new List<Outgoing>();

        sealed class Mirror
        {
            public byte Peer;
            public int Id;
            public string Address;
            /// <summary>
            /// Timed samples from the sender's clock; Start, Move and End messages feed it, and
            /// TickMirrors reads poses from it.
            /// </summary>
            public readonly ProjectileTrack Track = new ProjectileTrack();
            /// <summary>
            /// AnchorRemote is the sender time of the Start message and AnchorLocal is the local
            /// time it arrived; together they map local time onto the sender's clock.
            /// </summary>
            public float AnchorRemote;
            public float AnchorLocal;
            /// <summary>
            /// Requested is set once a spawn was asked of the pool; Gone tells a late pool callback
            /// to hand its object straight back.
            /// </summary>
            public bool Requested, Gone;
            public float RequestedAt, ShownAt, NextPrepare;
            public GameObject Object;
            public Il2CppSystem.Action<GameObject, Il2CppSystem.Object> Callback;
            /// <summary>
            /// Every component whose state this class changed, so Release can undo exactly those
            /// changes.
            /// </summary>
            public readonly List<Collider> DisabledColliders = new List<Collider>();
            public readonly List<Behaviour> DisabledBehaviours = new List<Behaviour>();
            public readonly List<Renderer> EnabledRenderers = new List<Renderer>();
        }

        readonly Dictionary<(byte, int), Mirror> _mirrors = new Dictionary<(byte, int), Mirror>();
        /// <summary>
        /// Keys collected during TickMirrors and removed after the loop, because the dictionary
        /// cannot change while it is enumerated.
        /// </summary>
        readonly List<(byte, int)> _scratch = new List<(byte, int)>();

        public PlayerProjectileSync(CoopRuntime rt)
        {
            _rt = rt;
            rt.Session.OnPlayerProjectile += Receive;
            // A finished session releases every copy and forgets every local shot.
            rt.Session.OnSessionEnded += (_) => Clear();
        }

        /// <summary>
        /// Sync only runs while it is switched on in the config, a game is active and the session
        /// is connected.
        /// </summary>
        bool Enabled => CoopConfig.SyncPlayerProjectiles.Value && _rt.GameActive && _rt.Session.IsConnected;

        public string Describe()
            => $"playerShots(sent={Sent} early={Early} continued={Continued} mirrored={Mirrored} brief={Brief} inactive={Inactive} " +
               $"flying={_outgoing.Count} copies={_mirrors.Count} replacedEffects={ReplacedEffects} " +
               $"unknownAddress={UnknownAddress} dropped={Dropped})";

        public void OnBulletStart(Bullets.BulletFactory factory, Player owner)
        {
            try
            {
                if (!Enabled || factory == null || owner == null) return;
                if (GhostRegistry.IsGhostPlayer(owner.Pointer) || !GameState.IsLocalPlayer(owner)) return;
                var go = factory._BulletObject_k__BackingField;
                // The factory's current bullet object is the thing streamed; without a live one
                // there is nothing to track.
                if (!Il2CppUtil.Alive(go)) return;
                // The same object from the same factory is already being streamed.
                if (IsStreaming(factory.Pointer, go.Pointer)) { Continued++; return; }
                if (_outgoing.Count >= MaxOutgoing) { Dropped++; return; }
                // Without a pool address the other peer has nothing to spawn.
                var address = _rt.EnemyFx.PoolAddressOf(go);
                if (string.IsNullOrEmpty(address)) { UnknownAddress++; return; }
                var now = Time.realtimeSinceStartup;
                // The first Move is due one interval after Start, because Start already carries
                // the starting pose.
                var o = new Outgoing { Id = ++_nextId, Factory = factory, Object = go, StartedAt = now, NextSend = now + SendInterval };
                _outgoing.Add(o);
                Send(o, ProjectilePhase.Start, address);
                Sent++;
            }
            catch (Exception ex) { Fail("capture", ex); }
        }

        public bool IsOutgoing(IntPtr ptr)
            => ptr != IntPtr.Zero && _outgoing.Exists(o => o.Object != null && o.Object.Pointer == ptr);

        /// <summary>
        /// Stage hook that can register a shot before OnBulletStart fires for it; Early counts the
        /// shots that were actually registered here.
        /// </summary>
        public void OnBulletStage(Bullets.BulletFactory factory)
        {
            if (!Enabled || factory == null) return;
            Player owner = null;
            // The owner cast may throw or return null; either way the shot is not streamed.
            try { owner = factory.__Owner_k__BackingField?.TryCast<Player>(); }
            catch { }
            if (owner == null) return;
            var before = Sent;
            OnBulletStart(factory, owner);
            // Comparing Sent before and after shows whether this call registered the shot, as
            // opposed to a duplicate, cap or missing address.
            if (Sent != before) Early++;
        }

        /// <summary>
        /// Matches on both the factory and the object pointer, because a pooled object may be
        /// reused by another factory.
        /// </summary>
        bool IsStreaming(IntPtr factory, IntPtr go)
            => _outgoing.Exists(o => o.Object != null && o.Object.Pointer == go &&
                                    o.Factory != null && o.Factory.Pointer == factory);

        public void Tick(float now)
        {
            // Both halves only run when they have entries, which keeps Tick cheap when nothing is
            // in flight.
            if (_outgoing.Count > 0) TickOutgoing(now);
            if (_mirrors.Count > 0) TickMirrors(now);
        }

        void TickOutgoing(float now)
        {
            // Walking backwards lets RemoveAt drop ended shots without skipping the next entry.
            for (int i = _outgoing.Count - 1; i >= 0; i--)
            {
                var o = _outgoing[i];
                bool alive;
                // A shot ends when sync is off, the object is destroyed or inactive, MaxLife has
                // passed, or the factory now points at a different object; any exception while
                // checking also counts as ended.
                try { alive = Enabled && Il2CppUtil.Alive(o.Object) && o.Object.activeInHierarchy && now - o.StartedAt < MaxLife && o.Factory._BulletObject_k__BackingField != null && o.Factory._BulletObject_k__BackingField.Pointer == o.Object.Pointer; }
                catch { alive = false; }
                if (!alive)
                {
                    Send(o, ProjectilePhase.End, null);
                    _outgoing.RemoveAt(i);
                    continue;
                }
                if (now < o.NextSend) continue;
                o.NextSend = now + SendInterval;
                Send(o, ProjectilePhase.Move, null);
            }
        }

        void Send(Outgoing o, ProjectilePhase phase, string address)
        {
            try
            {
                if (!_rt.Session.IsConnected) return;
                // Time is the sender's realtimeSinceStartup, which receivers use to place samples
                // on their track; Address is only non-empty on Start.
                var msg = new PlayerProjectileMsg { LevelId = GameState.CurrentLevelId, ProjectileId = o.Id, Phase = phase, Address = address ?? "", Time = Time.realtimeSinceStartup };
                // End messages carry no pose; Start and Move send the position and Euler angles as
                // six floats.
                if (phase != ProjectilePhase.End && Il2CppUtil.Alive(o.Object))
                {
                    var tr = o.Object.transform;
                    var p = tr.position;
                    var e = tr.eulerAngles;
                    msg.Placement[0] = p.x; msg.Placement[1] = p.y; msg.Placement[2] = p.z;
                    msg.Placement[3] = e.x; msg.Placement[4] = e.y; msg.Placement[5] = e.z;
                }
                _rt.Session.SendPlayerProjectile(msg);
            }
            catch (Exception ex) { Fail("send", ex); }
        }

        /// <summary>
        /// Start creates a mirror and a repeated Start is ignored. Move and End for an unknown key
        /// are dropped, for example after the mirror was removed or when the level differs.
        /// </summary>
        void Receive(PlayerProjectileMsg msg)
        {
            try
            {
                if (!Enabled || msg.LevelId != GameState.CurrentLevelId) return;
                var key = (msg.PeerId, msg.ProjectileId);
                _mirrors.TryGetValue(key, out var m);
                if (msg.Phase == ProjectilePhase.Start)
                {
                    if (m != null) return;
                    if (_mirrors.Count >= MaxMirrors) { Dropped++; return; }
                    // The anchors are taken from this first message, so network delay before it
                    // arrives is absorbed into the mapping.
                    m = new Mirror { Peer = msg.PeerId, Id = msg.ProjectileId, Address = msg.Address, AnchorRemote = msg.Time, AnchorLocal = Time.realtimeSinceStartup };
                    m.Track.Add(msg.Time, msg.Placement);
                    _mirrors[key] = m;
                    // Lets the player effect code swap in this shot for a matching effect near the
                    // start position; a true result is only counted.
                    if (_rt.PlayerWorldFx?.ReplaceWithShot(msg.PeerId, msg.Address, msg.Placement[0], msg.Placement[1], msg.Placement[2]) == true)
                        ReplacedEffects++;
                    return;
                }
                if (m == null) return;
                if (msg.Phase == ProjectilePhase.Move) m.Track.Add(msg.Time, msg.Placement);
                else m.Track.End = msg.Time;
            }
            catch (Exception ex) { Fail("receive", ex); }
        }

        void TickMirrors(float now)
        {
            _scratch.Clear();
            foreach (var kv in _mirrors)
            {
                var m = kv.Value;
                try
                {
                    // Local time mapped to sender time, minus the delay. Example: Start sent at
                    // remote 100.0 arrives at local 50.0; at local 50.5, t = 100.0 + 0.5 - 0.12 =
                    // 100.38.
                    var t = m.AnchorRemote + (now - m.AnchorLocal) - PresentationDelay;
                    var ghost = _rt.Ghosts.Get(m.Peer);
                    // A copy is only kept while the shooter's ghost is visible in the same level
                    // as this peer.
                    var sameWorld = ghost != null && ghost.IsVisible && ghost.LevelId == _rt.LevelId;
                    var done = m.Track.Finished(t);
                    // Also drops copies whose pool request produced no object within 5 seconds,
                    // including requests that Spawn gave up on at once.
                    if (!sameWorld || (m.Requested && m.Object == null && now - m.RequestedAt > 5f))
                    {
                        _scratch.Add(kv.Key);
                        continue;
                    }
                    if (!m.Requested)
                    {
                        // Spawning waits until delayed time reaches the first sample, unless the
                        // track is already finished; such brief shots are still spawned once and
                        // counted.
                        if (t < m.Track.Start && !done) continue;
                        if (done) Brief++;
                        Spawn(m, now);
                        continue;
                    }
                    // While the pool request is pending there is nothing to move.
                    if (m.Object == null) continue;
                    // A finished shot stays on screen for at least a short moment.
                    if (done && now - m.ShownAt >= MinVisibleSeconds)
                    {
                        _scratch.Add(kv.Key);
                        continue;
                    }
                    // A destroyed copy, or one deactivated by something else, is removed; only the
                    // deactivated case is counted as Inactive.
                    if (!Il2CppUtil.Alive(m.Object) || !m.Object.activeSelf)
                    {
                        if (Il2CppUtil.Alive(m.Object)) Inactive++;
                        _scratch.Add(kv.Key);
                        continue;
                    }
                    // Right after spawning the copy is prepared every frame, later at a slower pace.
                    if (now >= m.NextPrepare)
                    {
                        PrepareCopy(m);
                        // Example: 0.3 s after ShownAt the next prepare is this tick again, at 0.6
                        // s it is 0.25 s later.
                        m.NextPrepare = now - m.ShownAt < PrepareEveryFrameSeconds ? now : now + PrepareInterval;
                    }
                    // If the track has no pose for t the copy keeps its last transform.
                    if (m.Track.TryPose(t, out var pose))
                    {
                        var tr = m.Object.transform;
                        tr.position = Il2CppUtil.MakeVec3(pose.X, pose.Y, pose.Z);
                        tr.eulerAngles = Il2CppUtil.MakeVec3(pose.Pitch, pose.Yaw, pose.Roll);
                    }
                }
                catch (Exception ex)
                {
                    Fail("present", ex);
                    _scratch.Add(kv.Key);
                }
            }
            // Release runs before the key is removed, so the pooled object's components are
            // restored before it returns to the pool.
            foreach (var key in _scratch)
            {
                if (_mirrors.TryGetValue(key, out var m)) Release(m);
                _mirrors.Remove(key);
            }
        }

        void Spawn(Mirror m, float now)
        {
            // Marked requested before any early return, so TickMirrors never asks the pool twice
            // for the same mirror.
            m.Requested = true;
            m.RequestedAt = now;
            var pool = AddressGameObjectPool.Instance;
            if (pool == null || !m.Track.TryPose(m.Track.Start, out var pose))
            {
                // Without a pool or a start pose nothing is requested; the 5 second check in
                // TickMirrors later removes the mirror.
                m.Gone = true;
                return;
            }
            // The converted delegate is stored on the mirror, so it stays referenced while the
            // request is pending.
            m.Callback = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<GameObject, Il2CppSystem.Object>>((System.Action<GameObject, Il2CppSystem.Object>)((go, _) => OnSpawned(m, go)));
            var pos = Il2CppUtil.MakeVec3(pose.X, pose.Y, pose.Z);
            // The pool takes nullable rotation and scale; the rotation is filled in from the start
            // pose and the scale is left without a value.
            Il2CppSystem.Nullable<Quaternion> rot = new Il2CppSystem.Nullable<Quaternion>();
            rot.value = Quaternion.Euler(pose.Pitch, pose.Yaw, pose.Roll);
            rot.hasValue = true;
            pool.GetGameObject(m.Address, pos, rot, new Il2CppSystem.Nullable<Vector3>(), m.Callback, null);
        }

        void OnSpawned(Mirror m, GameObject go)
        {
            try
            {
                if (!Il2CppUtil.Alive(go)) return;
                // The mirror was released before the pool answered, so the new object goes
                // straight back to the pool.
                if (m.Gone) { AddressGameObjectPool.Instance?.ReleaseGameObject(go); return; }
                // Only components that were enabled are switched off and recorded, so Release
                // re-enables just those.
                foreach (var c in go.GetComponentsInChildren<Collider>(true))
                {
                    if (!Il2CppUtil.Alive(c) || !c.enabled) continue;
                    c.enabled = false;
                    m.DisabledColliders.Add(c);
                }
                foreach (var b in go.GetComponentsInChildren<Bullet>(true))
                {
                    if (!Il2CppUtil.Alive(b) || !b.enabled) continue;
                    b.enabled = false;
                    m.DisabledBehaviours.Add(b);
                }
                foreach (var f in go.GetComponentsInChildren<FlyingObject>(true))
                {
                    if (!Il2CppUtil.Alive(f) || !f.enabled) continue;
                    f.enabled = false;
                    m.DisabledBehaviours.Add(f);
                }
                // The object is only assigned after it was made inert, so TickMirrors never moves
                // a copy that could still collide or act.
                m.Object = go;
                m.ShownAt = Time.realtimeSinceStartup;
                Mirrored++;
                if (!_describedSpawn)
                {
                    _describedSpawn = true;
                    // Counts the renderers and how many of them are shown, for the one-time log
                    // line below.
                    var r = 0; var on = 0;
                    try
                    {
                        foreach (var x in go.GetComponentsInChildren<Renderer>(true))
                        {
                            if (x == null) continue;
                            r++;
                            if (x.enabled && x.gameObject.activeInHierarchy) on++;
                        }
                    }
                    catch { }
                    Log.Info($"[PlayerShots] first mirrored copy '{m.Address}': activeSelf={go.activeSelf} " +
                             $"activeInHierarchy={go.activeInHierarchy} renderers={on}/{r} " +
                             $"collidersOff={m.DisabledColliders.Count} behavioursOff={m.DisabledBehaviours.Count}");
                }
            }
            catch (Exception ex) { Fail("spawn", ex); }
        }

        /// <summary>
        /// Keeps the copy inert and visible: colliders and projectile logic off, renderers on. Everything changed is remembered so the object goes back to the pool as it came.
        /// </summary>
        void PrepareCopy(Mirror m)
        {
            var go = m.Object;
            if (!Il2CppUtil.Alive(go)) return;
            try
            {
                // Same pass as in OnSpawned, repeated because the object may re-enable parts of
                // itself after spawning; components already off are not recorded twice.
                foreach (var c in go.GetComponentsInChildren<Collider>(true))
                {
                    if (!Il2CppUtil.Alive(c) || !c.enabled) continue;
                    c.enabled = false;
                    m.DisabledColliders.Add(c);
                }
                foreach (var b in go.GetComponentsInChildren<Bullet>(true))
                {
                    if (!Il2CppUtil.Alive(b) || !b.enabled) continue;
                    b.enabled = false;
                    m.DisabledBehaviours.Add(b);
                }
                foreach (var f in go.GetComponentsInChildren<FlyingObject>(true))
                {
                    if (!Il2CppUtil.Alive(f) || !f.enabled) continue;
                    f.enabled = false;
                    m.DisabledBehaviours.Add(f);
                }
                // Renderers that are off are switched on and recorded, so the pooled object gets
                // them back off when released.
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (!Il2CppUtil.Alive(r) || r.enabled) continue;
                    r.enabled = true;
                    m.EnabledRenderers.Add(r);
                }
            }
            catch (Exception ex) { Fail("prepare", ex); }
        }

        /// <summary>
        /// Tells whether a native object pointer belongs to one of the current copies.
        /// </summary>
        public bool IsMirror(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return false;
            foreach (var m in _mirrors.Values)
                if (m.Object != null && m.Object.Pointer == ptr) return true;
            return false;
        }

        void Release(Mirror m)
        {
            // Gone is set first so that a pool callback still on its way returns its object
            // instead of attaching it.
            m.Gone = true;
            var go = m.Object;
            m.Object = null;
            if (!Il2CppUtil.Alive(go)) return;
            try
            {
                // Undo in reverse sense: recorded colliders and behaviours back on, recorded
                // renderers back off, then hand the object to the pool.
                foreach (var c in m.DisabledColliders) if (Il2CppUtil.Alive(c)) c.enabled = true;
                foreach (var b in m.DisabledBehaviours) if (Il2CppUtil.Alive(b)) b.enabled = true;
                foreach (var r in m.EnabledRenderers) if (Il2CppUtil.Alive(r)) r.enabled = false;
                AddressGameObjectPool.Instance?.ReleaseGameObject(go);
            }
            catch (Exception ex) { Fail("release", ex); }
            Clear(m);
        }

        void Clear(Mirror m)
        {
            m.DisabledColliders.Clear();
            m.DisabledBehaviours.Clear();
            m.EnabledRenderers.Clear();
        }

        public void Clear()
        {
            // Every copy is returned to the pool, but local shots are dropped without sending End.
            foreach (var m in _mirrors.Values) Release(m);
            _mirrors.Clear();
            _scratch.Clear();
            _outgoing.Clear();
        }

        /// <summary>
        /// Only the first failure is logged, with the stage name passed in; later failures are
        /// silent.
        /// </summary>
        void Fail(string what, Exception ex)
        {
            if (_failed) return;
            _failed = true;
            Log.Warn($"[PlayerFx] projectile {what} failed; play continues without shared player projectiles: {ex.Message}");
        }
    }
}
