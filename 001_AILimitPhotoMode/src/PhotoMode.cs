/*
 * Runs a free-camera photo mode over a loaded save. Enter records the game camera's local pose and
 * field of view, fades the root canvases and may stop the clock, and Exit restores each of these.
 * Tick records the frame time and then handles the open key, quick photos and the controller hold.
 * While the mode is active, Tick checks for reasons to leave, reads one-shot presses in Controls
 * and held axes in Fly, and writes the camera's world position, rotation and field of view within
 * MaxDistance of the character's position at entry. A held pose disables the character's Animator
 * and samples a clip each frame, with weapon drawing and hiding layered on top. Command exposes
 * the same actions as text subcommands that return a status line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace AILimitPhotoMode;

/// <summary>A detached camera, free pose, field of view and time control while a save is running.</summary>
internal sealed partial class PhotoMode
{
    /// <summary>
    /// The shared instance that the static members and the rest of the plugin act on.
    /// </summary>
    public static readonly PhotoMode Instance = new();

    /// <summary>
    /// Each cloth paired with its earlier update mode. ReleaseCloth writes the saved mode back only
    /// while the cloth's mode is still Unscaled, so a cloth changed by something else in the
    /// meantime keeps its own setting.
    /// </summary>
    private readonly List<(MagicaCloth2.MagicaCloth cloth, ClothUpdateMode mode)> _cloth = new();
    /// <summary>
    /// Cleared to zero whenever the cloth list is released.
    /// </summary>
    private nint _clothOwner;

    /// <summary>
    /// Bounds in degrees for the free camera's field of view, applied both in Fly and by the fov
    /// command.
    /// </summary>
    public const float MinFov = 10f;
    public const float MaxFov = 100f;
    /// <summary>Keeps moving, keeps animating, and keeps reacting, just slowly.</summary>
    public const float SlowTime = 0.25f;

    /// <summary>
    /// World position Fly writes to the camera every frame.
    /// </summary>
    private Vector3 _pos;
    /// <summary>
    /// The character's position at entry. It stays fixed while the mode is open and is the centre
    /// of the MaxDistance limit.
    /// </summary>
    private Vector3 _anchor;
    /// <summary>
    /// The camera's local position and rotation at entry. They are kept as local values so that
    /// Exit returns the camera to the same place under its parent.
    /// </summary>
    private Vector3 _posBefore;
    private Quaternion _rotBefore;
    /// <summary>
    /// Degrees. Fly keeps pitch in -89..89 so the view never flips over the pole, and roll in
    /// -90..90.
    /// </summary>
    private float _yaw;
    private float _pitch;
    private float _roll;
    private float _fov;
    /// <summary>
    /// Both start at the game's field of view. ResetView returns to _fovStart, and Exit restores
    /// _fovBefore.
    /// </summary>
    private float _fovStart;
    private float _fovBefore;
    /// <summary>
    /// The time scale to go back to when leaving Stopped or Slow, and the base that Slow is scaled
    /// from.
    /// </summary>
    private float _timeBefore;
    /// <summary>
    /// The level id at entry; TickInner exits as soon as the current level differs.
    /// </summary>
    private int _level;
    private Camera _cam;
    /// <summary>
    /// Whether the gamepad View button was down on the previous Controls pass, used to find the
    /// press and release of a tap.
    /// </summary>
    private bool _viewWasDown;
    /// <summary>
    /// Photos requested since start, shown by Describe.
    /// </summary>
    public int Photos;

    /// <summary>Faded on entry, restored exactly on exit.</summary>
    private readonly List<(CanvasGroup group, bool added, float alpha)> _faded = new();
    /// <summary>
    /// Only renderers this class switched off itself, so ShowCharacter never turns on one the game
    /// had already hidden.
    /// </summary>
    private readonly List<Renderer> _hidden = new();
    /// <summary>The sword's mesh, the way the game draws it; see <see cref="HideWeapon"/>.</summary>
    private readonly List<Renderer> _weaponHidden = new();
    public readonly PhotoEffects Effects = new();

    /// <summary>
    /// Current clock mode as this class last set it.
    /// </summary>
    public TimeMode Time { get; private set; }

    public bool HintsShown { get; private set; } = true;

    /// <summary>
    /// Derived from the list, so a hide that found no visible renderers still counts as shown.
    /// </summary>
    public bool CharacterHidden => _hidden.Count > 0;

    /// <summary>
    /// The time scale this class last wrote, or -1 when it holds none. Comparing the live scale
    /// with this value tells whether something else has changed the clock since.
    /// </summary>
    private float _setTime = -1f;
    /// <summary>
    /// -1 while View is up. 0 means the current press is spent, either used by quick photo or
    /// already toggled the mode. A positive value is the real time at which the press began.
    /// </summary>
    private float _viewDownAt = -1f;

    private static IPhotoHost Host => PhotoModeApi.Host;
    /// <summary>
    /// Without a host, there is never a session.
    /// </summary>
    private static bool SessionActive => Host?.SessionActive ?? false;

    /// <summary>
    /// Returns a localized reason the mode cannot open, or null when it can. The checks run in
    /// order and the first match wins, so a stood-down plugin reports that even when no save is
    /// loaded.
    /// </summary>
    public string Blocker()
    {
        if (Plugin.Mode == PluginMode.StoodDown)
        {
            return Localizer.Get("Photo mode is off: update AI LIMIT Together.");
        }
        var player = GameView.LocalPlayer;
        if (player == null || GameView.LevelId < 0 || GameView.Loading)
        {
            return Localizer.Get("Load a save first.");
        }
        if (GameView.Hp(player) <= 0f)
        {
            return Localizer.Get("Not while down.");
        }
        // A host may veto opening with its own message, which is passed through unchanged.
        var hostBlocker = Host?.Blocker();
        if (hostBlocker != null)
        {
            return hostBlocker;
        }
        // In standalone mode, the controls must be capturable before the mode may open.
        if (Plugin.Mode == PluginMode.Standalone && !Standalone.InputReady)
        {
            return Localizer.Get("Controls capture unavailable; see the log.");
        }
        if (GameView.Camera == null)
        {
            return Localizer.Get("The game's camera isn't ready.");
        }
        return null;
    }

    public bool Active { get; private set; }

    public bool Enter()
    {
        // Returning early here keeps a second call from overwriting the saved camera state with
        // the free camera's own pose.
        if (Active)
        {
            return true;
        }
        // Runs before the blocker check, so it happens even when opening is refused.
        QuickPhoto.Restore();
        var blocker = Blocker();
        if (blocker != null)
        {
            // Kept for Describe, so the status line shows why the last attempt failed.
            LastResult = blocker;
            PhotoOverlay.Toast(blocker, 3f);
            return false;
        }

        _cam = GameView.Camera;
        // Local values are saved for Exit, while the world position and angles seed the free
        // camera.
        var cam = _cam.transform;
        _pos = cam.position;
        _posBefore = cam.localPosition;
        _rotBefore = cam.localRotation;
        var euler = cam.rotation.eulerAngles;
        _yaw = euler.y;
        // eulerAngles gives x in 0..360. Mapping it to -180..180 turns a slight upward look of 350
        // into -10, so Fly's -89..89 clamp holds instead of snapping.
        _pitch = euler.x > 180f ? euler.x - 360f : euler.x;
        // The free camera starts level even if the game camera was rolled; the saved rotation
        // still carries that roll for Exit.
        _roll = 0f;
        _fov = _fovStart = _fovBefore = _cam.fieldOfView;
        // Fixed for this session, so the character walking off does not move the limit sphere.
        _anchor = GameView.Position(GameView.LocalPlayer);
        _level = GameView.LevelId;
        HintsShown = true;

        FadeInterface();
        Effects.Start();
        // The baseline scale is read before SetTime, so SetTime treats the current scale as the
        // one to restore later.
        Time = TimeMode.Running;
        _timeBefore = UnityEngine.Time.timeScale;
        // The clock stops only outside a session and only when input is not processed in fixed
        // update, where stopping time would also stop the controls.
        if (!SessionActive && TimeAdjustable)
        {
            SetTime(TimeMode.Stopped);
        }
        // Set only after all the setup above has run.
        Active = true;
        UpdateCloth();
        // A one-line record of what entry did, for the log and Describe.
        LastResult = $"on (faded {_faded.Count} canvases, time {Time}, effects {(Effects.Ready ? "ready" : "off")})";
        Log.Info("[Photo mode] " + LastResult);
        return true;
    }

    /// <summary>Input processed in fixed update stops along with the clock.</summary>
    private static bool TimeAdjustable =>
        UnityEngine.InputSystem.InputSystem.settings.updateMode != InputSettings.UpdateMode.ProcessEventsInFixedUpdate;

    public void Exit(string why)
    {
        // Active is cleared before any restoring, so an Exit called again from a failure further
        // down returns at once.
        if (!Active)
        {
            return;
        }
        Active = false;
        try
        {
            // The camera may already be destroyed, for example after a level change, so its
            // restore is skipped rather than thrown.
            if (PhotoModeHelpers.Alive(_cam))
            {
                var cam = _cam.transform;
                cam.localPosition = _posBefore;
                cam.localRotation = _rotBefore;
                _cam.fieldOfView = _fovBefore;
            }
        }
        catch (Exception e)
        {
            Log.Warn("[Photo mode] camera: " + e.Message);
        }
        // DropPose runs ReleaseHold, whose ApplyWeapons with no pose shows the weapon meshes and
        // puts the weapon back to its drawn state from before posing.
        DropPose(null);
        ShowCharacter();
        RestoreInterface();
        Effects.Stop();
        // This only restores the old scale if the clock still holds the value this class wrote.
        SetTime(TimeMode.Running);
        ReleaseCloth();
        _cam = null;
        // Clears the record of the last capture frame.
        PhotoFrame = -1;
        LastResult = "off: " + why;
        Log.Info("[Photo mode] " + LastResult);
    }

    /// <summary>
    /// True while any cloth is held under this mode's control.
    /// </summary>
    public bool ClothLive => _cloth.Count > 0;

    private void ReleaseCloth()
    {
        // Cleared even when the list is already empty.
        _clothOwner = IntPtr.Zero;
        if (_cloth.Count == 0)
        {
            return;
        }
        // Counts only the cloths actually switched back, for the log.
        var back = 0;
        foreach (var (cloth, mode) in _cloth)
        {
            try
            {
                if (!PhotoModeHelpers.Alive(cloth))
                {
                    continue;
                }
                var s = cloth.SerializeData;
                if (s == null || s.updateMode != ClothUpdateMode.Unscaled)
                {
                    continue;
                }
                s.updateMode = mode;
                // Tells MagicaCloth that its serialized settings changed, so the restored update
                // mode takes effect.
                cloth.SetParameterChange();
                back++;
            }
            catch (Exception e)
            {
                Log.Warn("[Photo mode] cloth back: " + e.Message);
            }
        }
        // The list is cleared after the loop even if some entries threw, so none of them is
        // retried.
        _cloth.Clear();
        Log.Info($"[Photo mode] hair and cloth back on game time ({back})");
    }

    private float _viewPressedAt;
    /// <summary>
    /// A ring of the last 120 unscaled frame durations, filled by Tick. Zero marks a slot not yet
    /// written.
    /// </summary>
    private readonly float[] _frameTimes = new float[120];

    /// <summary>
    /// The average of the filled slots in milliseconds; for example, 60 slots of 0.016 s give 16
    /// ms. Returns 0 before any frame has been recorded.
    /// </summary>
    public float FrameMs()
    {
        var sum = 0f;
        var n = 0;
        foreach (var t in _frameTimes)
        {
            if (t <= 0f)
            {
                continue;
            }
            sum += t;
            n++;
        }
        return n > 0 ? (sum / n) * 1000f : 0f;
    }

    /// <summary>
    /// Real seconds TickPose lets the stopped clock run after the pose moment changes.
    /// </summary>
    public const float SettleSeconds = 0.5f;

    /// <summary>
    /// The frame on which EnterByChord opened the mode. TickInner stops early on that frame so the
    /// chord's buttons are not also read as controls.
    /// </summary>
    private int _chordFrame = -1;

    /// <summary>
    /// Opens as Enter does, then marks View as already down, with its press time far in the past.
    /// Its release then measures more than 0.45 s and is not taken as an aperture tap.
    /// </summary>
    public bool EnterByChord()
    {
        if (!Enter())
        {
            return false;
        }
        _chordFrame = UnityEngine.Time.frameCount;
        _viewWasDown = true;
        _viewPressedAt = -10f;
        return true;
    }

    /// <summary>
    /// Diagnostic text listing each cloth under the character, inactive ones included, with its
    /// update mode and whether it is enabled.
    /// </summary>
    private string ClothState()
    {
        var p = GameView.LocalPlayer;
        if (p == null)
        {
            return "CLOTH no character";
        }
        var sb = new StringBuilder("CLOTH");
        var n = 0;
        try
        {
            foreach (var c in PhotoModeHelpers.Each(p.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true)))
            {
                if (!PhotoModeHelpers.Alive(c))
                {
                    continue;
                }
                n++;
                var s = c.SerializeData;
                sb.Append($" [{c.gameObject.name} {(s != null ? s.updateMode.ToString() : "-")} {(c.isActiveAndEnabled ? "on" : "off")}]");
            }
        }
        catch (Exception e)
        {
            sb.Append(" error=" + e.Message);
        }
        // Index 5 is just after "CLOTH", so the counts appear first even though they are known
        // only after the loop.
        sb.Insert(5, $" count={n} live={_cloth.Count}");
        return sb.ToString();
    }

    /// <summary>
    /// Ever-increasing write position into _frameTimes, reduced modulo 120 on each write.
    /// </summary>
    private int _frameAt;
    /// <summary>
    /// The frame count of the latest capture request, or -1.
    /// </summary>
    public int PhotoFrame { get; private set; } = -1;

    public float Fov => _fov;
    public float Roll => _roll;

    /// <summary>
    /// For example, with a baseline of 1, Slow writes 0.25. Stopped then sees 0.25 equal to
    /// _setTime, keeps the baseline at 1 and writes 0. Running sees 0 and restores 1. Had something
    /// else set 0.5 in between, Running would leave 0.5 in place.
    /// </summary>
    private void SetTime(TimeMode mode)
    {
        // A settle in progress hands the clock back first, so the scale read below is this class's
        // own.
        EndSettle();
        var current = UnityEngine.Time.timeScale;
        if (mode == TimeMode.Running)
        {
            // Only if it is still the value we set; anything else changed it and keeps its own.
            if (_setTime >= 0f && current == _setTime)
            {
                UnityEngine.Time.timeScale = _timeBefore > 0f ? _timeBefore : 1f;
            }
            _setTime = -1f;
        }
        else
        {
            // The live scale becomes the new baseline only when it is not one this class wrote.
            if (_setTime < 0f || current != _setTime)
            {
                _timeBefore = current;
            }
            // Slow is relative to the baseline: a baseline of 0.8 gives 0.2. A baseline of zero or
            // less counts as 1.
            _setTime = mode == TimeMode.Stopped ? 0f : SlowTime * (_timeBefore > 0f ? _timeBefore : 1f);
            UnityEngine.Time.timeScale = _setTime;
        }
        Time = mode;
        // Cloth is re-evaluated after every clock change.
        UpdateCloth();
    }

    private void ControllerOpen()
    {
        // Holding View opens and closes the mode only when the configuration allows it.
        if (!PhotoConfig.ControllerHoldView.Value)
        {
            return;
        }

        var down = QuickPhoto.ViewDown;
        var now = UnityEngine.Time.realtimeSinceStartup;
        // Releasing View clears the state, so the next press starts a fresh timer.
        if (!down)
        {
            _viewDownAt = -1f;
            return;
        }
        // A press that quick photo has used is marked spent, so it cannot also toggle the mode.
        if (QuickPhoto.ViewUsed)
        {
            _viewDownAt = 0f;
            return;
        }
        if (_viewDownAt < 0f)
        {
            _viewDownAt = now;
        }
        // The positive check skips spent presses. Once the hold reaches 0.5 s, the press is marked
        // spent, so holding longer does not toggle again until View is released.
        if (_viewDownAt > 0f && now - _viewDownAt >= 0.5f)
        {
            _viewDownAt = 0f;
            if (Active)
            {
                Exit("closed");
            }
            else if (Enter())
            {
                // As EnterByChord does: View is already down, so its release is not read as a tap.
                _viewWasDown = true;
                _viewPressedAt = -10f;
            }
        }
    }

    /// <summary>
    /// Cycles Stopped to Slow to Running and back to Stopped. It refuses, with a toast, during a
    /// session or when the clock cannot be stopped without also stopping input.
    /// </summary>
    public void CycleTime()
    {
        if (SessionActive)
        {
            PhotoOverlay.Toast(Localizer.Get("Time keeps running in a session."), 3f);
            return;
        }
        if (!TimeAdjustable)
        {
            PhotoOverlay.Toast(Localizer.Get("Time can't be stopped with this input setting."), 3f);
            return;
        }
        SetTime(Time == TimeMode.Stopped ? TimeMode.Slow
            : Time == TimeMode.Slow ? TimeMode.Running : TimeMode.Stopped);
    }

    public void ToggleHints()
    {
        HintsShown = !HintsShown;
    }

    public void ToggleCharacter()
    {
        // Any hidden renderer means the next toggle shows the character.
        if (CharacterHidden)
        {
            ShowCharacter();
            return;
        }
        var player = GameView.LocalPlayer;
        if (player == null)
        {
            return;
        }
        try
        {
            Hide(player.gameObject);
            // Each weapon is tried on its own, so a missing or failing weapon does not keep the
            // other from being hidden.
            try { Hide(player.CurrentWeapon?.Root); } catch { }
            try { Hide(player.ReserveWeapon?.Root); } catch { }
        }
        catch (Exception e)
        {
            Log.Warn("[Photo mode] hiding the character: " + e.Message);
        }
    }

    /// <summary>
    /// Inactive children are included. Only renderers not already forced off are switched and
    /// recorded.
    /// </summary>
    private void Hide(GameObject root)
    {
        if (!PhotoModeHelpers.Alive(root))
        {
            return;
        }
        foreach (var r in PhotoModeHelpers.Each(root.GetComponentsInChildren<Renderer>(true)))
        {
            if (PhotoModeHelpers.Alive(r) && !r.forceRenderingOff)
            {
                r.forceRenderingOff = true;
                _hidden.Add(r);
            }
        }
    }

    private void ShowCharacter()
    {
        foreach (var r in _hidden)
        {
            try
            {
                if (PhotoModeHelpers.Alive(r))
                {
                    r.forceRenderingOff = false;
                }
            }
            catch
            {
            }
        }
        // If a pose hid the weapons while they were already off here, HideWeapons recorded none.
        // Showing the character turns them on, so ApplyWeapons runs again to hide them for the
        // pose.
        _hidden.Clear();
        if (_weaponHidden.Count == 0)
        {
            ApplyWeapons();
        }
    }

    /// <summary>
    /// Resets only roll and field of view; position and look direction stay where they are.
    /// </summary>
    public void ResetView()
    {
        _roll = 0f;
        _fov = _fovStart;
    }

    public void TakePhoto(bool quick = false)
    {
        try
        {
            // Created on every photo in case the folder was removed.
            var dir = PhotoFolder();
            Directory.CreateDirectory(dir);

            // The name comes from local time to the second; a second photo in the same second gets
            // " (2)", then " (3)", and so on.
            var stamp = "AI LIMIT " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
            var path = Path.Combine(dir, stamp + ".png");
            // For example, if both "stamp.png" and "stamp (2).png" exist, the loop settles on
            // "stamp (3).png".
            for (var n = 2; File.Exists(path); n++)
            {
                path = Path.Combine(dir, $"{stamp} ({n}).png");
            }

            PhotoFrame = UnityEngine.Time.frameCount;
            // The supersize factor is clamped to 1..4. Unity writes the file at the end of the
            // frame, so the count and log here record the request rather than a finished file.
            ScreenCapture.CaptureScreenshot(path, Math.Max(1, Math.Min(4, PhotoConfig.PhotoScale.Value)));
            Photos++;
            Log.Info("[Photo mode] photo saved: " + Path.GetFileName(path));
            PhotoOverlay.Toast(Localizer.Get("Photo saved: ") + Path.GetFileName(path), 3.5f, PhotoFrame + 2);
        }
        catch (Exception e)
        {
            Log.Warn("[Photo mode] photo failed: " + e.Message);
            PhotoOverlay.Toast(Localizer.Get("The photo could not be saved; see the log."), 3f);
        }
    }

    /// <summary>
    /// A configured folder is used after trimming. Empty or whitespace falls back to a subfolder of
    /// the user's Pictures folder.
    /// </summary>
    public static string PhotoFolder()
    {
        var configured = PhotoConfig.PhotoFolder.Value?.Trim();
        return !string.IsNullOrEmpty(configured)
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "AI LIMIT Photo Mode");
    }

    public void Tick()
    {
        // Recorded before anything else, so FrameMs also counts frames while the mode is closed.
        _frameTimes[_frameAt++ % _frameTimes.Length] = UnityEngine.Time.unscaledDeltaTime;
        try
        {
            // Any exception logs the error, then tries a quick photo restore and an exit. Each
            // step has its own guard so that one failing does not block the next.
            TickInner();
        }
        catch (Exception e)
        {
            Log.Error("[Photo mode] " + e);
            try
            {
                QuickPhoto.Restore();
            }
            catch
            {
            }
            try
            {
                Exit("an error (see the log)");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Order matters. The open key returns at once, so its press is never read as a control on the
    /// same frame. Quick photo and the controller hold run whether or not the mode is active, and
    /// the active checks come only after them.
    /// </summary>
    private void TickInner()
    {
        if (Plugin.Mode == PluginMode.StoodDown)
        {
            return;
        }
        var focus = PhotoModeHelpers.GameHasFocus();
        var keyboard = Keyboard.current;

        // While the host reports busy, the open key and the controller hold are ignored.
        var busy = Host?.Busy == true;
        if (focus && !busy && keyboard != null
            && keyboard[PhotoConfig.OpenKey.Value].wasPressedThisFrame)
        {
            if (Active)
            {
                Exit("closed");
            }
            else
            {
                Enter();
            }
            return;
        }

        QuickPhoto.Tick(this, focus, busy, keyboard);
        // The frame EnterByChord opened on is skipped for everything below.
        if (_chordFrame == UnityEngine.Time.frameCount)
        {
            return;
        }

        if (Plugin.Mode == PluginMode.Standalone && focus && !busy)
        {
            ControllerOpen();
        }

        if (!Active)
        {
            return;
        }

        var localPlayer = GameView.LocalPlayer;
        // The exit checks run in order, and the first match gives the reason.
        if (GameView.Loading || GameView.LevelId != _level)
        {
            Exit("the level changed");
            return;
        }
        if (localPlayer == null || GameView.Hp(localPlayer) <= 0f)
        {
            Exit("the character went down");
            return;
        }
        var hostExit = Host?.MustExit();
        if (hostExit != null)
        {
            Exit(hostExit);
            return;
        }
        if (_cam == null || !PhotoModeHelpers.Alive(_cam))
        {
            Exit("the camera went away");
            return;
        }
        // A session that starts while the clock is stopped or slowed forces it back to running.
        if (Time != TimeMode.Running && SessionActive)
        {
            SetTime(TimeMode.Running);
        }
        // Controls read presses only while the game window has focus. Fly still runs without
        // focus, writing the camera with no input.
        if (focus)
        {
            Controls(keyboard, Mouse.current, Gamepad.current);
        }
        // Controls may have exited; returning here keeps the steps below from touching a released
        // camera.
        if (!Active)
        {
            // Esc closes the mode rather than the game's pause menu.
            return;
        }

        // Each frame: cloth is updated, the pose is resampled, then the camera is written, then
        // focus effects use the new camera.
        UpdateCloth();
        TickPose();
        Fly(UnityEngine.Time.unscaledDeltaTime, focus);
        Effects.UpdateFocus(_cam, localPlayer, UnityEngine.Time.unscaledDeltaTime);
    }

    // ------------------------------------------------------------------
    // Input
    // ------------------------------------------------------------------

    private void Controls(Keyboard keyboard, Mouse mouse, Gamepad pad)
    {
        // One-shot keyboard presses. Esc returns at once so no other key acts after exit; Shift
        // reverses the focus, filter and pose cycles.
        if (keyboard != null)
        {
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                Exit("closed");
                return;
            }
            if (keyboard.hKey.wasPressedThisFrame)
            {
                ToggleHints();
            }
            if (keyboard.pKey.wasPressedThisFrame)
            {
                TakePhoto();
            }
            if (keyboard.fKey.wasPressedThisFrame)
            {
                Effects.NextFocusMode(keyboard.leftShiftKey.isPressed ? -1 : 1);
            }
            // Semicolon and quote step the aperture one way or the other.
            if (keyboard.semicolonKey.wasPressedThisFrame)
            {
                Effects.NextAperture(-1);
            }
            if (keyboard.quoteKey.wasPressedThisFrame)
            {
                Effects.NextAperture(+1);
            }
            if (keyboard.vKey.wasPressedThisFrame)
            {
                Effects.NextFilter(keyboard.leftShiftKey.isPressed ? -1 : 1);
            }
            if (keyboard.cKey.wasPressedThisFrame)
            {
                ToggleCharacter();
            }
            if (keyboard.tKey.wasPressedThisFrame)
            {
                CycleTime();
            }
            if (keyboard.rKey.wasPressedThisFrame)
            {
                ResetView();
            }
            if (keyboard.backspaceKey.wasPressedThisFrame)
            {
                Effects.Reset();
            }
            if (keyboard.nKey.wasPressedThisFrame)
            {
                NextPose(keyboard.leftShiftKey.isPressed ? -1 : 1);
            }
            if (keyboard.gKey.wasPressedThisFrame)
            {
                CycleWeapons();
            }
        }

        if (pad != null)
        {
            // East exits, mirroring Esc. West toggles the character, or with the left trigger held
            // it cycles the weapon mode instead.
            if (pad.buttonEast.wasPressedThisFrame)
            {
                Exit("closed");
                return;
            }
            if (pad.buttonNorth.wasPressedThisFrame)
            {
                ToggleHints();
            }
            if (pad.buttonSouth.wasPressedThisFrame)
            {
                TakePhoto();
            }
            if (pad.buttonWest.wasPressedThisFrame)
            {
                if (pad.leftTrigger.ReadValue() > 0.5f)
                {
                    CycleWeapons();
                }
                else
                {
                    ToggleCharacter();
                }
            }
            if (pad.leftStickButton.wasPressedThisFrame)
            {
                Effects.NextFocusMode();
            }
            if (pad.rightStickButton.wasPressedThisFrame)
            {
                Effects.NextFilter();
            }
            if (pad.startButton.wasPressedThisFrame)
            {
                CycleTime();
            }
            if (pad.leftTrigger.ReadValue() > 0.5f)
            {
                // Left trigger is Ctrl's gamepad form.
                if (pad.dpad.right.wasPressedThisFrame)
                {
                    NextPose();
                }
                if (pad.dpad.left.wasPressedThisFrame)
                {
                    NextPose(-1);
                }
            }
            // A View press shorter than 0.45 s of real time is a tap and steps the aperture, -1
            // normally or +1 with the left trigger. For example, pressing at 10.0 and releasing at
            // 10.3 counts as a tap. Longer holds are left to ControllerOpen.
            var view = pad.selectButton.isPressed;
            var now = UnityEngine.Time.realtimeSinceStartup;
            if (view && !_viewWasDown)
            {
                _viewPressedAt = now;
            }
            if (!view && _viewWasDown && now - _viewPressedAt < 0.45f)
            {
                Effects.NextAperture(pad.leftTrigger.ReadValue() > 0.5f ? +1 : -1, true);
            }
            _viewWasDown = view;
        }
    }

    /// <summary>
    /// dt is capped at 0.1 s, so a 0.5 s hitch moves the camera as far as a 0.1 s frame. Keys give
    /// -1, 0 or 1 per axis and keyboard and gamepad values add together.
    /// </summary>
    private void Fly(float dt, bool focus)
    {
        dt = Math.Min(dt, 0.1f);
        // Without focus every device is null, so all inputs stay zero.
        var keyboard = focus ? Keyboard.current : null;
        var mouse = focus ? Mouse.current : null;
        var pad = focus ? Gamepad.current : null;
        float fb = 0, ud = 0, lr = 0, yaw = 0, pitch = 0, fovIn = 0, roll = 0, dofFb = 0;
        float dofAperture = 0, dofLens = 0, dofDist = 0;
        var shift = false;
        var ctrl = false;
        var trigger = false;
        var lookSpeed = PhotoConfig.LookSpeed.Value;
        // Flips the vertical look direction when the configuration asks.
        var liftY = PhotoConfig.InvertLook.Value ? -1 : 1;

        if (keyboard != null)
        {
            fb += (keyboard.wKey.isPressed ? 1 : 0) - (keyboard.sKey.isPressed ? 1 : 0);
            lr += (keyboard.dKey.isPressed ? 1 : 0) - (keyboard.aKey.isPressed ? 1 : 0);
            ud += (keyboard.eKey.isPressed || keyboard.spaceKey.isPressed ? 1 : 0)
                  - (keyboard.qKey.isPressed ? 1 : 0);
            roll += (keyboard.xKey.isPressed ? 1 : 0) - (keyboard.zKey.isPressed ? 1 : 0);
            dofAperture += (keyboard.equalsKey.isPressed ? 1 : 0) - (keyboard.minusKey.isPressed ? 1 : 0);
            dofLens += (keyboard.periodKey.isPressed ? 1 : 0) - (keyboard.commaKey.isPressed ? 1 : 0);
            dofDist += (keyboard.rightBracketKey.isPressed ? 1 : 0) - (keyboard.leftBracketKey.isPressed ? 1 : 0);
            shift |= keyboard.leftShiftKey.isPressed;
            ctrl |= keyboard.leftCtrlKey.isPressed;
        }

        if (mouse != null)
        {
            // Mouse delta is already per frame, so it is not scaled by dt: 0.12 degrees per unit,
            // times LookSpeed.
            yaw += mouse.delta.x.ReadValue() * 0.12f * lookSpeed;
            pitch -= mouse.delta.y.ReadValue() * 0.12f * lookSpeed * liftY;

            // A scroll value of 120 changes the field of view by 3 degrees, with positive scroll
            // narrowing it.
            fovIn -= mouse.scroll.y.ReadValue() / 120f * 3f;
        }

        if (pad != null)
        {
            // The left trigger acts as Ctrl, selecting lens controls, and the right trigger acts
            // as Shift.
            var lens = pad.leftTrigger.ReadValue() > 0.5f;
            lr += Dead(pad.leftStick.x.ReadValue());
            fb += Dead(pad.leftStick.y.ReadValue());
            ud += (pad.rightShoulder.isPressed ? 1 : 0) - (pad.leftShoulder.isPressed ? 1 : 0);
            // Sticks are rates: full deflection turns 120 degrees a second in yaw and 90 in pitch.
            yaw += Dead(pad.rightStick.x.ReadValue()) * 120f * dt * lookSpeed;
            pitch -= Dead(pad.rightStick.y.ReadValue()) * 90f * dt * lookSpeed * liftY;
            var dpadUp = (pad.dpad.up.isPressed ? 1 : 0) - (pad.dpad.down.isPressed ? 1 : 0);
            trigger = pad.rightTrigger.ReadValue() > 0.5f;

            // D-pad up and down adjust brightness with the left trigger, focus distance with the
            // right trigger, and otherwise field of view at 30 degrees a second.
            if (lens)
            {
                dofAperture += dpadUp;
            }
            else if (trigger)
            {
                dofDist += dpadUp;
            }
            else
            {
                fovIn -= dpadUp * 30f * dt;
            }
            // D-pad left and right move the pose moment with the right trigger, or roll with
            // neither trigger. With the left trigger alone they do nothing here, since Controls
            // uses them for NextPose.
            var dpadSide = (pad.dpad.right.isPressed ? 1 : 0) - (pad.dpad.left.isPressed ? 1 : 0);
            if (trigger)
            {
                dofLens += dpadSide;
            }
            else if (!lens)
            {
                roll += dpadSide;
            }
            // The triggers feed the same speed modifiers as the keyboard's Shift and Ctrl.
            shift |= trigger;
            ctrl |= lens;
        }

        if (dofAperture != 0f)
        {
            // Per second, so it feels the same at any frame rate.
            Effects.AddBrightness(dofAperture * 1.5f * dt);
        }
        if (dofLens != 0f)
        {
            // The base rate is a quarter of the clip per second, times 0.3 with Ctrl and times 3
            // with the keyboard's Shift. The right trigger is excluded because it selects this
            // control, so it cannot also speed it up. With Shift, one second moves 0.75 of the
            // clip.
            MovePose(dofLens * SlowTime * dt * (ctrl ? 0.3f : 1f)
                * (shift && !trigger ? 3f : 1f));
        }
        if (dofDist != 0)
        {
            // Focus distance changes by 0.7 per second, a quarter as fast with Ctrl and three
            // times as fast with the keyboard's Shift.
            Effects.MoveFocus(dofDist * 0.7f * dt * (ctrl ? SlowTime : 1f) * (shift && !trigger ? 3f : 1f));
        }

        // Ctrl slows look, roll and field-of-view changes to 30%.
        var slow = ctrl ? 0.3f : 1f;
        // C# remainder keeps the sign, so yaw stays between -360 and 360.
        _yaw = (_yaw + yaw * slow) % 360f;
        _pitch = PhotoModeHelpers.Clamp(_pitch + pitch * slow, -89f, 89f);
        // Roll changes at 45 degrees a second at full input.
        _roll = PhotoModeHelpers.Clamp(_roll + roll * 45f * dt * slow, -90f, 90f);
        _fov = PhotoModeHelpers.Clamp(_fov + fovIn * slow, MinFov, MaxFov);

        var rot = Quaternion.Euler(_pitch, _yaw, 0f);
        // Horizontal movement follows the full look direction, pitch included, so forward flies
        // where the camera points. Vertical movement uses world up. The vector is normalized only
        // when longer than 1, so diagonals are no faster while half a stick stays half speed.
        var move = rot * new Vector3(lr, 0f, fb) + Vector3.up * ud;
        if (move.sqrMagnitude > 1f)
        {
            move.Normalize();
        }

        // For example, with MoveSpeed 1 the base is 3.5 m/s, Shift raises it to 11.9 m/s, and Ctrl
        // lowers it to 0.7 m/s.
        var speed = 3.5f * PhotoConfig.MoveSpeed.Value * (shift ? 3.4f : 1f) * (ctrl ? 0.2f : 1f);
        _pos += move * speed * dt;

        // Stay next to the character.
        var max = PhotoConfig.MaxDistance.Value;
        // With MaxDistance 10, a camera 12 m from the anchor is pulled back to 10 m along the same
        // direction.
        var off = _pos - _anchor;
        if (off.sqrMagnitude > max * max)
        {
            _pos = _anchor + off.normalized * max;
        }

        var cam = _cam.transform;
        cam.position = _pos;
        // Roll is applied about the view axis after yaw and pitch.
        cam.rotation = _roll == 0f ? rot : rot * Quaternion.Euler(0f, 0f, -_roll);
        _cam.fieldOfView = _fov;
    }

    /// <summary>
    /// Stick deadzone per axis: values under 0.15 are zeroed, while larger ones pass unchanged, so
    /// the output jumps from 0 straight to 0.15.
    /// </summary>
    private static float Dead(float v) => Math.Abs(v) < 0.15f ? 0f : v;

    // ------------------------------------------------------------------
    // Interface
    // ------------------------------------------------------------------

    private void FadeInterface()
    {
        // Only enabled, active root canvases are faded; nested canvases fade with their root's
        // group. A canvas without a CanvasGroup gets one, and whether it was added and its alpha
        // are recorded for RestoreInterface.
        _faded.Clear();
        foreach (var obj in PhotoModeHelpers.Each(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Canvas>())))
        {
            // FindObjectsOfType with an Il2Cpp type returns base objects, so each is cast to
            // Canvas and non-canvases are skipped.
            var canvas = obj?.TryCast<Canvas>();
            if (canvas == null || !canvas.enabled || !canvas.isRootCanvas
                || !canvas.gameObject.activeInHierarchy)
            {
                continue;
            }
            try
            {
                var group = canvas.GetComponent<CanvasGroup>();
                var added = group == null;
                if (added)
                {
                    group = canvas.gameObject.AddComponent<CanvasGroup>();
                }
                _faded.Add((group, added, group.alpha));
                group.alpha = 0f;
            }
            catch (Exception e)
            {
                Log.Debug("[Photo mode] canvas: " + e.Message);
            }
        }
    }

    private void RestoreInterface()
    {
        // Groups whose canvas has gone are skipped. The list is cleared at the end either way.
        foreach (var (group, added, alpha) in _faded)
        {
            try
            {
                if (!PhotoModeHelpers.Alive(group))
                {
                    continue;
                }
                if (added)
                {
                    // We created it, so leave nothing behind.
                    UnityEngine.Object.Destroy(group);
                }
                else
                {
                    group.alpha = alpha;
                }
            }
            catch (Exception e)
            {
                Log.Debug("[Photo mode] canvas restore: " + e.Message);
            }
        }
        _faded.Clear();
    }

    // ------------------------------------------------------------------

    public string Command(string arg)
    {
        // Words are split on spaces, and no argument means "status", which falls through to
        // Describe. Many subcommands need an active mode and otherwise do nothing, while look,
        // fov, roll, reset and hints change values whatever the state.
        var parts = (arg ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var sub = parts.Length > 0 ? parts[0] : "status";
        var inv = CultureInfo.InvariantCulture;
        // Parses word i as an invariant float, or returns d: "fov 45" gives 45, while "fov wide"
        // keeps the current value.
        float K(int i, float d = 0f) =>
            parts.Length > i && float.TryParse(parts[i], NumberStyles.Float, inv, out var v) ? v : d;

        switch (sub)
        {
            case "on":
                Enter();
                break;
            case "off":
                Exit("command");
                break;
            case "photo":
                if (Active)
                {
                    TakePhoto();
                }
                break;
            case "quick":
                if (!Active)
                {
                    QuickPhoto.Take(this);
                }
                break;
            case "quickpad":
                // Modes: chord, view, late, same.
                var mode = parts.Length > 1 ? parts[1] : "chord";
                // The hold length defaults to 1.
                var hold = K(2, 1f);
                if (mode == "view")
                {
                    QuickPhoto.Simulate(hold, -1, -1);
                }
                else if (mode == "late")
                {
                    QuickPhoto.Simulate(hold, 0.6f, 0.75f);
                }
                else if (mode == "same")
                {
                    QuickPhoto.Simulate(hold, 0f, SlowTime);
                }
                else
                {
                    QuickPhoto.Simulate(hold, 0.1f, SlowTime);
                }
                break;
            case "dof":
                if (Active)
                {
                    if (parts.Length > 1
                        && Enum.TryParse<FocusMode>(parts[1], true, out var m))
                    {
                        Effects.SetFocusMode(m);
                    }
                    else
                    {
                        Effects.NextFocusMode();
                    }
                }
                break;
            case "dofq":
                if (Active && parts.Length >= 2)
                {
                    // which res, near, far, hq, blur; "game" with nothing after it restores
                    var o = new PhotoEffects.DofQuality
                    {
                        Game = parts[1] == "game",
                        BlurScale = 1f,
                    };
                    if (!o.Game)
                    {
                        // Any name other than half or quarter gives full resolution. For example,
                        // "dofq half 4 8 0 1.5" sets half resolution, near 4, far 8, hq off and
                        // blur 1.5.
                        o.Res = parts[1] == "half" ? DepthOfFieldResolution.Half
                            : parts[1] == "quarter" ? DepthOfFieldResolution.Quarter
                            : DepthOfFieldResolution.Full;
                        // Near and far are truncated to whole numbers.
                        o.Near = (int)K(2, 8f);
                        o.Far = (int)K(3, 16f);
                        o.Hq = K(4, 1f) > 0f;
                        o.BlurScale = K(5, 1f);
                    }
                    Effects.SetQualityTo(o);
                }
                break;
            case "focus":
                if (Active)
                {
                    if (parts.Length > 1 && parts[1] == "near")
                    {
                        Effects.MoveFocus(-0.5f);
                    }
                    else if (parts.Length > 1 && parts[1] == "far")
                    {
                        Effects.MoveFocus(0.5f);
                    }
                    else
                    {
                        // A number sets the distance; with no number, the current distance is set
                        // again.
                        Effects.SetFocusDistance(K(1, Effects.FocusDistance));
                    }
                }
                break;
            case "aperture":
                if (Active)
                {
                    // wider, narrower, pad, or an index by number
                    if (parts.Length > 1 && parts[1] == "wider")
                    {
                        Effects.NextAperture(-1);
                    }
                    else if (parts.Length > 1 && parts[1] == "narrower")
                    {
                        Effects.NextAperture(+1);
                    }
                    else if (parts.Length > 1 && parts[1] == "pad")
                    {
                        // "aperture pad" alone steps -1, and any third word steps +1, matching
                        // View taps with and without the left trigger.
                        Effects.NextAperture(parts.Length > 2 ? 1 : -1, true);
                    }
                    else
                    {
                        // A number becomes a step from the current index: from index 2, "aperture
                        // 5" steps by 3. A non-number gives a step of 0.
                        Effects.NextAperture((int)K(1, Effects.ApertureIndex) - Effects.ApertureIndex);
                    }
                }
                break;
            case "filter":
                if (Active)
                {
                    if (parts.Length > 1)
                    {
                        // The step is the given number minus the current index, and a non-number
                        // counts as 0.
                        Effects.NextFilter((int)K(1) - Effects.FilterIndex);
                    }
                    else
                    {
                        Effects.NextFilter();
                    }
                }
                break;
            case "bright":
                if (Active)
                {
                    // Sets the brightness by adding the difference; a missing or non-number value
                    // targets 0.
                    Effects.AddBrightness(K(1) - Effects.Brightness);
                }
                break;
            case "character":
                if (Active)
                {
                    ToggleCharacter();
                }
                break;
            case "time":
                if (Active)
                {
                    CycleTime();
                }
                break;
            case "hints":
                ToggleHints();
                break;
            case "reset":
                ResetView();
                break;
            case "look":
                // Pitch is not clamped here; Fly clamps it on its next pass.
                _pitch = K(1, _pitch);
                _yaw = K(2, _yaw);
                break;
            case "fov":
                // The field of view is clamped to the same bounds Fly uses.
                _fov = PhotoModeHelpers.Clamp(K(1, _fov), MinFov, MaxFov);
                break;
            case "roll":
                // Unlike look and fov, a missing value resets roll to 0 rather than keeping it.
                _roll = PhotoModeHelpers.Clamp(K(1, 0f), -90f, 90f);
                break;
            case "move":
                if (Active)
                {
                    var rot = Quaternion.Euler(_pitch, _yaw, 0f);
                    // The offset is in the camera's yaw and pitch frame. The MaxDistance limit
                    // applies when Fly next runs.
                    _pos += rot * new Vector3(K(1), K(2), K(3));
                }
                break;
            case "renderers":
                return Renderers(K(1, 3f));
            case "anims":
                return Anims();
            case "cloth":
                if (parts.Length > 1 && (parts[1] == "on" || parts[1] == "off"))
                {
                    // Writes the configuration setting, then re-evaluates cloth at once.
                    PhotoConfig.LiveCloth.Value = parts[1] == "on";
                    UpdateCloth();
                }
                return Describe() + " " + ClothState();
            case "pose":
                return PoseCommand(parts, K);
            case "clip":
                // By position in the controller rather than by name.
                return ClipCommand((int)K(1, -1f), K(2, 0.5f));
            case "aim":
                // Distance, height, angle off straight ahead, look height: a spot for the next picture.
                return Aim(K(1, 2.5f), K(2, 1.3f), K(3, 0f), K(4, 1f));
        }
        // Unknown subcommands and those that ran without returning their own text report the
        // status line.
        return Describe();
    }

    /// <summary>
    /// Diagnostic listing of enabled renderers in active objects whose bounds centre lies within
    /// the radius of the character, up to 40, with parent, top object, whether each sits under the
    /// player, its forced-off flag and its layer.
    /// </summary>
    private string Renderers(float within)
    {
        var player = GameView.LocalPlayer;
        if (player == null)
        {
            return "no player";
        }
        var anchor = GameView.Position(player);
        var root = player.transform;
        var sb = new StringBuilder();
        var n = 0;
        foreach (var obj in PhotoModeHelpers.Each(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Renderer>())))
        {
            var r = obj?.TryCast<Renderer>();
            if (!PhotoModeHelpers.Alive(r) || !r.enabled || !r.gameObject.activeInHierarchy)
            {
                continue;
            }
            var bounds = r.bounds;
            var gap = bounds.center - anchor;
            if (gap.magnitude > within)
            {
                continue;
            }
            var t = r.transform;
            var under = t.IsChildOf(root);
            var rootName = t.root != null ? t.root.name : "?";
            var parentName = t.parent != null ? t.parent.name : "-";
            sb.Append($" | {r.GetIl2CppType().Name} '{r.name}' parent='{parentName}' top='{rootName}' underPlayer={under} off={r.forceRenderingOff} layer={r.gameObject.layer}");
            if (++n >= 40)
            {
                break;
            }
        }
        var weapon = "";
        try
        {
            var w = player.CurrentWeapon;
            // Names the current weapon's root and its top object, or none.
            weapon = $" weaponRoot='{(PhotoModeHelpers.Alive(w?.Root) ? w.Root.name : "none")}' rootTop='{(PhotoModeHelpers.Alive(w?.Root) ? w.Root.transform.root.name : "-")}'";
        }
        catch (Exception e)
        {
            weapon = " weapon: " + e.Message;
        }
        return $"RENDERERS {n} within {within:0.#} m of '{root.name}'{weapon}{sb}";
    }

    /// <summary>
    /// The one-line status returned by most commands.
    /// </summary>
    public string Describe() => $"photo mode={Plugin.Mode} ms={FrameMs():0.0} " +
        $"active={Active} time={Time} timeScale={UnityEngine.Time.timeScale:0.##} " +
        $"faded={_faded.Count} hints={HintsShown} " +
        $"fov={_fov:0} roll={_roll:0} characterHidden={_hidden.Count} photos={Photos} " +
        $"{QuickPhoto.State()} {PoseState()} cloth={_cloth.Count} {Effects.Describe()} last='{LastResult}'";

    // ------------------------------------------------------------------
    // Pose and probes
    // ------------------------------------------------------------------

    private Animator _holdAnim;
    /// <summary>
    /// The base clip is sampled at time 0 under each pose before the pose clip itself.
    /// </summary>
    private AnimationClip _holdBase;
    private AnimationClip _holdClip;
    /// <summary>
    /// The Animator's keep-state and enabled flags before holding, put back by ReleaseHold.
    /// </summary>
    private bool _holdKeep;
    private bool _holdEnabled;
    /// <summary>
    /// The animator's local root position and rotation at hold time; every sample parks the root
    /// here again.
    /// </summary>
    private Vector3 _holdRootPos;
    private Quaternion _holdRootRot;
    /// <summary>
    /// Health at hold time; TickPose drops the pose when health falls below it.
    /// </summary>
    private float _holdHp;
    /// <summary>
    /// The weapon's drawn state before the first pose, or null when none is saved. ApplyWeapons
    /// restores it when no pose remains.
    /// </summary>
    private bool? _weaponWasDrawn;

    /// <summary>
    /// -1 means no pose, -2 a clip chosen by index through the clip command, and 0 or more an index
    /// into PhotoPoses.All.
    /// </summary>
    public int PoseIndex { get; private set; } = -1;
    /// <summary>Where in the clip the pose is sampled, from 0 to 1.</summary>
    public float PoseMoment { get; private set; }
    public bool PoseHeld => _holdAnim != null;
    public string PoseName => PoseIndex >= 0 ? PhotoPoses.NameOf(PoseIndex)
        : PoseIndex == -2 ? _holdLabel : "";
    public WeaponMode Weapons { get; private set; } = WeaponMode.Auto;
    /// <summary>
    /// Weapon hiding counts only while a pose is held.
    /// </summary>
    public bool WeaponsHidden => PoseHeld && Weapons == WeaponMode.Hidden;
    public string PoseClip => PoseHeld && PhotoModeHelpers.Alive(_holdClip) ? _holdClip.name : null;

    /// <summary>Cycles auto, in hand, put away and hidden; the overlay says which is current.</summary>
    public void CycleWeapons()
    {
        Weapons = Weapons == WeaponMode.Auto ? WeaponMode.InHand
            : Weapons == WeaponMode.InHand ? WeaponMode.PutAway
            : Weapons == WeaponMode.PutAway ? WeaponMode.Hidden
            : WeaponMode.Auto;
        // ApplyWeapons acts on the new mode at once, but it hides or draws anything only while a
        // pose is held.
        ApplyWeapons();
        PhotoOverlay.Toast(Localizer.Get("Weapon") + ": " + WeaponText(), 2f);
    }

    public string WeaponText() => Localizer.Get(Weapons == WeaponMode.Auto ? "by pose"
        : Weapons == WeaponMode.InHand ? "in hand"
        : Weapons == WeaponMode.PutAway ? "put away" : "hidden");

    private void ShowWeapons()
    {
        // Shows only renderers recorded by weapon hiding, then forgets them.
        foreach (var r in _weaponHidden)
        {
            try
            {
                if (PhotoModeHelpers.Alive(r))
                {
                    r.forceRenderingOff = false;
                }
            }
            catch
            {
            }
        }
        _weaponHidden.Clear();
    }

    /// <summary>The game's weapon state, not hand bones.</summary>
    private static bool WeaponDrawn(Player p)
    {
        try
        {
            return p != null && p.IsHoldWeapon();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Draws or puts away through the game's own state.</summary>
    private static void DrawWeapon(Player p, bool drawn)
    {
        try
        {
            if (p != null && p.IsHoldWeapon() != drawn)
            {
                // HoldWeapon is called only when the game's state differs from the one wanted.
                p.HoldWeapon(drawn, true);
            }
        }
        catch (Exception e)
        {
            Log.Warn("[Photo mode] weapon: " + e.Message);
        }
    }

    /// <summary>The weapon for this pose: where the sword draws, then whether the mesh shows.</summary>
    private void ApplyWeapons()
    {
        // With no pose, meshes are shown and the saved drawn state is put back once. With a pose,
        // the drawn state is saved on the first pass only, so later cycles still compare against
        // the state from before posing.
        var player = GameView.LocalPlayer;
        if (!PoseHeld)
        {
            ShowWeapons();
            if (_weaponWasDrawn.HasValue)
            {
                DrawWeapon(player, _weaponWasDrawn.Value);
                _weaponWasDrawn = null;
            }
            return;
        }

        var drawn = _weaponWasDrawn ??= WeaponDrawn(player);
        var armed = PoseIndex >= 0 ? PhotoPoses.All[PoseIndex].Armed : drawn;
        // InHand always draws. Auto follows the pose's Armed flag, or the saved state for a clip
        // chosen by index. Hidden keeps the saved state, and PutAway sheathes. For example, Auto
        // with an unarmed pose puts the sword away.
        var inHand = Weapons == WeaponMode.InHand
            || (Weapons == WeaponMode.Auto && armed)
            || (Weapons == WeaponMode.Hidden && drawn);
        DrawWeapon(player, inHand);

        if (Weapons != WeaponMode.Hidden)
        {
            ShowWeapons();
            return;
        }
        // Collecting only into an empty list keeps repeated calls from recording twice. Renderers
        // already forced off, for example by hiding the character, are skipped and not recorded.
        if (_weaponHidden.Count == 0)
        {
            HideWeapons(player, _weaponHidden);
        }
    }

    /// <summary>The renderers the game uses for the player's weapons, and only those.</summary>
    internal static void HideWeapons(Player player, List<Renderer> into)
    {
        // Failures on the current weapon are logged, while those on the reserve weapon are
        // ignored.
        if (player == null)
        {
            return;
        }
        try
        {
            HideWeapon(player.CurrentWeapon, into);
        }
        catch (Exception e)
        {
            Log.Warn("[Photo mode] hiding the weapon: " + e.Message);
        }
        try
        {
            HideWeapon(player.ReserveWeapon, into);
        }
        catch
        {
        }
    }

    private static void HideWeapon(Weapon weapon, List<Renderer> into)
    {
        if (weapon == null)
        {
            return;
        }
        // Without attachments, every renderer under the weapon root is hidden. With attachments,
        // its mesh lists and parts are hidden, and one renderer reached twice is recorded once
        // because HideOne skips those already off.
        var w = weapon.WeaponAttachments;
        if (!PhotoModeHelpers.Alive(w))
        {
            if (PhotoModeHelpers.Alive(weapon.Root))
            {
                HidePart(weapon.Root.transform, into);
            }
            return;
        }
        HideList(w.HandWeaponMeshes, into);
        HideList(w.BackWeaponMeshes, into);
        HideList(w.SheathMeshes, into);
        HidePart(w.RightWeapon, into);
        HidePart(w.LeftWeapon, into);
        HidePart(w.BackWeapon, into);
        HidePart(w.Sheath, into);
    }

    private static void HideList(Il2CppSystem.Collections.Generic.List<Renderer> list, List<Renderer> into)
    {
        if (list == null)
        {
            return;
        }
        // Each entry passes through HideOne, which skips destroyed or already hidden renderers.
        for (var i = 0; i < list.Count; i++)
        {
            HideOne(list[i], into);
        }
    }

    private static void HidePart(Transform part, List<Renderer> into)
    {
        if (!PhotoModeHelpers.Alive(part))
        {
            return;
        }
        // Inactive children are included.
        foreach (var r in PhotoModeHelpers.Each(part.GetComponentsInChildren<Renderer>(true)))
        {
            HideOne(r, into);
        }
    }

    private static void HideOne(Renderer r, List<Renderer> into)
    {
        // Renderers already off are left unrecorded, so showing never turns on one this class did
        // not hide.
        if (!PhotoModeHelpers.Alive(r) || r.forceRenderingOff)
        {
            return;
        }
        r.forceRenderingOff = true;
        into.Add(r);
    }

    /// <summary>
    /// The controller's clips, one per name, filled by LoadClips for the anims and clip commands.
    /// </summary>
    private readonly List<AnimationClip> _clips = new();
    public string LastResult = "";
    private string _holdLabel = "";
    /// <summary>
    /// _settleAt is the real time a settle should start after the pose moved, or -1. _settleUntil
    /// is when a running settle ends, and _settleScale is the scale the settle wrote.
    /// </summary>
    private float _settleAt = -1f;
    private float _settleUntil = -1f;
    private float _settleScale = -1f;

    private static Animator PlayerAnimator()
    {
        var p = GameView.LocalPlayer;
        try
        {
            // Any failure reading the animator yields null.
            return p?._Animator;
        }
        catch
        {
            return null;
        }
    }

    private static bool InCombat()
    {
        try
        {
            return GameView.LocalPlayer?.IsInCombat() ?? false;
        }
        catch
        {
            return false;
        }
    }

    private string PoseBlocker()
    {
        // An empty string refuses silently because the mode is off, a message refuses with a
        // toast, and null allows the pose.
        if (!Active)
        {
            return "";
        }
        if (SessionActive && InCombat())
        {
            return Localizer.Get("Not while in combat.");
        }
        if (!PhotoModeHelpers.Alive(PlayerAnimator()))
        {
            return Localizer.Get("The character can't pose right now.");
        }
        return null;
    }

    public void NextPose(int step = 1)
    {
        var count = PhotoPoses.All.Length;
        // From no pose, stepping forward starts at 0 and stepping back starts at the last pose;
        // stepping past either end drops the pose. With 5 poses, -1 stepped back gives 4, and 4
        // stepped forward gives 5, which drops it.
        var i = (PoseIndex < 0 ? (step > 0 ? -1 : count) : PoseIndex) + step;
        if (i < 0 || i >= count)
        {
            DropPose(null);
            PhotoOverlay.Toast(Localizer.Get("Pose") + ": " + Localizer.Get("none"), 3f);
            return;
        }
        SetPose(i);
    }

    /// <returns>False when the pose could not be put on right now.</returns>
    public bool SetPose(int i, float moment = -1)
    {
        // An out-of-range index drops any held pose and returns false.
        if (i < 0 || i >= PhotoPoses.All.Length)
        {
            DropPose(null);
            return false;
        }
        var blocker = PoseBlocker();
        if (blocker != null)
        {
            if (blocker.Length > 0)
            {
                PhotoOverlay.Toast(blocker, 3f);
            }
            return false;
        }

        var pose = PhotoPoses.All[i];
        var anim = PlayerAnimator();
        // The pose's clip is looked up on the character's own controller.
        var clip = FindClip(anim, pose.Clip);
        if (!PhotoModeHelpers.Alive(clip))
        {
            Log.Warn($"[Photo mode] pose '{pose.Name}': no '{pose.Clip}' animation");
            PhotoOverlay.Toast(Localizer.Get("The character can't pose right now."), 3f);
            return false;
        }

        PoseIndex = i;
        // A negative moment takes the pose's own default; any other is clamped to 0..1.
        PoseMoment = moment >= 0 ? PhotoModeHelpers.Clamp(moment, 0f, 1f) : pose.Moment;
        Hold(anim, clip, PoseMoment);
        PhotoOverlay.Toast(Localizer.Get("Pose") + ": " + PhotoPoses.NameOf(i), 2f);
        return true;
    }

    /// <summary>Moves the held pose along its clip, wrapping round at the end.</summary>
    public void MovePose(float by)
    {
        // Does nothing without a held pose or for a zero step.
        if (!PoseHeld || by == 0)
        {
            return;
        }
        var m = PoseMoment + by;
        // The moment wraps into 0..1: 0.9 plus 0.25 gives 0.15, and -0.1 gives 0.9.
        m -= (float)Math.Floor(m);
        PoseMoment = m;
        Sample();
        // Moving schedules a settle 0.2 s after the latest move; each further move pushes it back.
        _settleAt = UnityEngine.Time.realtimeSinceStartup + 0.2f;
    }

    /// <summary>From the override controller first, then by exact name in the controller's list.</summary>
    internal static AnimationClip FindClip(Animator anim, string name)
    {
        // Returns null when the animator or its controller is missing.
        if (!PhotoModeHelpers.Alive(anim))
        {
            return null;
        }
        var controller = anim.runtimeAnimatorController;
        if (controller == null)
        {
            return null;
        }
        // Overrides rename, so ask the override first.
        try
        {
            var over = controller.TryCast<AnimatorOverrideController>();
            if (over != null)
            {
                // Indexed by the original clip's name, the override controller returns the clip
                // that replaces it.
                var o = over[name];
                if (PhotoModeHelpers.Alive(o))
                {
                    return o;
                }
            }
        }
        catch
        {
        }
        // Falls back to the first clip in the controller whose name matches exactly.
        foreach (var clip in PhotoModeHelpers.Each(controller.animationClips))
        {
            if (PhotoModeHelpers.Alive(clip) && clip.name == name)
            {
                return clip;
            }
        }
        return null;
    }

    private void Sample()
    {
        // The Animator is disabled so it cannot overwrite the sampled pose on its own update.
        var anim = _holdAnim;
        if (!PhotoModeHelpers.Alive(anim) || !PhotoModeHelpers.Alive(_holdClip))
        {
            return;
        }
        try
        {
            if (anim.enabled)
            {
                anim.enabled = false;
            }
            if (PhotoModeHelpers.Alive(_holdBase))
            {
                _holdBase.SampleAnimation(anim.gameObject, 0f);
            }
            // The moment is a fraction of the clip: 0.5 of a 2 s clip samples at 1 s.
            _holdClip.SampleAnimation(anim.gameObject, PoseMoment * _holdClip.length);
        }
        finally
        {
            // A clip carries root motion; park it where entering left it.
            anim.transform.localPosition = _holdRootPos;
            anim.transform.localRotation = _holdRootRot;
        }
    }

    /// <summary>Keeps the held pose sampled, and gives it up when hit or in combat.</summary>
    private void TickPose()
    {
        if (!PoseHeld)
        {
            return;
        }
        if (!PhotoModeHelpers.Alive(_holdAnim))
        {
            // A destroyed animator forgets the pose without restoring anything.
            _holdAnim = null;
            PoseIndex = -1;
            return;
        }
        // A 0.01 tolerance on the health recorded at hold time; healing never drops the pose.
        if (GameView.Hp(GameView.LocalPlayer) < _holdHp - 0.01f)
        {
            DropPose(Localizer.Get("The pose was dropped: you were hit."));
            return;
        }
        if (SessionActive && InCombat())
        {
            DropPose(Localizer.Get("The pose was dropped: in combat."));
            return;
        }
        // Resampled every frame, so the game's own animation cannot take the pose back.
        Sample();
        var now = UnityEngine.Time.realtimeSinceStartup;
        // With live cloth, a pending settle is cancelled.
        if (_settleAt > 0f && ClothLive)
        {
            _settleAt = -1f;
        }
        // A settle starts only while this class holds the clock stopped and it still reads zero.
        // It runs the clock at the baseline scale for SettleSeconds of real time.
        if (_settleAt > 0f && now >= _settleAt
            && Time == TimeMode.Stopped && _setTime == 0f && UnityEngine.Time.timeScale == 0f)
        {
            _settleAt = -1f;
            _settleScale = _timeBefore > 0f ? _timeBefore : 1f;
            UnityEngine.Time.timeScale = _settleScale;
            _settleUntil = now + SettleSeconds;
        }
        if (_settleUntil > 0f && now >= _settleUntil)
        {
            EndSettle();
        }
    }

    private void EndSettle()
    {
        // Does nothing when no settle is running.
        if (_settleUntil < 0f)
        {
            return;
        }
        _settleUntil = -1f;
        // Only if the clock is still the settle's and ours to set.
        if (_settleScale >= 0f
            && UnityEngine.Time.timeScale == _settleScale && _setTime >= 0f)
        {
            UnityEngine.Time.timeScale = _setTime;
        }
        _settleScale = -1f;
    }

    public void DropPose(string why)
    {
        // A toast and log line appear only when a pose was actually held and a reason is given;
        // Exit and commands pass null.
        var held = PoseHeld;
        ReleaseHold();
        PoseIndex = -1;
        if (held && why != null)
        {
            PhotoOverlay.Toast(why, 3f);
            Log.Info("[Photo mode] pose dropped: " + why);
        }
    }

    private void ReleaseHold()
    {
        // Clearing the hold fields before ApplyWeapons means that call sees no pose and puts the
        // weapons back.
        EndSettle();
        _settleAt = -1f;
        var anim = _holdAnim;
        _holdAnim = null;
        _holdClip = null;
        ApplyWeapons();
        if (!PhotoModeHelpers.Alive(anim))
        {
            return;
        }
        try
        {
            anim.transform.localPosition = _holdRootPos;
            anim.transform.localRotation = _holdRootRot;
            anim.enabled = _holdEnabled;
            anim.keepAnimatorStateOnDisable = _holdKeep;
            Log.Info("[Photo mode] pose released");
        }
        catch (Exception e)
        {
            Log.Warn("[Photo mode] pose release: " + e.Message);
        }
    }

    private string PoseCommand(string[] parts, Func<int, float, float> number)
    {
        // With no pose word, only the status line is returned.
        if (parts.Length < 2)
        {
            return Describe();
        }
        var which = parts[1];
        if (which == "off" || which == "none")
        {
            DropPose(null);
        }
        else if (which == "next")
        {
            NextPose(1);
        }
        else if (which == "prev")
        {
            NextPose(-1);
        }
        else if (which == "weapon")
        {
            // The weapon mode parses by name or number, ignoring case; anything else cycles it.
            if (parts.Length > 2 && Enum.TryParse<WeaponMode>(parts[2], true, out var w))
            {
                Weapons = w;
                ApplyWeapons();
            }
            else
            {
                CycleWeapons();
            }
        }
        else if (which == "moment")
        {
            if (PoseHeld)
            {
                // The absolute target becomes a step; since MovePose wraps, a target of 1 lands on
                // 0.
                MovePose(number(2, PoseMoment) - PoseMoment);
            }
        }
        else if (int.TryParse(which, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
        {
            // A numeric word picks a pose, and an out-of-range number drops the held pose. The
            // optional third word sets the moment.
            SetPose(i, number(2, -1f));
        }
        return Describe();
    }

    /// <summary>Every clip the character's animator can play, written to a file in the BepInEx folder.</summary>
    private string Anims()
    {
        // Writes one tab-separated line per clip as UTF-8 without a byte order mark, then counts
        // the pose entries whose clip cannot be found.
        var anim = PlayerAnimator();
        if (!PhotoModeHelpers.Alive(anim))
        {
            return "ANIMS no animator";
        }
        var controller = anim.runtimeAnimatorController;
        if (controller == null)
        {
            return "ANIMS no controller";
        }
        LoadClips(controller);

        var sb = new StringBuilder();
        var human = false;
        try
        {
            human = anim.isHuman;
        }
        catch
        {
        }
        sb.AppendLine($"controller '{controller.name}' ({controller.GetIl2CppType().Name})"
            + $" human={human} layers={anim.layerCount} clips={_clips.Count}");
        for (var i = 0; i < _clips.Count; i++)
        {
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2:0.00}s\tloop={3}",
                i, _clips[i].name, _clips[i].length, _clips[i].isLooping));
        }
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "photomode-anims.txt"), sb.ToString(), new UTF8Encoding(false));
        var missing = 0;
        foreach (var p in PhotoPoses.All)
        {
            if (!PhotoModeHelpers.Alive(FindClip(anim, p.Clip)))
            {
                missing++;
            }
        }
        return $"ANIMS {_clips.Count} clips, human={human}, poses missing={missing},"
            + " written to photomode-anims.txt";
    }

    /// <summary>The controller's clips, each name once; the first of a pair is kept.</summary>
    private void LoadClips(RuntimeAnimatorController ctrl)
    {
        // Rebuilt from scratch on each call, keeping the first clip of each name.
        _clips.Clear();
        var seen = new HashSet<string>();
        foreach (var clip in PhotoModeHelpers.Each(ctrl.animationClips))
        {
            if (PhotoModeHelpers.Alive(clip) && seen.Add(clip.name))
            {
                _clips.Add(clip);
            }
        }
    }

    private string ClipCommand(int i, float t)
    {
        var anim = PlayerAnimator();
        if (!Active || !PhotoModeHelpers.Alive(anim))
        {
            return "CLIP photo mode is off";
        }
        // Clips load on first use here if the anims command has not loaded them.
        if (_clips.Count == 0 && anim.runtimeAnimatorController != null)
        {
            LoadClips(anim.runtimeAnimatorController);
        }
        if (i < 0 || i >= _clips.Count)
        {
            // With no clips the range reads "0..-1".
            return $"CLIP index 0..{_clips.Count - 1}";
        }
        // Marks a clip chosen by index, labelled with the clip's name.
        PoseIndex = -2;
        _holdLabel = _clips[i].name;
        Hold(anim, _clips[i], PhotoModeHelpers.Clamp(t, 0f, 1f));
        return Describe();
    }

    private string Aim(float dist, float height, float angle, float lookHeight)
    {
        var player = GameView.LocalPlayer;
        if (!Active || player == null)
        {
            return "AIM photo mode is off";
        }
        // The camera is placed relative to the character's flat forward direction, turned by angle
        // degrees about the vertical axis.
        var target = GameView.Position(player);
        // Ahead of where the character faces, swung round to whichever side is wanted.
        var ahead = player.transform.forward;
        ahead.y = 0;
        if (ahead.sqrMagnitude < 0.01f)
        {
            // A forward pointing nearly straight up or down falls back to world forward.
            ahead = Vector3.forward;
        }
        ahead.Normalize();
        // With the defaults, 2.5 m ahead and 1.3 m up, looking at a point 1 m above the character.
        // The MaxDistance limit applies from the entry anchor on the next Fly pass.
        _pos = target + Quaternion.Euler(0f, angle, 0f) * ahead * dist + Vector3.up * height;
        var look = Quaternion.LookRotation(target + Vector3.up * lookHeight - _pos).eulerAngles;
        _yaw = look.y;
        // Pitch is mapped to -180..180, as in Enter.
        _pitch = look.x > 180f ? look.x - 360f : look.x;
        _roll = 0f;
        return $"AIM at {dist:0.0} m, {angle:0}°";
    }

    private string PoseState()
    {
        var anim = PlayerAnimator();
        var at = GameView.Position(GameView.LocalPlayer);
        var enabled = PhotoModeHelpers.Alive(anim) ? anim.enabled.ToString() : "-";
        // Index 9, the label, is placed out of order within the format string.
        return string.Format(CultureInfo.InvariantCulture,
            "pose={0} poseName='{1}' label='{9}' moment={2:0.00} held={3} animOn={4} settling={5} at={6:0.00},{7:0.00},{8:0.00} weapons={10} weaponsHidden={11} weaponPartsOff={12} weaponDrawn={13}",
            PoseIndex, PoseName, PoseMoment, PoseHeld, enabled, _settleUntil > 0,
            at.x, at.y, at.z, PhotoPoses.LabelOf(PoseIndex), Weapons, WeaponsHidden,
            _weaponHidden.Count, WeaponDrawn(GameView.LocalPlayer));
    }

    /// <summary>
    /// Enum.TryParse in PoseCommand accepts these names or their numbers.
    /// </summary>
    public enum WeaponMode
    {
        Auto = 0,
        InHand = 1,
        PutAway = 2,
        Hidden = 3,
    }
}
