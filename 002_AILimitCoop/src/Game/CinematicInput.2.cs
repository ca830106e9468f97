/*
 * Handles input locks and menu pausing while a co-op session is connected. CinematicInput marks,
 * per thread, a scope opened by Begin and closed by End in which a HUD fade replaces one whose
 * wait task is still running; inside that scope AllowAdd refuses the default input-control type.
 * CoopMenuPause undoes the simulation stop of a menu pause while peers are connected, and
 * re-pauses through Tick once the session is solo or loading.
 */
using HarmonyLib;

namespace AILimitCoop.Game;

/// <summary>
/// A HUD fade that replaces one whose wait is still pending reuses that pending control lock
/// instead of adding another.
/// </summary>
public static class CinematicInput {
    [System.ThreadStatic]
    private static bool _replacingLockedFade;

    /// <summary>
    /// The outer value is handed back through previousScope so that nested Begin/End pairs restore
    /// it. The flag is cleared first, so a hide, offline or runtime-less call never inherits an
    /// outer scope.
    /// </summary>
    public static void Begin(BlackScreen screen, bool show, out bool previousScope) {
        previousScope = _replacingLockedFade;
        _replacingLockedFade = false;
        var rt = CoopRuntime.Instance;
        if (!show || rt == null || !rt.Session.IsConnected) return;
        var task = screen.TransitionBlackScreenAndWaitOverTask;
        // Only a wait task that is still running on a screen that is not restoring its state
        // counts as a pending lock to reuse.
        _replacingLockedFade = task != null && task.Running && !screen.StateRestore;
        if (_replacingLockedFade)
            Util.Log.Debug("[Input] HUD fade replacement reuses its pending control lock");
    }

    public static void End(bool previousScope) => _replacingLockedFade = previousScope;

    /// <summary>
    /// Outside a replacement scope every type is allowed. Inside one, only the default control type
    /// is refused.
    /// </summary>
    public static bool AllowAdd(GameDef.InputControlType type)
        => !_replacingLockedFade || type != default(GameDef.InputControlType);
}

/// <summary>
/// Keeps the simulation live behind menus while other players are connected and pauses it again
/// once the session is solo.
/// </summary>
public static class CoopMenuPause {
    private static bool _suppressed, _resuming;
    public static bool Suppressing => _suppressed;

    private static bool Multiplayer(CoopRuntime rt)
        => rt != null && rt.GameActive && !rt.Loading && rt.Session.IsConnected && rt.Session.Peers.Count > 0;

    public static void AfterPause(AILimitGameManager manager, bool pauseAudio) {
        if (!pauseAudio || !Multiplayer(CoopRuntime.Instance)) return;
        ResumeSimulation(manager);
    }

    /// <summary>
    /// _resuming marks this resume as internal, so BeforeResume, if it runs during MenuResumeGame,
    /// does not clear _suppressed. The finally block clears the mark even if the call throws.
    /// </summary>
    private static void ResumeSimulation(AILimitGameManager manager) {
        _resuming = true;
        try { manager.MenuResumeGame(); _suppressed = true; }
        finally { _resuming = false; }
        Util.Log.Debug("[Party life] menu open; multiplayer simulation continues");
    }

    public static void BeforeResume() { if (!_resuming) _suppressed = false; }

    public static void Tick(CoopRuntime rt) {
        // A loading or inactive game drops the suppression without re-pausing.
        if (!rt.GameActive || rt.Loading) { _suppressed = false; return; }
        var manager = AILimitGameManager.Instance;
        if (manager == null) return;
        if (Multiplayer(rt)) {
            // Resumes only a real pause, with audio paused and a time scale of zero, that this
            // code has not already resumed.
            if (!_suppressed && manager._AuidoPause && UnityEngine.Time.timeScale == 0f)
                ResumeSimulation(manager);
        } else if (_suppressed) {
            // The flag is cleared before MenuPauseGame, so a solo session gets its normal pause
            // back exactly once.
            _suppressed = false;
            manager.MenuPauseGame(true);
        }
    }
}
