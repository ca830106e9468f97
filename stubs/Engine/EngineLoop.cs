// Stand-in for Unity's player loop, driven by the host example: one call runs one frame.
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
            GUI.Drawn.Clear();
            foreach (var type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type, mousePosition = Mouse.current.position.ReadValue() };
                foreach (var g in GameGui.ToList()) g();
                Call(Object.FindObjectsOfType<MonoBehaviour>(), "OnGUI");
            }
            Event.current = null;
            ScreenCapture.WritePending();
            FrameEnded?.Invoke();
        }
    }
}
