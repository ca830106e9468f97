using System;
using System.Collections.Generic;
using AILimitCoop.Net.Protocol;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>Silences the engagement track a boss defeat left behind.</summary>
internal static class BossMusicCleanup
{
    /// <summary>Grace after a boss death before its track is restored to area music.</summary>
    public const float CleanupGraceSeconds = 2.5f;

    /// <summary>Grace after a boss death when this client simulates the boss.</summary>
    public const float SimulatorGraceSeconds = 8f;

    /// <summary>A new bar owns the room; stay quiet so native music can hand over cleanly.</summary>
    public const float OutOfCombatHoldSeconds = 2f;

    /// <summary>How long a held track is kept before it is dropped.</summary>
    public const float VetoRetrySeconds = 60f;

    /// <summary>Earliest time after a boss death at which the fallback restore may act.</summary>
    public const float FallbackSeconds = 6f;

    public const float FallbackWindowSeconds = 60f;

    /// <summary>An arena cinematic can outlast a normal boss cue.</summary>
    public const float CutsceneDeferCapSeconds = 90f;

    /// <summary>Quiet time before the watchdog restores area music.</summary>
    public const float WatchdogSeconds = 10f;

    /// <summary>
    /// Silence the master track if it is still one of these bosses' tracks. Returns true once
    /// settled; false while the master AudioManager is unavailable or the check failed.
    /// </summary>
    public static bool TryFinish(int[] defines)
    {
        try
        {
            var audio = ProcedureMonoSingleton<AudioManager>.Instance;
            var music = ProcedureMonoSingleton<Global>.Instance?.BackgroundMusicConfig;
            if (audio == null || music == null) return false;

            var playing = audio.GetNowMusicType();
            // With no track playing, or with area music playing, there is nothing to silence. This
            // counts as settled.
            if (playing == GameDef.AudioType.None || audio.IsPlayingAreaBgm()) return true;

            foreach (var define in defines)
            {
                // A define matches if the playing track is its normal track or its victory track.
                // Only the first match switches the music.
                if (music.GetBossBGMMusic(define, false) != playing
                    && music.GetBossBGMMusic(define, true) != playing) continue;

                audio.SwitchToAreaBgm();
                Log.Info($"[Encounter] cleared completed boss music for define {define}");
                break;
            }
            // This returns true even when no define matched, since the playing track belongs to
            // none of these bosses.
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug("[Encounter] boss music cleanup: " + ex.Message);
            return false;
        }
    }

    /// <summary>The master's current track, or 0 while area music (or nothing) plays.</summary>
    public static int CurrentMusic()
    {
        try
        {
            var audio = ProcedureMonoSingleton<AudioManager>.Instance;
            if (audio == null) return 0;

            if (audio.IsPlayingAreaBgm()) return 0;
            return (int)audio.GetNowMusicType();
        }
        catch (Exception ex)
        {
            Log.Debug("[Music] current track: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// The track <paramref name="define"/> itself plays, or 0.
    /// </summary>
    public static int OwnedMusic(int define)
    {
        try
        {
            var playing = CurrentMusic();
            // A define of 0 is treated as no boss, so it never claims a track.
            if (playing == 0 || define == 0) return 0;

            var music = ProcedureMonoSingleton<Global>.Instance?.BackgroundMusicConfig;
            if (music == null) return 0;

            foreach (var victory in new[] { false, true })
            {
                var auto = music.GetBossBGMMusic(define, victory);
                if ((int)auto == playing) return playing;

                // The boss track may already have handed over to its end cue.
                if (auto == GameDef.AudioType.None) continue;
                // An end-cue lookup that throws is ignored, so the other variant can still match.
                try { if ((int)music.GetEndAudio(define, auto) == playing) return playing; }
                catch { }
            }
            return 0;
        }
        catch (Exception ex)
        {
            Log.Debug("[Music] configured track: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Whether a dead boss's track should give way to area music. <paramref name="simulatedLocally"/>
    /// selects the longer grace of the client that simulates the boss.
    /// </summary>
    public static bool ShouldRestore(bool simulatedLocally, bool deathConfirmed,
        float secondsSinceDeath, bool ownsCurrentTrack, bool otherBarShown, bool otherEncounterAlive)
    {
        // Any one veto blocks the restore, whatever time has passed.
        if (!deathConfirmed || !ownsCurrentTrack || otherBarShown || otherEncounterAlive) return false;

        var grace = simulatedLocally ? SimulatorGraceSeconds : CleanupGraceSeconds;
        return secondsSinceDeath >= grace;
    }

    /// <summary>
    /// The track a bar's owner wants playing, or 0 when none should play.
    /// </summary>
    public static int EngagementTrack(bool engaged, bool dead, int combatTrack, int outCombatTrack, int playingNow)
    {
        // A dead boss asks for no track.
        if (dead) return 0;

        var track = engaged ? combatTrack : outCombatTrack;

        // A track that is already playing needs no request.
        return track == 0 || track == playingNow ? 0 : track;
    }

    /// <summary>
    /// Whether this client should silence a boss track whose death it heard of late.
    /// </summary>
    public static bool FallbackRestore(float sinceBossDeath, bool rogueRoom, bool barShown, bool liveTrack, int playingNow)
    {
        // The fallback acts only between 6 s and 60 s after the death. Both ends are inclusive.
        return sinceBossDeath >= FallbackSeconds && sinceBossDeath <= FallbackWindowSeconds
            && !rogueRoom && !barShown && !liveTrack && playingNow != 0;
    }

    /// <summary>
    /// Leaving combat brings back the room's own music.
    /// </summary>
    public static bool ReturnsToArea(bool engaged)
    {
        return !engaged;
    }

    /// <summary>
    /// A boss fight is live while its death is not noted, it is not gone, and it is either simulated
    /// here, engaged on its simulator, or its bar is shown.
    /// </summary>
    public static bool LiveFight(bool deathNoted, bool gone, bool simulatedHere, bool engagedOnSimulator, bool barShown)
    {
        return !deathNoted && !gone && (simulatedHere || engagedOnSimulator || barShown);
    }

    /// <summary>
    /// Whether the cue should wait for a cutscene to end. The cap keeps a flag that never clears
    /// from holding the cue forever.
    /// </summary>
    public static bool DeferForCutscene(bool cgPause, bool timelineRunning, float deferredFor)
    {
        return (cgPause || timelineRunning) && deferredFor < CutsceneDeferCapSeconds;
    }

    /// <summary>
    /// The client's backstop: a fight track still playing after a long quiet spell is restored.
    /// </summary>
    public static bool WatchdogRestore(bool client, float quietSeconds, bool rogueRoom, bool fightTrack, int playingNow)
        => client && quietSeconds >= WatchdogSeconds && !rogueRoom && fightTrack && playingNow != 0;

    /// <summary>
    /// Switch the master back to the area's music. Returns false when area music already plays.
    /// </summary>
    public static bool RestoreAreaMusic()
    {
        try
        {
            var audio = ProcedureMonoSingleton<AudioManager>.Instance;
            if (audio == null) return false;
            if (audio.IsPlayingAreaBgm()) return false;

            audio.SwitchToAreaBgm();
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug("[Music] restore area music: " + ex.Message);
            return false;
        }
    }
}

/// <summary>
/// Boss bars whose boss's own track is playing, until that boss leaves combat or its death grace
/// expires and area music can be restored.
/// </summary>
public sealed partial class BossMusicTracker
{
    /// <summary>
    /// One tracked bar. Simulated means this client runs the boss's AI.
    /// </summary>
    private sealed class Track
    {
        public int Instance;
        public int Define;
        public int Level;
        public ulong Epoch;
        public uint Attempt;
        public int Music;
        public bool Simulated;
        public bool Vetoed;
        /// <summary>When this client saw the death; -1 while the boss is believed alive.</summary>
        public float DeathAt = -1f;
        /// <summary>Whether the boss is reported in combat.</summary>
        public bool Engaged = true;
    }

    private const float ResetRecheckSeconds = 1.5f;

    private readonly CoopRuntime _rt;
    private float _nextTick;
    private readonly Dictionary<int, Track> _tracks = new();
    private readonly List<int> _scratch = new();
    private readonly Dictionary<int, (Monster? monster, float since)> _leaving = new();
    private readonly Dictionary<int, (Monster? monster, float since)> _deferred = new();
    private readonly List<(float, float, float)> _fighting = new();
    private readonly HashSet<int> _fightTracks = new();
    private int _fightTracksLevel = -1;
    private float _resetRecheckAt = -1f;
    private float _bossDiedAt = -1f;
    private int _bossDied;
    private int _bossDiedLevel;
    private float _quietSince = -1f;
    public int Adopted, Cleared, Vetoed, Dropped, Started, Deferred, WatchdogCleared;
    public int FallbackCleared;

    public BossMusicTracker(CoopRuntime rt)
    {
        _rt = rt;
        // Ending the session drops all tracked music so nothing restores into a later session.
        rt.Session.OnSessionEnded += _ => Forget("session ended");
    }

    /// <summary>
    /// A bar adopts the track playing beside it only when the boss itself plays it (see
    /// <see cref="BossMusicCleanup.OwnedMusic"/>).
    /// </summary>
    public void NoteBar(Monster monster, bool active)
    {
        if (!active || monster == null) return;

        try
        {
            // A negative id means the monster has no valid instance id. A bar already tracked
            // keeps its first record.
            var instanceId = GameState.MonsterInstanceId(monster);
            if (instanceId < 0 || _tracks.ContainsKey(instanceId)) return;

            var define = monster._Define?.ID ?? 0;
            if (define == 0) return;

            var music = BossMusicCleanup.OwnedMusic(define);
            if (music == 0) return;

            // Each record is stamped with the encounter epoch and attempt at adoption time.
            var (epoch, attempt) = _rt.Encounters.Stamp(instanceId);
            _tracks[instanceId] = new Track
            {
                Instance = instanceId,
                Define = define,
                Level = GameState.CurrentLevelId,
                Epoch = epoch,
                Attempt = attempt,
                Music = music,
                Simulated = _rt.Authority.IsMine(instanceId),
            };
            Adopted++;
            Log.Debug($"[Music] boss {instanceId} (define {define}) owns the current boss track");
        }
        catch (Exception ex)
        {
            Log.Debug("[Music] note bar: " + ex.Message);
        }
    }

    /// <summary>Adopt a death whose message (and handler) ran before its bar's redraw.</summary>
    public void NoteDeath(int instanceId)
    {
        try
        {
            NoteBossDeath(instanceId);
            if (_tracks.TryGetValue(instanceId, out var tracked))
            {
                // The first recorded death time is kept, so repeated death messages cannot push
                // the grace back.
                if (tracked.DeathAt >= 0f) return;

                tracked.DeathAt = Time.realtimeSinceStartup;
                Log.Debug($"[Music] boss {instanceId} died; holding its track for the phase grace");
                return;
            }

            var monster = _rt.MonsterIndex.Find(instanceId);
            // A boss not yet tracked is adopted at death only if its own track or end cue is
            // playing now.
            var define = Il2CppUtil.Alive(monster) ? monster!._Define?.ID ?? 0 : 0;
            if (define == 0) return;

            // Only its own track's death is adopted.
            var music = BossMusicCleanup.OwnedMusic(define);
            if (music == 0)
            {
                Log.Debug($"[Music] boss {instanceId} (define {define}) died while track {BossMusicCleanup.CurrentMusic()} played; not its own");
                return;
            }
            var (epoch, attempt) = _rt.Encounters.Stamp(instanceId);
            _tracks[instanceId] = new Track
            {
                Instance = instanceId,
                Define = define,
                Level = GameState.CurrentLevelId,
                Epoch = epoch,
                Attempt = attempt,
                Music = music,
                Simulated = _rt.Authority.IsMine(instanceId),
                DeathAt = Time.realtimeSinceStartup,
            };
            Adopted++;
            Log.Debug($"[Music] boss {instanceId} (define {define}) died while its own track was playing");
        }
        catch (Exception ex)
        {
            Log.Debug("[Music] note death: " + ex.Message);
        }
    }

    /// <summary>
    /// A bar's combat state changed. Engaged plays the fight track at once; leaving combat is held
    /// briefly before the out-of-combat track plays; a death starts the death grace.
    /// </summary>
    public void NoteEngaged(Monster? monster, int instance, bool engaged, bool dead)
    {
        // A record is created only by NoteBar or NoteDeath. Engagement changes for untracked
        // instances only update the leaving and deferred sets.
        if (_tracks.TryGetValue(instance, out var tracked)) tracked.Engaged = engaged && !dead;
        // A pending cutscene cue is dropped once the boss disengages or dies, so it cannot start
        // later.
        if (!engaged || dead) _deferred.Remove(instance);
        if (engaged && !dead)
        {
            _leaving.Remove(instance);
            PlayEngagementTrack(monster, instance, true, 0f);
            return;
        }

        // The death grace owns its tracks.
        if (dead && _tracks.ContainsKey(instance))
        {
            _leaving.Remove(instance);
            NoteDeath(instance);
            return;
        }

        // Only tracked bosses get the out-of-combat hold. For an untracked one, any pending hold
        // is cancelled.
        if (!dead && _tracks.ContainsKey(instance))
            _leaving[instance] = (monster, Time.realtimeSinceStartup);
        else
            _leaving.Remove(instance);
    }

    /// <summary>
    /// Whether a cutscene currently pauses the game's audio.
    /// </summary>
    private static bool CutscenePausesAudio(AudioManager? audio)
    {
        try { return audio != null && audio.CGPause; }
        catch { return false; }
    }

    /// <summary>Start the cue of any parked bar whose hold has run out or is no longer needed.</summary>
    private void TickDeferred(float now)
    {
        if (_deferred.Count == 0) return;

        var pausing = CutscenePausesAudio(ProcedureMonoSingleton<AudioManager>.Instance)
            || TimelineDirectorMananger.TimelineRunning;
        _scratch.Clear();
        foreach (var (instanceId, parked) in _deferred)
        {
            // While a cutscene or timeline pauses audio, a parked cue waits, but for no longer
            // than CutsceneDeferCapSeconds (90 s) after it was parked.
            if (pausing && now - parked.since < BossMusicCleanup.CutsceneDeferCapSeconds) continue;
            _scratch.Add(instanceId);
        }
        foreach (var instanceId in _scratch)
        {
            var (monster, parkedAt) = _deferred[instanceId];
            _deferred.Remove(instanceId);
            // A cue is dropped when the boss has left combat, died, or belongs to another level
            // since it was parked.
            if (!_tracks.TryGetValue(instanceId, out var tracked)
                || !tracked.Engaged || tracked.DeathAt >= 0f || tracked.Level != GameState.CurrentLevelId) continue;

            PlayEngagementTrack(monster, instanceId, true, now - parkedAt);
        }
    }

    private void NoteBossDeath(int instanceId)
    {
        var monster = _rt.MonsterIndex.Find(instanceId);
        var actor = Il2CppUtil.Alive(monster) ? monster!._Define?.MyActorType : null;
        if (actor != GameDef.ActorType.Boss && actor != GameDef.ActorType.SubBoss) return;
        // Deaths of bosses this client simulates are not noted for the late-death fallback.
        if (_rt.Authority.IsMine(instanceId)) return;

        _bossDiedAt = Time.realtimeSinceStartup;
        _bossDied = instanceId;
        _bossDiedLevel = GameState.CurrentLevelId;
    }

    public void Tick(float now)
    {
        if (now < _nextTick) return;

        // _resetRecheckAt is -1 when no recheck is pending. A positive value is the time a second
        // reset restore runs, ResetRecheckSeconds after OnSceneReset.
        if (_resetRecheckAt > 0f && now >= _resetRecheckAt)
        {
            // Defer the recheck while a level is still loading; the flag stays pending until the
            // load completes.
            if (GameState.IsLoadingLevel || GameState.CurrentLevelId < 0) _resetRecheckAt = now + 1f;
            else
            {
                _resetRecheckAt = -1f;
                RestoreAfterReset("recheck");
            }
        }

        // Remember which boss tracks this level has actually played, so the reset restore can tell
        // its own music from anything else. Level bound: the record is cleared on a level change.
        try
        {
            // The record is not reset during a load. The level id may still be the old one or not
            // yet valid, and clearing it then would lose tracks before the new level settles.
            if (_fightTracksLevel != GameState.CurrentLevelId && !GameState.IsLoadingLevel)
            {
                _fightTracks.Clear();
                _fightTracksLevel = GameState.CurrentLevelId;
            }
            // Only tracks that play while some bar is shown are recorded, so music heard outside
            // boss fights never counts as a fight track.
            if (_rt.Presentation.AnyBarShownExcept(-1))
            {
                var current = BossMusicCleanup.CurrentMusic();
                if (current != 0) _fightTracks.Add(current);
            }
        }
        catch { }

        try
        {
            TickDeferred(now);
            TickWatchdog(now);
        }
        catch (Exception ex) { Log.Debug("[Music] watchdog: " + ex.Message); }

        TickFallback(now);
        if (_tracks.Count == 0 && _leaving.Count == 0) { _nextTick = now + 0.25f; return; }

        _nextTick = now + 0.25f;
        if (_leaving.Count > 0)
        {
            _scratch.Clear();
            foreach (var (instanceId, left) in _leaving)
            {
                // A boss must stay out of combat for OutOfCombatHoldSeconds (2 s) before its
                // out-of-combat track is requested. Re-engaging within that time cancels the hold.
                if (now - left.since < BossMusicCleanup.OutOfCombatHoldSeconds) continue;
                _scratch.Add(instanceId);
            }
            foreach (var instanceId in _scratch)
            {
                var (monster, left) = _leaving[instanceId];
                _leaving.Remove(instanceId);
                if (!_tracks.TryGetValue(instanceId, out var tracked)
                    || tracked.DeathAt >= 0f || tracked.Level != GameState.CurrentLevelId) continue;

                PlayEngagementTrack(monster, instanceId, false, 0f);
            }
        }

        var level = GameState.CurrentLevelId;
        _scratch.Clear();
        foreach (var (instanceId, track) in _tracks)
        {
            // Records from another level, from a game that is not active, or made during a load
            // are dropped. They are not restored, so a stale track never switches the music of a
            // new scene.
            if (track.Level != level || !_rt.GameActive || GameState.IsLoadingLevel)
            {
                _scratch.Add(instanceId);
                Dropped++;
                continue;
            }

            if (track.DeathAt < 0f) continue;

            // The longer grace applies only while this client still has authority. If authority
            // moved away since adoption, the normal 2.5 s grace is used.
            var simGrace = track.Simulated && _rt.Authority.IsMine(track.Instance);
            var grace = simGrace ? BossMusicCleanup.SimulatorGraceSeconds : BossMusicCleanup.CleanupGraceSeconds;
            // For example, a death at t=100 on a non-simulating client is first checked at
            // t≥102.5. On the simulating client it is first checked at t≥108.
            if (now - track.DeathAt < grace) continue;

            var playingNow = BossMusicCleanup.CurrentMusic();
            // Ownership also holds when the playing track has moved on to this boss's end cue.
            // OwnedMusic checks that case, while the stored Music only matches the original track.
            var ownsTrack = playingNow == track.Music || BossMusicCleanup.OwnedMusic(track.Define) != 0;
            var otherBarShown = _rt.Presentation.AnyFightingBarExcept(track.Instance);
            var liveTrack = OtherLiveTrack(track.Instance);
            if (!BossMusicCleanup.ShouldRestore(simGrace, true, now - track.DeathAt,
                ownsTrack, otherBarShown, liveTrack))
            {
                // A track that is no longer this boss's, a simulated boss, or a hold that has run
                // too long is dropped; otherwise the track is held while another fight goes on.
                if (!ownsTrack || simGrace || now - track.DeathAt > BossMusicCleanup.VetoRetrySeconds)
                {
                    _scratch.Add(instanceId);
                }
                else if (!track.Vetoed)
                {
                    track.Vetoed = true;
                    Vetoed++;
                    Log.Info($"[Music] boss {track.Instance} (define {track.Define}) died but its track is held: " +
                        $"bar of {_rt.Presentation.FightingBarExcept(track.Instance)}, " +
                        $"live fight {LiveTrackExcept(track.Instance)}");
                }
                continue;
            }

            _scratch.Add(instanceId);
            if (BossMusicCleanup.RestoreAreaMusic())
            {
                Cleared++;
                Log.Info($"[Music] restored area music after boss {track.Instance} (define {track.Define}) was defeated");
            }
        }
        // Records are removed after the loop because the dictionary cannot change while it is
        // being enumerated.
        foreach (var instanceId in _scratch) _tracks.Remove(instanceId);
    }

    /// <summary>The instance of another tracked boss whose fight is still live, or -1.</summary>
    private int LiveTrackExcept(int instance)
    {
        foreach (var (instanceId, track) in _tracks)
            if (instanceId != instance && IsLive(track)) return instanceId;
        return -1;
    }

    private bool OtherLiveTrack(int instance) => LiveTrackExcept(instance) >= 0;

    private bool IsLive(Track track)
    {
        if (track.DeathAt >= 0f) return false;

        var simulatedHere = track.Simulated && _rt.Authority.IsMine(track.Instance);
        // The bar only counts for a boss that is neither simulated here nor engaged, so a shown
        // bar keeps a fight live while the boss idles.
        return BossMusicCleanup.LiveFight(false, GoneOnSimulator(track.Instance), simulatedHere, track.Engaged,
            !simulatedHere && !track.Engaged && _rt.Presentation.BarShownFor(track.Instance));
    }

    /// <summary>Whether the boss is dead, hidden or missing here, or reported gone by its simulator.</summary>
    private bool GoneOnSimulator(int instance)
    {
        var monster = _rt.MonsterIndex.Find(instance);
        try
        {
            if (!Il2CppUtil.Alive(monster) || GameState.SafeHp(monster!) <= 0f || monster!.IsHide()) return true;
        }
        catch { }

        var remote = _rt.MonsterClient?.GetControlled(instance);
        return remote != null && remote.GoneOnSimulator;
    }

    public void OnSceneReset()
    {
        // A reset drops every record without restoring it one by one. RestoreAfterReset decides
        // once for the whole room.
        _tracks.Clear();
        _leaving.Clear();
        _deferred.Clear();
        _quietSince = -1f;
        // A second pass is scheduled because the scene may still be switching tracks right after
        // the reset. It runs once loading has finished.
        _resetRecheckAt = Time.realtimeSinceStartup + ResetRecheckSeconds;
        RestoreAfterReset("reset");
    }

    private void RestoreAfterReset(string when)
    {
        var restoredLevel = GameState.CurrentLevelId;
        // Levels with ids from 11001 up to 12099 are left alone after a reset, and the recheck
        // does not act on them either.
        if (restoredLevel is >= 11001 and < 12100) return;
        // Restoring against a level that is still loading would act on a torn scene; the recheck
        // lands once the load completes.
        if (GameState.IsLoadingLevel) return;

        // Act only if a boss-fight track of this level is still the room's music and no bar fights.
        int playing = BossMusicCleanup.CurrentMusic();
        // The restore is skipped while nothing but area music plays, when the track was never
        // heard beside a bar on this level, or while any bar is fighting.
        if (playing == 0 || !_fightTracks.Contains(playing) || _rt.Presentation.AnyFightingBarExcept(-1)) return;

        if (BossMusicCleanup.RestoreAreaMusic())
        {
            Cleared++;
            Log.Info("[Music] restored area music after the boss encounter was reset (" + when + ")");
        }
    }

    public void Forget(string why)
    {
        _leaving.Clear();
        _deferred.Clear();
        _quietSince = -1f;
        // The counters only change when there were records to drop. The holds are cleared in both
        // cases.
        if (_tracks.Count == 0) return;

        Dropped += _tracks.Count;
        _tracks.Clear();
        Log.Debug("[Music] forgot tracked boss music: " + why);
    }

    public string Diagnostics =>
        $"music tracked={_tracks.Count} adopted={Adopted} cleared={Cleared} fallback={FallbackCleared} vetoed={Vetoed} dropped={Dropped} started={Started} deferred={Deferred} watchdog={WatchdogCleared}";
}
