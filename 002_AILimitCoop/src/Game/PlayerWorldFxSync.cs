using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Makes a remote teammate's skill effects visible here.
/// <para>
/// Newly activated pooled effects near the local player are published with their pool address
/// and placement, either in world space or relative to a bone of our body. While they live,
/// their movement, line-path end points and animator states are sent as well, and their end is
/// announced.
/// </para>
/// <para>
/// Received effects are fetched from the same pool and played at the sender's ghost, following
/// its bone or the reported movement, and are released when they end, finish playing, lapse or
/// the sender leaves the level.
/// </para>
/// </summary>
public sealed class PlayerWorldFxSync
{
    private const float ScanInterval = 0.05f;
    private const float OwnRadius = 22;
    /// <summary>
    /// A copy, or a watched effect, lapses after this many seconds even if no end message arrives.
    /// </summary>
    private const float MaxCopyLife = 180f;
    private const float MaxAttachedLife = 180f;
    public int Travelling;
    /// <summary>Seconds a copy plays before it is judged finished; a just-spawned effect is young.</summary>
    private const float SettleSeconds = 0.4f;
    /// <summary>Hard ceiling on concurrently played teammate-skill copies.</summary>
    private const int MaxCopies = 160;
    /// <summary>Per-second world-effect budget.</summary>
    private const int MaxPerSecond = 80;
    private readonly CoopRuntime _rt;
    private readonly HashSet<nint> _active = new();
    private readonly HashSet<nint> _nowActive = new();
    private readonly List<Copy> _copies = new();
    private int _nextEffectId;
    private float _nextScan;
    private float _windowStart;
    private int _windowCount;
    private bool _primed;
    private bool _failed;

    public int Sent, Played, Dropped, Skipped, Capped;
    public int TooFar, NoVisual, LinePaths;
    public int Attached, AttachFallback;
    public int NearOwnProjectile, NearOwnTarget, NearOwnEnemy, WhileDead;
    public int Casts, BossNamed;

    /// <summary>Spell effects near a shot point or a target of our current cast.</summary>
    public int SpellsOnTargets;
    /// <summary>The last few visible effects rejected as too far, with their distance.</summary>
    private readonly Queue<string> _rejected = new();
    public int LineEndsSent, LineEndsApplied, LineAnchors;
    private ushort _lineSeq;
    public float NearestRejected = float.PositiveInfinity;
    private bool _alive;
    public int AsShots;
    public int ReplacedByShots;
    private readonly List<(float X, float Y, float Z)> _shotPoints = new();
    private readonly List<(float X, float Y, float Z)> _projectiles = new();
    private readonly Dictionary<(byte Peer, string Path), Transform> _bones = new();
    private readonly List<(float X, float Y, float Z)> _castTargets = new();
    private readonly List<(float X, float Y, float Z)> _fighting = new();
    private readonly List<(float X, float Y, float Z)> _bosses = new();
    public int AnimStatesSent, AnimStatesApplied, AnimStatesUnmatched;
    private float _castUntil;
    private const float CastWindow = 8f;
    private float _lastSync = -1f;
    private float _nextMove;
    private ushort _moveSeq;
    private readonly List<Watched> _watched = new();
    private readonly Dictionary<byte, ushort> _lastMoveSeq = new();
    private readonly Dictionary<byte, ushort> _lastLineSeq = new();
    private readonly HashSet<string> _travellers = new();
    private Transform _localRoot;
    public int MovesSent, MovesApplied, StaleMoves;
    public int HeldForEnd;
    public float HeldSeconds;
    public static int NotOurs;
    private const float NpcEffectRadius = 6;
    private readonly List<Vector3> _npcs = new();
    private float _nextNpcRefresh;
    private const float ShotReplaceRadius = 3;
    /// <summary>
    /// An effect we published and still follow, so its moves, ends and animator states can be sent.
    /// </summary>
    private sealed class Watched
    {
        public int Id;
        public GameObject Object;
        public float Until;
        public string Address;
        public bool Attached, Travelled;
        public Vector3 StartPos, SentPos, SentEuler;
        public LineRenderPath[] Paths;
        public Vector3[] SentEnds;
        public Animator[] Anims;
        public int[] SentStates;
    }

    /// <summary>
    /// A teammate's effect played here, keyed by sender peer and effect id.
    /// </summary>
    private sealed class Copy
    {
        public int Id;
        public byte Peer;
        public string Address;
        public GameObject Object;
        public float Until;
        public float CheckAfter;
        public Il2CppSystem.Action<GameObject, Il2CppSystem.Object> Callback;
        public bool Gone;
        public Transform Follow;
        public Vector3 LocalPos;
        public Quaternion LocalRot;
        public bool HasMove;
        public Vector3 MovePos, MoveVel;
        public Quaternion MoveRot;
        public float MoveAt, MoveSenderTime;
        public bool SawPlaying;
        public float NextInspect;
        public Dictionary<byte, Vector3> Ends;
        public LineRenderPath[] Paths;
        public List<(LineRenderPath P, Transform T, Vector3 Pos, GameObject Made)> EndRestore;
        public Dictionary<byte, PlayerWorldFxAnimMsg.Entry> AnimStates;
        public Animator[] Anims;
        public List<(Transform T, Vector3 Pos, Quaternion Rot)> AnimRestore;
        /// <summary>
        /// -1 means the copy has not yet been seen to stop playing.
        /// </summary>
        public float OldRuleCutAt = -1f;
    }

    public PlayerWorldFxSync(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnPlayerWorldFx += Receive;
        rt.Session.OnPlayerWorldFxMove += ReceiveMove;
        rt.Session.OnPlayerWorldFxLine += ReceiveLine;
        rt.Session.OnPlayerWorldFxAnim += ReceiveAnim;
        rt.Session.OnSessionEnded += _ => Clear();
    }

    private bool Enabled => CoopConfig.SyncPlayerWorldEffects.Value && _rt.GameActive && _rt.Session.IsConnected;

    public void Tick(float now)
    {
        // Copies and watched effects are handled before the enabled check, so held copies still
        // follow, expire and return to the pool, and ends are still announced, while syncing is
        // off or a level is loading.
        if (_copies.Count > 0) ExpireCopies(now);
        if (_watched.Count > 0) PublishEnds(now);
        // Unpriming makes the first scan after a load or re-enable record the active set without
        // publishing anything.
        if (!Enabled || GameState.IsLoadingLevel) { _active.Clear(); _primed = false; return; }
        if (_watched.Count > 0 && now >= _nextMove)
        {
            // Move, line and animator updates go out at 15 per second, while scans run at 20 per
            // second.
            _nextMove = now + 1f / 15f;
            try { PublishMoves(now); } catch (Exception ex) { Fail("move send", ex); }
            try { PublishLines(); } catch (Exception ex) { Fail("line send", ex); }
            try { PublishAnims(); } catch (Exception ex) { Fail("animator send", ex); }
        }
        if (now < _nextScan) return;
        _nextScan = now + ScanInterval;
        try { Scan(now); }
        catch (Exception ex) { Fail("scan", ex); }
    }

    private void Scan(float now)
    {
        var pool = AddressGameObjectPool.Instance?._AddressPoolList;
        var local = GameState.LocalPlayer;
        if (pool == null || local == null) { _active.Clear(); _primed = false; return; }

        _alive = GameState.SafeHp(local) > 0;
        var ourPos = GameState.SafePosition(local);
        _localRoot = local.transform;
        _rt.MonsterHost?.CollectFightingSimulated(_fighting, _bosses);
        // _projectiles gets enemy projectile origins and our shot points, while _shotPoints is
        // cleared and holds our shot points alone for the spell test.
        _rt.EnemyFx?.CollectProjectileOrigins(_projectiles, now);
        _rt.PlayerShots?.CollectShotPoints(_projectiles, now);
        _shotPoints.Clear();
        _rt.PlayerShots?.CollectShotPoints(_shotPoints, now);
        CollectCastTargets(local, now);
        int level = GameState.CurrentLevelId;
        RefreshNpcs(now);

        _nowActive.Clear();
        foreach (var entry in pool)
        {
            var list = entry.Value;
            if (list == null) continue;
            for (int i = 0; i < list.Count; i++)
            {
                var go = list[i];
                if (!go.Alive() || !go.activeInHierarchy) continue;
                _nowActive.Add(go.Pointer);
                // Only pool objects absent from the previous scan are published. The first scan
                // after priming is lost only records what is already active, so effects that were
                // live before enabling, loading or reconnecting are never sent as new.
                if (_primed && !_active.Contains(go.Pointer)) TryPublish(entry.Key, go, ourPos, level, now);
            }
        }

        _active.Clear();
        foreach (var p in _nowActive) _active.Add(p);
        _primed = true;
    }

    /// <summary>
    /// A drop in confidence while in an attack state marks a cast. For a while after it, our
    /// lock target and our PvP lock count as targets of that cast.
    /// </summary>
    private void CollectCastTargets(Player local, float now)
    {
        _castTargets.Clear();
        float c = -1;
        // A read failure leaves -1, which blocks the drop test now and, through _lastSync, on the
        // next scan.
        try { c = local.GetConfidence(); } catch { }
        // A cast is a confidence drop of more than 0.5 between scans while the state name contains
        // "Attack". For example, 3.0 to 2.4 counts and 3.0 to 2.6 does not. Each drop renews the
        // 8s window, and Casts counts only drops that open a new window.
        if (_lastSync >= 0 && c >= 0 && c < _lastSync - 0.5f
            && GameState.SafeStateName(local).IndexOf("Attack", StringComparison.Ordinal) >= 0)
        {
            if (now >= _castUntil) Casts++;
            _castUntil = now + CastWindow;
        }
        _lastSync = c;
        if (now >= _castUntil || !_alive) return;
        try
        {
            var t = local._LockTarget;
            if (t != null) { var p = GameState.SafePosition(t); _castTargets.Add((p.x, p.y, p.z)); }
        }
        catch { }
        var lock_ = PvpLock.Current();
        if (lock_ != null && lock_.Root.Alive())
        {
            var p = lock_.Root.transform.position;
            _castTargets.Add((p.x, p.y, p.z));
        }
    }

    private void TryPublish(string address, GameObject go, Vector3 origin, int level, float now)
    {
        if (string.IsNullOrEmpty(address) || level <= 0) return;
        var t = go.transform;
        var p = t.position;
        float ox = p.x - origin.x, oy = p.y - origin.y, oz = p.z - origin.z;
        var why = WorldFxRule.Why(_alive, origin.x, origin.y, origin.z, p.x, p.y, p.z,
            _fighting, _projectiles, _castTargets, _bosses);
        // The boss-name rule applies only when nothing else matched and a boss is in the fight.
        if (why == WorldFxReason.None && _bosses.Count > 0)
        {
            // With a boss in the fight, effects named for a boss count as near our enemy.
            string ptp = null;
            try { ptp = t.parent != null ? t.parent.name : null; } catch { }
            if (WorldFxRule.IsBossEffect(go.name, ptp)) { why = WorldFxReason.NearMyEnemy; BossNamed++; }
        }
        bool relevant = why == WorldFxReason.NearMyEnemy;
        if (why == WorldFxReason.NearMyProjectile) NearOwnProjectile++;
        if (why == WorldFxReason.NearMyTarget) NearOwnTarget++;
        if (why == WorldFxReason.None)
        {
            TooFar++;
            var dist = UnityMath.Sqrt(ox * ox + oy * oy + oz * oz);
            if (dist < NearestRejected) NearestRejected = dist;
            // remember only visible rejections, the last few of them.
            if (HasVisual(go))
            {
                // The address is cut to 8 characters and the distance rounded to whole meters.
                // Only the last 6 entries are kept.
                _rejected.Enqueue($"{(address.Length > 8 ? address.Substring(0, 8) : address)}@{dist:0}");
                while (_rejected.Count > 6) _rejected.Dequeue();
            }
            return;
        }
        if (!HasVisual(go)) { NoVisual++; return; }
        // Pickups are world state and collected by whoever walks over them.
        if (WorldPickupGuard.KeepLocal(address, go)) return;
        if (relevant) { NearOwnEnemy++; if (!_alive) WhileDead++; }
        // A copy we spawned for a teammate comes from the same pool and turns up here as newly
        // active. Without this check it would be published back to its sender as our own effect.
        if (IsCopyOfOurs(go)) return;   // this effect IS a mirrored remote effect on our screen
        // An effect already sent as a shot is not sent again.
        if (_rt.PlayerShots?.IsOutgoing(go.Pointer) ?? false) { AsShots++; return; }
        bool spellOnThem = SpellOnTarget(go, p, now);
        if (IsSomeoneElses(go, why, spellOnThem)) { NotOurs++; return; }
        if (spellOnThem) SpellsOnTargets++;
        if (now - _windowStart >= 1f) { _windowStart = now; _windowCount = 0; }
        // The counter grows even for dropped effects. Within one window the 81st and later effects
        // are dropped, and the window restarts once a full second has passed since it began.
        if (++_windowCount > MaxPerSecond) { Dropped++; return; }
        // Effect ids are never 0. After the counter wraps through the negative values, it skips 0
        // and goes on at 1.
        if (++_nextEffectId == 0) _nextEffectId++;
        var msg = new PlayerWorldFxMsg { LevelId = level, EffectId = _nextEffectId, Address = address };
        // Only effects kept for being near us can attach, and only when their parent path lies
        // under our body. Otherwise they are placed in world space.
        string attach = why == WorldFxReason.NearMe && _localRoot != null && t.parent != null
            ? MonsterFxSync.PathUnder(t.parent, _localRoot) : null;
        if (attach != null)
        {
            // it hangs under our own body: send its placement relative to that bone.
            var local = t.localPosition;
            var rot = t.localEulerAngles;
            msg.Attached = true;
            msg.Attach = attach;
            // Placement holds position then Euler angles: local to the bone when attached, world
            // otherwise.
            msg.Placement[0] = local.x;
            msg.Placement[1] = local.y;
            msg.Placement[2] = local.z;
            msg.Placement[3] = rot.x;
            msg.Placement[4] = rot.y;
            msg.Placement[5] = rot.z;
            Attached++;
        }
        else
        {
            var rot = t.eulerAngles;
            msg.Placement[0] = p.x;
            msg.Placement[1] = p.y;
            msg.Placement[2] = p.z;
            msg.Placement[3] = rot.x;
            msg.Placement[4] = rot.y;
            msg.Placement[5] = rot.z;
        }
        _rt.Session.SendPlayerWorldFx(msg);
        Sent++;
        _watched.Add(new Watched {
            Id = msg.EffectId, Object = go, Until = now + (msg.Attached ? MaxAttachedLife : MaxCopyLife),
            Address = address, Attached = msg.Attached, StartPos = p, SentPos = p,
            SentEuler = t.eulerAngles,
        });
    }

    /// <summary>
    /// Sends the position and rotation of world-placed watched effects that have moved enough,
    /// in batches of 24 and at most two batches per tick.
    /// </summary>
    private void PublishMoves(float now)
    {
        int level = GameState.CurrentLevelId;
        if (level <= 0) return;
        PlayerWorldFxMoveMsg msg = null;
        int sent = 0;
        for (int i = 0; i < _watched.Count; i++)
        {
            var w = _watched[i];
            if (w.Attached) continue;              // attached copies follow the bone
            var go = w.Object;
            if (!go.Alive() || !go.activeInHierarchy) continue;
            var t = go.transform;
            var pos = t.position;
            var euler = t.eulerAngles;
            float angleDelta = Math.Max(Math.Abs(DeltaAngle(w.SentEuler.x, euler.x)),
                Math.Max(Math.Abs(DeltaAngle(w.SentEuler.y, euler.y)), Math.Abs(DeltaAngle(w.SentEuler.z, euler.z))));
            if (!WorldFxRule.ShouldSendMove(pos.x - w.SentPos.x, pos.y - w.SentPos.y, pos.z - w.SentPos.z, angleDelta)) continue;
            // SentPos moves only when a move is sent, so slow drift adds up until it crosses the
            // threshold.
            w.SentPos = pos;
            w.SentEuler = euler;
            if (!w.Travelled)
            {
                float dx = pos.x - w.StartPos.x, dy = pos.y - w.StartPos.y, dz = pos.z - w.StartPos.z;
                // Squared distance: travelling starts once the effect is 1m from where it spawned.
                // Only the first 12 distinct addresses are logged.
                if (dx * dx + dy * dy + dz * dz >= 1f)
                {
                    w.Travelled = true;
                    Travelling++;
                    if (_travellers.Count < 12 && _travellers.Add(w.Address ?? ""))
                        Log.Info($"[PlayerWorldFx] effect {w.Address} travels; its copies now follow it");
                }
            }
            msg ??= new PlayerWorldFxMoveMsg { LevelId = level, Sequence = ++_moveSeq, Time = now };
            msg.Entries.Add(new PlayerWorldFxMoveMsg.Entry { EffectId = w.Id,
                X = pos.x, Y = pos.y, Z = pos.z,
                Pitch = euler.x, Yaw = euler.y, Roll = euler.z });
            if (msg.Entries.Count >= 24)
            {
                _rt.Session.SendPlayerWorldFxMove(msg);
                MovesSent += msg.Entries.Count;
                msg = null;
                // Each tick sends at most 48 entries. Effects after the cut keep their old SentPos
                // and are picked up on a later tick.
                if (++sent >= 2) break;
            }
        }
        if (msg != null) { _rt.Session.SendPlayerWorldFxMove(msg); MovesSent += msg.Entries.Count; }
    }

    /// <summary>
    /// Sends the end points of the watched effects' line paths (up to eight per effect) when
    /// they have moved by 10cm or more, in batches of 32 and at most two batches per tick.
    /// </summary>
    private void PublishLines()
    {
        int level = GameState.CurrentLevelId;
        if (level <= 0) return;
        PlayerWorldFxLineMsg msg = null;
        int batches = 0;
        for (int i = 0; i < _watched.Count; i++)
        {
            var w = _watched[i];
            var go = w.Object;
            if (!go.Alive() || !go.activeInHierarchy) continue;
            if (w.Paths == null)
            {
                var found = go.GetComponentsInChildren<LineRenderPath>(true);
                int n = Math.Min(found?.Length ?? 0, 8);
                w.Paths = new LineRenderPath[n];
                w.SentEnds = new Vector3[n];
                for (int k = 0; k < n; k++) { w.Paths[k] = found[k]; w.SentEnds[k] = new Vector3(float.MaxValue, 0, 0); }
            }
            for (int j = 0; j < w.Paths.Length; j++)
            {
                var line = w.Paths[j];
                if (line == null) continue;
                var end = line.EndPoint;
                if (end == null) continue;
                var pos = end.position;
                var shown = w.SentEnds[j];
                // x == float.MaxValue marks an end that was never sent, so the first pass always
                // sends it. After that an end is sent only once it has moved 10cm, compared
                // squared (0.01).
                if (shown.x != float.MaxValue && (pos - shown).sqrMagnitude < 0.1f * 0.1f) continue;
                w.SentEnds[j] = pos;
                msg ??= new PlayerWorldFxLineMsg { LevelId = level, Sequence = ++_lineSeq };
                msg.Entries.Add(new PlayerWorldFxLineMsg.Entry { EffectId = w.Id, Path = (byte)j,
                    X = pos.x, Y = pos.y, Z = pos.z });
                if (msg.Entries.Count >= 32)
                {
                    _rt.Session.SendPlayerWorldFxLine(msg);
                    LineEndsSent += msg.Entries.Count;
                    msg = null;
                    // Ends after the cut keep their old SentEnds and go out on a later tick.
                    if (++batches >= 2) return;
                }
            }
        }
        if (msg != null) { _rt.Session.SendPlayerWorldFxLine(msg); LineEndsSent += msg.Entries.Count; }
    }

    /// <summary>
    /// Sends an animator's state when it CHANGES, with its normalized time and the animator's
    /// local pose, for up to eight animators per effect, in batches of 16 and at most four
    /// batches per tick.
    /// </summary>
    private void PublishAnims()
    {
        int level = GameState.CurrentLevelId;
        if (level <= 0) return;
        PlayerWorldFxAnimMsg msg = null;
        int batches = 0;
        for (int i = 0; i < _watched.Count; i++)
        {
            var w = _watched[i];
            var go = w.Object;
            if (!go.Alive() || !go.activeInHierarchy) continue;
            if (w.Anims == null)
            {
                var found = go.GetComponentsInChildren<Animator>(true);
                int n = Math.Min(found?.Length ?? 0, 8);
                w.Anims = new Animator[n];
                w.SentStates = new int[n];
                for (int k = 0; k < n; k++) w.Anims[k] = found[k];
            }
            for (int j = 0; j < w.Anims.Length; j++)
            {
                var a = w.Anims[j];
                if (a == null || !a.isActiveAndEnabled) continue;
                var ctl = a.runtimeAnimatorController;
                if (ctl == null) continue;
                var st = a.GetCurrentAnimatorStateInfo(0);
                int hash = st.fullPathHash;
                // SentStates starts at 0 and a zero hash is skipped, so 0 means nothing has been
                // sent yet. A state goes out only when the full path hash differs from the last
                // one sent for that animator.
                if (hash == 0 || hash == w.SentStates[j]) continue;
                w.SentStates[j] = hash;
                var t = a.transform;
                var lp = t.localPosition;
                var lr = t.localEulerAngles;
                msg ??= new PlayerWorldFxAnimMsg { LevelId = level };
                // Controllers are matched by a hash of their name, and the normalized time is
                // clamped to 0..10000.
                msg.Entries.Add(new PlayerWorldFxAnimMsg.Entry {
                    EffectId = w.Id, Animator = (byte)j,
                    Controller = AILimitCoop.Util.Il2CppUtil.StableHash(ctl.name),
                    StateHash = hash,
                    NormalizedTime = Math.Clamp(st.normalizedTime, 0, 10000),
                    PX = lp.x, PY = lp.y, PZ = lp.z, RX = lr.x, RY = lr.y, RZ = lr.z,
                });
                if (msg.Entries.Count >= 16)
                {
                    _rt.Session.SendPlayerWorldFxAnim(msg);
                    AnimStatesSent += msg.Entries.Count;
                    msg = null;
                    if (++batches >= 4) return;
                }
            }
        }
        if (msg != null) { _rt.Session.SendPlayerWorldFxAnim(msg); AnimStatesSent += msg.Entries.Count; }
    }

    private void ReceiveAnim(PlayerWorldFxAnimMsg msg)
    {
        try
        {
            if (!Enabled || msg == null || !msg.IsValid || msg.LevelId != GameState.CurrentLevelId) return;
            foreach (var e in msg.Entries)
                for (int i = 0; i < _copies.Count; i++)
                {
                    var c = _copies[i];
                    if (c.Id != e.EffectId || c.Peer != msg.PeerId) continue;
                    c.AnimStates ??= new Dictionary<byte, PlayerWorldFxAnimMsg.Entry>();
                    c.AnimStates[e.Animator] = e;
                    break;
                }
        }
        catch (Exception ex) { Fail("animator", ex); }
    }

    /// <summary>
    /// Poses the copy's animators into the sender's reported states: the animator's local pose
    /// is set and the state is played at the reported normalized time. The original pose is
    /// remembered and restored when the copy goes back to the pool. States that match no
    /// animator are dropped; states of inactive animators wait.
    /// </summary>
    private void ApplyAnims(Copy c, GameObject go)
    {
        if (c.Anims == null)
        {
            var found = go.GetComponentsInChildren<Animator>(true);
            // The receiver looks at up to 12 animators, while a sender reports indices 0..7.
            int n = Math.Min(found?.Length ?? 0, 12);
            c.Anims = new Animator[n];
            for (int k = 0; k < n; k++) c.Anims[k] = found[k];
        }
        List<byte> applied = null;
        foreach (var kv in c.AnimStates)
        {
            var e = kv.Value;
            var a = MatchAnimator(c.Anims, e.Animator, e.Controller);
            // A state with no matching animator, or one the animator lacks, is dropped rather than
            // retried.
            if (a == null) { (applied ??= new()).Add(kv.Key); AnimStatesUnmatched++; continue; }
            if (!a.isActiveAndEnabled) continue;
            if (!a.HasState(0, e.StateHash)) { (applied ??= new()).Add(kv.Key); AnimStatesUnmatched++; continue; }
            var t = a.transform;
            // remember the pooled original on FIRST write only.
            c.AnimRestore ??= new();
            // Only the first write for a transform is recorded. A later state must not overwrite
            // the pooled original with a pose we set ourselves.
            bool have = false;
            foreach (var r in c.AnimRestore) if (r.T != null && r.T.Pointer == t.Pointer) { have = true; break; }
            if (!have) c.AnimRestore.Add((t, t.localPosition, t.localRotation));
            t.localPosition = new Vector3(e.PX, e.PY, e.PZ);
            t.localRotation = Quaternion.Euler(e.RX, e.RY, e.RZ);
            a.Play(e.StateHash, 0, e.NormalizedTime);
            AnimStatesApplied++;
            (applied ??= new()).Add(kv.Key);
        }
        // Keys are collected and removed after the loop because the dictionary cannot change while
        // it is enumerated. Entries for inactive animators stay and are tried on a later tick.
        if (applied != null) foreach (var k in applied) c.AnimStates.Remove(k);
        if (c.AnimStates.Count == 0) c.AnimStates = null;
    }

    /// <summary>Find the sender's animator in this copy by controller, preferring the same index.</summary>
    private static Animator MatchAnimator(Animator[] anims, byte index, int controller)
    {
        bool Same(Animator a, int c)
            => a != null && a.runtimeAnimatorController != null
               && AILimitCoop.Util.Il2CppUtil.StableHash(a.runtimeAnimatorController.name) == c;
        // The same index with the same controller wins. Otherwise the first animator with that
        // controller is used, since child order may differ between machines.
        if (index < anims.Length && Same(anims[index], controller)) return anims[index];
        foreach (var a in anims) if (Same(a, controller)) return a;
        return null;
    }

    private static void RestoreAnims(Copy c)
    {
        if (c?.AnimRestore == null) return;
        foreach (var r in c.AnimRestore)
            try
            {
                if (r.T != null) { r.T.localPosition = r.Pos; r.T.localRotation = r.Rot; }
            }
            catch { }
        c.AnimRestore = null;
        c.AnimStates = null;
    }

    /// <summary>
    /// Receives line-path end points for our copies; out-of-order batches from a peer are
    /// ignored. They are applied while the copies are updated.
    /// </summary>
    private void ReceiveLine(PlayerWorldFxLineMsg msg)
    {
        try
        {
            if (!Enabled || msg == null || !msg.IsValid || msg.LevelId != GameState.CurrentLevelId) return;
            // Uses the same staleness test as move batches. Animator batches carry no sequence, so
            // the latest entry per animator simply wins.
            if (_lastLineSeq.TryGetValue(msg.PeerId, out var seen) && PlayerWorldFxMoveMsg.IsStale(msg.Sequence, seen)) return;
            _lastLineSeq[msg.PeerId] = msg.Sequence;
            foreach (var e in msg.Entries)
                for (int i = 0; i < _copies.Count; i++)
                {
                    var c = _copies[i];
                    if (c.Id != e.EffectId || c.Peer != msg.PeerId) continue;
                    c.Ends ??= new Dictionary<byte, Vector3>();
                    c.Ends[e.Path] = new Vector3(e.X, e.Y, e.Z);
                    break;
                }
        }
        catch (Exception ex) { Fail("line", ex); }
    }

    /// <summary>Moves the copy's line-path end points to the received positions, remembering the originals.</summary>
    private void ApplyEnds(Copy c, GameObject go)
    {
        if (c.Paths == null)
        {
            var found = go.GetComponentsInChildren<LineRenderPath>(true);
            int n = Math.Min(found?.Length ?? 0, 8);
            c.Paths = new LineRenderPath[n];
            for (int k = 0; k < n; k++) c.Paths[k] = found[k];
        }
        foreach (var kv in c.Ends)
        {
            // Ends stay in the dictionary and are applied again on every tick, which keeps pinning
            // them. A path index beyond the paths this copy has is ignored.
            if (kv.Key >= c.Paths.Length) continue;
            var line = c.Paths[kv.Key];
            if (line == null) continue;
            var end = line.EndPoint;
            c.EndRestore ??= new();
            GameObject made = null;
            if (end == null)
            {
                // A path without an end point gets an anchor of our own, destroyed on restore.
                made = new GameObject("ModLineEnd");
                c.EndRestore.Add((line, null, Vector3.zero, made));
                // The anchor is set as the path's end point before Init is tried, and any failure
                // from Init is ignored.
                line.EndPoint = made.transform;
                end = made.transform;
                LineAnchors++;
                try { line.Init(); } catch { }
            }
            else
            {
                bool seen = false;
                // A path with an anchor we made is already listed by its path, so a later pass
                // does not record the anchor's position as an original.
                foreach (var r in c.EndRestore) if (r.P != null && r.P.Pointer == line.Pointer) { seen = true; break; }
                if (!seen) c.EndRestore.Add((line, end, end.localPosition, null));
            }
            end.position = kv.Value;
            LineEndsApplied++;
        }
    }

    private static void RestoreEnds(Copy c)
    {
        RestoreAnims(c);
        // RestoreAnims runs first and also discards pending animator states, even when there are
        // no line ends to restore.
        if (c?.EndRestore == null) return;
        foreach (var r in c.EndRestore)
            try
            {
                if (r.Made != null)
                {
                    if (r.P != null) r.P.EndPoint = null;
                    UnityEngine.Object.Destroy(r.Made);
                }
                else if (r.T != null) r.T.localPosition = r.Pos;
            }
            catch { }
        c.EndRestore = null;
    }

    private static float DeltaAngle(float from, float to)
    {
        // The C# remainder keeps the sign of the dividend, and the result is folded into
        // -180..180. For example, 350 to 10 gives -340, which becomes +20, and 10 to 350 gives
        // -20.
        float d = (to - from) % 360f;
        if (d > 180f) d -= 360f;
        else if (d < -180f) d += 360f;
        return d;
    }

    /// <summary>
    /// Tell them a watched effect has ended or lapsed, so its copy can let go sooner. Copies
    /// that never hear it still stop when they finish playing or lapse.
    /// </summary>
    private void PublishEnds(float now)
    {
        int level = GameState.CurrentLevelId;
        // Walks backwards so RemoveAt keeps the remaining indices valid.
        for (int i = _watched.Count - 1; i >= 0; i--)
        {
            var w = _watched[i];
            var go = w.Object;
            // An effect past its lifetime is announced as ended even when it is still active. Ends
            // are sent only in a level.
            if (!go.Alive() || !go.activeInHierarchy || now >= w.Until)
            {
                _watched.RemoveAt(i);
                if (level > 0) _rt.Session.SendPlayerWorldFx(new PlayerWorldFxMsg
                    { LevelId = level, EffectId = w.Id, End = true });
            }
        }
    }

    private static bool HasVisual(GameObject go)
    {
        try
        {
            // Inactive children count. A failure counts as having no visual.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r != null) return true;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != null) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Once a second, collects the positions of living NPCs that have a target and of helpers
    /// that are not parked.
    /// </summary>
    private void RefreshNpcs(float now)
    {
        if (now < _nextNpcRefresh) return;
        _nextNpcRefresh = now + 1f;
        _npcs.Clear();
        try
        {
            var root = GameState.CurrentLevelRoot;
            if (root == null) return;
            foreach (var m in GameState.CollectMonsters(root))
            {
                if (m != null && GameState.IsNpc(m) && GameState.SafeHp(m) > 0 && m._Target != null)
                    _npcs.Add(GameState.SafePosition(m));
                else if (m != null && GameState.IsHelper(m) && !HelperRules.IsParked(m))
                    _npcs.Add(GameState.SafePosition(m));
            }
        }
        catch { }
    }

    /// <summary>
    /// A spell effect within 6m of one of our shot points or cast targets, while we are alive
    /// and casting.
    /// </summary>
    private bool SpellOnTarget(GameObject go, Vector3 pos, float now)
    {
        if (!_alive || now >= _castUntil) return false;
        var name = go.name;
        // The spell prefix is compared case-insensitively. Only spells within 6m of a shot point
        // or cast target count.
        if (name == null || !name.StartsWith("Ef_Spell_", StringComparison.OrdinalIgnoreCase)) return false;
        return NearAny(_shotPoints, pos, 6f) || NearAny(_castTargets, pos, 6f);
    }

    private static bool NearAny(List<(float X, float Y, float Z)> points, Vector3 p, float radius)
    {
        for (int i = 0; i < points.Count; i++)
        {
            float dx = p.x - points[i].X, dy = p.y - points[i].Y, dz = p.z - points[i].Z;
            if (dx * dx + dy * dy + dz * dz <= radius * radius) return true;
        }
        return false;
    }

    /// <summary>
    /// Effects that are someone else's and must not be published as ours: mirrors and outgoing
    /// effects of the other syncs, projectiles near us, effects on ghosts, NPCs, helpers or
    /// monsters we do not own, and effects closer to an NPC or helper than to us.
    /// </summary>
    private bool IsSomeoneElses(GameObject go, WorldFxReason why, bool spellOnThem = false)
    {
        try
        {
            var ptr = go.Pointer;
            if (_rt.PlayerShots?.IsMirror(ptr) ?? false) return true;
            if (_rt.EnemyFx?.IsMirror(ptr) ?? false) return true;
            if (_rt.EnemyFx?.IsOutgoing(ptr) ?? false) return true;  // shown once, by EnemyFx
            // The projectile test applies only to effects kept for being near us. Effects kept for
            // other reasons may still carry bullets.
            if (why == WorldFxReason.NearMe)
            {
                // near us only: a bullet or flying object is a projectile, not our skill.
                if (go.GetComponentInChildren<Bullet>(true) != null
                    || go.GetComponentInChildren<FlyingObject>(true) != null) return true;
            }
            var owner = go.GetComponentInParent<Player>();
            // An effect under a ghost player is theirs, except a spell of ours that landed on
            // them.
            if (owner != null && GhostRegistry.IsGhostPlayer(owner.Pointer)) return !spellOnThem;  // rides a ghost, unless it is our spell on them
            // Order matters here. The ghost-owner test comes first, then our spell on a plain
            // monster counts as ours even where another peer speaks for that monster, and only
            // after that do NPCs, helpers and unowned monsters count as someone else's.
            var monster = go.GetComponentInParent<Monster>();
            // our spell landing on a monster counts as ours.
            if (spellOnThem && monster != null && !GameState.IsNpc(monster) && !GameState.IsHelper(monster)) return false;
            // on an NPC, a helper, or a monster someone else speaks for.
            if (monster != null
                && (GameState.IsNpc(monster) || GameState.IsHelper(monster)
                    || !_rt.Authority.IsMine(GameState.MonsterInstanceId(monster)))) return true;
            if (why == WorldFxReason.NearMe && _npcs.Count > 0 && _localRoot != null)
            {
                // an effect closer to an NPC or helper than to us is theirs.
                var ep = go.transform.position;
                float own = (ep - _localRoot.position).sqrMagnitude;
                foreach (var n in _npcs)
                {
                    float d = (ep - n).sqrMagnitude;
                    // An effect within 6m of an NPC or helper and nearer to it than to us is
                    // theirs. For example, 2m from the NPC and 3m from us means theirs. At 4m and
                    // 3m it stays ours.
                    if (d <= NpcEffectRadius * NpcEffectRadius && d < own) return true;   // theirs, not ours
                }
            }
        }
        catch { }
        return false;
    }

    private bool IsCopyOfOurs(GameObject go)
    {
        for (int i = 0; i < _copies.Count; i++)
        {
            var c = _copies[i].Object;
            if (c != null && c.Alive() && c.Pointer == go.Pointer) return true;
        }
        return false;
    }

    private void Receive(PlayerWorldFxMsg msg)
    {
        try
        {
            if (!Enabled || msg == null || !msg.IsValid || msg.LevelId != GameState.CurrentLevelId) return;
            // An end is handled before the ghost, cap and pool checks, so a copy is still released
            // after its sender has left the level or the cap is reached.
            if (msg.End) { EndCopy(msg.PeerId, msg.EffectId); return; }
            // Only played while the sender's ghost is in our level.
            var ghost = _rt.Ghosts.Get(msg.PeerId);
            if (!HereNow(ghost)) { Skipped++; return; }
            if (_copies.Count >= MaxCopies) { Capped++; return; }
            // Pickups are never copied.
            if (WorldPickupGuard.RefuseAddress(msg.Address)) return;
            var pool = AddressGameObjectPool.Instance;
            if (pool == null) { Skipped++; return; }

            float now = Time.realtimeSinceStartup;
            var copy = new Copy
            {
                Id = msg.EffectId, Peer = msg.PeerId, Address = msg.Address,
                Until = now + (msg.Attached ? MaxAttachedLife : MaxCopyLife),
                CheckAfter = now + SettleSeconds,
            };
            var pos = new Vector3(msg.Placement[0], msg.Placement[1], msg.Placement[2]);
            var rot = Quaternion.Euler(msg.Placement[3], msg.Placement[4], msg.Placement[5]);
            if (msg.Attached)
            {
                var parent = Bone(ghost, msg.Attach);
                if (parent == null) { Skipped++; return; }
                copy.Follow = parent;
                copy.LocalPos = pos;
                copy.LocalRot = rot;
                // The first spawn uses the bone's world placement, and after that ExpireCopies
                // keeps the copy on the bone each tick.
                pos = parent.TransformPoint(pos);
                rot = parent.rotation * rot;
            }

            // The converted delegate is kept on the copy so it stays referenced for as long as the
            // pool may call it.
            copy.Callback = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<GameObject, Il2CppSystem.Object>>(
                (Action<GameObject, Il2CppSystem.Object>)((go, _) => OnSpawned(copy, go)));
            Il2CppSystem.Nullable<Quaternion> nrot = new() { value = rot, hasValue = true };
            // The copy is listed before the pool request, so its callback can remove it on refusal
            // and later move, line and animator messages can find it by id while the prefab is
            // still loading.
            _copies.Add(copy);
            pool.GetGameObject(msg.Address, Il2CppUtil.MakeVec3(pos.x, pos.y, pos.z), nrot,
                new Il2CppSystem.Nullable<Vector3>(), copy.Callback, null);
            Played++;
        }
        catch (Exception ex) { Fail("receive", ex); }
    }

    private static bool HereNow(RemotePlayer ghost)
        => ghost != null && ghost.HasState && !ghost.IsLoading
           && ghost.LevelId == GameState.CurrentLevelId;

    private void ReceiveMove(PlayerWorldFxMoveMsg msg)
    {
        try
        {
            if (!Enabled || msg == null || !msg.IsValid || msg.LevelId != GameState.CurrentLevelId) return;
            // The stored sequence advances only on accepted batches. Each peer is tracked
            // separately.
            if (_lastMoveSeq.TryGetValue(msg.PeerId, out var seen) && PlayerWorldFxMoveMsg.IsStale(msg.Sequence, seen)) { StaleMoves++; return; }
            _lastMoveSeq[msg.PeerId] = msg.Sequence;
            float now = Time.realtimeSinceStartup;
            foreach (var e in msg.Entries)
            {
                Copy copy = null;
                for (int i = 0; i < _copies.Count; i++)
                    if (_copies[i].Id == e.EffectId && _copies[i].Peer == msg.PeerId) { copy = _copies[i]; break; }
                if (copy == null || copy.Follow != null) continue;   // unknown, or bone-attached
                if (copy.HasMove)
                {
                    // velocity from the previous report, for leading between reports
                    var (vx, vy, vz) = WorldFxRule.Velocity(
                        e.X - copy.MovePos.x, e.Y - copy.MovePos.y, e.Z - copy.MovePos.z,
                        msg.Time - copy.MoveSenderTime);
                    // Velocity uses the sender's clock difference between reports, so delivery
                    // jitter does not change it. The first report sets only the position and
                    // leaves velocity at zero.
                    copy.MoveVel = new Vector3(vx, vy, vz);
                }
                copy.MovePos = new Vector3(e.X, e.Y, e.Z);
                copy.MoveRot = Quaternion.Euler(e.Pitch, e.Yaw, e.Roll);
                copy.MoveAt = now;
                copy.MoveSenderTime = msg.Time;
                copy.HasMove = true;
                MovesApplied++;
            }
        }
        catch (Exception ex) { Fail("move", ex); }
    }

    /// <summary>Ends the nearest copy of this effect from that peer within range, when a shot now shows it.</summary>
    public bool ReplaceWithShot(byte peer, string address, float x, float y, float z)
    {
        if (string.IsNullOrEmpty(address) || _copies.Count == 0) return false;
        try
        {
            // The search starts at 3m, squared to 9, so only copies that close are ended. On equal
            // distance the later copy wins.
            int best = -1; float bestD = ShotReplaceRadius * ShotReplaceRadius;
            for (int i = 0; i < _copies.Count; i++)
            {
                var c = _copies[i];
                if (c.Peer != peer || c.Address != address || !c.Object.Alive()) continue;
                var p = c.Object.transform.position;
                float dx = p.x - x, dy = p.y - y, dz = p.z - z;
                float d = dx * dx + dy * dy + dz * dz;
                if (d > bestD) continue;
                bestD = d;
                best = i;
            }
            if (best < 0) return false;
            EndCopy(peer, _copies[best].Id);
            ReplacedByShots++;
            return true;
        }
        catch (Exception ex) { Fail("replace", ex); return false; }
    }

    private void EndCopy(byte peer, int id)
    {
        for (int i = _copies.Count - 1; i >= 0; i--)
        {
            var c = _copies[i];
            if (c.Id != id || c.Peer != peer) continue;
            _copies.RemoveAt(i);
            // Gone makes a spawn callback that arrives later hand the object straight back to the
            // pool.
            c.Gone = true;
            if (c.OldRuleCutAt >= 0)
            {
                HeldForEnd++;
                HeldSeconds += Time.realtimeSinceStartup - c.OldRuleCutAt;
            }
            var go = c.Object;
            c.Object = null;
            RestoreEnds(c);
            // Restoring runs before this check so poses and anchors are undone even when the
            // object is already gone. Only the first matching copy is ended.
            if (!go.Alive() || !go.activeInHierarchy) return;
            try { MonsterFxSync.StopLinePaths(go); AddressGameObjectPool.Instance?.ReleaseGameObject(go); }
            catch (Exception ex) { Fail("end", ex); }
            return;
        }
    }

    private void OnSpawned(Copy copy, GameObject go)
    {
        try
        {
            if (!go.Alive()) return;
            // Expired or finished while the prefab was loading: hand it straight back.
            if (copy.Gone) { AddressGameObjectPool.Instance?.ReleaseGameObject(go); return; }
            // A spawned copy that turns out to be a pickup goes straight back too.
            if (WorldPickupGuard.RefuseCopy(copy.Address, go))
            {
                copy.Gone = true;
                _copies.Remove(copy);
                AddressGameObjectPool.Instance?.ReleaseGameObject(go);
                return;
            }
            // Object is set only here, so until the callback runs a copy has no object and is
            // skipped by the follow, line and animator steps.
            copy.Object = go;
            LinePaths += MonsterFxSync.StartLinePaths(go);
            // Only world-placed copies are bound. Bone-attached ones are positioned by
            // ExpireCopies.
            if (copy.Follow == null) BodyEffects.Bind(go, _rt.MonsterClient);
        }
        catch (Exception ex) { Fail("spawn", ex); }
    }

    /// <summary>
    /// Resolves a bone path under the ghost's body, cached per peer and path. A missing bone
    /// falls back to the body itself.
    /// </summary>
    private Transform Bone(RemotePlayer ghost, string path)
    {
        var body = ghost?.Tf;
        if (body == null || !body.Alive()) return null;
        if (string.IsNullOrEmpty(path)) return body;
        var key = (ghost.Peer.Id, path);
        // Cached bones are checked again for being alive. The body fallback is not cached, so Find
        // is tried again the next time.
        if (_bones.TryGetValue(key, out var cached) && cached.Alive()) return cached;
        var found = body.Find(path);
        if (found == null || !found.Alive()) { AttachFallback++; return body; }
        _bones[key] = found;
        return found;
    }

    private void ExpireCopies(float now)
    {
        for (int i = _copies.Count - 1; i >= 0; i--)
        {
            var c = _copies[i];
            var go = c.Object;
            // A copy also lapses as soon as its sender's ghost leaves our level, starts loading or
            // has no state.
            bool lapsed = now >= c.Until || !HereNow(_rt.Ghosts.Get(c.Peer));
            if (c.Follow != null && go.Alive())
            {
                if (c.Follow.Alive())
                {
                    // attached copies follow the ghost's bone.
                    try { go.transform.SetPositionAndRotation(c.Follow.TransformPoint(c.LocalPos), c.Follow.rotation * c.LocalRot); }
                    catch { lapsed = true; }
                }
                else lapsed = true;
            }
            else if (c.HasMove && go.Alive())
            {
                // keeping it at the cast point beside a moving player is the "detached trail" look
                float lead = WorldFxRule.Lead(now - c.MoveAt);
                // Leads the last reported position along the velocity by the time since that
                // report was received here.
                var at = new Vector3(c.MovePos.x + c.MoveVel.x * lead, c.MovePos.y + c.MoveVel.y * lead, c.MovePos.z + c.MoveVel.z * lead);
                try { go.transform.SetPositionAndRotation(at, c.MoveRot); }
                catch { c.HasMove = false; }
            }
            if (c.Ends != null && go.Alive() && go.activeInHierarchy)
                try { ApplyEnds(c, go); } catch (Exception ex) { c.Ends = null; Fail("line end", ex); }
            if (c.AnimStates != null && go.Alive() && go.activeInHierarchy)
                try { ApplyAnims(c, go); } catch (Exception ex) { c.AnimStates = null; Fail("animator state", ex); }

            // The object is still loading, or it has been destroyed. It is dropped only once
            // lapsed, so a pending spawn waits up to its full lifetime for the callback.
            if (!go.Alive())
            {
                if (lapsed) { _copies.RemoveAt(i); c.Gone = true; c.Object = null; RestoreEnds(c); }
                continue;
            }
            bool dead = !go.activeInHierarchy;
            bool done = false;
            // A copy is judged only after it has played for SettleSeconds, and then at most every
            // 0.1s. SawPlaying stays set once any particle system has been seen playing.
            if (!dead && !lapsed && now >= c.CheckAfter && now >= c.NextInspect)
            {
                c.NextInspect = now + 0.1f;
                bool playing, otherVisible;
                Inspect(go, out playing, out otherVisible);
                if (playing) c.SawPlaying = true;
                done = WorldFxRule.CopyFinished(true, c.SawPlaying, playing, otherVisible);
                // Records the first moment the copy stopped playing without being judged finished.
                // EndCopy adds the time from then to the end message to HeldSeconds.
                if (!playing && !done && c.OldRuleCutAt < 0) c.OldRuleCutAt = now;
            }
            if (dead || done || lapsed)
            {
                _copies.RemoveAt(i);
                c.Gone = true;
                c.Object = null;
                RestoreEnds(c);
                // An inactive copy is only forgotten. Line paths are stopped and the object is
                // released only for copies that are still active.
                if (!dead)
                {
                    try { MonsterFxSync.StopLinePaths(go); AddressGameObjectPool.Instance?.ReleaseGameObject(go); }
                    catch (Exception ex) { Fail("release", ex); }
                }
            }
        }
    }

    /// <summary>
    /// Two facts about a copy: whether any particle system is still playing, and whether an
    /// active, enabled renderer other than a particle renderer is showing. On failure the copy
    /// counts as playing.
    /// </summary>
    private static void Inspect(GameObject go, out bool playing, out bool otherVisible)
    {
        playing = false;
        otherVisible = false;
        try
        {
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != null && ps.isPlaying) { playing = true; break; }
            // Only active renderers are checked. Particle renderers are left out because particles
            // count through isPlaying.
            foreach (var r in go.GetComponentsInChildren<Renderer>(false))
                if (r != null && r.enabled && r.TryCast<ParticleSystemRenderer>() == null) { otherVisible = true; break; }
        }
        catch { playing = true; }
    }

    /// <summary>Return every held effect to the pool. Called when co-op ends for any reason.</summary>
    public void Clear()
    {
        // Every copy is marked gone before its object is released, so spawn callbacks that are
        // still pending also hand their objects back.
        for (int i = 0; i < _copies.Count; i++)
        {
            var c = _copies[i];
            c.Gone = true;
            var go = c.Object;
            c.Object = null;
            RestoreEnds(c);
            if (go.Alive())
                try { MonsterFxSync.StopLinePaths(go); AddressGameObjectPool.Instance?.ReleaseGameObject(go); } catch { }
        }
        _copies.Clear();
        _watched.Clear();
        _bones.Clear();
        // Sequences are forgotten so that a new session accepts any sequence from each peer.
        _lastMoveSeq.Clear();
        _lastLineSeq.Clear();
        _active.Clear();
        _nowActive.Clear();
        // The next scan primes again instead of publishing everything already active.
        _primed = false;
    }

    public void OnGameClose() => Clear();

    private void Fail(string what, Exception ex)
    {
        // Only the first failure is logged. Later ones are silent.
        if (_failed) return;
        _failed = true;
        Log.Warn($"[PlayerWorldFx] {what} failed; world effects stop travelling: {ex.Message}");
    }

    /// <summary>
    /// Diagnostic counters in a single line.
    /// </summary>
    public string Describe()
        => $"playerWorldFx(sent={Sent} played={Played} dropped={Dropped} skipped={Skipped} spellsOnTargets={SpellsOnTargets} " +
           $"tooFar={TooFar} nearestRejected={(float.IsInfinity(NearestRejected) ? "none" : NearestRejected.ToString("0.0") + "m")} " +
           $"noVisual={NoVisual} nearOwnEnemy={NearOwnEnemy} whileDead={WhileDead} nearOwnProjectile={NearOwnProjectile} " +
           $"attached={Attached} attachFallback={AttachFallback} copies={_copies.Count} watching={_watched.Count} " +
           $"travelling={Travelling} moves sent/applied/stale={MovesSent}/{MovesApplied}/{StaleMoves} " +
           $"heldForEnd={HeldForEnd} heldSeconds={HeldSeconds:0.0} capped={Capped} linePaths={LinePaths} " +
           $"asShots={AsShots} replacedByShots={ReplacedByShots} nearOwnTarget={NearOwnTarget} casts={Casts} " +
           $"bossNamed={BossNamed} lastTooFar=[{string.Join(" ", _rejected)}] lineEnds sent/applied/anchors={LineEndsSent}/{LineEndsApplied}/{LineAnchors})";
}
