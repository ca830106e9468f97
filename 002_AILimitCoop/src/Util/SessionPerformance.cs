/*
 * Times main-thread work per frame while the game is active and connected, and logs a summary
 * every 30 seconds. Begin stamps the frame, and each Mark records the time since the previous
 * stamp under a stage. End charges the remainder to Other, while menu work is timed separately
 * through BeginMenu and EndMenu. Counters are logged as differences from a baseline, which is
 * retaken when activity changes and after each summary.
 */
using System;
using System.Diagnostics;
using AILimitCoop.Game;
using SL.GameEvents;

namespace AILimitCoop.Util;

/// <summary>Diagnostics-only session counters and one bounded main-thread CPU/schedule window.</summary>
internal sealed class SessionPerformance
{
    const double WindowSeconds = 30;
    readonly FrameTimingWindow _window = new();
    readonly int[] _gc = new int[3];
    bool _active;
    long _stamp, _lastFrame, _allocated, _scans, _misses, _scanFaults, _executeSkips, _exceptions;
    float _windowStart;

    static double Milliseconds(long ticks) => ticks * (1000.0 / Stopwatch.Frequency);

    public void Begin(CoopRuntime rt, float now)
    {
        bool active = rt.GameActive && rt.Session.IsConnected;
        // Entering or leaving the active state drops old samples and rebaselines, so no window
        // spans a change of state.
        if (active != _active) { _active = active; _window.Clear(); _lastFrame = 0; ResetBaseline(rt, now); }
        if (!_active) return;
        _stamp = Stopwatch.GetTimestamp();
        // FrameGap is the time between successive Begin calls. The first frame after activation
        // has no previous stamp, so it records none.
        if (_lastFrame != 0) _window.Record(CoopWork.FrameGap, Milliseconds(_stamp - _lastFrame));
        _lastFrame = _stamp;
    }

    public void Mark(CoopWork stage)
    {
        if (!_active) return;
        long now = Stopwatch.GetTimestamp();
        _window.Record(stage, Milliseconds(now - _stamp));
        _stamp = now;
    }

    /// <summary>
    /// Returns 0 when inactive, which EndMenu treats as nothing to record.
    /// </summary>
    public long BeginMenu() => _active ? Stopwatch.GetTimestamp() : 0;
    public void EndMenu(long stamp)
    { if (stamp != 0 && _active) _window.Record(CoopWork.Menu, Milliseconds(Stopwatch.GetTimestamp() - stamp)); }

    void ResetBaseline(CoopRuntime rt, float now)
    {
        _windowStart = now;
        _allocated = GC.GetAllocatedBytesForCurrentThread();
        for (int collection = 0; collection < _gc.Length; collection++) _gc[collection] = GC.CollectionCount(collection);
        _scans = rt.MonsterIndex.RebuildCount; _misses = rt.MonsterIndex.MissCount;
        _scanFaults = Hooks.ExecuteScanFaults; _executeSkips = Hooks.GhostExecuteSkips;
        _exceptions = ManagedExceptionCounter.Count;
    }

    static string EnemyBarWidgets()
    { try { int n = UiHPPool._NormalHp?.Count ?? -1; return n.ToString(); } catch { return "unavailable"; } }

    public void End(CoopRuntime rt, float now)
    {
        if (!_active) return;
        Mark(CoopWork.Other);
        // The window's age is measured with the caller's now value, not the Stopwatch.
        if (now - _windowStart < WindowSeconds) return;
        // The finally block clears samples and rebaselines even when building the summary throws,
        // so each summary starts a fresh window.
        try
        {
            double elapsed = now - _windowStart;
            // Example: 60 MiB allocated over a 30-second window gives 2.00 MiB/s.
            double allocationRate = Math.Max(0, GC.GetAllocatedBytesForCurrentThread() - _allocated) / 1048576.0 / elapsed;
            string resident = "unavailable";
            try { using var process = Process.GetCurrentProcess(); resident = (process.WorkingSet64 / 1048576.0).ToString("F0", System.Globalization.CultureInfo.InvariantCulture); } catch { }
            Log.Info($"[Perf] windowSec={elapsed:F1} level={rt.LevelId} loading={rt.Loading} menu={rt.MenuVisible} managedMiB={GC.GetTotalMemory(false)/1048576.0:F1} residentMiB={resident} mainThreadManagedAllocMiBps={allocationRate:F2} gc0/1/2={GC.CollectionCount(0)-_gc[0]}/{GC.CollectionCount(1)-_gc[1]}/{GC.CollectionCount(2)-_gc[2]} ghosts={rt.Ghosts.Count} retiredGhostPointers={GhostRegistry.ZombieCount} ghostExecuteSkips={Hooks.GhostExecuteSkips-_executeSkips} executeScanFaults={Hooks.ExecuteScanFaults-_scanFaults} managedExceptions={ManagedExceptionCounter.Count-_exceptions} replicas={rt.MonsterClient.ControlledCount} indexActors={rt.MonsterIndex.Count} indexScans={rt.MonsterIndex.RebuildCount-_scans} missingLookups={rt.MonsterIndex.MissCount-_misses} safetyTotalsLateMachines/Enemy/Camera={GhostMachineSafety.LateMachines}/{NativeCombatSafety.InvalidEnemyUpdates}/{NativeCombatSafety.InvalidCameraTargets} enemyBarWidgets={EnemyBarWidgets()}");
            Log.Info("[Perf] " + _window.Describe());
        }
        catch (Exception ex) { Log.Debug("[Perf] summary unavailable: " + ex.Message); }
        finally { _window.Clear(); ResetBaseline(rt, now); }
    }
}
