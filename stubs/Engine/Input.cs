// Stand-in for Unity's Input System: keyboard, mouse and gamepad controls whose state the host sets
// line by line, committed at the start of each frame so wasPressedThisFrame means what it means in Unity;
// input actions with their enabled state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem.Controls
{
    public class InputControl
    {
        public string name { get; internal set; } = "";
        internal float Pending, Now, Before;
        internal static readonly List<InputControl> All = new();
        internal InputControl(string name) { this.name = name; All.Add(this); }
        readonly Queue<float> _upcoming = new();
        /// <summary>The host's value from the next frame on.</summary>
        public void Set(float value) { _upcoming.Clear(); Pending = value; }
        /// <summary>Values for the frames to come, one a frame, after what is already queued.</summary>
        public void Then(params float[] values) { foreach (var v in values) _upcoming.Enqueue(v); }
        /// <summary>Down for one frame, then up; after a release first if it would still be down.</summary>
        public void Press()
        {
            if ((_upcoming.Count > 0 ? _upcoming.Last() : Pending) >= 0.5f) Then(0);
            Then(1, 0);
        }
        internal void Commit()
        {
            Before = Now;
            if (_upcoming.Count > 0) Pending = _upcoming.Dequeue();
            Now = Pending;
        }
    }

    public class AxisControl : InputControl
    {
        internal AxisControl(string name) : base(name) { }
        public float ReadValue() => Now;
    }

    public class ButtonControl : AxisControl
    {
        internal ButtonControl(string name) : base(name) { }
        public bool isPressed => Now >= 0.5f;
        public bool wasPressedThisFrame => Now >= 0.5f && Before < 0.5f;
        public bool wasReleasedThisFrame => Now < 0.5f && Before >= 0.5f;
    }

    public sealed class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key) : base(key.ToString()) => keyCode = key;
    }

    public class Vector2Control
    {
        public AxisControl x { get; }
        public AxisControl y { get; }
        internal Vector2Control(string name) { x = new AxisControl(name + "/x"); y = new AxisControl(name + "/y"); }
        public Vector2 ReadValue() => new(x.ReadValue(), y.ReadValue());
    }

    public sealed class StickControl : Vector2Control
    {
        internal StickControl(string name) : base(name) { }
    }

    public sealed class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new("up");
        public ButtonControl down { get; } = new("down");
        public ButtonControl left { get; } = new("left");
        public ButtonControl right { get; } = new("right");
        internal DpadControl() : base("dpad") { }
        public new Vector2 ReadValue() => new(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class InputDevice
    {
        public string layout { get; set; } = "";
        public string displayName => layout;
        public bool added => true;
    }

    public partial class Keyboard : InputDevice
    {
        readonly Dictionary<Key, KeyControl> _keys = new();
        public static Keyboard current { get; set; } = new() { layout = "Keyboard" };
        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl(key);
        public ButtonControl anyKey => new AnyKey(this);
        public KeyControl shiftKey => this[Key.LeftShift];
        public KeyControl ctrlKey => this[Key.LeftCtrl];
        public KeyControl altKey => this[Key.LeftAlt];
        internal IEnumerable<KeyControl> Keys => _keys.Values;

        sealed class AnyKey : ButtonControl
        {
            public AnyKey(Keyboard k) : base("anyKey")
            {
                All.Remove(this);
                Now = k.Keys.Any(x => x.isPressed) ? 1 : 0;
                Before = k.Keys.Any(x => x.Before >= 0.5f) ? 1 : 0;
            }
        }
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; set; } = new() { layout = "Mouse" };
        public Vector2Control delta { get; } = new("delta");
        public Vector2Control scroll { get; } = new("scroll");
        public Vector2Control position { get; } = new("position");
        public ButtonControl leftButton { get; } = new("leftButton");
        public ButtonControl rightButton { get; } = new("rightButton");
        public ButtonControl middleButton { get; } = new("middleButton");
        public ButtonControl forwardButton { get; } = new("forwardButton");
        public ButtonControl backButton { get; } = new("backButton");
    }

    public sealed class Gamepad : InputDevice
    {
        /// <summary>Null until the host connects a pad.</summary>
        public static Gamepad current { get; set; }
        public ButtonControl buttonSouth { get; } = new("buttonSouth");
        public ButtonControl buttonEast { get; } = new("buttonEast");
        public ButtonControl buttonNorth { get; } = new("buttonNorth");
        public ButtonControl buttonWest { get; } = new("buttonWest");
        public ButtonControl aButton => buttonSouth;
        public ButtonControl bButton => buttonEast;
        public ButtonControl yButton => buttonNorth;
        public ButtonControl xButton => buttonWest;
        public ButtonControl leftShoulder { get; } = new("leftShoulder");
        public ButtonControl rightShoulder { get; } = new("rightShoulder");
        public ButtonControl leftTrigger { get; } = new("leftTrigger");
        public ButtonControl rightTrigger { get; } = new("rightTrigger");
        public ButtonControl leftStickButton { get; } = new("leftStickButton");
        public ButtonControl rightStickButton { get; } = new("rightStickButton");
        public ButtonControl selectButton { get; } = new("selectButton");
        public ButtonControl startButton { get; } = new("startButton");
        public StickControl leftStick { get; } = new("leftStick");
        public StickControl rightStick { get; } = new("rightStick");
        public DpadControl dpad { get; } = new();
    }

    public sealed class InputSettings
    {
        public enum UpdateMode { ProcessEventsInDynamicUpdate = 1, ProcessEventsInFixedUpdate = 2, ProcessEventsManually = 3 }
        public UpdateMode updateMode { get; set; } = UpdateMode.ProcessEventsInDynamicUpdate;
    }

    public static class InputSystem
    {
        public static InputSettings settings { get; set; } = new();
        /// <summary>Called by the player loop at the start of each frame, after the input is committed.</summary>
        public static Il2CppSystem.Action onBeforeUpdate { get; set; }
        internal static void BeginFrame()
        {
            foreach (var c in InputControl.All) c.Commit();
            onBeforeUpdate?.Invoke();
        }
    }

    public sealed class InputAction : Il2CppSystem.Object
    {
        public InputAction(string name) => this.name = name;
        public string name { get; }
        public bool enabled { get; private set; }
        public InputActionMap actionMap { get; internal set; }
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public sealed class InputActionMap : Il2CppSystem.Object
    {
        public InputActionMap(string name) => this.name = name;
        public string name { get; }
        public readonly List<InputAction> Actions = new();
        public Il2CppSystem.Collections.Generic.List<InputAction> actions => new(Actions);
        public bool enabled => Actions.Any(a => a.enabled);
        public InputAction AddAction(string name) { var a = new InputAction(name) { actionMap = this }; Actions.Add(a); return a; }
        public void Enable() { foreach (var a in Actions) a.Enable(); }
        public void Disable() { foreach (var a in Actions) a.Disable(); }
    }

    public sealed class InputActionAsset : ScriptableObject
    {
        public readonly List<InputActionMap> Maps = new();
        public Il2CppSystem.Collections.Generic.List<InputActionMap> actionMaps => new(Maps);
        public InputActionMap AddActionMap(string name) { var m = new InputActionMap(name); Maps.Add(m); return m; }
        public void Enable() { foreach (var m in Maps) m.Enable(); }
        public void Disable() { foreach (var m in Maps) m.Disable(); }
    }
}
