/*
 * Keeps boss weak points in step between the game that simulates a boss and the games holding
 * replicas of it. Tick rescans the scene every 2.5 seconds for crystal, shield and robot-part
 * components and groups them per boss. Every 0.1 seconds it polls each live boss. On a replica,
 * local health loss becomes numbered hit messages and parts are topped back up; on an owned boss,
 * a state message is built and sent when its signature changes or each second. ReceiveHit applies
 * a teammate's hit (or, on the host, relays it), ReceiveState mirrors the simulator's parts onto
 * replicas, and the static Allow methods refuse breaks on replicas unless Applying is set.
 * Executions are offered on the replica's R1 input and, once performed, sent to the simulator as a
 * hit of kind Execute.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AILimitCoop.Game
{
    /// <summary>
    /// A boss's weak points: crystals, full shields and exposed parts.
    ///
    /// The game that owns a boss simulates it, and the other games run replicas whose weak points
    /// are only mirrors.  On a replica a weak point is topped up so it never breaks on its own; the
    /// health it lost is sent to the simulator as a hit.  On the simulator a teammate's hit is
    /// applied for real, and the resulting state is carried back to the replicas.
    /// </summary>
    public sealed partial class WeakPointSync
    {
        /// <summary>
        /// Scan runs at most once per this many seconds of the time passed to Tick, unless
        /// _nextScan is reset to zero, which forces a scan on the next Tick.
        /// </summary>
        private const float ScanInterval = 2.5f;
        /// <summary>
        /// Poll period for every tracked boss; at 0.1 a replica batches a part's health drops into
        /// at most one hit per part about ten times a second.
        /// </summary>
        private const float PollInterval = 0.1f;
        /// <summary>
        /// Heartbeat: an unchanged state is still resent once this many seconds have passed since
        /// the last send.
        /// </summary>
        private const float RefreshInterval = 1f;

        /// <summary>
        /// Parts keyed by their component's native pointer, which is also how NoteHit looks a hit
        /// victim up; replaced with each scan's findings.
        /// </summary>
        private readonly Dictionary<nint, Part> _parts = new Dictionary<nint, Part>();
        /// <summary>
        /// Bosses keyed by monster instance id, the id every hit and state message carries; an
        /// entry survives scans for as long as the boss is still found.
        /// </summary>
        private readonly Dictionary<int, Boss> _bosses = new Dictionary<int, Boss>();
        private readonly CoopRuntime _rt;
        /// <summary>
        /// Reused by PollSimulator to build each state's change signature without allocating a
        /// fresh builder per poll.
        /// </summary>
        private readonly StringBuilder _sig = new StringBuilder();
        private float _nextScan;
        private float _nextPoll;

        /// <summary>
        /// Counters read only by Describe for the debug menu.
        /// </summary>
        public int HitsSent, HitsApplied, HitsForwarded, HitsDropped;
        public int StatesSent, StatesApplied;
        public int BreaksMirrored, Restores, Closes, Raises, BlockedBreaks;
        public int ExecOffered, ExecSent, ExecRun, ExecRefused;

        /// <summary>
        /// Distance and angle limits used by InExecutionReach; ExecReach is compared squared
        /// against the squared distance.
        /// </summary>
        private const float ExecReach = 5f;
        private const float ExecAngle = 60f;
        private const float WandererReach = 2f;
        private const int EireneStart = 604;
        private const int EireneWindow = 608;
        private const int EireneOpenFlag = 612;
        private const int EireneDistance = 592;
        private const int EireneAngle = 596;
        private const int EireneAngle2 = 600;
        private const float EireneDelay = 1.1f;
        private const int BallOffered = 280;

        /// <summary>
        /// While this is set, BallExecuting passes straight through and returns true.
        /// </summary>
        private bool _runningBall;
        public int BallOwnersSet;

        public WeakPointSync(CoopRuntime rt)
        {
            // Hits and states arrive through the session's events; the end of a session clears all
            // tracking, offers and top-ups.
            _rt = rt;
            rt.Session.OnWeakPointHit += ReceiveHit;
            rt.Session.OnWeakPointState += ReceiveState;
            rt.Session.OnSessionEnded += _ => Clear();
        }

        /// <summary>
        /// All four conditions must hold; when any fails, Tick does nothing and the Allow methods
        /// let every break through.
        /// </summary>
        private bool Enabled => CoopConfig.SyncMonsters.Value && _rt.Session.IsConnected
                                && _rt.Session.SyncWeakPoints && _rt.GameActive;

        /// <summary>
        /// True while a teammate's hit or the simulator's state is being written into a local copy,
        /// so the break refusals below stand aside.
        /// </summary>
        public static bool Applying { get; private set; }

        /// <summary>One-line summary for the debug menu.</summary>
        public string Describe() =>
            $"weakPoints(enabled={Enabled} bosses={_bosses.Count} parts={_parts.Count} hitsSent={HitsSent} applied={HitsApplied} forwarded={HitsForwarded} " +
            $"dropped={HitsDropped} statesSent={StatesSent} statesApplied={StatesApplied} breaks={BreaksMirrored} restores={Restores} " +
            $"closes={Closes} raises={Raises} blocked={BlockedBreaks} routed={_rt.Session.WeakPointHitsRouted} " +
            $"exec offered/sent/run/refused={ExecOffered}/{ExecSent}/{ExecRun}/{ExecRefused} ballOwners={BallOwnersSet})";

        /// <summary>
        /// A monster is a replica when the remote registry lists its native pointer; null is never
        /// a replica.
        /// </summary>
        private static bool IsReplica(Monster m) =>
            m != null && RemoteMonsterRegistry.IsRemote(m.Pointer);

        /// <summary>
        /// Called on every hit, our own included.
        /// </summary>
        public static void NoteHit(IActor attacker, BaseGetHit victim)
        {
            // Bails out early when nothing is tracked, since this runs for every hit in the game.
            var me = CoopRuntime.Instance?.WeakPoints;
            if (me == null || victim == null || me._parts.Count == 0)
            {
                return;
            }

            try
            {
                // Only the local actor's hits on a tracked part count. PollReplica sends damage
                // only for a part whose counter is above zero and then resets it, so health lost
                // to anything other than the local player is not reported.
                if (me._parts.TryGetValue(victim.Pointer, out var p) && GameState.IsLocalActor(attacker))
                {
                    p.LocalHits++;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refuses a crystal breaking on a replica.  Called from the break patch.
        /// </summary>
        public static bool AllowCrystalState(CrystalShieldGetHit crystal, CrystalShieldGetHit.GethitState value)
        {
            // Breaking is decided on the simulator's copy only.
            if (Applying || value != CrystalShieldGetHit.GethitState.Break)
            {
                return true;
            }
            // This point is reached only for a Break while no apply is in progress.
            var c = CoopRuntime.Instance?.WeakPoints;
            if (c == null || !c.Enabled || crystal == null)
            {
                return true;
            }

            try
            {
                // Returns false, refusing the break, only when sync is enabled and the crystal's
                // owner is a replica; any exception in the owner lookup lets the break through.
                if (IsReplica(crystal.GetOwner()?.TryCast<Monster>()))
                {
                    c.BlockedBreaks++;
                    return false;
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>Refuses a boss breaking on a replica.</summary>
        public static bool AllowBreak(Monster owner)
        {
            // Apply and ReceiveState set Applying, so a break they cause on purpose passes here.
            if (Applying)
            {
                return true;
            }
            var c = CoopRuntime.Instance?.WeakPoints;
            if (c == null || !c.Enabled || !IsReplica(owner))
            {
                return true;
            }

            // The refusal keeps the replica's boss unbroken until the simulator's state says
            // otherwise.
            c.BlockedBreaks++;
            return false;
        }

        /// <summary>
        /// The game raised a shield, which a topped copy may not have done.
        /// </summary>
        public static void ShieldRaised(Boss1210ShieldGetHit shield)
        {
            var me = CoopRuntime.Instance?.WeakPoints;
            if (me == null || shield == null)
            {
                return;
            }

            if (me._parts.TryGetValue(shield.Pointer, out var p))
            {
                // The game raised it for real, locally, and the next poll records its health.
                p.Topped = false;
            }
            else
            {
                // An untracked shield forces a rescan on the next Tick, so it gets a Part soon.
                me._nextScan = 0f;
            }
        }

        private void Scan()
        {
            // Scan collects into fresh dictionaries and swaps them in only at the end, so parts
            // and bosses not found this time drop out.
            var found = new Dictionary<nint, Part>();
            var byBoss = new Dictionary<int, (Monster M, List<Part> Parts)>();

            // Passing true includes inactive objects, so a closed shield or a deactivated robot
            // part stays tracked and can be raised again by MirrorShield or MirrorRobot.
            foreach (var o in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(
                         Il2CppInterop.Runtime.Il2CppType.Of<CrystalShieldGetHit>(), true)))
            {
                var c = o?.TryCast<CrystalShieldGetHit>();
                if (c != null)
                {
                    Track(WeakPointKind.Crystal, c, c.GetOwner()?.TryCast<Monster>(), c, null, null, ref found, ref byBoss);
                }
            }

            // A shield's own owner is preferred; the GetHit's owner is the fallback.
            foreach (var o in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(
                         Il2CppInterop.Runtime.Il2CppType.Of<Boss1210ShieldGetHit>(), true)))
            {
                var s = o?.TryCast<Boss1210ShieldGetHit>();
                if (s == null)
                {
                    continue;
                }

                Monster owner = null;
                try { owner = s.Owner; } catch { }
                // If the shield's own owner is missing or destroyed, the GetHit owner is tried;
                // exceptions from either lookup leave the owner null, and Track then skips the
                // shield.
                if (!Il2CppUtil.Alive(owner))
                {
                    try { owner = s.GetOwner()?.TryCast<Monster>(); } catch { }
                }

                Track(WeakPointKind.Shield1210, s, owner, null, s, null, ref found, ref byBoss);
            }

            foreach (var o in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(
                         Il2CppInterop.Runtime.Il2CppType.Of<M10551GetHit>(), true)))
            {
                var r = o?.TryCast<M10551GetHit>();
                if (r != null)
                {
                    Track(WeakPointKind.Part10551, r, r.GetOwner()?.TryCast<Monster>(), null, null, r, ref found, ref byBoss);
                }
            }

            // Bosses that can be executed are tracked even without a weak point to scan.
            try
            {
                // These bosses get an empty part list, so Tick still polls them for execution
                // offers and state.
                foreach (var m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
                {
                    if (Il2CppUtil.Alive(m) && (Group1213(m) != null || Group121501(m) != null || IsPersephone(m)))
                    {
                        var id = GameState.MonsterInstanceId(m);
                        if (id >= 0 && !byBoss.ContainsKey(id))
                        {
                            byBoss[id] = (m, new List<Part>());
                        }
                    }
                }
            }
            catch
            {
            }

            // Parts not found in this scan are removed. Track reused existing Part objects, so
            // surviving parts keep their hit counters, pending damage and top-up flag.
            _parts.Clear();
            foreach (var kv in found)
            {
                _parts[kv.Key] = kv.Value;
            }

            // Refresh rather than rebuild: a boss keeps its identity and its sequence numbers.
            var alive = new HashSet<int>();
            foreach (var kv in byBoss)
            {
                alive.Add(kv.Key);
                // A new boss starts Dirty, so its first state goes out on the next poll.
                if (!_bosses.TryGetValue(kv.Key, out var boss))
                {
                    _bosses[kv.Key] = boss = new Boss { Id = kv.Key, Dirty = true };
                }

                boss.Monster = kv.Value.M;
                // If the define id can't be read, it keeps its previous value (0 for a new boss),
                // which turns the define checks in ReceiveHit and ReceiveState off.
                try { boss.Define = kv.Value.M.GetDefineId(); } catch { }

                // Sorting by kind, then by ordinal path, makes the order independent of the order
                // FindObjectsOfType returns, which may differ between games.
                kv.Value.Parts.Sort((a, b) => a.Kind != b.Kind
                    ? a.Kind.CompareTo(b.Kind)
                    : string.CompareOrdinal(a.Path, b.Path));

                // Indices are assigned after sorting, so both games agree on what each one means.
                boss.Parts.Clear();
                // Each kind is numbered separately. Two crystals and one shield sorted as crystal
                // A, crystal B, shield S get indices 0, 1 and 0; messages name a part by kind plus
                // index.
                byte c = 0, s = 0, r = 0;
                foreach (var part in kv.Value.Parts)
                {
                    // At most eight parts per boss; any beyond that are left out of the boss's
                    // list, so they are never polled or mirrored.
                    if (boss.Parts.Count >= 8)
                    {
                        break;
                    }
                    part.Index = part.Kind switch
                    {
                        WeakPointKind.Crystal => c++,
                        WeakPointKind.Part10551 => r++,
                        _ => s++,
                    };
                    boss.Parts.Add(part);
                }
            }

            // Bosses not found in this scan are removed along with their sequence counter, acks
            // and offer record.
            var gone = new List<int>();
            foreach (var id in _bosses.Keys)
            {
                if (!alive.Contains(id))
                {
                    gone.Add(id);
                }
            }

            foreach (var id in gone)
            {
                _bosses.Remove(id);
            }
        }

        /// <summary>
        /// Where in the object tree a component sits, with each step's sibling index, so that
        /// identically named parts sort the same way on every game.
        /// </summary>
        private static string PathOf(Transform t)
        {
            // Walks up to the root, at most 32 levels, prepending each step. A component named
            // Crystal that is the second child of Body, itself the first child of a scene-root
            // object Root, gives "/Root#0/Body#0/Crystal#1".
            var sb = new StringBuilder();
            for (var guard = 0; t != null && guard < 32; guard++, t = t.parent)
            {
                var idx = 0;
                // If the sibling index can't be read, 0 is used.
                try { idx = t.GetSiblingIndex(); } catch { }
                sb.Insert(0, "/" + t.name + "#" + idx);
            }

            return sb.ToString();
        }

        public void Tick(float now)
        {
            if (!Enabled)
            {
                return;
            }

            try
            {
                // Scanning before polling means a rescan forced by a message handler takes effect
                // before the same tick's poll.
                if (now >= _nextScan)
                {
                    _nextScan = now + ScanInterval;
                    Scan();
                }

                // Polling keeps its own interval, even right after a scan.
                if (_bosses.Count == 0 || now < _nextPoll)
                {
                    return;
                }

                _nextPoll = now + PollInterval;
                foreach (var boss in _bosses.Values)
                {
                    if (!Il2CppUtil.Alive(boss.Monster))
                    {
                        continue;
                    }

                    // A boss is handled one of three ways: as a replica, as this game's own
                    // simulated boss, or as neither, in which case only its offer and top-up are
                    // cleared.
                    if (IsReplica(boss.Monster))
                    {
                        PollReplica(boss, now);
                        OfferExecution(boss);
                    }
                    else
                    {
                        // Covers a boss that has stopped being a replica: any execution offer and
                        // top-up left over from that time are removed on every poll.
                        Unoffer(boss);
                        // Never leave our own boss carrying a synthetic shield.
                        Untop(boss);

                        // Only our own bosses are written back.
                        if (_rt.Authority.IsMine(boss.Id))
                        {
                            PollSimulator(boss, now);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends this tick's poll of the remaining bosses; the next Tick starts
                // again.
                Log.Debug("[WeakPoint] tick: " + ex.Message);
            }
        }

        /// <summary>
        /// The replica side: every health drop after a local blow is a hit (sent), and the part is
        /// topped back up so the copy never finishes it.
        /// </summary>
        private void PollReplica(Boss boss, float now)
        {
            // For each part: read its health, turn any drop into damage, then top it up again if
            // it is a shield or a robot part.
            foreach (var p in boss.Parts)
            {
                // Pending entries are expired against the current time before this poll adds any.
                p.Pending.Expire(now);

                var dealt = 0f;

                if (p.Crystal != null)
                {
                    var hp = CrystalHp(p.Crystal);
                    // Crystals are never topped. A drop of more than 0.01 below the previous
                    // reading counts: LastHp 50 and a reading of 47 give dealt 3. LastHp starts at
                    // -1, so the first reading is only recorded.
                    if (p.LastHp >= 0f && hp < p.LastHp - 0.01f)
                    {
                        dealt = p.LastHp - hp;
                    }

                    p.LastHp = hp;
                }
                else if (p.Shield != null && ShieldUp(p.Shield))
                {
                    if (p.Topped)
                    {
                        // A topped shield had health 1e6f after the previous poll, so the damage
                        // is derived from 1e6f and the current health. An untopped shield's first
                        // poll sends nothing.
                        dealt = WeakPointPending.SentinelDrop(1e6f, p.Shield._HP);
                    }

                    // Topping on every poll means the replica's shield cannot run out on its own;
                    // the shield goes down only through MirrorShield.
                    p.Shield._HP = 1e6f;
                    p.Topped = true;
                }
                else if (p.Robot != null && RobotUp(p.Robot))
                {
                    var hp = RobotHp(p.Robot);
                    if (p.Topped)
                    {
                        dealt = WeakPointPending.SentinelDrop(1e6f, hp);
                    }
                    else if (hp > p.MaxSeen)
                    {
                        p.MaxSeen = hp;
                    }

                    SetRobotHp(p.Robot, 1e6f);
                    p.Topped = true;
                }
                else
                {
                    // A part that is down, or whose component is missing, is no longer marked
                    // topped, so the first poll after it comes back up only tops it.
                    p.Topped = false;
                }

                // Damage goes out only if the local player hit this part since the last poll.
                if (dealt > 0f && p.LocalHits > 0)
                {
                    SendHit(boss, p, dealt, now);
                }

                // Reset on every poll, whether or not anything was sent, so hits never carry over
                // between polls.
                p.LocalHits = 0;
            }
        }

        /// <summary>
        /// Sends one poll's damage on a part to the simulator.
        /// </summary>
        private void SendHit(Boss boss, Part part, float damage, float now)
        {
            var msg = new WeakPointHitMsg
            {
                LevelId = GameState.CurrentLevelId,
                InstanceId = boss.Id,
                DefineId = boss.Define,
                Kind = part.Kind,
                Index = part.Index,
                Seq = ++boss.NextSeq,
                Damage = Math.Min(damage, 1e6f),
            };
            // IsValid is checked after the sequence number is taken, so an invalid message still
            // advances NextSeq.
            if (!msg.IsValid)
            {
                return;
            }

            // Recorded before sending, so MirrorCrystal can deduct the damage until the simulator
            // acknowledges this sequence.
            part.Pending.Add(msg.Seq, msg.Damage, now);
            _rt.Session.SendWeakPointHit(msg);
            HitsSent++;
            Log.Debug($"[WeakPoint] hit {part.Kind}#{part.Index} of boss {boss.Id} for {msg.Damage:0.#} (seq {msg.Seq})");
        }

        /// <summary>
        /// The simulator side: ship the state when it changed, or on the heartbeat.
        /// </summary>
        private void PollSimulator(Boss boss, float now)
        {
            // A null message, one that failed IsValid, sends nothing and leaves Dirty as it was.
            var msg = BuildState(boss);
            if (msg == null)
            {
                return;
            }

            // The signature holds the weak flag, the exec sign, each part's state and health in
            // half units, and each ack. A weak flag of 3, the execution open and one part at
            // health 12.3 give "3+|", the state byte, then ":25", since 12.3 × 2 rounds to 25.
            _sig.Clear();
            _sig.Append(msg.WeakFlag).Append(msg.ExecOpen ? '+' : '-');
            foreach (var p in msg.Parts)
            {
                _sig.Append('|').Append((byte)p.State).Append(':').Append(MathF.Round(p.Hp * 2f));
            }

            foreach (var a in msg.Acks)
            {
                _sig.Append('|').Append(a.Item1).Append('=').Append(a.Item2);
            }

            var sig = _sig.ToString();
            // Sent only when the boss is dirty, when the signature changed or when the heartbeat
            // is due; a health change of under half a unit may leave the signature unchanged.
            if (!boss.Dirty && sig == boss.LastSent && now < boss.NextRefresh)
            {
                return;
            }

            // A host with no recipients in the level skips the send without updating LastSent or
            // Dirty, so the state goes out once someone can receive it.
            if (_rt.Session.IsHost && _rt.Session.MonsterRecipientCount(msg.LevelId) == 0)
            {
                return;
            }

            boss.LastSent = sig;
            boss.Dirty = false;
            boss.NextRefresh = now + RefreshInterval;
            _rt.Session.SendWeakPointState(msg);
            StatesSent++;
        }

        private WeakPointStateMsg BuildState(Boss boss)
        {
            var msg = new WeakPointStateMsg { LevelId = GameState.CurrentLevelId, InstanceId = boss.Id, DefineId = boss.Define };

            try
            {
                // Each recognised action group adds what it knows; when more than one matches, the
                // last check's ExecOpen wins.
                if (boss.Monster.GetCurrentActionGroup()?.TryCast<Monster1209NormalActionGroup>() is { } ag)
                {
                    // Clamped to 0–254; ReceiveState ignores a flag of 255, which this clamp never
                    // produces.
                    msg.WeakFlag = (byte)Math.Clamp((int)ag._WeakFlag, 0, 254);
                    msg.ExecOpen = ag.m_CanExcute;
                }

                if (Group1213(boss.Monster) is { } wag)
                {
                    msg.ExecOpen = wag.m_CanExcute;
                }

                if (Group121501(boss.Monster) is { } eag)
                {
                    msg.ExecOpen = EireneOpen(eag);
                }
            }
            catch
            {
            }

            foreach (var p in boss.Parts)
            {
                var w = new WeakPointPart { Kind = p.Kind, Index = p.Index };
                if (p.Crystal != null)
                {
                    w.State = p.Crystal.m_GethitState == CrystalShieldGetHit.GethitState.Break
                        ? WeakPointPartState.Broken
                        : WeakPointPartState.Normal;
                    w.Hp = CrystalHp(p.Crystal);
                    w.MaxHp = Finite(p.Crystal._TotleHP);
                }
                else if (p.Shield != null)
                {
                    var up = ShieldUp(p.Shield);
                    w.State = up ? WeakPointPartState.Normal : WeakPointPartState.Down;
                    // Negative or non-finite health is reported as 0.
                    w.Hp = Math.Max(0f, Finite(p.Shield._HP));
                    w.MaxHp = Finite(p.Shield.MaxHp);
                    try
                    {
                        // The position lets a replica raise the shield at the same place in
                        // MirrorShield; if it can't be read, the coordinates keep their defaults.
                        var pos = p.Shield.RootTransform.position;
                        w.X = Finite(pos.x);
                        w.Y = Finite(pos.y);
                        w.Z = Finite(pos.z);
                    }
                    catch
                    {
                    }
                }
                else if (p.Robot != null)
                {
                    // A topped-up reading is never reported as the part's real health; the largest
                    // real reading stands in for it.
                    var up = RobotUp(p.Robot);
                    var hp = up ? RobotHp(p.Robot) : 0f;
                    // Readings of 1e6f or more are the top-up, so they never raise MaxSeen and are
                    // reported as MaxSeen instead: with a real peak of 40 and a topped reading,
                    // the reported health is 40.
                    if (hp > p.MaxSeen && hp < 1e6f)
                    {
                        p.MaxSeen = hp;
                    }

                    // A part whose game object is inactive reads 0, and any reading of 0 reports
                    // Down.
                    w.State = up && hp > 0f ? WeakPointPartState.Normal : WeakPointPartState.Down;
                    w.Hp = hp >= 1e6f ? p.MaxSeen : hp;
                    w.MaxHp = p.MaxSeen;
                }
                else
                {
                    // Parts with no component are left out of the message.
                    continue;
                }

                msg.Parts.Add(w);
            }

            // The latest hit sequence applied per peer.
            foreach (var kv in boss.Acks)
            {
                // At most 16 acknowledgements are sent; beyond that, the dictionary's enumeration
                // order decides which are left out.
                if (msg.Acks.Count >= 16)
                {
                    break;
                }

                msg.Acks.Add((kv.Key, kv.Value));
            }

            return msg.IsValid ? msg : null;
        }

        private static float Finite(float v) => float.IsFinite(v) ? v : 0f;
        /// <summary>
        /// The health and state helpers turn any exception into 0 or false, so a destroyed or
        /// unreadable component looks empty or down instead of aborting the poll.
        /// </summary>
        private static float CrystalHp(CrystalShieldGetHit c)
        {
            try
            {
                return Math.Max(0f, Finite(c.GetHitQuality.HP));
            }
            catch
            {
                return 0f;
            }
        }

        private static bool RobotUp(M10551GetHit r)
        {
            try
            {
                return Il2CppUtil.Alive(r) && r.gameObject.activeSelf;
            }
            catch
            {
                return false;
            }
        }

        private static float RobotHp(M10551GetHit r)
        {
            try
            {
                return Math.Max(0f, Finite(r.GetHitQuality.HP));
            }
            catch
            {
                return 0f;
            }
        }

        private static void SetRobotHp(M10551GetHit r, float hp)
        {
            try
            {
                if (r.GetHitQuality is { } q)
                {
                    q.HP = hp;
                }
            }
            catch
            {
            }
        }

        private static bool ShieldUp(Boss1210ShieldGetHit s)
        {
            try
            {
                // A shield counts as up while its root transform's game object is active.
                return s.RootTransform is { } t && t.gameObject.activeSelf;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A teammate's blow on a monster this game simulates: applied for real, and the state
        /// carries the result back.
        /// </summary>
        private void ReceiveHit(WeakPointHitMsg msg)
        {
            // Checks run in order: enabled and same level, ownership, known boss, matching define,
            // then execution versus damage.
            try
            {
                if (!Enabled || msg.LevelId != GameState.CurrentLevelId)
                {
                    HitsDropped++;
                    return;
                }

                if (!_rt.Authority.IsMine(msg.InstanceId))
                {
                    // Only the simulator may apply; the host relays the blow to it.
                    if (_rt.Session.IsHost)
                    {
                        _rt.Session.SendWeakPointHitTo(_rt.Authority.OwnerOf(msg.InstanceId), msg);
                        HitsForwarded++;
                    }
                    else
                    {
                        HitsDropped++;
                    }

                    return;
                }

                if (!_bosses.TryGetValue(msg.InstanceId, out var boss))
                {
                    // The boss may not have been scanned yet; a rescan is forced, but this hit is
                    // lost.
                    _nextScan = 0f;
                    HitsDropped++;
                    return;
                }

                // A different monster is sitting under the same instance id.
                if (msg.DefineId != 0 && boss.Define != 0 && msg.DefineId != boss.Define)
                {
                    HitsDropped++;
                    return;
                }

                if (msg.Kind == WeakPointKind.Execute)
                {
                    // Another game finished this boss and asks our copy to carry out the execution.
                    if (RunExecution(boss, msg.Sender))
                    {
                        ExecRun++;
                    }
                    else
                    {
                        ExecRefused++;
                    }

                    // Marked Dirty, so the state after the execution attempt goes out on the next
                    // poll.
                    boss.Dirty = true;
                    return;
                }

                // Acknowledge the sequence whether or not it still matches a weak point.  The value
                // only moves forward, so an out-of-order delivery cannot drag it backwards.
                if (!boss.Acks.TryGetValue(msg.Sender, out var have) || WeakPointPending.SeqNewer(msg.Seq, have))
                {
                    boss.Acks[msg.Sender] = msg.Seq;
                }

                boss.Dirty = true;
                Part part = null;
                foreach (var p in boss.Parts)
                {
                    if (p.Kind == msg.Kind && p.Index == msg.Index)
                    {
                        part = p;
                        break;
                    }
                }

                // The part is matched by kind and wire index, not by list position. A missing or
                // unhittable part counts as dropped, though its sequence was already acknowledged
                // above.
                if (part == null || !Apply(part, msg.Damage))
                {
                    HitsDropped++;
                    return;
                }

                HitsApplied++;
            }
            catch (Exception ex)
            {
                HitsDropped++;
                Log.Warn("[WeakPoint] applying a teammate's hit: " + ex.Message);
            }
        }

        /// <returns>True if the blow was applied locally.</returns>
        private bool Apply(Part part, float damage)
        {
            // Applying stays set for the whole call and is cleared in finally, so the break
            // patches let this method's own breaks and closes through.
            Applying = true;
            try

            {
            if (part.Crystal != null)
            {
                // ChangeHp is the game's own entry, and it breaks the crystal when the health gives
                // out; the break is mirrored back like any other change of state.
                var c = part.Crystal;
                // A crystal that can't break, is not in the Normal state or has no health left is
                // not touched, and the hit is reported as not applied.
                if (!c.CanBreak || c.m_GethitState != CrystalShieldGetHit.GethitState.Normal || CrystalHp(c) <= 0f)
                {
                    return false;
                }

                c.ChangeHp(-damage);
                part.LastHp = CrystalHp(c);
                return true;
            }

            if (part.Robot != null)
            {
                var r = part.Robot;
                if (!RobotUp(r) || RobotHp(r) <= 0f)
                {
                    return false;
                }

                r.ChangeHp(-damage);
                if (RobotHp(r) <= 0f)
                {
                    // Counted as a close when the blow leaves the robot part with no health.
                    Closes++;
                }

                return true;
            }

            if (part.Shield != null)
            {
                // The damage is rounded up, and the shield closes once its health runs out.
                var s = part.Shield;
                if (!ShieldUp(s) || s._HP <= 0f)
                {
                    return false;
                }

                // The damage is rounded up. Health 10 and damage 2.3 give 10 − 3 = 7; damage 10.2
                // gives −1, so the health is set to 0 and the shield is closed.
                var hp = s._HP - Mathf.Ceil(damage);
                if (hp > 0f)
                {
                    s._HP = hp;
                    return true;
                }

                s._HP = 0f;
                s.Close();
                Closes++;
                return true;
            }

            return false;
            }
            finally
            {
                Applying = false;
            }
        }

        /// <summary>
        /// A monster another game simulates: carry the part records across.
        /// </summary>
        private void ReceiveState(WeakPointStateMsg msg)
        {
            try
            {
                // States this game sent itself are ignored.
                if (!Enabled || msg.LevelId != GameState.CurrentLevelId
                    || msg.Simulator == _rt.Session.LocalPeerId)
                {
                    return;
                }

                if (!_bosses.TryGetValue(msg.InstanceId, out var boss))
                {
                    // An unknown boss forces a rescan; this state is skipped, and a later one will
                    // apply.
                    _nextScan = 0f;
                    return;
                }

                // A state for a different monster, or for one this game does not replicate, must
                // never drive this boss's parts.
                if (!IsReplica(boss.Monster) || (msg.DefineId != 0 && boss.Define != 0 && msg.DefineId != boss.Define))
                {
                    return;
                }

                // The current real time is passed to MirrorCrystal for summing pending damage.
                var now = Time.realtimeSinceStartup;
                // The ack for this game's own peer id, if the message carries one, is applied to
                // every matched part before that part is mirrored.
                var hasAck = msg.TryAck(_rt.Session.LocalPeerId, out var ack);
                // ExecOpen is copied even when no part matches; OfferExecution reads it on the
                // next poll.
                boss.ExecOpen = msg.ExecOpen;

                // Applying covers the whole mirror, so the break and state writes below pass the
                // patches.
                Applying = true;
                try
                {
                    foreach (var src in msg.Parts)
                    {
                        Part part = null;
                        foreach (var mine in boss.Parts)
                        {
                            if (mine.Kind == src.Kind && mine.Index == src.Index)
                            {
                                part = mine;
                                break;
                            }
                        }

                        if (part == null)
                        {
                            // Parts the simulator reports that this game doesn't track are
                            // skipped.
                            continue;
                        }

                        if (hasAck)
                        {
                            part.Pending.Ack(ack);
                        }

                        if (part.Crystal != null)
                        {
                            MirrorCrystal(part, src, now);
                        }
                        else if (part.Shield != null)
                        {
                            MirrorShield(part, src);
                        }
                        else if (part.Robot != null)
                        {
                            MirrorRobot(part, src);
                        }
                    }

                    if (msg.WeakFlag != 255)
                    {
                        if (boss.Monster.GetCurrentActionGroup()?.TryCast<Monster1209NormalActionGroup>() is { } ag
                            && (int)ag._WeakFlag != msg.WeakFlag)
                        {
                            // Written only when it differs from the local action group's current
                            // flag.
                            ag._WeakFlag = (Monster1209NormalActionGroup.WeakFlag)msg.WeakFlag;
                        }
                    }
                }
                finally
                {
                    Applying = false;
                }

                StatesApplied++;
            }
            catch (Exception ex)
            {
                Log.Warn("[WeakPoint] applying the simulator's weak points: " + ex.Message);
            }
        }

        private void MirrorCrystal(Part part, WeakPointPart p, float now)
        {
            var c = part.Crystal;
            var broken = c.m_GethitState == CrystalShieldGetHit.GethitState.Break;

            if (p.State == WeakPointPartState.Broken)
            {
                if (!broken)
                {
                    // Writes the backing state field directly instead of going through the break
                    // path.
                    c._GethitState = CrystalShieldGetHit.GethitState.Break;
                    BreaksMirrored++;
                    Log.Info($"[WeakPoint] crystal #{part.Index} broke on the simulator");
                }

                // The pending shares were for a crystal that is gone.
                part.Pending.Clear();
            }
            else
            {
                if (broken)
                {
                    // A crystal broken here but intact on the simulator gets the simulator's
                    // health and max, falling back to its own total when the reported max is 0.
                    c.SetQuilityHp(p.Hp, p.MaxHp > 0f ? p.MaxHp : c._TotleHP);
                    Restores++;
                    Log.Info($"[WeakPoint] crystal #{part.Index} restored on the simulator");
                }

                // The simulator's figure does not hold our own unconfirmed shares yet; deducting
                // them keeps the two views levelled.
                var eff = WeakPointPending.Predict(p.Hp, part.Pending.Sum(now), p.MaxHp > 0f ? p.MaxHp : c._TotleHP);
                var cur = CrystalHp(c);
                // The crystal is corrected only when the predicted value is positive and differs
                // from the current one by more than 0.5, by applying the difference: a prediction
                // of 34 against a current 36 calls ChangeHp(-2).
                if (eff > 0f && Math.Abs(eff - cur) > 0.5f)
                {
                    c.ChangeHp(eff - cur);
                }
            }

            // Set after any change, so the next PollReplica does not count the mirror's own change
            // as local damage.
            part.LastHp = CrystalHp(c);
        }

        /// <summary>
        /// Takes the synthetic top-up back off a boss this game now owns, restoring the simulator's
        /// last known health where one was seen.
        /// </summary>
        private static void Untop(Boss boss)
        {
            foreach (var p in boss.Parts)
            {
                // Parts that are not topped already hold the game's own health and are left alone.
                if (!p.Topped)
                {
                    continue;
                }

                if (p.Robot != null && Il2CppUtil.Alive(p.Robot))
                {
                    p.Topped = false;
                    // The restored health falls back from the simulator's last value to MaxSeen,
                    // then to 1: a SimHp of -1 with a MaxSeen of 40 gives 40.
                    SetRobotHp(p.Robot, p.SimHp > 0f ? p.SimHp : p.MaxSeen > 0f ? p.MaxSeen : 1f);
                }
                else if (Il2CppUtil.Alive(p.Shield))
                {
                    p.Topped = false;

                    try
                    {
                        var max = Finite(p.Shield.MaxHp);
                        // A reported 0 is used as is; only the initial -1 falls back to MaxHp, or
                        // to 1 when MaxHp is not positive.
                        p.Shield._HP = p.SimHp >= 0f ? p.SimHp : (max > 0f ? max : 1f);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void MirrorRobot(Part part, WeakPointPart p)
        {
            var r = part.Robot;
            // SimHp is kept so that Untop can restore it once this game is no longer replicating
            // the boss.
            part.SimHp = p.Hp;
            if (p.MaxHp > part.MaxSeen)
            {
                part.MaxSeen = p.MaxHp;
            }

            var up = RobotUp(r);
            // Only transitions are mirrored: Down while up locally deactivates the part, and
            // Normal while down locally reactivates it and tops it up.
            if (p.State == WeakPointPartState.Down && up)
            {
                r.gameObject.SetActive(false);
                part.Topped = false;
                Closes++;
                Log.Info($"[WeakPoint] robot part #{part.Index} exploded on the simulator");
            }
            else if (p.State == WeakPointPartState.Normal && !up)
            {
                r.gameObject.SetActive(true);
                SetRobotHp(r, 1e6f);
                part.Topped = true;
                Raises++;
                Log.Info($"[WeakPoint] robot part #{part.Index} back on the simulator");
            }
        }

        private void MirrorShield(Part part, WeakPointPart p)
        {
            var s = part.Shield;
            part.SimHp = p.Hp;
            var up = ShieldUp(s);

            if (p.State == WeakPointPartState.Down && up)
            {
                // Close is the shield's own closing call, made while Applying is set.
                s.Close();
                part.Topped = false;
                Closes++;
                Log.Info($"[WeakPoint] shield #{part.Index} closed on the simulator");
            }
            else if (p.State == WeakPointPartState.Normal && !up)
            {
                // The shield is raised where the simulator's stands.
                var data = s._Boss1210DataDefine;
                // Without its data the shield can't be raised, so it stays down until a later
                // state.
                if (data == null)
                {
                    return;
                }

                s.SetActive(new Vector3(p.X, p.Y, p.Z), data);
                // Topped at once, so the next PollReplica measures drops from 1e6f as damage.
                s._HP = 1e6f;
                part.Topped = true;
                Raises++;
                Log.Info($"[WeakPoint] shield #{part.Index} raised on the simulator");
            }
        }

        /// <summary>
        /// Offers the execution on a replica whose simulator has reported one open, while the local
        /// player is alive and within reach.
        /// </summary>
        private void OfferExecution(Boss boss)
        {
            var offer = false;
            Player player = null;

            if (boss.ExecOpen)
            {
                player = GameState.LocalPlayer;
                var alive = player != null && GameState.SafeHp(player) > 0f;

                // The reach test depends on the boss's current action group; a boss whose group is
                // none of these is never offered.
                if (Group1209(boss) != null)
                {
                    offer = alive && InExecutionReach(player, boss.Monster);
                }
                else if (Group1213(boss.Monster) is { })
                {
                    offer = alive && InWandererReach(player, boss.Monster);
                }
                else if (Group121501(boss.Monster) is { } eg)
                {
                    offer = alive && InEireneReach(player, boss.Monster, eg);
                }
            }

            if (!offer)
            {
                if (boss.Offered)
                {
                    Log.Info($"[WeakPoint] execution of boss {boss.Id} withdrawn (open={boss.ExecOpen})");
                }

                Unoffer(boss);
                return;
            }

            try
            {
                var g = player.CurrentActionGroup;
                if (g == null)
                {
                    return;
                }

                // Nothing to do when the same action group already holds this boss's action on R1.
                if (boss.Offered && g.Pointer == boss.OfferedOn
                    && g.R1Action != null && boss.ExecAction != null
                    && g.R1Action.Pointer == boss.ExecAction.Pointer)
                {
                    return;
                }

                // The converted delegate is kept on the boss so it stays referenced while registered.
                boss.ExecAction ??= DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(
                    (Action)(() => ExecuteHere(boss)));

                // OfferedOn records the group the action was registered on, so a new action group
                // gets the action registered again.
                g.RegisterInputSpecialAction(GameDef.InputSettingType.R1, boss.ExecAction);
                g.CanExcuteMonster = boss.Monster;
                Log.Info($"[WeakPoint] execution of boss {boss.Id} {(boss.Offered ? "offered again (new action group)" : "offered")}");
                boss.OfferedOn = g.Pointer;

                if (!boss.Offered)
                {
                    ExecOffered++;
                }

                boss.Offered = true;
            }
            catch (Exception ex)
            {
                Log.Debug("[WeakPoint] offering the execution: " + ex.Message);
            }
        }

        /// <summary>Within 5 units, and within 60 degrees of the monster's facing, front or back.</summary>
        private static bool InExecutionReach(Player player, Monster m)
        {
            // The vector runs from the monster to the player and is compared squared: a reach of 5
            // gives 25, so a player 4 units away passes and one 6 units away fails.
            var to = GameState.SafePosition(player) - GameState.SafePosition(m);
            if (to.sqrMagnitude > ExecReach * ExecReach)
            {
                return false;
            }

            try
            {
                var forward = m.GetRootTransform().forward;
                // The player passes when standing in front of the monster or behind it, which is
                // why -to is tested against the facing as well.
                return Utility.GetAngleWithDegrees(to, forward) < ExecAngle
                       || Utility.GetAngleWithDegrees(-to, forward) < ExecAngle;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The action group's own reach test, measured on the horizontal plane from the monster's
        /// root, with the limits read from the action group's fields.
        /// </summary>
        private static bool InEireneReach(Player player, Monster m, Monster121501NormalActionGroup g)
        {
            try
            {
                var feet = m.GetSkeleton(ActorDefine.SkeletonType.RootTransform);
                if (!Il2CppUtil.Alive(feet))
                {
                    return false;
                }

                // The vector runs from the player to the monster's root, with height removed. It
                // is tested for distance, then for whether the player faces the monster, then
                // through -to for whether the player stands in front of the monster.
                var to = feet.position - GameState.SafePosition(player);
                to.y = 0f;
                var ptr = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)g).Pointer;
                if (to.magnitude > F(ptr, EireneDistance)
                    || Utility.GetAngleWithDegrees(to, player.GetRootTransform().forward) >= F(ptr, EireneAngle))
                {
                    return false;
                }

                return Utility.GetAngleWithDegrees(-to, m.GetRootTransform().forward) < F(ptr, EireneAngle2);
            }
            catch
            {
                return false;
            }
        }

        private static Monster121501NormalActionGroup Group121501(Monster m)
        {
            try
            {
                // An exception in the action group lookup gives null, so the boss simply doesn't
                // match this kind.
                return m == null ? null : m.GetCurrentActionGroup()?.TryCast<Monster121501NormalActionGroup>();
            }
            catch
            {
                return null;
            }
        }

        private static Monster1213NormalActionGroup Group1213(Monster m)
        {
            try
            {
                return m == null ? null : m.GetCurrentActionGroup()?.TryCast<Monster1213NormalActionGroup>();
            }
            catch
            {
                return null;
            }
        }

        private static void Unoffer(Boss boss)
        {
            if (!boss.Offered)
            {
                return;
            }

            // Cleared before the action group lookup, so a failure below still leaves the boss
            // marked as not offered.
            boss.Offered = false;
            try
            {
                var g = GameState.LocalPlayer?.CurrentActionGroup;
                if (g == null)
                {
                    return;
                }

                g.UnRegisterInputSpecialAction(GameDef.InputSettingType.R1);
                var canExec = g.CanExcuteMonster;
                // CanExcuteMonster is cleared only while it still points at this boss, so a
                // different monster set in the meantime is left alone.
                if (canExec != null && Il2CppUtil.Alive(boss.Monster)
                    && canExec.Pointer == boss.Monster.Pointer)
                {
                    g.CanExcuteMonster = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Performs the execution on this game's copy, then tells the boss's simulator to run it
        /// there as well.
        /// </summary>
        private void ExecuteHere(Boss boss)
        {
            try
            {
                // The callback can fire after the offer was withdrawn or the boss died; it then
                // does nothing.
                if (!boss.Offered || !boss.ExecOpen || !Il2CppUtil.Alive(boss.Monster))
                {
                    return;
                }

                var ag = Group1209(boss);
                var wag = Group1213(boss.Monster);
                var eag = Group121501(boss.Monster);
                if (ag == null && wag == null && eag == null)
                {
                    return;
                }

                var monster = boss.Monster;
                // Saved so the behaviour-tree flag is put back as it was, not simply cleared.
                var wasForceDisabled = monster._ForceDisableBT;

                // The behaviour tree is held off for the duration of the execution.
                monster._ForceDisableBT = true;

                IActor stashedTarget = null;
                try
                {
                    if (ag != null)
                    {
                        ag.m_CanExcute = true;
                        ag.PlayerExcuteAction();
                    }
                    else
                    {
                        // These executions act on the monster's target, so the local player is
                        // made its target for the call and the previous one is restored after.
                        try
                        {
                            stashedTarget = monster.GetTargetActor();
                        }
                        catch
                        {
                        }

                        var player = GameState.LocalPlayer;
                        if (player == null)
                        {
                            // Returning here still runs the finally block, which restores the
                            // target and the flag and withdraws the offer; no message is sent.
                            return;
                        }

                        monster.SetTarget(player.Cast<IActor>(), 0);
                        if (wag != null)
                        {
                            wag.m_CanExcute = true;
                            wag.PlayerExcuteAction();
                        }
                        else
                        {
                            eag.PlayerExcuteAction();
                        }
                    }
                }
                finally
                {
                    // Only the target-based branch changed the target, so only it restores it; a
                    // null stash is restored as null.
                    if (ag == null)
                    {
                        try
                        {
                            monster.SetTarget(stashedTarget, 0);
                        }
                        catch
                        {
                        }
                    }

                    monster._ForceDisableBT = wasForceDisabled;
                    Unoffer(boss);
                }

                // Cleared locally, so no new offer appears until the simulator's state opens the
                // execution again.
                boss.ExecOpen = false;
                // Sent as a hit of kind Execute with index 0 and damage 1; on the simulator,
                // ReceiveHit passes it to RunExecution instead of Apply.
                var msg = new WeakPointHitMsg
                {
                    LevelId = GameState.CurrentLevelId, InstanceId = boss.Id, DefineId = boss.Define,
                    Kind = WeakPointKind.Execute, Index = 0, Seq = ++boss.NextSeq, Damage = 1f,
                };
                _rt.Session.SendWeakPointHit(msg);
                ExecSent++;
                Log.Info($"[WeakPoint] executed boss {boss.Id} on this game; its simulator runs the execution");
            }
            catch (Exception ex)
            {
                Log.Warn("[WeakPoint] executing a boss another game runs: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs an execution for a teammate: their player stands in as the main actor and as the
        /// monster's target for the duration of the action; both are restored afterwards.
        /// </summary>
        private bool RunTargetExecution(Boss boss, byte executor, Action run, string who)
        {
            // The executor's ghost player is looked up by the sender's peer id. Without it, the
            // local controller, the local player or a live monster, nothing runs and false is
            // returned.
            var player = _rt.Ghosts.Get(executor)?.PlayerComp;
            var plc = GameState.LocalPlayerControllerOrNull;
            var mine = GameState.LocalPlayer;
            var monster = boss.Monster;
            if (!Il2CppUtil.Alive(player) || plc == null || mine == null || !Il2CppUtil.Alive(monster))
            {
                return false;
            }

            IActor stashedTarget = null;
            try
            {
                stashedTarget = monster.GetTargetActor();
            }
            catch
            {
            }

            // MainActor is swapped before the target, and both are restored in finally, so even if
            // run throws, the local player is main actor again before the exception leaves this
            // method.
            plc.MainActor = player;
            try
            {
                monster.SetTarget(player.Cast<IActor>(), 0);
                run();
            }
            finally
            {
                plc.MainActor = mine;

                try
                {
                    monster.SetTarget(stashedTarget, 0);
                }
                catch
                {
                }
            }

            Log.Info($"[WeakPoint] ran a teammate's execution of boss {boss.Id} ({who})");
            return true;
        }

        /// <summary>
        /// The ball executing.  A ball without an owner is given the nearest matching boss; on a
        /// replica the execution is sent to the boss's simulator.
        /// </summary>
        public bool BallExecuting(Boss120702BallGethit ball)
        {
            if (_runningBall || ball == null || !_rt.Session.IsConnected || !Enabled)
            {
                return true;
            }

            try
            {
                Monster owner = null;
                try
                {
                    owner = ball.GetOwner()?.TryCast<Monster>();
                }
                catch
                {
                }

                // An ownerless ball is assigned the nearest monster that IsPersephone accepts, by
                // squared distance; with no such monster in the level, the ball is left alone.
                if (owner == null)
                {
                    owner = NearestPersephone(ball.transform.position);
                    if (owner == null)
                    {
                        return true;
                    }

                    ball._Owner = owner.Cast<IActor>();
                    BallOwnersSet++;
                }

                // For a boss this game simulates, or one that is not replicated at all, nothing
                // more is done.
                if (!IsReplica(owner))
                {
                    return true;
                }

                var instanceId = GameState.MonsterInstanceId(owner);
                if (!_bosses.TryGetValue(instanceId, out var boss))
                {
                    // The ball can arrive before the periodic scan has tracked the boss.
                    _nextScan = 0f;
                    // Scanned on the spot, since the periodic scan may be up to 2.5 seconds away.
                    Scan();
                    _bosses.TryGetValue(instanceId, out boss);
                }

                if (boss == null)
                {
                    return true;
                }

                var msg = new WeakPointHitMsg
                {
                    LevelId = GameState.CurrentLevelId, InstanceId = boss.Id, DefineId = boss.Define,
                    Kind = WeakPointKind.Execute, Index = 0, Seq = ++boss.NextSeq, Damage = 1f,
                };
                _rt.Session.SendWeakPointHit(msg);
                ExecSent++;
                Log.Info($"[WeakPoint] executed Persephone's ball (boss {boss.Id}) on this game; her simulator runs the execution");
            }
            catch (Exception ex)
            {
                Log.Warn("[WeakPoint] Persephone's ball: " + ex.Message);
            }

            // Every path through this method returns true.
            return true;
        }

        private static bool IsPersephone(Monster m)
        {
            try
            {
                var ag = m?.GetCurrentActionGroup();
                return ag != null && (ag.TryCast<Monster120702NormalActionGroup>() != null
                                      || ag.TryCast<Monster120703NormalActionGroup>() != null);
            }
            catch
            {
                return false;
            }
        }

        private static Monster NearestPersephone(Vector3 at)
        {
            Monster best = null;
            var bestD = float.MaxValue;
            // Ties keep the first monster found; the result is null when none matches.
            foreach (var m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
            {
                if (!Il2CppUtil.Alive(m) || !IsPersephone(m))
                {
                    continue;
                }

                var d = (GameState.SafePosition(m) - at).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = m;
                }
            }

            return best;
        }

        private static Boss120702BallGethit ActiveBall(Monster boss)
        {
            if (!Il2CppUtil.Alive(boss))
            {
                return null;
            }

            // Passing false skips inactive objects, isActiveAndEnabled is checked as well, and the
            // first ball owned by this monster is returned.
            foreach (var o in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(
                         Il2CppInterop.Runtime.Il2CppType.Of<Boss120702BallGethit>(), false)))
            {
                var ball = o?.TryCast<Boss120702BallGethit>();
                if (ball == null)
                {
                    continue;
                }

                try
                {
                    if (!ball.isActiveAndEnabled)
                    {
                        continue;
                    }

                    if (ball.GetOwner()?.TryCast<Monster>() is { } owner && owner.Pointer == boss.Pointer)
                    {
                        return ball;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        private static Monster1209NormalActionGroup Group1209(Boss boss)
        {
            try
            {
                return boss.Monster?.GetCurrentActionGroup()?.TryCast<Monster1209NormalActionGroup>();
            }
            catch
            {
                return null;
            }
        }

        public void LevelChanged(int level) => Clear();

        public void Clear()
        {
            // Offers and top-ups are removed before the records are dropped, since nothing would
            // reference them afterwards.
            foreach (var boss in _bosses.Values)
            {
                Unoffer(boss);
                Untop(boss);
            }

            _parts.Clear();
            _bosses.Clear();
            // The next Tick rescans at once.
            _nextScan = 0f;
        }

        /// <summary>debug: the boss's parts as seen here.</summary>
        public string DescribeParts()
        {
            var sb = new StringBuilder();
            foreach (var boss in _bosses.Values)
            {
                // "local" means the boss is neither a replica nor owned here.
                var who = IsReplica(boss.Monster) ? "replica" : (_rt.Authority.IsMine(boss.Id) ? "simulator" : "local");
                var flag = "";
                try
                {
                    if (boss.Monster.GetCurrentActionGroup()?.TryCast<Monster1209NormalActionGroup>() is { } ag)
                    {
                        flag = " weakFlag=" + ((int)ag._WeakFlag);
                    }
                }
                catch
                {
                }

                sb.Append($"boss {boss.Id} def={boss.Define} {who} owner={_rt.Authority.OwnerOf(boss.Id)}{flag}\n");
                foreach (var p in boss.Parts)
                {
                    if (p.Crystal != null)
                    {
                        sb.Append($"  {p.Kind}#{p.Index} state={p.Crystal.m_GethitState} hp={CrystalHp(p.Crystal):0.#}/{p.Crystal._TotleHP:0.#} canBreak={p.Crystal.CanBreak} pending={p.Pending.Count}\n");
                    }
                    else if (p.Shield != null)
                    {
                        sb.Append($"  {p.Kind}#{p.Index} up={ShieldUp(p.Shield)} hp={p.Shield._HP:0.#}/{p.Shield.MaxHp:0.#} pending={p.Pending.Count}\n");
                    }
                    else if (p.Robot != null)
                    {
                        sb.Append($"  {p.Kind}#{p.Index} up={RobotUp(p.Robot)} hp={RobotHp(p.Robot):0.#}/{p.MaxSeen:0.#} topped={p.Topped} pending={p.Pending.Count}\n");
                    }
                }
            }

            return sb.Length == 0 ? "no weak points" : sb.ToString();
        }

        /// <summary>debug: sends a hit to a part, the same message a projectile would.</summary>
        public string DevHit(int id, int index, float damage)
        {
            if (!_bosses.TryGetValue(id, out var boss))
            {
                return "no such boss with weak points";
            }

            // The index is the position in boss.Parts, not the wire index, so crystal 0 and shield
            // 0 are reached through different positions.
            if (index < 0 || index >= boss.Parts.Count)
            {
                return "no such part (index is the position in weakparts)";
            }

            var part = boss.Parts[index];
            if (IsReplica(boss.Monster))
            {
                // On a replica, the damage goes out like a polled drop, including a Pending entry;
                // on any other boss it is applied here directly.
                SendHit(boss, part, damage, Time.realtimeSinceStartup);
                return $"sent {damage} to the simulator";
            }

            return Apply(part, damage) ? $"applied {damage} here (simulator)" : "not applied (part not hittable)";
        }

        private void Track(WeakPointKind kind, Component c, Monster owner,
            CrystalShieldGetHit crystal, Boss1210ShieldGetHit shield, M10551GetHit robot,
            ref Dictionary<nint, Part> found,
            ref Dictionary<int, (Monster M, List<Part> Parts)> byBoss)
        {
            // Components without a live owner, or whose owner has a negative instance id, are
            // skipped.
            if (c == null || !Il2CppUtil.Alive(owner))
            {
                return;
            }

            var id = GameState.MonsterInstanceId(owner);
            if (id < 0)
            {
                return;
            }

            // An existing Part is reused by pointer so its per-part state carries across scans;
            // the component references and path are refreshed every time.
            if (!_parts.TryGetValue(c.Pointer, out var part))
            {
                part = new Part { Ptr = c.Pointer };
            }

            part.Kind = kind;
            part.Crystal = crystal;
            part.Shield = shield;
            part.Robot = robot;
            part.Path = PathOf(c.transform);
            found[c.Pointer] = part;

            if (!byBoss.TryGetValue(id, out var group))
            {
                group = (owner, new List<Part>());
                byBoss[id] = group;
            }

            group.Parts.Add(part);
        }

        private sealed class Part
        {
            public WeakPointKind Kind;

            // What the wire names this part by; recomputed after every scan.
            public byte Index;
            public nint Ptr;
            public CrystalShieldGetHit Crystal;
            public Boss1210ShieldGetHit Shield;
            public M10551GetHit Robot;

            // The largest real health this part has been seen with.
            public float MaxSeen;
            public string Path;
            /// <summary>
            /// The local actor's hits since the last poll, counted by NoteHit.
            /// </summary>
            public int LocalHits;
            /// <summary>
            /// The last crystal health read by a poll or a mirror; -1 means nothing has been
            /// recorded yet.
            /// </summary>
            public float LastHp = -1f;

            // The simulator's last reported health for this part; -1 until a state has been seen.
            public float SimHp = -1f;

            /// <summary>
            /// Replica only: the sent damage still waiting for the simulator's acknowledgement.
            /// </summary>
            public readonly WeakPointPending Pending = new WeakPointPending();

            /// <summary>
            /// True while the part's health has been replaced by the stand-in full value.
            /// </summary>
            public bool Topped;
        }

        private sealed class Boss
        {
            public int Id;
            public int Define;
            public Monster Monster;
            public readonly List<Part> Parts = new List<Part>();
            /// <summary>
            /// Sequence counter shared by damage and execution messages for this boss; as a ushort
            /// it wraps from 65535 to 0.
            /// </summary>
            public ushort NextSeq;
            /// <summary>
            /// The last state signature sent, compared in PollSimulator.
            /// </summary>
            public string LastSent;
            public float NextRefresh;
            /// <summary>
            /// Forces the next state send regardless of the signature or the heartbeat.
            /// </summary>
            public bool Dirty;

            // Simulator: the latest hit sequence applied per peer.
            public readonly Dictionary<byte, ushort> Acks = new Dictionary<byte, ushort>();

            // Replica: whether the simulator reports the execution as open.
            public bool ExecOpen;

            // Replica: the execution is offered on this game's own input while it is reachable.
            // ExecAction is kept so the converted delegate stays referenced while registered.
            public bool Offered;
            public Il2CppSystem.Action ExecAction;
            /// <summary>
            /// Native pointer of the player action group the execution was registered on.
            /// </summary>
            public nint OfferedOn;
        }
    }
}
