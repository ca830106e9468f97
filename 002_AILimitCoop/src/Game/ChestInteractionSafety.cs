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
    }
}
