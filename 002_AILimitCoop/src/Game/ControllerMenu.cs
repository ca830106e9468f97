using AILimitCoop.UI;
using AILimitCoop.Util;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace AILimitCoop.Game
{
    // Drives the co-op panel from a gamepad: holding View toggles it, the d-pad and
    // left stick move, A and B confirm and go back, and the bumpers change pages or,
    // while spectating with the panel closed, the followed teammate.
    public sealed class ControllerMenu
    {
        readonly CoopRuntime _rt;
        /// <summary>
        /// Holding View for half a second toggles the panel.
        /// </summary>
        readonly PadHold _hold = new PadHold { Seconds = 0.5f };
        readonly PadRepeat _repeat = new PadRepeat();
        PadState _last;
        /// <summary>
        /// Pointer of the input asset already patched. Zero forces another attempt.
        /// </summary>
        nint _mapAsset;

        public ControllerMenu(CoopRuntime rt) { _rt = rt; }

        public static PadState? Simulated;
        static float _simulatedUntil, _simulatedEnd;

        // True after gamepad input, false again once the keyboard or mouse is used.
        public static bool UsingPad { get; private set; }

        public static void Simulate(PadState state, float seconds, float now)
        {
            Simulated = state;
            _simulatedUntil = now + seconds;
            // The simulated state is dropped five seconds after its press is released.
            _simulatedEnd = _simulatedUntil + 5f;
        }

        public void Tick(float now)
        {
            // A simulated press is released once its time is up, then dropped.
            if (Simulated.HasValue && _simulatedUntil > 0f && now >= _simulatedUntil)
            {
                // A released state keeps Simulated set, so the real pad stays ignored until it is
                // dropped and the release is seen as an edge.
                Simulated = new PadState();
                _simulatedUntil = 0f;
            }
            if (Simulated.HasValue && _simulatedEnd > 0f && now >= _simulatedEnd)
            {
                Simulated = null;
                _simulatedEnd = 0f;
            }

            try { EnsureMapTap(); }
            catch (System.Exception e) { MapTapState = "failed: " + e.Message; _mapAsset = System.IntPtr.Zero; }

            var s = Simulated ?? Read();
            // Buttons act only on the press edge, comparing against the previous tick.
            var old = _last;
            _last = s;

            // A simulated state counts as pad use only while something in it is pressed.
            if (Simulated.HasValue ? Any(s) : PadTouched())
                UsingPad = true;
            else if (UsingPad && KeyboardOrMouseUsed())
                UsingPad = false;

            // Holding View toggles the panel, or leaves photo mode while it is open.
            if (_hold.Update(s.View && !PhotoBridge.ViewUsed, now) && !_rt.UI.ChatOpen)
            {
                if (PhotoBridge.Active) PhotoBridge.Exit("menu button");
                else { _rt.MenuVisible = !_rt.MenuVisible; _rt.UI.PadUsed(); }
                // The tick that toggles the panel does nothing else.
                return;
            }

            // While photo mode is open the pad does nothing else here.
            if (PhotoBridge.Active) { _repeat.Step(0, 0, now); return; }

            // With the panel closed the bumpers change the followed teammate. With it open they
            // change the page instead.
            if (!_rt.MenuVisible && _rt.Life.IsSpectating)
            {
                // While spectating, the bumpers change the followed teammate.
                if (s.RB && !old.RB) _rt.Life.CycleTarget(false);
                if (s.LB && !old.LB) _rt.Life.CycleTarget(true);
            }

            // Zero input still goes to the repeater, so a direction held before the panel opens
            // starts fresh.
            if (!_rt.MenuVisible || _rt.UI.ChatOpen) { _repeat.Step(0, 0, now); return; }

            (int dx, int dy) = _repeat.Step(
                (s.Right ? 1 : 0) - (s.Left ? 1 : 0),
                (s.Down ? 1 : 0) - (s.Up ? 1 : 0), now);
            if (dx != 0 || dy != 0) _rt.UI.PadMove(dx, dy);
            if (s.A && !old.A) _rt.UI.PadPress();
            if (s.B && !old.B) _rt.UI.PadBack();

            // The bumpers change the panel's page.
            if (s.LB && !old.LB) _rt.UI.PadPage(-1);
            if (s.RB && !old.RB) _rt.UI.PadPage(1);
        }

        static PadState Read()
        {
            var g = Gamepad.current;
            if (g == null) return new PadState();
            // A stick deflection past 0.55 on either axis acts as the matching d-pad direction.
            float x = g.leftStick.x.ReadValue(), y = g.leftStick.y.ReadValue();
            return new PadState
            {
                // View is the select button.
                View = g.selectButton.isPressed,
                A = g.buttonSouth.isPressed, B = g.buttonEast.isPressed,
                LB = g.leftShoulder.isPressed, RB = g.rightShoulder.isPressed,
                Up = g.dpad.up.isPressed || y > 0.55f, Down = g.dpad.down.isPressed || y < -0.55f,
                Left = g.dpad.left.isPressed || x < -0.55f, Right = g.dpad.right.isPressed || x > 0.55f
            };
        }

        static bool Any(PadState s) => s.View || s.A || s.B || s.LB || s.RB ||
                                         s.Up || s.Down || s.Left || s.Right;

        /// Any button, trigger or stick deflection on the current gamepad.
        static bool PadTouched()
        {
            var g = Gamepad.current;
            if (g == null) return false;
            if (Any(Read())) return true;
            return g.buttonNorth.isPressed || g.buttonWest.isPressed ||
                   g.startButton.isPressed || g.leftStickButton.isPressed ||
                   g.rightStickButton.isPressed ||
                   g.leftTrigger.ReadValue() > 0.5f || g.rightTrigger.ReadValue() > 0.5f ||
                   System.Math.Abs(g.rightStick.x.ReadValue()) > 0.5f ||
                   System.Math.Abs(g.rightStick.y.ReadValue()) > 0.5f;
        }

        /// A key, a mouse button, or mouse motion of more than a few pixels.
        static bool KeyboardOrMouseUsed()
        {
            var kb = Keyboard.current;
            if (kb != null && kb.anyKey.isPressed) return true;
            var m = Mouse.current;
            if (m == null) return false;
            if (m.leftButton.isPressed || m.rightButton.isPressed) return true;
            var d = m.delta.ReadValue();
            // Motion is summed across both axes. For example, a delta of (4, 3) gives 7, which
            // counts as mouse use.
            return System.Math.Abs(d.x) + System.Math.Abs(d.y) > 6f;
        }

        /// True when the current pad's layout is a PlayStation one.
        public static bool PlayStationNames =>
            (Gamepad.current?.layout ?? "").Contains("Dual");

        public struct PadState
        {
            public bool View, A, B, LB, RB, Up, Down, Left, Right;
        }

        /// Makes the game's Map action on the select button a tap, so that holding
        /// the button is left to this panel. Done once per input asset.
        void EnsureMapTap()
        {
            var asset = InputManager.Instance?._inputCodeGen?.asset;
            // An unchanged asset is already patched. A new asset pointer gets patched again.
            if (asset == null || asset.Pointer == _mapAsset) return;

            // Stored before the lookup, so an asset without a Map action isn't searched again
            // every tick.
            _mapAsset = asset.Pointer;

            var action = asset.FindActionMap("GamePadPlayerInput", false)?.FindAction("Map", false);
            if (action == null) { MapTapState = "no Map action"; return; }

            int n = 0;
            for (int i = 0; i < action.bindings.Count; i++)
            {
                var b = action.bindings[i];
                // The effective path, which includes overrides, is checked first. Any binding
                // ending in "/select" matches, ignoring case.
                var path = (b.effectivePath ?? b.path ?? "")
                    .EndsWith("/select", System.StringComparison.OrdinalIgnoreCase);
                if (!path) continue;
                // A 0.45 s tap fails once the button is held past 0.45 s, so the 0.5 s hold that
                // toggles the panel doesn't also trigger Map. The invariant culture keeps the
                // decimal point a "." in every locale.
                b.overrideInteractions =
                    $"tap(duration={0.45f.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
                InputActionRebindingExtensions.ApplyBindingOverride(action, i, b);
                n++;
            }
            MapTapState = n > 0 ? $"tap on {n} binding(s)" : "no select binding";
            Log.Info("[Controller menu] map: " + MapTapState);
        }

        public static string Describe()
        {
            var g = Gamepad.current;
            return $"pad={(g == null ? "none" : g.layout)} simulated={Simulated.HasValue} " +
                   $"map={MapTapState}";
        }

        public static string MapTapState = "not yet";
    }
}
