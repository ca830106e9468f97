using System;
using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>Decision surface for boss cutscenes. Every rule here is small enough to test without the game running.</summary>
public static class BossCutscenePolicy
{
    public const float PhaseParkDepth = 1000f;
    /// <summary>Offset that keeps timeline keys apart from ordinary boss keys; see Key(timeline).</summary>
    public const int KeyBase = 1_000_000_000;
    public const float HostJoinRadius = 25f;
    public const float HostJoinHeight = 8f;
    public const float NativeIntroWait = 4f;
    // Native first activation runs unless it would replace a peer's synced boss: solo play, monster
    // sync off, this side is the host, the actor is no boss, or it is already simulated here.
    public static bool NativeActivation(bool connected, bool syncMonsters, bool isHost,
                                        bool isBoss, bool simulatedLocally)
        => !connected || !syncMonsters || isHost || !isBoss || simulatedLocally;
    // An already-raised phase is adoption, not an arena injection. The injected boss remains far higher.
    public static bool PhaseAlreadyRaised(float nextPhaseY, float arenaY) =>
        float.IsFinite(nextPhaseY) && float.IsFinite(arenaY) && nextPhaseY > arenaY - 500f;
    /// <summary>
    /// Returns true only when the set changed: a first start or the end of a registered key, so
    /// duplicates are reported as false.
    /// </summary>
    public static bool CameraRegistration(HashSet<(int, int, int)> active,
                                          (int Level, int Timeline, int Variant) key, bool ending) =>
        ending ? active.Remove(key) : active.Add(key);

    public static PhaseActorSetup PhaseActor(bool present, bool recordedDead, bool completedSave, bool replayFailed)
    {
        if (present) return PhaseActorSetup.Loaded;
        // A completed save can still load the actor again by replay, so it is unavailable only if
        // replay failed.
        if (completedSave) return replayFailed ? PhaseActorSetup.Unavailable : PhaseActorSetup.Loading;
        return recordedDead ? PhaseActorSetup.Unavailable : PhaseActorSetup.Loading;
    }
    public static SetupVerdict PhaseSetup(bool playerReady, IReadOnlyList<int> phases, int phase,
                                          Func<int, PhaseActorSetup> actor)
    {
        bool found = false, pending = false;
        // Every index listed under this phase must be loaded; any unavailable one fails the phase
        // at once.
        for (int i = 0; i < phases.Count; i++) if (phases[i] == phase)
        {
            found = true;
            PhaseActorSetup value = actor(i);
            if (value == PhaseActorSetup.Unavailable) return SetupVerdict.Failed;
            if (value != PhaseActorSetup.Loaded) pending = true;
        }
        // An unknown phase fails; otherwise it waits on the player or any actor still loading.
        return !found ? SetupVerdict.Failed : !playerReady || pending ? SetupVerdict.Waiting : SetupVerdict.Ready;
    }

    /// <summary>
    /// Timelines outside 1..KeyBase-1 map to 0, which IsKey rejects, e.g. timeline 7 gives
    /// 1_000_000_007.
    /// </summary>
    public static int Key(int timeline) => timeline > 0 && timeline < KeyBase ? KeyBase + timeline : 0;
    public static bool IsKey(int key) => key > KeyBase && key < KeyBase * 2;
    public static bool Valid(EncounterState s, int timeline)
        => s.Boss == Key(timeline) && s.Timeline == timeline && s.Variant == 0 &&
           s.Stage is EncounterStage.Intro or EncounterStage.Combat or EncounterStage.Aborted;
    public static bool Waiting(EncounterState s) => s is not null && s.Stage == EncounterStage.Intro;
    /// <summary>
    /// Requires half a second since the timeline ended and every expected item resolved, with at
    /// least one expected.
    /// </summary>
    public static bool Ready(bool playerLoaded, bool playing, bool playerInTimeline,
                             float sinceEnd, int expected, int resolved)
        => playerLoaded && !playing && !playerInTimeline && sinceEnd >= .5f && expected > 0 && expected == resolved;
    /// <summary>
    /// Timeout is at least 90 s, or duration plus 60 s for long cutscenes; a 45 s cutscene times
    /// out after 105 s.
    /// </summary>
    public static bool TimedOut(float elapsed, double duration) => elapsed > Math.Max(90.0, duration + 60.0);
    public static bool NearHost(float dx, float dy, float dz) =>
        float.IsFinite(dx) && float.IsFinite(dy) && float.IsFinite(dz) &&
        dx * dx + dz * dz < HostJoinRadius * HostJoinRadius && Math.Abs(dy) < HostJoinHeight;
    /// <summary>Resumes a behaviour tree that was running at first look or was paused by the hold,
    /// but only for a living actor that is simulated here rather than a replica.</summary>
    public static bool ResumeHeldTree(bool enabledAtFirstLook, bool pausedByHold, bool alive, bool replica)
        => (enabledAtFirstLook || pausedByHold) && alive && !replica;
    /// <summary>
    /// Waits 4 s, or 12 s while a fade is still running.
    /// </summary>
    public static bool NativeStartOverdue(float sinceRequest, bool fadeRunning)
        => sinceRequest >= NativeIntroWait && (!fadeRunning || sinceRequest >= 3f * NativeIntroWait);
    public static bool CoverReplica(bool alive, bool hiddenHere, bool hiddenOnSimulator)
        => alive && !hiddenHere && hiddenOnSimulator;
    public static bool UncoverReplica(bool hiddenHere, bool alive, bool replicaKnown,
                                      bool hiddenOnSimulator, bool deadOnSimulator)
        => hiddenHere && alive && (!replicaKnown || (!hiddenOnSimulator && !deadOnSimulator));

    // Shows how many watchers voted and that every one of them must vote to skip.
    public static string SkipVoteText(int votes, int watching) =>
        $"Skip cutscene: {votes}/{watching} voted - all must skip";

    /// <summary>Whether the offset lies inside the upright cylinder of radius distance + margin,
    /// reaching up + margin above and down + margin below. Non-finite offsets are outside; a missing or
    /// out-of-range distance falls back to 30, missing heights to 10.</summary>
    public static bool InsideAwakeCircle(float dx, float dy, float dz,
                                         float distance, float up, float down, float margin)
    {
        if (!float.IsFinite(dx) || !float.IsFinite(dy) || !float.IsFinite(dz)) return false;
        // The negated test also catches NaN, which would fail any plain comparison.
        if (!(distance > 0f) || distance > 200f) distance = 30f;
        if (!(up > 0f)) up = 10f;
        if (!(down > 0f)) down = 10f;
        float m = distance + margin;
        return dx * dx + dz * dz < m * m && dy < up + margin && dy > -(down + margin);
    }
}
