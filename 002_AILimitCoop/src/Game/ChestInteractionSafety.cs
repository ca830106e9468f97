using System.Reflection;
using AILimitCoop.Net;
using AILimitCoop.UI;
using AILimitCoop.Util;
using Il2CppInterop.Runtime.InteropTypes;
using SenseGame;
using UnityEngine;

namespace AILimitCoop.Game
{
    // Keeps ghost players out of local chest triggers, ignores a chest-open request
    // while the previous one is still running, and watches the local chest view.
    public static class ChestInteractionSafety
    {
        static PlayerShowState _watched;
        static float _enteredAt;
        static bool _reported, _recoveryTried;

        // A chest view still open this long after it began, with its own end time passed, is
        // stuck.
        public const float StuckSeconds = 20f;

        public static bool AllowTrigger(Collider collider)
        {
            // With no ghosts registered, every collider passes without a component lookup.
            if (collider == null || GhostRegistry.Count == 0) return true;
            var player = collider.GetComponentInParent<Player>();
            // Colliders with no Player above them pass, so only ghost players are kept out.
            return player == null ||
                   !GhostRegistry.IsGhostPlayer(player.Pointer);
        }

        public static bool AllowOpen(SenseGame.Tasks.Task task)
        {
            if (CoopRuntime.Instance?.Session.IsConnected != true) return true;
            // A missing task counts as free. A request is refused only while the previous task is
            // still running.
            bool allowed = task == null || !task.Running;
            if (!allowed) Log.Debug("[Interaction] ignored duplicate chest-open request");
            return allowed;
        }

        static bool IsChest(PlayerShowState state)
        {
            var type = state.ShowTypeInst;
            return type == PlayerShowState.ShowType.ChestView ||
                   type == PlayerShowState.ShowType.DarkChestView ||
                   type == PlayerShowState.ShowType.CechoChestView ||
                   type == PlayerShowState.ShowType.SecretChestView;
        }

        public static void Enter(PlayerShowState state)
        {
            // Only the local player's chest views are watched. Every other show state leaves the
            // watch untouched.
            if (CoopRuntime.Instance?.Session.IsConnected != true ||
                !GameState.IsLocalPlayer(state._Owner) || !IsChest(state)) return;
            _watched = state;
            _enteredAt = Time.realtimeSinceStartup;
            // Each new chest view starts with fresh report and recovery flags.
            _reported = _recoveryTried = false;
            Log.Info($"[Interaction] chest enter: {state.ShowTypeInst}, end={state.EndTimer:F2}, " +
                     $"time={Time.time:F2}, locks={InputManager.Instance?._NowInputControlDefines?.Count}");
        }

        public static void Exit(PlayerShowState state)
        {
            // Only the watched view ends the watch.
            if (_watched == null || state == null || state.Pointer != _watched.Pointer) return;
            Log.Debug($"[Interaction] chest exit after {Time.realtimeSinceStartup - _enteredAt:F1}s");
            _watched = null;
        }

        // Watches the local chest view: reports one that stays open past its end, then ends it
        // once through its own exit. Inactive (not connected, loading, no game) drops the watch.
        public static void Tick(bool active)
        {
            if (_watched == null) return;
            if (!active) { _watched = null; return; }
            try
            {
                // The player left the view without an exit call reaching us: nothing is stuck.
                var current = _watched._Owner?.Machine?.CurrentState;
                if (current == null || current.Pointer != _watched.Pointer) { _watched = null; return; }
                float open = Time.realtimeSinceStartup - _enteredAt;
                if (open < StuckSeconds || Time.time < _watched.EndTimer) return;
                if (!_reported)
                {
                    _reported = true;
                    Log.Warn($"[Interaction] chest view stuck for {open:F0}s: {_watched.ShowTypeInst}, end={_watched.EndTimer:F2}, " +
                             $"time={Time.time:F2}, locks={InputManager.Instance?._NowInputControlDefines?.Count}");
                }
                if (_recoveryTried) return;
                // Tried once; the exit patch ends the watch when the view really closes.
                _recoveryTried = true;
                _watched.OnExit();
                Log.Info("[Interaction] ended the stuck chest view");
            }
            catch (System.Exception e)
            {
                Log.Debug("[Interaction] chest watchdog: " + e.Message);
                _watched = null;
            }
        }
    }
}
