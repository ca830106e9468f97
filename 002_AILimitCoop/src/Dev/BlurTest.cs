/*
 * A text command for testing rendering, mostly motion blur and motion vectors. It splits an
 * argument string and toggles camera and volume settings (motion blur, anti-aliasing, FSR, DLSS, a
 * full-screen debug view) or per-character settings (cloth, renderer motion vectors, skinned
 * renderers, forced LOD). Run picks the helper from the first word, and every helper appends its
 * result to one shared StringBuilder that becomes the reply. Volume helpers walk Profiles().
 * Character helpers walk the ghosts from the CoopRuntime, and through Roots also the local player.
 * Motion blur values are kept in a static dictionary between calls, so a later "mb on" can undo an
 * earlier "mb off".
 */
using AILimitCoop.Game;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Dev;

internal static class BlurTest
{
    public static string Run(string arg, CoopRuntime rt)
    {
        // A null argument is treated as empty, and repeated spaces produce no empty words. For
        // example "mb  off" splits into ["mb", "off"], while "" gives a zero-length array, so only
        // Describe runs.
        var a = (arg ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var sb = new System.Text.StringBuilder();
        try
        {
            // These are separate ifs, but the first word can match at most one of them. Any second
            // word other than "off" counts as on, so "mb no" restores blur.
            if (a.Length >= 2 && a[0] == "mb") SetMotionBlur(a[1] != "off", sb);
            if (a.Length >= 2 && a[0] == "aa") SetAntialiasing(a[1], sb);
            if (a.Length >= 2 && a[0] == "cloth") SetCloth(rt, a[1] != "off", sb);
            if (a.Length >= 2 && a[0] == "mv") SetMotionVectors(rt, a[1], sb);
            if (a.Length >= 2 && a[0] == "fsr") SetFsr(a[1] != "off", sb);
            // int.Parse throws on a non-numeric level. Control then jumps to the catch below, so
            // the reply is only " error ..." and Describe is skipped.
            if (a.Length >= 2 && a[0] == "lod") ForceLod(rt, int.Parse(a[1]), sb);
            // DLSS is set without appending anything, and nothing happens at all when there is no
            // HD camera; the summary from Describe shows the resulting flag.
            if (a.Length >= 2 && a[0] == "dlss") { var cam = Camera(); if (cam != null) cam.allowDeepLearningSuperSampling = a[1] != "off"; }
            if (a.Length >= 2 && a[0] == "view") SetDebugView(a[1], sb);
            if (a.Length >= 2 && a[0] == "skin") SetSkin(rt, a[1], sb);
            // These commands hand over the whole split array and return that test's reply in place
            // of this one, so Describe does not run.
            if (a.Length >= 1 && (a[0] == "mvdiag" || a[0] == "mvfix")) return MotionVectorTest.Run(a, rt);
            if (a.Length >= 1 && a[0] == "lods") { DescribeLods(rt, sb); return sb.ToString(); }
            if (a.Length >= 1 && a[0] == "clothcull") { ClothCulling(rt, a.Length > 1 ? a[1] : "", sb); return sb.ToString(); }
            // This runs after any setter above and for an empty or unknown command, so a setter's
            // sentence is followed by the full state summary.
            Describe(rt, sb);
        }
        catch (Exception e) { sb.Append(" error " + e.Message); }
        // The reply holds whatever was appended before an exception, plus the error text.
        return sb.ToString();
    }

    /// <summary>
    /// Each volume may yield two profiles, its shared one and, when it has one, its instantiated
    /// copy. HasInstantiatedProfile is checked first because reading Volume.profile without an
    /// instance would create one. A profile shared by several volumes is yielded once per volume,
    /// so component counts can include repeats. FindObjectsOfType only sees active volumes.
    /// </summary>
    private static IEnumerable<UnityEngine.Rendering.VolumeProfile> Profiles()
    {
        foreach (var v in UnityEngine.Object.FindObjectsOfType<UnityEngine.Rendering.Volume>())
        {
            if (v == null) continue;
            if (v.sharedProfile != null) yield return v.sharedProfile;
            if (v.HasInstantiatedProfile() && v.profile != null) yield return v.profile;
        }
    }

    /// <summary>
    /// The key is the native pointer of a MotionBlur component, and the value is its intensity
    /// override flag and value from before the first "off". Entries are added by "mb off" and
    /// dropped by "mb on".
    /// </summary>
    private static readonly Dictionary<nint, (bool over, float val)> _blur = new();

    /// <summary>
    /// Turns the motion blur off on every profile, remembering what each one had, and
    /// restores those settings when it is turned back on.
    /// </summary>
    private static void SetMotionBlur(bool on, System.Text.StringBuilder sb)
    {
        var n = 0;
        foreach (var profile in Profiles())
        {
            foreach (var comp in profile.components)
            {
                if (comp == null) continue;
                var blur = comp.TryCast<UnityEngine.Rendering.HighDefinition.MotionBlur>();
                if (blur == null) continue;
                if (!on)
                {
                    // Only the first "off" records a component, so a second "mb off" does not
                    // overwrite the true original with the 0 written here.
                    if (!_blur.ContainsKey(blur.Pointer))
                        _blur[blur.Pointer] = (blur.intensity.overrideState, blur.intensity.value);
                    blur.intensity.value = 0f;
                    // Setting the override flag makes the 0 take part in volume blending; without
                    // it the parameter would not override.
                    blur.intensity.overrideState = true;
                }
                else if (_blur.TryGetValue(blur.Pointer, out var was))
                {
                    blur.intensity.value = was.val;
                    blur.intensity.overrideState = was.over;
                }
                // n counts every MotionBlur found, including those that "on" had nothing
                // remembered for and so left unchanged.
                n++;
            }
        }
        // After a restore the dictionary is emptied, so the next "off" captures fresh values. A
        // component not reached here, for example on a volume that became inactive, loses its
        // remembered value.
        if (on) _blur.Clear();
        sb.Append($"motion blur {(on ? "restored" : "off")} on {n} components. ");
    }

    private static void SetAntialiasing(string mode, System.Text.StringBuilder sb)
    {
        var c = Camera();
        if (c == null) { sb.Append("no HD camera. "); return; }
        // Any mode other than none, fxaa or smaa, including a typo, selects temporal
        // anti-aliasing.
        c.antialiasing = mode switch
        {
            "none" => UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.AntialiasingMode.None,
            "fxaa" => UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing,
            "smaa" => UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing,
            _ => UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.AntialiasingMode.TemporalAntialiasing,
        };
        sb.Append($"anti-aliasing set to {c.antialiasing}. ");
    }

    /// <summary>
    /// Turns the ghosts' cloth components on or off.
    /// </summary>
    private static void SetCloth(CoopRuntime rt, bool on, System.Text.StringBuilder sb)
    {
        var n = 0;
        foreach (var g in rt.Ghosts.All)
        {
            if (g?.Root == null) continue;
            // Passing true includes cloths on inactive children, so hidden parts of a ghost are
            // switched as well.
            foreach (var cloth in Il2CppUtil.Each(g.Root.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true)))
                if (cloth != null) { cloth.enabled = on; n++; }
        }
        sb.Append($"ghost cloth {(on ? "on" : "off")} ({n}). ");
    }

    /// <summary>
    /// Sets how the ghosts' renderers generate motion vectors.
    /// </summary>
    private static void SetMotionVectors(CoopRuntime rt, string mode, System.Text.StringBuilder sb)
    {
        // Any mode other than "camera" or "none" selects per-object motion vectors.
        var g2 = mode switch
        {
            "camera" => UnityEngine.MotionVectorGenerationMode.Camera,
            "none" => UnityEngine.MotionVectorGenerationMode.ForceNoMotion,
            _ => UnityEngine.MotionVectorGenerationMode.Object,
        };
        var n = 0;
        foreach (var g in rt.Ghosts.All)
        {
            if (g?.Root == null) continue;
            // Every renderer under each ghost root is changed, inactive ones included; n counts
            // renderers, not ghosts.
            foreach (var r in Il2CppUtil.Each(g.Root.GetComponentsInChildren<UnityEngine.Renderer>(true)))
                if (r != null) { r.motionVectorGenerationMode = g2; n++; }
        }
        sb.Append($"ghost motion vectors {g2} on {n} renderers. ");
    }

    /// <summary>
    /// Switches every FSR volume component on or off.
    /// </summary>
    private static void SetFsr(bool on, System.Text.StringBuilder sb)
    {
        var n = 0;
        foreach (var profile in Profiles())
        {
            foreach (var comp in profile.components)
            {
                if (comp == null) continue;
                // FSR components are found by type name prefix, ignoring case, because no concrete
                // type is referenced. Setting active switches the component within its profile.
                var name = comp.GetIl2CppType().Name;
                if (!name.StartsWith("FSR", StringComparison.OrdinalIgnoreCase)) continue;
                comp.active = on;
                n++;
            }
        }
        sb.Append($"FSR components {(on ? "on" : "off")} ({n}). ");
    }

    /// <summary>
    /// Forces a LOD level on every LODGroup of the local player and the ghosts.
    /// </summary>
    private static void ForceLod(CoopRuntime rt, int level, System.Text.StringBuilder sb)
    {
        var n = 0;
        // The level goes straight to LODGroup.ForceLOD, where a negative value such as -1 hands
        // selection back to Unity.
        foreach (var root in Roots(rt))
        {
            foreach (var lg in Il2CppUtil.Each(root.GetComponentsInChildren<UnityEngine.LODGroup>(true)))
                if (lg != null) { lg.ForceLOD(level); n++; }
        }
        sb.Append($"forced LOD {level} on {n} groups. ");
    }

    /// <summary>
    /// The local player comes first, then each ghost that still has a root; a missing local player
    /// is simply skipped.
    /// </summary>
    private static IEnumerable<UnityEngine.GameObject> Roots(CoopRuntime rt)
    {
        var me = GameState.LocalPlayer;
        if (me != null) yield return me.gameObject;
        foreach (var g in rt.Ghosts.All)
            if (g?.Root != null) yield return g.Root;
    }

    /// <summary>
    /// Produces one compact renderer entry. "on" requires the renderer to be enabled and its object
    /// active in the hierarchy. Skinned renderers show "skin" and their skinned motion vector flag;
    /// others show their type name.
    /// </summary>
    private static string R(UnityEngine.Renderer r)
    {
        if (r == null) return "null";
        var sk = r.TryCast<UnityEngine.SkinnedMeshRenderer>();
        return $"{r.name}({(sk != null?"skin":r.GetIl2CppType().Name)} on={r.enabled && r.gameObject.activeInHierarchy} vis={r.isVisible} mv={r.motionVectorGenerationMode}" +
               (sk != null ? $" skinMV={sk.skinnedMotionVectors}" : "") + ")";
    }

    /// <summary>
    /// Lists every LODGroup of the local player and the ghosts, with their levels,
    /// and every renderer that is currently visible.
    /// </summary>
    private static void DescribeLods(CoopRuntime rt, System.Text.StringBuilder sb)
    {
        // Without a game camera the distance is reported as -1.
        var cam = PingMarkers.GameCamera();
        foreach (var root in Roots(rt))
        {
            // distance they are from the camera decides which level they are on
            var d = cam == null ? -1f : Vector3.Distance(cam.transform.position, root.transform.position);
            sb.Append($"\n[{root.name}] {d:F1} m from camera");
            foreach (var lg in Il2CppUtil.Each(root.GetComponentsInChildren<UnityEngine.LODGroup>(true)))
            {
                if (lg == null) continue;
                sb.Append($"\n  LODGroup {lg.name} on={lg.enabled && lg.gameObject.activeInHierarchy} " +
                          $"size={lg.size:F2} fade={lg.fadeMode} count={lg.lodCount}");
                var lods = lg.GetLODs();
                // Each level shows its screen-relative transition height and the renderers it
                // holds; a level with no renderer array prints empty brackets.
                for (var i = 0; i < lods.Length; i++)
                {
                    var l = lods[i];
                    var list = new System.Collections.Generic.List<string>();
                    if (l.renderers != null)
                        foreach (var r in l.renderers) list.Add(R(r));
                    sb.Append($"\n    LOD{i} h={l.screenRelativeTransitionHeight:F3} [{string.Join(" ", list)}]");
                }
            }
            // isVisible is true when any camera rendered the renderer, so this lists what is
            // actually being drawn.
            foreach (var r in Il2CppUtil.Each(root.GetComponentsInChildren<UnityEngine.Renderer>(true)))
                if (r != null && r.isVisible)
                    sb.Append($"\n  visible {R(r)}");
        }
    }

    /// <summary>
    /// Reports Magica's culling state for every cloth; with "off", turns camera and
    /// distance culling off on the cloths of roots whose name does not start with "0__".
    /// </summary>
    private static void ClothCulling(CoopRuntime rt, string mode, System.Text.StringBuilder sb)
    {
        // Only the exact word "off" edits settings; any other mode just reports.
        var off = mode == "off";
        var n = 0;
        foreach (var root in Roots(rt))
        {
            sb.Append($"\n[{root.name}]");
            // Roots whose name does not start with "0__" are treated as alive. Roots also includes
            // the local player, so its cloths are edited too when its name passes this test.
            var wasAlive = !root.name.StartsWith("0__");
            foreach (var cloth in Il2CppUtil.Each(root.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true)))
            {
                if (cloth == null) continue;
                var c = cloth.SerializeData?.cullingSettings;
                var p = cloth.Process;
                // Culling is changed only when the cloth has serialized culling settings; cloths
                // without them are still reported.
                if (off && wasAlive && c != null)
                {
                    c.cameraCullingMode = MagicaCloth2.CullingSettings.CameraCullingMode.Off;
                    if (c.distanceCullingLength != null) c.distanceCullingLength.use = false;
                    // Called only on cloths whose settings were just edited, after both culling
                    // fields are written.
                    cloth.SetParameterChange();
                    n++;
                }
                var rends = "";
                // Reading the renderer count is allowed to fail silently, which leaves the field
                // empty.
                try { rends = c?.cameraCullingRenderers != null ? $"{c.cameraCullingRenderers.Count}" : ""; } catch { }
                sb.Append($"\n  {cloth.transform.parent?.name}/{cloth.name} on={cloth.isActiveAndEnabled}" +
                          (p != null ? $" running={p.IsRunning()} cam={p.IsCameraCullingInvisible()} keep={p.IsCameraCullingKeep()} dist={p.IsDistanceCullingInvisible()} skipWrite={p.IsSkipWriting()}" : " process=none") +
                          (c != null ? $" mode={c.cameraCullingMode} method={c.cameraCullingMethod} renderers={rends}" +
                                       $" dist={c.distanceCullingLength?.use}/{c.distanceCullingLength?.value}" +
                                       $" update={cloth.SerializeData.updateMode}" +
                                       $" ref={(c.distanceCullingReferenceObject == null ? "none" : c.distanceCullingReferenceObject.name)}" : ""));
            }
        }
        // n is the number of cloths edited across all roots.
        if (off) sb.Append($"\nculling off on {n} ghost cloths");
    }

    /// <summary>
    /// The four skin modes affect only skinned mesh renderers, while "hide" and "show" set
    /// forceRenderingOff on every renderer. An unknown mode changes nothing, and the message still
    /// prints with n = 0.
    /// </summary>
    private static void SetSkin(CoopRuntime rt, string mode, System.Text.StringBuilder sb)
    {
        var n = 0;
        foreach (var g in rt.Ghosts.All)
        {
            if (g?.Root == null) continue;
            foreach (var r in Il2CppUtil.Each(g.Root.GetComponentsInChildren<UnityEngine.Renderer>(true)))
            {
                if (r == null) continue;
                var sk = r.TryCast<UnityEngine.SkinnedMeshRenderer>();
                switch (mode)
                {
                    case "offscreen": if (sk != null) { sk.updateWhenOffscreen = true; n++; } break;
                    case "onscreen": if (sk != null) { sk.updateWhenOffscreen = false; n++; } break;
                    case "mvoff": if (sk != null) { sk.skinnedMotionVectors = false; n++; } break;
                    case "mvon": if (sk != null) { sk.skinnedMotionVectors = true; n++; } break;
                    case "hide": r.forceRenderingOff = true; n++; break;
                    case "show": r.forceRenderingOff = false; n++; break;
                }
            }
        }
        sb.Append($"ghost skin {mode} on {n} renderers. ");
    }

    /// <summary>Shows the motion vector buffer full screen, or turns the debug view off.</summary>
    private static void SetDebugView(string mode, System.Text.StringBuilder sb)
    {
        // The cast yields null when the active pipeline is not HDRP.
        var pipe = UnityEngine.Rendering.RenderPipelineManager.currentPipeline
            ?.TryCast<UnityEngine.Rendering.HighDefinition.HDRenderPipeline>();
        if (pipe == null) { sb.Append("no HDRP. "); return; }
        var ds = pipe.debugDisplaySettings;
        if (ds == null) { sb.Append("no debug settings. "); return; }
        // Only "mv" shows motion vectors; any other word turns the full-screen debug view off. The
        // reply reads the mode back from the settings data.
        ds.SetFullScreenDebugMode(mode == "mv" ? UnityEngine.Rendering.HighDefinition.FullScreenDebugMode.MotionVectors
            : UnityEngine.Rendering.HighDefinition.FullScreenDebugMode.None);
        sb.Append($"debug view {ds.data.fullScreenDebugMode}. ");
    }

    /// <summary>
    /// Returns null when there is no game camera or when it has no HD camera data component.
    /// </summary>
    private static UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData? Camera()
    {
        var cam = PingMarkers.GameCamera();
        return cam == null ? null : cam.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
    }

    private static void Describe(CoopRuntime rt, System.Text.StringBuilder sb)
    {
        // When the camera is missing this prints "none" but carries on with the volume and cloth
        // parts.
        var c = Camera();
        sb.Append(c == null ? "camera: none" : $"camera: aa={c.antialiasing} taaQuality={c.TAAQuality} dynres={c.allowDynamicResolution} dlss={c.allowDeepLearningSuperSampling}");
        // The frame settings say whether the camera asks for motion vectors at all,
        // and the component list says which effects are notionally on.
        try
        {
            // Any failure in this block is appended as text and does not stop the rest of the
            // summary.
            var cam = PingMarkers.GameCamera()!;
            var hd = UnityEngine.Rendering.HighDefinition.HDCamera.GetOrCreate(cam);
            var fs1 = hd.frameSettings;
            sb.Append($" mv={fs1.IsEnabled(UnityEngine.Rendering.HighDefinition.FrameSettingsField.MotionVectors)} objectMv={fs1.IsEnabled(UnityEngine.Rendering.HighDefinition.FrameSettingsField.ObjectMotionVectors)} res={hd.actualWidth}x{hd.actualHeight} of {cam.pixelWidth}x{cam.pixelHeight}");
            var names = new System.Collections.Generic.List<string>();
            foreach (var comp in Il2CppUtil.Each(cam.GetComponents<Component>()))
            {
                if (comp == null) continue;
                var beh = comp.TryCast<Behaviour>();
                // Disabled behaviours are marked "(off)"; components that are not behaviours are
                // always listed plainly.
                names.Add(comp.GetIl2CppType().Name + (beh != null && !beh.enabled ? "(off)" : ""));
            }
            sb.Append(" comps=[" + string.Join(",", names) + "]");
        }
        catch (Exception e2) { sb.Append(" frame settings: " + e2.Message); }
        // Every FSR component and whether it is active.
        foreach (var profile in Profiles())
        {
            foreach (var comp in profile.components)
            {
                if (comp == null) continue;
                var name = comp.GetIl2CppType().Name;
                if (!name.StartsWith("FSR", StringComparison.OrdinalIgnoreCase)) continue;
                sb.Append($" | {name}[{profile.name}] active={comp.active}");
            }
        }
        foreach (var profile in Profiles())
        {
            foreach (var comp in profile.components)
            {
                if (comp == null) continue;
                var blur = comp.TryCast<UnityEngine.Rendering.HighDefinition.MotionBlur>();
                if (blur != null)
                    sb.Append($" | blur[{profile.name}] active={blur.active} intensity={blur.intensity.value:F2} override={blur.intensity.overrideState}");
            }
        }
        // The effective value is the one the camera uses, blended from every volume;
        // a single profile above may say something else.
        try
        {
            // The volume stack can be null before volumes have been evaluated, and then nothing is
            // printed.
            var eff = UnityEngine.Rendering.VolumeManager.instance.stack?.GetComponent<UnityEngine.Rendering.HighDefinition.MotionBlur>();
            if (eff != null) sb.Append($" | blur in effect={eff.intensity.value:F2}");
        }
        catch (Exception ex) { sb.Append(" | stack " + ex.Message); }
        // Only the local player and the first ghost are summarised, never any later ghost.
        foreach (var who in new[] { "local", "ghost" })
        {
            UnityEngine.GameObject? root = who == "local" ? GameState.LocalPlayer?.gameObject
                : rt.Ghosts.Count > 0 ? rt.Ghosts.All[0]?.Root : null;
            if (root == null) continue;
            var on = 0; var total = 0;
            var names = new System.Collections.Generic.List<string>();
            foreach (var cloth in Il2CppUtil.Each(root.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true)))
            {
                if (cloth == null) continue;
                total++;
                // All cloths are counted, but at most six active cloth names are listed, which
                // keeps the line short.
                if (cloth.isActiveAndEnabled) { on++; if (names.Count < 6) names.Add(cloth.name); }
            }
            sb.Append($" | {who} cloth {on}/{total} [{string.Join(",", names)}]");
        }
    }
}
