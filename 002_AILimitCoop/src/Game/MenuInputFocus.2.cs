using AILimitCoop.UI;
using AILimitCoop.Util;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AILimitCoop.Game;

/// <summary>
/// Owns menu focus across Unity input actions, the camera input and Cursor,
/// and restores them on release.
/// </summary>
public sealed partial class MenuInputFocus
{
    /// <summary>
    /// Shared by all instances. Ready needs every hook recorded here and the early input callback.
    /// </summary>
    private static readonly MenuCaptureHooks InstalledHooks = new();

    /// <summary>True while the menu capture gate blocks the game.</summary>
    public bool Blocked => _gate.Blocked;

    /// <summary>True while the runtime's menu focus blocks the game.</summary>
    public static bool BlocksGame => CoopRuntime.Instance?.MenuFocus?.Blocked == true;

    public static bool Ready => InstalledHooks.Ready(EarlyInputRegistered);

    /// <summary>Records an installed menu-focus hook by its name.</summary>
    public static void HookInstalled(string name)
    {
        // Names without the "MenuFocus_" prefix are ignored.
        if (name.StartsWith("MenuFocus_"))
        {
            InstalledHooks.Installed(name);
        }
    }

    /// <summary>"ready", or what is still missing.</summary>
    public static string Readiness
        => Ready ? "ready" : "missing: " + InstalledHooks.Missing +
                             (EarlyInputRegistered ? "" : " / early input callback");


    private readonly CoopRuntime _runtime;
    private readonly MenuCaptureGate _gate = new();
    /// <summary>
    /// Actions are keyed by native pointer. The lease records each action's enabled state and
    /// restores it through Enable or Disable.
    /// </summary>
    private readonly InputCaptureLease<InputAction> _lease = new(
        a => a.Pointer.ToInt64(),
        a => a.enabled,
        (a, enabled) => { if (enabled) a.Enable(); else a.Disable(); });
    private InputActionAsset _asset;
    private InputManager _manager;
    private bool _cursorSaved;
    private bool _unavailableNotice;
    private CursorLockMode _cursorLock;
    private bool _cursorVisible;

    /// <summary>Set once the early input callback is registered.</summary>
    public static bool EarlyInputRegistered;

    public MenuInputFocus(CoopRuntime runtime)
    {
        _runtime = runtime;
    }

    private static System.Collections.Generic.List<InputAction> Actions(InputActionAsset asset)
    {
        var result = new System.Collections.Generic.List<InputAction>();
        foreach (var map in asset.actionMaps)
        {
            foreach (var action in map.actions)
            {
                result.Add(action);
            }
        }
        return result;
    }

    /// <summary>
    /// While the game is blocked, zero the camera input and override the input
    /// manager's mouse-camera lock around the camera update; null otherwise.
    /// </summary>
    public static ScopedInputOverride BeginCameraUpdate()
    {
        // Null when the game is not blocked or there is no input manager, so there is nothing to
        // override.
        if (!BlocksGame || InputManager.Instance is not { } manager)
        {
            return null;
        }
        // Both camera inputs are zeroed so the camera does not turn while the game is blocked.
        manager._CameraInput = manager._PCCameraInput = Vector2.zero;
        return new ScopedInputOverride(
            () => manager._LockMouseMoveCamera_k__BackingField,
            value =>
            {
                // The lock is written back only if the same input manager is still current. A
                // replaced manager is left alone.
                if (InputManager.Instance is { } current && current.Pointer == manager.Pointer)
                {
                    manager._LockMouseMoveCamera_k__BackingField = value;
                }
            });
    }

    /// <summary>Release the held lease and forget the captured input.</summary>
    private void ReleaseActions()
    {
        try
        {
            _lease.Release();
        }
        finally
        {
            // References are cleared even when releasing the lease throws.
            _manager = null;
            _asset = null;
        }
    }

    public void Release()
    {
        // Read before ReleaseActions, which ends the lease.
        var wasActive = _cursorSaved || _lease.Active;
        try
        {
            ReleaseActions();
        }
        finally
        {
            _gate.Reset();
            if (_cursorSaved)
            {
                // The flag is cleared first, so the saved cursor state is restored once only.
                _cursorSaved = false;
                Cursor.lockState = _cursorLock;
                Cursor.visible = _cursorVisible;
            }
            if (wasActive)
            {
                Log.Info("[Menu input] released capture");
            }
        }
    }

    /// <summary>
    /// Runs <see cref="Tick"/>, then consumes mouse, key and scroll events while
    /// the menu was visible or the game is blocked.
    /// </summary>
    public void AfterGui(bool menuWasVisible)
    {
        Tick();
        if (!menuWasVisible && !Blocked)
        {
            return;
        }
        // Event.current is null outside a GUI event. Use() marks the event as used for later GUI
        // code.
        var current = Event.current;
        if (current != null && (current.isMouse || current.isKey || current.type == EventType.ScrollWheel))
        {
            current.Use();
        }
    }
}
