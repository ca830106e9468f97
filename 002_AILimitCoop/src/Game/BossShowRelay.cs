/*
 * Relays boss and enemy grabs, captures and kills between co-op machines. On the machine that
 * simulates the monster, Begin or RunAsMain makes a teammate's ghost Player the local controller's
 * MainActor, with her machine state overridden. NoteInfo records the show parameters the monster
 * announces. GhostShow then turns the ghost's resulting show into a Grab, Capture or Grabbed
 * message, and AllowKill turns the boss's kill into a Kill message. On the target's machine,
 * Receive plays those shows on the local player through ShowEventCallBack, tracks which peers
 * report being held, and lets a held player dodge a capture and the kill after it. Tick sends
 * Released when the held show ends and every half second puts noted ghosts' shows back to Normal;
 * every successful Begin must be followed by End(true).
 */
using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AILimitCoop.Game
{
    /// <summary>
    /// A boss's or enemy's grab, capture or kill aimed at a teammate is worked out here against
    /// her stand-in. It is then sent to her machine, which plays the same show or death on her
    /// own player.
    /// </summary>
    public sealed class BossShowRelay
    {
        private readonly CoopRuntime _rt;

        // ---- borrowing her while she is not powered here ----
        private Player _scopeGhost;
        /// <summary>
        /// The real local player, written back as MainActor by End.
        /// </summary>
        private Player _scopeOwn;
        /// <summary>
        /// Peer id of the borrowed teammate; Grab and Capture messages sent during the borrow are
        /// addressed to this peer.
        /// </summary>
        private byte _scopePeer;
        private Monster _scopeBoss;
        /// <summary>
        /// Her machine's state and state name before the borrow; End writes both back.
        /// </summary>
        private State<Player, PlayerMachine> _scopeSavedState;
        private string _scopeSavedName;
        /// <summary>
        /// Set while a borrow is in force; Begin and RunAsMain refuse to start a second one, and
        /// Tick skips KeepGhostStates until it clears.
        /// </summary>
        private bool _scopeOn;

        // ---- the first show announced while she is borrowed ----
        private bool _haveInfo;
        /// <summary>
        /// _haveInfo says whether the _info fields hold values NoteInfo stored during the current
        /// borrow; Begin clears it and GhostShow consumes it.
        /// </summary>
        private byte _infoType;
        private float _infoF1;
        private float _infoF2;
        private string _infoS1 = "";
        private string _infoS2 = "";

        // ---- deciding which kind of move the announcement is ----
        private bool _inAttack;             // a boss attack is printing a show while this is set
        private Monster _grabMonster;       // an enemy grab is running
        /// <summary>
        /// _grabType is zeroed by GrabStarted; RelayGrab uses the other _grab fields only when this
        /// equals the show type actually entered.
        /// </summary>
        private byte _grabType;             // the show it printed, once it has been known
        private float _grabF1;
        private float _grabF2;
        private string _grabS1 = "";
        private string _grabS2 = "";
        private Vector3 _grabPos;
        private Quaternion _grabRot;
        private Transform _grabFollow;      // the bone its show's `follow` parameter is set to

        // ---- ghosts whose show has to be put back to rest (see KeepGhostStates) ----
        private readonly HashSet<nint> _staleShow = new HashSet<nint>();
        /// <summary>
        /// Real time of the next KeepGhostStates pass; Tick moves it 0.5 s ahead each time.
        /// </summary>
        private float _nextRestCheck;

        // ---- kills the boss delivers for peers ----
        private byte _capturedPeer;
        /// <summary>
        /// At -100 the CaptureMemory window is closed from the start; AllowKill resets it after
        /// use, so one noted capture claims one kill.
        /// </summary>
        private float _capturedAt = -100f;

        // ---- receiver side ----
        private readonly Dictionary<byte, float> _held = new Dictionary<byte, float>();
        /// <summary>
        /// After a Grab is played here, Tick watches for the local player leaving the held show,
        /// then sends Released about _heldFor.
        /// </summary>
        private bool _watchHeld;
        private BossShowMsg _heldFor;
        private const float HeldBelief = 6f;
        /// <summary>
        /// Seconds after a dodged capture during which an incoming Kill misses; CaptureMemory is
        /// both how long a noted capture can claim a boss kill and how long a received capture
        /// keeps Kills landing.
        /// </summary>
        private const float DodgeMemory = 10f;
        private const float CaptureMemory = 15f;

        // The show types this relay plays
        private const PlayerShowState.ShowType CaptureShow = (PlayerShowState.ShowType)12;
        private const PlayerShowState.ShowType HeldShow = (PlayerShowState.ShowType)13;
        private const PlayerShowState.ShowType DropShow = (PlayerShowState.ShowType)17;

        /// <summary>
        /// Real-time deadlines for the receiver's dodge and capture windows; -1 means no window is
        /// open.
        /// </summary>
        private float _dodgedUntil = -1f;
        private float _captureUntil = -1f;

        /// <summary>
        /// Counters read only by Describe.
        /// </summary>
        public int Grabs, Captures, Kills, Dodged, Received, Refused, ScopeRuns, HeldReports, Calls;
        public int NotSimulated, ExecBusy, NoTarget, NotTeammate, NoSquares;
        public int SentGrab, SentCapture, SentKill, LocalKills;
        public int SentGrabbed, Grabbed, GhostStatesReset;

        // ===================================================================================
        // The boss side
        // ===================================================================================
        public BossShowRelay(CoopRuntime rt)
        {
            // Incoming messages go to Receive; a session end wipes the receiver-side memory via
            // Clear.
            _rt = rt;
            rt.Session.OnBossShow += Receive;
            rt.Session.OnSessionEnded += _ => Clear();
        }

        /// <summary>
        /// When this is false, Begin and Receive do nothing and AllowKill lets every kill land
        /// locally.
        /// </summary>
        private bool Enabled => _rt.Session.IsConnected && _rt.Session.SyncWeakPoints;

        // ---- an enemy's grab borrows her --------------------------------------------------
        // Everything downstream of picking a target reads `_Owner`'s target and the machine's
        // current state, so borrowing her reuses that exact code for her too.
        public bool Begin(Monster1209NormalActionGroup group, bool lateUpdate, bool fatal = false)
        {
            // Returns true only when a borrow started; the caller must then call End(true), or
            // MainActor stays on her.
            if (_scopeOn || !Enabled) return false;
            Calls++;
            try
            {
                var boss = group?._Owner;
                // Monsters simulated on another machine are skipped; only the machine that owns
                // the boss decides.
                if (boss == null || RemoteMonsterRegistry.IsRemote(boss.Pointer))
                {
                    NotSimulated++;
                    return false;
                }
                // In late update, a group that is already executing, is set to execute, or has no
                // control squares is left alone.
                if (lateUpdate && (group.m_CanExcute || group._SetExcute))
                {
                    ExecBusy++;
                    return false;
                }
                if (lateUpdate && (group._ControlSqures == null || group._ControlSqures.Count == 0))
                {
                    NoSquares++;
                    return false;
                }
                var target = boss.GetTargetActor();
                if (target == null)
                {
                    NoTarget++;
                    return false;
                }
                // The target must be a live teammate ghost whose state is known and who is not
                // dead.
                var remote = GhostRegistry.ByPlayer(target.Pointer);
                var player = remote?.PlayerComp;
                if (remote is null || !player.Alive() || !remote.HasState || remote.IsDead)
                {
                    NotTeammate++;
                    return false;
                }
                var local = GameState.LocalPlayerControllerOrNull;
                var own = GameState.LocalPlayer;
                if (local == null || own == null) return false;
                var m = player.Machine;
                if (m == null) return false;

                // Saved so End can put her real state back.
                _scopeSavedState = m.CurrentState;
                _scopeSavedName = m.CurrentStateName;
                _scopeGhost = player; _scopeOwn = own; _scopePeer = remote.Peer.Id; _scopeBoss = boss;
                // Cleared so only an announcement made inside this borrow is sent.
                _haveInfo = false;
                _scopeOn = true;
                // A fatal hit on a teammate her machine reports as held sees her held here too
                var fresh = fatal && HeldNow(remote.Peer.Id);
                // Otherwise her state is nulled and named PlayerMoveState, so the boss code sees
                // her free. For example, fatal=true with a Held report 2 s old (under HeldBelief's
                // 6 s) gives the held look.
                m.CurrentState = fresh ? HeldLook(player) : null;
                m.CurrentStateName = fresh ? "PlayerShowState" : "PlayerMoveState";
                // From here the local controller's main actor is her, so the boss's code targets
                // her and announces its show for her.
                local.MainActor = player;
                ScopeRuns++;
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("[BossShow] scope: " + ex.Message);
                // End(true) undoes whatever part of the borrow was set up; it returns at once if
                // _scopeOn was never set.
                End(true);
                return false;
            }
        }

        public void End(bool began)
        {
            // Does nothing unless a borrow is on and the caller began one, so End(false) after a
            // refused Begin, or a second End, changes nothing.
            if (!began || !_scopeOn) return;
            _scopeOn = false;
            try
            {
                var local = GameState.LocalPlayerControllerOrNull;
                // MainActor is restored in its own try, so a failure here still lets her state be
                // written back below.
                if (local != null && _scopeOwn != null) local.MainActor = _scopeOwn;
            }
            catch (Exception ex)
            {
                Log.Warn("[BossShow] restoring the main player: " + ex.Message);
            }
            try
            {
                var m = _scopeGhost?.Machine;
                if (m != null)
                {
                    m.CurrentState = _scopeSavedState;
                    m.CurrentStateName = _scopeSavedName;
                }
            }
            catch { }
            // Dropping the references lets the next borrow start from nothing and keeps these
            // players unreferenced.
            _scopeGhost = null; _scopeOwn = null; _scopeBoss = null; _scopeSavedState = null; _scopeSavedName = null;
        }

        // ---- kind determination -----------------------------------------------------------

        /// <summary>What her own machine was about to be told, read before it was.</summary>
        public void NoteInfo(PlayerShowState.ShowType type, float f1, float f2, string s1, string s2,
                             Vector3 position = default, Quaternion rotation = default,
                             Transform follow = null)
        {
            // The move the enemy is making right now: this is what her show is sent as
            if (_grabMonster != null)
            {
                _grabType = (byte)type; _grabF1 = f1; _grabF2 = f2; _grabS1 = s1 ?? ""; _grabS2 = s2 ?? "";
                _grabPos = position; _grabRot = rotation; _grabFollow = follow;
            }
            // A capture announced inside a boss attack is remembered for AllowKill, together with
            // whom it was aimed at.
            if (_inAttack && type == CaptureShow)
            {
                _capturedPeer = _scopeOn ? _scopePeer : _rt.Session.LocalPeerId;
                _capturedAt = Time.realtimeSinceStartup;
            }
            // Outside a borrow, only the grab and capture notes above are kept.
            if (!_scopeOn) return;
            _haveInfo = true; _infoType = (byte)type; _infoF1 = f1; _infoF2 = f2;
            _infoS1 = s1 ?? ""; _infoS2 = s2 ?? "";
        }

        public void AttackStarted() => _inAttack = true;
        public void AttackEnded() => _inAttack = false;

        public bool GrabStarted(Monster monster)
        {
            // Returns whether this call set _grabMonster; the caller passes that to GrabEnded, so
            // a refused start does not clear another grab.
            if (!_rt.Session.IsConnected || monster == null) return false;
            if (RemoteMonsterRegistry.IsRemote(monster.Pointer)) return false;
            _grabMonster = monster;
            // Cleared here so this grab's own announcement is the one that names its bone
            _grabFollow = null;
            // Zero so RelayGrab ignores an earlier grab's values until this grab announces its
            // own.
            _grabType = 0;
            return true;
        }

        public void GrabEnded(bool started)
        {
            if (!started) return;
            _grabMonster = null;
            _grabFollow = null;
        }

        /// <summary>
        /// Runs a routine of the boss with this teammate in the local player's place, against
        /// her real machine and body. The state it found her in comes back the moment it
        /// returns, even on a failure, and whether it sent a grab while it held her is reported.
        /// </summary>
        public bool RunAsMain(RemotePlayer ghost, Monster boss, Action routine)
        {
            var player = ghost?.PlayerComp;
            var local = GameState.LocalPlayerControllerOrNull;
            var own = GameState.LocalPlayer;
            // Refuses while another borrow is on, or when her player, the local controller or the
            // local player is missing.
            if (_scopeOn || !player.Alive() || local == null || own == null) return false;
            var m = player.Machine;
            if (m == null) return false;
            // SentGrabbed is compared afterwards to tell the caller whether RelayGrab ran during
            // the routine.
            int sentBefore = SentGrabbed;
            _scopeSavedState = m.CurrentState;
            _scopeSavedName = m.CurrentStateName;
            _scopeGhost = player; _scopeOwn = own; _scopePeer = ghost.Peer.Id; _scopeBoss = boss;
            _scopeOn = true;
            // The boss is also set as the grabbing monster, so a show she enters during the
            // routine goes out as Grabbed with its announced parameters.
            bool grabStarted = GrabStarted(boss);
            try
            {
                // She looks free to the routine, as in Begin's non-held case.
                m.CurrentState = null;
                m.CurrentStateName = "PlayerMoveState";
                local.MainActor = player;
                routine();
            }
            catch (Exception ex)
            {
                Log.Warn("[BossShow] running a routine for a teammate: " + ex.Message);
            }
            finally
            {
                // Both calls run even when the routine throws, so the grab is closed and MainActor
                // and her state are restored.
                GrabEnded(grabStarted);
                End(true);
            }
            // For example, SentGrabbed at 4 before and 5 after returns true.
            return SentGrabbed > sentBefore;
        }

        /// <summary>
        /// A teammate's stand-in was put into a show here, which her body never plays. An enemy's
        /// grab is sent on as that grab; the boss's square or fatal attack on her while she is
        /// borrowed is sent as a Grab or Capture with the show it announced. The stand-in's show
        /// is put back to rest afterwards.
        /// </summary>
        public void GhostShow(PlayerShowState state, Player owner)
        {
            if (state == null || owner == null) return;
            try
            {
                // Noted first, even when nothing is sent, so KeepGhostStates later puts this
                // ghost's show back to Normal.
                _staleShow.Add(owner.Pointer);
                if (!_rt.Session.IsConnected) return;
                // An enemy grab in progress takes precedence over a borrow: the show goes out as
                // Grabbed.
                if (_grabMonster != null)
                {
                    RelayGrab(state, owner);
                    return;
                }
                // Otherwise only a show on the ghost currently borrowed is relayed.
                if (!_scopeOn || _scopeGhost == null || _scopeGhost.Pointer != owner.Pointer) return;
                // The announced type is preferred over the state's own field; an announced 12
                // makes this a Capture whatever ShowTypeInst reads.
                var type = _haveInfo ? (PlayerShowState.ShowType)_infoType : state.ShowTypeInst;
                bool capture = type == CaptureShow;
                var msg = NewMsg(capture ? BossShowKind.Capture : BossShowKind.Grab, _scopePeer, _scopeBoss);
                msg.ShowType = (byte)type;
                if (_haveInfo)
                {
                    msg.F1 = _infoF1; msg.F2 = _infoF2; msg.S1 = Clip(_infoS1); msg.S2 = Clip(_infoS2);
                }
                // Consumed, so a second show in the same borrow without a fresh announcement goes
                // out with the state's own type and without the announced parameters.
                _haveInfo = false;
                _rt.Session.SendBossShow(msg);
                if (capture) SentCapture++; else SentGrab++;
                Log.Info($"[BossShow] boss {msg.InstanceId}: her {(capture ? "capture" : "grab")} for a teammate (show {type})");
            }
            catch (Exception ex)
            {
                Log.Warn("[BossShow] relaying a teammate's show: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the show an enemy's grab put her in to her own machine, with what the enemy
        /// announced for it when that is known.
        /// </summary>
        private void RelayGrab(PlayerShowState state, Player owner)
        {
            var remote = GhostRegistry.ByPlayer(owner.Pointer);
            // Only a ghost registered to a peer can be addressed.
            if (remote == null) return;
            var type = state.ShowTypeInst;
            var msg = NewMsg(BossShowKind.Grabbed, remote.Peer.Id, _grabMonster);
            msg.ShowType = (byte)type;
            // The stored announcement is used only when its type matches the show actually
            // entered; a missing one (type 0 after GrabStarted) takes the fallback below.
            if (_grabType == (byte)type)
            {
                msg.F1 = _grabF1; msg.F2 = _grabF2; msg.S1 = Clip(_grabS1); msg.S2 = Clip(_grabS2);
                msg.X = _grabPos.x; msg.Y = _grabPos.y; msg.Z = _grabPos.z;
                var eu = _grabRot.eulerAngles; msg.Pitch = eu.x; msg.Yaw = eu.y; msg.Roll = eu.z;
                // The bone is sent as a path, which ShowGrab resolves against the receiver's copy
                // of the enemy.
                msg.Bone = BonePath(_grabMonster, _grabFollow);
            }
            else
            {
                // No announcement captured: the show's own position is what is left
                var p = state.Position; var eu = state.Rotation.eulerAngles;
                msg.X = p.x; msg.Y = p.y; msg.Z = p.z; msg.Pitch = eu.x; msg.Yaw = eu.y; msg.Roll = eu.z;
            }
            _rt.Session.SendBossShow(msg);
            SentGrabbed++;
            Log.Info($"[BossShow] enemy {msg.InstanceId} (define {msg.DefineId}) grabbed a teammate (show {type}, bone {(msg.Bone == "." ? "root" : msg.Bone.Length > 0 ? "found" : "none")})");
        }

        /// <summary>
        /// The path of the bone the show was set to, relative to the monster's root or its own
        /// transform: "." for the root itself, "" when the bone is under neither.
        /// </summary>
        private static string BonePath(Monster monster, Transform bone)
        {
            if (bone == null || monster == null) return "";
            try
            {
                // Two anchors are tried, because the bone may sit under the safe root or only
                // under the monster's transform.
                var root = GameState.SafeRoot(monster);
                Transform monsterRoot = null;
                try { monsterRoot = monster.transform; } catch { }
                var names = new List<string>();
                // Walks up from the bone collecting names until an anchor is met; for example,
                // Hand under Arm under the root gives "Arm/Hand".
                for (var t = bone; t != null; t = t.parent)
                {
                    if ((root != null && t.Pointer == root.Pointer)
                        || (monsterRoot != null && t.Pointer == monsterRoot.Pointer))
                    {
                        if (names.Count == 0) return ".";
                        names.Reverse();
                        var p = string.Join("/", names);
                        // A path longer than 200 characters is sent as empty.
                        return p.Length <= 200 ? p : "";
                    }
                    names.Add(t.name);
                    // After 25 names without reaching an anchor the walk gives up and returns
                    // empty.
                    if (names.Count > 24) break;
                }
            }
            catch { }
            // A failure reading the hierarchy, or a bone under neither anchor, also gives empty,
            // which the receiver treats as no bone.
            return "";
        }

        /// <summary>
        /// True lets the boss's kill run here as normal; false means the kill was relayed, or
        /// applied to the local player directly, instead.
        /// </summary>
        public bool AllowKill(Monster1209NormalActionGroup group)
        {
            // With relaying off, for a remote boss, or on any failure, the kill is allowed as
            // normal.
            if (!Enabled) return true;
            try
            {
                var boss = group?._Owner;
                if (boss == null || RemoteMonsterRegistry.IsRemote(boss.Pointer)) return true;
                byte peer;
                // A capture noted within CaptureMemory claims the kill; for example, a capture at
                // 100.0 and a kill at 112.0 gives 12 ≤ 15, so the captured peer gets it.
                if (Time.realtimeSinceStartup - _capturedAt <= CaptureMemory)
                {
                    peer = _capturedPeer;
                    _capturedAt = -100f;          // one capture, one kill
                    // If the capture was of this machine's own player, she is killed directly and
                    // nothing is sent; if she is already dead, the kill is simply suppressed.
                    if (peer == _rt.Session.LocalPeerId)
                    {
                        var me = GameState.LocalPlayer;
                        if (me == null || GameState.SafeHp(me) <= 0f) return false;
                        Kill(me);
                        LocalKills++;
                        Log.Info($"[BossShow] boss {GameState.MonsterInstanceId(boss)}: her kill for the player she captured here");
                        return false;
                    }
                }
                else
                {
                    // Without a recent capture, the kill goes to the boss's current target, but
                    // only when that target is a teammate ghost; any other target takes the normal
                    // kill.
                    var target = boss.GetTargetActor();
                    var remote = target == null ? null : GhostRegistry.ByPlayer(target.Pointer);
                    if (remote == null) return true;
                    peer = remote.Peer.Id;
                }
                // Returning false after sending keeps the kill off the ghost here; her own machine
                // applies it in Receive.
                _rt.Session.SendBossShow(NewMsg(BossShowKind.Kill, peer, boss));
                SentKill++;
                Log.Info($"[BossShow] boss {GameState.MonsterInstanceId(boss)}: her kill for a teammate");
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn("[BossShow] relaying a kill: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// True while the last Held report from that peer is younger than HeldBelief; a Released
        /// report removes it earlier.
        /// </summary>
        private bool HeldNow(byte peer) => _held.TryGetValue(peer, out float until) && Time.realtimeSinceStartup < until;

        /// <summary>A held show state her machine can be pointed at while she is borrowed</summary>
        private PlayerShowState HeldLook(Player owner)
        {
            // One instance is reused across borrows; only its type and owner are refreshed.
            _heldLook ??= new PlayerShowState();
            _heldLook.ShowTypeInst = HeldShow;
            try { _heldLook._Owner = owner; } catch { }
            return _heldLook;
        }
        private PlayerShowState _heldLook;

        /// <summary>
        /// Common fields of every outgoing message; InstanceId is 0 without a boss, and DefineId is
        /// 0 when SafeDefine cannot read it.
        /// </summary>
        private BossShowMsg NewMsg(BossShowKind kind, byte target, Monster boss) => new BossShowMsg
        {
            LevelId = GameState.CurrentLevelId,
            InstanceId = boss == null ? 0 : GameState.MonsterInstanceId(boss),
            DefineId = SafeDefine(boss),
            Kind = kind, Target = target,
        };

        private static int SafeDefine(Monster m)
        {
            try { return m?._Define?.ID ?? 0; } catch { return 0; }
        }

        private static string Clip(string s)
        {
            if (s == null) return "";
            // For example, a 120-character animation name keeps only its first 96 characters.
            return s.Length > 96 ? s.Substring(0, 96) : s;
        }

        // ===================================================================================
        // The target's side
        // ===================================================================================
        private void Receive(BossShowMsg msg)
        {
            try
            {
                // A message from another level is ignored, so a show cannot start across a level
                // change.
                if (!Enabled || msg.LevelId != GameState.CurrentLevelId) return;
                Received++;
                float now = Time.realtimeSinceStartup;
                switch (msg.Kind)
                {
                    // Held and Released only update _held and do not need a live local player.
                    case BossShowKind.Held:
                        _held[msg.Sender] = now + HeldBelief;
                        HeldReports++;
                        return;
                    case BossShowKind.Released:
                        _held.Remove(msg.Sender);
                        return;
                }
                var me = GameState.LocalPlayer;
                // Every other kind needs a living local player; otherwise the message is counted
                // as refused.
                if (me == null || GameState.SafeHp(me) <= 0f) { Refused++; return; }
                switch (msg.Kind)
                {
                    case BossShowKind.Grab:
                    {
                        // A Grab is refused while she is already in a show or dead, so shows do
                        // not stack.
                        if (CutsceneSpacingRule.IsShowState(GameState.SafeStateName(me)) || GameState.SafeStateName(me) == "PlayerDeadState") { Refused++; return; }
                        // The animation's own length when it is named, the sent one otherwise
                        float t1 = msg.F1;
                        try
                        {
                            // A named animation's local length replaces the sent F1; on failure F1
                            // stays.
                            if (!string.IsNullOrEmpty(msg.S1)) t1 = me.GetAnimationTime(msg.S1);
                        }
                        catch { }
                        if (!Show(me, HeldShow, t1, msg.F2, msg.S1, msg.S2))
                        {
                            Refused++;
                            return;
                        }
                        Grabs++;
                        // Tick now watches for her leaving the held show, and the sender is told
                        // she is held, so its later fatal Begin sees her held.
                        _watchHeld = true;
                        _heldFor = msg;
                        Report(BossShowKind.Held, msg);
                        Log.Info($"[BossShow] caught in boss {msg.InstanceId}'s square");
                        return;
                    }
                    case BossShowKind.Capture:
                        // A capture that arrives while she is held misses, and for DodgeMemory
                        // seconds afterwards a following Kill misses too.
                        if (IsHeld(me)) { Dodged++; _dodgedUntil = now + DodgeMemory; Log.Info($"[BossShow] boss {msg.InstanceId}'s fatal attack missed: held in a square"); return; }
                        if (!Show(me, CaptureShow, msg.F1, msg.F2, msg.S1, msg.S2)) { Refused++; return; }
                        Captures++;
                        // Opens a window in which a Kill lands even if an earlier dodge is still
                        // remembered.
                        _captureUntil = now + CaptureMemory;
                        Log.Info($"[BossShow] captured by boss {msg.InstanceId}'s fatal attack");
                        return;
                    case BossShowKind.Grabbed:
                        if (CutsceneSpacingRule.IsShowState(GameState.SafeStateName(me)) || GameState.SafeStateName(me) == "PlayerDeadState") { Refused++; return; }
                        if (!ShowGrab(me, msg)) { Refused++; return; }
                        Grabbed++;
                        Log.Info($"[BossShow] grabbed by enemy {msg.InstanceId} (define {msg.DefineId})");
                        return;
                    case BossShowKind.Kill:
                        // A Kill misses only inside a dodge window with no capture window open.
                        // For example, a dodge at 50 (until 60) and a capture at 55 (until 70): a
                        // Kill at 57 lands.
                        if (now < _dodgedUntil && now >= _captureUntil) { Dodged++; Log.Info($"[BossShow] boss {msg.InstanceId}'s kill missed"); return; }
                        Kill(me);
                        Kills++;
                        // The capture window closes with the kill it let through.
                        _captureUntil = -1f;
                        Log.Info($"[BossShow] killed by boss {msg.InstanceId}'s fatal attack");
                        return;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("[BossShow] receive: " + ex.Message);
            }
        }

        private static bool Show(Player p, PlayerShowState.ShowType type, float f1, float f2, string s1, string s2)
        {
            var m = p.Machine;
            if (m == null) return false;
            // The root transform's position and rotation are preferred; the fallback is the safe
            // position with zero rotation.
            var pos = GameState.SafePosition(p);
            var euler = Vector3.zero;
            try
            {
                var root = p.GetRootTransform();
                if (root != null) { pos = root.position; euler = root.rotation.eulerAngles; }
            }
            catch { }
            m.ShowEventCallBack(new Param
            {
                Position = pos, Rotation = euler, ShowType = type,
                FloatParam1 = f1, FloatParam2 = f2,
                StringParam = s1 ?? "", StringParam2 = s2 ?? "",
            });
            // Returns true whenever the machine exists; what the callback did is not checked.
            return true;
        }

        /// <summary>
        /// Plays the enemy's own show on her, at the sent point and direction and following the
        /// sent bone when it can be found on this machine's copy of the enemy.
        /// </summary>
        private bool ShowGrab(Player p, BossShowMsg msg)
        {
            var m = p.Machine;
            if (m == null) return false;
            Transform bone = null;
            // The bone is looked up under the monster's root, then under its own transform
            if (!string.IsNullOrEmpty(msg.Bone))
            {
                try
                {
                    var boss = _rt.MonsterIndex.Find(msg.InstanceId);
                    var root = boss == null ? null : GameState.SafeRoot(boss);
                    // "." names the root itself; any other path is tried under the root, then
                    // under the monster's transform, matching BonePath's two anchors. An unknown
                    // monster or a failure leaves no bone.
                    if (msg.Bone == ".") bone = root;
                    else
                    {
                        bone = root?.Find(msg.Bone);
                        if (bone == null && boss != null)
                            bone = boss.transform.Find(msg.Bone);
                    }
                }
                catch { bone = null; }
            }
            var point = new Vector3(msg.X, msg.Y, msg.Z);
            // For the drop show she is moved to the sent point before entering it.
            if (msg.ShowType == (byte)DropShow)
            {
                try { p.SetPosition(point, true, new Il2CppSystem.Nullable<Vector3>(), true); } catch { }
            }
            m.ShowEventCallBack(new Param
            {
                Position = point,
                Rotation = new Vector3(msg.Pitch, msg.Yaw, msg.Roll),
                ShowType = (PlayerShowState.ShowType)msg.ShowType,
                FloatParam1 = msg.F1, FloatParam2 = msg.F2,
                StringParam = msg.S1 ?? "", StringParam2 = msg.S2 ?? "",
                TransformInst = bone,
            });
            // The drop takes its monster when it is entered; it is pointed at this machine's
            // copy of the enemy once the show has been built
            if (msg.ShowType == (byte)DropShow)
            {
                try
                {
                    var monster = _rt.MonsterIndex.Find(msg.InstanceId);
                    var show = m.CurrentState?.TryCast<PlayerShowState>();
                    // TryCast yields null on a type mismatch, so the drop's monster is left unset
                    // when the current state or action is something else.
                    var drop = show?.CurrentAction?.TryCast<PlayerShowSateDefine.Boss1213Drop>();
                    if (monster != null && drop != null)
                        drop._Monster = monster.Cast<IActor>();
                }
                catch (Exception ex) { Log.Warn("[BossShow] the drop's monster: " + ex.Message); }
            }
            return true;
        }

        private static void Kill(Player p)
        {
            // Invincibility is turned off first, then damage equal to her maximum HP is dealt.
            p.SetIsInvincibleFalse(null);
            p.SetRealInvincible(false);
            p.DecreaseHp(p.GetHPMax(), ActorDefine.DeadType.Normal, true, false, false);
        }

        private static bool IsHeld(Player p)
        {
            try
            {
                // True only when the current state is a show state of the held type; any failure
                // reads as not held.
                return p.Machine?.CurrentState?.TryCast<PlayerShowState>()?.ShowTypeInst
                       == HeldShow;
            }
            catch { return false; }
        }

        private void Report(BossShowKind kind, BossShowMsg about)
        {
            // The reply is addressed to the sender of the message it is about and carries that
            // message's level and monster ids.
            var m = new BossShowMsg
            {
                LevelId = about.LevelId, InstanceId = about.InstanceId, DefineId = about.DefineId,
                Kind = kind, Target = about.Sender,
            };
            _rt.Session.SendBossShow(m);
        }

        // ===================================================================================
        public void Tick(float now)
        {
            // Runs every 0.5 s, but not during a borrow, while a ghost's state is the temporary
            // one Begin set.
            if (now >= _nextRestCheck && !_scopeOn) { _nextRestCheck = now + 0.5f; KeepGhostStates(); }
            if (!_watchHeld) return;
            var me = GameState.LocalPlayer;
            // While she is still held, keep watching; once she is not, Released is sent once and
            // the watch ends.
            if (me != null && IsHeld(me)) return;
            _watchHeld = false;
            if (_heldFor != null && _rt.Session.IsConnected) Report(BossShowKind.Released, _heldFor);
            _heldFor = null;
        }

        private void KeepGhostStates()
        {
            foreach (var g in _rt.Ghosts.All)
            {
                var player = g?.PlayerComp;
                if (player == null || !player.Alive()) continue;
                try
                {
                    var machine = player.Machine;
                    // Only ghosts that GhostShow noted are touched, once per noting.
                    if (machine == null || !_staleShow.Contains(player.Pointer)) continue;
                    _staleShow.Remove(player.Pointer);
                    var tool = machine.CurrentState?.TryCast<PlayerShowState>();
                    // Her show type goes back to Normal and her state name to PlayerMoveState, so
                    // the ghost is not left in a show her body never played.
                    if (tool != null && tool.ShowTypeInst != PlayerShowState.ShowType.Normal)
                        tool.ShowTypeInst = PlayerShowState.ShowType.Normal;
                    if (machine.CurrentStateName != "PlayerMoveState")
                    {
                        machine.CurrentStateName = "PlayerMoveState";
                        GhostStatesReset++;
                    }
                }
                catch { }
            }
        }

        /// <summary>Back to nothing known</summary>
        public void Clear()
        {
            // Borrow, grab and capture-claim fields are not reset here; End, GrabEnded and
            // AllowKill look after those.
            _staleShow.Clear();
            _held.Clear();
            _watchHeld = false;
            _heldFor = null;
            _dodgedUntil = _captureUntil = -1f;
        }

        /// <summary>
        /// One-line diagnostic summary; scopes is shown as ScopeRuns/Calls, and held counts the
        /// peers currently in _held.
        /// </summary>
        public string Describe() =>
            $"bossShows(sent grab/capture/kill={SentGrab}/{SentCapture}/{SentKill} localKills={LocalKills} scopes={ScopeRuns}/{Calls} notSimulated={NotSimulated} " +
            $"execBusy={ExecBusy} noSquares={NoSquares} noTarget={NoTarget} notTeammate={NotTeammate} held={_held.Count} reports={HeldReports} " +
            $"received={Received} grabs={Grabs} captures={Captures} kills={Kills} dodged={Dodged} refused={Refused} " +
            $"enemyGrabs sent/played={SentGrabbed}/{Grabbed} ghostStatesReset={GhostStatesReset})";
    }
}
