/*
 * Pure decision helpers for boss cutscenes in a shared session: whether the game's own activation
 * runs, how cutscene encounters are keyed and validated, when phase actors and players are ready,
 * timeouts, and proximity and visibility tests for replicas. Every member is static and keeps no
 * state; only CameraRegistration changes anything, the set passed to it.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net {
    public static class BossCutscenePolicy
    {
        /// <summary>
        /// Only a connected, monster-syncing non-host with a boss it does not simulate skips native
        /// activation.
        /// </summary>
        public static bool NativeActivation(bool connected, bool syncMonsters,
            bool isHost, bool isBoss, bool simulatedLocally) =>
            !connected || !syncMonsters || isHost || !isBoss || simulatedLocally;
        public const float PhaseParkDepth = 1000f;

        /// <summary>
        /// Cutscene encounter states are keyed by their timeline offset by this base, so they
        /// never collide with an ordinary encounter key.
        /// </summary>
        public const int KeyBase = 1000000000;

        public const float HostJoinRadius = 25f;
        public const float HostJoinHeight = 8f;
        public const float NativeIntroWait = 4f;
        /// <summary>
        /// For example, arena floor 20 and a phase at -980: -980 is not above -480, so the phase is
        /// not yet raised.
        /// </summary>
        public static bool PhaseAlreadyRaised(float nextPhaseY, float arenaY)
            => float.IsFinite(nextPhaseY) && float.IsFinite(arenaY) && nextPhaseY > arenaY - 500f;
        /// <summary>
        /// Prefers the live player's height, then a live ending phase's height, and otherwise NaN.
        /// </summary>
        public static float ArenaFloor(float playerY, bool playerAlive,
            float endingPhaseY, bool endingPhaseAlive)
            => playerAlive && float.IsFinite(playerY) ? playerY
                : endingPhaseAlive && float.IsFinite(endingPhaseY) ? endingPhaseY : float.NaN;
        /// <summary>
        /// True only when the set changed, so a repeated start or an end for an unregistered key
        /// returns false.
        /// </summary>
        public static bool CameraRegistration(HashSet<(int Boss, int Timeline, int Phase)> active,
            (int Boss, int Timeline, int Phase) key, bool ending) =>
            ending ? active.Remove(key) : active.Add(key);
        /// <summary>
        /// A completed save depends only on whether replay failed; otherwise a recorded death makes
        /// the actor unavailable.
        /// </summary>
        public static PhaseActorSetup PhaseActor(bool present, bool recordedDead,
            bool completedSave, bool replayFailed) => present
            ? PhaseActorSetup.Loaded
            : completedSave ? replayFailed ? PhaseActorSetup.Unavailable : PhaseActorSetup.Loading
            : recordedDead ? PhaseActorSetup.Unavailable : PhaseActorSetup.Loading;
        /// <summary>
        /// Every entry matching the phase is checked. Any unavailable one fails at once, no match
        /// also fails, and Ready needs the player ready with nothing still loading.
        /// </summary>
        public static SetupVerdict PhaseSetup(bool playerReady, IReadOnlyList<int> phases,
                                              int phase, Func<int, PhaseActorSetup> actor) {
            bool found = false, loading = false;
            for (int i = 0; i < phases.Count; i++) if (phases[i] == phase) {
                found = true;
                var state = actor(i);
                if (state == PhaseActorSetup.Unavailable) return SetupVerdict.Failed;
                loading |= state != PhaseActorSetup.Loaded;
            }
            return !found ? SetupVerdict.Failed
                : playerReady && !loading ? SetupVerdict.Ready : SetupVerdict.Waiting;
        }

        /// <summary>
        /// Timeline 7 gives 1000000007. Out-of-range timelines give 0, which IsKey rejects and
        /// which no valid timeline can match.
        /// </summary>
        public static int Key(int timeline) {
            if (timeline <= 0 || timeline >= KeyBase) return 0;
            return KeyBase + timeline;
        }

        public static bool IsKey(int key) => key > KeyBase && key < 2000000000;

        /// <summary>
        /// The key, the timeline and variant 0 must all agree, and only the Intro, Combat and
        /// Aborted stages pass.
        /// </summary>
        public static bool Valid(EncounterState s, int timeline) {
            return s.Boss == Key(timeline) && s.Timeline == timeline && s.Variant == 0 &&
                (s.Stage == EncounterStage.Intro ||
                 s.Stage == EncounterStage.Combat ||
                 s.Stage == EncounterStage.Aborted);
        }

        public static bool Waiting(EncounterState s) {
            return s != null && s.Stage == EncounterStage.Intro;
        }

        /// <summary>
        /// Needs at least half a second since the cutscene ended, and a nonzero expected count that
        /// is fully resolved.
        /// </summary>
        public static bool Ready(bool playerLoaded, bool playing, bool playerInTimeline,
                                 float sinceEnd, int expected, int resolved) =>
            playerLoaded && !playing && !playerInTimeline &&
            sinceEnd >= 0.5f && expected > 0 && expected == resolved;

        /// <summary>
        /// The limit is at least 90 s. A 45 s timeline gives max(90, 105), so 105 s.
        /// </summary>
        public static bool TimedOut(float elapsed, double duration) =>
            elapsed > Math.Max(90.0, duration + 60.0);

        /// <summary>
        /// Horizontal distance on X and Z is compared squared against 25, and height separately
        /// against 8, both strictly.
        /// </summary>
        public static bool NearHost(float dx, float dy, float dz) =>
            float.IsFinite(dx) && float.IsFinite(dy) && float.IsFinite(dz) &&
            dx * dx + dz * dz < HostJoinRadius * HostJoinRadius &&
            Math.Abs(dy) < HostJoinHeight;

        public static bool ResumeHeldTree(bool enabledAtFirstLook, bool pausedByHold,
                                          bool alive, bool replica) =>
            (enabledAtFirstLook || pausedByHold) && alive && !replica;

        /// <summary>
        /// Accept the game's own start path once a short bounded delay has passed since the
        /// request, and wait longer while a fade is still running.
        /// </summary>
        public static bool NativeStartOverdue(float sinceRequest, bool fadeRunning) =>
            sinceRequest >= NativeIntroWait && (!fadeRunning || sinceRequest >= 12f);
        /// <summary>
        /// Hides a live replica here only once its simulator has hidden it.
        /// </summary>
        public static bool CoverReplica(bool alive, bool hiddenHere, bool hiddenOnSimulator) =>
            alive && !hiddenHere && hiddenOnSimulator;
        /// <summary>
        /// With an unknown replica, being hidden and alive is enough. Otherwise the simulator must
        /// show it visible and not dead.
        /// </summary>
        public static bool UncoverReplica(bool hiddenHere, bool alive, bool replicaKnown,
                                          bool hiddenOnSimulator, bool deadOnSimulator) =>
            hiddenHere && alive && (!replicaKnown || (!hiddenOnSimulator && !deadOnSimulator));
        public static string SkipVoteText(int votes, int watching) => $"Skip cutscene: {votes}/{watching} voted - all must skip";
        public static bool InsideAwakeCircle(float dx, float dy, float dz,
            float distance, float up, float down, float margin) {
            if (!float.IsFinite(dx) || !float.IsFinite(dy) || !float.IsFinite(dz)) return false;
            // A distance that is not positive or is above 200 falls back to 30, and a missing up
            // or down falls back to 10. Margin then widens all three.
            if (!(distance > 0f) || distance > 200f) distance = 30f;
            if (!(up > 0f)) up = 10f;
            if (!(down > 0f)) down = 10f;
            float reach = distance + margin;
            return dx * dx + dz * dz < reach * reach && dy < up + margin && dy > -(down + margin);
        }
    }
}
