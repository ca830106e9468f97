// Stand-in for Unity's Input System: keyboard, mouse and gamepad controls whose state the host sets
// line by line, committed at the start of each frame so wasPressedThisFrame means what it means in Unity;
// input actions with their enabled state and bindings (bindings resolve to no controls here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public string name { get; internal set; } = "";
        public InputDevice device { get; internal set; }
        public string path => "/" + (device?.layout ?? "") + "/" + name;
        public float EvaluateMagnitude() => MathF.Abs(Now);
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

}

namespace UnityEngine.InputSystem.Controls
{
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
        internal virtual IEnumerable<InputControl> Parts => new InputControl[] { x, y };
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
        internal override IEnumerable<InputControl> Parts => base.Parts.Concat(new InputControl[] { up, down, left, right });
        public new Vector2 ReadValue() => new(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }
}

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
        static int _nextId;
        public int deviceId { get; } = ++_nextId;
        public string layout { get; set; } = "";
        public string displayName => layout;
        /// <summary>
        /// Always true in this stub; in Unity it is true only while the device is in the system's
        /// device list, and false once it is removed.
        /// </summary>
        public bool added => true;

        /// <summary>Marks this device as the owner of the controls among its properties.</summary>
        protected void Own()
        {
            foreach (var p in GetType().GetProperties())
            {
                if (p.GetIndexParameters().Length > 0) continue;
                var v = p.GetValue(this);
                if (v is InputControl c) c.device = this;
                else if (v is Vector2Control v2) foreach (var part in v2.Parts) part.device = this;
            }
        }
    }

    public partial class Keyboard : InputDevice
    {
        readonly Dictionary<Key, KeyControl> _keys = new();
        /// <summary>
        /// Starts with a keyboard already set, and the host may replace it; in Unity the property
        /// is null until a keyboard is added and has no public setter.
        /// </summary>
        public static Keyboard current { get; set; } = new() { layout = "Keyboard" };
        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl(key) { device = this };
        /// <summary>
        /// A fresh control on each read, built from the keys the indexer has created so far: a key
        /// never looked up through this[...] never counts, whereas Unity's anyKey covers every key.
        /// </summary>
        public ButtonControl anyKey => new AnyKey(this);
        public KeyControl shiftKey => this[Key.LeftShift];
        public KeyControl ctrlKey => this[Key.LeftCtrl];
        public KeyControl altKey => this[Key.LeftAlt];
        internal IEnumerable<KeyControl> Keys => _keys.Values;

        sealed class AnyKey : ButtonControl
        {
            public AnyKey(Keyboard k) : base("anyKey")
            {
                // Taken out of the per-frame commit list, so its values stay the ones computed
                // here from the keys' Now and Before.
                All.Remove(this);
                Now = k.Keys.Any(x => x.isPressed) ? 1 : 0;
                Before = k.Keys.Any(x => x.Before >= 0.5f) ? 1 : 0;
            }
        }
    }

    public sealed class Mouse : InputDevice
    {
        /// <summary>
        /// Starts with a mouse already set; Unity's Mouse.current is null until a mouse is added.
        /// </summary>
        public static Mouse current { get; set; } = new() { layout = "Mouse" };
        public Vector2Control delta { get; } = new("delta");
        public Vector2Control scroll { get; } = new("scroll");
        public Vector2Control position { get; } = new("position");
        public ButtonControl leftButton { get; } = new("leftButton");
        public ButtonControl rightButton { get; } = new("rightButton");
        public ButtonControl middleButton { get; } = new("middleButton");
        public ButtonControl forwardButton { get; } = new("forwardButton");
        public ButtonControl backButton { get; } = new("backButton");
        public Mouse() => Own();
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
        public Gamepad() => Own();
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

    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string overrideInteractions { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    /// <summary>Enable and Disable are the game's (patchable) entry points; a map or asset switches its actions directly.</summary>
    public sealed class InputAction : Il2CppSystem.Object
    {
        public InputAction(string name) => this.name = name;
        public string name { get; }
        internal bool On;
        public bool enabled => On;
        public InputActionMap actionMap { get; internal set; }
        public readonly List<InputBinding> Bindings = new();
        public ReadOnlyArray<InputBinding> bindings => new(Bindings.ToArray());
        /// <summary>The controls its bindings resolve to: bindings are not resolved to devices here.</summary>
        public ReadOnlyArray<InputControl> controls => new(Array.Empty<InputControl>());
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Enable() => On = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Disable() => On = false;
    }

    /// <summary>
    /// Unlike Unity, ApplyBindingOverride here is a plain static method (its first parameter has no
    /// this), so it cannot be called as action.ApplyBindingOverride(...).
    /// </summary>
    public static class InputActionRebindingExtensions
    {
        /// <summary>Puts the binding's override path and interactions on the action's binding at that index.</summary>
        public static void ApplyBindingOverride(InputAction action, int bindingIndex, InputBinding overrides)
        {
            var b = action.Bindings[bindingIndex];
            b.overridePath = overrides.overridePath;
            b.overrideInteractions = overrides.overrideInteractions;
            action.Bindings[bindingIndex] = b;
        }
    }

    public sealed class InputActionMap : Il2CppSystem.Object
    {
        public InputActionMap(string name) => this.name = name;
        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public readonly List<InputAction> Actions = new();
        public ReadOnlyArray<InputAction> actions => new(Actions.ToArray());
        public bool enabled => Actions.Any(a => a.On);
        public InputAction AddAction(string name) { var a = new InputAction(name) { actionMap = this }; Actions.Add(a); return a; }
        /// <summary>
        /// Matches the name only, ignoring case; Unity also accepts an action's id here, which
        /// finds nothing in this stub (null, or an ArgumentException when throwIfNotFound is set).
        /// </summary>
        public InputAction FindAction(string name, bool throwIfNotFound = false) =>
            Actions.FirstOrDefault(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase))
            ?? (throwIfNotFound ? throw new ArgumentException($"No action '{name}' in map '{this.name}'") : null);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Enable() { foreach (var a in Actions) a.On = true; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Disable() { foreach (var a in Actions) a.On = false; }
    }

    public sealed class InputActionAsset : ScriptableObject
    {
        public readonly List<InputActionMap> Maps = new();
        public ReadOnlyArray<InputActionMap> actionMaps => new(Maps.ToArray());
        public InputActionMap AddActionMap(string name) { var m = new InputActionMap(name) { asset = this }; Maps.Add(m); return m; }
        public InputActionMap FindActionMap(string name, bool throwIfNotFound = false) =>
            Maps.FirstOrDefault(m => string.Equals(m.name, name, StringComparison.OrdinalIgnoreCase))
            ?? (throwIfNotFound ? throw new ArgumentException($"No action map '{name}' in asset") : null);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Enable() { foreach (var m in Maps) foreach (var a in m.Actions) a.On = true; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Disable() { foreach (var m in Maps) foreach (var a in m.Actions) a.On = false; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>A read-only view of an array.</summary>
    public readonly struct ReadOnlyArray<T> : IEnumerable<T>
    {
        readonly T[] _items;
        public ReadOnlyArray(T[] items) => _items = items ?? Array.Empty<T>();
        public int Count => _items?.Length ?? 0;
        public T this[int i] => _items[i];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.Samples
{
    /// <summary>The Input System sample's on-screen visualizer: a behaviour that draws in OnGUI (nothing here).</summary>
    public class InputVisualizer : MonoBehaviour
    {
        public InputVisualizer() { }
        public InputVisualizer(IntPtr pointer) : base(pointer) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnGUI() { }
    }
}
