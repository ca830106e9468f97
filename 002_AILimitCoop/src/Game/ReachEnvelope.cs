using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace AILimitCoop.Game
{
    /// The envelope fields the reach verifier rebuilds the attack point from, read from the monster's
    /// HitBoxRunTime.
    static partial class ReachEnvelope
    {
        // Expected field offsets in the hitbox runtime. The stored points are Nullable<Vector3>: a HasValue byte
        // followed by the value.
        const int ExpectedCurrent = 20;
        const int ExpectedLast = 52;
        const int ExpectedHalfHeight = 84;
        const int ExpectedRadius = 88;
        /// <summary>
        /// The Vector3 value starts 4 bytes after the HasValue byte.
        /// </summary>
        const int NullableValue = 4;

        // 0 unresolved, 1 resolved, -1 layout changed: a wrong offset would decide the round on a reinterpreted
        // host value, so disable the rule rather than verify against the client's claim.
        static int _state;
        /// <summary>
        /// These are used only after Resolve succeeds, so they are never read while the state is
        /// unresolved or disabled.
        /// </summary>
        static int _current, _last, _halfHeight, _radius;
        // Start pose per hitbox, keyed by its pointer; cleared wholesale once it grows past 512 entries.
        static readonly Dictionary<nint, (Vector3 pos, Quaternion rot)> _starts = new();
        public static int Reads, ReadFailures, Starts, PathReads, PathFailures;
        /// True once the layout proof has failed.
        public static bool Disabled => _state < 0;
        public static unsafe bool Read(nint hitBox, out HitBoxRaw raw)
        {
            raw = default;
            // A zero pointer or an unproven layout leaves raw at default and counts as a read
            // failure.
            if (hitBox == nint.Zero || !Resolve(hitBox))
            {
                ReadFailures++;
                return false;
            }
            // The point floats are read whatever the HasValue bytes say, so users must check
            // CurrentHasValue and LastHasValue first.
            byte* b = (byte*)hitBox;
            raw = new HitBoxRaw
            {
                HalfHeight = *(float*)(b + _halfHeight),
                Radius = *(float*)(b + _radius),
                CurrentHasValue = *(b + _current),
                CX = *(float*)(b + _current + NullableValue),
                CY = *(float*)(b + _current + NullableValue + 4),
                CZ = *(float*)(b + _current + NullableValue + 8),
                LastHasValue = *(b + _last),
                LX = *(float*)(b + _last + NullableValue),
                LY = *(float*)(b + _last + NullableValue + 4),
                LZ = *(float*)(b + _last + NullableValue + 8),
            };
            Reads++;
            return true;
        }
        /// Records a hitbox's start pose when its swing begins.
        public static void NoteStart(AttackCheckUtility.HitBoxRunTime hitBox)
        {
            try
            {
                if (hitBox == null)
                {
                    return;
                }
                UnityEngine.Transform root = hitBox._PointRoot;
                if (!Il2CppUtil.Alive(root))
                {
                    return;
                }
                // Clearing drops every start pose, so swings already in flight then produce only
                // the current-pose path.
                if (_starts.Count > 512)
                {
                    _starts.Clear();
                }
                // Entries are keyed by pointer, so a reused pointer overwrites the older pose.
                _starts[hitBox.Pointer] = (root.position, root.rotation);
                Starts++;
            }
            catch { }
        }
        /// Walks a hitbox's swing path: each point placed at the current pose and, when a start pose was recorded,
        /// at that start pose too.
        public static bool ReadPath(nint hitBox, List<ReachPoint> path, List<ReachPoint> startPath)
        {
            try
            {
                // Once the layout proof has failed, the object is not touched at all.
                if (hitBox == nint.Zero || Disabled)
                {
                    PathFailures++;
                    return false;
                }
                AttackCheckUtility.HitBoxRunTime runtime = new(hitBox);
                Il2CppSystem.Collections.Generic.List<AttackCheckDef.HitBoxInfo2> info = runtime._Points;
                UnityEngine.Transform root = runtime._PointRoot;
                if (info == null || !Il2CppUtil.Alive(root))
                {
                    PathFailures++;
                    return false;
                }
                int count = info.Count;
                // Empty lists and lists longer than 256 points are rejected before any point is
                // placed.
                if (count <= 0 || count > 256)
                {
                    PathFailures++;
                    return false;
                }
                // The pose is read once, so every point in this call uses the same pose.
                Vector3 p = root.position;
                Quaternion rotation = root.rotation;
                bool haveStart = _starts.TryGetValue(hitBox, out var start);
                for (int i = 0; i < count; i++)
                {
                    AttackCheckDef.HitBoxInfo2 entry = info[i];
                    // Points added before a null entry stay in path and startPath.
                    if (entry == null)
                    {
                        PathFailures++;
                        return false;
                    }
                    float x = entry._posOffsetx, y = entry._posOffsety, z = entry._posOffsetz;
                    path.Add(ReachRule.Place(p.x, p.y, p.z, rotation.x, rotation.y, rotation.z, rotation.w, x, y, z));
                    if (haveStart)
                    {
                        startPath.Add(ReachRule.Place(start.pos.x, start.pos.y, start.pos.z, start.rot.x, start.rot.y, start.rot.z, start.rot.w, x, y, z));
                    }
                }
                PathReads++;
                return true;
            }
            catch (Exception ex)
            {
                PathFailures++;
                Util.Log.Debug("[Hit] reach check: reading the swing path failed: " + ex.Message);
                return false;
            }
        }
        /// Offset of a field looked up by name; -1 when the class has no such field.
        static int Offset(nint klass, string name)
        {
            nint field = IL2CPP.il2cpp_class_get_field_from_name(klass, name);
            // A missing field yields -1, which callers treat as a layout mismatch.
            return field == nint.Zero ? -1 : (int)IL2CPP.il2cpp_field_get_offset(field);
        }

        public static string Diagnostics => $"envelope(state={(_state > 0 ? "ok" : _state < 0 ? "disabled" : "unresolved")} reads={Reads} failures={ReadFailures} " +
            $"starts={Starts} paths={PathReads} pathFailures={PathFailures})";
    }
}
