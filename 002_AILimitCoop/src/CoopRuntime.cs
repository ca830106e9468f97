/*
 * Runs the co-op layer from the game's per-frame hooks. One runtime object owns the network
 * session and every sync component, and its constructor wires their callbacks to each other. Each
 * Update then ticks them in a fixed order. While no level is active, it only keeps the connection
 * polled and may press through the title screen. Once a level is tracked, it samples the local
 * player, sends that state when it changes or a short interval passes, and drives the monster,
 * boss, effect and roguelike sync objects. Game hooks call in on scene loads, game start and
 * close, and monster resets to drop per-level caches. Failures in Update, OnGUI or menu input
 * close the menu, release input focus and are logged with a burst limit.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Unity.IL2CPP.UnityEngine;
using AILimitCoop.Game;
using AILimitCoop.Net;
using UnityEngine.InputSystem;
using AILimitCoop.UI;
using AILimitCoop.Util;

namespace AILimitCoop
{
    /// <summary>
    /// Single shared runtime: patches and the static helpers reach it through Instance, and every
    /// sync component is built by its private constructor.
    /// </summary>
    public sealed class CoopRuntime
    {
        public static CoopRuntime Instance { get; private set; }
        /// <summary>
        /// Sets Instance before handing it to HitRelay, PvpCombat and PvpFinishers, so those static
        /// helpers and the patches see the same object; calling it again replaces the instance and
        /// re-attaches them.
        /// </summary>
        public static void Create()
        {
            Instance = new CoopRuntime();
            HitRelay.Runtime = Instance;
            PvpCombat.Attach(Instance);
            PvpFinishers.Attach(Instance);
        }

        /// <summary>
        /// Created first in the constructor, because every component below takes either this
        /// session or the runtime that exposes it.
        /// </summary>
        public readonly AILimitCoop.Net.Session Session;
        public readonly RemotePlayerManager Ghosts;
        public readonly MonsterSyncHost MonsterHost;
        public readonly MonsterSyncClient MonsterClient;
        public readonly MonsterFxSync EnemyFx;
        public readonly PlayerFxSync PlayerFx;
        public readonly PlayerProjectileSync PlayerShots;
        public readonly PlayerWorldFxSync PlayerWorldFx;
        public readonly RogueLayoutSync RogueLayout;
        public readonly BossWakeAssist BossWake;
        public readonly RogueTrialSync RogueTrial;
        public readonly RogueStageSync RogueStage;
        public readonly RoomClearSync RoomClear;
        public readonly SummonSync Summons;
        public readonly GuardianFightSync Guardians;
        public readonly WeakPointSync WeakPoints;
        public readonly MonsterAuthority Authority;
        public readonly EnemyHealthScaling HealthScaling;
        public readonly AILimitCoop.UI.CoopUI UI;
        public readonly MenuInputFocus MenuFocus;
        public readonly ControllerMenu Pad;
        public readonly BossRewardSync Rewards;
        public readonly BossProgressMirror Progress;
        public readonly PartyLife Life;
        /// <summary>
        /// The only component field that is not readonly, and Update ticks it through a null check,
        /// so it can be reassigned or cleared without stopping the frame loop.
        /// </summary>
        public BossMusicTracker Music;
        public readonly MonsterThreat Threat;
        public readonly TeammateTriggers Triggers;
        public readonly SharedWorld World;
        public readonly BossEncounterSync Encounters;
        public readonly BossPresentationSync Presentation;
        public readonly CutsceneSpacing Spacing;
        public readonly BossShowRelay BossShows;
        public readonly PingMarkers Pings;
        public readonly RogueAbilitySync Abilities;
        public readonly PhotoPoseSync PhotoPoses;
        public readonly AILimitCoop.Dev.DevCommands Dev;
        /// <summary>
        /// These three are built by field initialisers, so they already exist when the constructor
        /// hands MonsterIndex to the monster client.
        /// </summary>
        public readonly LocalPlayerSampler Sampler = new LocalPlayerSampler();
        public readonly MonsterIndex MonsterIndex = new MonsterIndex();
        public readonly DefenseWatch Defense = new DefenseWatch();
        /// <summary>
        /// Edge detector shared by every key handler, so one press is seen by whichever handler
        /// asks for it.
        /// </summary>
        readonly KeyEdge _keys = new KeyEdge();
        /// <summary>
        /// -1 means no level is tracked; game start, game close and the inactive branch of Update
        /// reset it so the next TrackLevel sees a change and notifies every component.
        /// </summary>
        global::System.Int32 _levelId = -1;
        public global::System.Int32 LevelId => _levelId;
        public global::System.Boolean Loading => _loading;
        global::System.Boolean _loading;
        /// <summary>
        /// Earliest realtime at which SendState may build another state message.
        /// </summary>
        global::System.Single _nextStateSend;
        global::System.Single _nextEquipCheck;
        /// <summary>
        /// Last equipment sent; _equipSent is cleared on peer join and session start so the next
        /// check resends even unchanged gear.
        /// </summary>
        PlayerEquipMsg _lastEquip;
        global::System.Boolean _equipSent;
        public global::System.String LastError { get; private set; } = "";

        // Time and count of the latest errors, so a burst of failures logs at most three times.
        global::System.Single _lastErrorAt;
        global::System.Int32  _errorBurst;
        /// <summary>
        /// Local-only test ghost and its made-up peer, driven by UpdateFakeGhost from samples of
        /// the local player.
        /// </summary>
        RemotePlayer _fakeGhost;
        Peer _fakePeer;
        readonly AILimitCoop.Net.PlayerStateMsg _fakeState = new AILimitCoop.Net.PlayerStateMsg();
        global::System.Single _nextFakeSend;
        readonly SessionPerformance _performance = new SessionPerformance();

        /// <summary>
        /// Public so the UI can toggle it; forced false whenever an error path calls
        /// ReleaseMenuOnError.
        /// </summary>
        public global::System.Boolean MenuVisible;
        global::System.Boolean _firstGui = true;
        /// <summary>
        /// Role captured when a session starts, so the end notice is worded by the role held when
        /// the session began.
        /// </summary>
        global::System.Boolean _hostedLast;
        readonly LeaveConfirm _leaveConfirm = new LeaveConfirm();
        /// <summary>
        /// Update call count; only the first three calls write trace lines, and overlay creation
        /// waits until the second.
        /// </summary>
        global::System.Int32 _frames;
        /// <summary>
        /// Overlay creation attempts and the time the next one may run, capped in EnsureHost.
        /// </summary>
        global::System.Int32 _hostAttempts;
        global::System.Single _nextHostAttempt;
        global::System.Int32 _guiCalls;

        /// <summary>
        /// Construction order matters: each component is created before any later one or delegate
        /// that receives it, and the callbacks are subscribed only after every component they touch
        /// exists.
        /// </summary>
        CoopRuntime()
        {
            Log.Trace("runtime ctor: begin");
            // The ban file lives in the BepInEx config folder and carries the instance profile's
            // suffix, so each profile keeps its own list.
            Session = new AILimitCoop.Net.Session(new SteamBanList(Path.Combine(Paths.ConfigPath, "com.ailimit.coop.bans" + InstanceProfile.FileSuffix + ".json")));
            Session.Diagnostics.SummaryInterval = CoopConfig.NetworkDiagnosticsInterval.Value;
            Ghosts = new RemotePlayerManager(Session);
            Authority = new MonsterAuthority(Session);
            HealthScaling = new EnemyHealthScaling(Session, Authority);
            MonsterHost = new MonsterSyncHost(Session, Authority, HealthScaling);
            MonsterClient = new MonsterSyncClient(Session, Authority, HealthScaling, MonsterIndex);
            EnemyFx = new MonsterFxSync(this);
            PlayerFx = new PlayerFxSync(this);
            PlayerShots = new PlayerProjectileSync(this);
            PlayerWorldFx = new PlayerWorldFxSync(this);
            RogueLayout = new RogueLayoutSync(this);
            // Lets the session decide whether a peer's level and build differ from this game's, by
            // comparing against the current level and the layout build this game made for it.
            Session.SeparateBuild = (level, build) =>
            {
                var local = GameState.CurrentLevelId;
                return RogueLayoutSync.Separate(level, build, local, RogueLayout.BuildOf(local));
            };
            BossWake = new BossWakeAssist(this);
            RogueTrial = new RogueTrialSync(this);
            RogueStage = new RogueStageSync(this);
            RoomClear = new RoomClearSync(this);
            Summons = new SummonSync(this);
            // Method group taken from Summons, which must already be constructed here.
            Authority.PinToOwner = Summons.HelperOwnerOf;
            Guardians = new GuardianFightSync(this);
            WeakPoints = new WeakPointSync(this);
            Log.Trace("runtime ctor: sync objects");
            UI = new global::AILimitCoop.UI.CoopUI(this);
            MenuFocus = new MenuInputFocus(this);
            Pad = new ControllerMenu(this);
            Rewards = new BossRewardSync(this);
            Progress = new BossProgressMirror(this);
            Life = new PartyLife(this);
            Threat = new MonsterThreat(this);
            Triggers = new TeammateTriggers(this);
            World = new SharedWorld(this);
            Encounters = new BossEncounterSync(this);
            Presentation = new BossPresentationSync(this);
            Spacing = new CutsceneSpacing(this);
            BossShows = new BossShowRelay(this);
            Pings = new PingMarkers(this);
            Abilities = new RogueAbilitySync(this);
            PhotoPoses = new PhotoPoseSync(this);
            Music = new BossMusicTracker(this);
            MonsterClient.ActivationTarget = Threat.RecoveryTarget;
            MonsterClient.JoinerOnlyActor = Encounters.JoinerOnlyActor;
            MonsterClient.JoinerOnlyGone = Encounters.JoinerStandInGone;
            Dev = new global::AILimitCoop.Dev.DevCommands(this);
            Log.Trace("runtime ctor: ui/dev");
            MenuVisible = CoopConfig.ShowMenuOnStart.Value;
            // Runs after the session exists, since it configures Session.Conditioner.
            ConfigureNetworkConditions();
            Session.OnMonsterHit += HitRelay.ApplyMonsterHit;
            Session.OnGhostHit += HitRelay.ReceiveGhostHit;
            Session.OnGhostHitResult += HitRelay.ApplyGhostHitResult;
            // Clearing _equipSent makes the next once-per-second equipment check send even
            // unchanged gear, so the newcomer receives it.
            Session.OnPeerJoined += p => { _equipSent = false; UI.Notify(p.Name + " joined the party", $"{p} joined", 6.0f); };
            // A planned departure is not news.
            Session.OnPeerLeft  += p => { if (!Session.Ending) UI.Notify(p.Name + " left the party", $"{p} left", 6.0f); };
            // Drops the departed peer's hit bookkeeping by id.
            Session.OnPeerLeft  += p => { HitRelay.ForgetPeer(p.Id); };
            // Forgets the peer's apart state so a later WatchBuilds does not treat it as still
            // apart.
            Session.OnPeerLeft  += p => { _apartPeers.Remove(p.Id); };
            Session.OnChat      += (p, text) => UI.ReceiveChat(p, text);
            // Resets per-session flags and records the role before telling the player whether they
            // are hosting or joining.
            Session.OnSessionStarted += () =>
            {
                _equipSent = false;
                HitRelay.ClientSideHitsObserved = false;
                _hostedLast = Session.IsHost;
                UI.Notify(Session.IsHost ? "You're hosting. Friends can join now." : "Joining the host...");
            };
            // Described once and exchanged with peers; a mismatch only produces a notice, not a
            // refusal.
            Session.LocalGameBuild = GameBuildId.Describe();
            Log.Info("[Coop] game build " + Session.LocalGameBuild);
            Session.OnGameBuildMismatch += (theirs, ours) =>
                UI.Notify("Players have different game versions; some effects may not show.",
                          "[Coop] game build mismatch: theirs " + theirs + ", ours " + ours);
            // Clears hit caches, PvP state, apart peers and chat; EndedNotice can return null, in
            // which case no notice is shown.
            Session.OnSessionEnded += reason =>
            {
                HitRelay.ClearCaches();
                PvpArena.OnSessionEnded();
                _apartPeers.Clear();
                UI.ClearChat();
                var text = SessionText.EndedNotice(reason, _hostedLast);
                if (text != null) UI.Notify(text, "[Session] ended: " + reason);
            };
        }

        /// <summary>
        /// Developer-only network simulation, active only when the AILIMITCOOP_NETSIM variable is
        /// set and dev commands are enabled. The value is split on commas and each part is parsed
        /// as an invariant float. A missing or unparsable part becomes 0: "0.1,x" gives 0.1, 0 and
        /// 0. The fourth argument is passed through as written.
        /// </summary>
        void ConfigureNetworkConditions()
        {
            var text = Environment.GetEnvironmentVariable("AILIMITCOOP_NETSIM");
            if (string.IsNullOrWhiteSpace(text) || !CoopConfig.DevCommands.Value) return;
            var parts = text.Split(',');
            float Part(Int32 i)
                => i < parts.Length && float.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0f;
            Session.Conditioner.Configure(Part(0), Part(1), Part(2), 20928);
            Log.Warn("[Coop] developer network conditions active: " + Session.Conditioner.Diagnostics);
        }

        /// <summary>True while a level is loaded and the player has control.</summary>
        public Boolean GameActive { get; private set; }
        /// <summary>
        /// True once the overlay host object exists; EnsureHost tries to create it.
        /// </summary>
        public Boolean OverlayAvailable => OverlayHost.IsAlive;

        /// <summary>
        /// Creates the overlay host at most three times, at least five seconds apart, and only when
        /// the overlay is enabled. For example, a failed try at 1.2 s allows the next at 6.2 s or
        /// later and a third at 11.2 s or later; after that it stops trying.
        /// </summary>
        void EnsureHost(Single now)
        {
            if (OverlayHost.IsAlive) return;
            if (!CoopConfig.EnableOverlay.Value) return;
            if (now < _nextHostAttempt || _hostAttempts >= 3) return;
            _hostAttempts++;
            _nextHostAttempt = now + 5f;
            Log.Trace("host: creating");
            if (OverlayHost.TryCreate()) Log.Trace("host: ready");
            else Log.Trace("host: failed");
        }

        /// <summary>
        /// Ids of peers currently known to have built this level differently; WatchBuilds logs and
        /// notifies only when a peer enters or leaves this set.
        /// </summary>
        readonly HashSet<Byte> _apartPeers = new HashSet<Byte>();
        /// <summary>
        /// -1 means the settle timer for auto-start has not started.
        /// </summary>
        Single _autoStartAt = -1f;

        /// <summary>
        /// Per-frame driver. Input, overlay, Steam and network work run every frame, even on the
        /// title screen. Level-bound sync runs only while the game is active and a session or the
        /// fake ghost exists. Each stage is timed by _performance. Any exception aborts the rest of
        /// the frame, closes the menu and is reported, while the finally block always ends the
        /// timing.
        /// </summary>
        public void Update()
        {
            // Deep tracing covers the first three calls, frames 0 to 2, before the counter is
            // incremented.
            Boolean deep = _frames < 3;
            if (deep) Log.Trace($"Update {_frames} begin");
            // Unscaled real time, so pauses and time scaling in the game do not stall the timers
            // kept here.
            var now = UnityEngine.Time.realtimeSinceStartup;
            _frames++;
            _performance.Begin(this, now);
            try
            {
                if (_frames == 1) Log.Info("[Coop] first Update");
                AttackDefenseCapture.ResetScopes();
                // Waits one frame before trying to create the overlay host.
                if (_frames > 1) EnsureHost(now);
                GhostRegistry.Prune(UnityEngine.Time.frameCount, now);
                if (deep) Log.Trace("Update: keys");
                // Keys are only read while the game window has focus, matching the game's own
                // rule.
                if (KeyEdge.GameHasFocus()) HandleKeys();

                // A simulated controller lets the pad menu tick without window focus.
                if (KeyEdge.GameHasFocus() || ControllerMenu.Simulated != null) Pad.Tick(now);
                PhotoBridge.Tick();
                // Photo pose failures are logged at debug level and do not abort the rest of the
                // frame.
                try { PhotoPoses.Tick(now); }
                catch (Exception e) { Log.Debug("[Photo] pose sync: " + e.Message); }
                MenuFocus.Tick();
                SteamPresence.Tick(now, MenuVisible);
                // These delegates are installed lazily, only while still null, so later frames
                // leave them alone.
                if (SteamLobby.IsBlocked == null) SteamLobby.IsBlocked = Session.SteamBans.Contains;
                // With AskBeforeJoin on, a non-zero Steam id needs approval unless it is a friend,
                // and id 0 follows SteamLobby.AskDirect. The join-request handler is subscribed
                // inside the same one-time block, so it is added once.
                if (Session.NeedsApproval == null)
                {
                    Session.NeedsApproval = id => CoopConfig.AskBeforeJoin.Value
                        && (id != 0 ? !SteamPresence.IsFriend(id) : SteamLobby.AskDirect);
                    Session.OnJoinRequest += request =>
                        UI.Notify("Someone wants to join. Open the party menu (" + CoopUI.MenuOpenHint() + ") to answer.");
                }
                SteamLobby.Tick(now, Session, CoopConfig.PublicGame.Value,
                                CoopConfig.Difficulty.Value.ToString(), LobbyDetailsNow(now), JoinSteamFriend);
                if (deep) Log.Trace("Update: dev poll");
                Dev.Poll(now);
                if (deep) Log.Trace("Update: session poll");
                // Tracks the level before polling, so the level id is current when this frame's
                // messages are handled.
                if (GameActive) TrackLevel();
                _performance.Mark(CoopWork.Input);
                Session.Poll();
                Session.RefreshBuilds();
                WatchBuilds();
                _performance.Mark(CoopWork.Network);
                CoopMenuPause.Tick(this);
                Life.Tick(now);
                ChestInteractionSafety.Tick(GameActive && !Loading && Session.IsConnected);
                HolidayItems.Tick(now, this);
                AllySpells.Tick(now, this);
                PvpArena.Tick(now);
                _performance.Mark(CoopWork.Life);

                // Without an active game, the level id and loading flag are forced to "none" and
                // "loading", and only state sending runs, so the connection stays alive.
                if (!GameActive)
                {
                    _levelId = -1;
                    _loading = true;
                    AutoContinueTick(now);
                    // Keep the connection alive and still receive (the host may
                    // be loading its save while we sit on the title screen).
                    SendState(now);
                    if (deep) Log.Trace("Update end (inactive)");
                    return; // never touch the game while no level is loaded
                }
                // Runs again after the network and life ticks; it does nothing more unless the
                // level id or loading flag changed since.
                TrackLevel();
                AutoStart(now);
                // Pumped only while a level is active, since the inactive branch returned earlier.
                PumpFrameAction(now);
                // Runs before the session check, so the fake ghost works without any session.
                UpdateFakeGhost(now);

                // With no session and no fake ghost, there is nothing to sync; returning here
                // still runs the finally block.
                if (!Session.IsActive && _fakeGhost == null) return;

                // Rebinds every frame so sampling follows the current local player object.
                Sampler.Bind(GameState.LocalPlayer);
                SendState(now);
                _performance.Mark(CoopWork.LocalState);
                World.Tick(now);
                Encounters.Tick(now);
                BossWake.Tick(now);
                Presentation.Tick(now);
                Music?.Tick(now);
                Spacing.Tick(now);
                // Passes -1 as the level while loading.
                LiftCars.Tick(now, _loading ? -1 : _levelId);
                Ghosts.Update(now, _levelId, _loading);
                _performance.Mark(CoopWork.Ghosts);
                MonsterHost.Tick(now, _levelId, _loading);
                _performance.Mark(CoopWork.MonsterSend);
                MonsterClient.Update(now, _levelId);
                Summons.Tick(now);
                HelperRules.Refresh(now, false);
                Guardians.Tick(now);
                WeakPoints.Tick(now);
                BossShows.Tick(now);
                EnemyFx.Tick(now);
                // One frame number is shared by the defense record and the hit timeline, so both
                // refer to the same frame.
                var frame = UnityEngine.Time.frameCount;
                Defense.Record(frame, now, MonsterClient, HitRelay.PendingAttackers,
                               PvpCombat.Duelists(Ghosts));
                HitRelay.TickTimeline(frame, now);
                PvpCombat.Tick(now);
                PvpFinishers.Tick(now);
                _performance.Mark(CoopWork.MonsterReceive);
                Threat.Tick(now);
                Triggers.Tick(now);
                _performance.Mark(CoopWork.Threat);
                Rewards.Tick();
                Progress.Tick();
                _performance.Mark(CoopWork.Rewards);
                PlayerFx.Tick();
                PlayerShots.Tick(now);
                PlayerWorldFx.Tick(now);
                _performance.Mark(CoopWork.PlayerFx);
                // These three read the clock afresh rather than using now.
                RoomClear.Tick(UnityEngine.Time.realtimeSinceStartup);
                RogueLayout.Tick(UnityEngine.Time.realtimeSinceStartup);
                RogueStage.Tick(UnityEngine.Time.realtimeSinceStartup);
                _performance.Mark(CoopWork.Rogue);
            }
            catch (Exception ex)
            {
                // Closes the menu and chat first, so a failing frame does not leave game input
                // captured.
                ReleaseMenuOnError();
                ReportError("Update", ex);
            }
            finally
            {
                _performance.End(this, now);
            }
        }

        /// <summary>
        /// Draws the overlay when it is enabled; the first three passes are traced.
        /// </summary>
        public void OnGUI()
        {
            if (!CoopConfig.EnableOverlay.Value) return;
            var deep = _guiCalls < 3;
            _guiCalls++;
            if (deep) Log.Trace($"OnGUI {_guiCalls} begin");
            var guiClock = _performance.BeginMenu();
            try
            {
                if (_firstGui) { _firstGui = false; Log.Info("[Coop] first OnGUI"); }
                // Read before Draw, so AfterGui gets whether the menu or chat was open when this
                // pass began, even if Draw changes it.
                var wantsInput = MenuVisible || UI.ChatOpen;
                UI.Draw(deep);
                MenuFocus.AfterGui(wantsInput);
            }
            catch (Exception ex)
            {
                ReleaseMenuOnError();
                ReportError("OnGUI", ex);
            }
            finally
            {
                _performance.EndMenu(guiClock);
            }
            if (deep) Log.Trace($"OnGUI {_guiCalls} end");
        }

        /// <summary>
        /// LastError always holds the newest failure. The burst count resets only after more than
        /// five seconds without an error, and each error restarts that window. Errors at 10, 11, 12
        /// and 13 s log the first three only; one at 19 s, six seconds later, resets the count and
        /// logs again. A steady error every second never logs past the third.
        /// </summary>
        void ReportError(String where, Exception ex)
        {
            var now = UnityEngine.Time.realtimeSinceStartup;
            LastError = $"{where}: {ex.GetType().Name}: {ex.Message}";
            if (now - _lastErrorAt > 5f) _errorBurst = 0;
            _lastErrorAt = now;
            if (++_errorBurst <= 3) Log.Error("[Coop] " + where, ex);
        }

        /// <summary>
        /// Menu and chat keys come first; once chat is open, the rest are typed text.
        /// </summary>
        void HandleKeys()
        {
            HandleMenuKey();
            HandleChatKey();
            if (UI.ChatOpen) return; // typing into chat

            // Checked on key-handling frames, with the one-shot guard inside.
            TrySteamLaunchJoin();

            // All four keys are read before the binding check, so KeyEdge sees them this frame
            // even when nothing acts on them.
            var host = _keys.Pressed(CoopConfig.HostKey.Value);
            var join = _keys.Pressed(CoopConfig.JoinKey.Value);
            var leave = _keys.Pressed(CoopConfig.LeaveKey.Value);
            var ping = _keys.Pressed(CoopConfig.PingKey.Value);
            if (UI.BindingKey) return; // Don't do anything else while binding keys, to avoid triggering them by accident.
            if (host) HostSession();
            if (join) JoinSession(CoopConfig.JoinAddress.Value);
            if (leave) LeaveKeyPressed();
            // Pings are ignored while the menu or photo mode is showing.
            if (ping && !MenuVisible && !PhotoBridge.Active) Pings.Pressed();
            // F9 only steers the camera while watching someone else.
            if (Life.IsSpectating && _keys.Pressed(KeyCode.F9)) Life.CycleTarget(false);
        }

        // Leaving a session is easy to do by accident: one press asks for a
        // confirmation. The button on the menu still leaves immediately.
        void LeaveKeyPressed()
        {
            // Outside a session there is nothing to confirm. LeaveSession then shows the "not in a
            // session" notice and still blocks auto-start.
            if (!Session.IsActive) { _leaveConfirm.Reset(); LeaveSession(); return; }
            // LeaveConfirm decides whether this press completes the pair; if not, the prompt below
            // names the key to press again.
            if (_leaveConfirm.Press(UnityEngine.Time.realtimeSinceStartup)) { LeaveSession(); return; }
            var key = CoopConfig.LeaveKey.Value.ToString().ToUpperInvariant();
            UI.Notify(Session.IsHost
                          ? "Press " + key + " again to end the session"
                          : "Press " + key + " again to leave the session",
                      "leave key pressed once (waiting for the second press)", 3f);
        }

        /// <summary>Keep a freshly rebound key from acting this frame.</summary>
        public void KeyBound(KeyCode key) => _keys.Pressed(key);

        /// <summary>
        /// Pressed is evaluated first, so the key's edge is consumed even when chat or key binding
        /// blocks the toggle.
        /// </summary>
        void HandleMenuKey()
        {
            if (!_keys.Pressed(CoopConfig.ToggleMenuKey.Value) || UI.ChatOpen || UI.BindingKey) return;
            // While in the camera mode the menu key backs out of it, never the
            // menu itself.
            if (PhotoBridge.Active) { PhotoBridge.Exit("menu key"); return; }
            // Called both from BeforeInputUpdate and from HandleKeys in Update.
            MenuVisible = !MenuVisible;
        }

        /// <summary>
        /// TickChat gets the held state on every call; a press opens chat only when no menu, photo
        /// mode, key binding or open chat is in the way.
        /// </summary>
        void HandleChatKey()
        {
            var key = CoopConfig.ChatKey.Value;
            var pressed = _keys.Pressed(key);
            UI.TickChat(_keys.Held(key));
            if (pressed && !UI.ChatOpen && !MenuVisible && !PhotoBridge.Active && !UI.BindingKey) UI.OpenChat();
        }

        // Called from an early Update patch, before the Input System processes
        // this frame's key state.
        public void BeforeInputUpdate()
        {
            // Errors here are handled like Update errors: the menu is closed and the error is
            // reported.
            try
            {
                // Keys from this mod follow the same rule as the game's own:
                // nothing, not even a close key, is acted on from the background.
                if (KeyEdge.GameHasFocus())
                {
                    HandleMenuKey();
                    HandleChatKey();
                }
                // Focus bookkeeping runs even without window focus.
                MenuFocus.Tick();
            }
            catch (Exception ex) { ReleaseMenuOnError(); ReportError("Menu input", ex); }
        }

        /// <summary>
        /// Each step is guarded separately, so a failed chat close cannot stop input focus from
        /// being released; chat errors are swallowed and release errors are logged.
        /// </summary>
        void ReleaseMenuOnError()
        {
            MenuVisible = false;
            try { UI.CloseChat(false); } catch { }
            try { MenuFocus.Release(); }
            catch (Exception ex) { Log.Warn("[Menu input] restore: " + ex.Message); }
        }

        /// <summary>
        /// Compares the game's current level and loading flag with the stored ones. On a level
        /// change, scaled enemy health is restored before the new id is stored, each sync component
        /// is told about the new level, and monster and hit caches are dropped. The loading flag
        /// changes on its own path.
        /// </summary>
        void TrackLevel()
        {
            var id = GameState.CurrentLevelId;
            var loading = GameState.IsLoadingLevel;
            if (id != _levelId)
            {
                Log.Info($"[Game] level changed {_levelId} -> {id} ({GameState.CurrentSceneName})");
                HealthScaling.RestoreAll();
                _levelId = id;
                MonsterClient.OnLevelChanged(id);
                RogueLayout.LevelChanged(id);
                RogueTrial.LevelChanged(id);
                RogueStage.LevelChanged(id);
                RoomClear.LevelChanged(id);
                Summons.LevelChanged(id);
                Guardians.LevelChanged(id);
                WeakPoints.LevelChanged(id);
                Pings.Clear();
                Authority.OnLevelChanged();
                MonsterHost.OnLevelChanged();
                MonsterIndex.Invalidate();
                HitRelay.ClearCaches();
            }
            if (loading != _loading) { _loading = loading; Log.Debug($"[Game] loading = {loading}"); }
        }

        // Avoid sending at max rate.
        const Single IdleStateInterval = 0.1f;
        /// <summary>
        /// Starts far in the past, so the first state message is never held back as idle.
        /// </summary>
        Single _lastStateSentAt = -10f;
        /// <summary>
        /// Snapshot of the last sent state, compared by StateIdle and written by RememberSent.
        /// </summary>
        Single _sentX, _sentY, _sentZ, _sentYaw, _sentHp, _sentSync;
        PlayerFlags _sentFlags;
        Int32 _sentLevel, _sentLayers;
        Byte _sentShield, _sentEnchant;
        /// <summary>
        /// Holds at most six layer hashes; layers beyond six are neither stored nor compared.
        /// </summary>
        readonly Int32[] _sentLayerHashes = new Int32[6];
        /// <summary>
        /// True when a message is close enough to the last one sent to count as unchanged. Position
        /// may drift 0.01 per axis, yaw 0.5 degrees, and sync 0.05. DeltaAngle wraps, so 359.8
        /// against 0.1 differs by 0.3 and stays idle. Hp, flags, level, shield, enchant and layer
        /// hashes must match exactly. Any of the first three params above 0.01 marks movement
        /// regardless of earlier values. The layout field is not compared.
        /// </summary>
        Boolean StateIdle(PlayerStateMsg m)
        {
            if (m.LevelId != _sentLevel || m.Flags != _sentFlags
                || m.ShieldStage != _sentShield || m.Enchant != _sentEnchant) return false;
            if (Math.Abs(m.X - _sentX) > 0.01f || Math.Abs(m.Y - _sentY) > 0.01f
                || Math.Abs(m.Z - _sentZ) > 0.01f) return false;
            if (Math.Abs(UnityEngine.Mathf.DeltaAngle(m.Yaw, _sentYaw)) > 0.5f
                || m.Hp != _sentHp || Math.Abs(m.Sync - _sentSync) > 0.05f) return false;
            if (m.LayerCount != _sentLayers) return false;
            for (var i = 0; i < m.LayerCount && i < _sentLayerHashes.Length; i++)
                if (m.Layers[i].Hash != _sentLayerHashes[i]) return false;
            for (var i = 0; i < m.ParamCount; i++)
                if (Math.Abs(m.Params[i].Value) > 0.01f && IsMovementParam(i)) return false;
            return true;
        }

        /// <summary>
        /// The first three animator parameters count as movement.
        /// </summary>
        static Boolean IsMovementParam(Int32 index)
        {
            return index < 3;
        }

        /// <summary>
        /// Copies only the fields StateIdle compares.
        /// </summary>
        void RememberSent(PlayerStateMsg m)
        {
            _sentLevel = m.LevelId; _sentFlags = m.Flags;
            _sentShield = m.ShieldStage; _sentEnchant = m.Enchant;
            _sentX = m.X; _sentY = m.Y; _sentZ = m.Z; _sentYaw = m.Yaw;
            _sentHp = m.Hp; _sentSync = m.Sync;
            _sentLayers = m.LayerCount;
            for (var i = 0; i < m.LayerCount && i < _sentLayerHashes.Length; i++)
                _sentLayerHashes[i] = m.Layers[i].Hash;
        }

        /// <summary>
        /// Sends state at PlayerSendRate, clamped to at least one per second: a rate of 20 gives
        /// 0.05 s steps, and 0 or less gives 1 s. An unchanged state is sent at most every 0.1 s.
        /// With rate 30, a moving player goes out about 30 times a second and a still one about 10.
        /// The next send time advances even when the idle check skips the send. Equipment is
        /// checked separately, once a second.
        /// </summary>
        void SendState(Single now)
        {
            if (!Session.IsConnected) return;
            if (now >= _nextStateSend)
            {
                _nextStateSend = now + 1f / UnityMath.Max(1f, CoopConfig.PlayerSendRate.Value);
                var flags = PlayerFlags.None;
                // A missing player object is reported as loading, as an unfinished load is.
                if (_loading || Sampler.Player == null) flags |= PlayerFlags.Loading;
                if (HitRelay.ClientSideHitsObserved) flags |= PlayerFlags.ClientSideHits;
                // Spectating sets both Dead and Spectating.
                if (Life.IsSpectating) flags |= PlayerFlags.Dead | PlayerFlags.Spectating;
                if (Session.LocalPvp && Session.PvpAllowed) flags |= PlayerFlags.PvpOptIn;
                var msg = Sampler.Sample(_levelId, flags);
                msg.Layout = RogueLayout.BuildOf(_levelId);
                // Skipped here means RememberSent is not called, so later messages are still
                // compared against the last one actually sent.
                if (StateIdle(msg) && now - _lastStateSentAt < IdleStateInterval) return;
                _lastStateSentAt = now;
                RememberSent(msg);
                Session.SendPlayerState(msg);
            }

            // Equipment is sent on the first check after a reset or whenever it differs from the
            // last one sent.
            if (now >= _nextEquipCheck && Sampler.Player != null)
            {
                _nextEquipCheck = now + 1f;
                var eq = Sampler.SampleEquip(CoopConfig.EffectivePlayerName);
                // This player's own choices travel with its equipment, so every
                // client resolves the same colour for each player.
                eq.Color = PlayerColors.LocalChoice;
                eq.Emblem = PlayerEmblems.LocalChoice;
                if (!_equipSent || !eq.SameAs(_lastEquip))
                {
                    Session.SendPlayerEquip(eq);
                    _lastEquip = eq; _equipSent = true;
                    Log.Debug($"[Coop] sent equipment: weapon {eq.WeaponDefineId} reserve {eq.ReserveWeaponDefineId} head {eq.HeadId} body {eq.BodyId} acc {eq.AccessoriesId}");
                }
            }
        }

        /// <summary>
        /// Keeps the notice in step with who is actually apart.
        /// </summary>
        void WatchBuilds()
        {
            // Skipped when no peer is marked apart and the current level id is 0 or less.
            if (_apartPeers.Count == 0 && GameState.CurrentLevelId <= 0) return;
            var peers = Session.Peers;
            for (var i = 0; i < peers.Count; i++)
            {
                var peer = peers[i];
                var apart = Session.IsApart(peer);
                // Only a change of a peer's apart state produces a log line or notice.
                if (apart == _apartPeers.Contains(peer.Id)) continue;
                if (!apart)
                {
                    _apartPeers.Remove(peer.Id);
                    Log.Info($"[Rogue] {peer} is no longer in a different build of this game's stage");
                    continue;
                }
                _apartPeers.Add(peer.Id);
                var level = peer.LastState.ReportedLevelId;
                Log.Warn($"[Rogue] {peer} is in level {level} too, but their game built it differently " +
                         $"(build {peer.LastState.Layout}, this game's {RogueLayout.BuildOf(level)}): " +
                         $"enemies, rooms and revives are not shared with them in this stage");
                // Peer id 0 is worded as the host.
                if (peer.Id == 0)
                    UI.Notify("Rooms differ from the host's: you each play this stage alone.");
                else
                    UI.Notify(peer.Name + "'s rooms here differ from yours, so you each play this stage alone.",
                              $"{peer}'s rooms differ from this game's; each plays this stage alone");
            }
        }

        Single _nextAutoContinue;
        Int32 _autoContinueAttempts;
        /// <summary>
        /// Presses through the title screen every two seconds when the instance profile asks for
        /// it, for up to 300 attempts, about ten minutes. It logs the first three attempts and
        /// every fifteenth.
        /// </summary>
        void AutoContinueTick(Single now)
        {
            if (!InstanceProfile.AutoContinue || GameActive) return;
            if (now < _nextAutoContinue) return;
            _nextAutoContinue = now + 2f;
            if (_autoContinueAttempts >= 300) return; // give up
            _autoContinueAttempts++;
            PressThroughTitle(_autoContinueAttempts <= 3 || (_autoContinueAttempts % 15 == 0));
        }

        /// <summary>
        /// Returns true as soon as a title view is found, even if the submit, button or Continue
        /// call threw. Each call is tried independently, so one failure does not skip the others.
        /// </summary>
        public Boolean PressThroughTitle(Boolean log)
        {
            try
            {
                var title = AILimitCoop.Util.Il2CppUtil.FindObjectOfType<TitleView>();
                if (title == null) { if (log) Log.Debug("[Auto] title screen not ready yet"); return false; }
                try { InputManager.Instance?.UISubmitInput(null); }
                catch (Exception e) { if (log) Log.Debug("[Auto] UISubmitInput: " + e.Message); }
                try { title.InvokeButton(); } catch (Exception e) { if (log) Log.Debug("[Auto] InvokeButton: " + e.Message); }
                try { title.Continue(); } catch (Exception e) { if (log) Log.Debug("[Auto] Continue: " + e.Message); }
                if (log) Log.Info($"[Auto] title press + Continue() (attempt {_autoContinueAttempts})");
                return true;
            }
            catch (Exception e) { if (log) Log.Debug("[Auto] continue failed: " + e.Message); return false; }
        }

        Boolean _autoStarted;
        Single _autoRetryAt;
        Int32 _autoRetries;
        /// <summary>
        /// Hosts or joins on its own once a level is loaded and the player exists. Any loading
        /// frame or missing player restarts a three-second settle wait: a player appearing at 10 s
        /// starts it on the first frame at or after 13 s. After that, only join retries remain, up
        /// to 30, five seconds apart.
        /// </summary>
        void AutoStart(Single now)
        {
            var hosting = InstanceProfile.AutoHost;
            var joining = !String.IsNullOrEmpty(InstanceProfile.AutoJoin);
            if (_autoStarted)
            {
                // The instance that joins it may open before the instance that
                // hosts it, so the first attempt finds nothing and gives up.
                // Keep trying for a while; a refused join stays a refusal and
                // the attempts stop at the limit.
                if (joining && !Session.IsActive && Session.AllowAutoJoinRetry
                    && _autoRetries < 30 && now >= _autoRetryAt)
                {
                    _autoRetryAt = now + 5f;
                    _autoRetries++;
                    Log.Msg($"[Auto] retrying join {InstanceProfile.AutoJoin} ({_autoRetries})");
                    JoinSession(InstanceProfile.AutoJoin);
                }
                return;
            }
            // With nothing to auto-start, this is marked done at once.
            if (!hosting && !joining) { _autoStarted = true; return; }
            if (_loading || _levelId < 0 || GameState.LocalPlayer == null) { _autoStartAt = -1f; return; }
            if (_autoStartAt < 0f) { _autoStartAt = now + 3.0f; return; } // let the world settle
            if (now < _autoStartAt) return;
            _autoStarted = true;
            if (hosting) { Log.Msg("[Auto] hosting"); HostSession(); }
            else { Log.Msg("[Auto] joining " + InstanceProfile.AutoJoin); JoinSession(InstanceProfile.AutoJoin); }
        }

        Boolean _steamLaunchJoinChecked;
        /// <summary>
        /// Runs once, on the first key-handling frame where no session is active, a level is loaded
        /// and the player exists. A zero id or the local player's own id is ignored.
        /// </summary>
        void TrySteamLaunchJoin()
        {
            if (_steamLaunchJoinChecked || Session.IsActive) return;
            if (_levelId < 0 || _loading || GameState.LocalPlayer == null) return;
            _steamLaunchJoinChecked = true;
            var friend = SteamPresence.PendingLaunchJoin();
            if (friend == 0 || friend == SteamPresence.LocalSteamId) return;
            Log.Msg($"[Steam] joining {friend}, who invited us before the game started");
            UI.Notify("Joining your friend's session...");
            JoinFriend(friend);
        }

        /// <summary>
        /// Uses Steam P2P when configured and available; otherwise, and for any non-Steam setting,
        /// it uses UDP.
        /// </summary>
        AILimitCoop.Net.INetTransport CreateTransport()
        {
            if (CoopConfig.Transport.Value == TransportKind.Steam)
            {
                if (SteamP2PTransport.IsAvailable) return new SteamP2PTransport();
                Log.Warn("[Coop] Steam is not initialised; falling back to UDP.");
                UI.Notify("Steam isn't running, so this uses a direct connection.");
            }
            return new AILimitCoop.Net.UdpTransport();
        }

        /// <summary>
        /// Configures the session from the local settings and starts hosting. These difficulty and
        /// PvP values are the host's, which clients apply too. If Host fails, the status is shown
        /// and the new transport is disposed.
        /// </summary>
        public void HostSession()
        {
            // Keeps the local player's name out of the log.
            LogPrivacy.RegisterName(SteamPresence.LocalName);
            Session.LocalName = CoopConfig.EffectivePlayerName;
            Session.LocalSteamId = SteamP2PTransport.LocalSteamIdOrZero;
            // The host fixes difficulty for everyone: clients apply the same
            // per-extra-player multipliers to their mirror monsters.
            Session.MaxPlayers = CoopConfig.MaxPlayers.Value;
            var difficulty = CoopConfig.EffectiveDifficulty;
            Session.ConfiguredEnemyHpPerExtraPlayer = difficulty.EnemyHp;
            Session.ConfiguredBossHpPerExtraPlayer = difficulty.BossHp;
            Session.ConfiguredBreakResistPerExtraPlayer = difficulty.BreakResist;
            Session.ConfiguredAllowPvp = CoopConfig.AllowPvp.Value;
            Session.ConfiguredSyncWeakPoints = CoopConfig.SyncWeakPoints.Value;
            Session.ConfiguredPvpDamage = PvpRules.DamageFor(CoopConfig.PvpDamage.Value);
            Log.Info("[Difficulty] hosting on " + CoopConfig.Difficulty.Value +
                     ": " + difficulty +
                     "; PvP " + (CoopConfig.AllowPvp.Value
                         ? $"allowed (opt-in), damage {CoopConfig.PvpDamage.Value}: {Session.ConfiguredPvpDamage}"
                         : "disabled"));
            var transport = CreateTransport();
            if (!Session.Host(transport, CoopConfig.EffectivePort))
            {
                UI.Notify(Session.StatusText);
                transport.Dispose();
                return;
            }
            // Advertising applies only to the Steam transport.
            if (CoopConfig.Transport.Value == TransportKind.Steam) SteamPresence.Advertise();
        }

        /// <summary>
        /// Joins the friend's party, through its Steam lobby when that works.
        /// </summary>
        public void JoinFriend(UInt64 hostSteamId)
        {
            if (hostSteamId == 0) return;
            // The friend's lobby is tried first; a direct Steam join is used only when that call
            // returns false.
            if (SteamLobby.JoinFriend(hostSteamId, UnityEngine.Time.realtimeSinceStartup)) return;
            JoinSteamFriend(hostSteamId);
        }

        /// <summary>Asks to join the host's own party lobby.</summary>
        public void JoinSteamFriend(UInt64 hostSteamId)
        {
            if (hostSteamId == 0) return;
            // Switching writes the config value, so the Steam transport stays selected for later
            // sessions too.
            if (CoopConfig.Transport.Value != TransportKind.Steam)
            {
                CoopConfig.Transport.Value = TransportKind.Steam;
                Log.Info("[Coop] switched to the Steam transport to join a friend");
            }
            // The host's Steam id, written as a decimal string, serves as the join address.
            JoinSession(hostSteamId.ToString());
        }

        /// <summary>Opens Steam's own invite dialog, so friends join without an IP.</summary>
        public void InviteOverSteam()
        {
            // Checked in order: hosting, Steam running, then the lock.
            if (!Session.IsHost) { UI.Notify("Host a session to invite friends."); return; }
            if (!SteamPresence.IsAvailable) { UI.Notify("Steam isn't running."); return; }
            if (Session.Locked) { UI.Notify("Unlock the game under PLAYERS to invite friends."); return; }
            // Creates the lobby if it isn't there yet, so the dialog has a
            // destination and join-from-the-steam-page has something to join.
            SteamPresence.Advertise();
            if (!SteamPresence.OpenInviteOverlay())
                UI.Notify("Couldn't open the Steam overlay. Check that it's turned on in Steam.");
        }

        public void JoinSession(String address)
        {
            LogPrivacy.RegisterName(SteamPresence.LocalName);
            Session.LocalName = CoopConfig.EffectivePlayerName;
            Session.LocalSteamId = SteamP2PTransport.LocalSteamIdOrZero;
            // Messages are preferred only when the address equals the lobby's messages host id;
            // any other address leaves the default.
            var transport = CreateTransport();
            // Prefer the messages path when the host was learned through the
            // party's lobby.
            if (transport is SteamP2PTransport t)
                t.PreferMessages = SteamLobby.MessagesHost != 0
                                   && address == SteamLobby.MessagesHost.ToString();
            // On failure, the status is shown and the transport that was just created is disposed.
            if (!Session.Join(transport, address, CoopConfig.EffectivePort))
            {
                UI.Notify(Session.StatusText);
                transport.Dispose();
            }
        }

        LobbyDetails _lobbyDetails;
        Single _nextLobbyDetails;
        /// <summary>
        /// Host-only details for the lobby, rebuilt at most every two seconds and only while a
        /// level is active and not loading. At other times, or if reading the save data fails or
        /// gives null, the last cached details are returned; a non-host gets whatever was cached,
        /// possibly null.
        /// </summary>
        LobbyDetails LobbyDetailsNow(Single now)
        {
            if (!Session.IsHost || now < _nextLobbyDetails) return _lobbyDetails;
            _nextLobbyDetails = now + 2f;
            try
            {
                var data = GameActive && !GameState.IsLoadingLevel
                    ? global::PlayerSys.Instance?.Archive
                    : null;
                if (data != null)
                    _lobbyDetails = new LobbyDetails
                    {
                        Area = _levelId,
                        NewGame = data._NewGameCount,
                        Level = data._Level,
                    };
            }
            catch { }
            return _lobbyDetails;
        }

        /// <summary>Refuses newcomers while locked.</summary>
        public void SetLocked(Boolean locked)
        {
            // Only the host can lock, and setting the current value again does nothing.
            if (!Session.IsHost || Session.Locked == locked) return;
            Session.Locked = locked;
            // Only the Steam transport has a listing to add or remove.
            if (Session.Transport is SteamP2PTransport)
            {
                // Locking takes the party off the friends list, and unlocking
                // lists it again: the host decides who can be invited.
                if (locked) SteamPresence.StopAdvertising();
                else SteamPresence.Advertise();
            }
            Log.Info("[Session] the host " + (locked ? "locked" : "unlocked") + " the game");
        }

        /// <summary>
        /// Stops advertising before leaving, so a delayed auto-start cannot rejoin.
        /// </summary>
        public void LeaveSession()
        {
            // Blocks auto-restart from rejoining.
            SteamPresence.StopAdvertising();
            // _autoStarted skips the first auto-start, and the maximum retry count fails the
            // under-30 retry test for good.
            _autoStarted = true; _autoRetries = Int32.MaxValue;
            if (Session.IsActive) Session.Leave("left");
            else UI.Notify("You're not in a session.");
        }

        /// <summary>
        /// Called just before MonsterInGame.ResetMonster. Drops whatever the
        /// mod's own mirror has accumulated for the old scene.
        /// </summary>
        public void BeforeMonsterReset()
        {
            // These three are called through null checks; the rest are used directly.
            Encounters?.OnReset(GameState.CurrentLevelId);
            Summons?.OnReset();
            Presentation?.OnSceneReset();
            Threat.Clear();
            MonsterClient.ReleaseAll();
            HealthScaling.RestoreAll();
            MonsterIndex.Invalidate();
            HitRelay.ClearCaches();
            MonsterHost.OnLevelChanged();
        }

        /// <summary>
        /// A player rested in the given level: the host resets the room itself
        /// when it is there, otherwise it tells the clients to.
        /// </summary>
        public void OnRemoteRest(Int32 levelId)
        {
            // Only a connected host handles a remote rest.
            if (!Session.IsHost || !Session.IsConnected) return;
            // When the host is in that level, it resets the room itself; the Postfix then calls
            // OnLocalSceneReset, and the direct call here sends the reset to clients.
            if (GameState.CurrentLevelId == levelId && GameActive && !Loading)
            {
                GameState.CurrentLevelRoot?.ResetMonster();
                OnLocalSceneReset(false);
                return;
            }
            // Otherwise, clients are told to reset that level with a non-death reset.
            Session.SendSceneReset(new SceneResetMsg { LevelId = levelId, IsDead = false });
        }

        /// <summary>
        /// Called from the MonsterInGame.ResetMonster Postfix, whichever
        /// way the room reset started.
        /// </summary>
        public void OnLocalSceneReset(Boolean isDead)
        {
            // Local caches are dropped on every reset, even outside a session.
            Threat.Clear();
            MonsterIndex.Invalidate();
            HitRelay.ClearCaches();
            MonsterHost.OnLevelChanged();
            // Only a connected host releases mirrors, clears authority and broadcasts the reset.
            if (!Session.IsHost || !Session.IsConnected) return;

            MonsterClient.ReleaseAll();
            Authority.Clear();
            Log.Msg("[Game] telling clients to reset their monsters (host " + (isDead ? "died" : "rested") + ")");
            Session.SendSceneReset(new SceneResetMsg { LevelId = _levelId, IsDead = isDead });
        }

        /// <summary>
        /// On a new scene, world state and scaled health are restored, and the frame, monster and
        /// hit caches are dropped.
        /// </summary>
        public void OnGameLoadNewScene()
        {
            World.Clear();
            HealthScaling.RestoreAll();
            Log.Info("[Game] ProcedureManager.OnLoadNewScene");
            GameState.InvalidateFrameCache();
            MonsterIndex.Invalidate();
            HitRelay.ClearCaches();
        }

        /// <summary>
        /// Marks the game active; the -1 level makes the next TrackLevel report a change.
        /// </summary>
        public void OnGameStart()
        {
            Log.Info("[Game] ProcedureManager.StartGameInitAllLogic -> game active");
            GameState.InvalidateFrameCache();
            // Load the game's parameter table now.
            try { AILimitCoop.Game.AnimSync.PlayerParamHashes(); } catch { }
            // Set after the parameter table is loaded; a failure there is swallowed and does not
            // block activation.
            GameActive = true;
            _levelId = -1; // force track on next tick
        }

        /// <summary>
        /// Tears down everything bound to the level: each sync component is cleared, and monster
        /// mirrors, authority and ghosts are released. The level is then reported as none and
        /// loading, as Update does while inactive. The fake ghost is removed through
        /// ToggleFakeGhost.
        /// </summary>
        public void OnGameClose()
        {
            World.Clear();
            HealthScaling.RestoreAll();
            Log.Info("[Game] ProcedureManager.CloseAllLogic -> game inactive");
            GameState.InvalidateFrameCache();
            GameActive = false;
            Life.OnGameClose();
            Threat.Clear();
            Rewards.OnGameClose();
            Progress.Clear();
            PlayerFx.Clear();
            PlayerShots.Clear();
            PlayerWorldFx.Clear();
            BossWake.Clear();
            RogueTrial.Clear();
            RoomClear.Clear();
            Summons.Clear();
            Guardians.Clear();
            WeakPoints.Clear();
            RogueLayout.OnGameClose();
            Encounters.OnGameClose();
            Presentation.OnGameClose();
            // Same values the inactive branch of Update writes.
            _levelId = -1;
            _loading = true;
            MonsterIndex.Invalidate();
            HitRelay.ClearCaches();
            MonsterHost.OnLevelChanged();
            MonsterClient.ReleaseAll();
            Authority.Clear();
            Ghosts.DespawnAll();
            // Unbinds the sampler, so no sample reads the closed game's player.
            Sampler.Bind(null);
            if (_fakeGhost != null) ToggleFakeGhost();
        }

        // Action pumped every Update until the deadline.
        public void RunEachFrame(Single seconds, Action action)
        {
            // One slot only: a new call replaces any action still running.
            _frameAction = action;
            _frameActionUntil = UnityEngine.Time.realtimeSinceStartup + seconds;
        }
        /// <summary>
        /// Also one slot: a second call before the deadline replaces the pending action.
        /// </summary>
        public void RunAfter(Single seconds, Action action)
        {
            _delayedAction = action;
            _delayedAt = UnityEngine.Time.realtimeSinceStartup + seconds;
        }
        /// <summary>
        /// The delayed action runs first and is cleared before it runs, so it runs once even if it
        /// throws. The frame action runs each frame until its deadline and is dropped after its
        /// first exception.
        /// </summary>
        void PumpFrameAction(Single now)
        {
            if (_delayedAction != null && now >= _delayedAt)
            {
                var a = _delayedAction; _delayedAction = null;
                try { a(); } catch (Exception ex) { Log.Warn("[Dev] delayed action: " + ex.Message); }
            }
            if (_frameAction == null) return;
            if (now > _frameActionUntil) { _frameAction = null; return; }
            try { _frameAction(); } catch (Exception ex) { Log.Warn("[Dev] frame action: " + ex.Message); _frameAction = null; }
        }
        Action _frameAction;
        Single _frameActionUntil;
        Action _delayedAction;
        Single _delayedAt;

        public Boolean FakeGhostActive => _fakeGhost != null;

        /// <summary>
        /// Toggles: a second call despawns and forgets the ghost. The made-up peer uses id 250, and
        /// UpdateFakeGhost writes the same id into each state it feeds.
        /// </summary>
        public void ToggleFakeGhost()
        {
            if (_fakeGhost != null)
            {
                try { _fakeGhost.Despawn(); } catch (Exception ex) { Log.Error("[Fake] despawn", ex); }
                _fakeGhost = null;
                _fakePeer = null;
                Log.Msg("[Fake] fake ghost removed");
                return;
            }
            _fakePeer = new global::AILimitCoop.Net.Peer { Id = 250, Name = "FakeGhost", HandshakeDone = true };
            _fakeGhost = new RemotePlayer(_fakePeer);
            Log.Msg("[Fake] fake ghost enabled (mirrors the local player 2m to the side)");
        }

        /// <summary>
        /// Every 0.05 s, copies a fresh sample of the local player and shifts it two units along
        /// the player's right axis on the ground plane, falling back to world right without a root.
        /// Equipment is fed until the ghost spawns. The ghost itself updates every frame.
        /// </summary>
        void UpdateFakeGhost(Single now)
        {
            if (_fakeGhost == null) return;
            var player = GameState.LocalPlayer;
            // Binds the sampler here too, because this runs before Update's own bind and even
            // without a session.
            Sampler.Bind(player);
            if (player != null && now >= _nextFakeSend)
            {
                _nextFakeSend = now + 0.05f;
                var msg = Sampler.Sample(_levelId, Net.PlayerFlags.None);
                _fakeState.CopyFrom(msg);
                var r = GameState.SafeRoot(player);
                var right = r != null ? r.right : UnityEngine.Vector3.right;
                _fakeState.X += right.x * 2f;
                _fakeState.Z += right.z * 2f;
                _fakeState.PeerId = 250;
                _fakeGhost.OnState(_fakeState, now);
                if (!_fakeGhost.IsSpawned && Sampler.Player != null)
                    _fakeGhost.OnEquip(Sampler.SampleEquip("FakeGhost"));
            }
            _fakeGhost.Update(now, _levelId, _loading, Ghosts.HolderTransform);
        }
    }
}
