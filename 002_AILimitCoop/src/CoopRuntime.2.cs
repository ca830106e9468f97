/*
 * SessionPerformance times the stages of each frame while the game is active and a session is
 * connected, then writes a summary to the log once at least 30 seconds have passed. Each frame
 * calls Begin, then Mark once per stage, then End. Every Mark records the time since the previous
 * mark, so each stage is charged only for its own span. Counters such as GC collections,
 * allocations and exceptions are kept as baselines. The logged values are the differences since
 * the last ResetBaseline, which runs when activity changes and after each summary.
 */
using System;
using System.Diagnostics;
using AILimitCoop.Game;
using AILimitCoop.Util;

namespace AILimitCoop
{
    /// <summary>Production-health stage of one frame. Managed-stage samples exclude arbitrary Unity scene work.</summary>
    public enum CoopWork
    {
        Menu, Net, Sync, Combat, Respawn, FrameGap, Other,
    }
}

namespace AILimitCoop.Util
{
    /// <summary>
    /// Thirty-second local health summary of local durations and scalar counters, written to the log.
    /// </summary>
    internal sealed class SessionPerformance
    {
        private readonly FrameTimingWindow _window = new();
        private readonly int[] _gc = new int[3];
        private bool _active;
        /// <summary>
        /// _stamp is the timestamp of the most recent Begin or Mark, and _lastFrame is that of the
        /// previous Begin (0 when there is none). The remaining longs are counter baselines taken
        /// by ResetBaseline.
        /// </summary>
        private long _stamp, _lastFrame, _allocated, _scans, _misses, _scanFaults, _executeSkips, _exceptions;
        private float _windowStart;

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds: with a frequency of 10,000,000, 10,000 ticks
        /// give 1 ms.
        /// </summary>
        private static double Milliseconds(long ticks) => ticks * (1000.0 / Stopwatch.Frequency);

        public void Begin(CoopRuntime rt, float now)
        {
            bool active = rt.GameActive && rt.Session.IsConnected;
            // On a change in either direction, the window and baselines restart, so samples from
            // before the change never mix with the new period.
            if (active != _active)
            {
                _active = active;
                _window.Clear();
                _lastFrame = 0;
                ResetBaseline(rt, now);
            }
            if (!_active) return;
            _stamp = Stopwatch.GetTimestamp();
            // FrameGap is the time between consecutive Begin calls. It is skipped on the first
            // frame after activation because _lastFrame was reset to 0.
            if (_lastFrame != 0) _window.Record(CoopWork.FrameGap, Milliseconds(_stamp - _lastFrame));
            _lastFrame = _stamp;
        }

        public void Mark(CoopWork stage)
        {
            if (!_active) return;
            var now = Stopwatch.GetTimestamp();
            _window.Record(stage, Milliseconds(now - _stamp));
            _stamp = now;
        }

        /// <summary>The menu path bypasses Update's absolute mark, so attribute only its measured interval.</summary>
        public long BeginMenu() => _active ? Stopwatch.GetTimestamp() : 0;
        public void EndMenu(long stamp)
        {
            // A stamp of 0 comes from BeginMenu while inactive, so nothing is recorded for it.
            if (stamp != 0 && _active)
                _window.Record(CoopWork.Menu, Milliseconds(Stopwatch.GetTimestamp() - stamp));
        }

        private void ResetBaseline(CoopRuntime rt, float now)
        {
            _windowStart = now;
            _allocated = GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < _gc.Length; i++) _gc[i] = GC.CollectionCount(i);
            _scans = rt.MonsterIndex.RebuildCount;
            _misses = rt.MonsterIndex.MissCount;
            _scanFaults = Hooks.ExecuteScanFaults;
            _executeSkips = Hooks.GhostExecuteSkips;
            _exceptions = ManagedExceptionCounter.Count;
        }

        private static string EnemyBarWidgets()
        {
            // Reports -1 when the pool list is null, and "unavailable" if reading it throws.
            try { return (UiHPPool._NormalHp?.Count ?? -1).ToString(); }
            catch { return "unavailable"; }
        }

        public void End(CoopRuntime rt, float now)
        {
            if (!_active) return;
            // Whatever follows the last stage mark in the frame is charged to Other before the
            // window check.
            Mark(CoopWork.Other);
            // Shorter windows keep accumulating across frames without being logged.
            if (now - _windowStart < 30) return;

            // The finally block clears the window and takes a new baseline even when building the
            // summary throws, so the next window starts from this moment.
            try
            {
                double seconds = now - _windowStart;
                // The clamp keeps the allocation figure from going negative.
                double allocated = Math.Max(0, GC.GetAllocatedBytesForCurrentThread() - _allocated) / 1048576.0;
                string residentMiB = "unavailable";
                try { using var p = Process.GetCurrentProcess(); residentMiB = (p.WorkingSet64 / 1048576.0).ToString("F0", System.Globalization.CultureInfo.InvariantCulture); }
                catch { }
                Log.Info($"[Perf] windowSec={seconds:F1} level={rt.LevelId} loading={rt.Loading} menu={rt.MenuVisible} managedMiB={GC.GetTotalMemory(false)/1048576.0:F1} residentMiB={residentMiB} mainThreadManagedAllocMiBps={allocated/seconds:F2} gc0/1/2={GC.CollectionCount(0)-_gc[0]}/{GC.CollectionCount(1)-_gc[1]}/{GC.CollectionCount(2)-_gc[2]} ghosts={rt.Ghosts.Count} retiredGhostPointers={GhostRegistry.ZombieCount} ghostExecuteSkips={Hooks.GhostExecuteSkips-_executeSkips} executeScanFaults={Hooks.ExecuteScanFaults-_scanFaults} managedExceptions={ManagedExceptionCounter.Count-_exceptions} replicas={rt.MonsterClient.ControlledCount} indexActors={rt.MonsterIndex.Count} indexScans={rt.MonsterIndex.RebuildCount-_scans} missingLookups={rt.MonsterIndex.MissCount-_misses} safetyTotalsLateMachines/Enemy/Camera={GhostMachineSafety.LateMachines}/{NativeCombatSafety.InvalidEnemyUpdates}/{NativeCombatSafety.InvalidCameraTargets} enemyBarWidgets={EnemyBarWidgets()}");
                Log.Info("[Perf] " + _window.Describe());
            }
            catch (Exception ex) { Log.Debug("[Perf] summary unavailable: " + ex.Message); }
            finally { _window.Clear(); ResetBaseline(rt, now); }
        }
    }
}
