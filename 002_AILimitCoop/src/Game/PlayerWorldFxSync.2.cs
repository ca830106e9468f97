using System;
using System.Collections.Generic;
using AILimitCoop.Core;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Player-made world effects inside the level travel to the other players.
///
/// Watch the level's pool for new pooled bundles. One spawned near our own
/// character, our own enemies or our own projectiles is ours: send its path,
/// where it came out and at what angle, once. Every other client spawns its
/// bundle from its own pool as a copy there. Floating effects then send their
/// moves, attached ones follow the ghost's bone, and a single END message
/// releases the copies once the master is gone.
/// </summary>
public sealed class PlayerWorldFxSync
{
    const float ScanInterval = 0.05f;

    // A pooled bundle we did not ask for must start this close to our own
    // character or one of our own projectiles.
    const float OwnRadius = 22f;

    // A floating copy is released no later than this.
    const float MaxCopyLife = 8f;

    // An attached copy is released no later than this.
    const float MaxAttachedLife = 180f;

    // A copy is not inspected for having played out before this has passed.
    const float SettleSeconds = 0.4f;
    const int MaxPerSecond = 24;
    const int MaxCopies = 96;

    // Radius around an Npc inside which a bundle counts as the Npc's own.
    const float NpcEffectRadius = 6f;

    // How close a copy must be to a shot's position to be replaced by it.
    const float ShotReplaceRadius = 3f;

    readonly CoopRuntime _rt;
    int _nextEffectId;
    float _nextScan;
    float _windowStart;
    int _windowCount;

    readonly HashSet<IntPtr> _active = new();
    readonly HashSet<IntPtr> _nowActive = new();
    readonly List<Copy> _copies = new();
    readonly List<(float, float, float)> _projectiles = new();
    readonly List<(float, float, float)> _fighting = new();

    public int Sent, Played, Dropped, Skipped, Capped;
    public int TooFar, NoVisual, LinePaths, Attached, AttachFallback, NearOwnProjectile;
    public int AsShots, ReplacedByShots;
    public static int NotOurs;
    public float NearestRejected = float.PositiveInfinity;
    bool _primed, _failed;
    Transform _localRoot;
    public int NearOwnEnemy, WhileDead;
    bool _alive;

    public PlayerWorldFxSync(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnPlayerWorldFx += Receive;
        rt.Session.OnPlayerWorldFxMove += ReceiveMove;
        rt.Session.OnSessionEnded += _ => Clear();
    }

    bool Enabled =>
        CoopConfig.SyncPlayerWorldEffects.Value && _rt.GameActive && _rt.Session.IsConnected;

    // ----- travel: attached copies and their removal -----

    readonly List<Watched> _watched = new();
    readonly Dictionary<(byte Peer, string Path), Transform> _bones = new();
    readonly Dictionary<byte, ushort> _lastMoveSeq = new();
    readonly HashSet<string> _travellers = new();

    public int MovesSent, MovesApplied, StaleMoves;

    float _nextMove;
    ushort _moveSeq;

    // Floating effects send what moved, at most fifteen times a second.
    // Between sends a copy is carried on the last measured velocity
    // (WorldFxRule.Lead).
    public int Travelling;

    // ----- copies held on a settled cloud -----

    public int HeldForEnd;
    public float HeldSeconds;

    /// <summary>
    ///     Send the moves of floating effects whose master has moved enough,
    ///     in batches of at most MaxPerSecond entries and at most two full
    ///     batches per call.
    /// </summary>
    void PublishMoves(float now)
    {
        var level = GameState.CurrentLevelId;
        if (level <= 0) return;

        PlayerWorldFxMoveMsg batch = null!;
        int packets = 0;
        for (int i = 0; i < _watched.Count; i++)
        {
            var w = _watched[i];
            if (w.Attached) continue;

            var go = w.Object;
            if (!Il2CppUtil.Alive(go) || !go.activeInHierarchy) continue;

            var tf = go.transform;
            var pos = tf.position;
            var rot = tf.eulerAngles;
            // Turn is the largest change on any single axis since the last send, not the combined
            // rotation.
            float turn = Math.Max(Math.Abs(DeltaAngle(w.SentEuler.x, rot.x)),
                Math.Max(Math.Abs(DeltaAngle(w.SentEuler.y, rot.y)), Math.Abs(DeltaAngle(w.SentEuler.z, rot.z))));
            if (!WorldFxRule.ShouldSendMove(pos.x - w.SentPos.x, pos.y - w.SentPos.y, pos.z - w.SentPos.z, turn))
                continue;
            w.SentPos = pos;
            w.SentEuler = rot;
            if (!w.Travelled)
            {
                float sx = pos.x - w.StartPos.x, sy = pos.y - w.StartPos.y, sz = pos.z - w.StartPos.z;
                // Travelled is set once the master has moved at least 1 unit from where it
                // started, e.g. from (0,0,0) to (0.6,0.8,0).
                if (sx * sx + sy * sy + sz * sz >= 1f)
                {
                    w.Travelled = true;
                    Travelling++;
                    // The log is limited to twelve distinct paths so a frequent effect cannot
                    // flood it.
                    if (_travellers.Count < 12 && _travellers.Add(w.Address ?? ""))
                        Log.Info("[PlayerWorldFx] effect " + w.Address + " travels; its copies now follow it");
                }
            }

            // One sequence number per packet, not per entry, so a peer orders whole batches.
            batch ??= new PlayerWorldFxMoveMsg { LevelId = level, Sequence = ++_moveSeq, Time = now };
            batch.Entries.Add(new PlayerWorldFxMoveMsg.Entry
            {
                EffectId = w.Id, X = pos.x, Y = pos.y, Z = pos.z,
                Pitch = rot.x, Yaw = rot.y, Roll = rot.z
            });

            // A batch is sent as soon as it reaches MaxPerSecond entries; after two full batches
            // the rest wait for the next call, and their SentPos is not updated, so they are sent
            // then.
            if (batch.Entries.Count < MaxPerSecond) continue;
            _rt.Session.SendPlayerWorldFxMove(batch);
            MovesSent += batch.Entries.Count;
            batch = null!;
            if (++packets >= 2) break;
        }

        if (batch == null) return;
        _rt.Session.SendPlayerWorldFxMove(batch);
        MovesSent += batch.Entries.Count;
    }

    /// <summary>Smallest signed difference between two angles in degrees.</summary>
    static float DeltaAngle(float from, float to)
    {
        // The remainder keeps the sign of the difference, so d is in (-360,360) and one fold puts
        // it in [-180,180]; from 350 to 10 gives -340, then 20.
        float d = (to - from) % 360f;
        if (d > 180f) d -= 360f;
        else if (d < -180f) d += 360f;
        return d;
    }

    /// <summary>Tell every screen to release the copies of effects whose master has ended.</summary>
    void PublishEnds(float now)
    {
        var level = GameState.CurrentLevelId;
        for (int i = _watched.Count - 1; i >= 0; i--)
        {
            var w = _watched[i];
            var go = w.Object;
            bool gone = !Il2CppUtil.Alive(go) || !go!.activeInHierarchy;
            // A master still alive is held until Until; the END then goes out at the limit even if
            // the master plays on.
            if (!gone && now < w.Until) continue;

            _watched.RemoveAt(i);

            // Without a valid level the watched effect is dropped without an END; peers then
            // release their copies by their own time limit.
            if (level <= 0) continue;

            _rt.Session.SendPlayerWorldFx(new PlayerWorldFxMsg
            {
                LevelId = level,
                EffectId = w.Id,
                End = true
            });
        }
    }

    // ----- master side -----

    public void Tick(float now)
    {
        // Copies and ends are handled before the Enabled check, so existing copies still expire
        // and END messages still go out while syncing is off or a level loads.
        if (_copies.Count > 0) ExpireCopies(now);
        if (_watched.Count > 0) PublishEnds(now);

        if (!Enabled || GameState.IsLoadingLevel)
        {
            // Dropping the primed state here means the next scan after loading or disconnect
            // records instead of sends.
            _active.Clear();
            _primed = false;
            return;
        }

        if (_watched.Count > 0 && now >= _nextMove)
        {
            _nextMove = now + 1f / 15f;
            try { PublishMoves(now); } catch (Exception ex) { Fail("move send", ex); }
        }

        if (now < _nextScan) return;
        _nextScan = now + ScanInterval;
        try { Scan(now); }
        catch (Exception ex) { Fail("scan", ex); }
    }

    void Scan(float now)
    {
        var pool = AddressGameObjectPool.Instance?._AddressPoolList;
        var local = GameState.LocalPlayer;
        if (pool == null || local == null)
        {
            _active.Clear();
            _primed = false;
            return;
        }

        // What counts as our bundle depends on our own state, sampled once
        // per scan: the monsters we fight, our projectiles, and whether our
        // character is alive.
        _alive = GameState.SafeHp(local) > 0f;
        var origin = GameState.SafePosition(local);
        _localRoot = local.transform;
        // Fighting monsters and projectile origins are gathered before any candidate is judged, so
        // every bundle in a scan uses the same snapshot.
        _rt.MonsterHost?.CollectFightingSimulated(_fighting);
        _rt.EnemyFx?.CollectProjectileOrigins(_projectiles, now);
        int level = GameState.CurrentLevelId;
        RefreshNpcs(now);

        _nowActive.Clear();
        foreach (var kv in pool)
        {
            var list = kv.Value;
            if (list == null) continue;
            for (int i = 0; i < list.Count; i++)
            {
                var go = list[i];
                if (!Il2CppUtil.Alive(go) || !go.activeInHierarchy) continue;
                _nowActive.Add(go.Pointer);

                // During priming what is already active is only recorded,
                // so nobody's screen fills with copies of what was already on it.
                if (!_primed || _active.Contains(go.Pointer)) continue;
                TryPublish(kv.Key, go, origin, level, now);
            }
        }

        // The active set is replaced wholesale, so an instance released and reused by the pool
        // counts as new again when it comes back.
        _active.Clear();
        foreach (var p in _nowActive) _active.Add(p);
        _primed = true;
    }

    readonly List<Vector3> _npcs = new();
    float _nextNpcRefresh;

    /// <summary>
    ///     Positions of living Npcs that have a target, and of helpers that
    ///     are not parked, refreshed once a second.
    /// </summary>
    void RefreshNpcs(float now)
    {
        if (now < _nextNpcRefresh) return;
        // Npc positions are refreshed once a second; a failure leaves the list empty until the
        // next refresh.
        _nextNpcRefresh = now + 1f;
        _npcs.Clear();
        try
        {
            var level = GameState.CurrentLevelRoot;
            if (level == null) return;
            foreach (var m in GameState.CollectMonsters(level))
            {
                if (m != null && GameState.IsNpc(m) && GameState.SafeHp(m) > 0f && m._Target != null)
                    _npcs.Add(GameState.SafePosition(m));
                else if (m != null && GameState.IsHelper(m) && !HelperRules.IsParked(m))
                    _npcs.Add(GameState.SafePosition(m));
            }
        }
        catch
        {
        }
    }

    void TryPublish(string? address, GameObject go, Vector3 origin, int level, float now)
    {
        // Bundles without a path cannot be spawned by a peer's pool, and level ids of 0 or below
        // mean no level.
        if (string.IsNullOrEmpty(address) || level <= 0) return;

        var tf = go.transform;
        var pos = tf.position;
        float dx = pos.x - origin.x, dy = pos.y - origin.y, dz = pos.z - origin.z;
        float distSq = dx * dx + dy * dy + dz * dz;

        var why = WorldFxRule.Why(_alive, origin.x, origin.y, origin.z,
            pos.x, pos.y, pos.z, _fighting, _projectiles);
        bool onEnemy = why == WorldFxReason.NearMyEnemy;
        if (why == WorldFxReason.NearMyProjectile) NearOwnProjectile++;

        // nowhere near us, our enemies or our projectiles
        if (why == WorldFxReason.NoOwner)
        {
            TooFar++;
            // The root is taken only for rejected effects, to track the nearest rejection for
            // Describe.
            float d = UnityMath.Sqrt(distSq);
            if (d < NearestRejected) NearestRejected = d;
            return;
        }

        if (!HasVisual(go)) { NoVisual++; return; }

        // drops and world treasure stay local
        if (WorldPickupGuard.KeepLocal(address, go)) return;

        if (onEnemy)
        {
            NearOwnEnemy++;
            if (!_alive) WhileDead++;
        }

        // our own copies of someone else's effects are never sent back
        if (IsCopyOfOurs(go)) return;

        // an outgoing player shot travels as its own message
        if (_rt.PlayerShots?.IsOutgoing(go.Pointer) == true)
        {
            AsShots++;
            return;
        }

        // some other player's own effect: not sent on its owner's behalf
        if (IsSomeoneElses(go, why)) { NotOurs++; return; }

        // A fixed one-second window: the 25th new effect within the same second is dropped, not
        // delayed, and the window restarts at the first send after it has passed.
        if (now - _windowStart >= 1f)
        {
            _windowStart = now;
            _windowCount = 0;
        }

        // The counter is raised before the check, so exactly MaxPerSecond effects pass per window.
        if (++_windowCount > MaxPerSecond)
        {
            Dropped++;
            return;
        }

        // Ids wrap on overflow; skipping 0 keeps it free because an end message with id 0 refers
        // to no effect.
        if (++_nextEffectId == 0) _nextEffectId++; // 0 means "no effect" for an end

        var msg = new PlayerWorldFxMsg
        {
            LevelId = level,
            EffectId = _nextEffectId,
            Address = address,
        };

        // An effect near us whose parent sits under our character is sent
        // attached: its placement is local to that parent, which the copy
        // finds by path under the ghost.
        string? attach = why == WorldFxReason.NearMe && _localRoot != null && tf.parent != null
            ? MonsterFxSync.PathUnder(tf.parent, _localRoot)
            : null;
        if (attach != null)
        {
            var lp = tf.localPosition;
            var lr = tf.localEulerAngles;
            msg.Attached = true;
            msg.Attach = attach;
            msg.Placement[0] = lp.x; msg.Placement[1] = lp.y; msg.Placement[2] = lp.z;
            msg.Placement[3] = lr.x; msg.Placement[4] = lr.y; msg.Placement[5] = lr.z;
            Attached++;
        }
        else
        {
            var rot = tf.eulerAngles;
            msg.Placement[0] = pos.x; msg.Placement[1] = pos.y; msg.Placement[2] = pos.z;
            msg.Placement[3] = rot.x; msg.Placement[4] = rot.y; msg.Placement[5] = rot.z;
        }

        _rt.Session.SendPlayerWorldFx(msg);
        Sent++;

        // Watched until the master ends, so the END message retires the copies.
        _watched.Add(new Watched
        {
            Id = msg.EffectId,
            Object = go,
            Until = now + (msg.Attached ? MaxAttachedLife : MaxCopyLife),
            Address = address,
            Attached = msg.Attached,
            StartPos = pos,
            SentPos = pos,
            SentEuler = tf.eulerAngles
        });
    }

    /// <summary>
    ///     True when a pooled bundle has any renderer or particle system,
    ///     enabled or not.
    /// </summary>
    static bool HasVisual(GameObject go)
    {
        try
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r) return true;
            foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true))
                if (p) return true;
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    ///     Effects another player made: their mirrors, everything under their
    ///     ghost, effects on Npcs, helpers or monsters we do not own, and
    ///     effects closer to an Npc than to us.
    /// </summary>
    bool IsSomeoneElses(GameObject go, WorldFxReason why)
    {
        try
        {
            var ptr = go.Pointer;
            if (_rt.PlayerShots?.IsMirror(ptr) == true || _rt.EnemyFx?.IsMirror(ptr) == true)
                return true;
            // Bullets and flying objects near us that reached this point are not ours, since our
            // own shots travel as their own message.
            if (why == WorldFxReason.NearMe &&
                (go.GetComponentInChildren<Bullet>(true) != null ||
                 go.GetComponentInChildren<FlyingObject>(true) != null))
                return true;
            var player = go.GetComponentInParent<Player>();
            if (player != null && GhostRegistry.IsGhostPlayer(player.Pointer))
                return true;
            var mo = go.GetComponentInParent<Monster>();
            if (mo != null)
            {
                // Monsters whose authority is not ours belong to whoever owns them, who sends
                // their effects.
                if (GameState.IsNpc(mo) || GameState.IsHelper(mo) ||
                    !_rt.Authority.IsMine(GameState.MonsterInstanceId(mo)))
                    return true;
            }

            // near us, but nearer still to an Npc
            if (why == WorldFxReason.NearMe && _npcs.Count > 0 && _localRoot != null)
            {
                var p = go.transform.position;
                float best = (p - _localRoot.position).sqrMagnitude;
                foreach (var n in _npcs)
                {
                    float d = (p - n).sqrMagnitude;
                    // An effect counts as an Npc's only when it is within NpcEffectRadius of that
                    // Npc and closer to it than to our character.
                    if (d <= NpcEffectRadius * NpcEffectRadius && d < best)
                        return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>True for the masters of copies we already hold.</summary>
    bool IsCopyOfOurs(GameObject go)
    {
        for (int i = 0; i < _copies.Count; i++)
        {
            var c = _copies[i].Object;
            // Without this our copy of a peer's effect, spawned from the same pool, would be sent
            // back as if it were ours.
            if (c != null && Il2CppUtil.SameAlive(c, go)) return true;
        }

        return false;
    }

    // ----- peer side -----

    void Receive(PlayerWorldFxMsg msg)
    {
        try
        {
            if (!Enabled || msg is not { IsValid: true } || msg.LevelId != GameState.CurrentLevelId)
                return;

            if (msg.End)
            {
                EndCopy(msg.PeerId, msg.EffectId);
                return;
            }

            // Skip effects whose maker has no visible ghost on our level.
            var ghost = _rt.Ghosts.Get(msg.PeerId);
            // A ghost on another level or hidden would place the copy at a position that means
            // nothing on this screen.
            if (ghost is not { IsVisible: true } || ghost.LevelId != GameState.CurrentLevelId)
            {
                Skipped++;
                return;
            }

            if (_copies.Count >= MaxCopies)
            {
                Capped++;
                return;
            }

            if (WorldPickupGuard.RefuseAddress(msg.Address))
                return;

            var pool = AddressGameObjectPool.Instance;
            if (pool == null)
            {
                Skipped++;
                return;
            }

            float now = Time.realtimeSinceStartup;
            var copy = new Copy
            {
                Id = msg.EffectId,
                Peer = msg.PeerId,
                Address = msg.Address,
                Until = now + (msg.Attached ? MaxAttachedLife : MaxCopyLife),
                CheckAfter = now + SettleSeconds
            };

            var position = new Vector3(msg.Placement[0], msg.Placement[1], msg.Placement[2]);
            var rotation = Quaternion.Euler(msg.Placement[3], msg.Placement[4], msg.Placement[5]);
            if (msg.Attached)
            {
                // A path that cannot be found under the ghost falls back to the ghost's root, so
                // the copy still follows the ghost, only from a different point.
                var tf = Bone(ghost, msg.Attach);
                if (tf == null)
                {
                    Skipped++;
                    return;
                }

                copy.Follow = tf;
                copy.LocalPos = position;
                copy.LocalRot = rotation;
                position = tf.TransformPoint(position);
                rotation = tf.rotation * rotation;
            }

            // Spawned from the pool; the instance arrives in the callback.
            copy.Callback = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<GameObject, Il2CppSystem.Object>>(
                new Action<GameObject?, Il2CppSystem.Object>((go, _) => OnSpawned(copy, go)));

            var rotRef = new Il2CppSystem.Nullable<Quaternion> { value = rotation, hasValue = true };
            // The copy is listed before the pool is asked, so an END arriving while the bundle
            // loads finds it and marks it Gone; OnSpawned then hands the instance straight back.
            _copies.Add(copy);
            pool.GetGameObject(msg.Address, Il2CppUtil.MakeVec3(position.x, position.y, position.z),
                rotRef, new Il2CppSystem.Nullable<Vector3>(), copy.Callback, null);
            Played++;
        }
        catch (Exception ex)
        {
            Fail("receive", ex);
        }
    }

    void ReceiveMove(PlayerWorldFxMoveMsg msg)
    {
        try
        {
            if (!Enabled || msg is not { IsValid: true } || msg.LevelId != GameState.CurrentLevelId)
                return;

            if (_lastMoveSeq.TryGetValue(msg.PeerId, out var last) &&
                PlayerWorldFxMoveMsg.IsStale(msg.Sequence, last))
            {
                StaleMoves++;
                return;
            }

            // The sequence is stored before the entries are matched, so a batch whose effects have
            // no copy here still advances the peer's order and later older batches are dropped.
            _lastMoveSeq[msg.PeerId] = msg.Sequence;
            float now = Time.realtimeSinceStartup;
            foreach (var entry in msg.Entries)
            {
                Copy? copy = null;
                for (int i = 0; i < _copies.Count; i++)
                {
                    if (_copies[i].Id != entry.EffectId || _copies[i].Peer != msg.PeerId) continue;
                    copy = _copies[i];
                    break;
                }

                // attached copies follow their bone instead
                if (copy == null || copy.Follow != null) continue;

                if (copy.HasMove)
                {
                    // Velocity is measured on the sender's clock between two messages, not on
                    // arrival time, so a batch delayed in transit does not inflate the speed; the
                    // first move of a copy only sets its place.
                    var vel = WorldFxRule.Velocity(entry.X - copy.MovePos.x, entry.Y - copy.MovePos.y,
                        entry.Z - copy.MovePos.z, msg.Time - copy.MoveSenderTime);
                    copy.MoveVel = new Vector3(vel.Item1, vel.Item2, vel.Item3);
                }

                copy.MovePos = new Vector3(entry.X, entry.Y, entry.Z);
                copy.MoveRot = Quaternion.Euler(entry.Pitch, entry.Yaw, entry.Roll);
                // MoveAt is our own clock, so the lead in ExpireCopies grows from when the move
                // arrived here.
                copy.MoveAt = now;
                copy.MoveSenderTime = msg.Time;
                copy.HasMove = true;
                MovesApplied++;
            }
        }
        catch (Exception ex)
        {
            Fail("move", ex);
        }
    }

    /// <summary>
    ///     Release the copy from this peer with this path nearest to a shot's
    ///     position, within ShotReplaceRadius, because the shot takes its place.
    /// </summary>
    public bool ReplaceWithShot(byte peer, string? address, float x, float y, float z)
    {
        if (string.IsNullOrEmpty(address) || _copies.Count == 0) return false;
        try
        {
            int pick = -1;
            float best = ShotReplaceRadius * ShotReplaceRadius;
            for (int i = 0; i < _copies.Count; i++)
            {
                var c = _copies[i];
                if (c.Peer != peer || c.Address != address || !Il2CppUtil.Alive(c.Object)) continue;
                var p = c.Object!.transform.position;
                float dx = p.x - x, dy = p.y - y, dz = p.z - z;
                float d = dx * dx + dy * dy + dz * dz;
                // Starting best at the squared radius keeps only copies within ShotReplaceRadius,
                // and the nearest one wins.
                if (d > best) continue;
                best = d;
                pick = i;
            }

            if (pick < 0) return false;
            EndCopy(peer, _copies[pick].Id);
            ReplacedByShots++;
            return true;
        }
        catch (Exception ex)
        {
            Fail("replace", ex);
            return false;
        }
    }

    /// <summary>
    ///     Release the copy of one effect of a peer and hand its instance back
    ///     to the pool.
    /// </summary>
    void EndCopy(byte peer, int id)
    {
        for (int i = _copies.Count - 1; i >= 0; i--)
        {
            var c = _copies[i];
            if (c.Id != id || c.Peer != peer) continue;
            _copies.RemoveAt(i);
            // Gone is set before the release so a spawn callback still pending hands its instance
            // back.
            c.Gone = true;
            if (c.OldRuleCutAt >= 0f)
            {
                HeldForEnd++;
                HeldSeconds += Time.realtimeSinceStartup - c.OldRuleCutAt;
            }
            var go = c.Object;
            c.Object = null;
            // The copy is already off the list, so an instance that is gone or inactive is simply
            // forgotten.
            if (!Il2CppUtil.Alive(go) || !go!.activeInHierarchy) return;
            try
            {
                MonsterFxSync.StopLinePaths(go);
                AddressGameObjectPool.Instance?.ReleaseGameObject(go);
            }
            catch (Exception ex)
            {
                Fail("end", ex);
            }

            return;
        }
    }

    void OnSpawned(Copy copy, GameObject? go)
    {
        try
        {
            if (!Il2CppUtil.Alive(go)) return;

            // Ended while the bundle was still loading: release it.
            if (copy.Gone)
            {
                // Not yet assigned to copy.Object, so without this release the instance would stay
                // active in the world with no owner.
                AddressGameObjectPool.Instance?.ReleaseGameObject(go!);
                return;
            }

            if (WorldPickupGuard.RefuseCopy(copy.Address, go))
            {
                copy.Gone = true;
                // Removed by reference here because the copy may already have shifted position in
                // the list since it was added.
                _copies.Remove(copy);
                AddressGameObjectPool.Instance?.ReleaseGameObject(go!);
                return;
            }

            copy.Object = go;

            // Line paths of a pooled instance have to be restarted.
            LinePaths += MonsterFxSync.StartLinePaths(go!);
        }
        catch (Exception ex)
        {
            Fail("spawn", ex);
        }
    }

    /// <summary>The ghost's bone at a path under its root, cached per peer.</summary>
    Transform? Bone(RemotePlayer? ghost, string? path)
    {
        var root = ghost?.Tf;
        if (!Il2CppUtil.Alive(root)) return null;
        if (string.IsNullOrEmpty(path)) return root;

        var key = (ghost!.Peer.Id, path!);
        // The cache is checked for liveness because a ghost rebuilt for the same peer has new
        // bones.
        if (_bones.TryGetValue(key, out var cached) && Il2CppUtil.Alive(cached)) return cached;

        var found = root!.Find(path);
        if (!Il2CppUtil.Alive(found))
        {
            AttachFallback++;
            return root;
        }

        _bones[key] = found!;
        return found;
    }

    // ----- end and expiry -----

    void ExpireCopies(float now)
    {
        for (int i = _copies.Count - 1; i >= 0; i--)
        {
            var copy = _copies[i];
            var go = copy.Object;
            bool expired = now >= copy.Until;

            if (copy.Follow != null && Il2CppUtil.Alive(go))
            {
                // follows its ghost's bone; a lost bone ends the copy
                if (Il2CppUtil.Alive(copy.Follow))
                {
                    // Placement is re-derived from the bone every tick: with a bone at (10,0,0)
                    // unrotated and LocalPos (0,1,0) the copy sits at (10,1,0).
                    try { go!.transform.SetPositionAndRotation(copy.Follow!.TransformPoint(copy.LocalPos), copy.Follow.rotation * copy.LocalRot); }
                    catch { expired = true; }
                }
                else expired = true;
            }
            else if (copy.HasMove && Il2CppUtil.Alive(go))
            {
                // The copy is drawn ahead of the last reported place by its velocity times the
                // lead, so it keeps moving between the fifteen-a-second updates.
                float lead = WorldFxRule.Lead(now - copy.MoveAt);
                var pos = new Vector3(
                    copy.MovePos.x + copy.MoveVel.x * lead,
                    copy.MovePos.y + copy.MoveVel.y * lead,
                    copy.MovePos.z + copy.MoveVel.z * lead);
                try { go!.transform.SetPositionAndRotation(pos, copy.MoveRot); }
                catch { copy.HasMove = false; }
            }

            // A copy still loading has no instance yet; it is kept until Until passes, so a bundle
            // that never arrives is dropped after MaxCopyLife or MaxAttachedLife.
            if (!Il2CppUtil.Alive(go))
            {
                if (expired)
                {
                    _copies.RemoveAt(i);
                    copy.Gone = true;
                    copy.Object = null;
                }
                continue;
            }

            bool destroyed = !go!.activeInHierarchy;

            // A copy also stops on its own once its visible parts have played
            // out (WorldFxRule.CopyFinished).
            bool settled = false;
            // Inspection waits SettleSeconds so a bundle whose particles have not started yet is
            // not taken as already played out, and then runs at most ten times a second per copy.
            if (!destroyed && !expired && now >= copy.CheckAfter && now >= copy.NextInspect)
            {
                copy.NextInspect = now + 0.1f;
                Inspect(go!, out bool playing, out bool otherVisible);
                if (playing) copy.SawPlaying = true;
                settled = WorldFxRule.CopyFinished(true, copy.SawPlaying, playing, otherVisible);
                // OldRuleCutAt marks the first time the copy looked idle without counting as
                // finished; EndCopy measures from it how long such copies were held until their
                // END.
                if (!playing && !settled && copy.OldRuleCutAt < 0f) copy.OldRuleCutAt = now;
            }

            if (!destroyed && !expired && !settled) continue;

            _copies.RemoveAt(i);
            copy.Gone = true;
            copy.Object = null;
            // An inactive instance has already gone back to the pool or been switched off by its
            // own logic; releasing it again could hand back an instance the pool has already
            // reused.
            if (destroyed) continue; // already inactive: do not touch it again
            try
            {
                MonsterFxSync.StopLinePaths(go!);
                AddressGameObjectPool.Instance?.ReleaseGameObject(go!);
            }
            catch (Exception ex)
            {
                Fail("release", ex);
            }
        }
    }

    /// <summary>Whether a copy still has particles playing or other visible renderers.</summary>
    static void Inspect(GameObject go, out bool playing, out bool otherVisible)
    {
        playing = false;
        otherVisible = false;
        try
        {
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != null && ps.isPlaying)
                {
                    playing = true;
                    break;
                }

            // Only active renderers are collected, unlike HasVisual, since only what can be seen
            // keeps a copy alive.
            foreach (var r in go.GetComponentsInChildren<Renderer>(false))
                if (r != null && r.enabled &&
                    r.TryCast<ParticleSystemRenderer>() == null)
                {
                    otherVisible = true;
                    break;
                }
        }
        catch
        {
            // An exception counts as playing, so a copy that cannot be inspected is ended only by
            // its END or its time limit.
            playing = true; // cannot tell: let time end it
        }
    }

    public void Clear()
    {
        for (int i = 0; i < _copies.Count; i++)
        {
            var copy = _copies[i];
            copy.Gone = true;
            var go = copy.Object;
            copy.Object = null;
            if (!Il2CppUtil.Alive(go)) continue;
            try
            {
                MonsterFxSync.StopLinePaths(go!);
                AddressGameObjectPool.Instance?.ReleaseGameObject(go!);
            }
            catch
            {
            }
        }

        // Copies are released before the lists are cleared, so none stays in the world after a
        // session ends.
        _copies.Clear();
        _watched.Clear();
        _active.Clear();
        _nowActive.Clear();
        _primed = false;
        _bones.Clear();
        // Move order is forgotten, so a peer that reconnects with a fresh sequence is not treated
        // as stale.
        _lastMoveSeq.Clear();
    }

    public void OnGameClose() => Clear();

    void Fail(string what, Exception ex)
    {
        // Only the first failure is logged; later failures are silent, and processing goes on at
        // each later call.
        if (_failed) return;
        _failed = true;
        Log.Warn($"[PlayerWorldFx] {what} failed; world effects stop travelling: {ex.Message}");
    }

    public string Describe() =>
        $"playerWorldFx(sent={Sent} played={Played} dropped={Dropped} skipped={Skipped} " +
        $"tooFar={TooFar} nearestRejected={(float.IsInfinity(NearestRejected) ? "none" : NearestRejected.ToString("0.0") + "m")} " +
        $"noVisual={NoVisual} nearOwnEnemy={NearOwnEnemy} whileDead={WhileDead} nearOwnProjectile={NearOwnProjectile} " +
        $"attached={Attached} attachFallback={AttachFallback} copies={_copies.Count} watching={_watched.Count} " +
        $"travelling={Travelling} moves sent/applied/stale={MovesSent}/{MovesApplied}/{StaleMoves} " +
        $"heldForEnd={HeldForEnd} heldSeconds={HeldSeconds:0.0} capped={Capped} linePaths={LinePaths} " +
        $"asShots={AsShots} replacedByShots={ReplacedByShots})";

    /// <summary>
    ///     An effect of ours still in flight, remembered so its single END
    ///     message can release the copies.
    /// </summary>
    sealed class Watched
    {
        public int Id;
        public GameObject? Object;
        public float Until;
        public string? Address;
        public bool Attached, Travelled;
        public Vector3 StartPos;
        public Vector3 SentPos;
        public Vector3 SentEuler;
    }

    /// <summary>A pooled bundle spawned locally for one remote effect.</summary>
    sealed class Copy
    {
        public int Id;
        public byte Peer;
        public string? Address;
        public GameObject? Object;
        public float Until;
        public float CheckAfter;
        public Il2CppSystem.Action<GameObject, Il2CppSystem.Object> Callback = null!;
        public bool Gone;

        // attached copies follow a ghost bone instead of holding a place
        public Transform? Follow;
        public Vector3 LocalPos;
        public Quaternion LocalRot;

        // a floating copy follows its master's moves: position at the last
        // message, carried ahead along the last measured velocity
        public bool HasMove;
        public Vector3 MovePos;
        public Vector3 MoveVel;
        public Quaternion MoveRot;
        public float MoveAt;
        public float MoveSenderTime;

        // whether its particles were seen playing, when to look again, and
        // when it first looked played out without being finished
        public bool SawPlaying;
        public float NextInspect;
        public float OldRuleCutAt = -1f;
    }
}
