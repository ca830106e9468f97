/*
 * Creates a persistent GameObject whose one component draws the coop overlay through a Harmony
 * prefix on that component type's OnGUI. TryCreate walks the candidate types in order, patching
 * OnGUI and the lifecycle methods it can, then adds the component. On any failure it removes its
 * patches and the object and moves on to the next type. The patches apply to every instance of the
 * type, so both prefixes compare the instance pointer with the host's, and other instances keep
 * their native behaviour.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using AILimitCoop.Util;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace AILimitCoop.Game;

/// <summary>
/// Hosts the in-game overlay on its own GameObject, using the first candidate
/// component type whose OnGUI can be hooked. The host component only draws;
/// its other lifecycle messages are suppressed.
/// </summary>
public static partial class OverlayHost
{
    // Host component types, tried in order.
    private static IEnumerable<(string name, Type cls)> Candidates()
    {
        // The first type that passes every step becomes the host, and later types are never
        // patched.
        yield return ("SECTR_StartLoader", typeof(SECTR_StartLoader));
        yield return ("SECTR_LoadingDoor", typeof(SECTR_LoadingDoor));
        yield return ("InputVisualizer", typeof(UnityEngine.InputSystem.Samples.InputVisualizer));
    }

    public static string HostTypeName { get; private set; } = "";
    public static UnityEngine.GameObject Root { get; private set; }
    public static IntPtr ComponentPtr { get; private set; }
    /// <summary>
    /// One Harmony instance under a fixed id, which the failure path passes to Unpatch so that only
    /// this class's prefixes are removed.
    /// </summary>
    private static readonly HarmonyLib.Harmony _harmony = new("com.ailimit.coop.overlay");

    // The native per-frame lifecycle of a MonoBehaviour type, minus OnGUI:
    // the host must draw, nothing else may.
    private static readonly string[] SuppressedMessages =
        { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "FixedUpdate", "OnDisable", "OnDestroy" };
    /// <summary>
    /// Raised only while the host component is being created, and reset on both success and
    /// failure.
    /// </summary>
    private static bool _creating;

    public static bool IsAlive => Root != null && Il2CppUtil.Alive(Root);

    public static bool TryCreate()
    {
        foreach (var (name, cls) in Candidates())
        {
            var onGui = cls.GetMethod("OnGUI",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (onGui == null)
            {
                Log.Debug($"[Overlay] {name} has no OnGUI");
                continue;
            }
            // A type whose OnGUI fails the native-hook check is skipped entirely, while an unsafe
            // lifecycle method below is just left unsuppressed.
            if (Hooks.IsUnsafeNativeTarget(onGui, $"{name}.OnGUI", out var guard))
            {
                Log.Warn($"[Overlay] {name}.OnGUI cannot be hooked: {guard}");
                continue;
            }

            // Records each method patched for this candidate so that a failure undoes exactly
            // those.
            var patched = new List<MethodBase>();
            try
            {
                _harmony.Patch(onGui, prefix: new HarmonyMethod(typeof(OverlayHost), nameof(OnGuiPrefix)));
                patched.Add(onGui);

                // Suppress the host type's own lifecycle messages so that only
                // OnGUI runs on the host.
                foreach (var msg in SuppressedMessages)
                {
                    var m = cls.GetMethod(msg,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (m == null) continue;
                    if (Hooks.IsUnsafeNativeTarget(m, $"{name}.{msg}", out var guarded))
                    {
                        Log.Debug($"[Overlay] not suppressing {name}.{msg}: {guarded}");
                        continue;
                    }
                    _harmony.Patch(m, prefix: new HarmonyMethod(
                        typeof(OverlayHost), nameof(SuppressPrefix)));
                    patched.Add(m);
                }

                // Patches go in before AddComponent, so lifecycle calls the component receives
                // while being added are already suppressed.
                _creating = true;
                Root = new UnityEngine.GameObject("AILimitCoop_Host");
                // DontDestroyOnLoad keeps the host alive across scene loads.
                UnityEngine.GameObject.DontDestroyOnLoad(Root);

                var cppType = Il2CppType.From(cls);
                var comp = Root.AddComponent(cppType);
                // A null component is turned into an exception so that the shared failure path
                // cleans up.
                if (comp == null) throw new InvalidOperationException("AddComponent returned null (script class not registered?)");
                ComponentPtr = comp.Pointer;
                HostTypeName = name;
                _creating = false;
                Log.Info($"[Overlay] host created using {name} ({patched.Count} hooks)");
                return true;
            }
            catch (Exception ex)
            {
                _creating = false;
                Log.Warn($"[Overlay] {name} failed: {ex.GetType().Name}: {ex.Message}");
                // Each unpatch and the destroy are guarded separately, so one failure does not
                // stop the rest of the cleanup.
                foreach (var method in patched)
                    try { _harmony.Unpatch(method, HarmonyLib.HarmonyPatchType.Prefix, _harmony.Id); } catch { }
                try { if (Root != null) UnityEngine.Object.Destroy(Root); } catch { }
                Root = null;
                ComponentPtr = IntPtr.Zero;
            }
        }

        Log.Error("[Overlay] no usable host component type; the in-game menu is unavailable (hotkeys still work).");
        return false;
    }

    // --- Harmony callbacks ----

    private static bool OnGuiPrefix(Il2CppObjectBase __instance)
    {
        if (!IsHost(__instance.Pointer))
            return true; // foreign instance of a sibling type: run native code

        // With no runtime nothing is drawn, but the host's native OnGUI is still skipped.
        CoopRuntime.Instance?.OnGUI();
        return false; // draw exactly once, on our own host
    }

    /// <summary>
    /// Returns false only for the host, which skips the suppressed method there; other instances of
    /// the type run it natively.
    /// </summary>
    private static bool SuppressPrefix(Il2CppObjectBase __instance)
        => !IsHost(__instance.Pointer);
}
