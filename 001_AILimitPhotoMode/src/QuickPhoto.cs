using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AILimitPhotoMode;

/// <summary>
/// Photos without opening photo mode, and the controller's View button: [Keys] QuickPhoto takes a photo
/// while playing, the game's interface included, and View + A ([Keys] ControllerViewA) opens photo mode
/// straight away. View is tracked here for the hold-to-open and for hosts (PhotoModeApi.ViewUsed).
/// </summary>
internal static class QuickPhoto
{
    /// <summary>True while View is held.</summary>
    public static bool ViewDown { get; private set; }

    /// <summary>
    /// True from the moment the View + A chord fires until View is released: that press is spent and must
    /// not also open a menu or photo mode on its hold.
    /// </summary>
    public static bool ViewUsed { get; private set; }

    public static int Taken { get; private set; }

    // A simulated controller for the quickpad command: View held for _simHold seconds from _simStart, and
    // A held from _simFrom to _simTo seconds into it (a negative _simFrom means A is never pressed).
    private static float _simStart = -1f;
    private static float _simHold;
    private static float _simFrom;
    private static float _simTo;
    private static bool _simA;

    /// <summary>Ends any simulated controller, so View and A are read from the real device again.</summary>
    public static void Restore()
    {
        _simStart = -1f;
        _simA = false;
    }

    public static void Simulate(float hold, float aFrom, float aTo)
    {
        _simStart = Time.realtimeSinceStartup;
        _simHold = hold;
        _simFrom = aFrom;
        _simTo = aTo;
        _simA = false;
        Log.Info($"[Photo mode] simulating View for {hold:0.##} s" + (aFrom >= 0f ? $", A from {aFrom:0.##} to {aTo:0.##} s" : ""));
    }

    public static void Tick(PhotoMode photo, bool focus, bool busy, Keyboard kb)
    {
        var quickKey = PhotoConfig.QuickPhotoKey.Value;
        if (focus && !busy && kb != null && quickKey != Key.None && !photo.Active
            && kb[quickKey].wasPressedThisFrame)
        {
            Take(photo);
        }

        bool view;
        bool aPressed;
        if (_simStart >= 0f)
        {
            var t = Time.realtimeSinceStartup - _simStart;
            view = t < _simHold;
            var a = _simFrom >= 0f && t >= _simFrom && t < _simTo;
            aPressed = a && !_simA;
            _simA = a;
            if (!view)
            {
                Restore();
            }
        }
        else
        {
            var pad = Gamepad.current;
            view = pad != null && pad.selectButton.isPressed;
            aPressed = pad != null && pad.buttonSouth.wasPressedThisFrame;
        }

        ViewDown = view;
        if (!view)
        {
            // A release ends the spent press; the next one is fresh.
            ViewUsed = false;
            return;
        }
        if (ViewUsed || !aPressed || !focus || busy || photo.Active || !PhotoConfig.ControllerViewA.Value)
        {
            return;
        }
        // Marked spent before entering, so nothing reads this press as a hold while photo mode opens.
        ViewUsed = true;
        photo.EnterByChord();
    }

    /// <summary>A photo of the game as it is, interface included, into the photos folder.</summary>
    public static void Take(PhotoMode photo)
    {
        Taken++;
        photo.TakePhoto(quick: true);
    }

    public static string State() => string.Format(CultureInfo.InvariantCulture,
        "quick={0} viewDown={1} viewUsed={2} simulating={3}", Taken, ViewDown, ViewUsed, _simStart >= 0f);
}
