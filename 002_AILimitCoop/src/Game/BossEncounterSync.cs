using System;
using System.Collections.Generic;
using System.Linq;
using AILimitCoop.Net;
using AILimitCoop.Util;

namespace AILimitCoop.Game
{
    // Shared boss participation and failure for full bosses. Bosses are pinned to the host.
    // The host opens one encounter ledger; every listed player then plays the profile's
    // cutscene. Combat begins only on the exact host attempt stamp every listed player
    // has acknowledged.
    public sealed class BossEncounterSync
    {
        /// <summary>
        /// Per-boss state this game keeps for one profile, stored in _local under (Level, Boss). It
        /// follows the local intro timeline, skip retries, reports and completion for the ledger's
        /// Attempt and Cycle. Tick clears most flags when either stamp changes, and OnReset clears
        /// them for the reset level.
        /// </summary>
        private sealed class Local
        {
            public BossEncounterProfile Profile;
            /// <summary>
            /// Sampled once from p.CompletedLocally() when GetLocal creates this entry. A save that
            /// had already beaten the boss then takes the replay path (EnsureReplayActors, Ready
            /// without watching, no reward or progress) until _local is cleared.
            /// </summary>
            public bool CompletedOnEntry;
            /// <summary>
            /// Set by CompleteLocal after ApplyProgress ran, so verified progress is applied at
            /// most once per entry; OnReset leaves it set.
            /// </summary>
            public bool ProgressApplied;
            /// <summary>
            /// Set by NativeFinal when the game's own final death of this boss ran. On the host,
            /// Tick then completes the ledger if the profile also reports local completion.
            /// </summary>
            public bool NativeFinal;
            /// <summary>
            /// Pointers of actors whose HP bar and camera were already closed this attempt, during
            /// Aborted or Defeated handling. HashSet.Add returning false keeps those events to one
            /// per actor; the set is cleared only on a new Attempt or a reset.
            /// </summary>
            public readonly HashSet<nint> Presented = new HashSet<nint>();
            /// <summary>
            /// Pointers of combat actors whose bar ApplyCombat opened, so its explicit-presentation
            /// branch runs once per actor per cycle.
            /// </summary>
            public readonly HashSet<nint> Bars = new HashSet<nint>();
            /// <summary>
            /// Set when the local player pressed skip during the intro. It is sent again as a Vote
            /// report alongside each Watching report until the cycle changes.
            /// </summary>
            public bool Vote;
            /// <summary>
            /// Started and Ended describe this game's copy of the intro timeline: Started without
            /// Ended means it is playing here. Started false with Ended true is how a ledger
            /// without a timeline is recorded.
            /// </summary>
            public bool Started;
            public bool Ended;
            /// <summary>
            /// SkipApplied stops skip retries for 3 s after ApplySkip succeeded; SkippedAt marks
            /// that moment and NextSkip spaces retries 0.5 s apart.
            /// </summary>
            public bool SkipApplied;
            public bool SawCombat;
            /// <summary>
            /// Requested and RequestedAt record that the client asked for its intro and when;
            /// IntroStartTimeout is measured from RequestedAt.
            /// </summary>
            public bool Requested;
            /// <summary>
            /// A Failed report went out for this cycle. That turns off the Intro-stage reports and
            /// the intro request.
            /// </summary>
            public bool FailedSent;
            /// <summary>
            /// The native show-info manager was already tried for this cycle, so later requests
            /// play the timeline directly.
            /// </summary>
            public bool IntroTriggered;
            public bool SetupFailed;
            /// <summary>
            /// BossMusicCleanup.TryFinish succeeded for this attempt.
            /// </summary>
            public bool MusicCleared;
            /// <summary>
            /// The native manager accepted the trigger and its fade is expected to start the
            /// timeline. BeforeTimeline lets that start through, and RequestProfileIntro plays the
            /// timeline directly once the start is overdue.
            /// </summary>
            public bool NativeStart;
            public float NextSkip;
            public float SkippedAt;
            /// <summary>
            /// Highest phase index whose earlier actors HidePreviousPhases has hidden; -1 means
            /// none yet, and a new Attempt resets it.
            /// </summary>
            public int HiddenPhase = -1;
            /// <summary>
            /// Ledger stamp last handled. Tick compares Attempt and Cycle with the ledger and, on a
            /// mismatch, starts a fresh local pass; both are also copied when the intro begins.
            /// </summary>
            public uint Attempt;
            public uint Cycle;
            /// <summary>
            /// Highest phase index this peer was eligible in during EligibleAttempt, raised on each
            /// combat tick. AllowReward uses it to grant a phase reward at or below that index
            /// after the eligible bit changes. Example: eligible in phases 0 and 1 of attempt 3, a
            /// reward for phase 0 stamped with attempt 3 is granted.
            /// </summary>
            public uint EligibleAttempt;
            public int EligiblePhase = -1;
            /// <summary>
            /// BeganAt is when the current intro or ledger pass started, and the host's 90 s setup
            /// limit counts from it. EndedAt is when the local intro ended; setup readiness waits
            /// 0.5 s after it.
            /// </summary>
            public float BeganAt;
            public float EndedAt;
            /// <summary>
            /// Paces Watching, Vote and Ready reports to one batch per 0.25 s.
            /// </summary>
            public float NextReport;
            public float RequestedAt;
            /// <summary>
            /// -1 until CompleteLocal first sees a Defeated ledger. Afterwards the 2 s hide delay,
            /// the RewardWaitSeconds wait and the JoinerRetrySeconds windows in AllowPresentation
            /// and AcceptEncounterStamp are measured from it.
            /// </summary>
            public float CompletionAt = -1f;
            /// <summary>
            /// Director of the local intro. TimelineEnded ends the intro only for this same object,
            /// and CompleteLocal stops it.
            /// </summary>
            public TimelineDirector Director;
        }

        /// <summary>
        /// Snapshot of a monster frozen by this class: its behavior tree, its animator and the
        /// original animator speed, so that releasing the hold can restore them.
        /// </summary>
        private sealed class Hold
        {
            public Monster Monster;
            public BehaviorDesigner.Runtime.BehaviorTree Tree;
            public UnityEngine.Animator Animator;
            public float Speed;
            /// <summary>
            /// True only when the tree was enabled and the monster was not remote-driven at hold
            /// time; both release paths gate re-enabling the tree on it.
            /// </summary>
            public bool TreeWasEnabled;
            /// <summary>
            /// Set by HoldGeneral when it disabled the tree itself; the general release passes it
            /// to BossCutscenePolicy.ResumeHeldTree.
            /// </summary>
            public bool PausedByHold;
        }

        /// <summary>
        /// A full boss with no profile, grouped by the show-info timeline that introduces it and
        /// registered by RegisterBossCutscenes. Its ledger lives in the same book and _remote map
        /// as profile ledgers, under (Level, Key). ReceiveCutscene picks such states out through
        /// BossCutscenePolicy.IsKey.
        /// </summary>
        private sealed class CutsceneGroup
        {
            public int Level;
            public int Timeline;
            /// <summary>
            /// Manager whose OnMonsterTrigger starts this intro the native way.
            /// </summary>
            public SenseGame.BossShowInfoManager Manager;
            /// <summary>
            /// Position of the first registered boss node. PeersInside falls back to a 90 m sphere
            /// around it, and InGroup uses it to catch bosses that are not listed by instance id.
            /// </summary>
            public UnityEngine.Vector3 Center;
            public TimelineDirector Director;
            /// <summary>
            /// Ledger Attempt and Cycle the group was last synced to; a change clears the per-cycle
            /// flags in TickGeneral.
            /// </summary>
            public uint Attempt;
            public uint Cycle;
            public bool Started;
            public bool Ended;
            public bool Voted;
            public bool SkipApplied;
            public bool Requested;
            public bool FailedSent;
            public bool NativeStart;
            public float BeganAt;
            public float EndedAt;
            public float NextReport;
            public float RequestedAt;
            public float NextSkip;
            public float SkippedAt;
            public int Key => AILimitCoop.Net.BossCutscenePolicy.Key(Timeline);
            /// <summary>
            /// Listed instance id mapped to define id, taken from the show-info boss nodes;
            /// GroupActor accepts a monster only while both still match.
            /// </summary>
            public readonly Dictionary<int, int> Actors = new Dictionary<int, int>();
        }

        /// <summary>
        /// A boss cutscene that no manager lists but which began within PhaseBossRadius of a boss.
        /// Only its skip is shared, through CutsceneVoteMsg and the host's PhaseCutsceneVotes
        /// instead of an encounter ledger. _phase holds at most one.
        /// </summary>
        private sealed class PhaseCutscene
        {
            public int Level;
            public int Timeline;
            public TimelineDirector Director;
            public bool Voted;
            /// <summary>
            /// A shared skip is owed; TickPhase calls ApplySkip every 0.5 s (NextSkip) until it
            /// succeeds.
            /// </summary>
            public bool SkipPending;
            public float NextSkip;
            public int Votes;
            public int Watching;
            /// <summary>
            /// Stays false until the first tally arrives, which keeps the vote text hidden.
            /// </summary>
            public bool HaveCount;
            /// <summary>
            /// -1 while no skip has been applied. 3 s after a success, TickPhase sets SkipPending
            /// again to check once more.
            /// </summary>
            public float SkippedAt = -1f;
        }

        private readonly CoopRuntime _rt;
        /// <summary>
        /// Host ledger book; ResetSession creates a new one with a fresh random epoch. A client
        /// also gets one, but State reads _remote on a client.
        /// </summary>
        private EncounterBook _host;
        /// <summary>
        /// Nonzero counter carried in every report and passed to EncounterBook.Accept together with
        /// the local generation. It is bumped on session reset, on a client scene reset and on a
        /// level change, skipping 0 when it wraps.
        /// </summary>
        private uint _subscription;
        /// <summary>
        /// Next due times for the client Subscribe (every 1 s), the host republish (every 1 s) and
        /// the Tick body (every 50 ms).
        /// </summary>
        private float _nextSubscribe;
        private float _nextPublish;
        private float _nextTick;
        /// <summary>
        /// True only while RequestProfileIntro runs, so that BeforeTimeline lets the client's own
        /// requested intro play.
        /// </summary>
        private bool _authorizedPlay;
        /// <summary>
        /// True only while ApplySkip runs, so that BeforeSkip passes that skip through instead of
        /// turning it into a vote.
        /// </summary>
        private bool _authorizedSkip;
        /// <summary>
        /// Shared bool on a boss's behavior tree that SuppressedActivationSetup sets to true.
        /// </summary>
        public const string ActivationVariable = "ResetBossState";
        /// <summary>
        /// Limits the refused-skip warning to one every 5 s.
        /// </summary>
        private float _nextSkipWarn;
        /// <summary>
        /// Added to the view's duration so the timer is past the end when SkipTimeLine runs.
        /// Example: a duration of 12 gives a timer of 12.01.
        /// </summary>
        private const float SkipGuardMargin = 0.01f;
        public const float SkipRetry = 0.5f;
        public const float SkipRecheck = 3f;
        /// <summary>
        /// Seconds a spectating host waits between start attempts for one boss; tracked per boss in
        /// _spectatorStart.
        /// </summary>
        private const float SpectatorStartCooldown = 5f;

        /// <summary>
        /// AwakeMargin widens the boss's activation cylinder for the waiting hints.
        /// ParticipantMargin, which is wider, decides which peers are counted into a starting
        /// encounter.
        /// </summary>
        public const float AwakeMargin = 8f;
        public const float ParticipantMargin = 12f;

        /// <summary>
        /// Host only: maps (level, boss) to the define and time at which the game itself activated
        /// that boss. Tick starts an encounter from it after 2 s when no intro is playing and the
        /// ledger is Idle or Aborted. The entry is dropped once the ledger is busy or the actor is
        /// gone.
        /// </summary>
        private readonly Dictionary<(int, int), (int Define, float At)> _nativeShown = new Dictionary<(int, int), (int, float)>();
        /// <summary>
        /// Per boss, the last time a spectating host tried to start it; a missing key reads as 0
        /// through GetValueOrDefault.
        /// </summary>
        private readonly Dictionary<(int, int), float> _spectatorStart = new Dictionary<(int, int), float>();
        /// <summary>
        /// Seconds a client waits for its intro to start before it reports Failed and leaves the
        /// vote.
        /// </summary>
        public const float IntroStartTimeout = 15f;
        /// <summary>
        /// Longest wait for a reward receipt before CompleteLocal applies progress without one.
        /// </summary>
        public const float RewardWaitSeconds = 20f;
        public const float NativeStartGrace = 2f;
        /// <summary>
        /// Hint shown on a client that stands at a boss the host has not started.
        /// </summary>
        private const string WaitingForHost = "Waiting for the host to reach the boss";
        /// <summary>
        /// Hint shown on the host when a peer stands in a boss's awake circle and the host does
        /// not.
        /// </summary>
        private const string PartyWaiting = "A party member is waiting at a boss";
        /// <summary>
        /// Client copy of the host's ledgers by (Level, Boss). Profile states use boss ids and
        /// group states use timeline keys; both are cleared on a level change and on a client scene
        /// reset.
        /// </summary>
        private readonly Dictionary<(int Level, int Boss), EncounterState> _remote = new Dictionary<(int, int), EncounterState>();
        private readonly Dictionary<(int Level, int Boss), Local> _local = new Dictionary<(int, int), Local>();
        /// <summary>
        /// Profile actors frozen by HoldActors, keyed by instance id. Any profile reaching Combat
        /// releases all of them.
        /// </summary>
        private readonly Dictionary<int, Hold> _held = new Dictionary<int, Hold>();
        /// <summary>
        /// Boss cameras currently open, as (level, boss or 0, define or instance id), maintained by
        /// BossCutscenePolicy.CameraRegistration. Completion, aborts, phase changes and level loads
        /// use it to close cameras that are still open.
        /// </summary>
        private readonly HashSet<(int, int, int)> _cameraActive = new HashSet<(int, int, int)>();
        /// <summary>
        /// Level that Tick last ran for; -1 forces the level-change clear on the next tick.
        /// </summary>
        private int _level = -1;
        /// <summary>
        /// Level whose already running intro or fight the host may adopt. ResetSession sets it when
        /// a boss is active; it is cleared after adopting and on a scene reset.
        /// </summary>
        private int _adoptLevel = -1;
        /// <summary>
        /// Cleared on each 50 ms Tick pass and then written by TickGeneral, TickPhase and the
        /// profile loop, in that order, so the last writer wins.
        /// </summary>
        public string StatusText { get; private set; } = "";

        /// <summary>
        /// Wires the session events and the monster hooks. When a peer leaves, it is dropped from
        /// the phase votes and, on the host, from each ledger; only changed ledgers are published.
        /// AcceptEncounterStamp decides on a client whether a host update stamped with an epoch and
        /// attempt applies to a profile actor. Off a shared level, or for a non-profile actor, the
        /// update is accepted.
        /// </summary>
        public BossEncounterSync(CoopRuntime rt)
        {
            _rt = rt;
            rt.Session.OnSessionStarted += ResetSession;
            rt.Session.OnSessionEnded += reason => ResetSession();
            rt.Session.OnEncounterState += Receive;
            rt.Session.OnEncounterReport += Report;
            rt.Session.OnCutsceneVote += ReceivePhaseVote;
            rt.Session.OnPeerLeft += peer =>
            {
                PhasePeerLeft(peer.Id);
                if (_host == null)
                    return;
                foreach (var state in _host.States)
                    if (_host.Remove(state, peer.Id, peer.Generation))
                        Publish(state);
            };
            rt.Authority.PinToHost = PinBoss;
            rt.MonsterClient.AllowPresentation = m => AllowPresentation(m);
            rt.MonsterClient.MissingActor = MissingActor;
            rt.MonsterHost.EncounterStamp = Stamp;
            rt.MonsterClient.AcceptEncounterStamp = (id, epoch, attempt, dead) =>
            {
                if (!SharedLevel)
                    return true;
                var p = BossEncounterProfile.ForActor(GameState.CurrentLevelId, id);
                if (p == null)
                    return true;
                var state = State(p);
                var local = GetLocal(p);
                // A survivor saw combat and either has not completed yet or completed less than
                // JoinerRetrySeconds ago. Example: CompletionAt 100 keeps it a survivor until 110.
                var survivor = local.SawCombat && (local.CompletionAt < 0
                    || UnityEngine.Time.realtimeSinceStartup - local.CompletionAt < JoinerRetrySeconds);
                // Also refuses actors from a phase earlier than the ledger's: a ledger at phase
                // index 1 and an actor of phase 0 gives false. A missing ledger also gives false.
                return state != null && state.AcceptsMonster(epoch, attempt, dead, survivor)
                    && !(p.PhaseOfActor(id) < p.PhaseIndex(state.Phase));
            };
        }

        /// <summary>
        /// Stamp the host attaches to monster updates: the ledger's epoch and attempt. It is (0, 0)
        /// off a shared level, for non-profile actors, or when no ledger exists. AcceptHit treats
        /// epoch 0 as no authority, and ResetSession keeps real epochs nonzero.
        /// </summary>
        public (ulong Epoch, uint Attempt) Stamp(int id)
        {
            if (!SharedLevel)
                return (0, 0);
            var p = BossEncounterProfile.ForActor(GameState.CurrentLevelId, id);
            var state = p == null ? null : State(p);
            return state != null ? (state.Epoch, state.Attempt) : (0ul, 0u);
        }

        /// <summary>
        /// Clears everything tied to the session and starts a new ledger book. Replicas are
        /// uncovered and replay actors removed first; the removal bumps _replayGeneration, so spawn
        /// callbacks still in flight discard their actors. Boss cameras are kept here; OnGameClose
        /// clears them.
        /// </summary>
        private void ResetSession()
        {
            UncoverReplicas("session reset");
            ForgetCurtain();
            ResetGeneral(clear: true);
            ResetPhase();
            RemoveReplayActors();
            ReleaseHolds();
            _remote.Clear();
            _local.Clear();
            _level = -1;
            StatusText = "";
            // If a boss is already active when the session starts, Tick on the host may adopt its
            // running intro or fight.
            _adoptLevel = PlayerUtility.ActiveBossCount > 0 ? GameState.CurrentLevelId : -1;
            var bytes = Guid.NewGuid().ToByteArray();
            // Random epoch taken from a new Guid. OR-ing 1 sets the low bit, so the epoch is odd
            // and never 0, the value Stamp and AcceptHit reserve for no ledger.
            _host = new EncounterBook(BitConverter.ToUInt64(bytes, 0) | 1UL);
            _subscription++;
            // Skips 0 on wrap: incrementing 4294967295 yields 0, which is bumped to 1.
            if (_subscription == 0)
                _subscription++;
            // Zeroed so the next Tick subscribes, publishes and runs its body at once.
            _nextSubscribe = _nextPublish = _nextTick = 0f;
        }

        /// <summary>
        /// Session reset, plus forgetting the open boss cameras that ResetSession keeps.
        /// </summary>
        public void OnGameClose()
        {
            ResetSession();
            _cameraActive.Clear();
        }

        /// <summary>
        /// Runs before a level load and from OnReset. Boss cameras still open on the current level
        /// are closed by a BossCameraEvent with ending true. Profile keys find the actor by define;
        /// boss-0 keys find it by instance id.
        /// </summary>
        public void BeforeLevelLoad()
        {
            ResetGeneral(clear: true);
            ReleaseHolds();
            _nativeShown.Clear();
            var level = GameState.CurrentLevelId;
            // Iterates a snapshot and checks Contains again, so entries removed while the event is
            // handled are skipped without breaking the loop.
            foreach (var active in System.Linq.Enumerable.ToArray(_cameraActive))
                if (active.Item1 == level)
                {
                    var actor = active.Item2 == 0 ? _rt.MonsterIndex.Find(active.Item3)
                        : BossEncounterProfile.Find(active.Item1, active.Item2)?.Actor(active.Item3);
                    if (actor.Alive() && _cameraActive.Contains(active))
                        EventDispatcher.TriggerEvent(GameEvent.BossCameraEvent, actor, true);
                }
            _cameraActive.Clear();
            RemoveReplayActors();
        }

        /// <summary>
        /// Creates the entry on first use. CompletedOnEntry is sampled on that first touch after
        /// _local was cleared, so the first call decides replay mode.
        /// </summary>
        private Local GetLocal(BossEncounterProfile p)
        {
            if (!_local.TryGetValue((p.Level, p.Boss), out var local))
                _local[(p.Level, p.Boss)] = local = new Local { Profile = p, CompletedOnEntry = p.CompletedLocally() };
            return local;
        }

        /// <summary>
        /// The host reads its own book; a client reads the last accepted remote copy. Null means no
        /// ledger has been created or received.
        /// </summary>
        public EncounterState State(BossEncounterProfile p)
        {
            if (!_rt.Session.IsHost)
                return _remote.TryGetValue((p.Level, p.Boss), out var remote) ? remote : null;
            return _host?.Get(p.Level, p.Boss);
        }

        /// <summary>
        /// Sends the whole ledger with target 255 and logs it. The masks are logged in hex; each
        /// bit is one peer id, as EncounterState.Bit maps it.
        /// </summary>
        private void Publish(EncounterState s)
        {
            _rt.Session.SendEncounterState(s, 255);
            Log.Info($"[Encounter] {s.Boss} attempt={s.Attempt} cycle={s.Cycle} revision={s.Revision} "
                + $"{s.Stage} phase={s.Phase}/{s.Variant} participants={s.Participants:X} "
                + $"ready={s.Ready:X} watching={s.Watching:X} votes={s.Votes:X}");
        }

        /// <summary>
        /// Client intake. Group-keyed states go to ReceiveCutscene. A profile state must name a
        /// known profile and phase, a variant of 0 or 1, a timeline of 0 or the profile intro, and
        /// the current level. EncounterBook.Accept then weighs it against the stored copy, the
        /// subscription and the local generation before it replaces that copy.
        /// </summary>
        private void Receive(EncounterState s)
        {
            if (ReceiveCutscene(s))
                return;
            var p = BossEncounterProfile.Find(s.Level, s.Boss);
            if (p == null || s.Boss != p.Boss || s.Variant > 1 || p.PhaseIndex(s.Phase) < 0
                || p.PhaseIdOf(s.Phase) != s.Phase
                || (s.Timeline != 0 && s.Timeline != p.Intro) || s.Level != _level)
                return;
            _remote.TryGetValue((s.Level, s.Boss), out var current);
            if (!EncounterBook.Accept(current, s, _subscription, _rt.Session.LocalGeneration))
                return;
            // Creates the Local so that Tick reacts to this ledger on its next pass.
            GetLocal(p);
            _remote[(s.Level, s.Boss)] = s;
        }

        /// <summary>
        /// Host handling of peer reports. A Subscribe is answered with every ledger of that level,
        /// sent to that peer alone; during combat the peer is first re-admitted if it stands in the
        /// arena. Other kinds go to _host.Report, and the ledger is published only when that
        /// returns true.
        /// </summary>
        private void Report(Peer peer, EncounterReport m)
        {
            if (!_rt.Session.IsHost || _host == null)
                return;
            if (m.Kind == EncounterReportKind.Subscribe)
            {
                foreach (var s in _host.States)
                {
                    if (s.Level != m.Level)
                        continue;
                    var bossProfile = BossEncounterProfile.Find(s.Level, s.Boss);
                    // During active combat, re-admit a subscriber standing in the arena.
                    if (s.Stage == EncounterStage.Combat && bossProfile != null
                        && Participants(bossProfile).ContainsKey(peer.Id) && _host.Admit(s, peer.Id, peer.Generation))
                        Publish(s);
                    _rt.Session.SendEncounterState(s, peer.Id);
                }
                return;
            }
            var state = _host.Get(m.Level, m.Boss);
            if (state == null)
                return;
            // Failed is logged, then handed to the book like any other report.
            if (m.Kind == EncounterReportKind.Failed)
                Log.Warn($"[Encounter] {m.Boss}: {peer} could not start its intro and left the vote");
            if (_host.Report(state, peer.Id, m))
                Publish(state);
        }

        /// <summary>
        /// Stamps the report with the ledger's epoch, attempt, cycle and timeline, plus this game's
        /// generation and subscription, which ties it to one attempt of one ledger.
        /// </summary>
        private EncounterReport MakeReport(EncounterState s, EncounterReportKind kind)
        {
            return new EncounterReport
            {
                Kind = kind, Level = s.Level, Boss = s.Boss, Timeline = s.Timeline,
                Epoch = s.Epoch, Attempt = s.Attempt, Cycle = s.Cycle,
                Generation = _rt.Session.LocalGeneration, Subscription = _subscription
            };
        }

        /// <summary>
        /// The host reports for itself straight into the book as peer 0, the id PeersInside gives
        /// the local player, and publishes on change. A client sends the report to the host.
        /// </summary>
        private void SendReport(EncounterState s, EncounterReportKind kind)
        {
            var m = MakeReport(s, kind);
            if (_rt.Session.IsHost)
            {
                if (_host.Report(s, 0, m))
                    Publish(s);
            }
            else _rt.Session.SendEncounterReport(m);
        }

        // The boss's own AI activation cylinder, widened by a margin.
        public static bool InsideAwakeCircle(Monster m, UnityEngine.Vector3 position, float margin)
        {
            // A boss that is not alive has nobody inside its circle. If the activation getters
            // throw, the policy is called with zero radius and heights. The offsets are the
            // position minus the boss's SafePosition.
            if (!m.Alive())
                return false;
            float radius = 0f, up = 0f, down = 0f;
            try
            {
                radius = m.GetAIActiveDistance();
                up = m.GetAIActiveUpHeight();
                down = m.GetAIActiveDownHeight();
            }
            catch { }
            var c = GameState.SafePosition(m);
            return AILimitCoop.Net.BossCutscenePolicy.InsideAwakeCircle(
                position.x - c.x, position.y - c.y, position.z - c.z, radius, up, down, margin);
        }

        // Only a shared phase's own actors count.
        private List<Monster> PhaseActors(BossEncounterProfile p, int phaseIndex)
        {
            // Walks the parallel Actors, Phases and Defines arrays and keeps the live actors whose
            // phase index equals phaseIndex. The list may be empty; PeersInside then falls back to
            // its radius test.
            var actors = new List<Monster>();
            for (int i = 0; i < p.Actors.Length; i++)
                if (p.Phases[i] == phaseIndex)
                {
                    var a = p.Actor(p.Defines[i]);
                    if (a != null)
                        actors.Add(a);
                }
            return actors;
        }

        // Each peer is judged by their own last reported position; a peer without a
        // recent report is not counted.
        private Dictionary<byte, uint> PeersInside(IReadOnlyList<Monster> actors, UnityEngine.Vector3 fallbackCenter, int level)
        {
            // Entry 0 is the local player with its generation, added without any test. A peer
            // counts only if it is on this level, not dead, loading or spectating, and sent its
            // state under 5 s ago. It must also be inside some actor's awake circle widened by
            // ParticipantMargin, or within 90 m of fallbackCenter when no actor is live. A living
            // host in the arena also admits peers that BossCutscenePolicy.NearHost accepts.
            var inside = new Dictionary<byte, uint> { [0] = _rt.Session.LocalGeneration };
            var local = GameState.LocalPlayer;
            bool hostInArena = _rt.Session.IsHost && local != null && !_rt.Life.IsSpectating
                && GameState.SafeHp(local) > 0;
            var hostPos = hostInArena ? GameState.SafePosition(local) : default;
            foreach (var peer in _rt.Session.Peers)
            {
                var sp = peer.LastState;
                if (sp == null || sp.LevelId != level
                    || (sp.Flags & (PlayerFlags.Dead | PlayerFlags.Loading | PlayerFlags.Spectating)) != 0)
                    continue;
                if (_rt.Session.Now - peer.LastStateReceivedAt >= 5f)
                    continue;
                var pos = Il2CppUtil.MakeVec3(sp.X, sp.Y, sp.Z);
                // Example for the fallback: 80 m from the centre gives 6400 ≤ 8100 and counts; 95
                // m gives 9025 and does not, unless NearHost admits the peer.
                bool here = actors.Count > 0
                    ? actors.Any(a => InsideAwakeCircle(a, pos, ParticipantMargin))
                    : (pos - fallbackCenter).sqrMagnitude <= 90f * 90f;
                if (!here && hostInArena)
                    here = AILimitCoop.Net.BossCutscenePolicy.NearHost(
                        pos.x - hostPos.x, pos.y - hostPos.y, pos.z - hostPos.z);
                if (here)
                    inside[peer.Id] = peer.Generation;
            }
            return inside;
        }

        private Dictionary<byte, uint> Participants(BossEncounterProfile p)
        {
            // Uses the ledger's phase, or FirstPhase before any ledger exists; the local player's
            // position is the fallback centre.
            int pi = p.PhaseIndex(State(p)?.Phase ?? p.FirstPhase);
            return PeersInside(PhaseActors(p, pi), GameState.SafePosition(GameState.LocalPlayer), p.Level);
        }

        /// <summary>
        /// A monster this class governs: a profile actor or a listed group actor.
        /// </summary>
        private bool Gated(Monster m) => BossEncounterProfile.For(m) != null || GroupOf(m) != null;

        // A sleeping boss may wake on the host only while an admitted shared encounter runs.
        public bool AllowThreatWake(Monster m)
        {
            // Only sleeping bosses on the host of a shared level are gated; every other case
            // returns true. A profile boss may wake in Intro, Preparing, Combat or Transition, a
            // group boss only in Intro or Combat, and neither may wake without a ledger.
            if (!SharedLevel || !_rt.Session.IsHost || !IsBoss(m) || !m.IsSleep())
                return true;
            var profile = BossEncounterProfile.For(m);
            if (profile != null)
            {
                var state = State(profile);
                return state != null && (state.Stage == EncounterStage.Intro || state.Stage == EncounterStage.Preparing
                    || state.Stage == EncounterStage.Combat || state.Stage == EncounterStage.Transition);
            }
            var group = GroupOf(m);
            if (group == null)
                return true; // Not ours; vanilla governs
            var state2 = CutsceneState(group);
            return state2 != null && (state2.Stage == EncounterStage.Intro || state2.Stage == EncounterStage.Combat);
        }

        public bool AllowNativeActivation(Monster m)
        {
            // Dead or missing monsters are not blocked. Otherwise
            // BossCutscenePolicy.NativeActivation decides from the connection, the sync setting,
            // the role, the boss type, and whether this game owns the monster or its client copy
            // diverged.
            if (!m.Alive())
                return true;
            int id = GameState.MonsterInstanceId(m);
            return AILimitCoop.Net.BossCutscenePolicy.NativeActivation(
                _rt.Session.IsConnected, CoopConfig.SyncMonsters.Value, _rt.Session.IsHost, IsBoss(m),
                _rt.Authority.IsMine(id) || _rt.MonsterClient?.IsDiverged(id) == true);
        }

        public void SuppressedActivationSetup(BehaviorDesigner.Runtime.Tasks.AISleep task)
        {
            // Sets the activation bool on the sleep task's tree; a missing owner or variable
            // leaves everything unchanged. Exceptions are only logged, so the game hook carries
            // on.
            try
            {
                var flag = task?.Owner?.GetVariable(ActivationVariable)?.TryCast<BehaviorDesigner.Runtime.SharedBool>();
                if (flag != null)
                    flag.Value = true;
            }
            catch (Exception e)
            {
                Log.Debug("[Encounter] activation setup: " + e.Message);
            }
        }

        public bool IsLocalParticipant(Monster m)
        {
            // True when the local peer id with its current generation is listed in the ledger. For
            // a profile boss that ledger must not be Terminal; for a group boss it must not be
            // Aborted.
            if (!SharedLevel || !m.Alive())
                return false;
            var p = BossEncounterProfile.For(m);
            if (p != null)
            {
                var state = State(p);
                return state != null && !state.Terminal && state.Contains(_rt.Session.LocalPeerId, _rt.Session.LocalGeneration);
            }
            var group = GroupOf(m);
            var gs = group == null ? null : CutsceneState(group);
            return gs != null && gs.Stage != EncounterStage.Aborted
                && gs.Contains(_rt.Session.LocalPeerId, _rt.Session.LocalGeneration);
        }

        private void EntryHint(Monster m)
        {
            // Only sets StatusText. There is no hint for a dead or missing boss, nor on the host
            // for an awake boss. A client inside the circle widened by AwakeMargin gets the
            // waiting-for-host text.
            if (!m.Alive() || GameState.SafeHp(m) <= 0 || (_rt.Session.IsHost && !m.IsSleep()))
                return;
            if (_rt.Session.IsClient)
            {
                var me = GameState.LocalPlayer;
                if (me != null && !_rt.Life.IsSpectating && GameState.SafeHp(me) > 0
                    && InsideAwakeCircle(m, GameState.SafePosition(me), AwakeMargin))
                    StatusText = WaitingForHost;
                return;
            }
            // Host side: no hint while the host itself stands inside the bare circle. Otherwise
            // the first live peer on this level inside the widened circle sets the party-waiting
            // text.
            if (GameState.LocalPlayer != null
                && InsideAwakeCircle(m, GameState.SafePosition(GameState.LocalPlayer), 0))
                return;
            foreach (var peer in _rt.Session.Peers)
            {
                var sp = peer.LastState;
                if (sp == null || sp.LevelId != GameState.CurrentLevelId
                    || (sp.Flags & (PlayerFlags.Dead | PlayerFlags.Loading | PlayerFlags.Spectating)) != 0)
                    continue;
                if (InsideAwakeCircle(m, Il2CppUtil.MakeVec3(sp.X, sp.Y, sp.Z), AwakeMargin))
                {
                    StatusText = PartyWaiting;
                    return;
                }
            }
        }

        /// <summary>
        /// Gate on the game starting a timeline; returning false stops the play. Off shared levels
        /// the play is allowed, and non-profile timelines go to BeforeGeneralTimeline. A profile
        /// intro is refused for a save that had already beaten the boss, or when the ledger's
        /// AcceptsIntro rejects it. A client also needs _authorizedPlay or a pending native start.
        /// The host ensures a ledger, refuses while it is in Combat, and begins an attempt with the
        /// current participants; then the local start and the stamp are recorded.
        /// </summary>
        public bool BeforeTimeline(TimelineDirector director)
        {
            if (!SharedLevel || director == null)
                return true;
            var p = BossEncounterProfile.ForTimeline(GameState.CurrentLevelId, director.ID);
            if (p == null)
                return BeforeGeneralTimeline(director);
            var local = GetLocal(p);
            var state = State(p);
            // A pending native start: the client triggered the show-info manager, and this call is
            // the timeline it expected that trigger to start.
            bool nativeStart = _rt.Session.IsClient && local.NativeStart && !local.Started;
            if (local.CompletedOnEntry || (state != null && !state.AcceptsIntro(p.Intro)))
            {
                // That native start arrived too late; RefuseNativeStart arms a check for a black
                // curtain the fade may have left behind.
                if (nativeStart)
                {
                    local.NativeStart = false;
                    RefuseNativeStart(p.Intro);
                }
                return false;
            }
            if (_rt.Session.IsClient && !_authorizedPlay && !nativeStart)
                return false;
            if (_rt.Session.IsHost)
            {
                state = _host.Ensure(p.Level, p.Boss, p.FirstPhase);
                if (state.Stage == EncounterStage.Combat)
                    return false;
                if (_host.Begin(state, p.FirstPhase, p.Intro, Participants(p)))
                    Publish(state);
            }

            local.Director = director;
            local.Started = true;
            local.Ended = false;
            local.BeganAt = UnityEngine.Time.realtimeSinceStartup;
            if (state != null)
            {
                local.Attempt = state.Attempt;
                local.Cycle = state.Cycle;
            }

            return true;
        }

        // StopTimeline: the profile intro this class started is marked ended; any other timeline
        // goes to the general cutscene groups.
        public void TimelineEnded(TimelineDirector director)
        {
            // A null director is ignored.
            if (director == null)
                return;
            var p = BossEncounterProfile.ForTimeline(GameState.CurrentLevelId, director.ID);
            if (p == null)
            {
                GeneralTimelineEnded(director);
                return;
            }
            // Only the director recorded at start ends the local intro, and only once. EndedAt
            // feeds setup readiness and BossCutsceneRecent.
            if (_local.TryGetValue((p.Level, p.Boss), out var local) && local.Started && !local.Ended
                && ReferenceEquals(local.Director, director))
            {
                local.Ended = true;
                local.EndedAt = UnityEngine.Time.realtimeSinceStartup;
            }
        }

        // The game's own final death of a profile boss ran here; Tick then completes the ledger.
        public void NativeFinal(Monster m)
        {
            // Monsters outside every profile are ignored.
            var p = BossEncounterProfile.For(m);
            if (p != null)
                GetLocal(p).NativeFinal = true;
        }

        // A boss cutscene (profile intro, listed cutscene or phase cutscene) is playing, or began
        // or ended within the last `seconds`.
        public bool BossCutsceneRecent(float seconds)
        {
            // Checks the profile Locals first, then the group cutscenes. A stored phase cutscene
            // counts whatever time has passed.
            float now = UnityEngine.Time.realtimeSinceStartup;
            foreach (var l in _local.Values)
                if (l.Started && (!l.Ended || now - l.BeganAt <= seconds || now - l.EndedAt <= seconds))
                    return true;
            foreach (var g in _cutscenes.Values)
                if (g.Started && (!g.Ended || now - g.BeganAt <= seconds || now - g.EndedAt <= seconds))
                    return true;
            return _phase != null;
        }

        /// <summary>
        /// On a client of a shared level, an active native intro trigger for a profile actor is
        /// refused unless RequestProfileIntro or TickGeneral authorized it, so such intros start
        /// only through the ledger. Inactive triggers, hosts and non-profile actors pass.
        /// </summary>
        public bool BeforeIntroTrigger(bool active, int uniqueId)
        {
            if (!active || !SharedLevel || !_rt.Session.IsClient || _authorizedGeneralPlay)
                return true;
            var m = ActorManager.Instance?.GetActorByUniqueId(uniqueId)?.TryCast<Monster>();
            return BossEncounterProfile.For(m) == null;
        }

        /// <summary>
        /// Performs a skip on the current TimeLineView. It forces the canvas visible and the timer
        /// past the duration, then calls SkipTimeLine with _authorizedSkip set so BeforeSkip lets
        /// it through. The skip counts as applied when the timer reads 0 afterwards. The result is
        /// false when no view exists, when the game did not reset the timer, or on an exception;
        /// callers retry.
        /// </summary>
        private bool ApplySkip(string what)
        {
            var view = Il2CppUtil.FindObjectOfType<TimeLineView>();
            if (!view.Alive())
                return false;
            _authorizedSkip = true;
            try
            {
                if (view.CanvasGroup != null)
                    view.CanvasGroup.alpha = 1f;

                view.timer = Math.Max(view.duration, 0f) + SkipGuardMargin;
                view.SkipTimeLine();
                bool applied = view.timer == 0f;
                if (applied)
                    Log.Info($"[Encounter] {what}: cutscene skipped");
                else if (UnityEngine.Time.realtimeSinceStartup >= _nextSkipWarn)
                {
                    // Refusal warnings are limited to one every 5 s.
                    _nextSkipWarn = UnityEngine.Time.realtimeSinceStartup + 5f;
                    Log.Warn($"[Encounter] {what}: the game refused the cutscene skip; retrying");
                }
                return applied;
            }
            catch (Exception e)
            {
                Log.Warn($"[Encounter] {what}: cutscene skip failed: {e.Message}");
                return false;
            }
            finally
            {
                _authorizedSkip = false;
            }
        }

        /// <summary>
        /// Gate on the player's own skip press; true lets the game skip. An authorized skip or a
        /// non-shared level passes. While a profile intro plays here and its ledger is in Intro,
        /// the press becomes Watching and Vote reports and the local skip is refused; the skip
        /// itself happens once the ledger sets Skip. Before the view has faded in, the press is
        /// refused without a vote. Other cutscenes go to BeforeGeneralSkip.
        /// </summary>
        public bool BeforeSkip(TimeLineView view)
        {
            if (_authorizedSkip || !SharedLevel)
                return true;
            foreach (var profile in BossEncounterProfile.All)
            {
                if (profile.Level != GameState.CurrentLevelId)
                    continue;
                var local = GetLocal(profile);
                var state = State(profile);
                if (!local.Started || local.Ended || state == null || state.Stage != EncounterStage.Intro)
                    continue;
                if (view.CanvasGroup == null || view.CanvasGroup.alpha <= 0f)
                    return false;
                local.Vote = true;
                SendReport(state, EncounterReportKind.Watching);
                SendReport(state, EncounterReportKind.Vote);
                return false;
            }
            return BeforeGeneralSkip(view);
        }

        /// <summary>
        /// Host only: records when the game shows or hides a profile boss through its own
        /// activation. A hide clears the entry only when it names the same define as the stored
        /// show.
        /// </summary>
        public void NativeBossShown(Monster m, bool active)
        {
            if (!SharedLevel || !_rt.Session.IsHost || !m.Alive())
                return;
            var p = BossEncounterProfile.For(m);
            if (p == null)
                return;
            var key = (p.Level, p.Boss);
            if (active)
                _nativeShown[key] = (m._Define.ID, UnityEngine.Time.realtimeSinceStartup);
            else if (_nativeShown.TryGetValue(key, out var shown) && shown.Define == m._Define.ID)
                _nativeShown.Remove(key);
        }

        /// <summary>
        /// Playing when the local record says so, or when the game's director for the intro is
        /// active and in PlayState.Playing.
        /// </summary>
        private bool IntroPlaying(BossEncounterProfile p, Local l)
        {
            if (l.Started && !l.Ended)
                return true;
            var directors = TimelineDirectorMananger.Instance?._TimelineDic;
            var direction = directors != null && directors.ContainsKey(p.Intro) ? directors[p.Intro] : null;
            return direction?.gameObject.activeInHierarchy == true
                && direction._PlayableDirector.state == UnityEngine.Playables.PlayState.Playing;
        }

        /// <summary>
        /// Host hook for the game replacing one phase actor with another; both must belong to the
        /// same profile.
        /// </summary>
        public void PhaseChanged(Monster previous, Monster next)
        {
            if (!SharedLevel || !_rt.Session.IsHost)
                return;
            var p = BossEncounterProfile.For(previous);
            if (p == null || BossEncounterProfile.For(next) != p)
                return;
            AdvancePhase(p, next._Define.ID);
        }

        /// <summary>
        /// Host hook for a group phase change, given by define. When both actors are alive the
        /// threat carries over; the ledger advances either way.
        /// </summary>
        public void GroupPhaseChanged(int boss, Monster previous, int nextDefine)
        {
            if (!SharedLevel || !_rt.Session.IsHost)
                return;
            var p = BossEncounterProfile.Find(GameState.CurrentLevelId, boss);
            if (p == null)
                return;
            var next = p.Actor(nextDefine);
            if (previous.Alive() && next.Alive())
                _rt.Threat.InheritPhase(previous, next);
            else
                Log.Warn($"[Encounter] {p.Name}: phase actor {nextDefine} was not found in this scene");
            AdvancePhase(p, nextDefine);
        }

        /// <summary>
        /// Moves the ledger forward only. The new phase must be known (id 0 means the define is not
        /// in the profile), later than the current one, and accepted by _host.Phase. Then a new
        /// pass begins with timeline 0, so there is no cutscene, for exactly the peers already in
        /// the ledger.
        /// </summary>
        private void AdvancePhase(BossEncounterProfile p, int nextDefine)
        {
            var state = State(p);
            int nextPhase = p.PhaseIdOf(nextDefine);
            if (state == null || nextPhase == 0 || p.PhaseIndex(nextPhase) <= p.PhaseIndex(state.Phase)
                || !_host.Phase(state, nextPhase))
                return;
            // Rebuilds the participant map from the 16-bit mask, using each stored generation.
            // Example: Participants 0b101 yields peers 0 and 2.
            var participants = new Dictionary<byte, uint>();
            for (byte i = 0; i < 16; i++)
                if ((state.Participants & EncounterState.Bit(i)) != 0)
                    participants[i] = state.Generations[i];
            _host.Begin(state, nextPhase, 0, participants);
            Publish(state);
            Log.Info($"[Encounter] {p.Name}: phase {nextPhase} begins (phase end, not victory)");
        }

        public void OnReset(int level)
        {
            _adoptLevel = -1;
            SettleStandIns();
            UncoverReplicas("scene reset");
            ForgetCurtain();
            BeforeLevelLoad();
            if (_rt.Session.IsClient)
            {
                _remote.Clear();
                _subscription++;
                if (_subscription == 0)
                    _subscription++;
                _nextSubscribe = 0f;
            }
            // The per-attempt flags of this level's Locals are cleared. CompletedOnEntry,
            // ProgressApplied, Attempt and the eligibility record are kept.
            foreach (var local in _local.Values)
            {
                if (local.Profile.Level != level)
                    continue;
                local.Started = local.Ended = local.Vote = local.SkipApplied =
                    local.NativeFinal = local.SawCombat = local.Requested =
                    local.FailedSent = local.IntroTriggered = local.SetupFailed = local.NativeStart = false;
                local.Director = null;
                local.Presented.Clear();
                local.Bars.Clear();
                local.CompletionAt = -1f;
                local.Cycle = 0;
                local.HiddenPhase = -1;
                local.MusicCleared = false;
            }
            if (_rt.Session.IsHost && _host != null)
                foreach (var state in _host.States)
                    if (state.Level == level && _host.Abort(state))
                        Publish(state);
        }

        /// <summary>
        /// Whether this game may present a profile actor that the host drives. After a defeat, only
        /// the current-phase actor of a fight this game saw qualifies, only while the host reports
        /// it dead, and only within JoinerRetrySeconds of completion. Otherwise the ledger must
        /// exist and be outside Defeated, Aborted, Intro, Preparing and Transition, no local intro
        /// may be playing, and the actor must belong to the current or a later phase.
        /// </summary>
        public bool AllowPresentation(Monster monster)
        {
            if (!SharedLevel)
                return true;
            var profile = BossEncounterProfile.For(monster);
            if (profile == null)
                return GeneralPresentation(monster);
            var local = GetLocal(profile);
            var state = State(profile);
            int phaseIndex = profile.PhaseIndex(monster._Define.ID);
            if (state != null && state.Stage == EncounterStage.Defeated)
            {
                return local.SawCombat && phaseIndex == profile.PhaseIndex(state.Phase)
                    && (_rt.MonsterClient.GetControlled(GameState.MonsterInstanceId(monster))?.IsDeadOnHost ?? false)
                    && (local.CompletionAt < 0
                        || UnityEngine.Time.realtimeSinceStartup - local.CompletionAt < JoinerRetrySeconds);
            }
            bool active = state != null && state.Stage != EncounterStage.Defeated
                && state.Stage != EncounterStage.Aborted
                && (!local.Started || local.Ended)
                && state.Stage != EncounterStage.Intro
                && state.Stage != EncounterStage.Preparing
                && state.Stage != EncounterStage.Transition;
            int currentPhase = state == null ? -1 : profile.PhaseIndex(state.Phase);
            // An awake current-phase actor in combat gets its animator turned on with root motion
            // off.
            if (active && state.Stage == EncounterStage.Combat && phaseIndex == currentPhase && !monster.IsSleep())
            {
                var animator = monster.GetAnimator();
                if (animator.Alive())
                {
                    animator.enabled = true;
                    animator.applyRootMotion = false;
                }
            }
            return active && phaseIndex >= currentPhase;
        }

        /// <summary>
        /// Keys boss camera events into _cameraActive. A profile boss may not open its camera once
        /// its ledger is Defeated. Other bosses are keyed by instance id under boss 0, and NPCs and
        /// regular monsters keep the game's own handling.
        /// </summary>
        public bool BeforeCameraEvent(Monster monster, bool ending)
        {
            if (!monster.Alive())
                return true;
            var profile = BossEncounterProfile.For(monster);
            (int, int, int) key;
            if (profile != null)
            {
                if (!ending && SharedLevel && State(profile)?.Stage == EncounterStage.Defeated)
                    return false;
                key = (profile.Level, profile.Boss, monster._Define.ID);
            }
            else if (IsBoss(monster))
            {
                key = (GameState.CurrentLevelId, 0, GameState.MonsterInstanceId(monster));
            }
            else return true; // NPC or regular monster keeps the vanilla camera.
            return AILimitCoop.Net.BossCutscenePolicy.CameraRegistration(_cameraActive, key, ending);
        }

        /// <summary>
        /// A profile actor may fight only in Combat, in the ledger's current phase, with no local
        /// intro playing. The host then always may; a client must be listed with its generation and
        /// have its Ready bit set. Example: LocalPeerId 2 with Ready 0b101 has bit 2 set and may
        /// fight. Non-profile monsters go to GeneralCanFight.
        /// </summary>
        public bool CanFight(Monster monster)
        {
            if (!SharedLevel)
                return true;
            var profile = BossEncounterProfile.For(monster);
            if (profile == null)
                return GeneralCanFight(monster);
            var state = State(profile);
            var local = GetLocal(profile);
            if (state != null && state.Stage == EncounterStage.Combat
                && profile.PhaseIndex(monster._Define.ID) == profile.PhaseIndex(state.Phase)
                && (!local.Started || local.Ended))
                return _rt.Session.IsHost
                    || (state.Contains(_rt.Session.LocalPeerId, _rt.Session.LocalGeneration)
                        && (state.Ready & EncounterState.Bit(_rt.Session.LocalPeerId)) != 0);
            return false;
        }

        /// <summary>
        /// Hit gate. A non-profile monster needs GeneralCanFight, and on the host a gated one must
        /// also be allowed to wake. A profile actor needs a nonzero authority epoch, CanFight, and
        /// an epoch and attempt equal to the ledger's, so a hit stamped for an earlier attempt is
        /// dropped.
        /// </summary>
        public bool AcceptHit(Monster monster, ulong epoch, uint attempt)
        {
            if (!SharedLevel)
                return true;
            var profile = BossEncounterProfile.For(monster);
            if (profile == null)
                return (!_rt.Session.IsHost || !Gated(monster) || AllowThreatWake(monster))
                    && GeneralCanFight(monster);
            var authority = Stamp(GameState.MonsterInstanceId(monster));
            return authority.Item1 != 0
                && CanFight(monster) && epoch == authority.Item1 && attempt == authority.Item2;
        }

        /// <summary>
        /// True on clients of a shared level for profile actors; for those, CompleteLocal carries
        /// out the completion from the ledger.
        /// </summary>
        public bool SuppressReplicaNativeCompletion(Monster m)
            => SharedLevel && _rt.Session.IsClient && BossEncounterProfile.For(m) != null;

        /// <summary>
        /// Same rule for a boss id looked up on the current level.
        /// </summary>
        public bool SuppressReplicaGroup(int boss) => SharedLevel && _rt.Session.IsClient
            && BossEncounterProfile.Find(GameState.CurrentLevelId, boss) != null;

        // Returns null while the outcome is not decided yet.
        public bool? AllowReward(BossRewardMsg reward)
        {
            var profile = BossEncounterProfile.Find(reward.LevelId, reward.BossDefineId);
            if (profile == null)
            {
                // A stand-in for a boss this save already beat grants nothing again.
                if (_standInDefines.Contains((reward.LevelId, reward.BossDefineId)))
                {
                    Log.Info($"[Encounter] boss {reward.BossDefineId}: this save already beat it; its shared reward is not granted again");
                    return false;
                }
                return true;
            }
            // Profile rewards are refused off the current shared level and for a save that had
            // beaten the boss before entry. They are undecided without a ledger, and refused on a
            // stamp mismatch or an abort.
            if (!SharedLevel || reward.LevelId != GameState.CurrentLevelId)
                return false;
            var local = GetLocal(profile);
            if (local.CompletedOnEntry)
                return false;
            var state = State(profile);
            if (state == null)
                return null;
            if (reward.EncounterEpoch != state.Epoch || reward.EncounterAttempt != state.Attempt
                || state.Stage == EncounterStage.Aborted)
                return false;
            int rewardPhase = profile.PhaseIndex(reward.BossDefineId);
            // Eligibility recorded earlier in this attempt covers every phase up to EligiblePhase.
            if (rewardPhase >= 0 && local.EligibleAttempt == state.Attempt && rewardPhase <= local.EligiblePhase)
                return true;
            if (!state.Contains(_rt.Session.LocalPeerId, _rt.Session.LocalGeneration))
                return false;
            if ((state.Eligible & EncounterState.Bit(_rt.Session.LocalPeerId)) != 0)
                return true;
            // Listed but not yet eligible: wait while the fight can still make this peer eligible,
            // refuse otherwise.
            if (state.Stage != EncounterStage.Preparing && state.Stage != EncounterStage.Transition
                && state.Stage != EncounterStage.Combat)
                return false;
            return null;
        }

        /// <summary>
        /// Per-frame driver, called with realtime seconds. It returns early when not connected, not
        /// syncing, with the game inactive, or while a level loads; it creates the book if needed,
        /// and on a level change it clears the per-level state and resubscribes. The body then runs
        /// at most every 50 ms: the client's Subscribe each second, the curtain check, the group
        /// cutscenes, the phase cutscene votes, each profile boss of the level, replica uncovering,
        /// and the host's one-second republish.
        /// </summary>
        public void Tick(float now)
        {
            if (!Active || !_rt.GameActive || GameState.IsLoadingLevel)
                return;
            if (_host == null)
                ResetSession();
            int level = GameState.CurrentLevelId;
            // Level change: everything keyed to the old level is dropped, and the zeroed timer
            // sends a Subscribe with the new subscription on this pass.
            if (_level != level)
            {
                ResetGeneral(clear: true);
                ResetPhase();
                ReleaseHolds();
                _local.Clear();
                _covered.Clear();
                ForgetCurtain();
                _level = level;
                _remote.Clear();
                _subscription++;
                if (_subscription == 0)
                    _subscription++;
                _nextSubscribe = 0f;
            }
            if (now < _nextTick)
                return;
            _nextTick = now + 0.05f;
            StatusText = "";
            if (_rt.Session.IsClient && now >= _nextSubscribe)
            {
                _nextSubscribe = now + 1f;
                _rt.Session.SendEncounterReport(new EncounterReport
                {
                    Kind = EncounterReportKind.Subscribe,
                    Level = level, Subscription = _subscription
                });
            }

            // Reset on each pass. CoverForCutscene sets it when any cutscene still wants replicas
            // covered; otherwise the covered replicas are shown after the loop.
            _coverPlaying = false;
            TickCurtain(now);
            TickGeneral(now);
            TickPhase(now);

            foreach (var profile in BossEncounterProfile.All)
            {
                if (profile.Level != level)
                    continue;
                var local = GetLocal(profile);
                // Clients keep every live profile actor under MonsterClient control, except on a
                // save that had already beaten the boss once the ledger says Defeated.
                if (SharedLevel && _rt.Session.IsClient
                    && (!local.CompletedOnEntry || State(profile)?.Stage != EncounterStage.Defeated))
                    foreach (int d in profile.Defines)
                    {
                        var a = profile.Actor(d);
                        if (a.Alive())
                            _rt.MonsterClient.EnsureControlled(GameState.MonsterInstanceId(a));
                    }
                var state = State(profile);

                if (_rt.Session.IsHost)
                {
                    // The host keeps a ledger for each profile of the level, starting at
                    // FinalPhase for a save that had beaten the boss. The ledger is completed when
                    // the profile reports local completion and either that held on entry or the
                    // game's final death ran here.
                    state = _host.Ensure(profile.Level, profile.Boss,
                        local.CompletedOnEntry ? profile.FinalPhase : profile.FirstPhase);
                    if (profile.CompletedLocally() && (local.CompletedOnEntry || local.NativeFinal)
                        && _host.Complete(state))
                        Publish(state);

                    // Adopt an intro or fight already running in the initial scene.
                    if (_adoptLevel == level && (state.Stage == EncounterStage.Idle
                        || state.Stage == EncounterStage.Aborted))
                    {
                        // Only a living, non-spectating host adopts. A playing intro begins an
                        // attempt with the intro timeline. Otherwise, while some boss is active,
                        // the first awake live actor with HP begins its phase without a cutscene.
                        // _adoptLevel clears once Begin succeeds.
                        if (GameState.SafeHp(GameState.LocalPlayer) > 0 && !_rt.Life.IsSpectating)
                        {
                            var directors = TimelineDirectorMananger.Instance?._TimelineDic;
                            var direction = directors != null && directors.ContainsKey(profile.Intro)
                                ? directors[profile.Intro] : null;
                            if (direction?.gameObject.activeInHierarchy == true
                                && direction._PlayableDirector.state == UnityEngine.Playables.PlayState.Playing)
                            {
                                if (_host.Begin(state, profile.FirstPhase, profile.Intro, Participants(profile)))
                                {
                                    _adoptLevel = -1;
                                    Publish(state);
                                }
                                // The running intro is recorded as the local intro whether or not
                                // Begin succeeded.
                                local.Director = direction;
                                local.Started = true;
                                local.Ended = false;
                                local.BeganAt = now;
                            }
                            else if (PlayerUtility.ActiveBossCount > 0)
                            {
                                foreach (int d in profile.Defines)
                                {
                                    var a = profile.Actor(d);
                                    if (!a.Alive() || a.IsSleep() || a.IsHide() || GameState.SafeHp(a) <= 0)
                                        continue;
                                    if (!_host.Begin(state, profile.PhaseIdOf(d), 0, Participants(profile)))
                                        break;
                                    _adoptLevel = -1;
                                    Publish(state);
                                    break;
                                }
                            }
                        }
                    }

                    // A spectating host starts an awake boss's phase for the players in the arena.
                    if (_rt.Life.IsSpectating && !local.CompletedOnEntry
                        && (state.Stage == EncounterStage.Idle || state.Stage == EncounterStage.Aborted)
                        && now - _spectatorStart.GetValueOrDefault((profile.Level, profile.Boss)) > SpectatorStartCooldown)
                    {
                        // Starts the first awake live actor's phase for the peers in the arena
                        // other than the host. There is at most one try per boss per
                        // SpectatorStartCooldown, and none when no other peer is inside.
                        foreach (int d in profile.Defines)
                        {
                            var a = profile.Actor(d);
                            if (!a.Alive() || a.IsSleep() || a.IsHide() || GameState.SafeHp(a) <= 0)
                                continue;
                            var eligible = Participants(profile);
                            eligible.Remove(_rt.Session.LocalPeerId);
                            _spectatorStart[(profile.Level, profile.Boss)] = now;
                            if (eligible.Count <= 0 || !_host.Begin(state, profile.PhaseIdOf(d), 0, eligible))
                                break;
                            Publish(state);
                            Log.Info($"[Encounter] {profile.Name}: the host is down; starting phase {state.Phase} for the players in the arena");
                            break;
                        }
                    }

                    // A native activation path can bypass the profile intro.
                    if (_nativeShown.TryGetValue((profile.Level, profile.Boss), out var shown))
                    {
                        // A busy ledger makes the record moot. Otherwise, 2 s after the show with
                        // no intro playing, a beaten save or a dead or missing actor drops the
                        // record, and an awake actor begins its phase without a cutscene.
                        if (state.Stage != EncounterStage.Idle && state.Stage != EncounterStage.Aborted)
                            _nativeShown.Remove((profile.Level, profile.Boss));
                        else if (now - shown.At > 2f && !IntroPlaying(profile, local))
                        {
                            var shownActor = profile.Actor(shown.Define);
                            if (local.CompletedOnEntry || !shownActor.Alive() || GameState.SafeHp(shownActor) <= 0)
                                _nativeShown.Remove((profile.Level, profile.Boss));
                            else if (!shownActor.IsSleep()
                                && _host.Begin(state, profile.PhaseIdOf(shown.Define), 0, Participants(profile)))
                            {
                                _nativeShown.Remove((profile.Level, profile.Boss));
                                Publish(state);
                                Log.Info($"[Encounter] {profile.Name}: native activation of phase {state.Phase} without an intro");
                            }
                        }
                    }

                    // Only publish a real variant change.
                    var combatMonster = profile.Actor(state.Phase);
                    // The variant byte is 1 when the combat actor's action group has _ModleChange2
                    // set, else 0; clients copy it back in ApplyCombat.
                    if (state.Stage == EncounterStage.Combat && GameState.SafeHp(combatMonster) > 0)
                    {
                        var action = combatMonster?.GetCurrentActionGroup()?.TryCast<Monster1203NormalActionGroup>();
                        if (action != null && _host.SetVariant(state, (byte)(action._ModleChange2 ? 1 : 0)))
                            Publish(state);
                    }
                }

                if (!SharedLevel || state == null)
                {
                    // Without a ledger there is only the waiting hint for the first phase actor.
                    if (SharedLevel && !local.CompletedOnEntry)
                        EntryHint(profile.Actor(profile.FirstPhase));
                    continue;
                }

                if (_rt.Session.IsClient && !local.Started)
                {
                    // A client notices an intro the game started itself and records it as local,
                    // so the watch and skip logic covers it.
                    var directors = TimelineDirectorMananger.Instance?._TimelineDic;
                    var direction = directors != null && directors.ContainsKey(profile.Intro)
                        ? directors[profile.Intro] : null;
                    if (direction?.gameObject.activeInHierarchy == true
                        && direction._PlayableDirector.state == UnityEngine.Playables.PlayState.Playing)
                    {
                        local.Director = direction;
                        local.Started = true;
                        local.Ended = false;
                        local.BeganAt = now;
                    }
                }

                if (local.Attempt != state.Attempt || local.Cycle != state.Cycle)
                {
                    // A new Attempt also resets presentation, completion, combat sight and the
                    // hidden phase. Any stamp change clears the per-cycle intro, vote and skip
                    // flags and restarts BeganAt.
                    if (local.Attempt != state.Attempt)
                    {
                        local.Presented.Clear();
                        local.CompletionAt = -1f;
                        local.SawCombat = false;
                        local.HiddenPhase = -1;
                        local.MusicCleared = false;
                    }
                    local.Attempt = state.Attempt;
                    local.Cycle = state.Cycle;
                    local.Vote = local.SkipApplied = local.Requested = local.FailedSent = local.IntroTriggered = local.SetupFailed = local.NativeStart = false;
                    local.Bars.Clear();
                    local.BeganAt = now;
                    // No timeline in the state means no cutscene.
                    if (state.Timeline == 0)
                    {
                        local.Started = false;
                        local.Ended = true;
                        local.EndedAt = now;
                    }
                    else if (!local.Started || local.Ended)
                    {
                        local.Started = local.Ended = false;
                        local.Director = null;
                    }
                }

                // Defeated: finish locally (CompleteLocal returns at once on the host) and skip
                // the rest. Aborted: a client closes each live actor's bar and open camera once,
                // then shows the hint. Idle: hint only.
                if (state.Stage == EncounterStage.Defeated)
                    CompleteLocal(local, state, now);
                else if (state.Stage == EncounterStage.Aborted)
                {
                    if (_rt.Session.IsClient)
                        foreach (int d in profile.Defines)
                        {
                            var a = profile.Actor(d);
                            if (!a.Alive() || !local.Presented.Add(a.Pointer))
                                continue;
                            EventDispatcher.TriggerEvent(GameEvent.Bosshp, a.Cast<IActor>(), false);
                            EventDispatcher.TriggerEvent(GameEvent.MonsterHpObjAction, false, a.GetUniqueId());
                            if (_cameraActive.Contains((state.Level, state.Boss, d)))
                                EventDispatcher.TriggerEvent(GameEvent.BossCameraEvent, a, true);
                        }
                    if (!local.CompletedOnEntry)
                        EntryHint(profile.Actor(profile.FirstPhase));
                    continue;
                }
                else if (state.Stage == EncounterStage.Idle)
                {
                    if (!local.CompletedOnEntry)
                        EntryHint(profile.Actor(profile.FirstPhase));
                    continue;
                }

                if (state.Stage == EncounterStage.Defeated)
                    continue;

                // A client whose save had beaten the boss loads the phase actors it is missing.
                EnsureReplayActors(local, state);
                bool inState = state.Contains(_rt.Session.LocalPeerId, _rt.Session.LocalGeneration);

                // A listed client asks for its intro on each tick until it starts.
                // IntroStartTimeout (15 s) after the first request, it reports Failed and marks
                // the intro ended.
                if (state.Stage == EncounterStage.Intro && inState
                    && !local.Started && !local.Ended && !local.FailedSent
                    && !local.CompletedOnEntry && _rt.Session.IsClient)
                {
                    if (!local.Requested)
                    {
                        local.Requested = true;
                        local.RequestedAt = now;
                    }
                    RequestProfileIntro(local, state, now);
                    if (!local.Started && !local.FailedSent && now - local.RequestedAt > IntroStartTimeout)
                    {
                        local.FailedSent = true;
                        local.Ended = true;
                        local.EndedAt = now;
                        SendReport(state, EncounterReportKind.Failed);
                        Log.Warn($"[Encounter] {profile.Name}: local intro did not start within {IntroStartTimeout:F0}s; leaving the cutscene vote");
                    }
                }

                // A playing local intro is treated as ended once 0.5 s have passed and
                // TimeLineRecovery reports it recovered or its director is no longer active. Skips
                // are retried every 0.5 s while the ledger says Skip to a listed peer, or as soon
                // as combat began. After a success SkipApplied stays set for 3 s, then the state
                // is checked again.
                if (local.Started && !local.Ended && local.Director != null)
                {
                    var recovery = local.Director.GetComponent<TimeLineRecovery>();
                    if (now - local.BeganAt > 0.5f
                        && ((recovery != null && recovery._AlreadyRecovery) || !local.Director.gameObject.activeInHierarchy))
                    {
                        local.Ended = true;
                        local.EndedAt = now;
                    }
                    if (local.SkipApplied && now - local.SkippedAt >= 3f)
                        local.SkipApplied = false;
                    if ((state.Skip && inState || state.Stage == EncounterStage.Combat) && !local.SkipApplied && now >= local.NextSkip)
                    {
                        local.NextSkip = now + 0.5f;
                        if (ApplySkip(profile.Name))
                        {
                            local.SkipApplied = true;
                            local.SkippedAt = now;
                        }
                    }
                }

                // Keep replicas out of frame for the complete local timeline.
                if (_rt.Session.IsClient && local.Started && !local.Ended)
                    foreach (var cutsceneActor in PhaseActors(profile, profile.PhaseIndex(state.Phase)))
                        CoverForCutscene(cutsceneActor);

                // A listed peer reports every 0.25 s while the intro runs (unless it failed),
                // during Preparing, and in Combat until its Ready bit is set. The first matching
                // case wins: a failed client setup sends Failed once; a beaten save sends Ready as
                // soon as setup is ready; a playing intro sends Watching plus any Vote; after the
                // intro, Ready follows setup.
                if (inState
                    && (state.Stage == EncounterStage.Intro && !local.FailedSent
                        || state.Stage == EncounterStage.Preparing
                        || (state.Stage == EncounterStage.Combat && (state.Ready & EncounterState.Bit(_rt.Session.LocalPeerId)) == 0))
                    && now >= local.NextReport)
                {
                    local.NextReport = now + 0.25f;
                    var setup = SetupState(local, state, now);
                    if (setup == SetupVerdict.Failed && _rt.Session.IsClient)
                        FailSetup(local, state);
                    else if (local.CompletedOnEntry && setup == SetupVerdict.Ready)
                        SendReport(state, EncounterReportKind.Ready);
                    else if (local.Started && !local.Ended)
                    {
                        SendReport(state, EncounterReportKind.Watching);
                        if (local.Vote)
                            SendReport(state, EncounterReportKind.Vote);
                    }
                    else if (state.Stage != EncounterStage.Intro || local.Ended)
                    {
                        if (setup == SetupVerdict.Ready)
                            SendReport(state, EncounterReportKind.Ready);
                    }
                }

                if (_rt.Session.IsHost)
                {
                    // After its time budget, a player who cannot enter is removed so the
                    // rest of the room can proceed.
                    if (state.Stage == EncounterStage.Intro || state.Stage == EncounterStage.Preparing)
                    {
                        // 90 s after this pass began, the host disconnects each listed peer whose
                        // Ready bit is clear. If bit 0, the host's own, is still clear, the host
                        // leaves the session and stops this tick.
                        if (now - local.BeganAt > 90f)
                        {
                            foreach (var peer in _rt.Session.Peers.ToArray())
                                if (state.Contains(peer.Id, peer.Generation)
                                    && (state.Ready & EncounterState.Bit(peer.Id)) == 0)
                                {
                                    _rt.UI.Notify("A player couldn't load the boss fight and was disconnected. They can rejoin.");
                                    _rt.Session.Kick(peer, false);
                                }
                            if ((state.Ready & 1) == 0)
                            {
                                _rt.UI.Notify("The boss fight couldn't be set up, so the session ended. Rest and try again.");
                                _rt.LeaveSession();
                                return;
                            }
                        }
                    }
                }

                // Intro shows the skip-vote count; Preparing, or an intro that ended here, shows
                // the ready count. Example: Ready 0b011 of Participants 0b111 reads 2/3.
                if (state.Stage == EncounterStage.Intro)
                    StatusText = AILimitCoop.Net.BossCutscenePolicy.SkipVoteText(Count(state.Votes), Count(state.Watching));
                if ((state.Stage == EncounterStage.Preparing
                        || (state.Stage == EncounterStage.Intro && local.Ended)))
                    StatusText = $"Getting the boss fight ready: {Count(state.Ready)}/{Count(state.Participants)} players";

                // Clients hide earlier phase actors after a phase change unless the profile
                // presents explicitly; in that case ApplyCombat does it.
                if (!profile.ExplicitPresentation && _rt.Session.IsClient && profile.PhaseIndex(state.Phase) > 0)
                    HidePreviousPhases(local, state);

                // Combat marks the fight as seen, records eligibility, frees every held actor, and
                // lets clients apply the host's presentation. Outside combat, the host freezes the
                // boss's actors while no local intro plays.
                if (state.Stage == EncounterStage.Combat)
                {
                    local.SawCombat = true;
                    // Eligibility is kept per attempt: a new attempt restarts it at -1, and each
                    // combat tick raises it to the current phase index.
                    if (inState && (state.Eligible & EncounterState.Bit(_rt.Session.LocalPeerId)) != 0)
                    {
                        if (local.EligibleAttempt != state.Attempt)
                        {
                            local.EligibleAttempt = state.Attempt;
                            local.EligiblePhase = -1;
                        }
                        local.EligiblePhase = Math.Max(local.EligiblePhase, profile.PhaseIndex(state.Phase));
                    }
                    ReleaseHolds();
                    if (_rt.Session.IsClient)
                        ApplyCombat(local, state);
                }
                else if (_rt.Session.IsHost)
                    if (!local.Started || local.Ended)
                        HoldActors(profile);
            }
            // Replicas are shown again once no cutscene asked for cover on this pass.
            if (!_coverPlaying)
                UncoverReplicas("cutscene over");

            // The host republishes every ledger once a second.
            if (_rt.Session.IsHost && now >= _nextPublish)
            {
                _nextPublish = now + 1f;
                foreach (var state in _host.States)
                    _rt.Session.SendEncounterState(state, 255);
            }
        }

        /// <summary>
        /// Starts the client's intro for the ledger's timeline and is called on each tick until it
        /// starts; nothing happens if the game has no director for that timeline. A show-info intro
        /// is first triggered once through its manager with the live current-phase actors; if the
        /// manager takes over, NativeStart is set and the fade is left to start the timeline. Once
        /// that is overdue per BossCutscenePolicy.NativeStartOverdue, any curtain is cleared and
        /// the timeline is played directly. The two flags let this game's own calls pass the
        /// timeline and intro-trigger gates.
        /// </summary>
        private void RequestProfileIntro(Local local, EncounterState state, float now)
        {
            var directors = TimelineDirectorMananger.Instance?._TimelineDic;
            if (directors == null || !directors.ContainsKey(state.Timeline))
                return;
            // A show-info intro is triggered through the native manager once; otherwise
            // the timeline is played directly.
            bool modIntro = local.Profile.ShowInfoIntro && !local.IntroTriggered;
            local.IntroTriggered = true;
            _authorizedPlay = true;
            _authorizedGeneralPlay = true;
            try
            {
                if (modIntro && _introManagers.TryGetValue(state.Timeline, out var show) && show.Alive())
                {
                    var bosses = PhaseActors(local.Profile, local.Profile.PhaseIndex(state.Phase))
                        .Where(a => GameState.SafeHp(a) > 0).ToList();
                    // Assignment inside the condition: NativeStart records whether the native
                    // trigger took over, and is false when no live boss remains.
                    if ((local.NativeStart = bosses.Count > 0 && TriggerNativeIntro(show, state.Timeline, bosses)))
                    {
                        IntroNativeStarts++;
                        return;
                    }
                }
                // A start by the native path, or by an earlier direct play, ends the request.
                if (local.Started)
                    return;
                if (local.NativeStart)
                {
                    if (!AILimitCoop.Net.BossCutscenePolicy.NativeStartOverdue(
                            now - local.RequestedAt, FadeRunning()))
                        return;
                    local.NativeStart = false;
                    IntroNativeOverdue++;
                    Log.Warn($"[Encounter] {local.Profile.Name}: the scene's intro fade did not start the cutscene within {now - local.RequestedAt:F0}s; starting it directly");
                    ClearStuckCurtain(local.Profile.Name + " start overdue");
                }

                TimelineDirectorMananger.Instance.PlayTimeline(state.Timeline, null);
                if (local.Started)
                    IntroDirectStarts++;
            }
            finally
            {
                _authorizedPlay = false;
                _authorizedGeneralPlay = false;
            }
        }

        // The client finishes its replica presentation locally and applies verified progress once.
        private void CompleteLocal(Local local, EncounterState state, float now)
        {
            // The host skips this; its completion is the ledger's. The first Defeated tick stamps
            // CompletionAt. A local intro still playing is stopped first, and the rest waits for a
            // later tick.
            if (_rt.Session.IsHost)
                return;
            if (local.CompletionAt < 0)
                local.CompletionAt = now;
            if (local.Started && !local.Ended && local.Director != null)
            {
                local.Director.StopTimeline();
                return;
            }
            // Boss music is cleaned up once, and only if this game saw the fight or its intro.
            if (!local.MusicCleared && (local.SawCombat || local.Started)
                && BossMusicCleanup.TryFinish(local.Profile.Defines))
                local.MusicCleared = true;
            // Each live actor stays under client control. The first time through it is closed
            // (tree off, HP 0, bar and any open camera closed), and 2 s after completion it is
            // hidden.
            foreach (int d in local.Profile.Defines)
            {
                var a = local.Profile.Actor(d);
                if (!a.Alive())
                    continue;
                _rt.MonsterClient.EnsureControlled(GameState.MonsterInstanceId(a));
                if (local.Presented.Add(a.Pointer))
                {
                    a.CloseBehaviorTree();
                    a._ActorModel.HP.Value = 0f;
                    EventDispatcher.TriggerEvent(GameEvent.Bosshp, a.Cast<IActor>(), false);
                    EventDispatcher.TriggerEvent(GameEvent.MonsterHpObjAction, false, a.GetUniqueId());
                    if (_cameraActive.Contains((state.Level, state.Boss, d)))
                        EventDispatcher.TriggerEvent(GameEvent.BossCameraEvent, a, true);
                }
                if (now - local.CompletionAt >= 2f && !a.IsHide())
                    a.Hide(false);
            }
            // Progress is applied only for a listed, eligible peer whose save had not beaten the
            // boss and has not applied it yet.
            if (!(state.Contains(_rt.Session.LocalPeerId, _rt.Session.LocalGeneration)
                && (state.Eligible & EncounterState.Bit(_rt.Session.LocalPeerId)) != 0)
                || local.CompletedOnEntry || local.ProgressApplied)
                return;
            // Progression waits a bounded time for the matching reward receipt.
            var final = local.Profile.Actor(local.Profile.FinalPhase);
            // Confirmed when no final actor exists or when the reward service recorded the final
            // phase's drop. Example: with CompletionAt 50 and no receipt, it waits until 70, then
            // applies with a warning.
            bool confirmed = final == null || _rt.Rewards.WasDelivered(
                state.Level, GameState.MonsterInstanceId(final), local.Profile.FinalPhase, final._Define.DropID);
            if (!confirmed && now - local.CompletionAt < RewardWaitSeconds)
                return;
            if (!confirmed)
                Log.Warn($"[Encounter] {local.Profile.Name}: no shared reward confirmation after {RewardWaitSeconds:F0}s; applying verified progression only");
            // ApplyingProgress is raised while ApplyProgress runs, and the finally block lowers it
            // even if that call throws.
            ApplyingProgress = true;
            try
            {
                local.Profile.ApplyProgress();
                local.ProgressApplied = true;
                Log.Info($"[Encounter] applied verified {local.Profile.Name} completion to local progress");
            }
            finally
            {
                ApplyingProgress = false;
            }
        }

        /// <summary>
        /// Host freeze of the living profile actors outside combat. The tree is disabled if it was
        /// enabled locally, the animator speed is set to 0, and the old speed (1 when there is no
        /// animator) is saved. Actors already held are left untouched.
        /// </summary>
        private void HoldActors(BossEncounterProfile p)
        {
            foreach (int d in p.Defines)
            {
                var a = p.Actor(d);
                if (!a.Alive() || GameState.SafeHp(a) <= 0)
                    continue;
                int id = GameState.MonsterInstanceId(a);
                if (_held.ContainsKey(id))
                    continue;
                var hold = new Hold { Monster = a, Tree = a.GetBehaviourTree(), Animator = a.GetAnimator() };
                hold.TreeWasEnabled = (hold.Tree?.enabled == true)
                    && !RemoteMonsterRegistry.IsRemote(a.Pointer);
                hold.Speed = hold.Animator?.speed ?? 1f;
                if (hold.TreeWasEnabled)
                    hold.Tree.DisableBehavior(true);
                if (hold.Animator.Alive())
                    hold.Animator.speed = 0f;
                _held[id] = hold;
            }
        }

        /// <summary>
        /// Restores each living actor's animator speed and re-enables its tree only when the tree
        /// was enabled at hold time and the actor still has HP and is still local; then forgets
        /// every hold.
        /// </summary>
        private void ReleaseHolds()
        {
            foreach (var hold in _held.Values)
            {
                if (!hold.Monster.Alive())
                    continue;
                if (hold.Animator.Alive())
                    hold.Animator.speed = hold.Speed;
                if (hold.TreeWasEnabled && GameState.SafeHp(hold.Monster) > 0
                    && !RemoteMonsterRegistry.IsRemote(hold.Monster.Pointer))
                    hold.Tree.EnableBehavior();
            }
            _held.Clear();
        }

        /// <summary>
        /// Counts set bits; each step clears the lowest one. Example: 0b1011 goes to 0b1010, then
        /// 0b1000, then 0, giving 3.
        /// </summary>
        private static int Count(ushort mask)
        {
            int n = 0;
            for (; mask != 0; mask = (ushort)(mask & (mask - 1)))
                n++;
            return n;
        }

        /// <summary>
        /// Diagnostic dump of the ledgers, Local flags, actors and group cutscenes on the current
        /// level.
        /// </summary>
        public string Describe()
        {
            var sb = new System.Text.StringBuilder(
                $"encounters level={GameState.CurrentLevelId} role={_rt.Session.Role} status='{StatusText}' cameras={_cameraActive.Count}");
            foreach (var profile in BossEncounterProfile.All)
            {
                if (profile.Level != GameState.CurrentLevelId)
                    continue;
                var state = State(profile);
                var local = GetLocal(profile);
                sb.Append($"\n  {profile.Name}: ");
                if (state == null)
                    sb.Append("no ledger");
                else
                    sb.Append($"{state.Stage} attempt={state.Attempt} cycle={state.Cycle} phase={state.Phase}/{state.Variant} participants={state.Participants:X} watching={state.Watching:X} votes={state.Votes:X} ready={state.Ready:X} eligible={state.Eligible:X}");
                sb.Append($" local(started={local.Started} ended={local.Ended} nativeStart={local.NativeStart} completedOnEntry={local.CompletedOnEntry} progress={local.ProgressApplied} failed={local.FailedSent})");
                for (int i = 0; i < profile.Actors.Length; i++)
                {
                    var m = profile.Actor(profile.Defines[i]);
                    sb.Append($"\n    actor {profile.Actors[i]}/{profile.Defines[i]}: ");
                    if (!m.Alive())
                        sb.Append("absent");
                    else
                    {
                        var me = GameState.LocalPlayer;
                        sb.Append($"hp={GameState.SafeHp(m):F0} sleep={m.IsSleep()} hide={m.IsHide()} insideAwake={(me != null && InsideAwakeCircle(m, GameState.SafePosition(me), 0))}");
                    }
                }
            }
            foreach (var g in _cutscenes.Values)
            {
                if (g.Level != GameState.CurrentLevelId)
                    continue;
                var state = CutsceneState(g);
                sb.Append($"\n  group {g.Timeline} actors={string.Join(",", g.Actors.Keys)}: ");
                sb.Append(state == null ? "no ledger"
                    : $"{state.Stage} attempt={state.Attempt} cycle={state.Cycle} participants={state.Participants:X} watching={state.Watching:X} votes={state.Votes:X} ready={state.Ready:X}");
                sb.Append($" local(started={g.Started} ended={g.Ended} requested={g.Requested} nativeStart={g.NativeStart} failed={g.FailedSent})");
            }
            sb.Append("\n  ").Append(DescribeIntros());
            return sb.ToString();
        }

        /// <summary>
        /// Alive, non-NPC actors whose define type is Boss or MiniBoss.
        /// </summary>
        private static bool IsBoss(Monster m)
            => m.Alive() && m._Define != null && !GameState.IsNpc(m)
                && (m._Define.MyActorType == GameDef.ActorType.Boss || m._Define.MyActorType == GameDef.ActorType.MiniBoss);

        /// <summary>
        /// Host pinning rule, applied only on a shared level: profile actors, full bosses, and
        /// guardian-group monsters that the Guardians component pins.
        /// </summary>
        private bool PinBoss(int id)
        {
            if (!SharedLevel)
                return false;
            if (BossEncounterProfile.ForActor(GameState.CurrentLevelId, id) != null)
                return true;
            var m = _rt.MonsterIndex.Find(id);
            return IsFullBoss(m) || (IsGuardianGroup(m) && _rt.Guardians.PinnedToHost(id));
        }

        private static bool IsGuardianGroup(Monster m)
        {
            try
            {
                if (!m.Alive() || m._Define == null)
                    return false;
                // Tests digits of the define id: id % 1000000 / 100 must equal 1208. Example:
                // 2120803 % 1000000 = 120803, and 120803 / 100 = 1208, so true. Errors count as
                // false.
                return m._Define.ID % 1000000 / 100 == 1208;
            }
            catch { return false; }
        }

        /// <summary>
        /// Boss type only; MiniBoss does not count.
        /// </summary>
        private static bool IsFullBoss(Monster m) => IsBoss(m) && m._Define.MyActorType == GameDef.ActorType.Boss;

        // ---- full bosses outside the profiles, one ledger per show-info timeline ----

        public void RegisterBossCutscenes(SenseGame.BossShowInfoManager manager)
        {
            // Reads each show-info entry of the manager. Entries whose timeline key is 0 are
            // ignored, profile intros only record the manager for RequestProfileIntro, and NPC
            // intros are logged as private. Any other entry creates or extends a CutsceneGroup: a
            // group from another level is replaced, the first node sets Center, nodes with bad ids
            // are skipped, and a group without nodes is not stored.
            if (!manager.Alive())
                return;
            int level = GameState.CurrentLevelId;
            if (level <= 0)
                return;
            foreach (var info in manager.BossShowInfos.Each())
            {
                if (info == null || AILimitCoop.Net.BossCutscenePolicy.Key(info.TimelineID) == 0)
                    continue;
                if (BossEncounterProfile.ForTimeline(level, info.TimelineID) != null)
                    _introManagers[info.TimelineID] = manager;
                else if (IsNpcIntro(info))
                {
                    if (_privateIntros.Add((level, info.TimelineID)))
                        Log.Info($"[BossGeneral] timeline {info.TimelineID} belongs to an NPC boss: fought privately in each world, not shared");
                }
                else
                {
                    if (!_cutscenes.TryGetValue(info.TimelineID, out var g) || g.Level != level)
                        g = new CutsceneGroup { Level = level, Timeline = info.TimelineID, Manager = manager };
                    foreach (var node in info.BossNodes.Each())
                    {
                        if (!node.Alive() || node.InstanceID < 0 || node.DefineID <= 0)
                            continue;
                        if (g.Actors.Count == 0)
                            g.Center = node.transform.position;
                        g.Actors[node.InstanceID] = node.DefineID;
                    }
                    if (g.Actors.Count == 0)
                        continue;
                    if (!_cutscenes.ContainsKey(g.Timeline))
                        Log.Info($"[BossGeneral] registered level={level} timeline={g.Timeline} actors={string.Join(",", g.Actors.Keys)}");
                    _cutscenes[g.Timeline] = g;
                }
            }
        }

        private static bool IsNpcIntro(SenseGame.BossShowInfoManager.BossShowInfo info)
        {
            foreach (var node in info.BossNodes.Each())
                if (node.Alive() && IsNpcDefine(node.DefineID))
                    return true;
            return false;
        }

        private void DiscoverBossCutscenes()
        {
            // One scene scan per reset: ResetGeneral sets the flag and this clears it.
            // FindObjectsOfType with true also finds inactive managers.
            if (!_discoverCutscenes || GameState.IsLoadingLevel)
                return;
            _discoverCutscenes = false;
            foreach (var found in UnityEngine.Object.FindObjectsOfType(
                         Il2CppInterop.Runtime.Il2CppType.Of<SenseGame.BossShowInfoManager>(), true).Each())
                RegisterBossCutscenes(found.TryCast<SenseGame.BossShowInfoManager>());
        }

        /// <summary>
        /// Same lookup as State, but under the group's timeline key.
        /// </summary>
        private EncounterState CutsceneState(CutsceneGroup g)
        {
            if (!_rt.Session.IsHost)
                return _remote.TryGetValue((g.Level, g.Key), out var remote) ? remote : null;
            return _host?.Get(g.Level, g.Key);
        }

        /// <summary>
        /// The listed monster, returned only while it is alive with the expected define.
        /// </summary>
        private Monster GroupActor(KeyValuePair<int, int> entry)
        {
            var m = _rt.MonsterIndex.Find(entry.Key);
            return m.Alive() && m._Define?.ID == entry.Value ? m : null;
        }

        /// <summary>
        /// First group on this level that lists the monster's instance id with its define; null
        /// otherwise.
        /// </summary>
        private CutsceneGroup GroupOf(Monster m)
        {
            if (!m.Alive())
                return null;
            int id = GameState.MonsterInstanceId(m);
            int level = GameState.CurrentLevelId;
            foreach (var g in _cutscenes.Values)
                if (g.Level == level && g.Actors.TryGetValue(id, out var define) && m._Define?.ID == define)
                    return g;
            return null;
        }

        /// <summary>
        /// Listed actors, plus any boss within 90 m of the group centre; GeneralCanFight and the
        /// host holds use this wider test.
        /// </summary>
        private bool InGroup(CutsceneGroup g, Monster m)
            => m.Alive() && (g.Actors.ContainsKey(GameState.MonsterInstanceId(m))
                || (IsBoss(m) && Il2CppUtil.SqrDistance(GameState.SafePosition(m), g.Center) <= 90f * 90f));

        /// <summary>
        /// Participants for a group: its live listed actors, with the group centre as the fallback.
        /// </summary>
        private Dictionary<byte, uint> CutsceneParticipants(CutsceneGroup g)
            => PeersInside(g.Actors.Select(GroupActor).Where(m => m != null).ToList(), g.Center, g.Level);

        /// <summary>
        /// Returns true for every group-keyed state, accepted or not, so that Receive does not also
        /// treat it as a profile state. Discovery runs first so a state that arrives early still
        /// finds its group.
        /// </summary>
        private bool ReceiveCutscene(EncounterState s)
        {
            if (!AILimitCoop.Net.BossCutscenePolicy.IsKey(s.Boss))
                return false;
            DiscoverBossCutscenes();
            if (s.Level != _level || !_cutscenes.TryGetValue(s.Timeline, out var g) || g.Level != s.Level
                || !AILimitCoop.Net.BossCutscenePolicy.Valid(s, g.Timeline))
                return true;
            _remote.TryGetValue((s.Level, s.Boss), out var current);
            if (EncounterBook.Accept(current, s, _subscription, _rt.Session.LocalGeneration))
                _remote[(s.Level, s.Boss)] = s;
            return true;
        }

        /// <summary>
        /// Gate for timelines without a profile. Unlisted timelines play; they are noted as a phase
        /// cutscene when a boss is near, or logged once otherwise. A listed timeline is refused
        /// while the same attempt and cycle are already playing here.
        /// </summary>
        private bool BeforeGeneralTimeline(TimelineDirector director)
        {
            DiscoverBossCutscenes();
            if (!_cutscenes.TryGetValue(director.ID, out var g) || g.Level != GameState.CurrentLevelId)
            {
                if (!NotePhaseCutscene(director))
                    ReportUnsharedTimeline(director);
                return true;
            }
            var state = CutsceneState(g);
            if (g.Started && !g.Ended && state != null && g.Attempt == state.Attempt
                && g.Cycle == state.Cycle)
                return false;
            // A client plays only an intro it requested, for a ledger in Intro that lists it; a
            // late native start is refused and the curtain check armed.
            if (_rt.Session.IsClient && (!g.Requested || state == null || state.Stage != EncounterStage.Intro
                || !state.Contains(_rt.Session.LocalPeerId, _rt.Session.LocalGeneration)))
            {
                if (g.Requested && g.NativeStart && !g.Started)
                {
                    g.NativeStart = false;
                    RefuseNativeStart(g.Timeline);
                }
                return false;
            }
            if (_rt.Session.IsHost)
            {
                // The host refuses during combat. Otherwise it ensures a ledger whose phase is the
                // first listed define and begins an attempt with this group's participants.
                if (state != null && state.Stage == EncounterStage.Combat)
                    return false;
                state = _host.Ensure(g.Level, g.Key, g.Actors.Values.First());
                if (_host.Begin(state, state.Phase, g.Timeline, CutsceneParticipants(g)))
                    Publish(state);
            }
            g.Director = director;
            g.Started = true;
            g.Ended = false;
            g.BeganAt = UnityEngine.Time.realtimeSinceStartup;
            g.Attempt = state.Attempt;
            g.Cycle = state.Cycle;
            return true;
        }

        // Logged once per level and timeline, with the nearest boss.
        private void ReportUnsharedTimeline(TimelineDirector director)
        {
            // Skips private NPC intros and anything already reported for this level and timeline.
            // The nearest boss is found by squared distance and logged with its distance in
            // metres.
            int level = GameState.CurrentLevelId;
            if (level <= 0 || _privateIntros.Contains((level, director.ID))
                || !_unsharedReported.Add((level, director.ID)))
                return;
            var me = GameState.SafePosition(GameState.LocalPlayer);
            Monster nearest = null;
            float best = float.MaxValue;
            foreach (var m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
                if (IsBoss(m) && (GameState.SafePosition(m) - me) is var d
                    && d.sqrMagnitude < best)
                { best = d.sqrMagnitude; nearest = m; }
            var near = nearest == null ? "none in this level"
                : $"#{GameState.MonsterInstanceId(nearest)} def={nearest._Define?.ID} "
                  + $"at {System.MathF.Sqrt(best):F0}m sleep={nearest.IsSleep()}";
            Log.Info($"[BossGeneral] timeline {director.ID} plays without a shared vote "
                + $"(level {level}, {(_rt.Session.IsHost ? "host" : "client")}); nearest boss: {near}");
        }

        /// <summary>
        /// Ends the group's intro only for the director recorded at start.
        /// </summary>
        private void GeneralTimelineEnded(TimelineDirector director)
        {
            if (_cutscenes.TryGetValue(director.ID, out var g) && g.Started
                && ReferenceEquals(g.Director, director))
            {
                g.Ended = true;
                g.EndedAt = UnityEngine.Time.realtimeSinceStartup;
            }
        }

        /// <summary>
        /// Registers the manager first, so the groups exist before the check. On a shared client,
        /// an active trigger for a listed group actor is refused unless this class made it.
        /// </summary>
        public bool BeforeGeneralIntroTrigger(SenseGame.BossShowInfoManager manager, bool active, int uniqueId)
        {
            RegisterBossCutscenes(manager);
            if (!active || !SharedLevel || !_rt.Session.IsClient || _authorizedGeneralPlay)
                return true;
            var m = ActorManager.Instance?.GetActorByUniqueId(uniqueId)?.TryCast<Monster>();
            return !_cutscenes.Values.Any(g => g.Level == GameState.CurrentLevelId && g.Actors.ContainsKey(GameState.MonsterInstanceId(m)));
        }

        /// <summary>
        /// The first group whose intro plays here and whose ledger is waiting turns the press into
        /// Watching and Vote reports and refuses it; before fade-in the press is refused without a
        /// vote. Otherwise the phase path decides, and its true means refuse.
        /// </summary>
        private bool BeforeGeneralSkip(TimeLineView view)
        {
            foreach (var g in _cutscenes.Values)
            {
                var state = CutsceneState(g);
                if (!g.Started || g.Ended || !AILimitCoop.Net.BossCutscenePolicy.Waiting(state))
                    continue;
                if (view.CanvasGroup == null || view.CanvasGroup.alpha <= 0f)
                    return false;
                g.Voted = true;
                SendReport(state, EncounterReportKind.Watching);
                SendReport(state, EncounterReportKind.Vote);
                return false;
            }
            return !PhaseSkipPressed(view);
        }

        /// <summary>
        /// False while any group containing the monster is waiting on its vote or playing its intro
        /// here. A client also may not fight a sleeping listed actor before the host has a live
        /// ledger for it.
        /// </summary>
        private bool GeneralCanFight(Monster m)
        {
            foreach (var g in _cutscenes.Values)
            {
                if (!InGroup(g, m))
                    continue;
                var state = CutsceneState(g);
                if (AILimitCoop.Net.BossCutscenePolicy.Waiting(state) || (g.Started && !g.Ended))
                    return false;
                // A client must not wake a sleeping group actor before the host decides.
                if (_rt.Session.IsClient && g.Actors.ContainsKey(GameState.MonsterInstanceId(m))
                    && (state == null || state.Stage == EncounterStage.Aborted) && m.IsSleep())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A monster that GeneralCanFight blocks is still presented while asleep. Awake bosses get
        /// their animator turned on with root motion off.
        /// </summary>
        private bool GeneralPresentation(Monster m)
        {
            if (!GeneralCanFight(m) && !(m.Alive() && m.IsSleep()))
                return false;
            if (IsBoss(m))
            {
                var animator = m.GetAnimator();
                if (animator.Alive() && !m.IsSleep())
                {
                    animator.enabled = true;
                    animator.applyRootMotion = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Releases the general holds. With clear, groups and recorded managers are dropped and
        /// discovery is armed; without it, each group's per-cycle flags are reset.
        /// </summary>
        private void ResetGeneral(bool clear)
        {
            ReleaseGeneralHolds();
            if (clear)
            {
                _cutscenes.Clear();
                _introManagers.Clear();
                _discoverCutscenes = true;
                return;
            }
            foreach (var g in _cutscenes.Values)
            {
                g.Started = g.Ended = g.Voted = g.SkipApplied = g.Requested
                    = g.FailedSent = g.NativeStart = false;
                g.Director = null;
                g.Cycle = 0;
            }
        }

        /// <summary>
        /// Per-tick work for the groups on this level. A host creates and begins a ledger for a
        /// group whose timeline is already playing, and missing or aborted ledgers show the waiting
        /// hint. Then, as for profiles, it follows stamps, notices local starts, requests intros
        /// with the overdue fallback, reports Failed after the timeout, watches and skips, covers
        /// replicas, reports, sets status, applies the host timeout and holds group bosses after
        /// the intro. Holds not renewed this tick are released at the end.
        /// </summary>
        private void TickGeneral(float now)
        {
            if (!SharedLevel)
            {
                ReleaseGeneralHolds();
                return;
            }
            DiscoverBossCutscenes();
            // Instance ids held on this pass; any general hold not in it is released after the
            // loop.
            var held = new HashSet<int>();
            foreach (var g in _cutscenes.Values.ToArray())
            {
                if (g.Level != _level)
                    continue;
                var state = CutsceneState(g);
                var directors = TimelineDirectorMananger.Instance?._TimelineDic;
                var direction = directors != null && directors.ContainsKey(g.Timeline) ? directors[g.Timeline] : null;
                if (state == null && _rt.Session.IsHost && direction?.gameObject.activeInHierarchy == true
                    && direction._PlayableDirector.state == UnityEngine.Playables.PlayState.Playing)
                {
                    state = _host.Ensure(g.Level, g.Key, g.Actors.Values.First());
                    if (_host.Begin(state, state.Phase, g.Timeline, CutsceneParticipants(g)))
                        Publish(state);
                }
                if (state == null || state.Stage == EncounterStage.Aborted)
                    foreach (var a in g.Actors)
                        EntryHint(GroupActor(a));
                if (state == null)
                    continue;
                // A new attempt or cycle clears the per-cycle flags and restarts the timers
                // measured from BeganAt.
                if (g.Attempt != state.Attempt || g.Cycle != state.Cycle)
                {
                    g.Attempt = state.Attempt;
                    g.Cycle = state.Cycle;
                    g.Voted = g.SkipApplied = g.Requested = g.FailedSent = g.NativeStart = false;
                    g.BeganAt = now;
                }
                if (state.Stage == EncounterStage.Aborted)
                    continue;

                bool inState = state.Contains(_rt.Session.LocalPeerId, _rt.Session.LocalGeneration);
                if (!g.Started && direction?.gameObject.activeInHierarchy == true
                    && direction._PlayableDirector.state == UnityEngine.Playables.PlayState.Playing)
                {
                    g.Director = direction;
                    g.Started = true;
                    g.Ended = false;
                }
                // Every group actor is already dead locally: nothing of the cutscene is left to watch.
                if (inState && !g.Started && !g.Ended
                    && g.Actors.All(e => InteractiveManager.Instance?
                        .GetActorStateModelByID(g.Level, e.Key)?.IsDead == true))
                {
                    g.Ended = true;
                    g.EndedAt = now;
                }

                if (inState && AILimitCoop.Net.BossCutscenePolicy.Waiting(state)
                    && !g.Started && !g.Ended && !g.Requested && _rt.Session.IsClient)
                {
                    // A client asks once per cycle, and only with a live boss, a live manager and
                    // a director: first the native trigger, then a direct play if the trigger did
                    // not take over and the timeline has not started.
                    var actors = g.Actors.Select(GroupActor)
                        .Where(m => m.Alive() && GameState.SafeHp(m) > 0).ToArray();
                    if (actors.Length > 0 && g.Manager.Alive() && direction != null)
                    {
                        g.Requested = true;
                        g.RequestedAt = now;
                        _authorizedGeneralPlay = true;
                        try
                        {
                            if (g.NativeStart = TriggerNativeIntro(g.Manager, g.Timeline, actors))
                                IntroNativeStarts++;
                            else if (!g.Started)
                            {
                                TimelineDirectorMananger.Instance.PlayTimeline(g.Timeline, null);
                                IntroDirectStarts++;
                            }
                        }
                        finally
                        {
                            _authorizedGeneralPlay = false;
                        }
                    }
                }
                // When the native start is overdue per policy, the curtain is cleared and, while
                // the ledger still waits and the director exists, the timeline is played directly.
                if (inState && _rt.Session.IsClient && g.Requested && g.NativeStart && !g.Started && !g.Ended
                    && AILimitCoop.Net.BossCutscenePolicy.NativeStartOverdue(now - g.RequestedAt, FadeRunning()))
                {
                    g.NativeStart = false;
                    IntroNativeOverdue++;
                    Log.Warn($"[BossGeneral] timeline {g.Timeline}: the scene's intro fade did not start the cutscene within {now - g.RequestedAt:F0}s; starting it directly");
                    ClearStuckCurtain($"timeline {g.Timeline} start overdue");
                    if (AILimitCoop.Net.BossCutscenePolicy.Waiting(state) && direction != null)
                    {
                        _authorizedGeneralPlay = true;
                        try
                        { TimelineDirectorMananger.Instance.PlayTimeline(g.Timeline, null); IntroDirectStarts++; }
                        finally { _authorizedGeneralPlay = false; }
                    }
                }
                // The timeout counts 15 s from the request, or from the start of this cycle when
                // nothing was requested; then Failed is reported once and the intro marked ended.
                if (inState && _rt.Session.IsClient && AILimitCoop.Net.BossCutscenePolicy.Waiting(state) && !g.Started && !g.Ended && !g.FailedSent
                    && now - (g.Requested ? g.RequestedAt : g.BeganAt) > IntroStartTimeout)
                {
                    g.FailedSent = true;
                    g.Ended = true;
                    g.EndedAt = now;
                    SendReport(state, EncounterReportKind.Failed); // leave the group's skip vote
                    Log.Warn($"[BossGeneral] timeline {g.Timeline}: local intro did not start within {IntroStartTimeout:F0}s; leaving the cutscene vote");
                }

                if (g.Started && !g.Ended && g.Director != null)
                {
                    // Same end detection and skip retries as for profile intros.
                    if (now - g.BeganAt > 0.5f
                        && ((g.Director.GetComponent<TimeLineRecovery>()?._AlreadyRecovery ?? false)
                            || !g.Director.gameObject.activeInHierarchy))
                    {
                        g.Ended = true;
                        g.EndedAt = now;
                    }
                    if (g.SkipApplied && now - g.SkippedAt >= 3f)
                        g.SkipApplied = false;
                    if ((state.Skip && inState || state.Stage == EncounterStage.Combat) && !g.SkipApplied && now >= g.NextSkip)
                    {
                        g.NextSkip = now + 0.5f;
                        if (ApplySkip($"timeline {g.Timeline}"))
                        {
                            g.SkipApplied = true;
                            g.SkippedAt = now;
                        }
                    }
                }
                // Keep replicas out of the frame for the whole cutscene.
                if (_rt.Session.IsClient && g.Started && !g.Ended)
                    foreach (var a in g.Actors)
                        CoverForCutscene(GroupActor(a));

                // Reports every 0.25 s while the ledger waits: Watching and any Vote while the
                // intro plays, and Ready once it ended and GeneralSetupReady agrees.
                if (inState && AILimitCoop.Net.BossCutscenePolicy.Waiting(state) && !g.FailedSent && now >= g.NextReport)
                {
                    g.NextReport = now + 0.25f;
                    if (g.Started && !g.Ended)
                    {
                        SendReport(state, EncounterReportKind.Watching);
                        if (g.Voted)
                            SendReport(state, EncounterReportKind.Vote);
                    }
                    else if (g.Ended && GeneralSetupReady(g, now))
                        SendReport(state, EncounterReportKind.Ready);
                }
                if (AILimitCoop.Net.BossCutscenePolicy.Waiting(state))
                {
                    StatusText = g.Ended ? $"Getting the boss fight ready: {Count(state.Ready)}/{Count(state.Participants)} players"
                        : AILimitCoop.Net.BossCutscenePolicy.SkipVoteText(Count(state.Votes), Count(state.Watching));
                    if (_rt.Session.IsHost)
                    {
                        // The host times out per BossCutscenePolicy.TimedOut, using the director's
                        // duration (0 without a director). It then acts as in the profile timeout:
                        // unready peers are disconnected, and the host leaves when bit 0 is
                        // unready.
                        float elapsed = now - g.BeganAt;
                        if (AILimitCoop.Net.BossCutscenePolicy.TimedOut(elapsed, g.Director?._PlayableDirector?.duration ?? 0))
                        {
                            foreach (var peer in _rt.Session.Peers.ToArray())
                                if (state.Contains(peer.Id, peer.Generation) && (state.Ready & EncounterState.Bit(peer.Id)) == 0)
                                {
                                    _rt.UI.Notify("A player couldn't load the boss fight and was disconnected. They can rejoin.");
                                    _rt.Session.Kick(peer, false);
                                }
                            if ((state.Ready & 1) == 0)
                            {
                                _rt.UI.Notify("The boss fight couldn't be set up, so the session ended. Rest and try again.");
                                _rt.LeaveSession();
                                return;
                            }
                        }
                    }
                    // After the intro ended here, the host freezes each living boss of the group
                    // until the ledger stops waiting.
                    if (_rt.Session.IsHost && g.Ended)
                    {
                        foreach (var m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
                        {
                            if (InGroup(g, m) && GameState.SafeHp(m) > 0)
                            {
                                int id = GameState.MonsterInstanceId(m);
                                held.Add(id);
                                HoldGeneral(m, id);
                            }
                        }
                    }
                }
            }
            // Holds not renewed on this pass are released.
            foreach (int id in _generalHolds.Keys.Where(id => !held.Contains(id)).ToArray())
                ReleaseGeneralHold(id);
        }

        /// <summary>
        /// Counts listed actors that are present or recorded dead. BossCutscenePolicy.Ready then
        /// weighs that count, the player's state name (Show or TimeLine means still in a cutscene),
        /// whether the intro plays, and the time since it ended.
        /// </summary>
        private bool GeneralSetupReady(CutsceneGroup g, float now)
        {
            int accounted = 0;
            foreach (var a in g.Actors)
                if (GroupActor(a) != null || InteractiveManager.Instance?.GetActorStateModelByID(g.Level, a.Key)?.IsDead == true)
                    accounted++;
            var state = GameState.SafeStateName(GameState.LocalPlayer);
            return AILimitCoop.Net.BossCutscenePolicy.Ready(GameState.LocalPlayer != null && !GameState.IsLoadingLevel,
                g.Started && !g.Ended, state.Contains("Show") || state.Contains("TimeLine"),
                now - g.EndedAt, g.Actors.Count, accounted);
        }

        /// <summary>
        /// The snapshot is taken once per id. Disabling the tree and setting speed 0 are repeated
        /// on every tick, and PausedByHold records that this hold disabled the tree.
        /// </summary>
        private void HoldGeneral(Monster m, int id)
        {
            if (!_generalHolds.TryGetValue(id, out var hold))
            {
                hold = new Hold { Monster = m, Tree = m.GetBehaviourTree(), Animator = m.GetAnimator() };
                hold.TreeWasEnabled = (hold.Tree?.enabled == true)
                    && !RemoteMonsterRegistry.IsRemote(m.Pointer);
                hold.Speed = hold.Animator?.speed ?? 1f;
                _generalHolds[id] = hold;
                Log.Info($"[BossGeneral] holding boss {id} until every player has finished the cutscene (tree enabled={hold.Tree?.enabled} paused={SafePaused(hold.Tree)})");
            }
            if (hold.Tree?.enabled == true && !RemoteMonsterRegistry.IsRemote(m.Pointer))
                { hold.Tree.DisableBehavior(true); hold.PausedByHold = true; }
            if (hold.Animator.Alive())
                hold.Animator.speed = 0f;
        }

        /// <summary>
        /// Removes the hold and, for a live monster, restores its speed;
        /// BossCutscenePolicy.ResumeHeldTree decides whether the tree is re-enabled.
        /// </summary>
        private void ReleaseGeneralHold(int id)
        {
            var hold = _generalHolds[id];
            _generalHolds.Remove(id);
            if (!hold.Monster.Alive())
                return;
            if (hold.Animator.Alive())
                hold.Animator.speed = hold.Speed;
            bool keepResume = AILimitCoop.Net.BossCutscenePolicy.ResumeHeldTree(
                hold.TreeWasEnabled, hold.PausedByHold, GameState.SafeHp(hold.Monster) > 0,
                RemoteMonsterRegistry.IsRemote(hold.Monster.Pointer));
            if (keepResume)
                hold.Tree.EnableBehavior();
            Log.Info($"[BossGeneral] released boss {id} (first look enabled={hold.TreeWasEnabled}, paused by hold={hold.PausedByHold}, resumed={keepResume}, paused now={SafePaused(hold.Tree)})");
        }
        /// <summary>
        /// Reads isPaused for the logs; exceptions give a question mark.
        /// </summary>
        private static string SafePaused(BehaviorDesigner.Runtime.BehaviorTree tree)
        { try { return tree == null ? "no tree" : tree.isPaused.ToString(); } catch { return "?"; } }

        /// <summary>
        /// Iterates a snapshot of the keys, since each release removes its own entry.
        /// </summary>
        private void ReleaseGeneralHolds()
        {
            foreach (int id in _generalHolds.Keys.ToArray())
                ReleaseGeneralHold(id);
        }

        /// <summary>
        /// First show-info entry with this timeline, or null.
        /// </summary>
        private static SenseGame.BossShowInfoManager.BossShowInfo ShowInfo(
            SenseGame.BossShowInfoManager manager, int timeline)
        {
            if (!manager.Alive()) return null;
            foreach (var info in manager.BossShowInfos.Each())
                if (info != null && info.TimelineID == timeline) return info;
            return null;
        }

        // Triggers the native manager for every listed actor. Returns whether the native
        // machinery took over; the caller falls back to a direct play when it did not.
        private bool TriggerNativeIntro(SenseGame.BossShowInfoManager manager,
            int timeline, IReadOnlyList<Monster> actors)
        {
            // Leftover load triggers are cleared and AfterPlayTime is nulled first, so a non-null
            // AfterPlayTime after triggering shows that this call started the native path. Each
            // actor is triggered in turn.
            var show = ShowInfo(manager, timeline);
            if (show != null)
            {
                try
                {
                    var stale = show.LoadList;
                    if (stale != null && stale.Count > 0)
                    {
                        IntroStaleTriggers++;
                        Log.Info($"[BossGeneral] timeline {timeline}: cleared {stale.Count} intro trigger(s) left from an earlier attempt");
                        stale.Clear();
                    }
                    show.AfterPlayTime = null;
                }
                catch (Exception e) { Log.Debug("[BossGeneral] intro trigger reset: " + e.Message); }
            }
            bool usedNative = false;
            foreach (var a in actors)
            {
                manager.OnMonsterTrigger(true, a.GetUniqueId());
                try { if (show != null && show.AfterPlayTime != null) usedNative = true; } catch { }
            }
            return usedNative;
        }

        /// <summary>
        /// True while the black-screen transition task runs; null objects and exceptions give
        /// false.
        /// </summary>
        private static bool FadeRunning()
        {
            try
            {
                return BlackScreen._Instance?.TransitionBlackScreenAndWaitOverTask?.Running == true;
            }
            catch { return false; }
        }

        // A native intro start that arrives after this encounter moved on is not played.
        private void RefuseNativeStart(int timeline)
        {
            // Counts the refusal and arms TickCurtain 0.25 s later, with a reason.
            IntroNativeRefused++;
            _curtainCheckAt = UnityEngine.Time.realtimeSinceStartup + 0.25f;
            _curtainWhy = $"timeline {timeline} started after its encounter moved on";
            Log.Info($"[BossGeneral] timeline {timeline}: the intro fade's start came after the host's intro ended here; not playing it");
        }

        /// <summary>
        /// Hides the black screen only when it exists, no fade is running and it is still visible;
        /// errors are logged at debug level.
        /// </summary>
        private void ClearStuckCurtain(string why)
        {
            try
            {
                var curtain = BlackScreen._Instance;
                if (!curtain.Alive())
                    return;
                if (FadeRunning())
                    return;
                var group = curtain.ImgCanvasGroup;
                if (group == null || group.alpha <= 0f)
                    return;
                curtain.HideBlackScreenIfInBlack();
                IntroCurtainsCleared++;
                Log.Info("[BossGeneral] cleared the black curtain a boss intro fade left behind (" + why + ")");
            }
            catch (Exception e) { Log.Debug("[BossGeneral] clearing the intro curtain: " + e.Message); }
        }

        // Checks a beat later whether a refused intro left a black curtain behind.
        private void TickCurtain(float now)
        {
            // Nothing is armed while _curtainCheckAt is negative. While a fade still runs within 3
            // s of the check time, the check waits. After that it is dropped, and the curtain is
            // cleared only if less than 3 s had passed. Example: armed for 10.25, a fade running
            // at 10.3 waits; no fade at 11 clears the curtain; at 13.3 it gives up without
            // clearing.
            if (_curtainCheckAt < 0 || now < _curtainCheckAt)
                return;
            if (FadeRunning() && now - _curtainCheckAt < 3f)
            {
                return;
            }
            bool cleanup = now - _curtainCheckAt < 3f;
            _curtainCheckAt = -1f;
            if (cleanup)
            {
                ClearStuckCurtain(_curtainWhy);
            }
        }

        /// <summary>
        /// Disarms any pending curtain check.
        /// </summary>
        private void ForgetCurtain()
        {
            _curtainCheckAt = -1f;
        }

        /// <summary>
        /// Marks this pass as having a cutscene that wants cover, even when nothing gets hidden. On
        /// a client, a live remote replica that is not yet covered is hidden when
        /// BossCutscenePolicy.CoverReplica allows, and remembered for UncoverReplicas.
        /// </summary>
        private void CoverForCutscene(Monster m)
        {
            _coverPlaying = true;
            if (!_rt.Session.IsClient || !m.Alive() || _covered.ContainsKey(m.Pointer)
                || !RemoteMonsterRegistry.IsRemote(m.Pointer))
                return;
            try
            {
                int id = GameState.MonsterInstanceId(m);
                var remote = _rt.MonsterClient.GetControlled(id);
                if (remote == null || !AILimitCoop.Net.BossCutscenePolicy.CoverReplica(
                        GameState.SafeHp(m) > 0, m.IsHide(), remote.HiddenOnSimulator))
                    return;
                m.Hide(false);
                _covered[m.Pointer] = (m, id);
                IntroReplicasHidden++;
                Log.Info($"[BossGeneral] hid boss {id} for this game's cutscene: the host's copy is hidden while the cutscene shows its own model");
            }
            catch (Exception e)
            {
                Log.Debug("[BossGeneral] hiding a boss for the cutscene: " + e.Message);
            }
        }

        /// <summary>
        /// Shows each covered replica the policy allows, based on its hidden state, HP, host death
        /// and simulator hiding, then forgets them all, including those left hidden.
        /// </summary>
        private void UncoverReplicas(string why)
        {
            if (_covered.Count == 0)
                return;
            int shown = 0;
            foreach (var (m, id) in _covered.Values)
            {
                try
                {
                    if (!m.Alive())
                        continue;
                    var remote = _rt.MonsterClient?.GetControlled(id);
                    if (!AILimitCoop.Net.BossCutscenePolicy.UncoverReplica(m.IsHide(), GameState.SafeHp(m) > 0,
                            remote != null, remote?.HiddenOnSimulator ?? false, remote?.IsDeadOnHost ?? false))
                        continue;
                    m.Show();
                    shown++;
                }
                catch (Exception e)
                {
                    Log.Debug($"[BossGeneral] showing boss {id} after the cutscene: {e.Message}");
                }
            }
            IntroReplicasShown += shown;
            Log.Info($"[BossGeneral] cutscene over ({why}): showed {shown} of {_covered.Count} boss replica(s) hidden for it");
            _covered.Clear();
        }

        /// <summary>
        /// Intro and cover counters for diagnostics.
        /// </summary>
        public string DescribeIntros()
            => $"intros(native={IntroNativeStarts} direct={IntroDirectStarts} overdue={IntroNativeOverdue} refused={IntroNativeRefused} "
                + $"curtains={IntroCurtainsCleared} staleTriggers={IntroStaleTriggers} hidden={IntroReplicasHidden} shown={IntroReplicasShown} covering={_covered.Count})";

        // ---- generic timeline cutscene skip ----
        //
        // A boss cutscene no scene lists is keyed by its timeline; its skip is a shared vote.
        private bool _coverPlaying;

        /// <summary>
        /// Number of phase cutscenes the host skipped for everyone after a vote came due.
        /// </summary>
        public int PhaseSkipsShared { get; private set; }

        /// <summary>
        /// Distance within which a boss makes an unlisted cutscene a shared-skip phase cutscene.
        /// </summary>
        public const float PhaseBossRadius = 60f;
        private PhaseCutscene _phase;
        private readonly PhaseCutsceneVotes _phaseVotes = new PhaseCutsceneVotes();
        /// <summary>
        /// Phase cutscenes already logged, so each level and timeline is announced once.
        /// </summary>
        private readonly HashSet<(int Level, int Timeline)> _phaseAnnounced = new HashSet<(int, int)>();
        /// <summary>
        /// Returns whether the timeline became the current phase cutscene: it needs a shared level,
        /// must not be a private NPC intro, and a boss must be within PhaseBossRadius. Any earlier
        /// _phase is replaced, and a Watching vote is sent.
        /// </summary>
        private bool NotePhaseCutscene(TimelineDirector director)
        {
            int level = GameState.CurrentLevelId;
            if (!SharedLevel || director == null || level <= 0
                || _privateIntros.Contains((level, director.ID)))
                return false;
            if (!BossWithin(PhaseBossRadius))
                return false;
            _phase = new PhaseCutscene { Level = level, Timeline = director.ID, Director = director };
            if (_phaseAnnounced.Add((level, director.ID)))
                Log.Info($"[BossGeneral] timeline {director.ID} is a boss cutscene no scene lists (level {level}); its skip is a shared vote");
            SendPhase(CutsceneVoteKind.Watching, level, director.ID);
            return true;
        }

        /// <summary>
        /// Squared-distance test against every boss in the level root.
        /// </summary>
        private bool BossWithin(float radius)
        {
            var me = GameState.SafePosition(GameState.LocalPlayer);
            foreach (var m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
                if (IsBoss(m) && (GameState.SafePosition(m) - me).sqrMagnitude <= radius * radius)
                    return true;
            return false;
        }

        private const int RetainedResults = 32;
        /// <summary>
        /// Actors spawned by EnsureReplayActors and MissingActor; RemoveReplayActors removes them.
        /// </summary>
        private readonly List<Monster> _replayActors = new List<Monster>();
        /// <summary>
        /// Spawn keys (epoch, attempt, actor id) already requested or found missing, so each key is
        /// tried once per attempt.
        /// </summary>
        private readonly HashSet<(ulong, uint, int)> _replayPending = new HashSet<(ulong, uint, int)>();
        private readonly HashSet<(ulong, uint, int)> _replayFailed = new HashSet<(ulong, uint, int)>();
        /// <summary>
        /// Bumped by RemoveReplayActors. Spawn callbacks compare it with the value captured when
        /// they were made and discard actors that arrive after a reset.
        /// </summary>
        private uint _replayGeneration;

        // Returns whether the view's skip is this shared phase cutscene's to decide.
        private bool PhaseSkipPressed(TimeLineView view)
        {
            // True, which refuses the press, whenever a shared phase cutscene is playing; the
            // first press after fade-in for each cutscene sends a Vote.
            if (_phase == null || !SharedLevel || !PhasePlaying())
                return false;
            if (view.CanvasGroup == null || view.CanvasGroup.alpha <= 0f)
                return true; // still fading in/out: not skippable yet
            if (!_phase.Voted)
            {
                _phase.Voted = true;
                SendPhase(CutsceneVoteKind.Vote, _phase.Level, _phase.Timeline);
            }
            return true;
        }
        /// <summary>
        /// Director alive, active and in PlayState.Playing.
        /// </summary>
        private bool PhasePlaying()
        {
            return _phase != null && _phase.Director.Alive()
                && _phase.Director.gameObject.activeInHierarchy
                && _phase.Director._PlayableDirector != null
                && _phase.Director._PlayableDirector.state == UnityEngine.Playables.PlayState.Playing;
        }

        /// <summary>
        /// The host tallies its own vote in place; a client sends it to the host.
        /// </summary>
        private void SendPhase(CutsceneVoteKind kind, int level, int timeline)
        {
            if (_rt.Session.IsHost)
                HostPhaseVote(_rt.Session.LocalPeerId, kind, level, timeline,
                    UnityEngine.Time.realtimeSinceStartup);
            else
                _rt.Session.SendCutsceneVote(new CutsceneVoteMsg
                {
                    LevelId = level, Timeline = timeline, Kind = kind
                });
        }

        /// <summary>
        /// Invalid messages are dropped. The host tallies. A client acts only on messages for its
        /// current phase cutscene: Skip schedules an immediate skip, and Tally updates the shown
        /// counts. Exceptions are logged at debug level.
        /// </summary>
        private void ReceivePhaseVote(CutsceneVoteMsg msg)
        {
            try
            {
                if (msg == null || !msg.IsValid)
                    return;
                if (_rt.Session.IsHost)
                {
                    HostPhaseVote(msg.PeerId, msg.Kind, msg.LevelId, msg.Timeline,
                        UnityEngine.Time.realtimeSinceStartup);
                    return;
                }
                if (_phase == null || _phase.Level != msg.LevelId || _phase.Timeline != msg.Timeline)
                    return;
                if (msg.Kind == CutsceneVoteKind.Skip)
                {
                    _phase.SkipPending = true;
                    _phase.NextSkip = 0f;
                }
                else if (msg.Kind == CutsceneVoteKind.Tally)
                {
                    _phase.Votes = msg.Votes;
                    _phase.Watching = msg.Watching;
                    _phase.HaveCount = true;
                }
            }
            catch (Exception e)
            {
                Log.Debug("[BossGeneral] cutscene vote: " + e.Message);
            }
        }

        // Only watchers vote. The tally is pushed whenever it changes.
        private void HostPhaseVote(byte peer, CutsceneVoteKind kind, int level, int timeline, float now)
        {
            // Applies the vote kind to the tally. When any kind but Ended arrives for a cutscene
            // marked skipped, the skip is sent again instead of a tally. Otherwise, if the tally
            // changed, the counts (capped at 255) are broadcast and copied locally.
            bool changed = kind switch
            {
                CutsceneVoteKind.Watching => _phaseVotes.Watch(level, timeline, peer, now),
                CutsceneVoteKind.Vote => _phaseVotes.Vote(level, timeline, peer, now),
                CutsceneVoteKind.Ended => _phaseVotes.End(level, timeline, peer, now),
                _ => false
            };
            if (kind != CutsceneVoteKind.Ended && _phaseVotes.IsSkipped(level, timeline))
            {
                SkipPhaseForAll(level, timeline, "a late watcher");
                return;
            }
            if (!changed)
                return;
            var (votes, watching) = _phaseVotes.Count(level, timeline);
            _rt.Session.SendCutsceneVote(new CutsceneVoteMsg
            {
                LevelId = level, Timeline = timeline, Kind = CutsceneVoteKind.Tally,
                Votes = (byte)Math.Min(votes, 255), Watching = (byte)Math.Min(watching, 255)
            });
            if (_phase != null && _phase.Level == level && _phase.Timeline == timeline)
            {
                _phase.Votes = votes;
                _phase.Watching = watching;
                _phase.HaveCount = true;
            }
        }

        /// <summary>
        /// Tells everyone to skip, and schedules the local skip when this game is playing that
        /// cutscene.
        /// </summary>
        private void SkipPhaseForAll(int level, int timeline, string why)
        {
            _rt.Session.SendCutsceneVote(new CutsceneVoteMsg
            {
                LevelId = level, Timeline = timeline, Kind = CutsceneVoteKind.Skip
            });
            if (_phase != null && _phase.Level == level && _phase.Timeline == timeline)
            {
                _phase.SkipPending = true;
                _phase.NextSkip = 0f;
            }
            Log.Info($"[BossGeneral] timeline {timeline}: skipped for everyone ({why})");
        }

        /// <summary>
        /// Host: expire old votes, then skip every cutscene whose vote is due and mark it skipped.
        /// Everyone: end the local phase cutscene when it stops playing or the level changes, check
        /// again 3 s after a skip, retry pending skips every 0.5 s, and show the tally when more
        /// than one player is watching.
        /// </summary>
        private void TickPhase(float now)
        {
            if (_rt.Session.IsHost)
            {
                _phaseVotes.Forget(now);
                foreach (var (pLevel, pTimeline) in _phaseVotes.Due(now))
                {
                    var (votes, watching) = _phaseVotes.Count(pLevel, pTimeline);
                    _phaseVotes.MarkSkipped(pLevel, pTimeline);
                    PhaseSkipsShared++;
                    SkipPhaseForAll(pLevel, pTimeline, $"{votes}/{watching} voted");
                }
            }
            if (_phase == null)
                return;
            if (_phase.Level != GameState.CurrentLevelId || !PhasePlaying())
            {
                SendPhase(CutsceneVoteKind.Ended, _phase.Level, _phase.Timeline);
                _phase = null;
                return;
            }
            if (_phase.SkippedAt >= 0 && now - _phase.SkippedAt >= 3f)
            {
                _phase.SkippedAt = -1f;
                _phase.SkipPending = true;
            }
            if (_phase.SkipPending && now >= _phase.NextSkip)
            {
                _phase.NextSkip = now + 0.5f;
                if (ApplySkip($"timeline {_phase.Timeline}"))
                {
                    _phase.SkipPending = false;
                    _phase.SkippedAt = now;
                }
            }
            if (!_phase.SkipPending && _phase.SkippedAt < 0
                && _phase.HaveCount && _phase.Watching > 1)
                StatusText = AILimitCoop.Net.BossCutscenePolicy.SkipVoteText(_phase.Votes, _phase.Watching);
        }

        /// <summary>
        /// Drops the local phase cutscene and every tally.
        /// </summary>
        private void ResetPhase()
        {
            _phase = null;
            _phaseVotes.Clear();
        }

        /// <summary>
        /// Removes the leaving peer from the phase vote tallies.
        /// </summary>
        private void PhasePeerLeft(byte peer)
        {
            _phaseVotes.PeerLeft(peer);
        }

        // A client whose save already completed this boss loads the phase actors from the
        // level's own settings and lets the host drive them.
        private void EnsureReplayActors(Local local, EncounterState state)
        {
            // Only for clients whose save had beaten the boss, during Intro, Preparing or Combat.
            // For each absent actor of the current or a later phase, the matching scene setting is
            // spawned once per epoch, attempt and actor. A missing setting marks the key failed,
            // which SetupState then takes into account.
            if (!_rt.Session.IsClient || !local.CompletedOnEntry
                || (state.Stage != EncounterStage.Intro && state.Stage != EncounterStage.Preparing
                    && state.Stage != EncounterStage.Combat))
                return;
            var root = GameState.CurrentLevelRoot;
            if (!root.Alive() || GameState.IsLoadingLevel)
                return;
            var settings = root.AllActorSettings;
            if (settings == null)
                return;
            var profile = local.Profile;
            int phase = profile.PhaseIndex(state.Phase);
            for (int index = 0; index < profile.Actors.Length; index++)
            {
                if (profile.Phases[index] < phase)
                    continue;
                int actorId = profile.Actors[index];
                int define = profile.Defines[index];
                if (profile.Actor(define).Alive())
                    continue;
                var key = (state.Epoch, state.Attempt, actorId);
                if (_replayPending.Contains(key) || _replayFailed.Contains(key))
                    continue;

                SceneSettingDef.ActorSetting setting = null;
                foreach (var candidate in settings)
                {
                    if (candidate._ActorInstanceID == actorId && candidate._ActorID == define)
                    {
                        setting = candidate;
                        break;
                    }
                }
                if (setting == null)
                {
                    _replayFailed.Add(key);
                    Log.Warn($"[Encounter] no scene setting to load {profile.Name}/{actorId} for an already-completed save");
                    continue;
                }

                _replayPending.Add(key);
                uint generation = _replayGeneration;
                // A spawn is current while it belongs to this reset, the same level root and the
                // live, non-terminal attempt; otherwise the arriving actor is removed.
                bool Current() => generation == _replayGeneration && SharedLevel
                    && _rt.Session.IsClient && root.Alive()
                    && GameState.CurrentLevelRoot != null
                    && GameState.CurrentLevelRoot.Pointer == root.Pointer
                    && State(profile) is EncounterState live
                    && live.Epoch == key.Item1 && live.Attempt == key.Item2
                    && !live.Terminal;
                // Puts a current spawned actor under client control with its tree disabled; stale
                // spawns are removed.
                void Adopt(Monster actor)
                {
                    if (!actor.Alive())
                        return;
                    if (!Current())
                    {
                        ActorManager.Instance?.RemoveActor(actor.GetUniqueId());
                        return;
                    }
                    _rt.MonsterIndex.Invalidate();
                    _rt.MonsterClient.EnsureControlled(actorId);
                    actor.GetBehaviourTree()?.DisableBehavior(true);
                }
                Il2CppSystem.Action<Monster, SceneSettingDef.ActorSetting> ready =
                    Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<
                        Il2CppSystem.Action<Monster, SceneSettingDef.ActorSetting>>(
                        (Action<Monster, SceneSettingDef.ActorSetting>)((actor, _) =>
                        {
                            // A failed load marks the key failed only while the spawn is still
                            // current.
                            if (!actor.Alive())
                            {
                                if (Current())
                                    _replayFailed.Add(key);
                                Log.Warn($"[Encounter] replica load failed for {profile.Name}/{actorId}");
                                return;
                            }
                            if (Current())
                                _replayActors.Add(actor);
                            Adopt(actor);
                        }));
                Il2CppSystem.Action<Monster> spawned =
                    Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Monster>>(
                        (Action<Monster>)Adopt);
                Log.Info($"[Encounter] loading {profile.Name}/{actorId} replica for an already-completed save");
                PreloadTrees(root, setting);
                root.SpawMonsterAsync(setting, ready, spawned);
            }
        }

        // ---- stand-ins for enemies this save has already beaten ----

        private const float JoinerRetrySeconds = 10f;
        private const float StandInSettleSeconds = 3f;
        private float _settledAfter;
        private int _settleLevel = -1;
        /// <summary>
        /// (level, instance id) already handled, so MissingActor tries each one once;
        /// JoinerOnlyActor also skips these.
        /// </summary>
        private readonly HashSet<(int, int)> _standInTried = new HashSet<(int, int)>();
        /// <summary>
        /// JoinerOnlyActor tries each actor at most once per JoinerRetrySeconds.
        /// </summary>
        private readonly Dictionary<(int, int), float> _joinerRetryAt = new Dictionary<(int, int), float>();
        private readonly HashSet<(int, int)> _standInDefines = new HashSet<(int, int)>();
        private readonly Dictionary<int, (Monster, byte)> _joinerStandIns = new Dictionary<int, (Monster, byte)>();
        /// <summary>
        /// Static so the static IsUniqueStandIn checks can read them; RemoveUniqueStandIns clears
        /// them.
        /// </summary>
        private static readonly HashSet<nint> _uniqueStandInPointers = new HashSet<nint>();
        private static readonly HashSet<(int, int)> _uniqueStandInIds = new HashSet<(int, int)>();

        // Stand-ins wait until the arena has settled after a scene reset.
        private void SettleStandIns() => _settledAfter = UnityEngine.Time.realtimeSinceStartup + StandInSettleSeconds;

        public int StandInsLoaded;
        public int StandInsFailed;
        public int UniqueStandInsLoaded;
        public int UniqueStandInsFailed;
        private readonly List<Monster> _uniqueStandIns = new List<Monster>();
        public int UniqueDropsRefused;
        public int UniqueWritesSkipped;
        public int JoinerStandInsLoaded;
        public int JoinerStandInsFailed;
        public int JoinerStandInsRemoved;
        /// <summary>
        /// True only while CompleteLocal applies progress.
        /// </summary>
        public bool ApplyingProgress { get; private set; }

        public uint Subscription => _subscription;

        /// <summary>
        /// Connected, with monster sync turned on.
        /// </summary>
        private bool Active => _rt.Session.IsConnected && CoopConfig.SyncMonsters.Value;

        // Both players on the same level.
        private bool SharedLevel => Active
            && (_rt.Session.IsHost || _rt.Session.GetPeer(0)?.LastState?.LevelId == GameState.CurrentLevelId);
        /// <summary>
        /// True only while this class starts an intro itself, which lets the intro-trigger and
        /// timeline gates pass.
        /// </summary>
        private bool _authorizedGeneralPlay;
        /// <summary>
        /// Set by ResetGeneral; the next DiscoverBossCutscenes then scans the scene.
        /// </summary>
        private bool _discoverCutscenes = true;

        /// <summary>
        /// Groups by timeline id.
        /// </summary>
        private readonly Dictionary<int, CutsceneGroup> _cutscenes = new Dictionary<int, CutsceneGroup>();
        /// <summary>
        /// General holds by instance id, kept only while TickGeneral renews them.
        /// </summary>
        private readonly Dictionary<int, Hold> _generalHolds = new Dictionary<int, Hold>();
        /// <summary>
        /// Show-info managers of profile intros, by timeline id.
        /// </summary>
        private readonly Dictionary<int, SenseGame.BossShowInfoManager> _introManagers = new Dictionary<int, SenseGame.BossShowInfoManager>();
        /// <summary>
        /// Replicas hidden for a cutscene, by pointer, with their instance id.
        /// </summary>
        private readonly Dictionary<nint, (Monster, int)> _covered = new Dictionary<nint, (Monster, int)>();

        public int IntroNativeStarts;
        public int IntroDirectStarts;
        public int IntroNativeOverdue;
        public int IntroNativeRefused;
        public int IntroCurtainsCleared;
        public int IntroStaleTriggers;
        public int IntroReplicasHidden;   // Bosses hidden for a cutscene
        public int IntroReplicasShown;    // Bosses shown again afterwards
        /// <summary>
        /// (level, timeline) of NPC intros, which are fought privately.
        /// </summary>
        private readonly HashSet<(int Level, int Boss)> _privateIntros = new HashSet<(int, int)>();
        /// <summary>
        /// (level, timeline) already logged as unshared.
        /// </summary>
        private readonly HashSet<(int Level, int Timeline)> _unsharedReported = new HashSet<(int, int)>();
        /// <summary>
        /// Time of the pending curtain check; -1 when none is pending.
        /// </summary>
        private float _curtainCheckAt = -1f;
        private string _curtainWhy = "";

        // A boss the host's game has but this save already beat is loaded as a stand-in.
        public void MissingActor(int instanceId)
        {
            // Client only, on a shared level, and never for summon ids. Once StandInSettleSeconds
            // have passed on the level, each instance id is tried once, with profile actors left
            // out. Non-boss defines go to MissingUnique. A boss is loaded only when this save
            // records it dead; its define is noted for AllowReward, and the spawn is put under
            // client control with its tree disabled.
            if (!_rt.Session.IsClient || !SharedLevel || GameState.IsLoadingLevel)
                return;
            if (AILimitCoop.Net.SummonIds.IsBand(instanceId))
                return;
            int level = GameState.CurrentLevelId;
            float now = UnityEngine.Time.realtimeSinceStartup;
            // The first call on a new level starts the settle delay.
            if (level != _settleLevel)
            {
                _settleLevel = level;
                _settledAfter = now + StandInSettleSeconds;
            }
            if (now < _settledAfter)
                return;
            if (level <= 0 || !_standInTried.Add((level, instanceId)))
                return;
            if (BossEncounterProfile.ForActor(level, instanceId) != null)
                return;
            var root = GameState.CurrentLevelRoot;
            if (!root.Alive() || root.AllActorSettings == null)
                return;
            SceneSettingDef.ActorSetting setting = null;
            foreach (var candidate in root.AllActorSettings)
            {
                if (candidate != null && candidate._ActorInstanceID == instanceId)
                {
                    setting = candidate;
                    break;
                }
            }
            if (setting == null)
                return;
            int define = setting._ActorID;
            if (!IsBossDefine(define))
            {
                MissingUnique(root, setting, level, instanceId, define);
                return;
            }
            if (InteractiveManager.Instance?.GetActorStateModelByID(level, instanceId)?.IsDead != true)
                return;
            _standInDefines.Add((level, define));
            uint generation = _replayGeneration;
            bool Current() => generation == _replayGeneration && SharedLevel && _rt.Session.IsClient
                && root.Alive() && GameState.CurrentLevelRoot != null
                && GameState.CurrentLevelRoot.Pointer == root.Pointer;
            void Adopt(Monster actor)
            {
                if (!actor.Alive())
                    return;
                if (!Current())
                {
                    ActorManager.Instance?.RemoveActor(actor.GetUniqueId());
                    return;
                }
                _rt.MonsterIndex.Invalidate();
                _rt.MonsterClient.EnsureControlled(instanceId);
                actor.GetBehaviourTree()?.DisableBehavior(true);
            }
            var ready = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<
                Il2CppSystem.Action<Monster, SceneSettingDef.ActorSetting>>(
                (Action<Monster, SceneSettingDef.ActorSetting>)((actor, _) =>
                {
                    if (!actor.Alive())
                    {
                        StandInsFailed++;
                        Log.Warn($"[Encounter] stand-in boss {instanceId} (define {define}) failed to load");
                        return;
                    }
                    if (Current())
                    {
                        _replayActors.Add(actor);
                        StandInsLoaded++;
                    }
                    Adopt(actor);
                }));
            var spawned = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Monster>>(
                (Action<Monster>)Adopt);
            Log.Info($"[Encounter] loading boss {instanceId} (define {define}) as a stand-in: this save already beat it, the host's game has not");
            PreloadTrees(root, setting);
            root.SpawMonsterAsync(setting, ready, spawned);
        }

        public string DescribeUniqueStandIns()
            => $"uniqueStandIns(loaded={UniqueStandInsLoaded} failed={UniqueStandInsFailed} live={_uniqueStandIns.Count} dropsRefused={UniqueDropsRefused} writesSkipped={UniqueWritesSkipped} "
                + $"forJoiner={JoinerStandInsLoaded}/{JoinerStandInsFailed} joinerLive={_joinerStandIns.Count} joinerRemoved={JoinerStandInsRemoved})";

        /// <summary>
        /// Matches by pointer first, then by (current level, init instance id); empty sets give
        /// false at once.
        /// </summary>
        public static bool IsUniqueStandIn(Monster m)
        {
            if (m == null || _uniqueStandInPointers.Count == 0)
                return false;
            if (_uniqueStandInPointers.Contains(m.Pointer))
                return true;
            try
            {
                var info = m.GetActorInitInfo();
                return info != null && _uniqueStandInIds.Contains((GameState.CurrentLevelId, info.ActorInstanceID));
            }
            catch { return false; }
        }

        /// <summary>
        /// Matches a save record by its (level, id).
        /// </summary>
        public static bool IsUniqueStandInRecord(ArchiveDef.MonsterStateModel model)
        {
            if (model == null || _uniqueStandInIds.Count == 0)
                return false;
            try
            {
                return _uniqueStandInIds.Contains((model.LevelID, model.ID));
            }
            catch { return false; }
        }

        public void NoteUniqueDropRefused(Monster m)
        {
            UniqueDropsRefused++;
            Log.Info($"[Encounter] unique stand-in {GameState.MonsterInstanceId(m)} died: this save already has its reward, no drop");
        }

        public void NoteUniqueWriteSkipped(string what)
        {
            // Logs the first five skips, then every twentieth.
            if (++UniqueWritesSkipped <= 5 || UniqueWritesSkipped % 20 == 0)
                Log.Info($"[Encounter] skipped {what} for a unique stand-in: nothing about it is written to this save ({UniqueWritesSkipped} so far)");
        }

        private void MissingUnique(LevelRoot root, SceneSettingDef.ActorSetting setting, int level, int instanceId, int define)
        {
            if (!MonsterSyncClient.LocalOnlyApplies(level) || IsNpcDefine(define))
                return;
            var model = InteractiveManager.Instance?.GetActorStateModelByID(level, instanceId);
            if (model == null || !model.IsDead || model.CanRelive)
                return;
            uint generation = _replayGeneration;
            _uniqueStandInIds.Add((level, instanceId));
            bool Current() => generation == _replayGeneration && SharedLevel && _rt.Session.IsClient
                && root.Alive() && GameState.CurrentLevelRoot != null
                && GameState.CurrentLevelRoot.Pointer == root.Pointer;
            void Adopt(Monster actor)
            {
                if (!actor.Alive())
                    return;
                if (!Current())
                {
                    _uniqueStandInPointers.Remove(actor.Pointer);
                    ActorManager.Instance?.RemoveActor(actor.GetUniqueId());
                    return;
                }
                _uniqueStandInPointers.Add(actor.Pointer);
                if (GameState.IsNpc(actor))
                {
                    Log.Info($"[Encounter] unique stand-in {instanceId} turned out to be an NPC; removed (NPC fights stay private)");
                    _uniqueStandInPointers.Remove(actor.Pointer);
                    ActorManager.Instance?.RemoveActor(actor.GetUniqueId());
                    _rt.MonsterIndex.Invalidate();
                    return;
                }
                _rt.MonsterIndex.Invalidate();
                _rt.MonsterClient.EnsureControlled(instanceId);
                actor.GetBehaviourTree()?.DisableBehavior(true);
            }
            var ready = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<
                Il2CppSystem.Action<Monster, SceneSettingDef.ActorSetting>>(
                (Action<Monster, SceneSettingDef.ActorSetting>)((actor, _) =>
                {
                    if (!actor.Alive())
                    {
                        UniqueStandInsFailed++;
                        Log.Warn($"[Encounter] unique stand-in {instanceId} (define {define}) failed to load");
                        return;
                    }
                    if (Current())
                    {
                        _uniqueStandIns.Add(actor);
                        _uniqueStandInPointers.Add(actor.Pointer);
                        UniqueStandInsLoaded++;
                    }
                    Adopt(actor);
                }));
            var spawned = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Monster>>(
                (Action<Monster>)Adopt);
            Log.Info($"[Encounter] loading unique enemy {instanceId} (define {define}) as a stand-in: this save killed it, the host's game has not");
            PreloadTrees(root, setting);
            root.SpawMonsterAsync(setting, ready, spawned);
        }

        // The host loads an enemy its own save killed but a joiner's game still runs,
        // and hands its authority to that joiner.
        public void JoinerOnlyActor(int instanceId, byte joiner)
        {
            // Host side, with the same settle delay. It applies to an actor the host lacks, for a
            // joiner on this level, when the host's save records the actor dead and unable to
            // revive; bosses and NPCs are excluded. The loaded actor's authority is assigned to
            // the joiner, and Current also requires the joiner to still be on this level.
            if (!_rt.Session.IsHost || !Active || GameState.IsLoadingLevel || AILimitCoop.Net.SummonIds.IsBand(instanceId))
                return;
            int level = GameState.CurrentLevelId;
            if (level <= 0 || !MonsterSyncClient.LocalOnlyApplies(level))
                return;
            var peer = _rt.Session.GetPeer(joiner);
            if (peer == null || peer.LastState?.LevelId != level)
                return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (level != _settleLevel)
            {
                _settleLevel = level;
                _settledAfter = now + StandInSettleSeconds;
            }
            if (now < _settledAfter)
                return;
            if (_rt.MonsterIndex.Find(instanceId) != null || _joinerStandIns.ContainsKey(instanceId))
                return;
            if (_standInTried.Contains((level, instanceId)))
                return;
            if (_joinerRetryAt.TryGetValue((level, instanceId), out var retryAt) && now < retryAt)
                return;
            // The retry time is stamped before the lookups, so a missing setting also waits
            // JoinerRetrySeconds before the next try.
            _joinerRetryAt[(level, instanceId)] = now + JoinerRetrySeconds;
            var root = GameState.CurrentLevelRoot;
            if (!root.Alive() || root.AllActorSettings == null)
                return;
            SceneSettingDef.ActorSetting setting = null;
            foreach (var candidate in root.AllActorSettings)
            {
                if (candidate != null && candidate._ActorInstanceID == instanceId)
                {
                    setting = candidate;
                    break;
                }
            }
            if (setting == null)
                return;
            int define = setting._ActorID;
            if (IsBossDefine(define) || IsNpcDefine(define))
                return;
            var model = InteractiveManager.Instance?.GetActorStateModelByID(level, instanceId);
            if (model == null || !model.IsDead || model.CanRelive)
                return;
            // Marked as tried only once every check has passed.
            _standInTried.Add((level, instanceId));
            uint generation = _replayGeneration;
            _uniqueStandInIds.Add((level, instanceId));
            bool Current()
            {
                if (generation != _replayGeneration || !_rt.Session.IsHost || !root.Alive()
                    || GameState.CurrentLevelRoot == null || GameState.CurrentLevelRoot.Pointer != root.Pointer)
                    return false;
                var owner = _rt.Session.GetPeer(joiner);
                return owner != null && owner.LastState?.LevelId == level;
            }
            void Adopt(Monster actor)
            {
                if (!actor.Alive())
                    return;
                if (!Current())
                {
                    _uniqueStandInPointers.Remove(actor.Pointer);
                    _joinerStandIns.Remove(instanceId);
                    ActorManager.Instance?.RemoveActor(actor.GetUniqueId());
                    return;
                }
                _uniqueStandInPointers.Add(actor.Pointer);
                if (GameState.IsNpc(actor))
                {
                    Log.Info($"[Encounter] stand-in {instanceId} for peer {joiner} turned out to be an NPC; removed (NPC fights stay private)");
                    _uniqueStandInPointers.Remove(actor.Pointer);
                    _joinerStandIns.Remove(instanceId);
                    ActorManager.Instance?.RemoveActor(actor.GetUniqueId());
                    _rt.MonsterIndex.Invalidate();
                    return;
                }
                _rt.MonsterIndex.Invalidate();
                _rt.Authority.Assign(instanceId, joiner);
                _rt.MonsterClient.EnsureControlled(instanceId);
                actor.GetBehaviourTree()?.DisableBehavior(true);
            }
            var ready = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<
                Il2CppSystem.Action<Monster, SceneSettingDef.ActorSetting>>(
                (Action<Monster, SceneSettingDef.ActorSetting>)((actor, _) =>
                {
                    if (!actor.Alive())
                    {
                        JoinerStandInsFailed++;
                        Log.Warn($"[Encounter] stand-in {instanceId} (define {define}) for peer {joiner} failed to load");
                        return;
                    }
                    if (Current())
                    {
                        _uniqueStandIns.Add(actor);
                        _uniqueStandInPointers.Add(actor.Pointer);
                        _joinerStandIns[instanceId] = (actor, joiner);
                        JoinerStandInsLoaded++;
                    }
                    Adopt(actor);
                }));
            var spawned = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Monster>>(
                (Action<Monster>)Adopt);
            Log.Info($"[Encounter] loading unique enemy {instanceId} (define {define}) as a stand-in for peer {joiner}: this save killed it, theirs has not");
            PreloadTrees(root, setting);
            root.SpawMonsterAsync(setting, ready, spawned);
        }

        public bool JoinerStandInGone(int instanceId)
        {
            if (!_joinerStandIns.TryGetValue(instanceId, out var entry))
                return false;
            _joinerStandIns.Remove(instanceId);
            var actor = entry.Item1;
            if (actor.Alive())
            {
                _uniqueStandIns.Remove(actor);
                _uniqueStandInPointers.Remove(actor.Pointer);
                try { ActorManager.Instance?.RemoveActor(actor.GetUniqueId()); } catch { }
            }
            _uniqueStandInIds.Remove((GameState.CurrentLevelId, instanceId));
            _rt.MonsterIndex.Invalidate();
            JoinerStandInsRemoved++;
            Log.Info($"[Encounter] stand-in {instanceId} for peer {entry.Item2} removed: that player's game no longer runs it");
            return true;
        }

        private void RemoveUniqueStandIns()
        {
            foreach (var actor in _uniqueStandIns)
                if (actor.Alive())
                {
                    try { ActorManager.Instance?.RemoveActor(actor.GetUniqueId()); } catch { }
                }
            _uniqueStandIns.Clear();
            _uniqueStandInPointers.Clear();
            _uniqueStandInIds.Clear();
            _joinerStandIns.Clear();
        }

        /// <summary>
        /// Exceptions are only logged, and the caller goes on to spawn.
        /// </summary>
        private static void PreloadTrees(LevelRoot root, SceneSettingDef.ActorSetting setting)
        {
            try
            {
                root.PreloadMonsterBehaviorTree(setting);
            }
            catch (Exception e)
            {
                Log.Warn("[Encounter] preloading a replica's behaviour trees failed: " + e.Message);
            }
        }

        /// <summary>
        /// An NPC when the config marks it NPCMonster or gives it the NPC type; unknown defines and
        /// errors give false.
        /// </summary>
        private static bool IsNpcDefine(int define)
        {
            try
            {
                var monsters = GlobalConfig.ConfigData?._MonsterByID;
                if (monsters == null || !monsters.ContainsKey(define))
                    return false;
                var def = monsters[define];
                return def != null && (def.NPCMonster || def.MyActorType == GameDef.ActorType.NPC);
            }
            catch { return false; }
        }

        /// <summary>
        /// Boss or MiniBoss per the config; unknown defines and errors give false.
        /// </summary>
        private static bool IsBossDefine(int define)
        {
            try
            {
                var monsters = GlobalConfig.ConfigData?._MonsterByID;
                if (monsters == null || !monsters.ContainsKey(define))
                    return false;
                var type = monsters[define]?.MyActorType;
                return type == GameDef.ActorType.Boss || type == GameDef.ActorType.MiniBoss;
            }
            catch { return false; }
        }

        private void RemoveReplayActors()
        {
            _replayGeneration++;
            _replayPending.Clear();
            _replayFailed.Clear();
            _standInTried.Clear();
            _joinerRetryAt.Clear();
            foreach (var actor in _replayActors)
            {
                if (!actor.Alive())
                    continue;
                var profile = BossEncounterProfile.For(actor);
                EventDispatcher.TriggerEvent(GameEvent.Bosshp, actor.Cast<IActor>(), false);
                EventDispatcher.TriggerEvent(GameEvent.MonsterHpObjAction, false, actor.GetUniqueId());
                if (profile != null && _cameraActive.Contains((profile.Level, profile.Boss, actor._Define.ID)))
                    EventDispatcher.TriggerEvent(GameEvent.BossCameraEvent, actor, true);
                ActorManager.Instance?.RemoveActor(actor.GetUniqueId());
            }
            _replayActors.Clear();
            RemoveUniqueStandIns();
            _rt.MonsterIndex.Invalidate();
        }

        // Ready is earned by this player reaching the end of the cutscene.
        private AILimitCoop.Net.SetupVerdict SetupState(Local l, EncounterState s, float now)
        {
            // The cutscene counts as over 0.5 s after it ended (or when none started), once the
            // player exists, no level is loading, and the player's state name contains neither
            // Show nor TimeLine. BossCutscenePolicy.PhaseSetup combines that with, for each actor,
            // whether it is present, recorded dead, part of a save that had beaten the boss, or a
            // failed replay load.
            bool cutsceneOver = GameState.LocalPlayer != null && !GameState.IsLoadingLevel
                && now - l.EndedAt >= 0.5f && (!l.Started || l.Ended);
            if (cutsceneOver)
            {
                var stateName = GameState.SafeStateName(GameState.LocalPlayer);
                cutsceneOver = !stateName.Contains("Show") && !stateName.Contains("TimeLine");
            }

            var p = l.Profile;
            var im = InteractiveManager.Instance;
            return AILimitCoop.Net.BossCutscenePolicy.PhaseSetup(cutsceneOver, p.Phases, p.PhaseIndex(s.Phase), i =>
                AILimitCoop.Net.BossCutscenePolicy.PhaseActor(p.Actor(p.Defines[i]) != null,
                    im?.GetActorStateModelByID(p.Level, p.Actors[i])?.IsDead == true,
                    l.CompletedOnEntry,
                    _replayFailed.Contains((s.Epoch, s.Attempt, p.Actors[i]))));
        }

        // A boss the player can neither see nor spawn leaves this player out of the fight.
        private void FailSetup(Local l, EncounterState s)
        {
            // Sent once per cycle; the flag resets when the stamp changes.
            if (l.SetupFailed)
                return;
            l.SetupFailed = true;
            SendReport(s, EncounterReportKind.Failed);
            _rt.UI.Notify("This boss couldn't load in your game, so you're not part of this fight.");
            Log.Warn($"[Encounter] {l.Profile.Name}: phase {s.Phase} actors cannot be loaded locally; leaving boss setup");
        }

        private void HidePreviousPhases(Local l, EncounterState s)
        {
            // Runs once per new phase index: every live actor of an earlier phase gets HP 0, is
            // hidden, and has its bar and any open camera closed.
            int current = l.Profile.PhaseIndex(s.Phase);
            if (l.HiddenPhase >= current)
                return;
            l.HiddenPhase = current;
            for (int i = 0; i < l.Profile.Actors.Length; i++)
            {
                if (l.Profile.Phases[i] >= current)
                    continue;
                var m = l.Profile.Actor(l.Profile.Defines[i]);
                if (!m.Alive())
                    continue;
                m._ActorModel.HP.Value = 0f;
                m.Hide(false);
                EventDispatcher.TriggerEvent(GameEvent.Bosshp, m.Cast<IActor>(), false);
                if (_cameraActive.Contains((s.Level, s.Boss, m._Define.ID)))
                    EventDispatcher.TriggerEvent(GameEvent.BossCameraEvent, m, true);
            }
            Log.Info($"[Encounter] {l.Profile.Name}: phase {s.Phase} replaced earlier replica actors");
        }

        private void ApplyCombat(Local l, EncounterState s)
        {
            // Client combat presentation: the host's variant bit is copied onto the action group.
            // With explicit presentation, the first tick for this actor also closes the earlier
            // phases' actors and opens its own bar, its HP object and, if not already open, its
            // camera.
            var m = l.Profile.Actor(s.Phase);
            if (!m.Alive())
                return;
            // The host's variant bit is authoritative in combat.
            if (GameState.SafeHp(m) > 0 && m.GetCurrentActionGroup()?.TryCast<Monster1203NormalActionGroup>() is { } a
                && a._ModleChange2 != (s.Variant != 0))
                a._ModleChange2 = s.Variant != 0;
            if (!l.Profile.ExplicitPresentation || !l.Bars.Add(m.Pointer))
                return;

            // Close lower phases exactly once.
            int cur = l.Profile.PhaseIndex(s.Phase);
            for (int i = 0; i < l.Profile.Actors.Length; i++)
            {
                if (l.Profile.Phases[i] >= cur)
                    continue;
                var old = l.Profile.Actor(l.Profile.Defines[i]);
                if (!old.Alive())
                    continue;
                old._ActorModel.HP.Value = 0f;
                old.Hide(false);
                EventDispatcher.TriggerEvent(GameEvent.Bosshp, old.Cast<IActor>(), false);
                if (_cameraActive.Contains((s.Level, s.Boss, old._Define.ID)))
                    EventDispatcher.TriggerEvent(GameEvent.BossCameraEvent, old, true);
            }

            EventDispatcher.TriggerEvent(GameEvent.Bosshp, m.Cast<IActor>(), true);
            EventDispatcher.TriggerEvent(GameEvent.MonsterHpObjAction, true, m.GetUniqueId());
            if (!_cameraActive.Contains((s.Level, s.Boss, m._Define.ID)))
                EventDispatcher.TriggerEvent(GameEvent.BossCameraEvent, m, false);
        }
    }
}
