using System;
using AILimitCoop.Util;
using Il2CppInterop.Runtime.InteropTypes;
using SenseGame;
using SenseGame.Tasks;
using UnityEngine;

namespace AILimitCoop.Game
{
    /// While connected, a black-screen fade shown again while its previous fade is
    /// still pending reuses that fade's control lock instead of adding another one.
    public static class CinematicInput
    {
        /// <summary>
        /// One flag per thread. Begin and End nest by saving and restoring the outer value.
        /// </summary>
        [ThreadStatic] static bool _replacingLockedFade;

        public static void Begin(BlackScreen screen, bool show, out bool previousScope)
        {
            // The caller must hand this out value back to End, so an inner fade restores the outer
            // scope.
            previousScope = _replacingLockedFade;
            _replacingLockedFade = false;
            if (!show || CoopRuntime.Instance?.Session.IsConnected != true) return;
            var pending = screen.TransitionBlackScreenAndWaitOverTask;
            // A fade counts as a replacement only if the previous fade's task is still running and
            // this is not a state restore.
            _replacingLockedFade = pending != null && pending.Running && !screen.StateRestore;
            if (_replacingLockedFade)
                Log.Debug("[Input] HUD fade replacement reuses its pending control lock");
        }

        public static void End(bool previousScope) => _replacingLockedFade = previousScope;

        public static bool AllowAdd(GameDef.InputControlType type) =>
            !_replacingLockedFade || type != GameDef.InputControlType.None;
    }
}
