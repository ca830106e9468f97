using System;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Angles are in degrees. Reach is measured on the x/z ground plane and height on y.
    /// </summary>
    public static class PvpFinisherRules
    {
        /// <summary>
        /// How long after a parry the armed defender may still pay it back, on the
        /// host's clock.
        /// </summary>
        public const float RiposteWindow = 1.4f;

        /// <summary>
        /// What the wire costs: a constant slack, since the guest never holds the
        /// host's clock.
        /// </summary>
        public const float NetworkSlack = 0.6f;

        /// <summary>Reach and cone of a riposte, tested where the parry landed.</summary>
        public const float RiposteReach = 2.6f;
        /// <summary>
        /// The largest angle allowed between the attacker's facing and the target, on either side.
        /// </summary>
        public const float RiposteCone = 60f;

        /// <summary>
        /// Reach of a backstab.
        /// </summary>
        public const float BackstabReach = 2.2f;
        /// <summary>Narrower than the riposte's cone.</summary>
        public const float BackstabCone = 50f;
        /// <summary>
        /// How far off the victim's own facing the strike must come from: the gap
        /// between the victim's facing and the direction toward the attacker must be
        /// at least 180 degrees minus this.
        /// </summary>
        public const float BackstabBehind = 60f;

        /// <summary>
        /// Largest height difference between attacker and target at which a finisher
        /// may still land.
        /// </summary>
        public const float MaxHeight = 1.2f;

        /// <summary>
        /// Added to the reach, and on the victim's side the extra angle also widens BackstabBehind.
        /// A backstab judged there reaches 2.2 + 1.5 = 3.7.
        /// </summary>
        public const float VictimExtraReach = 1.5f;
        public const float VictimExtraAngle = 30f;

        /// <summary>Extra height allowance when the victim's side judges the strike.</summary>
        public const float VictimExtraHeight = 0.6f;

        /// <summary>
        /// Damage never returns more, and finisher messages above it are refused.
        /// </summary>
        public const float MaxDamage = 1000000f;

        /// <summary>Longest delay between the start of the animation and the strike.</summary>
        public const float MaxStrikeDelay = 5f;

        /// <summary>The longest stagger a guard break may carry.</summary>
        public const float MaxBrokenSeconds = 8f;
        /// <summary>
        /// BrokenOpen needs strictly more than this much stagger left.
        /// </summary>
        public const float BrokenLead = 0.25f;
        public const float BrokenSlack = 0.6f;

        /// <summary>Where the attacker stands after a backstab, on its own side of
        /// the victim's back.</summary>
        public const float Spacing = 1.4f;
        /// <summary>
        /// How far the strike may pull the attacker off where it was standing.
        /// </summary>
        public const float MaxSpacingMove = 2.2f;

        public const float StrikeTimeout = 6f;

        /// <summary>
        /// The shortest protection a parried strike keeps past the guard standing again.
        /// </summary>
        public const float WakeTail = 0.5f;

        /// <summary>
        /// The longest the guard outlives its own parry.
        /// </summary>
        public const float WakeProtectCap = 4.5f;

        /// <summary>How far past the strike the guard stays protected: until shortly after
        /// the victim stands up again, but never beyond the cap.</summary>
        public static float ProtectedUntil(float struckAt, float upAt)
        {
            // With a strike at 10: upAt 11 gives 11.5; upAt 20 gives the cap of 14.5; upAt 8 gives
            // 10.5, since an earlier wake counts from the strike; NaN gives 14.5.
            float capped = struckAt + WakeProtectCap;
            return float.IsFinite(upAt) ? Math.Min(capped, Math.Max(struckAt, upAt) + WakeTail) : capped;
        }

        /// <summary>
        /// Where the attacker stands after a backstab: <see cref="Spacing"/> out from
        /// the attacker toward the victim, facing the victim.
        ///
        /// Null where the two stand on the same spot and the strike says nothing about
        /// the bearing, or where the point would lie too far from the victim.
        /// </summary>
        public static (float x, float z, float yaw)? SpacingSpot(
            float ax, float az, float vx, float vz)
        {
            float dx = vx - ax, dz = vz - az;
            float d = MathF.Sqrt(dx * dx + dz * dz);
            // Closer than 0.05, or with non-finite positions, the bearing is undefined.
            if (!float.IsFinite(d) || d < 0.05f) return null;
            float ux = dx / d, uz = dz / d;
            // The attacker at (0,0) and the victim at (0,3) give the spot (0,1.4), which is 1.6
            // from the victim. With the victim at (0,5) the spot is 3.6 away and is refused below.
            float spotX = ax + ux * Spacing, spotZ = az + uz * Spacing;
            // Too far from the victim: leave the attacker where it is.
            float ex = spotX - vx, ez = spotZ - vz;
            // Squared to avoid a root; the spot must lie within 2.2 of the victim.
            if (ex * ex + ez * ez > 2.2f * 2.2f) return null;
            float yaw = MathF.Atan2(-ux, -uz) * (180f / MathF.PI);
            return (spotX, spotZ, yaw);
        }

        /// <summary>
        /// NaN and exactly BrokenLead both count as closed.
        /// </summary>
        public static bool BrokenOpen(float left) => float.IsFinite(left) && left > BrokenLead;

        /// <summary>
        /// Whether a riposte is still allowed this long after the parry.
        /// </summary>
        public static bool RiposteOpen(float sinceParry) =>
            float.IsFinite(sinceParry) && sinceParry >= 0f && sinceParry <= RiposteWindow;

        /// <summary>
        /// Whether the victim accepts a riposte this long after it was parried, allowing
        /// for the wire's slack before the parry.
        /// </summary>
        public static bool VictimAcceptsRiposte(float sinceParried) =>
            float.IsFinite(sinceParried) &&
            sinceParried >= -NetworkSlack &&
            sinceParried <= 2.0f;

        /// <summary>
        /// What the strike removes: the native damage scaled by the weapons share.
        /// </summary>
        public static float Damage(float native, float weaponsShare)
        {
            // Non-positive or non-finite native damage deals nothing.
            if (!float.IsFinite(native) || native <= 0f) return 0f;
            // An unmeasured share falls back to half.
            float share = float.IsFinite(weaponsShare) ? Math.Clamp(weaponsShare, 0.05f, 1f) : 0.5f;
            // Native 200 at share 0.3 deals 60. A share of 0.01 is raised to 0.05 and deals 10. A
            // NaN share deals 100.
            return Math.Min(native * share, MaxDamage);
        }

        /// <summary>Angle in degrees between a facing yaw and a direction on the ground;
        /// 180 when either is undefined.</summary>
        public static float AngleTo(float yawDeg, float dx, float dz)
        {
            float length = MathF.Sqrt(dx * dx + dz * dz);
            // Written as a negated comparison so a NaN length also returns 180.
            if (!(length > 0.0001f) || !float.IsFinite(yawDeg)) return 180f;
            float radians = yawDeg * (MathF.PI / 180f);
            // Yaw 0 faces +z and yaw 90 faces +x. This is the dot product of that facing with the
            // unit direction.
            float cos = (MathF.Sin(radians) * dx + MathF.Cos(radians) * dz) / length;
            // The clamp keeps rounding past ±1 from turning Acos into NaN.
            return MathF.Acos(Math.Clamp(cos, -1f, 1f)) * (180f / MathF.PI);
        }

        /// <summary>
        /// Whether a finisher of <paramref name="kind"/> from the attacker reaches the target.
        /// The victim's side judges with extra reach, angle and height, and does not test the
        /// attacker's facing.
        /// </summary>
        public static bool InReach(PvpFinisherKind kind, float ax, float ay, float az, float attackerYaw,
            float tx, float ty, float tz, float targetYaw, bool victimSide)
        {
            float dx = tx - ax, dy = ty - ay, dz = tz - az;
            if (!float.IsFinite(dx) || !float.IsFinite(dy) || !float.IsFinite(dz)) return false;
            float extraReach = victimSide ? VictimExtraReach : 0f;
            float extraAngle = victimSide ? VictimExtraAngle : 0f;
            // On the victim's side the height limit is 1.2 + 0.6 = 1.8.
            if (MathF.Abs(dy) > MaxHeight + (victimSide ? VictimExtraHeight : 0f)) return false;
            float reach = (kind == PvpFinisherKind.Backstab ? BackstabReach : RiposteReach) + extraReach;
            float flat = dx * dx + dz * dz;
            if (flat > reach * reach) return false;
            // Within 0.2 flat, since 0.04 is 0.2 squared, a riposte passes with no angle test. A
            // backstab fails, because its side cannot be judged.
            if (flat < 0.04f) return kind != PvpFinisherKind.Backstab;
            float cone = (kind == PvpFinisherKind.Backstab ? BackstabCone : RiposteCone) + extraAngle;
            // The victim's side never tests the attacker's facing.
            if (!victimSide && AngleTo(attackerYaw, dx, dz) > cone) return false;
            if (kind != PvpFinisherKind.Backstab) return true;
            // Measures from the target's facing toward the attacker. It must be at least 120
            // degrees, or 90 on the victim's side.
            return AngleTo(targetYaw, -dx, -dz) >= 180f - (BackstabBehind + extraAngle);
        }
    }
}
