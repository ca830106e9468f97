/*
 * Keeps the crystals and shields that guard bosses consistent across peers in a co-op session.
 * Tick runs on timers: a periodic Scan rebuilds the parts of each boss from the scene, and each
 * poll handles every boss either as a replica, which reports local damage through SendHit, or as
 * the simulator, which broadcasts its state through BuildState and PollSimulator. Incoming hits
 * reach ReceiveHit and Apply on the simulator, which records each sender's latest sequence as an
 * ack that rides back in state messages. Incoming state reaches ReceiveState, which mirrors
 * crystals and shields on a replica and settles the pending hits that ack covers. The static hooks
 * reach the live instance through CoopRuntime.Instance and read the static Applying flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using AILimitCoop.Net;
using AILimitCoop.Util;
using BehaviorDesigner.Runtime;
using Il2CppInterop.Runtime;
using SenseGame.Logic;
using UnityEngine;
using UnityEngine.AI;

namespace AILimitCoop.Game;

/// <summary>
/// Shares the weak points — the crystals and shields — that protect bosses.
///
/// As with the monsters themselves, a boss has one simulator — the peer that owns it —
/// and the rest are replicas. The simulator's breaks, shield states and weak flag go out;
/// a replica mirrors them, and sends the simulator the damage its own player dealt to a
/// weak point.
/// </summary>
public sealed class WeakPointSync
{
    /// <summary>
    /// Timings in the units of Tick's now argument: rescan every 2.5, poll every 0.1, and a
    /// simulator resends unchanged state after 1.0.
    /// </summary>
    private const float ScanInterval = 2.5f;
    private const float PollInterval = 0.1f;
    private const float RefreshInterval = 1.0f;

    /// <summary>
    /// One weak-point component, keyed by its native pointer. Kind and Index name it on the wire
    /// within its boss. Scan always sets exactly one of Crystal and Shield.
    /// </summary>
    private sealed class Part
    {
        public WeakPointKind Kind;
        public byte Index;
        public nint Ptr;
        public CrystalShieldGetHit? Crystal;
        public Boss1210ShieldGetHit? Shield;
        public string? Path;
        /// <summary>
        /// Local player hits counted by NoteHit since the last replica poll. Each poll resets it to
        /// zero, so HP lost with no local hit is never reported.
        /// </summary>
        public int LocalHits;
        /// <summary>
        /// Set while a replica's shield has its HP held at the 1e6 ceiling, so that local damage
        /// reads as a drop from that ceiling. Untop and Clear put the real HP back.
        /// </summary>
        public bool Topped;
        /// <summary>
        /// -1 means no reading yet, so the first crystal poll only records HP and reports no
        /// damage.
        /// </summary>
        public float LastHp = -1;
        /// <summary>
        /// HP the simulator last reported for this shield, or -1 if it has reported none. Untop
        /// prefers it to MaxHp.
        /// </summary>
        public float SimHp = -1;
        public readonly WeakPointPending Pending = new();
    }

    /// <summary>
    /// State for one boss, keyed by the monster's instance id. NextSeq numbers the replica's
    /// outgoing hits. Acks holds, on the simulator, the newest sequence seen from each sender.
    /// LastSent, NextRefresh and Dirty decide when the state is sent again.
    /// </summary>
    private sealed class Boss
    {
        public int Id;
        public int Define;
        public Monster? Monster;
        public readonly List<Part> Parts = new();
        public ushort NextSeq;
        public readonly Dictionary<byte, ushort> Acks = new();
        public string? LastSent;
        public float NextRefresh;
        public bool Dirty;
    }

    private readonly CoopRuntime _rt;
    private readonly Dictionary<nint, Part> _parts = new();
    private readonly Dictionary<int, Boss> _bosses = new();
    /// <summary>
    /// Reused buffer for the change signature that PollSimulator builds.
    /// </summary>
    private readonly StringBuilder _sig = new();
    private float _nextScan;
    private float _nextPoll;

    /// <summary>
    /// Counters shown only by Describe.
    /// </summary>
    public int HitsSent, HitsApplied, HitsForwarded, HitsDropped;
    public int StatesSent, StatesApplied;
    public int BreaksMirrored, Restores, Closes, Raises, BlockedBreaks;

    /// <summary>
    /// True while Apply or ReceiveState changes game objects, so AllowCrystalState and AllowBreak
    /// let those changes through instead of blocking them as a replica's own break. It is static
    /// because the hooks are static.
    /// </summary>
    public static bool Applying { get; private set; }

    public WeakPointSync(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnWeakPointHit += ReceiveHit;
        rt.Session.OnWeakPointState += ReceiveState;
        // When the session ends, every topped shield gets its HP back and all parts are forgotten.
        rt.Session.OnSessionEnded += _ => Clear();
    }

    /// <summary>
    /// When any of these conditions fails, Tick does nothing, incoming messages are dropped, and
    /// both Allow hooks let every change through.
    /// </summary>
    private bool Enabled => CoopConfig.SyncMonsters.Value
                         && _rt.Session.IsConnected
                         && _rt.Session.SyncWeakPoints
                         && _rt.GameActive;

    public string Describe() =>
        $"weakPoints(bosses={_bosses.Count} parts={_parts.Count} hitsSent={HitsSent} applied={HitsApplied} forwarded={HitsForwarded} " +
        $"dropped={HitsDropped} statesSent={StatesSent} statesApplied={StatesApplied} breaks={BreaksMirrored} restores={Restores} " +
        $"closes={Closes} raises={Raises} blocked={BlockedBreaks} routed={_rt.Session.WeakPointHitsRouted})";

    /// <summary>
    /// A null monster never counts as a replica.
    /// </summary>
    private static bool IsReplica(Monster? m) =>
        m != null && RemoteMonsterRegistry.IsRemote(m.Pointer);

    /// <summary>Harmony hook: count the local player's hits on a weak point, so a replica only
    /// reports damage its own player dealt.</summary>
    public static void NoteHit(IActor attacker, BaseGetHit victim)
    {
        var w = CoopRuntime.Instance?.WeakPoints;
        // Exits at once while no parts are known. Every exception is swallowed, so the hook cannot
        // throw into the game's hit handling.
        if (w == null || victim == null || w._parts.Count == 0) return;
        try
        {
            if (w._parts.TryGetValue(victim.Pointer, out var part) && GameState.IsLocalActor(attacker))
                part.LocalHits++;
        }
        catch { }
    }

    /// <summary>Harmony hook: a crystal turning Broken. On a replica only the simulator's word
    /// breaks it.</summary>
    public static bool AllowCrystalState(CrystalShieldGetHit crystal,
        CrystalShieldGetHit.GethitState value)
    {
        // Returning true lets the state change go ahead and false cancels it. Only a change to
        // Broken is examined, and changes made while Applying always pass.
        if (Applying || value != CrystalShieldGetHit.GethitState.Broken) return true;
        var w = CoopRuntime.Instance?.WeakPoints;
        if (w == null || !w.Enabled || crystal == null) return true;
        try
        {
            // If the owner cannot be resolved, the break is allowed rather than blocked.
            if (!IsReplica(crystal.GetOwner()?.TryCast<Monster>())) return true;
        }
        catch { return true; }
        w.BlockedBreaks++;
        return false;
    }

    /// <summary>Harmony hook: a break of the boss's weak points, blocked on a replica.</summary>
    public static bool AllowBreak(Monster? owner)
    {
        // Same rule as AllowCrystalState, but checked on the owning monster with no state filter.
        if (Applying) return true;
        var w = CoopRuntime.Instance?.WeakPoints;
        if (w == null || !w.Enabled || !IsReplica(owner)) return true;
        w.BlockedBreaks++;
        return false;
    }

    /// <summary>Harmony hook: a shield was raised. A known shield is topped afresh on the next
    /// poll; an unknown one calls for a scan.</summary>
    public static void ShieldRaised(Boss1210ShieldGetHit? shield)
    {
        var w = CoopRuntime.Instance?.WeakPoints;
        if (w == null || shield == null) return;
        // Clearing Topped makes the next PollReplica set the 1e6 ceiling again without counting a
        // drop, because damage is read only when the part was already topped.
        if (w._parts.TryGetValue(shield.Pointer, out var part))
            part.Topped = false;
        else
            w._nextScan = 0; // A shield this sync has not met yet.
    }

    /// <summary>
    /// Rebuilds the part maps. Existing Part objects are reused by pointer, so LocalHits, LastHp,
    /// Topped and Pending survive a rescan, and parts not found again drop out. A new boss starts
    /// Dirty so its simulator sends at once, and bosses with no parts left are removed.
    /// </summary>
    private void Scan()
    {
        var found = new Dictionary<nint, Part>();
        var byBoss = new Dictionary<int, (Monster Owner, List<Part> Parts)>();

        void Add(WeakPointKind kind, UnityEngine.Component c, Monster? owner,
            CrystalShieldGetHit? crystal, Boss1210ShieldGetHit? shield)
        {
            // Parts whose owner is not alive, or has a negative instance id, are skipped.
            if (c == null || !Il2CppUtil.Alive(owner)) return;
            var id = GameState.MonsterInstanceId(owner);
            if (id < 0) return;
            if (!_parts.TryGetValue(c.Pointer, out var part))
                part = new Part { Ptr = c.Pointer };
            part.Kind = kind;
            part.Crystal = crystal;
            part.Shield = shield;
            part.Path = PathOf(c.transform);
            found[c.Pointer] = part;
            if (!byBoss.TryGetValue(id, out var bucket))
                byBoss[id] = bucket = (owner, new List<Part>());
            bucket.Parts.Add(part);
        }

        // The true argument includes inactive objects, so shields that are currently lowered are
        // still found.
        foreach (var o in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CrystalShieldGetHit>(), true)))
        {
            var c = o?.TryCast<CrystalShieldGetHit>();
            if (c != null) Add(WeakPointKind.Crystal, c, c.GetOwner()?.TryCast<Monster>(), c, null);
        }
        foreach (var o in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Boss1210ShieldGetHit>(), true)))
        {
            var s = o?.TryCast<Boss1210ShieldGetHit>();
            if (s == null) continue;
            // The Owner property is tried first, and GetOwner only if it yields no live monster.
            Monster? owner = null;
            try { owner = s.Owner; } catch { }
            if (!Il2CppUtil.Alive(owner))
                try { owner = s.GetOwner()?.TryCast<Monster>(); } catch { }
            Add(WeakPointKind.Shield1210, s, owner, null, s);
        }

        _parts.Clear();
        foreach (var (ptr, part) in found) _parts[ptr] = part;

        var sources = new HashSet<int>();
        foreach (var (id, (owner, list)) in byBoss)
        {
            sources.Add(id);
            if (!_bosses.TryGetValue(id, out var boss))
                _bosses[id] = boss = new Boss { Id = id, Dirty = true };
            boss.Monster = owner;
            try { boss.Define = owner.GetDefineId(); } catch { }

            // Parts are ordered by kind, then by path, so every peer numbers them alike.
            list.Sort((a, b) => a.Kind != b.Kind ? a.Kind.CompareTo(b.Kind)
                : string.CompareOrdinal(a.Path, b.Path));
            // At most 8 parts are kept per boss, and crystals and shields are numbered separately
            // from 0. For example, two crystals and one shield become Crystal#0, Crystal#1 and
            // Shield1210#0. Parts past the eighth stay in _parts but are never polled or synced.
            boss.Parts.Clear();
            byte nc = 0, ns = 0;
            foreach (var p in list)
            {
                if (boss.Parts.Count >= 8) break;
                p.Index = p.Kind == WeakPointKind.Crystal ? nc++ : ns++;
                boss.Parts.Add(p);
            }
        }
        var gone = new List<int>();
        foreach (var id in _bosses.Keys)
            if (!sources.Contains(id)) gone.Add(id);
        foreach (var id in gone) _bosses.Remove(id);
    }

    /// <summary>
    /// Builds the hierarchy path from the root down as "/name#sibling", climbing at most 32 levels.
    /// A crystal "C" at sibling 2 under a root "Boss" at sibling 0 gives "/Boss#0/C#2". The sibling
    /// index tells apart children that share a name.
    /// </summary>
    private static string PathOf(Transform t)
    {
        var sb = new StringBuilder();
        for (int i = 0; t != null && i < 32; i++, t = t.parent)
        {
            int sib = 0;
            try { sib = t.GetSiblingIndex(); } catch { }
            sb.Insert(0, "/" + t.name + "#" + sib);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The scan comes before the poll, so a scan forced by setting _nextScan to 0 takes effect in
    /// the same tick. A boss that is neither a replica nor ours is only untopped.
    /// </summary>
    public void Tick(float now)
    {
        if (!Enabled) return;
        try
        {
            if (now >= _nextScan)
            {
                _nextScan = now + ScanInterval;
                Scan();
            }
            // Nothing is polled until the poll interval has passed or while no bosses are known.
            if (_bosses.Count == 0 || now < _nextPoll) return;
            _nextPoll = now + PollInterval;

            foreach (var boss in _bosses.Values)
            {
                if (!Il2CppUtil.Alive(boss.Monster)) continue;
                if (IsReplica(boss.Monster)) PollReplica(boss, now);
                else
                {
                    Untop(boss);
                    if (_rt.Authority.IsMine(boss.Id)) PollSimulator(boss, now);
                }
            }
        }
        catch (Exception e) { Log.Debug("[WeakPoint] tick: " + e.Message); }
    }

    /// <summary>Gives the topped shields of a boss that is not a replica their real HP back.</summary>
    private static void Untop(Boss boss)
    {
        // HP goes back to SimHp if one was reported, else to MaxHp if it is positive, else to 1.
        // With SimHp -1 and MaxHp 300, the shield gets 300.
        foreach (var p in boss.Parts)
            if (p.Topped && Il2CppUtil.Alive(p.Shield))
            {
                p.Topped = false;
                try
                {
                    float full = Finite(p.Shield!.MaxHp);
                    p.Shield._HP = p.SimHp >= 0 ? p.SimHp : full > 0 ? full : 1;
                }
                catch { }
            }
    }

    /// <summary>
    /// A replica: what our own hits took off a crystal since the last poll, or off a shield held
    /// at the ceiling, goes to the simulator.
    /// </summary>
    private void PollReplica(Boss boss, float now)
    {
        // For a crystal, the damage is the HP lost since the last poll beyond 0.01: LastHp 100 and
        // HP 92 give 8. A shield that is up is forced to 1e6 every poll, and if it was already
        // topped, WeakPointPending.SentinelDrop turns its current HP into the damage. The damage
        // is sent only if the local player landed a hit.
        foreach (var p in boss.Parts)
        {
            p.Pending.Expire(now);
            float inflicted = 0;

            if (p.Crystal != null)
            {
                float hp = CrystalHp(p.Crystal);
                if (p.LastHp >= 0 && hp < p.LastHp - 0.01f) inflicted = p.LastHp - hp;
                p.LastHp = hp;
            }
            else if (p.Shield != null && ShieldUp(p.Shield))
            {
                if (p.Topped) inflicted = WeakPointPending.SentinelDrop(1e6f, p.Shield._HP);
                p.Shield._HP = 1e6f;
                p.Topped = true;
            }
            else p.Topped = false;

            if (inflicted > 0 && p.LocalHits > 0) SendHit(boss, p, inflicted, now);
            p.LocalHits = 0;
        }
    }

    /// <summary>
    /// The sequence is pre-incremented, so the first hit carries 1. The hit goes into Pending
    /// before it is sent, so MirrorCrystal can allow for it until the simulator acks it.
    /// </summary>
    private void SendHit(Boss boss, Part part, float damage, float now)
    {
        var msg = new WeakPointHitMsg
        {
            LevelId = GameState.CurrentLevelId,
            InstanceId = boss.Id,
            DefineId = boss.Define,
            Seq = ++boss.NextSeq,
            Kind = part.Kind,
            Index = part.Index,
            Damage = Math.Min(damage, 1e6f),
        };
        // An invalid message is neither recorded nor sent, although its sequence number has
        // already been used.
        if (!msg.IsValid) return;

        part.Pending.Add(msg.Seq, msg.Damage, now);
        _rt.Session.SendWeakPointHit(msg);
        HitsSent++;
        Log.Debug($"[WeakPoint] hit {part.Kind}#{part.Index} of boss {boss.Id} for {msg.Damage:0.#} (seq {msg.Seq})");
    }

    /// <summary>The simulator sends its weak points when they change, and at least once per
    /// refresh interval.</summary>
    private void PollSimulator(Boss boss, float now)
    {
        // The signature covers the weak flag, each part's state, its HP rounded to half units
        // (10.2 and 10.3 give 20 and 21) and the acks, so a new ack alone is enough to trigger a
        // send.
        var msg = BuildState(boss);
        if (msg == null) return;

        _sig.Clear();
        _sig.Append(msg.WeakFlag);
        foreach (var p in msg.Parts)
            _sig.Append('|').Append((int)p.State).Append(':').Append(MathF.Round(p.Hp * 2f));
        foreach (var (sender, seq) in msg.Acks)
            _sig.Append('|').Append(sender).Append('=').Append(seq);
        var sig = _sig.ToString();

        // Nothing is sent when the boss is not dirty, the signature matches the last one sent and
        // the refresh time has not come.
        if (!boss.Dirty && sig == boss.LastSent && now < boss.NextRefresh) return;

        // A host with no one else on the level sends nothing.
        if (_rt.Session.IsHost && _rt.Session.MonsterRecipientCount(msg.LevelId) == 0) return;

        // These are updated only when the message is actually sent, so a skipped host send stays
        // pending.
        boss.LastSent = sig;
        boss.Dirty = false;
        boss.NextRefresh = now + RefreshInterval;
        _rt.Session.SendWeakPointState(msg);
        StatesSent++;
    }

    /// <summary>The simulator's weak points as they stand: each part's state and HP, a shield's
    /// position, and the last hit seen from each sender.</summary>
    private WeakPointStateMsg? BuildState(Boss boss)
    {
        // The weak flag is clamped to 0–254 because ReceiveState treats 255 as no flag. If no
        // matching action group exists, the flag is left unset.
        var msg = new WeakPointStateMsg
        {
            LevelId = GameState.CurrentLevelId,
            InstanceId = boss.Id,
            DefineId = boss.Define,
        };

        try
        {
            var g = boss.Monster!.GetCurrentActionGroup()?.TryCast<Monster1209NormalActionGroup>();
            if (g != null) msg.WeakFlag = (byte)Math.Clamp((int)g._WeakFlag, 0, 254);
        }
        catch { }

        foreach (var p in boss.Parts)
        {
            // A part with neither a crystal nor a shield is left out of the message.
            var part = new WeakPointPart { Kind = p.Kind, Index = p.Index };
            if (p.Crystal != null)
            {
                part.State = p.Crystal.m_GethitState == CrystalShieldGetHit.GethitState.Broken
                    ? WeakPointPartState.Broken : WeakPointPartState.Normal;
                part.Hp = CrystalHp(p.Crystal);
                part.MaxHp = Finite(p.Crystal._TotleHP);
            }
            else if (p.Shield != null)
            {
                bool up = ShieldUp(p.Shield);
                part.State = up ? WeakPointPartState.Normal : WeakPointPartState.Down;
                part.Hp = Math.Max(0, Finite(p.Shield._HP));
                part.MaxHp = Finite(p.Shield.MaxHp);
                try
                {
                    var pos = p.Shield.RootTransform.position;
                    part.X = Finite(pos.x); part.Y = Finite(pos.y); part.Z = Finite(pos.z);
                }
                catch { }
            }
            else continue;
            msg.Parts.Add(part);
        }

        // At most 16 acks are carried, and any further senders are left off.
        foreach (var (sender, seq) in boss.Acks)
            if (msg.Acks.Count < 16) msg.Acks.Add((sender, seq));

        // An invalid message yields null, and PollSimulator then sends nothing.
        return msg.IsValid ? msg : null;
    }

    /// <summary>A NaN or an infinity reads as zero.</summary>
    private static float Finite(float v) => float.IsFinite(v) ? v : 0;

    /// <summary>
    /// Negative or non-finite HP reads as 0, and so does any exception.
    /// </summary>
    private static float CrystalHp(CrystalShieldGetHit c)
    {
        try { return Math.Max(0, Finite(c.GetHitQuality.HP)); }
        catch { return 0; }
    }

    /// <summary>
    /// A shield counts as up when the GameObject of its root transform is active; any exception
    /// counts as down.
    /// </summary>
    private static bool ShieldUp(Boss1210ShieldGetHit s)
    {
        try
        {
            var t = s.RootTransform;
            return t != null && t!.gameObject.activeSelf;
        }
        catch { return false; }
    }

    // --- Applying -----------------------------------------------------------

    private void ReceiveHit(WeakPointHitMsg msg)
    {
        // A hit is dropped when sync is off or the hit is for another level. A hit for a boss we
        // do not simulate is forwarded by the host to the owner. A hit for an unknown boss forces
        // a rescan. A DefineId of 0 on either side skips the define check.
        try
        {
            if (!Enabled || msg.LevelId != GameState.CurrentLevelId)
            {
                HitsDropped++;
                return;
            }

            if (!_rt.Authority.IsMine(msg.InstanceId))
            {
                // Not our simulation: the host forwards it to the owner, anyone else drops it.
                if (_rt.Session.IsHost)
                {
                    _rt.Session.SendWeakPointHitTo(_rt.Authority.OwnerOf(msg.InstanceId), msg);
                    HitsForwarded++;
                }
                else HitsDropped++;
                return;
            }

            if (!_bosses.TryGetValue(msg.InstanceId, out var boss))
            {
                _nextScan = 0;
                HitsDropped++;
                return;
            }
            if (msg.DefineId != 0 && boss.Define != 0 && msg.DefineId != boss.Define)
            {
                HitsDropped++;
                return;
            }

            // The ack is recorded and the boss marked dirty before the part lookup, so even a hit
            // that cannot be applied is acknowledged on the next send.
            if (!boss.Acks.TryGetValue(msg.Sender, out var seen) || WeakPointPending.SeqNewer(msg.Seq, seen))
                boss.Acks[msg.Sender] = msg.Seq;
            boss.Dirty = true;

            Part? part = null;
            foreach (var p in boss.Parts)
                if (p.Kind == msg.Kind && p.Index == msg.Index) { part = p; break; }
            // A hit whose kind and index match no part, or that Apply refuses, counts as dropped.
            if (part == null || !Apply(part, msg.Damage))
            {
                HitsDropped++;
                return;
            }
            HitsApplied++;
        }
        catch (Exception e)
        {
            HitsDropped++;
            Log.Warn("[WeakPoint] applying a teammate's hit: " + e.Message);
        }
    }

    /// <summary>A hit on the simulator: it takes HP off a crystal, or off a shield, which closes
    /// at zero.</summary>
    private bool Apply(Part part, float damage)
    {
        // For a crystal, damage lands only while it CanBreak, is Normal and has HP left. For a
        // shield, the damage is rounded up: HP 10 and damage 3.2 leave 6, and damage 10 sets it to
        // 0 and closes it.
        Applying = true;
        try
        {
            if (part.Crystal != null)
            {
                var c = part.Crystal;
                if (!c.CanBreak || c.m_GethitState != CrystalShieldGetHit.GethitState.Normal)
                    return false; // Already broken.

                float hp = CrystalHp(c);
                if (hp <= 0) return false;
                c.ChangeHp(-damage);
                part.LastHp = CrystalHp(c);
                return true;
            }

            if (part.Shield != null)
            {
                var s = part.Shield;
                if (!ShieldUp(s) || s._HP <= 0) return false; // Already closed.

                float hp = s._HP - Mathf.Ceil(damage);
                if (hp > 0) s._HP = hp;
                else
                {
                    s._HP = 0;
                    s.Close();
                    Closes++;
                }
                return true;
            }
            return false;
        }
        finally { Applying = false; }
    }

    /// <summary>
    /// Ignores its own state messages and any message for a boss that is not a replica here. An
    /// unknown boss forces a rescan.
    /// </summary>
    private void ReceiveState(WeakPointStateMsg msg)
    {
        try
        {
            if (!Enabled || msg.LevelId != GameState.CurrentLevelId
                || msg.Simulator == _rt.Session.LocalPeerId) return;
            if (!_bosses.TryGetValue(msg.InstanceId, out var boss))
            {
                _nextScan = 0;
                return;
            }
            if (!IsReplica(boss.Monster)) return;
            if (msg.DefineId != 0 && boss.Define != 0 && msg.DefineId != boss.Define) return;

            float now = Time.realtimeSinceStartup;
            // The ack for the local peer is passed to each part's Pending before that part is
            // mirrored.
            bool hasAck = msg.TryAck(_rt.Session.LocalPeerId, out ushort ack);

            Applying = true;
            try
            {
                foreach (var p in msg.Parts)
                {
                    Part? part = null;
                    foreach (var q in boss.Parts)
                        if (q.Kind == p.Kind && q.Index == p.Index) { part = q; break; }
                    if (part == null) continue;

                    if (hasAck) part.Pending.Ack(ack);

                    if (part.Crystal != null) MirrorCrystal(part, p, now);
                    else if (part.Shield != null) MirrorShield(part, p);
                }

                // 255 means no weak flag, and the flag is written only when it differs.
                if (msg.WeakFlag != 255
                    && boss.Monster!.GetCurrentActionGroup()?.TryCast<Monster1209NormalActionGroup>() is var g
                    && g != null && (int)g._WeakFlag != msg.WeakFlag)
                    g._WeakFlag = (Monster1209NormalActionGroup.WeakFlag)msg.WeakFlag;
            }
            finally { Applying = false; }

            StatesApplied++;
        }
        catch (Exception e)
        {
            Log.Warn("[WeakPoint] applying the simulator's weak points: " + e.Message);
        }
    }

    /// <summary>
    /// A broken report breaks the crystal here and drops its pending hits. Otherwise a crystal
    /// broken here is first restored, then its HP is moved toward WeakPointPending.Predict of the
    /// reported HP and the pending damage. A prediction of 50 against a current 50.3 is left alone,
    /// while against 52 it applies ChangeHp(-2).
    /// </summary>
    private void MirrorCrystal(Part part, WeakPointPart p, float now)
    {
        var c = part.Crystal!;
        bool wasBroken = c.m_GethitState == CrystalShieldGetHit.GethitState.Broken;

        if (p.State == WeakPointPartState.Broken)
        {
            if (!wasBroken)
            {
                c._GethitState = CrystalShieldGetHit.GethitState.Broken;
                BreaksMirrored++;
                Log.Info($"[WeakPoint] crystal #{part.Index} broke on the simulator");
            }
            part.Pending.Clear();
        }
        else
        {
            if (wasBroken)
            {
                c.SetQuilityHp(p.Hp, p.MaxHp > 0 ? p.MaxHp : c._TotleHP);
                Restores++;
                Log.Info($"[WeakPoint] crystal #{part.Index} restored on the simulator");
            }
            float expect = WeakPointPending.Predict(p.Hp, part.Pending.Sum(now),
                p.MaxHp > 0 ? p.MaxHp : c._TotleHP);
            float cur = CrystalHp(c);
            if (expect > 0 && Math.Abs(expect - cur) > 0.5f) c.ChangeHp(expect - cur);
        }
        // Refreshing LastHp keeps the next PollReplica from reporting this correction as local
        // damage.
        part.LastHp = CrystalHp(c);
    }

    private void MirrorShield(Part part, WeakPointPart p)
    {
        var s = part.Shield!;
        part.SimHp = p.Hp; // so untopping gives the shield the figure the simulator last reported
        // Down while up closes the shield here. Normal while down raises it at the simulator's
        // position and tops it at 1e6, unless the shield has no data define, in which case it
        // stays down.
        bool up = ShieldUp(s);
        if (p.State == WeakPointPartState.Down && up)
        {
            s.Close();
            part.Topped = false;
            Closes++;
            Log.Info($"[WeakPoint] shield #{part.Index} closed on the simulator");
        }
        else if (p.State == WeakPointPartState.Normal && !up)
        {
            var define = s._Boss1210DataDefine;
            if (define == null) return;
            s.SetActive(new Vector3(p.X, p.Y, p.Z), define);
            s._HP = 1e6f;
            part.Topped = true;
            Raises++;
            Log.Info($"[WeakPoint] shield #{part.Index} raised on the simulator");
        }
    }

    // --- Session lifecycle ----------------------------------------------------

    public void LevelChanged(int level) => Clear();

    /// <summary>
    /// Untop runs before the maps are emptied, so no shield is left at 1e6. Setting _nextScan to 0
    /// forces a scan on the next enabled tick.
    /// </summary>
    public void Clear()
    {
        foreach (var b in _bosses.Values) Untop(b);
        _parts.Clear();
        _bosses.Clear();
        _nextScan = 0;
    }

    // --- Diagnostics ----------------------------------------------------------

    public string DescribeParts()
    {
        var sb = new StringBuilder();
        foreach (var (id, b) in _bosses)
        {
            // "local" marks a boss that is neither a replica nor simulated here.
            string role = IsReplica(b.Monster) ? "replica" : _rt.Authority.IsMine(id) ? "simulator" : "local";
            string flag = "";
            try
            {
                if (b.Monster!.GetCurrentActionGroup()?.TryCast<Monster1209NormalActionGroup>() is { } g)
                    flag = " weakFlag=" + (int)g._WeakFlag;
            }
            catch { }
            sb.Append($"boss {id} def={b.Define} {role} owner={_rt.Authority.OwnerOf(id)}{flag}\n");
            foreach (var p in b.Parts)
            {
                if (p.Crystal != null)
                    sb.Append($"  {p.Kind}#{p.Index} state={p.Crystal.m_GethitState} hp={CrystalHp(p.Crystal):0.#}/{p.Crystal._TotleHP:0.#} canBreak={p.Crystal.CanBreak} pending={p.Pending.Count}\n");
                else if (p.Shield != null)
                    sb.Append($"  {p.Kind}#{p.Index} up={ShieldUp(p.Shield)} hp={p.Shield._HP:0.#}/{p.Shield.MaxHp:0.#} pending={p.Pending.Count}\n");
            }
        }
        // With no bosses known, a fixed message is returned instead of an empty string.
        return sb.Length == 0 ? "no weak points" : sb.ToString();
    }

    /// <summary>Debug hook: deal damage to a part of a boss. On a replica it travels the wire as a
    /// teammate's hit would; on the simulator it lands here. The index is the position in the
    /// boss's part list.</summary>
    public string DevHit(int id, int index, float damage)
    {
        // The index is the position in boss.Parts, not the wire Index. With parts Crystal#0,
        // Crystal#1 and Shield1210#0, index 2 picks the shield.
        if (!_bosses.TryGetValue(id, out var boss)) return "no such boss with weak points";
        if (index < 0 || index >= boss.Parts.Count) return "no such part (index is the position in weakparts)";
        var part = boss.Parts[index];
        if (IsReplica(boss.Monster))
        {
            SendHit(boss, part, damage, Time.realtimeSinceStartup);
            return $"sent {damage} to the simulator";
        }
        return Apply(part, damage) ? $"applied {damage} here (simulator)" : "not applied (part not hittable)";
    }
}
