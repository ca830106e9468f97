using System;
using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>
/// One weapon reach point.
/// </summary>
public struct ReachPoint
{
    public ReachPoint(float x, float y, float z) => (X, Y, Z) = (x, y, z);
    public float X, Y, Z;
}

/// <summary>
/// Pure decision for victim-side melee tolerance. <see cref="HitBoxRaw"/> carries the hitbox
/// fields and the adapter fills it at the call site.
/// </summary>
public static class ReachRule
{
    /// <summary>
    /// Hard ceiling a claimed reach may name at all.
    /// </summary>
    public const float MaxReach = 15f;
    /// <summary>
    /// Ceiling for the length of a swing segment.
    /// </summary>
    public const float MaxSegment = 30f;
    /// <summary>metres of noise forgiven on a claim's numbers</summary>
    public const float SenderSlack = 0.05f;
    /// <summary>
    /// Replica drift from the host's position, in metres. Past 1 m the fence disagrees; past
    /// Teleport (6 m) it counts as a teleport.
    /// </summary>
    public const float FenceDrift = 1f;
    public const float Teleport = 6f;
    /// <summary>plausible sweep length</summary>
    public const float MaxSweep = 3f;
    /// <summary>
    /// The metre charged when a last box is reported but cannot be used.
    /// </summary>
    public const float UnknownSweep = 1f;
    public const float DefaultTolerance = 0.4f;
    public const float DefaultBodyRadius = 0.45f;
    public const float MinTolerance = 0.3f;
    public const float MaxTolerance = 1.3f;
    public const float MaxSpeedGap = 0.1f;
    /// <summary>
    /// The current box must lie within this distance of the weapon path, and the distance is then
    /// added to the reach.
    /// </summary>
    public const float PathTolerance = 0.3f;
    /// <summary>
    /// Bounds the pairwise scan in SwingShape to at most 514 points: 256 path, 256 start-path, the
    /// current box and the last box.
    /// </summary>
    public const int MaxPathPoints = 256;
    public const float FenceYaw = 30f;

    /// <summary>
    /// True only when none of the three values is NaN or infinite.
    /// </summary>
    public static bool Finite(float a, float b, float c) => !float.IsNaN(a) && !float.IsInfinity(a) && !float.IsNaN(b) && !float.IsInfinity(b) && !float.IsNaN(c) && !float.IsInfinity(c);

    /// <summary>
    /// Zero or negative means no shape. 15 itself is allowed.
    /// </summary>
    public static bool ValidReach(float r) => r > 0f && r <= MaxReach;

    /// <summary>
    /// Shortest distance from a point to a polyline; NaN for an empty line.
    /// </summary>
    public static float PolylineDist3(IReadOnlyList<ReachPoint> line, float px, float py, float pz)
    {
        // NaN lets callers' finiteness checks reject an empty line.
        if (line == null || line.Count == 0)
            return float.NaN;
        // Seeding with the first point covers a one-point line, where the loop never runs.
        float best = Dist3(line[0].X, line[0].Y, line[0].Z, px, py, pz);
        for (int i = 1; i < line.Count; i++)
            best = Math.Min(best, PointSegDist3(line[i - 1].X, line[i - 1].Y, line[i - 1].Z,
                line[i].X, line[i].Y, line[i].Z, px, py, pz));
        return best;
    }

    /// <summary>
    /// The hitbox's reach envelope: <c>|HalfHeight| + Radius + sweep</c>. The sweep is the
    /// distance from the current box to the last one, clamped to <see cref="MaxSweep"/>; no last
    /// box means no sweep, and an unusable last box counts as one metre of unknown sweep.
    /// Without a current box there is no envelope.
    /// </summary>
    public static bool Envelope(in HitBoxRaw hb, out float reach, out float sweep, out bool sweepUnknown)
    {
        reach = 0f;
        sweep = 0f;
        sweepUnknown = false;
        // There is no envelope without a present, finite current box with a positive radius.
        if (hb.CurrentHasValue != Net.ReachBoxcastRelation.Present || !Finite(hb.CX, hb.CY, hb.CZ)
            || !float.IsFinite(hb.HalfHeight) || !float.IsFinite(hb.Radius) || hb.Radius <= 0f)
            return false;
        if (hb.LastHasValue == Net.ReachBoxcastRelation.Absent)
        {
            sweep = 0f;
        }
        else if (hb.LastHasValue == Net.ReachBoxcastRelation.Present && Finite(hb.LX, hb.LY, hb.LZ))
        {
            // Boxes 5 m apart give a sweep of 3.
            sweep = Math.Min(Dist3(hb.CX, hb.CY, hb.CZ, hb.LX, hb.LY, hb.LZ), MaxSweep);
        }
        else
        {
            // A last box was reported but is absent of usable numbers.
            sweep = 1f;
            sweepUnknown = true;
        }
        // HalfHeight may be negative, so its size is taken. For example, -0.5, radius 0.3 and
        // sweep 1 give 1.8.
        float envelope = Math.Abs(hb.HalfHeight) + hb.Radius + sweep;
        // The outputs are reset so a rejected envelope reports no sweep.
        if (!float.IsFinite(envelope) || !ValidReach(envelope))
        {
            sweep = 0f;
            sweepUnknown = false;
            return false;
        }
        reach = envelope;
        return true;
    }

    /// <summary>
    /// Whether the sender's own frame reproduces a segment: the hit point lies within reach of it
    /// and the caster point within the sweep, each with a little slack.
    /// </summary>
    public static bool SenderConsistent(
        float ax, float ay, float az, float bx, float by, float bz, float r, float sweep,
        float hx, float hy, float hz, float cpx, float cpy, float cpz)
    {
        if (!ValidReach(r) || !float.IsFinite(sweep) || sweep < 0f
            || !Finite(ax, ay, az) || !Finite(bx, by, bz) || !Finite(hx, hy, hz)
            || !Finite(cpx, cpy, cpz))
            return false;
        // The hit point is tested against the reach, and the caster point against the sweep, along
        // the same segment.
        return PointSegDist3(ax, ay, az, bx, by, bz, hx, hy, hz) <= r + SenderSlack
            && PointSegDist3(ax, ay, az, bx, by, bz, cpx, cpy, cpz) <= sweep + SenderSlack;
    }

    /// <summary>
    /// Builds a swing segment from the weapon path, the start path and the current and last boxes.
    /// The current box must lie on the path within <see cref="PathTolerance"/>. The segment joins
    /// the two farthest-apart points, and the reach is the hitbox size plus the farthest point's
    /// distance from that segment, the path distance and any unknown sweep.
    /// </summary>
    public static bool SwingShape(in HitBoxRaw hb, IReadOnlyList<ReachPoint> path,
        IReadOnlyList<ReachPoint> startPath,
        out float ax, out float ay, out float az, out float bx, out float by, out float bz,
        out float reach, out float pathDistance)
    {
        ax = ay = az = bx = by = bz = 0f;
        reach = 0f;
        pathDistance = float.NaN;
        // The point cap is checked before the set is allocated.
        if (path == null || path.Count == 0 || path.Count > MaxPathPoints || hb.CurrentHasValue != ReachBoxcastRelation.Present
            || !Finite(hb.CX, hb.CY, hb.CZ) || !float.IsFinite(hb.HalfHeight)
            || !float.IsFinite(hb.Radius) || hb.Radius <= 0f)
            return false;
        // A null start path counts as empty.
        int startCount = startPath != null ? startPath.Count : 0;
        if (startCount > MaxPathPoints)
            return false;
        for (int i = 0; i < path.Count; i++)
            if (!Finite(path[i].X, path[i].Y, path[i].Z))
                return false;
        for (int i = 0; i < startCount; i++)
            if (!Finite(startPath[i].X, startPath[i].Y, startPath[i].Z))
                return false;
        pathDistance = PolylineDist3(path, hb.CX, hb.CY, hb.CZ);
        if (!float.IsFinite(pathDistance) || pathDistance > PathTolerance)
            return false;
        bool hasPrevious = hb.LastHasValue == Net.ReachBoxcastRelation.Present && Finite(hb.LX, hb.LY, hb.LZ);
        // An absent last box means no sweep. A reported but unusable one adds a metre.
        bool unknownSweep = hb.LastHasValue != Net.ReachBoxcastRelation.Absent && !hasPrevious;
        // The two extra slots hold the current box and the optional last box. The set always has
        // at least two points, so a pair always exists.
        var set = new ReachPoint[path.Count + startCount + 2];
        int count = 0;
        for (int i = 0; i < path.Count; i++) set[count++] = path[i];
        for (int i = 0; i < startCount; i++) set[count++] = startPath[i];
        set[count++] = new ReachPoint(hb.CX, hb.CY, hb.CZ);
        if (hasPrevious) set[count++] = new ReachPoint(hb.LX, hb.LY, hb.LZ);
        // Stable first-maximum scan.
        int ia = 0, ib = 0;
        // Starting below zero means even coincident points still yield the pair (0,1).
        float best = -1f;
        for (int i = 0; i < count; i++)
            for (int j = i + 1; j < count; j++)
            {
                float d = Dist3(set[i].X, set[i].Y, set[i].Z, set[j].X, set[j].Y, set[j].Z);
                if (d > best) { best = d; ia = i; ib = j; }
            }
        var a = set[ia]; var b = set[ib];
        // Points off the chosen segment widen the reach by their largest distance from it.
        float farthest = 0f;
        for (int i = 0; i < count; i++)
            farthest = Math.Max(farthest, PointSegDist3(a.X, a.Y, a.Z, b.X, b.Y, b.Z, set[i].X, set[i].Y, set[i].Z));
        // For example, half height 0.4, radius 0.2, farthest 0.3, path distance 0.1 and an unknown
        // sweep give 2.0.
        float envelope = Math.Abs(hb.HalfHeight) + hb.Radius + farthest + pathDistance + (unknownSweep ? 1f : 0f);
        if (!float.IsFinite(envelope) || !ValidReach(envelope) || Dist3(a.X, a.Y, a.Z, b.X, b.Y, b.Z) > MaxSegment)
            return false;
        ax = a.X; ay = a.Y; az = a.Z;
        bx = b.X; by = b.Y; bz = b.Z;
        reach = envelope;
        return true;
    }

    /// <summary>
    /// The engine's placement, <c>root + rotation * offset</c>, with the rotation expanded
    /// exactly as Unity's quaternion-vector rotate.
    /// </summary>
    public static ReachPoint Place(float rootX, float rootY, float rootZ, float qx, float qy, float qz, float qw,
                                   float ox, float oy, float oz)
    {
        // t = 2·cross(q.xyz, offset), and the result is offset + w·t + cross(q.xyz, t). The
        // identity (0,0,0,1) returns root + offset.
        float tx = 2f * (qy * oz - qz * oy);
        float ty = 2f * (qz * ox - qx * oz);
        float tz = 2f * (qx * oy - qy * ox);
        return new ReachPoint(
            rootX + (ox + qw * tx + (qy * tz - qz * ty)),
            rootY + (oy + qw * ty + (qz * tx - qx * tz)),
            rootZ + (oz + qw * tz + (qx * ty - qy * tx)));
    }

    /// <summary>
    /// The tolerance a reach check allows: the base, a share of the reach, and the distance the
    /// target may travel in one frame at the given speed, clamped to the legal range.
    /// </summary>
    public static float Tolerance(float reach, float speed, float dt, float baseTol)
    {
        // A negative or non-finite base falls back to 0.4.
        if (!float.IsFinite(baseTol) || baseTol < 0f) baseTol = DefaultTolerance;
        // The follow share is 8% of the reach, capped at 0.4. A reach of 2 gives 0.16; a reach of
        // 5 or more gives 0.4.
        float follow = float.IsFinite(reach) && reach > 0f ? Math.Min(DefaultTolerance, 0.08f * reach) : DefaultTolerance;
        // The frame time is never taken as shorter than 1/60 s.
        float delta = float.IsFinite(dt) && dt > 0f ? Math.Max(dt, 1f / 60f) : 1f / 60f;
        // Travel is capped at 0.5 m, and an unusable speed is charged the full 0.5.
        float travel = float.IsFinite(speed) && speed >= 0f ? Math.Min(0.5f, speed * delta) : 0.5f;
        // For example, base 0.4, reach 2, speed 6 and dt 1/60 give 0.4 + 0.16 + 0.1 = 0.66.
        return Math.Clamp(baseTol + follow + travel, MinTolerance, MaxTolerance);
    }

    /// <summary>
    /// Overload without yaw or pivot.
    /// </summary>
    public static bool OutOfReach(
        float ax, float az, float bx, float bz, float reach, float px, float pz,
        float shiftX, float shiftZ, float bodyRadius, float tolerance,
        out float distance, out float limit) =>
        OutOfReach(ax, az, bx, bz, reach, px, pz, shiftX, shiftZ, 0f, 0f, 0f,
            bodyRadius, tolerance, out distance, out limit);

    /// <summary>
    /// The reach rule in the victim's frame: the segment is tested as it is, moved by the
    /// declared root motion, and, when there is a yaw change, also turned around the pivot.
    /// The hit is out of reach only when all of them are beyond the limit.
    /// Every non-finite input fails closed.
    /// </summary>
    public static bool OutOfReach(
        float ax, float az, float bx, float bz, float reach, float px, float pz,
        float shiftX, float shiftZ, float pivotX, float pivotZ, float yawDelta,
        float bodyRadius, float tolerance, out float distance, out float limit)
    {
        distance = 0f; limit = 0f;
        // Any rejected input returns false, so the hit is not marked out of reach, and distance
        // and limit stay zero.
        if (!ValidReach(reach) || !float.IsFinite(ax) || !float.IsFinite(az)
            || !float.IsFinite(bx) || !float.IsFinite(bz)
            || !float.IsFinite(px) || !float.IsFinite(pz)
            || !float.IsFinite(shiftX) || !float.IsFinite(shiftZ)
            || !float.IsFinite(pivotX) || !float.IsFinite(pivotZ) || !float.IsFinite(yawDelta)
            || !float.IsFinite(bodyRadius) || bodyRadius < 0f
            || !float.IsFinite(tolerance) || tolerance < 0f)
            return false;
        // Reach 2, body 0.45 and tolerance 0.66 give a limit of 3.11.
        limit = reach + bodyRadius + tolerance;
        float da = PointSegDistXZ(ax, az, bx, bz, px, pz);
        float dLinear = PointSegDistXZ(ax + shiftX, az + shiftZ, bx + shiftX, bz + shiftZ, px, pz);
        // Without a yaw change, the turned test is the same as the shifted one.
        float dFullYaw = dLinear;
        if (yawDelta != 0f)
        {
            // Both ends turn about the pivot, and the pivot itself then moves by the declared
            // shift.
            TurnXZ(ax - pivotX, az - pivotZ, yawDelta, out float rax, out float raz);
            TurnXZ(bx - pivotX, bz - pivotZ, yawDelta, out float rbx, out float rbz);
            float cx = pivotX + shiftX, cz = pivotZ + shiftZ;
            dFullYaw = PointSegDistXZ(cx + rax, cz + raz, cx + rbx, cz + rbz, px, pz);
        }
        // The closest of the three is reported even when the hit is refused.
        distance = Math.Min(da, Math.Min(dLinear, dFullYaw));
        // Strictly beyond: exactly touching the limit still keeps the hit.
        return float.IsFinite(distance) && da > limit && dLinear > limit && dFullYaw > limit;
    }

    /// <summary>
    /// Turning (0,1) by 90 gives (1,0), the same sense as a positive yaw about Y.
    /// </summary>
    public static void TurnXZ(float x, float z, float degrees, out float rx, out float rz)
    {
        float angle = degrees * (MathF.PI / 180f), c = MathF.Cos(angle), s = MathF.Sin(angle);
        rx = x * c + z * s; rz = -x * s + z * c;
    }

    public static float YawDelta(float a, float b)
    {
        // C#'s % keeps the sign of a − b, so the result lies within ±360 before wrapping. For
        // example, 350 and 10 give 340, which wraps to -20.
        float d = (a - b) % 360f;
        if (d > 180f) d -= 360f; else if (d < -180f) d += 360f;
        return d;
    }

    public static ReachSkip Gate(
        ReachCheckMode mode, float reach, bool timed, bool hasPosition, bool guarded,
        bool hasReplicaPosition, float driftX, float driftZ) =>
        Gate(mode, reach, timed, hasPosition, guarded, hasReplicaPosition, driftX, driftZ, 0f);

    /// <summary>
    /// The reason a reach check is skipped, checked in order so the first failing one is the
    /// one that gets logged: no shape, check turned off, untimed claim, no position, guarded,
    /// then a replica whose position or yaw disagrees with the host's.
    /// </summary>
    public static ReachSkip Gate(
        ReachCheckMode mode, float reach, bool timed, bool hasPosition, bool guarded,
        bool hasReplicaPosition, float driftX, float driftZ, float yawDelta)
    {
        // The first reason that applies is returned, so the order decides which one is logged.
        if (!ValidReach(reach)) return ReachSkip.NoShape;
        if (mode == ReachCheckMode.Off) return ReachSkip.Off;
        if (!timed) return ReachSkip.Fallback;
        if (!hasPosition) return ReachSkip.NoPosition;
        if (guarded) return ReachSkip.Guarded;
        if (hasReplicaPosition)
        {
            // A non-finite drift counts as disagreement, not as a teleport.
            if (!float.IsFinite(driftX) || !float.IsFinite(driftZ)) return ReachSkip.FenceDisagree;
            float drift = MathF.Sqrt((driftX * driftX) + (driftZ * driftZ));
            // Teleport is tested first because any drift over 6 m is also over 1 m.
            if (drift > Teleport) return ReachSkip.Teleport;
            if (drift > FenceDrift) return ReachSkip.FenceDisagree;
            // A yaw gap over 30° either way disagrees, and so does a NaN yaw.
            if (!float.IsFinite(yawDelta) || Math.Abs(yawDelta) > FenceYaw) return ReachSkip.FenceDisagree;
        }
        return ReachSkip.None;
    }

    public static float Dist3(float ax, float ay, float az, float bx, float by, float bz)
    {
        float dx = ax - bx, dy = ay - by, dz = az - bz;
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    public static float PointSegDistXZ(float ax, float az, float bx, float bz, float px, float pz)
    {
        float vx = bx - ax, vz = bz - az;
        float lenSq = vx * vx + vz * vz;
        // A segment shorter than 1e-6 counts as point a. The clamp keeps the nearest point on the
        // segment.
        float t = lenSq > 1e-12f ? Math.Clamp(((px - ax) * vx + (pz - az) * vz) / lenSq, 0f, 1f) : 0f;
        float qx = px - (ax + vx * t), qz = pz - (az + vz * t);
        return MathF.Sqrt(qx * qx + qz * qz);
    }

    public static float PointSegDist3(float ax, float ay, float az, float bx, float by, float bz, float px, float py, float pz)
    {
        float vx = bx - ax, vy = by - ay, vz = bz - az;
        float lenSq = vx * vx + vy * vy + vz * vz;
        float t = lenSq > 1e-12f ? Math.Clamp(((px - ax) * vx + (py - ay) * vy + (pz - az) * vz) / lenSq, 0f, 1f) : 0f;
        return Dist3(px, py, pz, ax + vx * t, ay + vy * t, az + vz * t);
    }
}
