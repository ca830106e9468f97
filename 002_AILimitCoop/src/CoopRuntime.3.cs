using System;
using System.IO;
using AILimitCoop.Dev;
using AILimitCoop.Game;
using AILimitCoop.Net;
using AILimitCoop.UI;
using AILimitCoop.Util;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using KeyCode = BepInEx.Unity.IL2CPP.UnityEngine.KeyCode;

namespace AILimitCoop
{
    /// <summary>
    /// Owns all cross-cutting state for the co-op system and is the place the
    /// Harmony patches (a separate class) call back into.
    ///
    /// Per-frame flow (see Update): session polling, peer ghost sync, local
    /// player state send, monster ownership decisions + outgoing/incoming monster
    /// sync, and room-clear sync.
    /// </summary>
    public sealed class CoopRuntime
    {
        // ---- singleton plumbing ---------------------------------------------------
        public static CoopRuntime Instance { get; private set; }

        public static void Create()
        {
            Instance = new CoopRuntime();
            // Instance is set before the two attachments below so that both already see the new
            // runtime.
            HitRelay.Runtime = Instance;
            PvpCombat.Attach(Instance);
        }

        // ---- shared state exposed to patches / ghost code --------------------------
        public readonly Session Session;
        public readonly LocalPlayerSampler Sampler = new LocalPlayerSampler();
        public readonly RemotePlayerManager Ghosts;
        public readonly MonsterSyncHost MonsterHost;
        public readonly MonsterSyncClient MonsterClient;
        public readonly MonsterFxSync EnemyFx;
        public readonly PlayerFxSync PlayerFx;
        /// <summary>A ranged weapon's shot, carried visibly to the other players.</summary>
        public readonly PlayerProjectileSync PlayerShots;
        /// <summary>The local player's own combat prints on the walls and ceiling, sent so the other players see them.</summary>
        public readonly PlayerWorldFxSync PlayerWorldFx;
        public readonly RogueLayoutSync RogueLayout;
        public readonly BossWakeAssist BossWake;
        public readonly RogueTrialSync RogueTrial;
        public readonly RogueStageSync RogueStage;
        public readonly RoomClearSync RoomClear;
        /// <summary>The allied decoys' charges and detonations, kept at the same place on every screen.</summary>
        public readonly SummonSync Summons;
        /// <summary>The boss-rush guardians.</summary>
        public readonly GuardianFightSync Guardians;
        /// <summary>A guardian's weak point.</summary>
        public readonly WeakPointSync WeakPoints;
        public readonly MonsterAuthority Authority;
        /// <summary>Gives monsters more HP when more than one player is in the session.</summary>
        public readonly EnemyHealthScaling HealthScaling;
        public readonly CoopUI UI;
        /// <summary>Tracks the in-game menu and releases the cursor when it opens, so it can be clicked.</summary>
        public readonly MenuInputFocus MenuFocus;
        public readonly BossRewardSync Rewards;
        public readonly BossProgressMirror Progress;
        public readonly PartyLife Life;
        public BossMusicTracker Music;

        public readonly MonsterIndex MonsterIndex = new MonsterIndex();
        public readonly DefenseWatch Defense = new DefenseWatch();
        public readonly MonsterThreat Threat;
        public readonly TeammateTriggers Triggers;
        public readonly SharedWorld World;
        /// <summary>Decides when a living boss meets us and shows that meeting later to a player who arrives late.</summary>
        public readonly BossEncounterSync Encounters;
        /// <summary>Keeps the boss's presentation the same on every screen.</summary>
        public readonly BossPresentationSync Presentation;
        private readonly KeyEdge _keys = new KeyEdge();
        public readonly DevCommands Dev;

        private bool _hostedLast;

        private CoopRuntime()
        {
            Log.Trace("runtime ctor: begin");
            // The profile's file suffix gives each instance profile its own ban list file.
            Session = new Session(new SteamBanList(Path.Combine(Paths.ConfigPath, "com.ailimit.coop.bans" + InstanceProfile.FileSuffix + ".json")));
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
            // Read both builds here rather than once at level entry: the peer's build has to have
            // arrived, which it has not had a chance to when the level starts.
            Session.SeparateBuild = (level, build) =>
            {
                var ours = GameState.CurrentLevelId;
                return RogueLayoutSync.Separate(level, build, ours, RogueLayout.BuildOf(ours));
            };
            BossWake = new BossWakeAssist(this);
            RogueTrial = new RogueTrialSync(this);
            RogueStage = new RogueStageSync(this);
            RoomClear = new RoomClearSync(this);
            Summons = new SummonSync(this);
            // Summons has to exist before its lookup is handed to Authority, which is why it is
            // built first.
            Authority.PinToOwner = Summons.HelperOwnerOf;
            Guardians = new GuardianFightSync(this);
            WeakPoints = new WeakPointSync(this);
            Log.Trace("runtime ctor: sync objects");
            UI = new CoopUI(this);
            MenuFocus = new MenuInputFocus(this);
            Rewards = new BossRewardSync(this);
            Progress = new BossProgressMirror(this);
            Life = new PartyLife(this);
            Threat = new MonsterThreat(this);
            Triggers = new TeammateTriggers(this);
            World = new SharedWorld(this);
            Encounters = new BossEncounterSync(this);
            Presentation = new BossPresentationSync(this);
            Music = new BossMusicTracker(this);
            // Threat and Encounters are built above, so their members exist by the time the client
            // is wired to them.
            MonsterClient.ActivationTarget = Threat.RecoveryTarget;
            // What a joiner may close or remove is only what they showed up to fight.
            MonsterClient.JoinerOnlyActor = Encounters.JoinerOnlyActor;
            MonsterClient.JoinerOnlyGone = Encounters.JoinerStandInGone;
            Dev = new DevCommands(this);
            Log.Trace("runtime ctor: ui/dev");
            MenuVisible = CoopConfig.ShowMenuOnStart.Value;
            // Runs last in construction, after Session and its conditioner exist.
            ConfigureNetworkConditions();

            Session.OnMonsterHit += HitRelay.ApplyMonsterHit;
            Session.OnGhostHit += HitRelay.ReceiveGhostHit;
            Session.OnGhostHitResult += HitRelay.ApplyGhostHitResult;

            Session.OnPeerJoined += p =>
            {
                // A new peer has no equipment from us yet, so clearing this makes the next
                // equipment check send it even if nothing changed.
                _equipSent = false;
                UI.Notify($"{p.Name} joined the party", $"{p} joined");
            };
            Session.OnPeerLeft += p => { if (!Session.Ending) UI.Notify($"{p.Name} left the party", $"{p} left"); };
            Session.OnPeerLeft += p => HitRelay.ForgetPeer(p.Id);
            Session.OnPeerLeft += p => _apartPeers.Remove(p.Id);
            Session.OnChat += (p, text) => UI.ReceiveChat(p, text);
            Session.OnSessionStarted += () =>
            {
                _equipSent = false;
                // Resets the flag that SendState turns into PlayerFlags.ClientSideHits, so a new
                // session starts without it.
                HitRelay.ClientSideHitsObserved = false;
                // Kept so the ended notice can still tell host from client once the session is
                // gone.
                _hostedLast = Session.IsHost;
                UI.Notify(Session.IsHost ? "You're hosting. Friends can join now." : "Joining the host...");
            };

            // Our own build for the hello (see Session.LocalGameBuild). Says which two
            // installs will disagree about the game world, before the first frame.
            Session.LocalGameBuild = GameBuildId.Describe();
            Log.Info("[Coop] game build " + Session.LocalGameBuild);
            Session.OnGameBuildMismatch += (theirs, ours) => UI.Notify(
                "Players have different game versions; some effects may not show.",
                $"[Coop] game build mismatch: theirs {theirs}, ours {ours}");
            Session.OnSessionEnded += reason =>
            {
                // The dead session's recorded hits and their pending broadcasts end with it, so
                // the next host starts from an empty ledger instead of announcing this one.
                HitRelay.ClearCaches();
                PvpArena.OnSessionEnded();
                _apartPeers.Clear();
                UI.ClearChat();
                var notice = SessionText.EndedNotice(reason, _hostedLast);
                if (notice != null) UI.Notify(notice, $"[Session] ended: {reason}");
            };
        }

        private void ConfigureNetworkConditions()
        {
            var configured = Environment.GetEnvironmentVariable("AILIMITCOOP_NETSIM");
            // Both the environment variable and the DevCommands setting are needed. Either one
            // alone leaves the network untouched.
            if (string.IsNullOrWhiteSpace(configured) || !CoopConfig.DevCommands.Value) return;

            var parts = configured.Split(',');
            // A missing or unparsable field reads as 0. The invariant culture makes "0.5" parse
            // the same under any locale.
            float Part(int i) => i < parts.Length && float.TryParse(
                parts[i], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0f;
            Session.Conditioner.Configure(Part(0), Part(1), Part(2));
            Log.Warn("[Coop] developer network conditions active: "
                     + Session.Conditioner.Diagnostics);
        }

        // ---- per-frame tick ---------------------------------------------------------
        private readonly AILimitCoop.Util.SessionPerformance _performance
            = new AILimitCoop.Util.SessionPerformance();

        public bool GameActive { get; private set; }

        // ---- game event hooks (called from HarmonyPatches) --------------------------
        int _levelId = -1;
        bool _loading;
        readonly PlayerStateMsg _fakeState = new PlayerStateMsg();

        public int LevelId => _levelId;
        public bool Loading => _loading;

        // ---- in-game overlay --------------------------------------------------------
        public bool MenuVisible;

        int _frames;
        int _guiCalls;
        int _hostAttempts;
        float _nextHostAttempt;

        /// <summary>True once the injected UI host exists (without it the mod runs but no menu or chat shows).</summary>
        public bool OverlayAvailable => OverlayHost.IsAlive;

        /// <summary>
        /// Creates the UI host the first time it can be built. Retried so a late start
        /// still gets its overlay, with a cap so a failing build does not try once a
        /// frame forever.
        /// </summary>
        void EnsureHost(float now)
        {
            // Once the host is alive this never tries again, even if earlier tries failed.
            if (OverlayHost.IsAlive) return;
            if (!CoopConfig.EnableOverlay.Value) return;
            // At most three tries, at least five seconds apart. After the third failure the
            // overlay is never built this run.
            if (now < _nextHostAttempt || _hostAttempts >= 3) return;
            _hostAttempts++;
            _nextHostAttempt = now + 5f;
            Log.Trace("host: creating");
            if (OverlayHost.TryCreate()) Log.Trace("host: ready");
            else Log.Trace("host: failed");
        }

        public string LastError { get; private set; } = "";

        bool _firstGui = true;

        public void Update()
        {
            // Only the first three frames are traced, so the log shows startup without growing
            // every frame.
            var trace = _frames < 3;
            if (trace) Log.Trace($"Update {_frames} begin");
            var now = UnityEngine.Time.realtimeSinceStartup;
            _frames++;
            _performance.Begin(this, now);
            try
            {
                if (_frames == 1) Log.Info("[Coop] first Update");
                AttackDefenseCapture.ResetScopes();
                // Keyed off our own frame counter, not Unity's.
                if (_frames > 1) EnsureHost(now);

                // Runs before the GameActive check, so stale ghosts are pruned even outside a
                // level.
                GhostRegistry.Prune(UnityEngine.Time.frameCount, now);

                if (trace) Log.Trace("Update: keys");
                // Keys are only read while the game window has focus, so typing in another window
                // does nothing here.
                if (KeyEdge.GameHasFocus()) HandleKeys();
                MenuFocus.Tick();
                // Heartbeat for the friend browser, before the session work below so an early
                // error cannot stop it.
                SteamPresence.Tick(now, MenuVisible);

                if (trace) Log.Trace("Update: dev poll");
                Dev.Poll(now);

                if (trace) Log.Trace("Update: session poll");
                // This early refresh lets Session.Poll and WatchBuilds below use this frame's
                // level id and loading flag.
                if (GameActive) TrackLevel();              // keeps the level id fresh on room changes
                _performance.Mark(CoopWork.Input);
                Session.Poll();
                Session.RefreshBuilds();
                WatchBuilds();
                _performance.Mark(CoopWork.Network);
                AILimitCoop.Game.CoopMenuPause.Tick(this);
                Life.Tick(now);
                // After PartyLife: both write the same interaction gate, and whichever runs
                // last owns it for the frame.
                ChestInteractionSafety.Tick(GameActive && !Loading && Session.IsConnected);

                AILimitCoop.Game.HolidayItems.Tick(now, this);
                _performance.Mark(CoopWork.Life);

                // ---- safety: nothing else in the mod may run outside a session ----
                if (!GameActive)
                {
                    // -1 marks "no level", so the first TrackLevel after the game starts always
                    // sees a change.
                    _levelId = -1;
                    _loading = true;
                    AutoContinueTick(now);
                    // Keeps the peers informed while this player is on menus or between levels.
                    SendState(now);           // sends the Loading flag while out of a level
                    // No MonsterClient.ReleaseAll() here: OnGameClose covers quitting to menu.
                    if (trace) Log.Trace("Update end (inactive)");
                    return;
                }

                // Called again here, so the level id stays current on frames where GameActive
                // became true after the earlier call.
                TrackLevel();
                AutoStart(now);           // hosts/joins once we're really in-game
                PumpFrameAction(now);     // run queued dev actions

                UpdateFakeGhost(now);

                // No session yet: nothing more to do this frame.
                if (!Session.IsActive && _fakeGhost == null) return;
                // Rebound every frame, so a replaced player object is picked up at once.
                Sampler.Bind(GameState.LocalPlayer);
                SendState(now);
                _performance.Mark(CoopWork.LocalState);

                World.Tick(now);
                // Decides whether a living boss has actually met us, and remembers the meeting
                // for a player who reaches the boss later.
                Encounters.Tick(now);
                BossWake.Tick(now);
                // After BossWake: BossWake is what starts the fight this reads.
                Presentation.Tick(now);
                // Music is the only tracker here that is not readonly, so it may be null.
                Music?.Tick(now);

                Ghosts.Update(now, _levelId, _loading);
                _performance.Mark(CoopWork.Ghosts);

                // ---- monster sync ----
                MonsterHost.Tick(now, _levelId, _loading);
                _performance.Mark(CoopWork.MonsterSend);
                MonsterClient.Update(now, _levelId);
                Summons.Tick(now);
                HelperRules.Refresh(now, force: false);
                Guardians.Tick(now);
                WeakPoints.Tick(now);
                EnemyFx.Tick(now);
                // The same frame number is passed to both calls, so the defense record and the
                // timeline agree on which frame they describe.
                var frame = UnityEngine.Time.frameCount;
                Defense.Record(frame, now, MonsterClient, HitRelay.PendingAttackers,
                               AILimitCoop.Game.PvpCombat.Duelists(Ghosts));
                // Release/claim decisions gate on this shared record of who is in a fight RIGHT
                // NOW, rather than each machine re-validating against its own bookkeeping.
                HitRelay.TickTimeline(frame, now);
                AILimitCoop.Game.PvpCombat.Tick(now);
                _performance.Mark(CoopWork.MonsterReceive);

                Threat.Tick(now);
                Triggers.Tick(now);
                _performance.Mark(CoopWork.Threat);
                Rewards.Tick();
                Progress.Tick();
                _performance.Mark(CoopWork.Rewards);

                PlayerFx.Tick();      // carries the other side's weapon prints onto their ghosts
                PlayerShots.Tick(now); // carries their ranged shots
                PlayerWorldFx.Tick(now); // and their prints on the walls and ceiling
                _performance.Mark(CoopWork.PlayerFx);
                RoomClear.Tick(UnityEngine.Time.realtimeSinceStartup);
                RogueLayout.Tick(UnityEngine.Time.realtimeSinceStartup);
                RogueStage.Tick(UnityEngine.Time.realtimeSinceStartup);
                _performance.Mark(CoopWork.Rogue);

            }
            catch (Exception ex)
            {
                // The menu and cursor are released before logging, so the game stays playable even
                // if reporting throws.
                ReleaseMenuOnError();
                ReportError("Update", ex);
            }
            finally
            {
                _performance.End(this, now);
            }
        }

        public void OnGUI()
        {
            if (!CoopConfig.EnableOverlay.Value) return;
            var trace = _guiCalls < 3;
            _guiCalls++;
            if (trace) Log.Trace($"OnGUI {_guiCalls} begin");
            var measure = _performance.BeginMenu();
            try
            {
                if (_firstGui) { _firstGui = false; Log.Info("[Coop] first OnGUI"); }
                // Visibility is read before Draw, so AfterGui can see whether drawing opened or
                // closed the menu or chat this frame.
                var wasVisible = MenuVisible || UI.ChatOpen;
                UI.Draw(trace);
                MenuFocus.AfterGui(wasVisible);
            }
            catch (Exception ex)
            {
                ReleaseMenuOnError();
                ReportError("OnGUI", ex);
            }
            finally
            {
                _performance.EndMenu(measure);
            }
            if (trace) Log.Trace($"OnGUI {_guiCalls} end");
        }

        float _lastErrorAt;
        int _errorBurst;

        /// <summary>
        /// Logs after a burst (up to three in a row) and then once per second while it's
        /// still happening, so diagnostics never fill the disk.
        /// </summary>
        void ReportError(string where, Exception ex)
        {
            // LastError always holds the latest failure, even when the log line is suppressed.
            float now = UnityEngine.Time.realtimeSinceStartup;
            LastError = $"{where}: {ex.GetType().Name}: {ex.Message}";
            // The burst counter only resets after more than five seconds without an error. A
            // steady stream logs three times and then stays quiet until it stops for five seconds.
            if (now - _lastErrorAt > 5f) _errorBurst = 0;
            _lastErrorAt = now;
            if (++_errorBurst <= 3) Log.Error("[Coop] " + where, ex);
        }

        // ---- input ------------------------------------------------------------------
        void HandleKeys()
        {
            HandleMenuKey();
            HandleChatKey();
            // While typing, letters belong to the chat box, not to the room.
            if (UI.ChatOpen) return;
            // The inviter may have named the lobby before this mod was alive, so the
            // invitation is re-read once the player is standing in the game.
            TrySteamLaunchJoin();
            if (_keys.Pressed(CoopConfig.HostKey.Value)) HostSession();
            if (_keys.Pressed(CoopConfig.JoinKey.Value)) JoinSession(CoopConfig.JoinAddress.Value);
            if (_keys.Pressed(CoopConfig.LeaveKey.Value)) LeaveSession();
            // F9 is fixed and not configurable. It only acts while spectating.
            if (Life.IsSpectating && _keys.Pressed(KeyCode.F9)) Life.CycleTarget();
        }

        void HandleMenuKey()
        {
            // Ignored while chat is open, so the toggle key can be typed into a message.
            if (_keys.Pressed(CoopConfig.ToggleMenuKey.Value) && !UI.ChatOpen)
                MenuVisible = !MenuVisible;
        }

        void HandleChatKey()
        {
            var key = CoopConfig.ChatKey.Value;
            var pressed = _keys.Pressed(key);
            // Chat receives the held state every frame, whether or not the key was just pressed.
            UI.TickChat(_keys.Held(key));
            // A held Enter/T would otherwise reopen the box the instant it closes.
            if (pressed && !UI.ChatOpen && !MenuVisible) UI.OpenChat();
        }

        /// <summary>
        /// Keys and input-side focus control, run before the game reads input for the frame.
        /// </summary>
        public void BeforeInputUpdate()
        {
            try
            {
                if (KeyEdge.GameHasFocus())
                {
                    // This also runs from Update. Handling it here as well means a press is seen
                    // before the game reads input for the frame.
                    HandleMenuKey();
                    HandleChatKey();
                }
                MenuFocus.Tick();
            }
            catch (Exception ex)
            {
                ReleaseMenuOnError();
                ReportError("Menu input", ex);
            }
        }

        /// <summary>
        /// Closes an open chat without running its effect and hands the cursor back, so the
        /// game does not sit unplayable after a failing frame.
        /// </summary>
        void ReleaseMenuOnError()
        {
            MenuVisible = false;
            // Any failure is swallowed, so the cursor release below still runs.
            try { UI.CloseChat(announce: false); } catch { /* nothing sensible left to do */ }
            try { MenuFocus.Release(); }
            catch (Exception ex) { Log.Warn("[Menu input] restore: " + ex.Message); }
        }


        /// <summary>Follows the game's current level id and loading flag.</summary>
        void TrackLevel()
        {
            var id = GameState.CurrentLevelId;
            var loading = GameState.IsLoadingLevel;
            // Runs once per change of id. That includes the -1 set by OnGameStart, OnGameClose and
            // the inactive path, so every sync object is reset on level entry.
            if (id != _levelId)
            {
                Log.Info($"[Game] level changed {_levelId} -> {id} ({GameState.CurrentSceneName})");
                // Health is restored while the old level id is still current, before anything
                // moves on to the new level.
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
                Authority.OnLevelChanged();
                MonsterHost.OnLevelChanged();
                MonsterIndex.Invalidate();
                HitRelay.ClearCaches();
            }
            // Only changes are logged. The flag itself goes out with every state send.
            if (loading != _loading)
            {
                _loading = loading;
                // The loading flag also goes out with every state send.
                Log.Debug($"[Game] loading = {loading}");
            }
        }

        // ---- local player state send -------------------------------------------------
        private const float IdleStateInterval = 0.1f;
        float _nextStateSend;
        float _nextEquipCheck;
        PlayerEquipMsg _lastEquip;
        bool _equipSent;
        float _lastStateSentAt = -10f;
        float _sentX, _sentY, _sentZ, _sentYaw, _sentHp, _sentSync;
        PlayerFlags _sentFlags;
        int _sentLevel;
        int _sentLayers;
        byte _sentShield;
        byte _sentEnchant;
        /// <summary>
        /// Six hashes are kept. Layers past the sixth are never compared, so a change only there
        /// does not count.
        /// </summary>
        readonly int[] _sentLayerHashes = new int[6];

        // Changes made since the last send, so nothing changed goes on the wire. See SendState.
        bool StateIdle(PlayerStateMsg m)
        {
            if (m.LevelId != _sentLevel || m.Flags != _sentFlags || m.ShieldStage != _sentShield || m.Enchant != _sentEnchant)
                return false;
            // Position must move more than 0.01 on any axis to count as a change.
            if (Math.Abs(m.X - _sentX) > 0.01f || Math.Abs(m.Y - _sentY) > 0.01f || Math.Abs(m.Z - _sentZ) > 0.01f) return false;
            // DeltaAngle handles the wrap, so 359 and 1 differ by 2 degrees, not 358.
            if (Math.Abs(Mathf.DeltaAngle(m.Yaw, _sentYaw)) > 0.5f) return false;
            // Health must match exactly, while Sync may drift up to 0.05.
            if (m.Hp != _sentHp || Math.Abs(m.Sync - _sentSync) > 0.05f) return false;

            if (m.LayerCount != _sentLayers) return false;
            for (int i = 0; i < m.LayerCount && i < _sentLayerHashes.Length; i++)
                if (m.Layers[i].Hash != _sentLayerHashes[i]) return false;

            // Only the movement parameters.
            for (int i = 0; i < m.ParamCount; i++)
                if (Math.Abs(m.Params[i].Value) > 0.01f && IsMovementParam(i)) return false;
            return true;
        }

        static bool IsMovementParam(int index)
            => index < 3;

        void RememberSent(PlayerStateMsg m)
        {
            _sentLevel = m.LevelId; _sentFlags = m.Flags;
            _sentShield = m.ShieldStage; _sentEnchant = m.Enchant;
            _sentX = m.X; _sentY = m.Y; _sentZ = m.Z; _sentYaw = m.Yaw;
            _sentHp = m.Hp; _sentSync = m.Sync;
            _sentLayers = m.LayerCount;
            // Stored with the same cap as StateIdle reads, so the two never disagree on how many
            // hashes count.
            for (int i = 0; i < m.LayerCount && i < _sentLayerHashes.Length; i++)
                _sentLayerHashes[i] = m.Layers[i].Hash;
        }

        // ---- session control (UI buttons + hotkeys) ----------------------------------
        /// <summary>
        /// Sends the local player's state at the configured rate, and the equipment when it
        /// changes. Also runs while out of a level, where the state carries the Loading flag.
        /// </summary>
        void SendState(float now)
        {
            // Out of a session nothing is sampled or sent, and the equipment check below does not
            // run either.
            if (!Session.IsConnected) return;
            var hz = CoopConfig.PlayerSendRate.Value;
            if (now >= _nextStateSend)
            {
                // Rates under 1 are treated as 1 per second. For example, 20 Hz gives a sample
                // every 0.05 seconds.
                _nextStateSend = now + 1f / Math.Max(1f, hz);
                var flags = PlayerFlags.None;
                // Having no bound player is reported as Loading, so peers do not take an empty
                // sample as a real position.
                if (_loading || Sampler.Player == null) flags |= PlayerFlags.Loading;
                if (HitRelay.ClientSideHitsObserved) flags |= PlayerFlags.ClientSideHits;
                if (Life.IsSpectating) flags |= PlayerFlags.Dead | PlayerFlags.Spectating;
                // Offered but not yet agreed; what the session carries is in Session.Pvp*.
                if (Session.LocalPvp && Session.PvpAllowed) flags |= PlayerFlags.PvpOptIn;
                var msg = Sampler.Sample(_levelId, flags);
                msg.Layout = RogueLayout.BuildOf(_levelId);
                // Nothing differing from the last state sent: resent only after IdleStateInterval.
                if (StateIdle(msg) && now - _lastStateSentAt < IdleStateInterval)
                    return;
                _lastStateSentAt = now;
                // Recorded before the send, so the next comparison is against what went out.
                RememberSent(msg);
                Session.SendPlayerState(msg);
            }

            // Equipment changes are rare and cheap to check once per second.
            if (now >= _nextEquipCheck && Sampler.Player != null)
            {
                _nextEquipCheck = now + 1f;
                var equip = Sampler.SampleEquip(CoopConfig.EffectivePlayerName);
                // The first check after a join or a new session always sends, because _equipSent
                // was cleared.
                if (!_equipSent || !equip.SameAs(_lastEquip))
                {
                    Session.SendPlayerEquip(equip);
                    _lastEquip = equip; _equipSent = true;
                    Log.Debug($"[Coop] sent equipment: weapon {equip.WeaponDefineId} reserve {equip.ReserveWeaponDefineId} head {equip.HeadId} body {equip.BodyId} acc {equip.AccessoriesId}");
                }
            }
        }

        // Peers whose game built the current stage differently, so each change is reported once.
        readonly System.Collections.Generic.HashSet<byte> _apartPeers = new();

        /// <summary>
        /// Notices a peer whose game built this stage differently, and one whose build
        /// agrees again, telling the player once per change.
        /// </summary>
        void WatchBuilds()
        {
            // Nothing to report when no peer is marked apart and we are not in a level above 0.
            if (_apartPeers.Count == 0 && GameState.CurrentLevelId <= 0) return;
            var peers = Session.Peers;
            for (int i = 0; i < peers.Count; i++)
            {
                var peer = peers[i];
                bool apart = Session.IsApart(peer);
                bool was = _apartPeers.Contains(peer.Id);
                // Only a change in state is acted on, so each split or rejoin is reported once.
                if (apart == was) continue;
                if (!apart)
                {
                    _apartPeers.Remove(peer.Id);
                    Log.Info($"[Rogue] {peer} is no longer in a different build of this game's stage");
                }
                else
                {
                    _apartPeers.Add(peer.Id);
                    var level = peer.LastState.ReportedLevelId;
                    Log.Warn($"[Rogue] {peer} is in level {level} too, but their game built it differently (build {peer.LastState.Layout}, "
                             + $"this game's {RogueLayout.BuildOf(level)}): enemies, rooms and revives are not shared with them in this stage");
                    // Peer id 0 gets the host-specific wording.
                    if (peer.Id == 0) UI.Notify("Rooms differ from the host's: you each play this stage alone.");
                    else UI.Notify(
                        $"{peer.Name}'s rooms here differ from yours, so you each play this stage alone.",
                        $"{peer}'s rooms differ from this game's; each plays this stage alone");
                }
            }
        }

        float _nextAutoContinue;
        int _autoContinueAttempts;

        /// <summary>
        /// Continues past the title screen automatically when the instance profile asks for it,
        /// retrying every two seconds for a limited time.
        /// </summary>
        void AutoContinueTick(float now)
        {
            if (!InstanceProfile.AutoContinue) return;
            if (GameActive) return;                       // in a stage: job done
            if (now < _nextAutoContinue) return;
            // The next try is scheduled before the cap check. Once capped, this keeps returning
            // every two seconds and does nothing.
            _nextAutoContinue = now + 2f;
            // 300 tries two seconds apart is 600 seconds.
            if (_autoContinueAttempts >= 300) return;     // ~10 min, then stop
            _autoContinueAttempts++;

            // Logs the first three tries and then every fifteenth, which is once every thirty
            // seconds.
            PressThroughTitle(log: _autoContinueAttempts <= 3 || _autoContinueAttempts % 15 == 0);
        }

        /// <summary>
        /// One try at the title screen: submits the UI input, presses the title's button and
        /// calls Continue. Each step may fail on its own, which is why the caller retries.
        /// Returns whether the title screen was reachable at all.
        /// </summary>
        public bool PressThroughTitle(bool log)
        {
            try
            {
                var view = Il2CppUtil.FindObjectOfType<TitleView>();
                if (view == null)
                {
                    if (log) Log.Debug("[Auto] title screen not ready yet");
                    return false;
                }
                // Each step has its own try, so one throwing does not stop the others.
                try { InputManager.Instance?.UISubmitInput(null); } catch (Exception e) { if (log) Log.Debug("[Auto] UISubmitInput: " + e.Message); }
                try { view.InvokeButton(); } catch (Exception e) { if (log) Log.Debug("[Auto] InvokeButton: " + e.Message); }
                try { view.Continue(); } catch (Exception e) { if (log) Log.Debug("[Auto] Continue: " + e.Message); }
                if (log) Log.Info($"[Auto] title press + Continue() (attempt {_autoContinueAttempts})");
                return true;
            }
            catch (Exception ex)
            {
                if (log) Log.Debug("[Auto] continue failed: " + ex.Message);
                return false;
            }
        }

        bool _autoStarted;
        float _autoStartAt = -1f;
        float _autoRetryAt;
        int _autoRetries;
        bool _steamLaunchJoinChecked;

        void AutoStart(float now)
        {
            bool host = InstanceProfile.AutoHost;
            bool join = !string.IsNullOrEmpty(InstanceProfile.AutoJoin);
            if (_autoStarted)
            {
                // The join retries because the host may not be listening yet on the first attempt.
                if (join && !Session.IsActive && Session.AllowAutoJoinRetry && _autoRetries < 30 && now >= _autoRetryAt)
                {
                    _autoRetryAt = now + 5f;
                    _autoRetries++;
                    Log.Msg($"[Auto] retrying join {InstanceProfile.AutoJoin} ({_autoRetries})");
                    JoinSession(InstanceProfile.AutoJoin);
                }
                return;
            }
            // No auto action configured: this is marked done for good and costs nothing on later
            // frames.
            if (!host && !join) { _autoStarted = true; return; }
            // Loading, no level or no player restarts the settle delay, so it is measured from the
            // moment all three are ready.
            if (_loading || _levelId < 0 || GameState.LocalPlayer == null) { _autoStartAt = -1f; return; }
            // The first ready frame only sets the start time. Hosting or joining happens at least
            // three seconds later.
            if (_autoStartAt < 0f) { _autoStartAt = now + 3f; return; }      // give the scene a moment to settle
            if (now < _autoStartAt) return;
            _autoStarted = true;
            if (host) { Log.Msg("[Auto] hosting"); HostSession(); return; }
            Log.Msg("[Auto] joining " + InstanceProfile.AutoJoin);
            JoinSession(InstanceProfile.AutoJoin);
        }

        /// <summary>
        /// Applies an invitation that named the lobby before this mod was alive, which is what
        /// a game launched by the friend's invitation does (see SteamPresence.PendingLaunchJoin).
        /// Once, and only while nothing else has taken the session.
        /// </summary>
        void TrySteamLaunchJoin()
        {
            if (_steamLaunchJoinChecked || Session.IsActive) return;
            if (_levelId < 0 || _loading || GameState.LocalPlayer == null) return;
            // Marked before the lookup, so a missing or failed invitation is never checked again.
            _steamLaunchJoinChecked = true;
            var invited = SteamPresence.PendingLaunchJoin();
            // 0 means no invitation. Our own id would mean joining ourselves.
            if (invited == 0 || invited == SteamPresence.LocalSteamId) return;
            Log.Msg($"[Steam] joining {invited}, who invited us before the game started");
            UI.Notify("Joining your friend's session...");
            JoinSteamFriend(invited);
        }

        Net.INetTransport CreateTransport()
        {
            if (CoopConfig.Transport.Value == TransportKind.Steam)
            {
                // Falls back to UDP rather than failing when Steam was chosen but is not
                // available.
                if (SteamP2PTransport.IsAvailable) return new SteamP2PTransport();
                Log.Warn("[Coop] Steam is not initialised; falling back to UDP.");
                UI.Notify("Steam isn't running, so this uses a direct connection.");
            }
            return new UdpTransport();
        }

        public void HostSession()
        {
            // The name is registered before any session work, so it is handled as private in log
            // output.
            AILimitCoop.Util.LogPrivacy.RegisterName(SteamPresence.LocalName);
            Session.LocalName = CoopConfig.EffectivePlayerName;
            Session.LocalSteamId = SteamP2PTransport.LocalSteamIdOrZero;
            Session.MaxPlayers = CoopConfig.MaxPlayers.Value;
            var levels = CoopConfig.EffectiveDifficulty;
            Session.ConfiguredEnemyHpPerExtraPlayer = levels.EnemyHp;
            Session.ConfiguredBossHpPerExtraPlayer = levels.BossHp;
            Session.ConfiguredBreakResistPerExtraPlayer = levels.BreakResist;
            Session.ConfiguredAllowPvp = CoopConfig.AllowPvp.Value;
            Session.ConfiguredSyncWeakPoints = CoopConfig.SyncWeakPoints.Value;
            Session.ConfiguredPvpDamage = Net.PvpRules.DamageFor(CoopConfig.PvpDamage.Value);
            Log.Info($"[Difficulty] hosting on {CoopConfig.Difficulty.Value}: {levels}; "
                     + "PvP " + (CoopConfig.AllowPvp.Value
                         ? $"allowed (opt-in), damage {CoopConfig.PvpDamage.Value}: {Session.ConfiguredPvpDamage}"
                         : "disabled"));
            var transport = CreateTransport();
            // On failure the transport is disposed here and no session keeps it.
            if (!Session.Host(transport, CoopConfig.EffectivePort))
            {
                UI.Notify(Session.StatusText);
                transport.Dispose();
                return;
            }
            // The session is only advertised to Steam friends after hosting succeeded over the
            // Steam transport.
            if (CoopConfig.Transport.Value == TransportKind.Steam)
                SteamPresence.Advertise();
        }

        /// <summary>
        /// Joins the Steam session a friend is hosting, with no typed address.
        /// </summary>
        public void JoinSteamFriend(ulong hostSteamId)
        {
            if (hostSteamId == 0) return;
            // The transport is chosen from the setting, so force it to Steam first or a friend
            // would be joined over the wrong transport and fail to connect.
            if (CoopConfig.Transport.Value != TransportKind.Steam)
            {
                // This writes the setting itself, so the switch stays in effect after this join.
                CoopConfig.Transport.Value = TransportKind.Steam;
                Log.Info("[Coop] switched to the Steam transport to join a friend");
            }
            // The Steam id goes in as a decimal string where an address would go.
            JoinSession(hostSteamId.ToString());
        }

        /// <summary>Opens Steam's invite overlay so you can pick friends directly.</summary>
        public void InviteOverSteam()
        {
            if (!Session.IsHost)
            {
                UI.Notify("Host a session to invite friends.");
                return;
            }
            if (!SteamPresence.IsAvailable)
            {
                UI.Notify("Steam isn't running.");
                return;
            }
            // Advertised again before the overlay opens, so invited friends find the session.
            SteamPresence.Advertise();
            if (!SteamPresence.OpenInviteOverlay())
                UI.Notify("Couldn't open the Steam overlay. Check that it's turned on in Steam.");
        }

        public void JoinSession(string address)
        {
            AILimitCoop.Util.LogPrivacy.RegisterName(SteamPresence.LocalName);
            Session.LocalName = CoopConfig.EffectivePlayerName;
            Session.LocalSteamId = SteamP2PTransport.LocalSteamIdOrZero;
            var transport = CreateTransport();
            if (!Session.Join(transport, address, CoopConfig.EffectivePort))
            {
                UI.Notify(Session.StatusText);
                transport.Dispose();
            }
        }

        public void LeaveSession()
        {
            SteamPresence.StopAdvertising();
            // Leaving means wanting out: no auto-start or join retry brings us back.
            _autoStarted = true;
            // Set to int.MaxValue so the retry check (fewer than 30) can never pass again.
            _autoRetries = int.MaxValue;
            if (Session.IsActive) Session.Leave("left");
            else UI.Notify("You're not in a session.");
        }

        // ---- hold-and-release hooks (Harmony patches) ---------------------------------
        /// <summary>
        /// The game is about to reset the current scene's monsters: everything tied to the
        /// old bodies is released and every cache of them dropped.
        /// </summary>
        public void BeforeMonsterReset()
        {
            // Encounters, Summons and Presentation are null-checked here, which lets this run even
            // if a reset hook fires during construction.
            Encounters?.OnReset(GameState.CurrentLevelId);
            Summons?.OnReset();
            Presentation?.OnSceneReset();
            Threat.Clear();
            // Runs for both host and client: the held monsters of the scene being reset go
            // back to the game.
            MonsterClient.ReleaseAll();
            HealthScaling.RestoreAll();
            // The replacement monsters' colliders can land on the same ids, so the cached
            // lookups must not outlive the reset.
            MonsterIndex.Invalidate();
            HitRelay.ClearCaches();
            MonsterHost.OnLevelChanged();
        }

        /// <summary>
        /// A client reported resting in a scene. On the host, a scene we stand in is reset
        /// here and announced; otherwise the reset is forwarded to everyone.
        /// </summary>
        public void OnRemoteRest(int levelId)
        {
            // Only a connected host acts on a client's rest.
            if (!Session.IsHost || !Session.IsConnected) return;
            if (GameState.CurrentLevelId == levelId && GameActive && !Loading)
            {
                GameState.CurrentLevelRoot?.ResetMonster();
                // Goes through the local reset path, so the host's caches are cleared too and
                // clients hear it as one reset.
                OnLocalSceneReset(false);     // re-announce the fresh level to all
                return;
            }
            // A scene we are not in is only relayed, with IsDead false.
            Session.SendSceneReset(new Net.SceneResetMsg { LevelId = levelId, IsDead = false });
        }

        /// <summary>
        /// The local level got reset (died and returned, or rested). On the host every client
        /// is told to drop any monster they were holding for that level.
        /// </summary>
        public void OnLocalSceneReset(bool isDead)
        {
            Threat.Clear();
            // Any cached collider lookup is now stale.
            MonsterIndex.Invalidate();
            HitRelay.ClearCaches();
            MonsterHost.OnLevelChanged();
            // The cache clears above run on every machine. Releasing held monsters, clearing
            // authority and telling clients happen only on a connected host.
            if (!Session.IsHost || !Session.IsConnected) return;
            MonsterClient.ReleaseAll();
            Authority.Clear();
            Log.Msg("[Game] telling clients to reset their monsters (host " + (isDead ? "died" : "rested") + ")");
            Session.SendSceneReset(new Net.SceneResetMsg { LevelId = _levelId, IsDead = isDead });
        }

        /// <summary>A new GameScene is loading; its monster slots start empty (NewMonsters runs later).</summary>
        public void OnGameLoadNewScene()
        {
            World.Clear();
            HealthScaling.RestoreAll();
            Log.Info("[Game] ProcedureManager.OnLoadNewScene");
            // The per-frame cache is dropped so nothing read from the old scene is reused in the
            // new one.
            GameState.InvalidateFrameCache();
            MonsterIndex.Invalidate();
            HitRelay.ClearCaches();
        }

        /// <summary>
        /// The game finished entering a running level (ProcedureManager.StartGameInitAllLogic).
        /// _levelId is cleared so TrackLevel re-derives the new level id on the next frame.
        /// </summary>
        public void OnGameStart()
        {
            Log.Info("[Game] ProcedureManager.StartGameInitAllLogic -> game active");
            GameState.InvalidateFrameCache();
            // Any failure is ignored. Hashes that cannot be read must not stop the level from
            // activating.
            try { AnimSync.PlayerParamHashes(); } catch { }   // the animator exists by now; read its hashes once
            GameActive = true;
            // Forces TrackLevel to see a level change on the next frame, even if the id is the
            // same as before.
            _levelId = -1;
        }

        /// <summary>All co-op bookkeeping removed so nothing runs between game sessions.</summary>
        public void OnGameClose()
        {
            World.Clear();
            HealthScaling.RestoreAll();
            Log.Info("[Game] ProcedureManager.CloseAllLogic -> game inactive");
            GameState.InvalidateFrameCache();
            GameActive = false;
            Life.OnGameClose();              // put the player back to normal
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
            _levelId = -1;
            _loading = true;
            MonsterIndex.Invalidate();
            HitRelay.ClearCaches();
            MonsterHost.OnLevelChanged();
            // Runs after Authority and the host are reset. Monsters go back to the game before the
            // ghosts are removed.
            MonsterClient.ReleaseAll();  // back to the game's own engines
            Authority.Clear();
            Ghosts.DespawnAll();
            Sampler.Bind(null);
            // The fake ghost is only removed when one exists, because this call toggles.
            if (_fakeGhost != null) ToggleFakeGhost();
        }

        // ---- dev: queued work for dev commands -----------------------------------------
        Action _frameAction;
        float _frameActionUntil;
        Action _delayedAction;
        float _delayedAt;

        /// <summary>Runs the action once a frame for the given number of seconds.</summary>
        public void RunEachFrame(float seconds, Action action)
        {
            // Only one frame action is kept. A new call replaces the previous one.
            _frameAction = action;
            _frameActionUntil = UnityEngine.Time.realtimeSinceStartup + seconds;
        }

        /// <summary>Runs the action once, after the given number of seconds.</summary>
        public void RunAfter(float seconds, Action action)
        {
            // Only one delayed action is kept. A new call replaces the previous one.
            _delayedAction = action;
            _delayedAt = UnityEngine.Time.realtimeSinceStartup + seconds;
        }

        void PumpFrameAction(float now)
        {
            if (_delayedAction != null && now >= _delayedAt)
            {
                // Cleared before it runs, so an action that calls RunAfter can schedule another
                // one.
                var action = _delayedAction;
                _delayedAction = null;
                try { action(); } catch (Exception ex) { Log.Warn("[Dev] delayed action: " + ex.Message); }
            }
            if (_frameAction == null) return;
            // Expires the first frame past the deadline without running on that frame.
            if (now > _frameActionUntil) { _frameAction = null; return; }
            // A throwing action is dropped, so it does not fail every frame until it expires.
            try { _frameAction(); }
            catch (Exception ex) { Log.Warn("[Dev] frame action: " + ex.Message); _frameAction = null; }
        }

        // ---- dev: a fake ghost mirroring the local player -------------------------------
        RemotePlayer _fakeGhost;
        Peer _fakePeer;
        float _nextFakeSend;

        public bool FakeGhostActive => _fakeGhost != null;

        public void ToggleFakeGhost()
        {
            if (_fakeGhost != null)
            {
                try { _fakeGhost.Despawn(); }
                catch (Exception ex) { Log.Error("[Fake] despawn", ex); }
                _fakeGhost = null;
                _fakePeer = null;
                Log.Msg("[Fake] fake ghost removed");
                return;
            }
            // Uses fixed peer id 250 and is never added to Session, so nothing about it goes on
            // the wire.
            _fakePeer = new Peer { Id = 250, Name = "FakeGhost", HandshakeDone = true };
            _fakeGhost = new RemotePlayer(_fakePeer);
            Log.Msg("[Fake] fake ghost enabled (mirrors the local player 2m to the side)");
        }

        void UpdateFakeGhost(float now)
        {
            if (_fakeGhost == null) return;
            var player = GameState.LocalPlayer;
            // Binds the sampler itself, because without a session Update's own bind is skipped.
            Sampler.Bind(player);
            if (player != null && now >= _nextFakeSend)
            {
                // 0.05 seconds between samples is 20 per second.
                _nextFakeSend = now + 0.05f;
                var sample = Sampler.Sample(_levelId, PlayerFlags.None);
                _fakeState.CopyFrom(sample);
                var root = GameState.SafeRoot(player);
                // Without a root it falls back to world right, so the ghost still sits beside the
                // player.
                var side = root != null ? root.right : Vector3.right;
                // Shifted two units sideways on X and Z only, so the ghost stays at the player's
                // height.
                _fakeState.X += side.x * 2f;
                _fakeState.Z += side.z * 2f;
                // Overwrites the copied peer id, so the sample is treated as coming from the fake
                // peer.
                _fakeState.PeerId = 250;
                _fakeGhost.OnState(_fakeState, now);
                // Equipment is only sent until the ghost has spawned, so its look is set once.
                if (!_fakeGhost.IsSpawned && Sampler.Player != null)
                    _fakeGhost.OnEquip(Sampler.SampleEquip("FakeGhost"));
            }
            // Updated every frame, even between samples, so the ghost keeps moving smoothly.
            _fakeGhost.Update(now, _levelId, _loading, Ghosts.HolderTransform);
        }
    }
}
