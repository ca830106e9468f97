using AILimitCoop.Util;

namespace AILimitCoop.Game;
///<summary>Boss music lifetime, used by the fallback and the tracker.</summary>
internal static class BossMusicCleanup
{
    /// <summary>
    /// A death seen on a client counts as final after 2.5 s. A boss simulated on this client waits
    /// 8 s, because a later phase must first spawn here.
    /// </summary>
    public const float CleanupGraceSeconds = 2.5f;
    public const float SimulatorGraceSeconds = 8f;
    public const float OutOfCombatHoldSeconds = 2f;
    public const float VetoRetrySeconds = 60f;
    public const float FallbackSeconds = 6f;
    public const float FallbackWindowSeconds = 60f;
    /// <summary>
    /// A start held back by a cutscene is played anyway after 90 s, so a pause that never lifts
    /// can't keep a live fight silent.
    /// </summary>
    public const float CutsceneDeferCapSeconds = 90f;
    public const float WatchdogSeconds = 10f;
    public const float AfterResetWindowSeconds = 180f;

    ///<summary>True once no boss track is left to clean up.</summary>
    public static bool TryFinish(int[] defines)
    {
        // False only when a manager is missing or a call throws, so the caller can try again. True
        // also when a track of some other boss plays; only tracks of the given defines are
        // switched. An empty array switches nothing.
        try
        {
            var a = ProcedureMonoSingleton<AudioManager>.Instance;
            var cfg = ProcedureMonoSingleton<Global>.Instance?.BackgroundMusicConfig;
            if (a == null || cfg == null) return false;

            var now = a.GetNowMusicType();
            if (now == GameDef.AudioType.None || a.IsPlayingAreaBgm()) return true;

            // Each define is checked for both its out-of-combat track (false) and its combat track
            // (true).
            foreach (var define in defines)
                for (var combat = 0; combat < 2; combat++)
                    if (cfg.GetBossBGMMusic(define, combat != 0) == now)
                    {
                        a.SwitchToAreaBgm();
                        Log.Info($"[Encounter] cleared completed boss music for define {define}");
                        return true;
                    }
            return true;
        }
        catch (Exception e)
        {
            Log.Debug("[Encounter] boss music cleanup: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// 0 stands for area music, a missing manager or a failed read alike, so callers read 0 as
    /// nothing to clean up.
    /// </summary>
    public static int CurrentMusic()
    {
        try
        {
            var audio = ProcedureMonoSingleton<AudioManager>.Instance;
            if (audio == null) return 0;
            if (audio.IsPlayingAreaBgm()) return 0;
            return (int)audio.GetNowMusicType();
        }
        catch (Exception e)
        {
            Log.Debug("[Music] current track: " + e.Message);
            return 0;
        }
    }

    // This boss's music only when the current track really is its own,
    // the combat track or its end track. Level music and the fight track
    // of another boss must never count, so the client that killed the
    // boss can stop the track itself.
    public static int OwnedMusic(int define)
    {
        try
        {
            var now = CurrentMusic();
            if (now == 0 || define == 0) return 0;
            var cfg = ProcedureMonoSingleton<Global>.Instance?.BackgroundMusicConfig;
            if (cfg == null) return 0;
            foreach (var combat in new[] { false, true })
            {
                var music = cfg.GetBossBGMMusic(define, combat);
                if ((int)music == now) return now;
                if (music != GameDef.AudioType.None)
                    try { if ((int)cfg.GetEndAudio(define, music) == now) return now; } catch { }
            }
        }
        catch (Exception e)
        {
            Log.Debug("[Music] configured track: " + e.Message);
        }
        return 0;
    }

    /// <summary>
    /// Same match as OwnedMusic, but against a given track instead of the playing one. A 0 define
    /// or track, or any error, gives false.
    /// </summary>
    public static bool ConfiguresTrack(int define, int track)
    {
        try
        {
            var cfg = ProcedureMonoSingleton<Global>.Instance?.BackgroundMusicConfig;
            if (cfg == null || define == 0 || track == 0) return false;
            foreach (var combat in new[] { false, true })
            {
                var music = cfg.GetBossBGMMusic(define, combat);
                if (music == GameDef.AudioType.None) continue;
                if ((int)music == track) return true;
                try { if ((int)cfg.GetEndAudio(define, music) == track) return true; } catch { }
            }
        }
        catch { }
        return false;
    }

    public static bool ShouldRestore(bool simulatedLocally, bool deathConfirmed,
                                     float secondsSinceDeath, bool ownsCurrentTrack,
                                     bool otherBarShown, bool otherEncounterAlive)
    {
        if (!deathConfirmed || !ownsCurrentTrack || otherBarShown || otherEncounterAlive) return false;
        // Death is noted when a monster leaves the sim list, which happens
        // for transitions too, so a boss with a later, higher phase must
        // get time to spawn before the track is declared gone.
        var grace = simulatedLocally ? SimulatorGraceSeconds : CleanupGraceSeconds;
        // With a 2.5 s grace, a death noted at 10.0 s gives false at 12.4 s and true at 12.5 s.
        return secondsSinceDeath >= grace;
    }

    ///<summary>Track a boss should play, or 0 for none: nothing once
    ///dead, the fight track while engaged, the out-of-combat track otherwise,
    ///and nothing when that track already plays.</summary>
    public static int EngagementTrack(bool engaged, bool dead, int combatTrack,
                                      int outCombatTrack, int playingNow)
    {
        if (dead) return 0;
        var track = engaged ? combatTrack : outCombatTrack;
        // 0 when the wanted track already plays, so a running track is never restarted.
        return track != 0 && track != playingNow ? track : 0;
    }

    ///<summary>True when the boss is down and the game itself left boss music running.</summary>
    public static bool FallbackRestore(float sinceBossDeath, bool rogueRoom, bool barShown,
                                       bool liveTrack, int playingNow)
        => sinceBossDeath >= FallbackSeconds && sinceBossDeath <= FallbackWindowSeconds
        && !rogueRoom && !barShown && !liveTrack && playingNow != 0;

    ///<summary>True when a boss that left combat can give up the track
    ///himself.</summary>
    public static bool ReturnsToArea(bool engaged) => !engaged;

    ///<summary>Whether a fight with a live bar is still going somewhere.</summary>
    public static bool LiveFight(bool deathNoted, bool gone, bool simulatedHere,
                                 bool engagedOnSimulator, bool barShown)
        => !deathNoted && !gone && (simulatedHere || engagedOnSimulator || barShown);

    ///<summary>True while a cutscene has paused the audio under us, so a
    ///track set now would be cleared by the cutscene’s own stop.</summary>
    public static bool DeferForCutscene(bool cgPause, bool timelineRunning, float deferredFor)
        => (cgPause || timelineRunning) && deferredFor < CutsceneDeferCapSeconds;

    ///<summary>The safety net: fights watched by poll (no simulator, no
    ///packet) still get their track back once nothing has been engaged. A
    ///client that visited the level after a reset counts as engaged for
    ///the quiet run but still owes the boss music its area track back.</summary>
    public static bool WatchdogRestore(bool client, float quietSeconds, bool rogueRoom,
                                       bool fightTrack, int playingNow, bool afterLocalReset = false)
        => (client || afterLocalReset) && quietSeconds >= WatchdogSeconds && !rogueRoom && fightTrack && playingNow != 0;

    ///<summary>Switches back to the area track; true when it actually changed.</summary>
    public static bool RestoreAreaMusic()
    {
        try
        {
            var a = ProcedureMonoSingleton<AudioManager>.Instance;
            // False when area music already plays, so callers only count real switches.
            if (a == null || a.IsPlayingAreaBgm()) return false;
            a.SwitchToAreaBgm();
            return true;
        }
        catch (Exception e)
        {
            Log.Debug("[Music] restore area music: " + e.Message);
            return false;
        }
    }
}
