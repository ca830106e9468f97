/*
 * Holds static per-attack state for the host's hit resolution. Begin records the victim hurtbox
 * pointer, the frame number and a Capture of the defence flags and native damage values, and End
 * clears all three. HasExactDefence reports whether such a capture with parameter data is present.
 * Separately, a melee depth counter and a projectile scope describe which kind of attack code is
 * currently running, and CurrentPath reads both. Counters feed the Diagnostics string.
 */
using System;
using UnityEngine;
using AILimitCoop.Net;
using AILimitCoop.Util;
using GameDef = AILimitCoop.IL2.GameDef;
using ActorDefine = AILimitCoop.IL2.ActorDefine;

#nullable disable

namespace AILimitCoop.Game;

/// <summary>
/// Exact first-victim hook for the host's native defence arguments. AttackCheckObj still
/// converts magic/anti-vampire locally and overwrites CanParry before calling every victim;
/// this captures only the immutable expected receiver and is consumed on that same receiver.
/// </summary>
public static class AttackDefenseCapture
{
    /// <summary>
    /// Defense and Native are filled only when Begin received a non-null param, which is also the
    /// only case where HasInfo is true; otherwise they stay default.
    /// </summary>
    public struct Capture
    {
        public AttackDefense Defense;
        public IActor Attacker;
        public bool HasInfo;
        public NativeAttackData Native;
        public GameDef.DamageParamDefine Param;
        public byte FightType;
        public Vector3 HitPoint;
        public Vector3 AttackCheckDir;
        public Vector3 BackDir;
    }
    /// <summary>
    /// IntPtr.Zero means no capture is held.
    /// </summary>
    static IntPtr _hurtbox;
    /// <summary>
    /// Minus one whenever no capture is held.
    /// </summary>
    static int _frame = -1;
    static Capture _capture;
    public static int Captured, Missing;
    /// <summary>Prevents child or near-miss BeMeleeAttacked invocations from becoming attacks.</summary>
    static int _meleeDepth;
    /// <summary>Immutable native projectile root for the enclosing host melee resolver.</summary>
    static AttackPath _projectile = AttackPath.Unknown;
    static Vector3 _projectileDir;
    public static int BulletScopes, FlyingScopes;

    public static void BeginMelee() => _meleeDepth++;
    /// <summary>
    /// Clamped at zero, so an unmatched EndMelee cannot push the depth negative.
    /// </summary>
    public static void EndMelee() { if (_meleeDepth > 0) _meleeDepth--; }

    public struct ProjectileScope { public AttackPath Path; public Vector3 Dir; }
    /// <summary>
    /// Scopes nest by handing back the previous one. For example, an outer BulletFactory scope
    /// followed by an inner FlyingObject scope returns the bullet scope, and passing it to
    /// EndProjectile restores the bullet path and its direction.
    /// </summary>
    public static ProjectileScope BeginProjectile(AttackPath path, Vector3 dir)
    {
        var prev = new ProjectileScope { Path = _projectile, Dir = _projectileDir };
        _projectile = path; _projectileDir = dir;
        // Only these two kinds are counted; other paths still become the active scope.
        if (path == AttackPath.BulletFactory) BulletScopes++;
        else if (path == AttackPath.FlyingObject) FlyingScopes++;
        return prev;
    }
    public static void EndProjectile(ProjectileScope previous)
    { _projectile = previous.Path; _projectileDir = previous.Dir; }
    /// <summary>
    /// Drops all open melee and projectile nesting, after which CurrentPath returns Unknown with a
    /// zero direction.
    /// </summary>
    public static void ResetScopes()
    { _meleeDepth = 0; _projectile = AttackPath.Unknown; _projectileDir = default; }
    /// <summary>
    /// An active projectile scope takes precedence over melee depth. The direction is always the
    /// last stored projectile direction, so inside melee with no projectile this returns Melee and
    /// a zero vector.
    /// </summary>
    public static AttackPath CurrentPath(out Vector3 projectileDir)
    {
        projectileDir = _projectileDir;
        if (_projectile != AttackPath.Unknown) return _projectile;
        return _meleeDepth > 0 ? AttackPath.Melee : AttackPath.Unknown;
    }

    public static void Begin(IActor attacker, BaseGetHit victim, AttackInfo info, GameDef.DamageParamDefine param,
        ActorDefine.FightType fightType, Vector3 hitPoint, Vector3 attackCheckDir, Vector3 backDir, float pause)
    {
        try
        {
            // A null victim returns early and leaves any earlier capture untouched.
            if (victim == null) return;
            _hurtbox = victim.Pointer;
            _frame = UnityEngine.Time.frameCount;
            var capture = new Capture { Attacker = attacker, FightType = (byte)fightType, HitPoint = hitPoint,
                AttackCheckDir = attackCheckDir, BackDir = backDir, Param = param };
            // Without param, the capture keeps only the attacker, fight type, points and
            // directions, and HasInfo stays false.
            if (param != null)
            {
                // FlagSynchronised is always set. The parry and shield bits are copied from param
                // as it is at this moment, so later changes to param do not alter Flags.
                byte flags = (byte)(AttackDefense.FlagSynchronised | (param.SkipShield ? AttackDefense.FlagSkipShield : 0) |
                             (param.CanParry ? AttackDefense.FlagCanParry : 0));
                capture.Defense = new AttackDefense { Flags = flags, ParryCheckLevel = param.ParryCheckLevel,
                    AttackLevel = param.AttackLevel };
                capture.HasInfo = true;
                capture.Native = new NativeAttackData { PhysicsDamage = info.PhysicsDamage,
                    ElectricDamage = info.ElectricDamage, PsychoDamage = info.PsychoDamage,
                    FireDamage = info.FireDamage, ConfidenceDamage = info.ConfidenceDamage,
                    PlayerFinalDamageFix = info.PlayerFinalDamageFix, ConfidenceDamageFix = info.ConfidenceDamageFix,
                    ConfidenceAcquisitionForce = info.ConfidenceAcquisitionForce,
                    PoisonChangeValue = info.PoisonChangeValue,
                    PunctureChangeValue = info.PunctureChangeValue,
                    InfectChangeValue = info.InfectChangeValue,
                    SpecialSkillDamageFix = info.SpecialSkillDamageFix,
                    FallAttackDamageFix = info.FallAttackDamageFix,
                    AttackInfoType = (int)info.AttackInfoType, ParamType = (int)param.Type,
                    ParamId = param.ID, PauseTime = pause };
            }
            // The capture is assigned only after all fields are built. If building throws, the
            // handler calls End, so a failed Begin leaves no capture rather than a partial one.
            _capture = capture;
            Captured++;
        }
        catch (Exception e) { Log.Debug("[Hit] defence capture: " + e.Message); End(); }
    }
    /// <summary>
    /// Clears the pointer, the frame and the capture together, so HasExactDefence is false
    /// afterwards.
    /// </summary>
    public static void End() { _hurtbox = IntPtr.Zero; _frame = -1; _capture = default; }
    /// <summary>Heavy melee parry uses this same exact receiver capture; never apply it Early.</summary>
    public static bool HasExactDefence => _hurtbox != IntPtr.Zero && _capture.HasInfo;
    public static string Diagnostics => $"captured={Captured} missing={Missing} bulletScopes={BulletScopes} flyingScopes={FlyingScopes}";
}
