using System;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Captures the attacker-derived defense flags and attack data (plus the
/// attacker reference) when an attack hits the victim hurtbox, and tracks
/// which attack surface (melee, projectile, hit box) the hit came through.
/// </summary>
public static class AttackDefenseCapture
{
    /// <summary>
    /// One hit's captured data. The default value means nothing was captured.
    /// </summary>
    public struct Capture
    {
        public AttackDefense Defense;
        public IActor Attacker;

        /// <summary>Whether <see cref="Native"/> holds the attack's data.</summary>
        public bool HasInfo;
        public NativeAttackData Native;

        /// <summary>Damage parameter source of the attack.</summary>
        public GameDef.DamageParamDefine Param;

        public byte FightType;
        public UnityEngine.Vector3 HitPoint;
        public UnityEngine.Vector3 AttackCheckDir;

        /// <summary>Attack direction.</summary>
        public UnityEngine.Vector3 BackDir;
    }

    /// <summary>Projectile scope displaced by <see cref="BeginProjectile"/>.</summary>
    public struct ProjectileScope
    {
        public AttackPath Path;
        public Vector3 Dir;
    }

    /// <summary>
    /// The capture is keyed by victim hurtbox pointer and frame. End resets them to zero and -1.
    /// </summary>
    private static nint _hurtbox;            // victim hurtbox instance of the capture
    private static int _frame = -1;          // capture frame
    private static Capture _capture;

    /// <summary>Observability: captures taken vs missing.</summary>
    public static int Captured, Missing;

    /// <summary>
    /// Melee provenance scope depth.
    /// </summary>
    private static int _meleeDepth;
    public static void BeginMelee() => _meleeDepth++;
    /// <summary>
    /// Depth never goes below zero, so an extra End leaves melee closed.
    /// </summary>
    public static void EndMelee() { if (_meleeDepth > 0) _meleeDepth--; }

    /// <summary>Projectile surface of the current scope.</summary>
    private static AttackPath _projectile = AttackPath.Unknown;
    private static Vector3 _projectileDir;

    /// <summary>Observability: how often each provenance scope opens.</summary>
    public static int BulletScopes, FlyingScopes;

    /// <summary>
    /// Enters a projectile surface's scope, returning what it displaced so
    /// overlapping surfaces can restore the outer scope on exit.
    /// </summary>
    public static ProjectileScope BeginProjectile(AttackPath path, Vector3 dir)
    {
        // Callers must hand the returned value to EndProjectile. Nested scopes then unwind
        // innermost first.
        var prior = new ProjectileScope { Path = _projectile, Dir = _projectileDir };
        _projectile = path;
        _projectileDir = dir;
        if (path == AttackPath.BulletFactory) BulletScopes++;
        else if (path == AttackPath.FlyingObject) FlyingScopes++;
        return prior;
    }

    public static void EndProjectile(ProjectileScope previous)
    {
        _projectile = previous.Path;
        _projectileDir = previous.Dir;
    }

    /// <summary>
    /// Reach-attribution scope around a hit box hurt: the hit box and the
    /// center argument it was called with.
    /// </summary>
    public struct ReachScope
    {
        public nint HitBox;
        public Vector3 CenterArg;
    }

    public static ReachScope BeginReach(nint hitBox, Vector3 centerArg)
    {
        // Reach scopes nest the same way. The returned value goes back through EndReach.
        var prior = _reach;
        _reach = new ReachScope { HitBox = hitBox, CenterArg = centerArg };
        HitBoxHurtScopes++;
        return prior;
    }

    public static void EndReach(ReachScope previous) => _reach = previous;

    /// <summary>Clears all provenance scopes.</summary>
    public static void ResetScopes()
    {
        // The capture and the counters are left as they are.
        _meleeDepth = 0;
        _projectile = AttackPath.Unknown;
        _projectileDir = default;
        _reach = default;
    }

    /// <summary>
    /// Provenance of the current hit: the open projectile scope, else melee
    /// when a melee scope is open, else Unknown.
    /// </summary>
    public static AttackPath CurrentPath(out Vector3 projectileDir)
    {
        projectileDir = _projectileDir;
        // An open projectile scope wins over an open melee scope.
        if (_projectile != AttackPath.Unknown) return _projectile;
        return _meleeDepth > 0 ? AttackPath.Melee : AttackPath.Unknown;
    }

    /// <summary>
    /// Arms the capture for the victim's hurtbox. Any exception is absorbed
    /// here and clears the capture.
    /// </summary>
    public static void Begin(IActor attacker, BaseGetHit victim, AttackInfo info,
                             GameDef.DamageParamDefine param, ActorDefine.FightType fightType,
                             Vector3 hitPoint, Vector3 attackCheckDir, Vector3 backDir,
                             float pause)
    {
        try
        {
            if (victim == null) return;
            // The hurtbox is identified by its native object pointer.
            _hurtbox = ((Il2CppObjectBase)victim).Pointer;
            _frame = Time.frameCount;
            var c = new Capture
            {
                Attacker = attacker,
                FightType = (byte)fightType,
                HitPoint = hitPoint,
                AttackCheckDir = attackCheckDir,
                BackDir = backDir,
                Param = param,
            };
            if (param != null)
            {
                // Bit 1 is always set when a param exists, so zero flags mean no param. SkipShield
                // alone gives 3, and both options give 7.
                byte flags = 1;
                if (param.SkipShield) flags |= 2;
                if (param.CanParry) flags |= 4;
                c.Defense = new AttackDefense
                {
                    Flags = flags,
                    ParryCheckLevel = param.ParryCheckLevel,
                    AttackLevel = param.AttackLevel,
                };
            }
            // Without a param, HasInfo stays false and Native and Defense stay at their defaults.
            if (param != null)
            {
                c.HasInfo = true;
                c.Native = new NativeAttackData
                {
                    PhysicsDamage = info.PhysicsDamage,
                    ElectricDamage = info.ElectricDamage,
                    PsychoDamage = info.PsychoDamage,
                    FireDamage = info.FireDamage,
                    ConfidenceDamage = info.ConfidenceDamage,
                    PlayerFinalDamageFix = info.PlayerFinalDamageFix,
                    ConfidenceDamageFix = info.ConfidenceDamageFix,
                    ConfidenceAcquisitionForce = info.ConfidenceAcquisitionForce,
                    PoisonChangeValue = info.PoisonChangeValue,
                    PunctureChangeValue = info.PunctureChangeValue,
                    InfectChangeValue = info.InfectChangeValue,
                    SpecialSkillDamageFix = info.SpecialSkillDamageFix,
                    FallAttackDamageFix = info.FallAttackDamageFix,
                    AttackInfoType = (int)info.AttackInfoType,
                    ParamType = (int)param.Type,
                    ParamId = param.ID,
                    PauseTime = pause,
                };
            }
            // Only one capture is held, and a new hit replaces the previous one.
            _capture = c;
            Captured++;
        }
        catch (Exception e) { Log.Debug("[Hit] defence capture: " + e.Message); End(); }
    }

    public static void End()
    {
        // Clears the hurtbox, the frame and the capture. Counters and scopes are unchanged.
        _hurtbox = IntPtr.Zero;
        _frame = -1;
        _capture = default;
    }

    /// <summary>
    /// The capture armed for this hurtbox on this frame. Anything else (another hurtbox, an
    /// older frame, nothing armed) counts as missing.
    /// </summary>
    public static bool For(BaseGetHit hb, out Capture c)
    {
        c = default;
        if (hb != null && _frame == Time.frameCount && ((Il2CppObjectBase)hb).Pointer == _hurtbox)
        {
            c = _capture;
            return true;
        }
        Missing++;
        return false;
    }

    /// <summary>The open hit box hurt scope, if any.</summary>
    public static bool CurrentReach(out ReachScope s)
    {
        s = _reach;
        return s.HitBox != 0;
    }

    public static string Diagnostics =>
        $"captured={Captured} missing={Missing} bulletScopes={BulletScopes} flyingScopes={FlyingScopes} hitBoxHurts={HitBoxHurtScopes}";

    /// <summary>Observability: how often a hit box hurt scope opens.</summary>
    public static int HitBoxHurtScopes;
    private static ReachScope _reach;
}
