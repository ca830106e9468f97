using System;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Skinned-mesh shape binding for body sync: effects whose ParticleSystem
/// Shape uses a SkinnedMeshRenderer are bound to the matching remote
/// monster's renderer. Matching combines distance to the body origin with
/// the effect's top-level part name, looked up under the monster's
/// "Equipments" node.
///
/// Engine access goes through Il2CppInterop's IL2CPP.ResolveICall on the
/// ShapeModule's injected internal calls.
/// </summary>
internal static class BodyEffects
{
    /// <summary>
    /// The ref argument is the ShapeModule, passed as the owning ParticleSystem's native pointer.
    /// </summary>
    private delegate int GetInt(ref nint self);
    private delegate nint GetObject(ref nint self);
    private delegate void SetObject(ref nint self, nint value);

    private const float NameReach = 15f;          // bound name match reach
    private const float BodyReach = 5f;           // origin-only fallback reach

    private static GetInt _shapeType;
    private static GetObject _getSkin;
    private static SetObject _setSkin;
    private static bool _unavailable;

    /// <summary>Observability: renderers bound / shapes with no renderer and no body in reach.</summary>
    public static int Bound, Unmatched;

    public static void Bind(GameObject effect, MonsterSyncClient monsters)
    {
        // Without controlled monsters there is no body to bind to.
        if (_unavailable || monsters == null || monsters.ControlledCount == 0) return;
        try
        {
            // Each injected call is resolved once and cached for every later effect.
            if (_shapeType == null) _shapeType = Engine<GetInt>("get_shapeType");
            if (_getSkin == null) _getSkin = Engine<GetObject>("get_skinnedMeshRenderer");
            if (_setSkin == null) _setSkin = Engine<SetObject>("set_skinnedMeshRenderer");
        }
        catch (Exception e)
        {
            _unavailable = true;                  // a bad resolve must not be retried per effect
            Log.Debug("[BodyFx] not available: " + e.Message);
            return;
        }
        var effectRoot = effect.transform;
        foreach (var ps in effect.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (ps == null) continue;
            var ptr = ((Il2CppObjectBase)ps).Pointer;
            if (_shapeType(ref ptr) != (int)ParticleSystemShapeType.SkinnedMeshRenderer) continue;
            var subtree = ps.transform;
            // Climbs to the effect's top-level child. For example, effect/Arm/Glow/ps yields "Arm"
            // as the part name.
            while (subtree.parent != null && subtree.parent != effectRoot && subtree != effectRoot)
                subtree = subtree.parent;
            // A system placed directly on the root has no part name, so only the origin fallback
            // applies.
            var root = subtree == effectRoot ? null : subtree.name;
            // Distance is measured from the effect root, not from each particle system.
            var mesh = Find(monsters, effectRoot.position, root);
            // No body found: count it only when the shape has no renderer
            // of its own either.
            if (mesh == null) { if (_getSkin(ref ptr) == IntPtr.Zero) Unmatched++; continue; }
            // Any renderer the shape already had is replaced.
            _setSkin(ref ptr, ((Il2CppObjectBase)mesh).Pointer);
            Bound++;
        }
    }

    /// <summary>Named part near the effect first, else the nearest body's largest renderer.</summary>
    private static SkinnedMeshRenderer Find(MonsterSyncClient monsters, Vector3 at, string part)
    {
        SkinnedMeshRenderer best = null;
        RemoteMonster owner = null;
        // Squared distances are compared: 15 becomes 225, and 5 becomes 25.
        var bestMesh = NameReach * NameReach;
        var bestOrigin = BodyReach * BodyReach;
        foreach (var r in monsters.Controlled)
        {
            if (!Il2CppUtil.Alive(r.Monster)) continue;
            var body = r.Monster.transform;
            var o = (body.position - at).sqrMagnitude;
            // The nearest body within 5 is tracked whether or not it has the named part.
            if (o < bestOrigin) { bestOrigin = o; owner = r; }
            // A name lookup runs only within 15 and closer than the current named match.
            if (o >= bestMesh || string.IsNullOrEmpty(part)) continue;
            var equip = body.Find("Equipments/" + part);
            var r0 = equip == null ? null : equip.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (r0 == null) continue;
            bestMesh = o;
            best = r0;
        }
        // A named match wins even when another body's origin is nearer.
        if (best != null || owner == null) return best;
        // No named part near the effect: anchor the nearest owner's own
        // largest enabled renderer.
        SkinnedMeshRenderer pick = null;
        float most = 0;
        // Inactive children are excluded and disabled renderers skipped. The mesh with the most
        // vertices wins, and if none qualify the result is null.
        foreach (var s in owner.Monster.GetComponentsInChildren<SkinnedMeshRenderer>(false))
        {
            if (s == null || !s.enabled || s.sharedMesh == null) continue;
            float v = s.sharedMesh.vertexCount;
            if (v > most) { most = v; pick = s; }
        }
        return pick;
    }

    /// <summary>
    /// Builds a name such as "UnityEngine.ParticleSystem/ShapeModule::get_shapeType_Injected".
    /// </summary>
    private static T Engine<T>(string name) where T : System.Delegate =>
        IL2CPP.ResolveICall<T>("UnityEngine.ParticleSystem/ShapeModule::" + name + "_Injected");
}
