using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Logic.RoguelikeAbility;
using Random = UnityEngine.Random;

namespace AILimitCoop.Game
{
    // Roguelike areas build their room layout at random every load, and decide which preset a
    // room uses only after a player has entered it. This keeps a run identical across players:
    //
    //  - the run's rooms come from one seed the host drew, applied to the passes a level load
    //    runs (its floors, then its route and enemies), and sent before the scene loads so the
    //    other players have it by the time that scene loads;
    //  - on top of that the game rolls things the seed does not cover, so two builds can still
    //    end up on different rooms. So once an area has built, the presets its rooms ended up
    //    using are sent too, and a game applies the ones it can and reports the rest.
    public sealed partial class RogueLayoutSync
    {
        private const float KeepSeconds = 600f;   // a shared layout older than this is stale: roll
        private const int MaxStack = 30;
        private readonly CoopRuntime _rt;

        // A published run layout, who has used it already, and whether this game published it.
        // A layout used once is gone (the area builds a new room group when the player moves on);
        // a different one arriving later is just reported, since everyone else is already playing.
        private AILimitCoop.Net.RogueLayoutMsg? _shared;
        private float _sharedAt;
        private bool _sharedUsed;
        private bool _floorsBuilt;
        private bool _areasBuilt;
        private AILimitCoop.Net.RogueLayoutMsg? _actual;   // every pick this game's current build ended up using
        private bool _mine;             // this game published the shared layout
        private int _loading;
        private int _floorDepth;
        private int _areaDepth;
        private int _floorCalls;
        private int _areaCalls;
        private int _stack;
        private int _stackLen;
        public int Sent;
        public int Applied;
        public int Late;
        public int Conflicts;
        public int RunOutcomesApplied;

        // A build is one seed for the level's passes; anyone whose build differs plays a build
        // of its own.
        public const int RunFirstLevel = 11002;   // the game's first, stage-one level
        private int _runSeed;                     // the seed of the run
        private AILimitCoop.Net.RogueRunMsg? _hostRun;
        private int _buildLevel;                  // the level currently being built
        private int _build;
        private int _buildPasses;
        private bool _buildOwn;                   // this game rolls all of it on its own

        // Which maps the stage loads. The game rolls them itself, so two games can load
        // different maps for the same stage; the first game's maps are shared and followed.
        private int _buildScenes;                 // the maps the current build loads, folded in
        private int _scenesStep;                  // which of the two maps a stage asks for next
        private bool _scenesDone;
        private List<int>? _scenesFollow;         // the maps to load instead, when a teammate's build came first
        private readonly List<int> _scenesOwn = new List<int>();
        private readonly List<int> _scenesUsed = new List<int>();

        // Every stage's maps a teammate has told this game about.
        private readonly List<(int level, int seed, List<int> scenes)> _teamScenes = new List<(int, int, List<int>)>();
        private const int MaxTeamScenes = 8;
        public int ScenesShared;
        public int ScenesFollowed;
        public int ScenesDiffered;
        public int Resumed;

        public const int Stage2Level = 11009;
        private readonly HashSet<(int level, int kind)> _scopedLogged = new HashSet<(int, int)>();

        // The hub's seed is published again now and then while it is up, for the players who
        // join it later, together with the host's Furnace progress when that changed.
        private float _nextHubPublish;
        private int _sentProgress = -1;

        // Set when a player arrives, so the next republish carries the progress again.
        private bool _publishProgress;
        private readonly Dictionary<int, int> _peerLevels = new Dictionary<int, int>();

        // The host's Furnace progress for the run, applied around the rolls that read it so a
        // build is made on the same rooms the host builds.
        private (int seed, int value) _hostProgress;
        private bool _progressFromRun;
        private int _progressDepth;
        private int _progressOwn;
        private int _progressApplied;
        private bool _progressWritten;
        private readonly Stack<int> _scopedProgress = new Stack<int>();
        public int ProgressApplied;
        public int ProgressMatched;
        public int ProgressReceived;
        public int Pinned;
        public const int RunStartScope = 6;
        public const int MapsScope = 10;      // the two maps a stage loads
        private Random.State _mapsPrevious;
        private bool _mapsSeeded;
        public int MapsSeeded;

        // Areas whose preset list was narrowed to the shared preset, with their own list.
        private readonly List<(SenseGame.AreaMonsterInfo info, Il2CppSystem.Collections.Generic.List<SenseGame.PresetConfig> original,
            Il2CppSystem.Collections.Generic.List<SenseGame.PresetConfig> pinned)> _pins =
            new List<(SenseGame.AreaMonsterInfo, Il2CppSystem.Collections.Generic.List<SenseGame.PresetConfig>, Il2CppSystem.Collections.Generic.List<SenseGame.PresetConfig>)>();

        // The hub's level id.
        public const int HubLevel = 11001;

        // The host republishes the next run's seed this often while the hub is open, so a player
        // who joins later gets it on arrival rather than only by chance.
        private const float HubRepublishSeconds = 10f;

        public RogueLayoutSync(CoopRuntime rt)
        {
            _rt = rt;
            rt.Session.OnRogueLayout += Receive;
            rt.Session.OnRogueRun += ReceiveRun;
            rt.Session.OnSessionEnded += _ => Clear();
            rt.Session.OnPeerJoined += peer => { PublishSoon(); ResumeRunFor(peer); };
            rt.Session.OnPeerLeft += peer => { if (peer != null) _peerLevels.Remove(peer.Id); };
            rt.Session.OnPlayerState += PeerState;
        }

        private void PublishSoon()
        {
            _nextHubPublish = 0f;
            _publishProgress = true;
        }

        // True for the run's levels after its first; the hub has its own level, which is
        // deliberately none of these.
        public static bool IsLaterRunLevel(int level) =>
            level > RunFirstLevel && level < 11100;

        // True on the level where the game rolls which two maps a stage loads (see MapChoices).
        public static bool PicksMaps(int level) => level == Stage2Level;

        private void ResumeRunFor(AILimitCoop.Net.Peer? peer)
        {
            try
            {
                // Only the host resends, and only while it stands on a run level and holds the
                // run's seed.
                if (!Enabled || peer == null || !_rt.Session.IsHost || _runSeed == 0 || !IsRunLevel(GameState.CurrentLevelId)) return;
                int sent = 0;
                // The run's seed first, so the joining player builds the run's levels from it.
                if (_rt.Session.SendRogueLayoutTo(peer, WithProgress(new AILimitCoop.Net.RogueLayoutMsg { LevelId = RunFirstLevel, Seed = _runSeed }))) sent++;
                // One message per stage's maps the host knows.
                foreach (var (level, seed, scenes) in _teamScenes)
                    if (seed == DerivedSeed(_runSeed, level))
                    {
                        var sc = new AILimitCoop.Net.RogueLayoutMsg { LevelId = level, Seed = seed };
                        sc.Scenes.AddRange(scenes);
                        if (_rt.Session.SendRogueLayoutTo(peer, sc)) sent++;
                    }
                // And the stage the host is on now, by its area presets.
                int level2 = GameState.CurrentLevelId;
                int rooms = 0;
                // The current stage's area presets go out only when the held layout belongs to
                // this stage of this run and has picks.
                if (IsLaterRunLevel(level2) && _shared != null && _shared.LevelId == level2 && _shared.Seed == DerivedSeed(_runSeed, level2) && _shared.Picks.Count > 0 && _rt.Session.SendRogueLayoutTo(peer, _shared))
                    rooms = _shared.Picks.Count;
                if (sent > 0)
                {
                    Resumed++;
                    // The first send is the run seed, so sent minus one is the number of stage map
                    // lists.
                    Util.Log.Info($"[Rogue] a player joined during this run; sent them its seed, {sent - 1} stage map list(s) and {rooms} area(s) of level {level2}");
                }
            }
            catch (Exception e) { Util.Log.Warn("[Rogue] resending this run to a joining player failed: " + e.Message); }
        }

        private void PeerState(AILimitCoop.Net.Peer? peer, AILimitCoop.Net.PlayerStateMsg? state)
        {
            if (peer == null || state == null || !_rt.Session.IsHost) return;
            // Repeated states on the same level are ignored, so a republish happens only when a
            // player changes level.
            if (_peerLevels.TryGetValue(peer.Id, out var prev) && prev == state.LevelId) return;
            _peerLevels[peer.Id] = state.LevelId;
            // A player arriving in the hub gets the seed and the progress again soon.
            if (state.LevelId == HubLevel) PublishSoon();
        }

        public void Tick(float now)
        {
            if (!Enabled) return;
            // Republishing happens only on the host while it idles in the hub, not during a load.
            if (!_rt.Session.IsHost || GameState.CurrentLevelId != HubLevel || GameState.IsLoadingLevel) return;
            if (now < _nextHubPublish) return;
            _nextHubPublish = now + HubRepublishSeconds;
            try
            {
                if (!HasSeedFor(RunFirstLevel))
                {
                    // No seed for the next run is held yet, so draw and publish one now.
                    EnsureHostSeed(RunFirstLevel);
                }
                // Republish the seed, with this game's Furnace progress whenever it changed
                // or a player just arrived.
                else if (_publishProgress || CurrentProgress() != _sentProgress)
                    _rt.Session.SendRogueLayout(WithProgress(_shared));
                else
                    _rt.Session.SendRogueLayout(new AILimitCoop.Net.RogueLayoutMsg { LevelId = _shared!.LevelId, Seed = _shared.Seed });
                _publishProgress = false;
            }
            catch (Exception e) { Util.Log.Warn("[Rogue] publishing the next run's seed from the hub failed: " + e.Message); }
        }

        // A later level's seed, derived from the run's, so no player's draw has to come before
        // the level loads.
        private static int DerivedSeed(int runSeed, int level) => MixSeed(runSeed, 7, level);

        private void NoteRunSeed()
        {
            if (_shared != null && _shared.LevelId == RunFirstLevel && _shared.Seed != 0) _runSeed = _shared.Seed;
        }

        private int SeedFor(int level)
        {
            if (_shared != null && _shared.LevelId == level && _shared.Seed != 0) return _shared.Seed;
            // The run's first level falls back to the run's seed; a later one derives its own
            // from it.
            if (level == RunFirstLevel) return _runSeed;
            return IsLaterRunLevel(level) && _runSeed != 0 ? DerivedSeed(_runSeed, level) : 0;
        }

        // Rolls one of the level's scopes from the shared seed instead of the machine's own state,
        // keeping the game's own previous state so it can go back after that scope; returns
        // false when the roll has to be the game's own.
        public bool TryBeginScoped(int kind, int key, int level, string what, out Random.State previous)
        {
            previous = default;
            try
            {
                if (level <= 0) return false;
                if (!Enabled) return false;
                int seed = SeedFor(level);
                if (seed == 0)
                {
                    // The kind is stored negated, so the "no seed" warning and the "rolled from
                    // the seed" message are each logged once per level and kind, without blocking
                    // each other.
                    if (_scopedLogged.Add((level, -kind)))
                        Util.Log.Warn($"[Rogue] level {level}: no shared seed for {what}; this game rolls it alone");
                    return false;
                }
                previous = Random.state;
                // Each scope is seeded from the level's seed mixed with its kind and key, so a
                // scope's rolls do not depend on how many rolls came before it.
                Random.InitState(MixSeed(seed, kind, key));
                if (_scopedLogged.Add((level, kind)))
                    Util.Log.Info($"[Rogue] level {level}: {what} rolled from the shared seed");
                // The run-starting rolls and the stage's maps read Furnace's progress, so the
                // host's progress is in place for them and this game's own comes back after.
                int hold;
                // Each successful begin pushes one marker, and EndScoped pops it. The marker says
                // what to undo: 1 closes the run-progress bracket, 2 puts back the host's progress
                // after a scope that ran on this game's own, and 0 means nothing.
                if (kind == RunStartScope || kind == MapsScope) { BeginRunProgress(level, what); hold = 1; }
                else if (_progressWritten) { SetRunProgress(_progressOwn); hold = 2; }
                else hold = 0;
                _scopedProgress.Push(hold);
                return true;
            }
            catch (Exception e) { Util.Log.Warn($"[Rogue] seeding {what} failed; this game rolls it alone: " + e.Message); return false; }
        }

        public void EndScoped(Random.State previous)
        {
            try { Random.state = previous; }
            catch (Exception e) { Util.Log.Warn("[Rogue] restoring the random generator failed: " + e.Message); }
            int hold = _scopedProgress.Count > 0 ? _scopedProgress.Pop() : 0;
            if (hold == 1) { EndRunProgress(); return; }
            // The host's value goes back only if the scope left progress at this game's own value;
            // anything else was changed by the roll and is kept.
            if (hold == 2 && _progressWritten && RunProgress() == _progressOwn) SetRunProgress(_progressApplied);
        }

        // How far the game's Furnace goes, attached to what the host sends so the other games
        // can build the run's rooms on the same footing.
        private AILimitCoop.Net.RogueLayoutMsg? WithProgress(AILimitCoop.Net.RogueLayoutMsg? msg)
        {
            if (msg == null || !_rt.Session.IsHost) return msg;
            try { _sentProgress = CurrentProgress(); RogueProgress.Put(msg, _sentProgress); }
            catch (Exception e) { Util.Log.Warn("[Rogue] reading this game's Furnace progress failed: " + e.Message); }
            return msg;
        }

        // The progress the game's Furnace rolls read: the run's progress once a run is on,
        // the saved progress before that.
        private int CurrentProgress() => _progressFromRun ? RunProgress() : SaveProgress();

        private void NoteHostProgress(AILimitCoop.Net.RogueLayoutMsg msg)
        {
            if (_rt.Session.IsHost || !RogueProgress.TryRead(msg, out int progress)) return;
            // The progress is filed under the run's seed: directly for the first level, or through
            // the run seed when a later level's seed matches the one derived from it. Any other
            // message carries no progress this game can place.
            int seed = msg.LevelId == RunFirstLevel ? msg.Seed
                : IsLaterRunLevel(msg.LevelId) && _runSeed != 0 && msg.Seed == DerivedSeed(_runSeed, msg.LevelId) ? _runSeed
                : 0;
            // A repeat of the progress already held is ignored, so the counter and the log count
            // changes only.
            if (seed == 0 || (_hostProgress.seed == seed && _hostProgress.value == progress)) return;
            _hostProgress = (seed, progress);
            ProgressReceived++;
            Util.Log.Info($"[Rogue] run {seed}: the host's Furnace progress is {progress} (this save {SaveProgress()}, this run {RunProgress()}); " +
                "this game builds the run's rooms with it");
        }

        // Brackets a roll that reads the run's Furnace progress with the host's progress of that
        // run, restoring the game's own afterwards unless the roll changed it. Nested brackets
        // share the outermost one.
        private void BeginRunProgress(int level, string what)
        {
            // Only the outermost bracket reads and writes progress; nested begins just raise the
            // depth, which EndRunProgress lowers again.
            if (_progressDepth++ > 0) return;
            _progressWritten = false;
            try
            {
                // The host's own progress is the reference, so the host never overrides. A client
                // does so only once it has received the host's progress.
                if (_rt.Session.IsHost || _hostProgress.seed == 0) return;
                int seed = level == RunFirstLevel ? SeedFor(RunFirstLevel) : _runSeed;
                // The host's progress is tied to the run seed it came with, so it is never applied
                // to a different run.
                if (seed == 0 || seed != _hostProgress.seed) return; // no run seed, or a run past the one in hand
                int own = RunProgress();
                // -1 means the run's progress is unknown; nothing is written then, so nothing has
                // to be restored later.
                if (own < 0) return;
                if (own == _hostProgress.value) { ProgressMatched++; return; }
                SetRunProgress(_hostProgress.value);
                // The game's own value and the written value are both kept, so RestoreProgress can
                // tell whether the roll itself changed progress meanwhile.
                _progressOwn = own;
                _progressApplied = _hostProgress.value;
                _progressWritten = true;
                ProgressApplied++;
                if (_scopedLogged.Add((level, 1000 + _hostProgress.value)))
                    Util.Log.Info($"[Rogue] level {level}: {what} built with the host's Furnace progress {_hostProgress.value} " +
                        $"instead of this save's {own}, so the progress-gated rolls match the host's");
            }
            catch (Exception e)
            {
                _progressWritten = false;
                Util.Log.Warn("[Rogue] building with the host's Furnace progress failed: " + e.Message);
            }
        }

        private void EndRunProgress()
        {
            // The depth never drops below zero; progress is restored only when the outermost
            // bracket closes.
            if (_progressDepth <= 0 || --_progressDepth > 0) return;
            RestoreProgress();
        }

        private void RestoreProgress()
        {
            if (!_progressWritten) return;
            _progressWritten = false;
            // RogueProgress.ShouldRestore decides from the own value, the applied value and the
            // current value whether putting the own value back would undo a change the game made
            // itself.
            try { if (RogueProgress.ShouldRestore(_progressOwn, _progressApplied, RunProgress())) SetRunProgress(_progressOwn); }
            catch (Exception e) { Util.Log.Warn("[Rogue] restoring this game's Furnace progress failed: " + e.Message); }
        }

        // Unwinds a seeded build that failed part-way: its pins, its nesting and its Furnace
        // progress override.
        public void AbortBuildScopes()
        {
            UnpinShared();
            _floorDepth = 0;
            _areaDepth = 0;
            _stack = 0;
            _stackLen = 0;
            _progressDepth = 0;
            _scopedProgress.Clear();
            if (!_progressWritten) return;
            RestoreProgress();
            Util.Log.Warn("[Rogue] a seeded room build failed part-way; this game's Furnace progress was put back");
        }

        // Hook from the game's run start: the host shares the run's start outcomes (its random
        // portal and the bosses of stages 2 and 3); another game applies the host's ones.
        public void RunInitialized(RoguelikeManager manager)
        {
            try
            {
                if (!Enabled || manager is null) return;
                int seed = SeedFor(RunFirstLevel);
                if (_rt.Session.IsHost)
                {
                    if (seed == 0)
                    {
                        Util.Log.Warn("[Rogue] this run started without a shared seed; its start outcomes are not shared");
                        return;
                    }
                    var run = new AILimitCoop.Net.RogueRunMsg { RunSeed = seed, RandomPortal = manager.GameStage1RandomPortal };
                    CopyInts(manager.Stage2RandomBossList, run.Stage2Bosses);
                    CopyInts(manager.Stage3RandomBossList, run.Stage3Bosses);
                    _rt.Session.SendRogueRun(run);
                    Util.Log.Info($"[Rogue] run {seed} started on the host: random portal {run.RandomPortal}, stage 2 bosses [{string.Join(",", run.Stage2Bosses)}], " +
                        $"stage 3 bosses [{string.Join(",", run.Stage3Bosses)}]; shared with the other players");
                    _progressFromRun = true;
                    // Once the run is on, the seed is resent carrying the run's progress rather
                    // than the save's.
                    if (_shared != null && _shared.LevelId == RunFirstLevel && _shared.Seed == seed)
                        _rt.Session.SendRogueLayout(WithProgress(_shared));
                    return;
                }
                // The host's outcomes apply only if they came for this run's seed; otherwise they
                // wait in _hostRun until ReceiveRun sees a matching seed.
                if (_hostRun != null && _hostRun.RunSeed == seed)
                    ApplyRun(manager, _hostRun, "at this game's run start");
                else if (seed == 0)
                {
                    Util.Log.Warn("[Rogue] this run started before the host's run data arrived; its rooms will differ from the host's");
                    _rt.UI.Notify("Rooms out of sync with the host. Restart the run from the Trial Hall.");
                }
                else
                    Util.Log.Info($"[Rogue] run {seed} started here; waiting for the host's run outcomes");
            }
            catch (Exception e) { Util.Log.Warn("[Rogue] sharing the run's start outcomes failed: " + e.Message); }
        }

        private void ReceiveRun(AILimitCoop.Net.RogueRunMsg? msg)
        {
            try
            {
                if (msg == null || !msg.IsValid || _rt.Session.IsHost) return;
                _hostRun = msg;
                var manager = RoguelikeManager.Instance;
                // Outcomes that arrive after this game's run started are applied at once; earlier
                // ones are kept for RunInitialized.
                if (manager is not null && SeedFor(RunFirstLevel) == msg.RunSeed)
                    ApplyRun(manager, msg, "as it arrived");
            }
            catch (Exception e) { Util.Log.Warn("[Rogue] applying the host's run outcomes failed: " + e.Message); }
        }

        private void ApplyRun(RoguelikeManager manager, AILimitCoop.Net.RogueRunMsg msg, string when)
        {
            // The game's own outcomes are copied before being overwritten, only to log whether
            // they differed.
            bool ownPortal = manager.GameStage1RandomPortal;
            var ownStage2 = new List<int>();
            CopyInts(manager.Stage2RandomBossList, ownStage2);
            var ownStage3 = new List<int>();
            CopyInts(manager.Stage3RandomBossList, ownStage3);
            manager.GameStage1RandomPortal = msg.RandomPortal;
            manager.Stage2RandomBossList = FillInts(manager.Stage2RandomBossList, msg.Stage2Bosses);
            manager.Stage3RandomBossList = FillInts(manager.Stage3RandomBossList, msg.Stage3Bosses);
            RunOutcomesApplied++;
            bool same = ownPortal == msg.RandomPortal && ownStage2.SequenceEqual(msg.Stage2Bosses) && ownStage3.SequenceEqual(msg.Stage3Bosses);
            Util.Log.Info($"[Rogue] run {msg.RunSeed}: applied the host's run outcomes {when}" +
                (same ? " (this game had rolled the same)" : $" (this game had random portal {ownPortal}, stage 2 [{Ids(ownStage2)}], stage 3 [{Ids(ownStage3)}])"));
        }

        private static void CopyInts(Il2CppSystem.Collections.Generic.List<int>? from, List<int> into)
        {
            if (from is null) return;
            // At most 16 boss ids are copied.
            for (int i = 0; i < from.Count && into.Count < 16; i++) into.Add(from[i]);
        }

        private static Il2CppSystem.Collections.Generic.List<int> FillInts(Il2CppSystem.Collections.Generic.List<int>? list, List<int> values)
        {
            // The game's list object is reused when there is one, so any other holder of it sees
            // the host's values.
            if (list is null) list = new Il2CppSystem.Collections.Generic.List<int>();
            list.Clear();
            foreach (int v in values) list.Add(v);
            return list;
        }

        private bool Enabled => CoopConfig.SyncRogueLayout.Value && _rt.Session.IsConnected;

        // Hook for the end of a level load: ends any maps roll still open.
        public void LevelChanged(int level)
        {
            if (level <= 0) return;
            // A map-picking level that finished loading with no full map pick had its maps neither
            // shared nor followed; that is logged.
            if (_loading == level && PicksMaps(level) && Enabled && !_scenesDone)
                Util.Log.Warn($"[Rogue] level {level}: loaded without a recognised map pick; its maps were not shared or followed");
            EndMapsRoll(); _loading = 0;
        }

        public void OnGameClose()
        {
            // A seed published for a level that is not built yet outlives the scene teardown.
            if (ShouldKeepPending())
            {
                // Cancel the current build/presets, but keep the seed for the next stage.
                ResetBuildFlags(); _actual = null;
                _loading = 0;
                Util.Log.Info($"[Rogue] keeping the pending layout for level {_shared!.LevelId} across scene teardown");
                return;
            }
            Clear(keepRun: true);
        }

        public void LevelLoading(int level)
        {
            EndMapsRoll();
            _scenesStep = 0; _scenesDone = false;
            // A seed still unused for this level survives the load; a used seed, or one for
            // another level, is dropped.
            if (!HasUnusedSeedFor(level))
            {
                if (_sharedUsed || (_shared != null && _shared.LevelId != level))
                { _shared = null; _sharedUsed = false; _mine = false; _sharedAt = 0f; }
            }
            ResetBuildFlags();
            _actual = null;
            _loading = level;
            // A level past the run's first gets a seed derived from the run's, unless one is
            // already held for it.
            if (Enabled && level > 0 && !HasSeedFor(level) && _runSeed != 0 && IsLaterRunLevel(level))
            {
                _shared = new AILimitCoop.Net.RogueLayoutMsg { LevelId = level, Seed = DerivedSeed(_runSeed, level) };
                _sharedAt = UnityEngine.Time.realtimeSinceStartup;
                _sharedUsed = false;
                _mine = _rt.Session.IsHost;
                if (_rt.Session.IsHost) { _rt.Session.SendRogueLayout(_shared); Sent++; }
                Util.Log.Info($"[Rogue] level {level}: layout seed {_shared.Seed} derived from this run's seed, so every game builds it alike whoever arrives first");
            }
            if (Enabled && IsRunLevel(level) && _rt.Session.IsHost) EnsureHostSeed(level);
            ExpectBuild(level);
        }

        // The build this game ended up with on that level, folded with the maps it loaded;
        // 0 for any other level or when no build is known.
        public int BuildOf(int level)
        {
            if (level <= 0 || level != _buildLevel || _build == 0) return 0;
            // The map fingerprint is folded in, so two games on one seed but different maps report
            // different builds.
            return _buildScenes != 0 ? MixSeed(_build, 9, _buildScenes) : _build;
        }

        // True when two games are playing the same run level on different builds of it.
        public static bool Separate(int level, int build, int otherLevel, int otherBuild) =>
            level == otherLevel && IsRunLevel(level) && build != 0 && otherBuild != 0 && build != otherBuild;

        // A run level builds its rooms once per pass of its setup (the floors, then the areas);
        // a pass with no shared seed is the game's own build of the level, and once this game
        // has rolled its own build the rest of that level's passes stay its own.
        private void ExpectBuild(int level)
        {
            _buildLevel = level;
            _buildPasses = 0;
            _buildScenes = 0;
            // A seed counts only when it is for this level, non-zero and fresh.
            int seed = IsRunLevel(level) && Enabled && HasSeedFor(level) ? _shared!.Seed : 0;
            // Without a shared seed the build is this game's own from the start.
            _buildOwn = IsRunLevel(level) && seed == 0;
            _build = !IsRunLevel(level) ? 0
                : seed != 0 ? seed
                : OwnBuild();
        }

        // Folds one pass of the level's setup into the build it belongs to: the first pass
        // names the build, a later pass keeps it only while it ran on the same seed, and any
        // other pass means this game has rolled a build of its own.
        private void NoteBuild(int level, int seed, string what)
        {
            if (level <= 0 || !IsRunLevel(level)) return;
            // A pass on a level the build was not set up for starts a fresh own build, because
            // ExpectBuild did not run for it.
            if (level != _buildLevel) { _buildLevel = level; _buildPasses = 0; _buildOwn = true; _build = OwnBuild(); _buildScenes = 0; }
            // This records whether the build was already this game's own before this pass, so that
            // "plays its own build" is logged only when the build first turns own.
            bool keptOwn = _buildOwn && _buildPasses > 0;
            if (_buildPasses == 0)
            {
                // The first pass decides whether its build can be shared at all: a game that
                // had no seed in hand rolled a build of its own.
                if (seed != 0) { _build = seed; _buildOwn = false; }
                else if (!_buildOwn) { _build = OwnBuild(); _buildOwn = true; }
            }
            else if (seed == 0 || seed != _build)
            {
                // A pass that rolled on its own after a shared one names nothing anyone else
                // can share; a re-application of this game's own build keeps it.
                if (!_buildOwn) _build = OwnBuild();
                _buildOwn = true;
            }
            _buildPasses++;
            if (_buildOwn && !keptOwn)
                Util.Log.Info($"[Rogue] level {level}: {what} rolled without the host's seed, so this game plays its own build of " +
                    $"this stage; a player on another build of it counts as being elsewhere until the next stage");
        }

        // Which two maps a stage loads, seeded at the two rolls that decide them, and then
        // settled: either the maps of a teammate's build this game was told about first, so the
        // team plays the stage on one build, or the ones this game picked, shared once both
        // are known.
        public void SceneLookup(ref int id)
        {
            int level = _loading;
            // Any lookup outside a map-picking level's load, or after both maps are settled, ends
            // the tracking and any seeded maps roll.
            if (level <= 0 || _scenesDone || !PicksMaps(level)) { _scenesStep = 0; EndMapsRoll(); return; }
            try
            {
                // A lookup of the level's own id starts a stage's map picks. The level id is the
                // first entry of both the own list and the used list, so the fingerprint covers
                // it.
                if (id == level)
                {
                    EndMapsRoll(); _scenesStep = 1; _scenesOwn.Clear(); _scenesUsed.Clear();
                    _scenesOwn.Add(id); _scenesUsed.Add(id);
                    _scenesFollow = Enabled ? TeamScenesFor(level) : null;
                    // When a teammate's maps are known they replace this game's picks, so the maps
                    // roll is left unseeded; otherwise the shared seed rolls both maps, so that
                    // games with the same seed pick alike.
                    if (_scenesFollow == null && Enabled)       // the shared seed rolls both maps
                        _mapsSeeded = TryBeginScoped(MapsScope, level, level, "the stage's maps", out _mapsPrevious);
                }
                else if (_scenesStep != 0)
                {
                    var choices = MapChoices.Invoke(_scenesStep);
                    // An id outside that step's choices is not a map pick, so tracking stops
                    // rather than recording a wrong map.
                    if (choices == null || Array.IndexOf(choices, id) < 0) { _scenesStep = 0; EndMapsRoll(); return; }
                    int own = id;
                    // The teammate's map replaces this game's pick only when it is among this
                    // step's valid choices; otherwise the game's own pick stands.
                    if (_scenesFollow != null && _scenesStep < _scenesFollow.Count && Array.IndexOf(choices, _scenesFollow[_scenesStep]) >= 0)
                        id = _scenesFollow[_scenesStep];
                    _scenesOwn.Add(own); _scenesUsed.Add(id);
                    // Step 1 moves on to step 2. Step 2 settles the stage: it ends the seeded roll
                    // before sharing, so the game's own random state is back in place.
                    if (_scenesStep == 1) _scenesStep = 2; else { _scenesStep = 0; _scenesDone = true; EndMapsRoll(); EndScenes(level); }
                }
            }
            catch (Exception e) { _scenesStep = 0; EndMapsRoll(); Util.Log.Warn("[Rogue] reading the stage's maps failed: " + e.Message); }
        }

        private void EndMapsRoll()
        {
            if (!_mapsSeeded) return;
            _mapsSeeded = false;
            MapsSeeded++;
            EndScoped(_mapsPrevious);
        }

        private void EndScenes(int level)
        {
            try
            {
                // The fingerprint is set even on an empty pick, which folds to 0, so a stale
                // fingerprint never carries over into this level's build.
                if (level == _buildLevel) _buildScenes = SceneFingerprint(_scenesUsed);
                // Nothing picked, so nothing to share.
                if (_scenesUsed.Count == 0) return;
                if (_scenesFollow != null)
                {
                    ScenesFollowed++;
                    bool same = _scenesOwn.SequenceEqual(_scenesUsed);
                    Util.Log.Info($"[Rogue] level {level}: loading the maps a teammate's game loaded first ({Ids(_scenesUsed)})" +
                        (same ? "; this game had picked the same" : " instead of this game's own pick (" + Ids(_scenesOwn) + ")"));
                    return;
                }
                if (!Enabled) return;
                int seed = SeedFor(level);
                if (seed == 0)
                {
                    Util.Log.Info($"[Rogue] level {level}: loaded maps {Ids(_scenesUsed)} without this run's seed; they are not shared");
                    return;
                }
                RememberScenes(level, seed, _scenesUsed);
                var msg = new AILimitCoop.Net.RogueLayoutMsg { LevelId = level, Seed = seed };
                msg.Scenes.AddRange(_scenesUsed);
                _rt.Session.SendRogueLayout(msg);
                Sent++;
                ScenesShared++;
                Util.Log.Info($"[Rogue] level {level}: this game loaded the stage first; shared its maps ({Ids(_scenesUsed)}) so every game loads the same");
            }
            catch (Exception e) { Util.Log.Warn("[Rogue] sharing the stage's maps failed: " + e.Message); }
        }

        // True while this game knows no teammate's maps for a stage that picks its maps.
        public bool AwaitingScenes(int level) =>
            Enabled && PicksMaps(level) && TeamScenesFor(level) == null;

        // A teammate's maps for a stage; true when the message carries nothing else.
        private bool ReceiveScenes(AILimitCoop.Net.RogueLayoutMsg msg)
        {
            var known = ScenesOf(msg.LevelId, msg.Seed);
            if (known == null)
            {
                RememberScenes(msg.LevelId, msg.Seed, msg.Scenes);
                Util.Log.Info($"[Rogue] level {msg.LevelId}: a teammate's game loaded this stage with maps {Ids(msg.Scenes)}; this game loads the same when it gets there");
            }
            else if (!known.SequenceEqual(msg.Scenes))
            {
                ScenesDiffered++;
                Util.Log.Warn($"[Rogue] level {msg.LevelId}: a teammate's game loaded maps {Ids(msg.Scenes)} and this game knows {Ids(known)}; " +
                    "both loaded the stage at the same moment, so each plays its own maps until the next stage");
            }
            // A message that also carries area presets goes on to the layout handling.
            return msg.Picks.Count == 0;
        }

        // The stage's maps this game has been told about for the level's seed.
        private List<int>? TeamScenesFor(int level)
        {
            int seed = SeedFor(level);
            return seed != 0 ? ScenesOf(level, seed) : null;
        }

        private List<int>? ScenesOf(int level, int seed)
        {
            foreach (var e in _teamScenes) if (e.level == level && e.seed == seed) return e.scenes;
            return null;
        }

        private void RememberScenes(int level, int seed, List<int> scenes)
        {
            if (ScenesOf(level, seed) != null) return;
            // At most MaxTeamScenes (8) stages are kept, and the oldest is dropped first. A pair
            // already known is never replaced, so the first teammate's maps win.
            if (_teamScenes.Count >= MaxTeamScenes) _teamScenes.RemoveAt(0);
            _teamScenes.Add((level, seed, new List<int>(scenes)));
        }

        // 0 stands for no maps picked, so a real pick never folds to 0.
        private static int SceneFingerprint(List<int> scenes)
        {
            if (scenes.Count == 0) return 0;
            int h = 17;
            // Order matters, so [a,b] and [b,a] differ. A hash of 0 becomes 1, because 0 means no
            // maps.
            foreach (var s in scenes) h = unchecked(h * 31 + s);
            return h == 0 ? 1 : h;
        }

        private static string Ids(List<int> ids) => string.Join(",", ids);

        // A random id for a build of this game's own; never 0, which means no build.
        private static int OwnBuild()
        {
            // The id is random per game, so two own builds are almost surely unequal, and Separate
            // treats them as different builds.
            int h = System.Guid.NewGuid().GetHashCode();
            return h == 0 ? 1 : h;
        }

        // True for the run's first level and every later one; the hub has its own level and
        // is deliberately none of these.
        public static bool IsRunLevel(int level) => level == RunFirstLevel || IsLaterRunLevel(level);

        private int BuildingLevel => _loading > 0 ? _loading : GameState.CurrentLevelId;
        public int LoadingLevel => BuildingLevel;

        private void Receive(AILimitCoop.Net.RogueLayoutMsg? msg)
        {
            if (msg == null || msg.IsEmpty) return;
            NoteHostProgress(msg);
            // A teammate's maps for a stage.
            if (msg.Scenes.Count > 0 && ReceiveScenes(msg)) return;
            // The seed already held: only area presets it did not have yet are new.
            if (_shared != null && _shared.LevelId == msg.LevelId && _shared.Seed == msg.Seed)
            {
                // Area presets arriving for the seed already held still belong to it, and
                // apply when a pass builds this level's rooms.
                int picks = AreaCount(msg);
                // The merge is counted as new when it added areas, or when this message brought
                // exactly the areas already held (a full resend).
                if (picks > 0 && (MergePicks(_shared!, msg) > 0 || AreaCount(_shared!) == picks))
                {
                    _sharedAt = UnityEngine.Time.realtimeSinceStartup;
                    Late++;
                    Util.Log.Info($"[Rogue] received this run's area layout for level {msg.LevelId} ({AreaCount(_shared!)} areas)");
                    if (_actual != null) VerifyPicks(_actual, 0, "built so far");
                }
                return;
            }
            // Only the host that drew its seed holds on to it; a client always takes a newer seed
            // from the host.
            if (_rt.Session.IsHost && _mine && HasSeedFor(msg.LevelId) && _shared!.Seed != msg.Seed)
            {
                // A client's stale seed; the host keeps the seed it drew.
                Util.Log.Info($"[Rogue] host ignored a client seed for level {msg.LevelId}; this run stays on the host seed");
                return;
            }
            if (_floorsBuilt || _areasBuilt)
            {
                // A different seed for the level being built, after a pass was already seeded and
                // before any build used it, can no longer be applied, so it is counted and
                // dropped.
                if (!_sharedUsed && BuildingLevel == msg.LevelId && _shared != null && _shared.LevelId == msg.LevelId && _shared.Seed != 0 && _shared.Seed != msg.Seed)
                {
                    Conflicts++;
                    Util.Log.Warn($"[Rogue] a shared run layout for level {msg.LevelId} arrived after this game built its rooms; " +
                        "this run can differ between players");
                    return;
                }
            }
            _shared = msg;
            _sharedAt = UnityEngine.Time.realtimeSinceStartup;
            _sharedUsed = false;
            _mine = false;
            NoteRunSeed();
            Late++;
            Util.Log.Info($"[Rogue] received a run layout for level {msg.LevelId} ({AreaCount(msg)} areas); it will be used when that run is built");
        }

        // The areas among this carrier's picks; progress markers do not count.
        private static int AreaCount(AILimitCoop.Net.RogueLayoutMsg msg)
        {
            if (msg == null) return 0;
            int n = 0;
            foreach (var pick in msg.Picks) if (!RogueProgress.IsMeta(pick.AreaKey)) n++;
            return n;
        }

        // A root's key: its stage index and its position, rounded.
        public static string RootKey(int stageIndex, float x, float y, float z) =>
            $"{stageIndex}@{Round(x)},{Round(y)},{Round(z)}";

        // Whole units, so the same ground read on another machine gives the same key.
        private static int Round(float v) =>
            float.IsFinite(v) ? (int)System.Math.Round(v, System.MidpointRounding.AwayFromZero) : 0;

        // "root/area", or just the area when the root could not be read.
        public static string AreaKey(string root, string area) =>
            string.IsNullOrEmpty(root) ? area : root + "/" + area;

        // Hook from the game's room setup: the root's areas and the pick made for each.
        // root comes from RootKey ("" if it could not be read).
        public void Captured(string root, Il2CppSystem.Collections.Generic.List<SenseGame.AreaMonsterInfo>? areas,
            Il2CppSystem.Collections.Generic.Dictionary<SenseGame.MonsterPresetGroup_Rogue, SenseGame.PresetConfig>? picks)
        {
            try
            {
                if (!Enabled || areas == null || picks == null) return;
                int level = BuildingLevel;
                if (level <= 0) return;
                bool havePlan = HasSeedFor(level);
                int preserved = 0;
                // A client with shared picks overrides its own native picks before they are read.
                // ReadPicks then records what the rooms really use.
                if (havePlan && !_mine && AreaCount(_shared!) > 0)
                    preserved = ApplySharedPicks(root, areas, picks);
                var msg = ReadPicks(root, areas, picks, level);
                if (msg == null || msg.Picks.Count == 0) return;
                msg.Seed = havePlan ? _shared!.Seed : 0;
                RememberActual(msg);

                if (havePlan && !_mine)
                {
                    // This pass built on the shared picks; there is nothing to publish, but
                    // whether its rooms really came out as every player saw them can only be
                    // checked where the rooms were built.
                    _sharedUsed = true;
                    if (AreaCount(_shared!) > 0) VerifyPicks(msg, preserved, "this pass built");
                    else Util.Log.Info($"[Rogue] level {msg.LevelId}: native room setup completed for root {root}; waiting for shared picks to verify");
                    return;
                }

                // Publish this pass's areas so the other machines will use the same picks.
                bool changed;
                if (_shared == null || _shared.LevelId != msg.LevelId)
                {
                    _shared = msg;
                    changed = true;
                }
                else
                {
                    // A layout published before any seed was held takes this pass's seed once one
                    // exists.
                    if (_shared.Seed == 0) _shared.Seed = msg.Seed;
                    changed = MergePicks(_shared, msg) > 0;
                }
                _sharedAt = UnityEngine.Time.realtimeSinceStartup;
                _sharedUsed = true;
                _mine = true;
                // Nothing is sent again when the merge added no areas, so a repeated pass does not
                // resend the same layout.
                if (!changed) return;
                _rt.Session.SendRogueLayout(_shared);
                Sent++;
                if (_shared.Seed != 0)
                    Util.Log.Info($"[Rogue] level {msg.LevelId}: shared this run's layout for {AreaCount(_shared)} areas with the other players");
                else
                    // No seed reached this area pass, so the others cannot rebuild its rolls;
                    // the areas still get these picks.
                    Util.Log.Warn($"[Rogue] level {msg.LevelId}: sent {AreaCount(_shared)} areas this game rolled without " +
                        "a shared seed; the other players cannot rebuild this run from it");
            }
            catch (Exception e) { Util.Log.Warn("[Rogue] sharing the run layout failed; the other players roll their own: " + e.Message); }
        }

        // --- determinism wrapper around the game's layout-building passes ----------------------

        // Seeds the random generator for the current level's floors or enemy/point building.
        // previous is the state to restore after. False when there is no shared plan for this level.
        public bool TryBeginFloors(out Random.State previous) => TryBeginBuild(floors: true, out previous);
        public bool TryBeginAreas(out Random.State previous) => TryBeginBuild(floors: false, out previous);

        private bool TryBeginBuild(bool floors, out Random.State previous)
        {
            previous = default;
            try
            {
                int lvl = BuildingLevel;
                string what = floors ? "floors" : "route and enemies";
                // The build is still noted as this game's own when syncing is off, so Separate and
                // BuildOf stay correct.
                if (!Enabled || lvl <= 0) { Util.Log.Info($"[Rogue] not seeding this level's setup (setting {CoopConfig.SyncRogueLayout?.Value}, " +
                    $"connected {_rt.Session.IsConnected}, level {lvl})"); NoteBuild(lvl, 0, "its " + what); return false; }
                if (_rt.Session.IsHost) EnsureHostSeed(lvl);
                NoteBuild(lvl, HasSeedFor(lvl) ? _shared!.Seed : 0, "its " + what);
                if (!HasSeedFor(lvl))
                {
                    Util.Log.Warn($"[Rogue] level {lvl}: no host seed for this level, so this game is rolling its own " +
                        "rooms; the run can differ between players until everyone loads a level together");
                    return false;
                }
                previous = Random.state;
                if (floors)
                {
                    // Only the outermost floors pass seeds; nested calls roll on in the same
                    // stream. Each outermost pass gets the next call number.
                    if (_floorDepth++ == 0)
                    {
                        int seed = _shared!.Seed;
                        int slot = 1;               // floors
                        int call = _floorCalls++;
                        Random.InitState(SeedForCall(seed, slot, call));
                        Util.Log.Info($"[Rogue] level {lvl}: building this run's {what} from shared seed {_shared.Seed}");
                    }
                    _floorsBuilt = true;
                }
                else
                {
                    if (_areaDepth++ == 0)
                    {
                        int seed = _shared!.Seed;
                        int slot = 2;               // enemies / player points
                        int call = _areaCalls++;
                        Random.InitState(SeedForCall(seed, slot, call));
                        Util.Log.Info($"[Rogue] level {lvl}: building this run's {what} from shared seed {_shared.Seed}");
                    }
                    _areasBuilt = true;
                }
                // The area pass reads Furnace's progress, so it is built on the host's progress
                // instead of this save's.
                if (PushKind(areas: !floors) && !floors) BeginRunProgress(lvl, "its rooms");
                return true;
            }
            catch (Exception e)
            {
                Util.Log.Warn("[Rogue] seeding the run's setup failed; this game builds its own: " + e.Message);
                try { NoteBuild(BuildingLevel, 0, "a pass of its setup"); } catch { }
                return false;
            }
        }

        public void EndFloors(Random.State previous)
        {
            // EndFloors closes both floors and area passes: PopKind tells from the stack which
            // kind it was.
            try { PopKind(); Random.state = previous; }
            catch (Exception e) { Util.Log.Warn("[Rogue] restoring the random generator failed: " + e.Message); }
        }

        // --- presets the game actually used, per pass ------------------------------------------

        // Every pick this game's current build ends up using, per pass (a level can be built
        // more than once as its area scenes load).
        private void RememberActual(AILimitCoop.Net.RogueLayoutMsg pass)
        {
            if (_actual == null || _actual.LevelId != pass.LevelId || _actual.Seed != pass.Seed)
                _actual = new AILimitCoop.Net.RogueLayoutMsg { LevelId = pass.LevelId, Seed = pass.Seed };
            foreach (var pick in pass.Picks)
            {
                int i = _actual.Picks.FindIndex(p => p.AreaKey == pick.AreaKey);
                if (i >= 0) _actual.Picks[i] = pick;
                else if (_actual.Picks.Count < 64)
                    _actual.Picks.Add(pick);
            }
        }

        // Checks this game's rooms against the shared layout and reports the result. Only runs
        // on the level the two lists are for, since a pick the rooms never built is naturally
        // absent from them.
        private void VerifyPicks(AILimitCoop.Net.RogueLayoutMsg actual, int corrected, string scope)
        {
            if (_shared == null || actual.LevelId != _shared.LevelId || actual.Seed != _shared.Seed) return;
            var expected = new Dictionary<string, int>();
            foreach (var pick in _shared.Picks)
                if (!RogueProgress.IsMeta(pick.AreaKey)) expected[pick.AreaKey] = pick.Index;
            int ok = 0, bad = 0, unchecked_ = 0;
            var examples = new List<string>();
            foreach (var pick in actual.Picks)
            {
                if (!expected.TryGetValue(pick.AreaKey, out int want)) { unchecked_++; continue; }
                if (want == pick.Index) { ok++; continue; }
                bad++;
                if (examples.Count < 4) examples.Add($"{pick.AreaKey} {pick.Index} vs {want}");
            }
            if (bad == 0)
            {
                Applied++;
                Util.Log.Info($"[Rogue] level {actual.LevelId}: native room setup matches the shared presets for all {ok} areas {scope}" +
                    (corrected > 0 ? $"; {corrected} of them had rolled differently here and now use the shared preset" : "") +
                    (unchecked_ > 0 ? $" ({unchecked_} not in the shared layout yet)" : ""));
            }
            else
            {
                Conflicts++;
                Util.Log.Warn($"[Rogue] level {actual.LevelId}: native room setup differs from the shared layout ({ok} matched, {bad} different: " +
                    $"{string.Join("; ", examples)}{(bad > examples.Count ? "; ..." : "")})");
            }
        }

        // --- pinning the shared presets before a pass rolls its own ----------------------------

        // The native pass rolls a preset for every area itself, and every roll it makes draws on
        // the machine's random generator, so a roll for some other area can slide the rolls the
        // shared areas get. An area whose preset list holds only the shared preset cannot roll
        // anything else.
        public void PinShared(string root, Il2CppSystem.Collections.Generic.List<SenseGame.AreaMonsterInfo>? areas)
        {
            try
            {
                // Only a client pins, and only inside an area pass (_areaDepth > 0); the game that
                // published the picks rolls them natively.
                if (!Enabled || areas == null || _areaDepth <= 0 || _mine) return;
                int level = BuildingLevel;
                if (!HasSeedFor(level) || AreaCount(_shared!) == 0) return;
                var picks = new Dictionary<string, int>();
                foreach (var pick in _shared!.Picks) if (!RogueProgress.IsMeta(pick.AreaKey)) picks[pick.AreaKey] = pick.Index;
                int pinned = 0;
                foreach (var info in Util.Il2CppUtil.Each(areas))
                {
                    // Pinning skips areas that have fewer than two presets (nothing to narrow),
                    // stage-unlock rooms and unnamed areas; the unlock-room member name is used as
                    // the game spells it.
                    if (info == null || (UnityEngine.Object)info.area == (UnityEngine.Object)null || info.presetGroup == null || info.presetGroup.Count < 2 ||
                        info.area.RogueliekStageUnlockRoom || string.IsNullOrEmpty(info.areaName)) continue;
                    // An index outside the area's list is skipped rather than trusted, since
                    // another machine's list could be a different length.
                    if (!picks.TryGetValue(AreaKey(root, info.areaName), out int want) || want < 0 || want >= info.presetGroup.Count) continue;
                    var chosen = info.presetGroup[want];
                    // An area already pinned is not pinned twice, so _pins never holds a narrowed
                    // list as an area's "original".
                    if (chosen == null || IsPinned(info)) continue;
                    var single = new Il2CppSystem.Collections.Generic.List<SenseGame.PresetConfig>();
                    single.Add(chosen);
                    // The original list is recorded before it is replaced, so that UnpinShared can
                    // put it back; every pin must be undone before the next build.
                    _pins.Add((info, info.presetGroup, single));
                    info.presetGroup = single;
                    pinned++;
                }
                if (pinned == 0) return;
                Pinned += pinned;
                Util.Log.Info($"[Rogue] level {level}: pinned {pinned} shared area presets of root {root} before this game's native roll");
            }
            catch (Exception e) { UnpinShared(); Util.Log.Warn("[Rogue] pinning the shared area presets failed; the native roll decides: " + e.Message); }
        }

        // Restores every pinned area's own preset list.
        public void UnpinShared()
        {
            if (_pins.Count == 0) return;
            // Pins are undone newest-first, and each one in its own try, so one failure does not
            // leave the remaining areas narrowed.
            for (int i = _pins.Count - 1; i >= 0; i--)
            {
                try { var p = _pins[i]; p.info.presetGroup = p.original; }
                catch (Exception e) { Util.Log.Warn("[Rogue] restoring an area's preset list failed: " + e.Message); }
            }
            _pins.Clear();
        }

        // --- housekeeping ------------------------------------------------------------------------

        public void Clear() => Clear(keepRun: false);
        private void Clear(bool keepRun)
        {
            _shared = null;
            _sharedUsed = false;
            _sharedAt = 0f;
            _actual = null;
            _mine = false;
            _loading = 0;
            _nextHubPublish = 0f;
            _publishProgress = true;
            _scopedLogged.Clear();
            // Peer levels are dropped only when the session ends, so an arriving player still
            // triggers a republish across scene teardowns.
            if (!keepRun) _peerLevels.Clear();
            if (!keepRun)
            {
                _runSeed = 0;
                _hostRun = null;
                _teamScenes.Clear();
                // A new hub is Furnace's saved progress again, and nothing from the old run may
                // be read back into its rolls.
                _hostProgress = default;
                _progressFromRun = false;
            }
            _scenesStep = 0;
            ResetBuildFlags();
        }

        public string Describe() => $"rogue(sent={Sent} applied={Applied} received={Late} conflicts={Conflicts} " +
            $"run={(_runSeed != 0 ? "yes" : "no")} runOutcomes={RunOutcomesApplied} " +
            $"maps(shared={ScenesShared} followed={ScenesFollowed} differed={ScenesDiffered} seeded={MapsSeeded} known={_teamScenes.Count}) resumed={Resumed} " +
            $"build={(_build == 0 ? "none" : _buildOwn ? "own" : "shared")}@{_buildLevel} pinned={Pinned} " +
            $"progress(host={(_hostProgress.seed != 0 ? _hostProgress.value.ToString() : "-")} received={ProgressReceived} " +
            $"applied={ProgressApplied} same={ProgressMatched}) held={(_shared != null && !_sharedUsed ? _shared.LevelId : 0)})";

        /// <summary>
        /// The rule is the same as HasUnusedSeedFor, without a level: the seed is non-zero, no
        /// build has used it yet, and it is at most KeepSeconds (600 s) old.
        /// </summary>
        private bool ShouldKeepPending() =>
            Enabled && _shared != null && !_sharedUsed && _shared.Seed != 0 &&
            UnityEngine.Time.realtimeSinceStartup - _sharedAt <= KeepSeconds;

        private void ResetBuildFlags()
        {
            _floorsBuilt = false;
            _areasBuilt = false;
            _floorDepth = 0;
            _areaDepth = 0;
            _floorCalls = 0;
            _areaCalls = 0;
            _stack = 0;
            _stackLen = 0;
            // A build cancelled mid-pass must not leak its preset pins or its run-progress
            // override into the next build.
            UnpinShared();
            // Only a bracket still open, or one that wrote the host's progress, needs unwinding.
            // The depth is zeroed first so that the restore is not skipped by a later
            // EndRunProgress.
            if (_progressDepth > 0 || _progressWritten) { _progressDepth = 0; RestoreProgress(); }
            _scopedProgress.Clear();
        }

        // A fresh, non-zero seed for the host to publish.
        private int NewSeed()
        {
            int seed;
            // System.Random is not thread-safe, so draws are taken under its lock. The range
            // leaves out int.MinValue, and a draw of 0 becomes 1 because 0 means "no seed".
            lock (Seeds) seed = Seeds.Next(int.MinValue + 1, int.MaxValue);
            return seed == 0 ? 1 : seed;
        }

        // Draws and publishes the host's seed for a level that has none yet.
        private void EnsureHostSeed(int level)
        {
            if (HasSeedFor(level)) return;
            _shared = new AILimitCoop.Net.RogueLayoutMsg { LevelId = level, Seed = NewSeed() };
            _sharedAt = UnityEngine.Time.realtimeSinceStartup;
            _sharedUsed = false;
            _mine = true;
            NoteRunSeed();
            // The run's first level's seed goes out with the host's Furnace progress of the
            // save.
            if (level == RunFirstLevel) { _progressFromRun = false; WithProgress(_shared); }
            _rt.Session.SendRogueLayout(_shared);
            Sent++;
            Util.Log.Info($"[Rogue] level {level}: host published layout seed {_shared.Seed} for this level before its rooms are built");
        }

        /// <summary>
        /// A seed older than KeepSeconds counts as absent, unless it is the seed of the build being
        /// played on that level. That makes the host draw a new one, and makes a client roll on
        /// its own instead of building a run from a stale layout.
        /// </summary>
        private bool HasSeedFor(int level) =>
            _shared != null && _shared.LevelId == level && _shared.Seed != 0 &&
            ((level == _buildLevel && !_buildOwn && _build == _shared.Seed) ||
             UnityEngine.Time.realtimeSinceStartup - _sharedAt <= KeepSeconds);

        // A fresh seed for THIS level that no build has used yet.
        private bool HasUnusedSeedFor(int level) => HasSeedFor(level) && !_sharedUsed;

        // Adds the areas of src that dest does not have yet; returns how many.
        private static int MergePicks(AILimitCoop.Net.RogueLayoutMsg dest, AILimitCoop.Net.RogueLayoutMsg src)
        {
            int added = 0;
            foreach (var pick in src.Picks)
            {
                // Progress markers and keyless picks are never merged as areas, and dest is capped
                // at 64 picks. A key dest already holds keeps its first preset, so a later message
                // cannot overwrite it.
                if (string.IsNullOrEmpty(pick.AreaKey) || RogueProgress.IsMeta(pick.AreaKey) || dest.Picks.Count >= 64) continue;
                bool known = false;
                foreach (var p in dest.Picks) if (p.AreaKey == pick.AreaKey) { known = true; break; }
                if (known) continue;
                dest.Picks.Add(pick);
                added++;
            }
            return added;
        }

        // The chosen preset per area of one root ("" when the root could not be read).
        private static AILimitCoop.Net.RogueLayoutMsg? ReadPicks(string? root,
            Il2CppSystem.Collections.Generic.List<SenseGame.AreaMonsterInfo>? areas,
            Il2CppSystem.Collections.Generic.Dictionary<SenseGame.MonsterPresetGroup_Rogue, SenseGame.PresetConfig>? picks, int level)
        {
            var msg = new AILimitCoop.Net.RogueLayoutMsg { LevelId = level };
            foreach (var info in Util.Il2CppUtil.Each(areas))
            {
                if (info == null || (UnityEngine.Object)info.area == (UnityEngine.Object)null || info.presetGroup == null ||
                    string.IsNullOrEmpty(info.areaName) || !picks!.ContainsKey(info.area)) continue;
                int index = IndexOf(info, picks[info.area]);
                if (index < 0) continue;
                // Caps one root's picks at 64, the same bound RememberActual and MergePicks keep.
                if (msg.Picks.Count >= 64) break;
                msg.Picks.Add((AreaKey(root!, info.areaName), index));
            }
            return msg;
        }

        private static int IndexOf(SenseGame.AreaMonsterInfo info, SenseGame.PresetConfig chosen)
        {
            if (chosen == null) return -1;
            for (int i = 0; i < info.presetGroup.Count; i++)
                if (info.presetGroup[i] != null && info.presetGroup[i].Pointer == chosen.Pointer) return i;
            return -1; // the game's pick is not in the area's own list (unexpected)
        }

        // Puts the shared presets into this pass's picks; returns how many of this lot's areas
        // this game had rolled differently.
        private int ApplySharedPicks(string root,
            Il2CppSystem.Collections.Generic.List<SenseGame.AreaMonsterInfo>? areas,
            Il2CppSystem.Collections.Generic.Dictionary<SenseGame.MonsterPresetGroup_Rogue, SenseGame.PresetConfig>? picks)
        {
            if (_shared == null || _shared.Picks.Count == 0) return 0;
            var want = new Dictionary<string, int>();
            foreach (var pick in _shared.Picks) if (!string.IsNullOrEmpty(pick.AreaKey) && !RogueProgress.IsMeta(pick.AreaKey)) want[pick.AreaKey] = pick.Index;
            int applied = 0, differed = 0;
            foreach (var info in Util.Il2CppUtil.Each(areas))
            {
                if (info == null || (UnityEngine.Object)info.area == (UnityEngine.Object)null || info.presetGroup == null || string.IsNullOrEmpty(info.areaName) ||
                    !want.TryGetValue(AreaKey(root, info.areaName), out int index) || index < 0 || index >= info.presetGroup.Count) continue;
                var chosen = info.presetGroup[index];
                if (chosen == null) continue;
                // An area counts as differing when this game had no pick for it, or had picked
                // another index. The shared preset replaces the pick either way.
                if (!picks!.ContainsKey(info.area) || IndexOf(info, picks[info.area]) != index) differed++;
                // The preset is written into the game's own pick dictionary, so the rest of the
                // native setup builds the shared preset.
                picks[info.area] = chosen;
                applied++;
            }
            if (applied > 0)
                Util.Log.Info($"[Rogue] level {_shared.LevelId}: applied {applied} shared area presets of root {root} onto this game's native setup" +
                    (differed > 0 ? $" ({differed} had rolled differently here)" : ""));
            return differed;
        }

        // Push/pop a nested build frame: bit = 0 for a floors frame, 1 for an areas frame.
        // False only when the stack is impossibly deep.
        private bool PushKind(bool areas)
        {
            // At most MaxStack (30) frames fit, since each frame is one bit of an int; a push
            // refused here returns false, so the caller does not open the Furnace progress bracket
            // and the matching pop finds no frame for it.
            if (_stackLen >= MaxStack) return false;
            if (areas) _stack |= 1 << _stackLen;
            _stackLen++;
            return true;
        }

        private void PopKind()
        {
            if (_stackLen <= 0) return;
            _stackLen--;
            // The innermost frame's kind is the bit at the new length. For example, after pushes
            // of floors then areas, _stack is 0b10 and _stackLen is 2; the pop reads bit 1 (areas)
            // and masks _stack down to 0b0.
            bool areas = ((_stack >> _stackLen) & 1) != 0;
            _stack &= (1 << _stackLen) - 1;
            // An areas frame also closes the Furnace progress bracket its push opened, so the
            // floors and areas depths and the progress depth unwind together.
            if (areas) { if (_areaDepth > 0) _areaDepth--; EndRunProgress(); } else if (_floorDepth > 0) _floorDepth--;
        }

        // The maps a stage can pick at each of its two steps.
        public static System.Func<int, int[]?> MapChoices = _ => null;
        // Furnace's progress in the save, -1 when unknown.
        public static System.Func<int> SaveProgress = () => -1;
        // The run's Furnace progress, -1 when unknown.
        public static System.Func<int> RunProgress = () => -1;
        public static System.Action<int> SetRunProgress = _ => { };

        // Source of the host's seeds.
        private static readonly System.Random Seeds = new System.Random(
            Environment.TickCount ^ System.Guid.NewGuid().GetHashCode());

        // Derives an int for a specific build slot+call from the shared seed without
        // consuming the host's inline random stream.
        private static int MixSeed(int seed, int kind, int call)
        {
            unchecked
            {
                int h = seed;
                // The slot and call numbers are spread by different odd multipliers, so that kind
                // 1 call 2 and kind 2 call 1 give different seeds. The arithmetic wraps within the
                // unchecked block.
                h ^= kind * unchecked((int)0x9E3779B9);
                h ^= call * unchecked((int)0x85EBCA6B);
                h += 0x165667B1;
                // 0 means "no seed" everywhere in this class, so a mix that comes out at 0 is
                // moved to 1.
                return h == 0 ? 1 : h;
            }
        }

        private static int SeedForCall(int seed, int kind, int call)
        {
            // Call 0 uses the shared seed as it stands, so the first floors or areas pass rolls
            // from the published seed itself; each later call of that slot gets a mix of its own,
            // so a re-run pass does not repeat the first one's rolls.
            if (call > 0) return MixSeed(seed, kind, call);
            return seed == 0 ? 1 : seed;
        }
    }
}
