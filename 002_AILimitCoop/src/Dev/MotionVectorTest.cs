/*
 * A developer console command that inspects and changes how player and enemy skinned meshes
 * produce motion vectors in an HDRP level. Run reads the argument words and hands the call to a
 * diagnostic dump, a per-enemy summary, one of several fixes, or an undo, and all of them write
 * their report into one StringBuilder that is returned. Players yields the local player and the
 * ghost roots, while NearestEnemy and Enemies walk the monsters of the current level. Each fix
 * records what it changed in the static lists _saved, _proxies and _forcedLods, which Undo replays
 * and then empties. The proxy material is built once and cached across calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AILimitCoop.Game;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using PropType = UnityEngine.Rendering.ShaderPropertyType;

namespace AILimitCoop.Dev
{
    /// <summary>
    /// Checks whether player and enemy characters draw motion vectors and tries fixes on a live level.
    ///
    ///   mvdiag                      dump, what each renderer and material does
    ///   mvdiag enemies              per enemy, how many materials have the MotionVectors pass on or off
    ///   mvfix own [local]           switch on the body's own MotionVectors pass
    ///   mvfix a [local]             also take the nearest enemy's layer and force object motion vectors
    ///   mvfix b [local]             add a proxy skinned mesh that only draws motion vectors
    ///   mvfix own enemies           own pass on enemy models instead of players
    ///   mvfix off                   undo
    /// </summary>
    internal static class MotionVectorTest
    {
        /// <summary>Pass and LightMode name of HDRP's motion vector pass.</summary>
        private const string MvPass = "MotionVectors";

        /// <summary>
        /// The order of the tests matters: "mvdiag enemies" is checked before plain "mvdiag", and
        /// "own enemies" before "own", because the shorter test would otherwise match first. Only
        /// the mvdiag branches look at a[0]; every other branch looks only at the later words. Any
        /// exception is appended to the report, so the caller still gets the partial output.
        /// </summary>
        public static string Run(string[] a, CoopRuntime rt)
        {
            var sb = new StringBuilder();
            try
            {
                if (a[0] == "mvdiag" && a.Length > 1 && a[1] == "enemies") EnemySummary(sb);
                else if (a[0] == "mvdiag") Diagnose(rt, sb);
                else if (a.Length > 2 && a[1] == "own" && a[2] == "enemies") FixOwnEnemies(sb);
                else if (a.Length > 1 && a[1] == "off") Undo(sb);
                else if (a.Length > 1 && a[1] == "own") FixOwn(rt, a.Length > 2 && a[2] == "local", sb);
                else if (a.Length > 1 && a[1] == "a") FixA(rt, a.Length > 2 && a[2] == "local", sb);
                else if (a.Length > 1 && a[1] == "b") FixB(rt, a.Length > 2 && a[2] == "local", sb);
                else sb.Append("usage: mvdiag | mvfix own|a|b [local] | mvfix off");
            }
            catch (Exception ex) { sb.Append(" error " + ex.Message); }
            // Only the diagnostic commands are also written to the log; the results of fixes and
            // undo are only returned.
            if (a[0] == "mvdiag") Util.Log.Info("[MV test]\n" + sb);
            return sb.ToString();
        }

        /// <summary>
        /// Yields (label, root, remote). When withLocal is false, or there is no local player, only
        /// ghosts come back. Ghosts without a Root are skipped.
        /// </summary>
        private static IEnumerable<(string who, GameObject root, bool remote)> Players(CoopRuntime rt, bool withLocal)
        {
            var local = GameState.LocalPlayer;
            if (withLocal && local != null) yield return ("local player", local.gameObject, false);
            foreach (var gh in rt.Ghosts.All)
                if (gh?.Root != null) yield return ("ghost " + gh.Peer.Id, gh.Root, true);
        }

        /// <summary>The nearest living enemy that has a skinned mesh; used both for the dump and for the proxy shader.</summary>
        private static GameObject NearestEnemy()
        {
            var me = GameState.LocalPlayer;
            // With no local player, distances are measured from the world origin.
            Vector3 mine = me != null ? me.transform.position : Vector3.zero;
            GameObject best = null; float bestD = float.MaxValue;
            foreach (var m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
            {
                // Dead monsters, NPCs and monsters with zero or negative hp are skipped, as are
                // roots below without a SkinnedMeshRenderer.
                if (!Il2CppUtil.Alive(m) || GameState.IsNpc(m) || GameState.SafeHp(m) <= 0f) continue;
                var root = GameState.SafeRoot(m); if (root == null) continue;
                if (root.GetComponentInChildren<SkinnedMeshRenderer>() == null) continue;
                // Squared distance orders enemies the same way as true distance but needs no
                // square root. The strict < keeps the first enemy found when two are equally
                // close.
                float d = (GameState.SafePosition(m) - mine).sqrMagnitude;
                if (d < bestD) { bestD = d; best = root.gameObject; }
            }
            return best;
        }

        private static void Diagnose(CoopRuntime rt, StringBuilder sb)
        {
            // One set is shared by all roots, so a material used by both a player and the enemy is
            // printed in full only the first time.
            var touched = new HashSet<IntPtr>();
            foreach (var (who, root, _) in Players(rt, true)) DescribeRoot(who, root, sb, touched);
            var enemy = NearestEnemy();
            if (enemy != null) DescribeRoot("enemy " + enemy.name, enemy, sb, touched);
            else sb.Append("\n(no enemy with a skinned mesh in this level: run it where enemies are)");
        }

        private static void DescribeRoot(string who, GameObject root, StringBuilder sb, HashSet<IntPtr> seenMaterials)
        {
            sb.Append($"\n=== {who}");
            // The true argument also finds LODGroups and renderers on inactive children. The
            // renderer loop below then drops the ones that are disabled or inactive.
            foreach (var lod in Il2CppUtil.Each(root.GetComponentsInChildren<LODGroup>(true)))
                if (lod != null) sb.Append($"\n  LODGroup {lod.name} count={lod.lodCount} on={lod.enabled}");
            foreach (var r in Il2CppUtil.Each(root.GetComponentsInChildren<Renderer>(true)))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                var skin = r.TryCast<SkinnedMeshRenderer>();
                // Only skinned and plain mesh renderers are described; any other Renderer type is
                // passed over.
                if (skin == null && r.TryCast<MeshRenderer>() == null) continue;
                sb.Append($"\n  {(skin != null ? "skin" : "mesh")} {r.name} layer={r.gameObject.layer}" +
                          $"({LayerMask.LayerToName(r.gameObject.layer)}) " +
                          $"renderingLayers=0x{r.renderingLayerMask:X} mv={r.motionVectorGenerationMode}" +
                          (skin != null ? $" skinMV={skin.skinnedMotionVectors} recalc={skin.forceMatrixRecalculationPerRender}" : ""));
                var mats = r.sharedMaterials;
                if (mats == null) continue;
                foreach (var m in mats)
                {
                    if (m == null) continue;
                    // A material shared by several renderers is described only once.
                    if (!seenMaterials.Add(m.Pointer)) { sb.Append($"\n    mat {m.name} (as above)"); continue; }
                    DescribeMaterial(m, sb);
                }
            }
        }

        private static void DescribeMaterial(Material m, StringBuilder sb)
        {
            var shader = m.shader;
            // FindPass gives -1 when the shader has no pass of that name.
            int mv = m.FindPass(MvPass);
            sb.Append($"\n    mat {m.name} shader={shader?.name} q={m.renderQueue} passes={m.passCount} " +
                      $"mvPass={mv} mvEnabled={m.GetShaderPassEnabled(MvPass)}");
            // Pass names in order, each with its LightMode and whether it is switched off.
            var passes = new List<string>();
            for (int p = 0; p < m.passCount; p++)
            {
                string light = "";
                // If the tag lookup throws, for example because shader is null, the LightMode
                // stays empty. The on/off state is read by LightMode, which is the same key the
                // fixes pass to SetShaderPassEnabled.
                try { light = shader.FindPassTagValue(p, new ShaderTagId("LightMode")).name; } catch { }
                passes.Add($"{m.GetPassName(p)}[{light}]{(m.GetShaderPassEnabled(light) ? "" : "(off)")}");
            }
            sb.Append($"\n      passes: {string.Join(" ", passes)}");
            // Every keyword that looks related.
            try
            {
                var kws = new List<string>();
                foreach (var k in m.shaderKeywords)
                    if (k != null && Matches(k)) kws.Add(k);
                if (kws.Count > 0) sb.Append($"\n      keywords: {string.Join(" ", kws)}");
            }
            catch { }

            if (shader == null) return;
            var props = new List<string>();
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                string pn = shader.GetPropertyName(i);
                if (!Matches(pn)) continue;
                var type = shader.GetPropertyType(i);
                // Float, Range and Int properties print as numbers with at most three decimals,
                // vectors and colours print through GetVector, and any other type, such as a
                // texture, prints only its type name.
                string val = type == PropType.Float || type == PropType.Range || type == PropType.Int
                    ? m.GetFloat(pn).ToString("0.###")
                    : type == PropType.Vector || type == PropType.Color ? m.GetVector(pn).ToString() : type.ToString();
                if (pn.StartsWith("_Stencil") && (type == PropType.Float || type == PropType.Int))
                {
                    // Stencil values are read as bit masks. For a value of 34, bit 2 and bit 32
                    // are both set, so both flags print true; for 32 only objectMV is true.
                    int bits = (int)m.GetFloat(pn);
                    val += $"(excludeTUAA={(bits & 2) != 0} objectMV={(bits & 32) != 0})";
                }
                props.Add(pn + "=" + val);
            }
            if (props.Count > 0) sb.Append($"\n      props: {string.Join(" ", props)}");
        }

        /// <summary>Name fragments worth printing: stencil, TAA and anything velocity- or fade-shaped.</summary>
        private static readonly string[] Interesting = { "stencil", "taa", "exclude", "motion",
            "velocity", "distance", "dither", "fade" };

        /// <summary>
        /// Case-insensitive substring test against Interesting, and null or empty names never
        /// match. For example, "_StencilRef" lowers to "_stencilref", which contains "stencil", so
        /// it matches.
        /// </summary>
        private static bool Matches(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            string l = s.ToLowerInvariant();
            foreach (var w in Interesting) if (l.Contains(w)) return true;
            return false;
        }

        // ---------------------------------------------------------------------- fixes & undo

        private sealed class Saved
        {
            /// <summary>
            /// Snapshot of one renderer before a fix changes it. Materials holds the
            /// sharedMaterials array taken before r.materials swaps in per-renderer copies, so
            /// writing it back restores the originals.
            /// </summary>
            public Renderer R;
            public int Layer;
            public uint RenderingLayers;
            public MotionVectorGenerationMode Mode;
            public bool SkinMv;
            public Il2CppReferenceArray<Material> Materials;
        }

        /// <summary>
        /// Each fix appends here, and Undo reads the entries in reverse order and then clears the lists.
        /// </summary>
        private static readonly List<Saved> _saved = new List<Saved>();
        /// <summary>
        /// GameObjects made by FixB, destroyed by Undo.
        /// </summary>
        private static readonly List<GameObject> _proxies = new List<GameObject>();
        /// <summary>
        /// LODGroups pinned to LOD 0 by FixA, released by Undo.
        /// </summary>
        private static readonly List<LODGroup> _forcedLods = new List<LODGroup>();

        /// <summary>
        /// Turns the MotionVectors pass on for the skinned meshes of the chosen players. The counts
        /// cover materials that were already on too: touched counts every material switched on, and
        /// wasOff counts only those that were off before.
        /// </summary>
        private static void FixOwn(CoopRuntime rt, bool local, StringBuilder sb)
        {
            int touched = 0, noMvPass = 0, wasOff = 0;
            foreach (var (_, root, _) in Players(rt, local))
            {
                foreach (var r in Il2CppUtil.Each(root.GetComponentsInChildren<SkinnedMeshRenderer>(true)))
                {
                    // Proxies made by FixB are neither snapshotted nor changed.
                    if (r == null || r.name.StartsWith("MVProxy")) continue;
                    _saved.Add(new Saved { R = r, Layer = r.gameObject.layer, RenderingLayers = r.renderingLayerMask,
                        Mode = r.motionVectorGenerationMode, SkinMv = r.skinnedMotionVectors,
                        Materials = r.sharedMaterials });
                    // Reading materials, rather than sharedMaterials, gives this renderer its own
                    // copies, so the pass change does not reach other renderers that share the
                    // asset.
                    var mats = r.materials;
                    if (mats == null) continue;
                    foreach (var m in mats)
                    {
                        if (m == null) continue;
                        // Materials whose shader lacks the pass are counted and left as they are.
                        if (m.FindPass(MvPass) < 0) { noMvPass++; continue; }
                        if (!m.GetShaderPassEnabled(MvPass)) wasOff++;
                        m.SetShaderPassEnabled(MvPass, true);
                        touched++;
                    }
                }
            }
            sb.Append($"own pass: on for {touched} materials ({wasOff} were off); {noMvPass} materials have no MotionVectors pass");
        }

        /// <summary>Every living monster in the level that is not an NPC.</summary>
        private static IEnumerable<(string name, GameObject root)> Enemies()
        {
            // Unlike NearestEnemy, this does not check hp or whether there is a skinned mesh.
            foreach (var m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
            {
                if (!Il2CppUtil.Alive(m) || GameState.IsNpc(m)) continue;
                var root = GameState.SafeRoot(m);
                if (root != null) yield return (root.name, root.gameObject);
            }
        }

        /// <summary>
        /// Read-only: it counts, per enemy, the shared materials with the pass on, with the pass
        /// off, and with no pass, and lists at most four names of the off materials.
        /// </summary>
        private static void EnemySummary(StringBuilder sb)
        {
            int n = 0;
            foreach (var (name, root) in Enemies())
            {
                int on = 0, off = 0, none = 0;
                var offMats = new List<string>();
                foreach (var r in Il2CppUtil.Each(root.GetComponentsInChildren<SkinnedMeshRenderer>(true)))
                {
                    if (r == null || r.sharedMaterials == null) continue;
                    foreach (var m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        if (m.FindPass(MvPass) < 0) none++;
                        else if (m.GetShaderPassEnabled(MvPass)) on++;
                        else { off++; if (offMats.Count < 4) offMats.Add(m.name); }
                    }
                }
                n++;
                sb.Append($"\n  {name}: mv pass on={on} off={off} noPass={none} {(offMats.Count > 0 ? "off: " + string.Join(",", offMats) : "")}");
            }
            // The enemy count is known only after the loop, so the header goes in at the front of
            // the report.
            sb.Insert(0, $"{n} enemies");
        }

        private static void FixOwnEnemies(StringBuilder sb)
        {
            int touched = 0, wasOff = 0, enemies = 0;
            foreach (var (_, root) in Enemies())
            {
                enemies++;
                foreach (var r in Il2CppUtil.Each(root.GetComponentsInChildren<SkinnedMeshRenderer>(true)))
                {
                    if (r == null) continue;
                    // Snapshot a renderer only when it has a MotionVectors pass that is switched off,
                    // so Undo walks no more renderers than it must.
                    var mats = r.sharedMaterials;
                    bool any = false;
                    if (mats != null) foreach (var m in mats)
                        if (m != null && m.FindPass(MvPass) >= 0 && !m.GetShaderPassEnabled(MvPass)) { any = true; break; }
                    if (!any) continue;
                    _saved.Add(new Saved { R = r, Layer = r.gameObject.layer, RenderingLayers = r.renderingLayerMask,
                        Mode = r.motionVectorGenerationMode, SkinMv = r.skinnedMotionVectors, Materials = mats });
                    // All materials with the pass are switched on and counted in touched, even
                    // those already on; wasOff counts only the ones that changed. This renderer's
                    // layer, mode and LODs are left alone.
                    foreach (var m in r.materials)
                    {
                        if (m == null || m.FindPass(MvPass) < 0) continue;
                        if (!m.GetShaderPassEnabled(MvPass)) wasOff++;
                        m.SetShaderPassEnabled(MvPass, true);
                        touched++;
                    }
                }
            }
            sb.Append($"enemy own pass: {enemies} enemies, on for {touched} materials ({wasOff} were off)");
        }

        private static void FixA(CoopRuntime rt, bool local, StringBuilder sb)
        {
            // The nearest enemy's layer and renderingLayerMask, copied onto the players' skinned meshes.
            int enemyLayer = -1; uint enemyRLayers = 0;
            var enemy = NearestEnemy();
            var pat = enemy == null ? null : enemy.GetComponentInChildren<SkinnedMeshRenderer>();
            if (pat != null) { enemyLayer = pat.gameObject.layer; enemyRLayers = pat.renderingLayerMask; }
            int renderers = 0, materials = 0, lods = 0;
            foreach (var (_, root, _) in Players(rt, local))
            {
                foreach (var lod in Il2CppUtil.Each(root.GetComponentsInChildren<LODGroup>(true)))
                    if (lod != null) { lod.ForceLOD(0); _forcedLods.Add(lod); lods++; }

                foreach (var r in Il2CppUtil.Each(root.GetComponentsInChildren<SkinnedMeshRenderer>(true)))
                {
                    if (r == null || r.name.StartsWith("MVProxy")) continue;
                    _saved.Add(new Saved { R = r, Layer = r.gameObject.layer, RenderingLayers = r.renderingLayerMask,
                        Mode = r.motionVectorGenerationMode, SkinMv = r.skinnedMotionVectors, Materials = r.sharedMaterials });
                    // The layer and renderingLayerMask are copied only when an enemy pattern was
                    // found. The motion vector mode and the pass below change in every case.
                    if (enemyLayer >= 0) { r.gameObject.layer = enemyLayer; r.renderingLayerMask = enemyRLayers; }
                    r.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
                    r.skinnedMotionVectors = true;
                    var mats = r.materials;
                    if (mats != null)
                        foreach (var m in mats)
                            if (m != null && m.FindPass(MvPass) >= 0) { m.SetShaderPassEnabled(MvPass, true); materials++; }
                    renderers++;
                }
            }
            sb.Append($"fix A on {renderers} skinned meshes: enemy layer={(enemyLayer >= 0 ? enemyLayer.ToString() : "none found, kept")} " +
                      $"renderingLayers=0x{enemyRLayers:X}, MotionVectors pass enabled on {materials} materials, LODGroups forced {lods}");
        }

        /// <summary>
        /// Material for the fix B proxies: a loaded shader that has a MotionVectors pass, with every
        /// other LightMode pass switched off. Built once and reused.
        /// </summary>
        private static Material ProxyMaterial(StringBuilder sb)
        {
            // Only a built material is cached. When no shader is found, null is returned and the
            // next call searches again.
            if (_proxyMaterial != null) return _proxyMaterial;

            // 1. The nearest enemy's skinned material, if it has a MotionVectors pass.
            Shader shader = null;
            var enemy = NearestEnemy();
            if (enemy != null)
                foreach (var r in Il2CppUtil.Each(enemy.GetComponentsInChildren<SkinnedMeshRenderer>(true)))
                {
                    var m = r == null ? null : r.sharedMaterial;
                    if (m != null && m.FindPass(MvPass) >= 0) { shader = m.shader; break; }
                }
            // 2. Or HDRP's built-in shaders by name.
            if (shader == null)
                foreach (var name in new[] { "HDRP/Lit", "HDRP/Unlit" })
                {
                    var s = Shader.Find(name);
                    // A throwaway Material is built only to ask whether this shader has the pass.
                    if (s != null && new Material(s).FindPass(MvPass) >= 0) { shader = s; break; }
                }
            // 3. Any loaded HDRP material with one.
            if (shader == null)
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    // Only shaders whose names start with "HDRP/" are checked.
                    if (m == null || m.shader == null || !m.shader.name.StartsWith("HDRP/")) continue;
                    if (m.FindPass(MvPass) >= 0) { shader = m.shader; break; }
                }
            if (shader == null) { sb.Append("no loaded shader with a MotionVectors pass. "); return null; }

            var mat = new Material(shader) { name = "CoopMotionVectorProxy" };
            // Only the MotionVectors pass stays on.
            for (int p = 0; p < mat.passCount; p++)
            {
                string light = "";
                try { light = shader.FindPassTagValue(p, new ShaderTagId("LightMode")).name; } catch { }
                if (!string.IsNullOrEmpty(light)) mat.SetShaderPassEnabled(light, light == MvPass);
            }
            mat.SetShaderPassEnabled(MvPass, true);
            sb.Append($"proxy shader {shader.name}. ");
            // The assignment both caches the material and returns it.
            return _proxyMaterial = mat;
        }
        private static Material _proxyMaterial;

        private static void FixB(CoopRuntime rt, bool local, StringBuilder sb)
        {
            Material proxyMat = ProxyMaterial(sb);
            if (proxyMat == null) return;
            int added = 0;
            foreach (var (_, root, _) in Players(rt, local))
            {
                foreach (var src in Il2CppUtil.Each(root.GetComponentsInChildren<SkinnedMeshRenderer>(true)))
                {
                    // Disabled, inactive and meshless sources are skipped, and so are existing
                    // proxies, so running the fix again does not build proxies of proxies.
                    if (src == null || !src.enabled || !src.gameObject.activeInHierarchy ||
                        src.sharedMesh == null || src.name.StartsWith("MVProxy")) continue;
                    var go = new GameObject("MVProxy_" + src.name);
                    go.layer = src.gameObject.layer;
                    // The proxy hangs under the source's parent with the source's local transform,
                    // so it sits exactly where the source does. The false argument keeps those
                    // local values as they are.
                    go.transform.SetParent(src.transform.parent, false);
                    go.transform.localPosition = src.transform.localPosition;
                    go.transform.localRotation = src.transform.localRotation;
                    go.transform.localScale = src.transform.localScale;
                    var ks = go.AddComponent<SkinnedMeshRenderer>();
                    ks.sharedMesh = src.sharedMesh;
                    // Sharing the bone array and root bone makes the proxy deform with the same
                    // skeleton as the source.
                    ks.bones = src.bones;
                    ks.rootBone = src.rootBone;
                    ks.localBounds = src.localBounds;
                    ks.updateWhenOffscreen = src.updateWhenOffscreen;
                    ks.renderingLayerMask = src.renderingLayerMask;
                    // The proxy casts and receives no shadows, so all it adds is its motion vector
                    // output.
                    ks.shadowCastingMode = ShadowCastingMode.Off;
                    ks.receiveShadows = false;
                    ks.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
                    ks.skinnedMotionVectors = true;
                    // One proxy material per submesh, with at least one. A mesh with 3 submeshes
                    // gets an array of 3 slots, all holding the same material.
                    int subs = Math.Max(1, src.sharedMesh.subMeshCount);
                    var ms = new Il2CppReferenceArray<Material>(subs);
                    for (int i = 0; i < subs; i++) ms[i] = proxyMat;
                    ks.sharedMaterials = ms;
                    _proxies.Add(go);
                    added++;
                }
            }
            sb.Append($"fix B: {added} motion vector proxies");
        }

        private static void Undo(StringBuilder sb)
        {
            int restored = 0, removed = 0;
            // Reversing means that when a renderer was snapshotted by more than one fix, its
            // earliest snapshot, taken before any change, is applied last and wins.
            _saved.Reverse();
            foreach (var s in _saved)
            {
                try
                {
                    // Renderers destroyed since the fix are skipped, and each restore is wrapped
                    // so that one failure does not stop the rest.
                    if (s.R == null || !Il2CppUtil.Alive(s.R)) continue;
                    s.R.gameObject.layer = s.Layer;
                    s.R.renderingLayerMask = s.RenderingLayers;
                    s.R.motionVectorGenerationMode = s.Mode;
                    var sk = s.R.TryCast<SkinnedMeshRenderer>();
                    if (sk != null) sk.skinnedMotionVectors = s.SkinMv;
                    // Putting back the saved shared array drops the per-renderer copies that the
                    // fixes made through r.materials.
                    s.R.sharedMaterials = s.Materials;
                    restored++;
                }
                catch { }
            }
            _saved.Clear();
            foreach (var go in _proxies)
                try { if (go != null) { UnityEngine.Object.Destroy(go); removed++; } } catch { }
            _proxies.Clear();
            foreach (var lod in _forcedLods)
                try { if (lod != null) lod.ForceLOD(-1); } catch { }
            _forcedLods.Clear();
            sb.Append($"undone: {restored} renderers restored, {removed} proxies removed");
        }
    }
}
