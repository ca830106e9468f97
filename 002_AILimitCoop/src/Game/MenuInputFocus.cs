using AILimitCoop.UI;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AILimitCoop.Game;

/// <summary>
/// One capture boundary for menus this mod draws. While any mod menu holds capture,
/// the game's input actions, camera input and cursor are taken over, and they are
/// restored when the capture is released.
/// </summary>
public sealed partial class MenuInputFocus
{
    private readonly CoopRuntime _runtime;
    private readonly MenuCaptureGate _gate = new();
    /// <summary>
    /// Actions are keyed by native pointer. The lease records each one's enabled state and restores
    /// it through Enable or Disable.
    /// </summary>
    private readonly InputCaptureLease<InputAction> _lease = new(
        action => action.Pointer.ToInt64(),
        action => action.enabled,
        (action, enabled) => { if (enabled) action.Enable(); else action.Disable(); });
    private InputActionAsset _asset;
    private InputManager _manager;
    private bool _cursorSaved;
    private bool _unavailableNotice;
    private CursorLockMode _cursorLock;
    private bool _cursorVisible;

    private static readonly MenuCaptureHooks InstalledHooks = new();
    public static bool EarlyInputRegistered;

    /// <summary>
    /// Ready needs every MenuFocus_ hook and the early input callback.
    /// </summary>
    public static bool Ready => InstalledHooks.Ready(EarlyInputRegistered);
    public static string Readiness =>
        Ready ? "ready" : "missing: " + InstalledHooks.Missing +
                          (EarlyInputRegistered ? "" : " / early input callback");

    public bool Blocked => _gate.Blocked;

    /// <summary>Whether the runtime's menu focus currently blocks the game's own
    /// input; false when there is no runtime or no menu focus.</summary>
    public static bool BlocksGame => CoopRuntime.Instance?.MenuFocus is { } focus && focus.Blocked;

    public static void HookInstalled(string name)
    {
        // Only hooks named with the MenuFocus_ prefix count towards readiness.
        if (!name.StartsWith("MenuFocus_")) return;
        InstalledHooks.Installed(name);
    }

    public MenuInputFocus(CoopRuntime runtime) => _runtime = runtime;

    private static List<InputAction> Actions(InputActionAsset asset)
    {
        var actions = new List<InputAction>();
        foreach (var map in asset.actionMaps)
            foreach (var action in map.actions)
                actions.Add(action);
        return actions;
    }

    public static ScopedInputOverride BeginCameraUpdate()
    {
        var block = BlocksGame;
        // Returns null when nothing blocks, so callers must accept a null override.
        if (!block) return null;
        var manager = InputManager.Instance;
        if (manager == null) return null;
        // Zero this update's camera input while a menu holds capture.
        manager._CameraInput = manager._PCCameraInput = Vector2.zero;
        return new ScopedInputOverride(
            () => manager._LockMouseMoveCamera_k__BackingField,
            value =>
            {
                var current = InputManager.Instance;

                // Only write back into the same input manager; a replaced one keeps
                // its own value.
                if (current != null && current.Pointer == manager.Pointer)
                    manager._LockMouseMoveCamera_k__BackingField = value;
            });
    }

    private void ReleaseActions()
    {
        try
        {
            _lease.Release();
        }
        finally
        {
            _manager = null;
            _asset = null;
        }
    }

    public void Release()
    {
        // Taken before releasing, because releasing the actions clears the lease.
        var wasActive = _cursorSaved || _lease.Active;
        try
        {
            ReleaseActions();
        }
        finally
        {
            // Runs even if releasing the actions throws, so the gate and cursor are always
            // restored.
            _gate.Reset();
            if (_cursorSaved)
            {
                _cursorSaved = false;
                Cursor.lockState = _cursorLock;
                Cursor.visible = _cursorVisible;
            }
            if (wasActive) Log.Info("[Menu input] released capture");
        }
    }

    public void AfterGui(bool menuWasVisible)
    {
        Tick();
        // Mouse, key and scroll events are consumed while a menu was drawn or input is blocked, so
        // later GUI code does not act on them.
        if (!menuWasVisible && !Blocked) return;

        var current = Event.current;
        if (current == null) return;
        if (!current.isMouse && !current.isKey && current.type != EventType.ScrollWheel) return;

        current.Use();
    }
}
