using AILimitCoop.Net;
using AILimitCoop.Util;
using HarmonyLib;
using SenseGame;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>Keeps a shared container out of stale ghost trigger paths.</summary>
public static class ChestInteractionSafety {
    /// <summary>
    /// Only a local player's chest-style show state is tracked here; Enter resets the watch and its
    /// flags each time one starts.
    /// </summary>
    private static PlayerShowState? _watched;
    private static float _enteredAt;
    private static bool _reported, _recoveryTried;

    public static bool AllowTrigger(Collider collider) {
        // With no ghosts registered, every collider is accepted without looking up its player.
        if (collider == null || GhostRegistry.Count == 0) return true;
        var player = collider.GetComponentInParent<Player>();
        // Colliders with no owning Player pass; only colliders belonging to a registered ghost
        // player are refused.
        return player == null || !GhostRegistry.IsGhostPlayer(player.Pointer);
    }

    /// <summary>
    /// A second open request while the first one still runs is not another user action.
    /// Starting the normal treasure task again creates duplicate item/gold rewards. Only suppress
    /// this exact duplicate; the next ordinary press after the task finishes is accepted normally.
    /// </summary>
    public static bool AllowOpen(SenseGame.Tasks.Task task) {
        // Solo play keeps the native behaviour, so a repeated open request is accepted when not
        // connected.
        if (CoopRuntime.Instance?.Session.IsConnected != true) return true;
        var allow = task == null || !task.Running;
        if (!allow) Log.Debug("[Interaction] ignored duplicate chest-open request");
        return allow;
    }

    private static bool IsChest(PlayerShowState state)
        => state.ShowTypeInst == PlayerShowState.ShowType.Show_Treasure ||
           state.ShowTypeInst == PlayerShowState.ShowType.Show_Graveyard ||
           state.ShowTypeInst == PlayerShowState.ShowType.Show_SpWeaponIssue ||
           state.ShowTypeInst == PlayerShowState.ShowType.FreeItemChange;

    /// <summary>
    /// Ignored unless connected, owned by the local player and one of the four chest-style show
    /// types.
    /// </summary>
    public static void Enter(PlayerShowState state) {
        if (CoopRuntime.Instance?.Session.IsConnected != true ||
            !GameState.IsLocalPlayer(state._Owner) || !IsChest(state)) return;
        _watched = state;
        _enteredAt = Time.realtimeSinceStartup;
        // A new entry clears both the reported and recovery-tried flags for the watched state.
        _reported = _recoveryTried = false;
        Log.Info(
            $"[Interaction] chest enter: {state.ShowTypeInst}, end={state.EndTimer:F2}, " +
            $"time={Time.time:F2}, locks={InputManager.Instance?._NowInputControlDefines?.Count}");
    }
}
