/*
 * Draws photo mode's bottom panel, its focus marker and short toast messages with IMGUI. OnGUI is
 * the only entry point and does work only on Repaint. Each call first recomputes the shared scale
 * _s from the screen height. Then, while photo mode is active, hints are shown and no capture is
 * in progress, it draws the marker, updates which device the hints follow, and draws the panel.
 * The toast is drawn whether or not photo mode is active. Toast only stores state that later OnGUI
 * calls read. Fill and Text are the drawing primitives, and Text caches a GUIStyle for each
 * combination of size, colour, alignment and face.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AILimitPhotoMode
{
    /// <summary>
    /// The panel for photo mode: bottom centre, drawn only on the Repaint
    /// event, in screen pixels.
    ///
    /// Sizes go through a scale derived from the live screen height with a
    /// floor of 0.5, so small windows keep readable text. The hints follow the
    /// last device to be used, keyboard or controller.
    /// </summary>
    internal static class PhotoOverlay
    {
        /// <summary>
        /// Colours are passed as the rgb argument of Fill and Text, with alpha given separately at
        /// each call.
        /// </summary>
        private const uint PanelColor = 0x0E1014;
        private const uint TextColor = 0xE8E2D4;
        private const uint MutedColor = 0x9E978A;
        private const uint AccentColor = 0xC9A86A;

        /// <summary>
        /// _serifTried stops SerifFont from calling CreateDynamicFontFromOSFont again for every
        /// label once the first attempt has failed.
        /// </summary>
        private static Font _serif;
        private static bool _serifTried;
        /// <summary>
        /// The toast uses Time.realtimeSinceStartup, which timeScale does not affect. So a toast
        /// still expires while time is stopped or slowed.
        /// </summary>
        private static string _toast;
        private static float _toastUntil;
        private static int _toastFrom;

        // Which device is being used, so the hints show its buttons. Mouse
        // counts as keyboard. Starts false, so before anyone touches a
        // controller the panel shows the keyboard.
        private static bool _usingPad;

        /// <summary>
        /// Spacer placed between the hints within one row.
        /// </summary>
        private const string Sep = "     /     ";

        /// <summary>
        /// Cached white texture, tinted through GUI.color to draw every filled rectangle.
        /// </summary>
        private static Texture2D _white;

        /// <summary>
        /// Shows <paramref name="text"/> for a few seconds.
        ///
        /// <paramref name="fromFrame"/> keeps it hidden until that frame.
        /// </summary>
        public static void Toast(string text, float seconds = 3f, int fromFrame = 0)
        {
            _toast = text;
            _toastUntil = Time.realtimeSinceStartup + seconds;
            // The default of 0 shows the toast at once, because Time.frameCount is never negative.
            // Passing Time.frameCount + 2 keeps it hidden for the next two frames.
            _toastFrom = fromFrame;
        }

        public static void OnGUI()
        {
            try
            {
                Event ev = Event.current;
                // Layout and input events also reach OnGUI. Drawing only on Repaint avoids doing
                // all this work several times per frame.
                if (ev == null || ev.type != EventType.Repaint)
                {
                    return;
                }

                PhotoMode photo = PhotoMode.Instance;
                // For example, a 720-pixel-high window gives 0.667 and a 2160 one gives 2.0, while
                // a 400 one gives 0.37, which the floor raises to 0.5.
                _s = Math.Max(0.5f, Screen.height / 1080f);
                GUI.color = PhotoModeHelpers.Color(1f, 1f, 1f, 1f);

                // While a photo is being taken nothing is drawn.
                bool holding = photo.PhotoFrame >= 0 && Time.frameCount <= photo.PhotoFrame + 1;

                // A PhotoFrame of 0 or more marks a capture. The overlay stays hidden on that
                // frame and the next, so PhotoFrame 500 hides frames 500 and 501 and drawing
                // resumes at 502. PhotoModeApi.PanelShown uses the same test.
                if (photo.Active && !holding && photo.HintsShown)
                {
                    // The type pattern fails when FocusOnScreen has no value, so the marker
                    // appears only when a screen point exists.
                    if (photo.Effects.Dof && photo.Effects.FocusOnScreen is Vector2 at)
                    {
                        DrawFocusMarker(at);
                    }

                    // Device tracking runs only while the panel is drawn, so input made while the
                    // panel is hidden or closed is not seen.
                    TrackDevice();

                    DrawPanel(photo);
                }

                // The toast ignores Active, so it can appear after photo mode closes. It still
                // waits for _toastFrom and stays hidden during a capture.
                if (!holding && _toast != null &&
                    Time.realtimeSinceStartup < _toastUntil &&
                    Time.frameCount >= _toastFrom)
                {
                    DrawToast(photo);
                }
            }
            catch (Exception e)
            {
                Log.Debug("[Photo mode] overlay: " + e.Message);
            }
        }

        /// <summary>
        /// Last device to be used wins. Sticks count past a small dead zone,
        /// the mouse only when it moves.
        /// </summary>
        private static void TrackDevice()
        {
            Gamepad pad = Gamepad.current;
            if (pad != null)
            {
                // A stick squared magnitude of 0.04 is a length of 0.2, and 0.1 on the D-pad is
                // about 0.32. Triggers are not checked, so pressing only a trigger does not switch
                // the hints to the controller.
                if (pad.leftStick.ReadValue().sqrMagnitude > 0.04f ||
                    pad.rightStick.ReadValue().sqrMagnitude > 0.04f ||
                    pad.buttonSouth.isPressed || pad.buttonEast.isPressed ||
                    pad.buttonNorth.isPressed || pad.buttonWest.isPressed ||
                    pad.dpad.ReadValue().sqrMagnitude > 0.1f ||
                    pad.leftShoulder.isPressed || pad.rightShoulder.isPressed)
                {
                    _usingPad = true;
                    // Controller activity wins outright, even when the keyboard is also in use on
                    // the same frame.
                    return;
                }
            }

            // Switching back is checked only while on the controller. Only keyboard keys or mouse
            // movement count; mouse buttons and the wheel do not.
            if (_usingPad)
            {
                bool keyboard = Keyboard.current?.anyKey.isPressed ?? false;

                // sqrMagnitude > 4, about 2 px.
                bool mouse = Mouse.current is Mouse m &&
                    m.delta.ReadValue().sqrMagnitude > 4f;

                if (keyboard || mouse)
                {
                    _usingPad = false;
                }
            }
        }

        /// <summary>
        /// True when the current gamepad is a DualShock or DualSense.
        /// </summary>
        private static bool PlayStation
        {
            get
            {
                try
                {
                    // With no gamepad the layout is an empty string, which matches neither name,
                    // so the hints use Xbox names.
                    string light = Gamepad.current?.layout ?? "";
                    return light.IndexOf("DualShock", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        light.IndexOf("DualSense", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Four corner brackets where the DoF focus point is.
        /// </summary>
        private static void DrawFocusMarker(Vector2 at)
        {
            // At _s 1 the arms reach 22 px from the point, each side is 9 px long, and the lines
            // are 2 px thick. For a point at (960, 540) this gives left 938, right 980, top 518
            // and bottom 560. The right and bottom values take off t so the outer edges land at
            // 982 and 562.
            float arm = 22f * _s;
            float len = 9f * _s;
            float t = Math.Max(1f, 2f * _s);
            float left = at.x - arm;
            float right = at.x + arm - t;
            float top = at.y - arm;
            float bottom = at.y + arm - t;

            (float x, float y, int dx, int dy)[] corners = {
                (left, top, 1, 1), (right, top, -1, 1),
                (left, bottom, 1, -1), (right, bottom, -1, -1)
            };

            foreach ((float x, float y, int dx, int dy) in corners)
            {
                // On right-hand corners the arm runs leftwards. From right 980 it starts at 980 -
                // 9 + 2 = 973 and ends at 982, flush with the outer edge.
                Fill(dx > 0 ? x : x - len + t, y, len, t, AccentColor, 0.9f); // horizontal arm
                Fill(x, dy > 0 ? y : y - len + t, t, len, AccentColor, 0.9f); // vertical arm
            }

            Fill(at.x - t / 2f, at.y - t / 2f, t, t, AccentColor, 0.9f); // centre dot
        }

        private static void DrawToast(PhotoMode photo)
        {
            float width = 640f * _s;
            float height = 40f * _s;
            float x = (Screen.width - width) / 2f;
            // Above the panel while it's shown.
            float y = Screen.height - (photo.Active && photo.HintsShown ? 228f : 90f) * _s;

            // At 228*_s from the bottom, the 40-high toast ends 188*_s up. That sits 10*_s above
            // the panel, which takes 158 + 20 = 178*_s.
            Fill(x, y, width, height, PanelColor, 0.9f);
            // A thin accent bar marks the toast's left edge, and the text is inset 16*_s on both
            // sides.
            Fill(x, y, 3f * _s, height, AccentColor, 1f);
            Text(x + 16f * _s, y, width - 32f * _s, height, _toast, 13, TextColor, TextAnchor.MiddleCenter);
        }

        private static void DrawPanel(PhotoMode photo)
        {
            // The panel is 1040*_s wide, capped at the screen width less 32 unscaled pixels. At
            // 1280×720 this gives 693 against 1248, so 693.
            float width = Math.Min(Screen.width - 32f, 1040f * _s);
            float height = 158f * _s;
            float x = (Screen.width - width) / 2f;
            float y = Screen.height - height - 20f * _s;
            float pad = 20f * _s;

            Fill(x, y, width, height, PanelColor, 0.92f);
            Fill(x, y, width, 2f * _s, AccentColor, 0.9f);

            Text(x + pad, y + 8f * _s, 300f * _s, 28f * _s, Localizer.Get("PHOTO MODE"), 17, TextColor, TextAnchor.MiddleLeft, serif: true);
            Text(x + 260f * _s, y + 10f * _s, width - 280f * _s, 24f * _s, Status(photo), 11, MutedColor, TextAnchor.MiddleRight);

            // The row set depends on the device last detected by TrackDevice, which runs just
            // before this in OnGUI.
            string[] hints = _usingPad ? PadLines(photo) : KeyLines(photo);

            for (int i = 0; i < hints.Length; i++)
            {
                // Rows sit 26*_s apart from 44*_s down. The fourth row spans 122 to 144, inside
                // the 158 height. The last row, which holds the exit hint, is muted.
                Text(x + pad, y + (44 + i * 26) * _s, width - 2f * pad, 22f * _s, hints[i], 12,
                    i == hints.Length - 1 ? MutedColor : TextColor, TextAnchor.MiddleLeft);
            }
        }

        private static string Status(PhotoMode photo)
        {
            PhotoEffects fx = photo.Effects;
            var parts = new List<string>();

            // A running session takes priority over the time mode. With no host attached the test
            // is false.
            parts.Add(PhotoModeApi.Host?.SessionActive ?? false
                ? Localizer.Get("Time keeps running in a session")
                : photo.Time == TimeMode.Stopped ? Localizer.Get("Time stopped")
                : photo.Time == TimeMode.Slow ? Localizer.Get("Slow motion")
                : Localizer.Get("Time running"));

            parts.Add($"FOV {photo.Fov:0}°");

            // The thresholds match the format rounding. A roll of 0.4 would print "0°" and a
            // brightness of 0.04 would print "+0.0", so both are left out rather than shown as
            // zero.
            if (Math.Abs(photo.Roll) >= 0.5f)
            {
                parts.Add($"{Localizer.Get("Tilt")} {photo.Roll:0}°");
            }

            if (fx.Dof)
            {
                string mode = fx.FocusMode == FocusMode.Auto ? "Auto focus"
                    : fx.FocusMode == FocusMode.Character ? "Character focus"
                    : "Manual focus";

                // The focus mode is picked in English and then localised. Distances under 10 m get
                // two decimals (3.456 gives "3.46") and longer ones get one (12.34 gives "12.3").
                parts.Add($"{Localizer.Get(mode)} {fx.FocusDistance.ToString(fx.FocusDistance < 10f ? "0.00" : "0.0")} m  {fx.CurrentAperture.Name}");
            }

            if (fx.FilterIndex != 0)
            {
                // The filter's name comes from its own English or Chinese field, not from
                // Localizer.
                parts.Add(Localizer.Get("Filter") + ": " + (GameView.Chinese
                    ? fx.Current.Chinese
                    : fx.Current.Name));
            }

            if (Math.Abs(fx.Brightness) >= 0.05f)
            {
                parts.Add($"{Localizer.Get("Brightness")} {fx.Brightness:+0.0;-0.0}");
            }

            if (photo.CharacterHidden)
            {
                parts.Add(Localizer.Get("Character") + ": " + Localizer.Get("hidden"));
            }

            return string.Join("   ·   ", parts);
        }

        /// <summary>
        /// K localises only the action. Key labels such as "Mouse" are localised by the caller
        /// where needed.
        /// </summary>
        private static string K(string key, string what) => key + "  " + Localizer.Get(what);

        /// <summary>
        /// The pose hint, with the held pose's name and moment.
        /// </summary>
        private static string PoseText(PhotoMode photo) => photo.PoseHeld
            ? Localizer.Get("pose") + ": " + photo.PoseName + " " + photo.PoseMoment.ToString("0.00")
            : Localizer.Get("pose");

        private static string WeaponText(PhotoMode photo) =>
            Localizer.Get("weapon") + ": " + photo.WeaponText();

        /// <summary>
        /// The keyboard rows.
        /// </summary>
        private static string[] KeyLines(PhotoMode photo)
        {
            // Esc, the configured open key and the host's back key all leave.
            string family = "Esc";
            string open = PhotoConfig.OpenKey.Value.ToString();
            string host = PhotoModeApi.Host?.BackKey;
            // The host's back key is added only when it is non-null and non-empty, giving for
            // example "Esc / <open key> / <host key>".
            string back = family + " / " + open + (host != null && host.Length > 0 ? " / " + host : "");

            // PoseText and WeaponText go through K's Localizer.Get a second time. Their combined
            // text has no entry, so it comes back unchanged.
            string[] rows = {
                string.Join(Sep, K("WASD", "move"), K(Localizer.Get("Mouse"), "look"), K("Q / E", "down / up"), K("Shift", "faster"), K("Ctrl", "slower")),
                string.Join(Sep, K(Localizer.Get("Wheel"), "zoom"), K("Z / X", "tilt"), K("- / =", "brightness"), K("R", "reset view"), K("Backspace", "reset effects")),
                string.Join(Sep, K("P", "take photo"), K("F", "depth of field"), K("[ / ]", "focus"), K("; / '", "aperture"), K("V", "filter"), K("C", "character"), K("T", "time")),
                string.Join(Sep, K("N", PoseText(photo)), K(", / .", "moment"), K("G", WeaponText(photo)), K("H", "hide this panel"), K(back, "back to your character"))
            };

            return rows;
        }

        /// <summary>
        /// The same rows for the controller the panel follows.
        /// </summary>
        private static string[] PadLines(PhotoMode photo)
        {
            // PlayStation names on a DualShock or DualSense, Xbox names
            // everywhere else.
            bool playStation = PlayStation;
            // PlayStation is read once here, so every label in one call uses the same naming.
            string a = playStation ? "Cross" : "A";
            string b = playStation ? "Circle" : "B";
            string x = playStation ? "Square" : "X";
            string y = playStation ? "Triangle" : "Y";
            string view = playStation ? "Create" : "View";
            string menu = playStation ? "Options" : "Menu";
            string leftShoulder = playStation ? "L1" : "LB";
            string rightShoulder = playStation ? "R1" : "RB";
            string leftTrigger = playStation ? "L2" : "LT";
            string rightTrigger = playStation ? "R2" : "RT";

            string[] rows = {
                string.Join(Sep, K(Localizer.Get("Left stick"), "move"), K(Localizer.Get("Right stick"), "look"), K(leftShoulder + " / " + rightShoulder, "down / up"), K(rightTrigger, "faster"), K(leftTrigger, "slower")),
                string.Join(Sep, K(Localizer.Get("D-pad") + " ↑↓", "zoom"), K(Localizer.Get("D-pad") + " ←→", "tilt"), K(leftTrigger + " + " + Localizer.Get("D-pad") + " ↑↓", "brightness"), K(rightTrigger + " + " + Localizer.Get("D-pad") + " ↑↓", "focus")),
                string.Join(Sep, K(a, "take photo"), K("L3", "depth of field"), K(view + " (" + leftTrigger + " + " + view + ")", "aperture"), K("R3", "filter"), K(x, "character"), K(menu, "time")),
                string.Join(Sep, K(leftTrigger + " + " + Localizer.Get("D-pad") + " ←→", PoseText(photo)), K(rightTrigger + " + " + Localizer.Get("D-pad") + " ←→", "moment"), K(leftTrigger + " + " + x, WeaponText(photo)), K(y, "hide this panel"), K(b + " / " + Localizer.Get("hold") + " " + view, "back to your character"))
            };

            return rows;
        }

        private static void Fill(float x, float y, float w, float h, uint rgb, float a)
        {
            // Zero or negative sizes are skipped, such as a panel width on a very narrow screen.
            if (w <= 0f || h <= 0f)
            {
                return;
            }

            // The cached texture is fetched again once it is no longer alive.
            if (!PhotoModeHelpers.Alive(_white))
            {
                _white = Texture2D.whiteTexture;
            }

            GUI.color = PhotoModeHelpers.Rgb(rgb, a);
            GUI.DrawTexture(PhotoModeHelpers.Rect(x, y, w, h), _white);
            // GUI.color is reset to white so later labels and other GUI drawing aren't tinted by
            // this fill.
            GUI.color = PhotoModeHelpers.Color(1f, 1f, 1f, 1f);
        }

        private static void Text(float x, float y, float w, float h, string text, int size, uint rgb, TextAnchor align, bool serif = false)
        {
            // A quarter larger than the screen scale, never under 8 pt.
            float factor = 1.25f;
            // Size 12 at _s 1 gives 15. At _s 0.5 it gives 7.5, which Math.Round rounds to even as
            // 8. Size 11 at 0.5 gives 7, which the floor raises to 8.
            int pointSize = Math.Max(8, (int)Math.Round(size * _s * factor));
            // A style is built only for a new combination. A change of screen height adds entries
            // for the new point sizes, and old entries are kept.
            var key = (pointSize, rgb, (int)align, serif);

            if (!Styles.TryGetValue(key, out GUIStyle style) || style == null)
            {
                style = new GUIStyle
                {
                    fontSize = pointSize,
                    alignment = align,
                    wordWrap = false,
                    clipping = TextClipping.Clip
                };
                style.normal.textColor = PhotoModeHelpers.Rgb(rgb, 1f);

                if (serif)
                {
                    // SerifFont may return null, in which case the style keeps the default font.
                    style.font = SerifFont();
                }

                Styles[key] = style;
            }

            GUI.Label(PhotoModeHelpers.Rect(x, y, w, h), text, style);
        }

        /// <summary>
        /// The system's Times New Roman at 20 px, for the title. Tried once;
        /// when the system lacks it the result stays null and the label keeps
        /// the default font.
        /// </summary>
        private static Font SerifFont()
        {
            // After one attempt this returns the cached font, or null if the attempt failed.
            if (_serif != null || _serifTried)
            {
                return _serif;
            }

            _serifTried = true;

            try
            {
                _serif = Font.CreateDynamicFontFromOSFont("Times New Roman", 20);
                if (_serif != null)
                {
                    // HideAndDontSave keeps the runtime font out of the scene and out of
                    // UnloadUnusedAssets.
                    _serif.hideFlags = HideFlags.HideAndDontSave;
                }
            }
            catch
            {
            }

            return _serif;
        }

        /// <summary>
        /// Styles by point size, colour, alignment and face.
        /// </summary>
        private static readonly Dictionary<(int, uint, int, bool), GUIStyle> Styles = new Dictionary<(int, uint, int, bool), GUIStyle>();
        /// <summary>
        /// _s is 1 until the first OnGUI call sets it, and every drawing helper reads it.
        /// </summary>
        private static float _s = 1f;
    }
}
