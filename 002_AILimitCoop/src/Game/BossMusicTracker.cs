using UnityEngine;
using HarmonyLib;
using AILimitCoop.Util;

namespace AILimitCoop.Game;

///<summary>Owns the boss music for bars shown through CoopBossBar.</summary>
public sealed partial class BossMusicTracker
{
    /// <summary>
    /// Counters only; read by Diagnostics.
    /// </summary>
    public int Adopted, Cleared, Vetoed, Dropped, Started, Deferred, WatchdogCleared, FallbackCleared;
    private readonly CoopRuntime _rt;
    private readonly Dictionary<int, Track> _tracks = new();
    /// <summary>
    /// Shared by the deferred, leaving and track loops. Each clears it first and removes keys after
    /// enumerating, since a Dictionary can't change while it is enumerated.
    /// </summary>
    private readonly List<int> _scratch = new();
    // A controller leaving combat for one frame is not his track's end:
    // stage transitions and phase changes release him, and stopping on the
    // first change used to cut the track or hand the room the area track
    // between phases. Settled over a short look at the next tick.
    private readonly Dictionary<int, (Monster, float)> _leaving = new();
    // Engagement fired while a cutscene had paused the audio. Starting now
    // was silently muted and the boss met his area track, so the start is
    // held on the track and decided once the audio runs again.
    private readonly Dictionary<int, (Monster, float)> _deferred = new();

    private float _nextTick;
    /// <summary>
    /// -1 while no boss death has been noted.
    /// </summary>
    private float _bossDiedAt = -1f;
    private int _bossDied, _bossDiedLevel;
    // A fight seen anywhere this level with its music still playing,
    // including one the bar tracker never adopted. The cleanup's safety net.
    private float _quietSince = -1f;
    private readonly List<(float, float, float)> _fighting = new();
    // Whether a track belongs to a boss of this level, cached per level:
    // an uncached lookup re-reads the BGM config and re-walks every
    // monster in the level.
    private readonly Dictionary<int, bool> _bossTracks = new();
    /// <summary>
    /// Tracks heard while any bar was shown on this level; cleared with _bossTracks when the level
    /// changes.
    /// </summary>
    private readonly HashSet<int> _fightTracks = new();
    private int _fightTracksLevel = -1;
    // Boss music survives a scene reset and the level streams back in
    // after the reset itself, so the cleanup is checked again a few times.
    private static readonly float[] ResetRecheckDelays = { 1.5f, 4f, 8f };
    private float _resetAt = -1f;
    private int _resetLevel = -1;
    private int _resetRechecks;
    private float _resetRecheckAt = -1f;
    /// <summary>
    /// A remote snapshot older than this no longer counts as engaged.
    /// </summary>
    private const float StaleSnapshotSeconds = 5f;

    public BossMusicTracker(CoopRuntime rt)
    {
        _rt = rt;
        // A session end drops all bookkeeping but leaves the music as it is.
        rt.Session.OnSessionEnded += _ => Forget("session ended");
    }

    ///<summary>Boss BGM plays on a history channel, so the game never stops
    ///it on death. The tracker instead listens for the boss bar, which the
    ///game shows whenever a boss takes his music and hides on his death.</summary>
    public void NoteBar(Monster monster, bool active)
    {
        if (!active || monster == null) return;
        try
        {
            var instance = GameState.MonsterInstanceId(monster);
            // Only the first bar adopts a boss; a tracked boss keeps the stamp and track from
            // adoption.
            if (instance < 0 || _tracks.ContainsKey(instance)) return;
            var define = monster._Define?.ID ?? 0;
            if (define == 0) return;
            // A bar shown over level music or another boss's track adopts nothing.
            var owned = BossMusicCleanup.OwnedMusic(define);
            if (owned == 0) return;
            var (epoch, attempt) = _rt.Encounters.Stamp(instance);
            _tracks[instance] = new Track
            {
                Instance = instance, Define = define, Level = GameState.CurrentLevelId,
                Epoch = epoch, Attempt = attempt, Music = owned,
                Simulated = _rt.Authority.IsMine(instance),
            };
            Adopted++;
            Log.Debug($"[Music] boss {instance} (define {define}) owns the current boss track");
        }
        catch (Exception e) { Log.Debug("[Music] note bar: " + e.Message); }
    }

    ///<summary>The game keeps a boss's bar and music alive through his death
    ///animation, so the cleanup waits for the monster to leave the sim list:
    ///every Die path releases that record.</summary>
    public void NoteDeath(int instanceId)
    {
        try
        {
            NoteBossDeath(instanceId);
            if (_tracks.TryGetValue(instanceId, out var tracked))
            {
                // Repeat death notices keep the first time, so the grace runs from the first.
                if (tracked.DeathAt < 0f)
                {
                    tracked.DeathAt = Time.realtimeSinceStartup;
                    Log.Debug($"[Music] boss {instanceId} died; holding its track for the phase grace");
                }
                return;
            }

            // A boss that dies untracked is adopted here, with his death already set, if his own
            // track plays, so a death without a bar still gets cleaned up.
            var monster = _rt.MonsterIndex.Find(instanceId);
            if (!monster.Alive()) return;
            var define = monster._Define?.ID ?? 0;
            if (define == 0) return;
            var owned = BossMusicCleanup.OwnedMusic(define);
            if (owned == 0)
            {
                Log.Debug($"[Music] boss {instanceId} (define {define}) died while track {BossMusicCleanup.CurrentMusic()} played; not its own");
                return;
            }
            var (epoch, attempt) = _rt.Encounters.Stamp(instanceId);
            _tracks[instanceId] = new Track
            {
                Instance = instanceId, Define = define, Level = GameState.CurrentLevelId,
                Epoch = epoch, Attempt = attempt, Music = owned,
                Simulated = _rt.Authority.IsMine(instanceId), DeathAt = Time.realtimeSinceStartup,
            };
            Adopted++;
            Log.Debug($"[Music] boss {instanceId} (define {define}) died while its own track was playing");
        }
        catch (Exception e) { Log.Debug("[Music] note death: " + e.Message); }
    }

    ///<summary>Starts a boss's fight track when he engages and settles his
    ///leaving over the next ticks, since a one-frame flip out of combat is
    ///no end. A dead tracked boss is noted as a death.</summary>
    public void NoteEngaged(Monster monster, int instance, bool engaged, bool dead)
    {
        if (_tracks.TryGetValue(instance, out var tracked))
            tracked.Engaged = engaged && !dead;
        // A start held back for a cutscene is dropped once the boss leaves combat or dies.
        if (!engaged || dead) _deferred.Remove(instance);
        if (engaged && !dead)
        {
            // Coming back into combat cancels a pending leave, so a phase change that flips out
            // and back within 2 s keeps the fight track.
            _leaving.Remove(instance);
            PlayEngagementTrack(monster, instance, true, 0f);
            return;
        }
        if (dead && _tracks.ContainsKey(instance))
        {
            _leaving.Remove(instance);
            NoteDeath(instance);
            return;
        }
        if (!dead && _tracks.ContainsKey(instance))
            _leaving[instance] = (monster, Time.realtimeSinceStartup); // settled on the next ticks
        else _leaving.Remove(instance);
    }

    // The game pauses the audio while a cutscene plays, and a track
    // started into that pause would be muted.
    private static bool CutscenePausesAudio(AudioManager audio)
    {
        try { return audio != null && audio.CGPause; }
        catch { return false; }
    }

    // Starts what the cutscene held back once the audio runs again, or
    // after the cap. A boss that died or left the fight meanwhile is dropped.
    private void TickDeferred(float now)
    {
        if (_deferred.Count == 0) return;
        var cutscene = CutscenePausesAudio(ProcedureMonoSingleton<AudioManager>.Instance) || TimelineDirectorMananger.TimelineRunning;
        _scratch.Clear();
        foreach (var entry in _deferred)
            if (!cutscene || now - entry.Value.Item2 >= BossMusicCleanup.CutsceneDeferCapSeconds)
                _scratch.Add(entry.Key);
        foreach (var instance in _scratch)
        {
            var (monster, deferredAt) = _deferred[instance];
            _deferred.Remove(instance);
            // Started only if the boss is still engaged, alive and on this level; otherwise it is
            // dropped.
            if (_tracks.TryGetValue(instance, out var t) && t.Engaged && t.DeathAt < 0f && t.Level == GameState.CurrentLevelId)
            {
                PlayEngagementTrack(monster, instance, true, now - deferredAt);
            }
        }
    }

    private void NoteBossDeath(int instanceId)
    {
        var monster = _rt.MonsterIndex.Find(instanceId);
        var type = monster.Alive() ? monster._Define?.MyActorType : null;
        // Only bosses and mid-bosses simulated elsewhere are recorded; a later death overwrites an
        // earlier one.
        if (type != GameDef.ActorType.Boss && type != GameDef.ActorType.MidBoss) return;
        if (_rt.Authority.IsMine(instanceId)) return;
        _bossDiedAt = Time.realtimeSinceStartup;
        _bossDied = instanceId;
        _bossDiedLevel = GameState.CurrentLevelId;
    }

    public void Tick(float now)
    {
        // Runs at most every 0.25 s.
        if (now < _nextTick) return;
        if (_resetRecheckAt > 0f && now >= _resetRecheckAt)
        {
            // Wait for the level to finish loading before rechecking.
            if (GameState.IsLoadingLevel || GameState.CurrentLevelId < 0)
                _resetRecheckAt = now + 1f;
            else
            {
                // For a reset at T, the checks run near T+1.5, then 4 s later (T+5.5), then 8 s
                // after that (T+13.5), and then stop.
                _resetRecheckAt = ++_resetRechecks < ResetRecheckDelays.Length ? now + ResetRecheckDelays[_resetRechecks] : -1f;
                RestoreAfterReset("recheck");
            }
        }
        try
        {
            var level = GameState.CurrentLevelId;
            // The cache resets only once the new level is known and loaded, so a half-loaded level
            // doesn't fill it.
            if (level >= 0 && _fightTracksLevel != level && !GameState.IsLoadingLevel)
            { _fightTracks.Clear(); _bossTracks.Clear(); _fightTracksLevel = level; }
            if (_rt.Presentation.AnyBarShownExcept(-1))
            {
                var fightNow = BossMusicCleanup.CurrentMusic();
                // Any non-area track playing under a shown bar counts as a fight track of this
                // level.
                if (fightNow != 0) _fightTracks.Add(fightNow);
            }
        }
        catch { }
        try
        {
            TickDeferred(now);
            TickWatchdog(now);
        }
        catch (Exception e) { Log.Debug("[Music] watchdog: " + e.Message); }
        TickFallback(now);
        if (_tracks.Count == 0 && _leaving.Count == 0) { _nextTick = now + 0.25f; return; }
        _nextTick = now + 0.25f;

        if (_leaving.Count > 0)
        {
            _scratch.Clear();
            foreach (var entry in _leaving)
                if (now - entry.Value.Item2 >= 2.0f) _scratch.Add(entry.Key);
            foreach (var instance in _scratch)
            {
                var (monster, _) = _leaving[instance];
                _leaving.Remove(instance);
                // Skipped when the boss is no longer tracked, has died or belongs to another
                // level.
                if (!_tracks.TryGetValue(instance, out var need) || need.DeathAt >= 0 || need.Level != GameState.CurrentLevelId) continue;
                PlayEngagementTrack(monster, instance, false, 0f);
            }
        }

        var level2 = GameState.CurrentLevelId;
        _scratch.Clear();
        foreach (var kv in _tracks)
        {
            var t = kv.Value;
            // Dropping here never touches the music.
            if (t.Level != level2 || !_rt.GameActive || GameState.IsLoadingLevel)
            {
                // Level changed or the game is not running: only release the
                // bookkeeping.
                _scratch.Add(kv.Key); Dropped++; continue;
            }
            // Bosses still alive stay tracked.
            if (t.DeathAt < 0f) continue;

            var mine = t.Simulated && _rt.Authority.IsMine(t.Instance);
            var grace = mine ? BossMusicCleanup.SimulatorGraceSeconds : BossMusicCleanup.CleanupGraceSeconds;
            if (now - t.DeathAt < grace) continue;
            // Owned if the track stored at adoption still plays, or any track of this define does,
            // such as his end track.
            var owns = BossMusicCleanup.CurrentMusic() == t.Music || BossMusicCleanup.OwnedMusic(t.Define) != 0;
            var otherBar = _rt.Presentation.AnyFightingBarExcept(t.Instance);
            var otherEnc = OtherLiveTrack(t.Instance);
            if (BossMusicCleanup.ShouldRestore(mine, true, now - t.DeathAt, owns, otherBar, otherEnc))
            {
                _scratch.Add(kv.Key);
                if (BossMusicCleanup.RestoreAreaMusic())
                {
                    Cleared++;
                    Log.Info($"[Music] restored area music after boss {t.Instance} (define {t.Define}) was defeated");
                }
            }
            else if (owns && !mine && now - t.DeathAt <= BossMusicCleanup.FallbackWindowSeconds)
            {
                if (!t.Vetoed) { t.Vetoed = true; Vetoed++;
                    Log.Info($"[Music] boss {t.Instance} (define {t.Define}) died but its track is held: " +
                             $"bar of {_rt.Presentation.FightingBarExcept(t.Instance)}, live fight {LiveTrackExcept(t.Instance)}"); }
            }
            else if (!owns || mine || now - t.DeathAt > BossMusicCleanup.FallbackWindowSeconds) _scratch.Add(kv.Key);
        }
        foreach (var instance in _scratch) _tracks.Remove(instance);
    }

    // The other boss whose fight may still owe him the music or the bar.
    private int LiveTrackExcept(int instance)
    {
        foreach (var kv in _tracks)
            if (kv.Key != instance && IsLive(kv.Value)) return kv.Key;
        return -1;
    }

    private bool OtherLiveTrack(int instance) => LiveTrackExcept(instance) >= 0;

    // Whether a tracked boss's fight still runs: simulated here, engaged
    // on his simulator, or showing his bar. What counts as live is decided
    // by BossMusicCleanup.LiveFight.
    private bool IsLive(Track t)
    {
        if (t.DeathAt >= 0f) return false;
        var mine = _rt.Authority.IsMine(t.Instance);
        var simHere = t.Simulated && mine;
        var engaged = simHere || EngagedNow(t, mine);
        // The bar is asked for only when neither simulation nor engagement decides it. Deaths were
        // already ruled out above, so false is passed.
        var barHere = !simHere && !engaged && _rt.Presentation.BarShownFor(t.Instance);
        return BossMusicCleanup.LiveFight(false, GoneOnSimulator(t.Instance), simHere, engaged, barHere);
    }

    private bool EngagedNow(Track t, bool mine)
    {
        if (mine)
        {
            var local = _rt.MonsterIndex.Find(t.Instance);
            try { return local.Alive() && local.IsInCombat(); }
            catch { return false; }
        }
        var rm = _rt.MonsterClient?.GetControlled(t.Instance);
        // Not engaged with no record, with no snapshot yet, or with one older than 5 s.
        if (rm == null || rm.LatestAt < 0f || Time.realtimeSinceStartup - rm.LatestAt > StaleSnapshotSeconds) return false;
        return rm.EngagedOnSimulator;
    }

    private bool GoneOnSimulator(int instance)
    {
        var local = _rt.MonsterIndex.Find(instance);
        // A failed local read falls through to the remote record.
        try { if (!local.Alive() || GameState.SafeHp(local) <= 0f || local.IsHide()) return true; }
        catch { }
        var rm = _rt.MonsterClient?.GetControlled(instance);
        return rm?.GoneOnSimulator ?? false;
    }

    /// <summary>
    /// The tracked state goes, but the music keeps playing, so it is checked now and at each
    /// recheck delay.
    /// </summary>
    public void OnSceneReset()
    {
        _tracks.Clear();
        _leaving.Clear();
        _deferred.Clear();
        _quietSince = -1f;
        _resetAt = Time.realtimeSinceStartup;
        _resetLevel = GameState.CurrentLevelId;
        _resetRechecks = 0;
        _resetRecheckAt = _resetAt + ResetRecheckDelays[0];
        RestoreAfterReset("reset");
    }

    // Whether a track is a fight track of this level: seen under a shown
    // bar, or configured for one of the level's bosses.
    // Cached per level and track; the monster scan runs once.
    private bool IsFightTrack(int track)
    {
        if (track == 0) return false;
        if (_fightTracks.Contains(track)) return true;
        // Misses are cached too, so a non-boss track doesn't rescan the level's monsters on every
        // call.
        if (_bossTracks.TryGetValue(track, out var cached)) return cached;
        var found = false;
        try
        {
            foreach (var monster in GameState.CollectMonsters(GameState.CurrentLevelRoot))
            {
                if (!monster.Alive()) continue;
                var define = monster._Define;
                var type = define?.MyActorType;
                if (type != GameDef.ActorType.Boss && type != GameDef.ActorType.MidBoss) continue;
                // The define's CombatBGM is matched directly as well.
                if (BossMusicCleanup.ConfiguresTrack(define.ID, track) || (int)define.CombatBGM == track)
                { found = true; break; }
            }
        }
        catch (Exception e) { Log.Debug("[Music] boss track lookup: " + e.Message); }
        if (GameState.CurrentLevelId >= 0) _bossTracks[track] = found;
        return found;
    }

    // After a reset, a fight track still playing with no fighting bar
    // shown is put back to the area's track.
    private void RestoreAfterReset(string when)
    {
        var level = GameState.CurrentLevelId;
        if (level >= 11001 && level < 12100) return;
        if (GameState.IsLoadingLevel) return;
        var track = BossMusicCleanup.CurrentMusic();
        if (track == 0 || !IsFightTrack(track)) return;
        // A fighting bar anywhere keeps the track.
        if (_rt.Presentation.AnyFightingBarExcept(-1)) return;
        if (BossMusicCleanup.RestoreAreaMusic())
        {
            Cleared++;
            Log.Info($"[Music] restored area music after the boss encounter was reset ({when})");
        }
    }

    /// <summary>
    /// The music and any pending reset rechecks are left as they are.
    /// </summary>
    public void Forget(string why)
    {
        _leaving.Clear();
        _deferred.Clear();
        _quietSince = -1f;
        if (_tracks.Count == 0) return;
        Dropped += _tracks.Count;
        _tracks.Clear();
        Log.Debug("[Music] forgot tracked boss music: " + why);
    }

    public string Diagnostics => $"music tracked={_tracks.Count} adopted={Adopted} cleared={Cleared} fallback={FallbackCleared} vetoed={Vetoed} dropped={Dropped} started={Started} deferred={Deferred} watchdog={WatchdogCleared}";

    private sealed class Track
    {
        public int Instance, Define, Level, Music;
        public ulong Epoch;
        public uint Attempt;
        public bool Simulated, Vetoed;
        /// <summary>
        /// -1 while no death has been noted.
        /// </summary>
        public float DeathAt = -1f;
        /// <summary>
        /// True by default, since a boss is adopted while his bar or track is up.
        /// </summary>
        public bool Engaged = true;
    }
}
