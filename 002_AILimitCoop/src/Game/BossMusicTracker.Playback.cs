using UnityEngine;
using AILimitCoop.Util;

namespace AILimitCoop.Game;

// The starts and the two safety nets of the boss music: a boss simulated elsewhere gets his track
// when he engages, and a track the game left running after the fight is put back to the area's.
public sealed partial class BossMusicTracker
{
    ///<summary>Plays the track a boss simulated elsewhere owes his fight
    ///state: his fight track on engaging, his out-of-combat track (or the
    ///area's) on leaving. A start into a cutscene's pause is held on
    ///_deferred until the audio runs again.</summary>
    private void PlayEngagementTrack(Monster monster, int instance, bool engaged, float deferredFor)
    {
        try
        {
            if (!monster.Alive()) return;
            var define = monster._Define?.ID ?? 0;
            if (define == 0) return;
            var audio = ProcedureMonoSingleton<AudioManager>.Instance;
            var cfg = ProcedureMonoSingleton<Global>.Instance?.BackgroundMusicConfig;
            if (audio == null || cfg == null) return;
            var combat = (int)cfg.GetBossBGMMusic(define, true);
            var calm = (int)cfg.GetBossBGMMusic(define, false);
            // A monster with no music of his own is left to the level's.
            if (combat == 0 && calm == 0) return;

            var tracked = _tracks.TryGetValue(instance, out var t);
            if (engaged && !tracked && combat != 0)
            {
                // An engaged boss is tracked so his death and his leaving clean his track up.
                var (epoch, attempt) = _rt.Encounters.Stamp(instance);
                _tracks[instance] = t = new Track
                {
                    Instance = instance, Define = define, Level = GameState.CurrentLevelId,
                    Epoch = epoch, Attempt = attempt, Music = combat,
                    Simulated = _rt.Authority.IsMine(instance),
                };
                tracked = true;
                Adopted++;
            }

            var track = BossMusicCleanup.EngagementTrack(engaged, tracked && t.DeathAt >= 0f,
                combat, calm, BossMusicCleanup.CurrentMusic());
            if (track == 0)
            {
                // Leaving with no out-of-combat track of his own gives the area its music back,
                // unless another fight still holds it.
                if (BossMusicCleanup.ReturnsToArea(engaged) && calm == 0
                    && BossMusicCleanup.OwnedMusic(define) != 0 && !OtherLiveTrack(instance)
                    && !_rt.Presentation.AnyFightingBarExcept(instance) && BossMusicCleanup.RestoreAreaMusic())
                {
                    Cleared++;
                    Log.Info($"[Music] boss {instance} (define {define}) left the fight; area music restored");
                }
                return;
            }
            if (engaged && BossMusicCleanup.DeferForCutscene(CutscenePausesAudio(audio),
                    TimelineDirectorMananger.TimelineRunning, deferredFor))
            {
                // The first deferral's time is kept, so the cap runs from it.
                if (!_deferred.ContainsKey(instance))
                {
                    _deferred[instance] = (monster, Time.realtimeSinceStartup - deferredFor);
                    Deferred++;
                }
                return;
            }
            audio.PlayMusic((GameDef.AudioType)track);
            if (tracked) t.Music = track;
            Started++;
            Log.Debug($"[Music] boss {instance} (define {define}) {(engaged ? "engaged" : "left combat")}: track {track}");
        }
        catch (Exception e) { Log.Debug("[Music] engagement track: " + e.Message); }
    }

    ///<summary>The safety net for fights watched by poll: a fight track of
    ///this level still playing after 10 s with no boss engaged anywhere,
    ///no fighting bar and no live tracked boss goes back to the area's.</summary>
    private void TickWatchdog(float now)
    {
        var level = GameState.CurrentLevelId;
        var playing = BossMusicCleanup.CurrentMusic();
        if (level < 0 || GameState.IsLoadingLevel || !_rt.GameActive || playing == 0 || !IsFightTrack(playing))
        {
            _quietSince = -1f;
            return;
        }
        _fighting.Clear();
        foreach (var monster in GameState.CollectMonsters(GameState.CurrentLevelRoot))
        {
            if (!monster.Alive()) continue;
            var type = monster._Define?.MyActorType;
            if (type != GameDef.ActorType.Boss && type != GameDef.ActorType.MidBoss) continue;
            var id = GameState.MonsterInstanceId(monster);
            if (id < 0 || !EngagedNow(new Track { Instance = id }, _rt.Authority.IsMine(id))) continue;
            var p = GameState.SafePosition(monster);
            _fighting.Add((p.x, p.y, p.z));
        }
        if (_fighting.Count > 0 || _rt.Presentation.AnyFightingBarExcept(-1) || OtherLiveTrack(-1))
        {
            _quietSince = -1f;
            return;
        }
        if (_quietSince < 0f) _quietSince = now;
        var rogueRoom = level >= 11001 && level < 12100;
        var afterReset = _resetAt >= 0f && _resetLevel == level
            && now - _resetAt <= BossMusicCleanup.AfterResetWindowSeconds;
        if (!BossMusicCleanup.WatchdogRestore(_rt.Session.IsClient, now - _quietSince, rogueRoom, true, playing, afterReset))
            return;
        _quietSince = -1f;
        if (BossMusicCleanup.RestoreAreaMusic())
        {
            WatchdogCleared++;
            Log.Info($"[Music] restored area music: track {playing} kept playing with no fight on level {level}");
        }
    }

    ///<summary>A boss simulated elsewhere died and the game left boss music
    ///running: 6 s on (within 60 s), with no bar or live fight left, the
    ///area's music comes back.</summary>
    private void TickFallback(float now)
    {
        if (_bossDiedAt < 0f) return;
        try
        {
            var since = now - _bossDiedAt;
            // Another level or a death past the window is forgotten.
            if (_bossDiedLevel != GameState.CurrentLevelId || since > BossMusicCleanup.FallbackWindowSeconds)
            {
                _bossDiedAt = -1f;
                return;
            }
            if (GameState.IsLoadingLevel) return;
            var level = _bossDiedLevel;
            var rogueRoom = level >= 11001 && level < 12100;
            if (!BossMusicCleanup.FallbackRestore(since, rogueRoom, _rt.Presentation.AnyFightingBarExcept(_bossDied),
                    OtherLiveTrack(_bossDied), BossMusicCleanup.CurrentMusic()))
                return;
            _bossDiedAt = -1f;
            if (BossMusicCleanup.RestoreAreaMusic())
            {
                FallbackCleared++;
                Log.Info($"[Music] restored area music {since:F0}s after boss {_bossDied} died");
            }
        }
        catch (Exception e) { Log.Debug("[Music] fallback: " + e.Message); }
    }
}
