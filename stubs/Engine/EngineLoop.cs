// Stand-in for Unity's player loop, driven by the host example: one call runs one frame. The IMGUI
// passes are Unity's: for each mouse button, key and typed character of the frame a layout pass and an
// event pass, then a layout pass and the repaint.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine.StandIn
{
    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 60f;
        /// <summary>Raised after each frame, once its screenshots are written.</summary>
        public static event System.Action FrameEnded;
        /// <summary>Anything the host wants called each frame before the behaviours' Update.</summary>
        public static readonly List<System.Action> BeforeUpdate = new();
        /// <summary>The game's own OnGUI callers (components the plugins may patch), run before the behaviours'.</summary>
        public static readonly List<System.Action> GameGui = new();

        static readonly Dictionary<(System.Type, string), MethodInfo> Methods = new();
        static readonly Queue<char> Typed = new();

        /// <summary>Characters typed on the keyboard: each reaches IMGUI as a key-down event carrying it, next frame.</summary>
        public static void Type(string text) { foreach (var c in text ?? "") Typed.Enqueue(c); }

        static MethodInfo Find(System.Type t, string name)
        {
            if (Methods.TryGetValue((t, name), out var m)) return m;
            for (var x = t; x != null && x != typeof(MonoBehaviour) && m == null; x = x.BaseType)
                m = x.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
            return Methods[(t, name)] = m;
        }

        static void Call(IEnumerable<MonoBehaviour> behaviours, string name)
        {
            foreach (var b in behaviours)
            {
                if (!b.isActiveAndEnabled) continue;
                var m = Find(b.GetType(), name);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine($"[Engine] {b.GetType().Name}.{name}: {e.InnerException}"); }
            }
        }

        static void Gui(Event e)
        {
            Event.current = e;
            GUI.BeginPass();
            foreach (var g in GameGui.ToList()) g();
            Call(Object.FindObjectsOfType<MonoBehaviour>(), "OnGUI");
        }

        /// <summary>This frame's mouse buttons, keys (key-only events) and typed characters (character-only events).</summary>
        static IEnumerable<Event> InputEvents()
        {
            var m = Mouse.current;
            var buttons = new[] { m.leftButton, m.rightButton, m.middleButton, m.backButton, m.forwardButton };
            for (var i = 0; i < buttons.Length; i++)
            {
                if (buttons[i].wasPressedThisFrame) yield return new Event { type = EventType.MouseDown, button = i };
                if (buttons[i].wasReleasedThisFrame) yield return new Event { type = EventType.MouseUp, button = i };
            }
            var scroll = m.scroll.ReadValue();
            if (scroll != Vector2.zero) yield return new Event { type = EventType.ScrollWheel, delta = new Vector2(scroll.x, -scroll.y) };
            foreach (var k in Keyboard.current.Keys.ToList())
            {
                if (k.wasPressedThisFrame) yield return new Event { type = EventType.KeyDown, keyCode = (KeyCode)LegacyKeys.CodeOf(k.keyCode) };
                if (k.wasReleasedThisFrame) yield return new Event { type = EventType.KeyUp, keyCode = (KeyCode)LegacyKeys.CodeOf(k.keyCode) };
            }
            while (Typed.Count > 0) yield return new Event { type = EventType.KeyDown, character = Typed.Dequeue() };
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.realtimeSinceStartup += FrameSeconds;
            Time.time += FrameSeconds * Time.timeScale;
            UnityEngine.InputSystem.InputSystem.BeginFrame();
            foreach (var a in BeforeUpdate.ToList()) a();
            var live = Object.FindObjectsOfType<MonoBehaviour>();
            Call(live, "Update");
            Call(live, "LateUpdate");
            Canvas.RaiseWillRenderCanvases();
            var mouse = Mouse.current.position.ReadValue();
            foreach (var e in InputEvents().ToList())
            {
                e.ScreenMouse = mouse;
                Gui(new Event { type = EventType.Layout, ScreenMouse = mouse });
                Gui(e);
            }
            Gui(new Event { type = EventType.Layout, ScreenMouse = mouse });
            GUI.Drawn.Clear();
            Gui(new Event { type = EventType.Repaint, ScreenMouse = mouse });
            Event.current = null;
            ScreenCapture.WritePending();
            FrameEnded?.Invoke();
        }
    }
}
