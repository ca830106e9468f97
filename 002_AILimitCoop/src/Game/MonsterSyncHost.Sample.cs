using AILimitCoop.Net;
using AILimitCoop.Util;

namespace AILimitCoop.Game;

public sealed partial class MonsterSyncHost
{
    /// <summary>How often a monster without a usable animator is asked for one again.</summary>
    private const float SamplerProbeInterval = 1f;

    /// Reads one monster this peer streams into its State: identity, encounter stamp, position and
    /// yaw, health, flags, break gauges and animator pose. A monster seen dead for the first time
    /// starts its death stream, which then runs until it has settled or timed out.
    private void Sample(Entry e, float now, int levelId)
    {
        var m = e.M;
        var s = e.State;
        s.InstanceId = e.InstanceId;
        try { s.DefineId = m._Define?.ID ?? 0; } catch { s.DefineId = 0; }
        var stamp = EncounterStamp?.Invoke(e.InstanceId) ?? default;
        s.EncounterEpoch = stamp.Epoch;
        s.EncounterAttempt = stamp.Attempt;

        // The root transform is preferred; without one the yaw keeps its last value.
        var root = GameState.SafeRoot(m);
        var p = root != null ? root.position : GameState.SafePosition(m);
        s.X = p.x; s.Y = p.y; s.Z = p.z;
        if (root != null) s.Yaw = root.eulerAngles.y;
        s.Hp = GameState.SafeHp(m);
        s.HpMax = GameState.SafeHpMax(m);

        // Flags are rebuilt on every sample; the health scaler adds HealthLocked with the base.
        s.Flags = 0;
        if (_health != null) _health.Sample(m, s);
        else s.HpBase = s.HpMax;
        bool dead = s.Hp <= 0f;
        if (dead) s.Flags |= MonsterFlags.Dead;
        BeginFacts(e, now);
        if (Engaged(e)) s.Flags |= MonsterFlags.Engaged;
        // Each query is guarded on its own, so one failure leaves the other flags intact.
        try { if (m.IsSleep()) s.Flags |= MonsterFlags.Sleeping; } catch { }
        try { if (m.IsHide() || !ObjectOn(root)) s.Flags |= MonsterFlags.Hidden; } catch { }
        try { if (m._ActorModel?.IsInvincible?.Value == true) s.Flags |= MonsterFlags.Invincible; } catch { }
        try { if (m.Machine?.CurrentState?.TryCast<MonsterWeakState>() != null) s.Flags |= MonsterFlags.Weak; } catch { }

        // Break gauges as fractions of 255: confidence full and tenacity empty when unreadable.
        try
        {
            var max = m.GetConfidenceMax();
            s.ConfidenceFraction = max > 0f && float.IsFinite(max) ? Fraction(m.GetConfidence() / max) : (byte)255;
        }
        catch { s.ConfidenceFraction = 255; }
        try
        {
            var maxT = m._Define?.MaxTenacity ?? 0;
            var nowT = m.NowTenacity;
            s.TenacityFraction = maxT > 0 && nowT != null ? Fraction((float)nowT.Value / maxT) : (byte)0;
        }
        catch { s.TenacityFraction = 0; }

        if (e.Sampler == null && now >= e.NextSamplerProbe)
        {
            e.NextSamplerProbe = now + SamplerProbeInterval;
            try
            {
                var anim = m.GetAnimator();
                if (Il2CppUtil.Alive(anim)) e.Sampler = new AnimatorSampler(anim, Array.Empty<int>());
            }
            catch (Exception ex) { Log.Debug($"[MonsterSync] animator of {e.InstanceId} not ready: {ex.Message}"); }
        }
        s.LayerCount = 0;
        s.ParamCount = 0;
        if (e.Sampler != null)
        {
            try
            {
                s.LayerCount = e.Sampler.Sample(s.Layers, s.Params, out s.ParamCount, true);
                s.AnimSpeed = e.Sampler.Animator.speed;
            }
            catch (Exception ex)
            {
                // A failed sampler is dropped and probed for again.
                Log.Debug($"[MonsterSync] pose of {e.InstanceId}: {ex.Message}");
                e.Sampler = null;
                s.LayerCount = s.ParamCount = 0;
            }
        }
        e.Sampled = e.Sampler != null;

        if (!dead)
        {
            // The living pose is remembered, so the death stream can tell when the death animation starts.
            if (s.LayerCount > 0) { e.LivingAnimHash = s.Layers[0].Hash; e.LivingAnimGeneration = s.Layers[0].Generation; }
            e.WasDead = false;
            e.DyingSince = -1f;
            e.DeathAnimationSeen = false;
        }
        else if (!e.WasDead)
        {
            e.WasDead = true;
            e.DyingSince = now;
            e.DeathAnimationSeen = false;
            ContinueDeathStream(e, now, true);
        }
        else if (e.DyingSince >= 0f)
            ContinueDeathStream(e, now, false);
    }

    /// <summary>A 0..1 share as 0..255; out-of-range values saturate and NaN reads as 0.</summary>
    private static byte Fraction(float share)
        => float.IsNaN(share) ? (byte)0 : (byte)Math.Clamp((int)Math.Round(share * 255f), 0, 255);
}
