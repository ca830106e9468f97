using AILimitCoop.Util;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AILimitCoop.Game;

public sealed partial class MenuInputFocus
{
    /// <summary>
    /// Decides the capture from the menu and chat: while either is open (and briefly after, or
    /// while a mouse button is still held) every action of the game's input asset is held disabled
    /// and the cursor is freed; otherwise everything is handed back.
    /// </summary>
    public void Tick()
    {
        var requested = _runtime.MenuVisible || _runtime.UI.ChatOpen;
        var mouse = Mouse.current;
        var mouseHeld = mouse != null &&
            (mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed);
        if (!_gate.Update(requested, mouseHeld, Time.realtimeSinceStartup))
        {
            if (_lease.Active || _cursorSaved) Release();
            return;
        }

        if (!Ready && !_unavailableNotice)
        {
            _unavailableNotice = true;
            Log.Warn("[Menu input] capture is incomplete, the game may still react to input: " + Readiness);
        }

        // A new input manager or asset (the game rebuilt its input) hands the old actions back
        // before the new ones are taken.
        var manager = InputManager.Instance;
        var asset = manager?._inputCodeGen?.asset;
        if (_lease.Active && (manager == null || _manager == null || manager.Pointer != _manager.Pointer ||
                              asset == null || _asset == null || asset.Pointer != _asset.Pointer))
            ReleaseActions();
        if (asset != null)
        {
            if (!_lease.Active)
            {
                _manager = manager;
                _asset = asset;
                _lease.Capture(Actions(asset));
                Log.Info("[Menu input] captured the game's input");
            }
            else
            {
                // Anything switched back on through a path the hooks do not see is disabled again.
                _lease.Suspend();
            }
        }

        if (!_cursorSaved)
        {
            _cursorLock = Cursor.lockState;
            _cursorVisible = Cursor.visible;
            _cursorSaved = true;
        }
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// The game asking to enable or disable one action. True lets it run: always when nothing is
    /// captured, and for the capture's own switching; any other request is remembered for the
    /// release and refused.
    /// </summary>
    public bool ActionRequest(InputAction action, bool enabled)
        => action == null || _lease.AllowNativeRequest(action, enabled);

    /// <summary>A whole map: while captured, each of its actions is remembered as asked and the call is refused.</summary>
    public bool MapRequest(InputActionMap map, bool enabled)
    {
        if (map == null || !_lease.Active) return true;
        foreach (var action in map.actions)
            _lease.Request(action, enabled);
        return false;
    }

    /// <summary>The whole asset: while captured, each of its actions is remembered as asked and the call is refused.</summary>
    public bool AssetRequest(InputActionAsset asset, bool enabled)
    {
        if (asset == null || !_lease.Active) return true;
        foreach (var action in Actions(asset))
            _lease.Request(action, enabled);
        return false;
    }
}
