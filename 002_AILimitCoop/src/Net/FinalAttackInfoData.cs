/*
 * Carries the resolved numbers of one attack hit across the network as a flat run of fields with
 * no length prefix, tag or version. Write emits each field in declaration order and Read rebuilds
 * a fresh value by reading the same types in the same order, so the two methods must always change
 * together. IsFinite lets a caller check the floating-point fields before using a received hit.
 */
namespace AILimitCoop.Net;

// The resolved attack values carried with a hit, in wire order.
public struct FinalAttackInfoData
{
    public float EnemyConfidenceValue, AttackerConfidenceFix, AttackOnShieldEnemyConfidenceValue;
    public int TotalHurt, AttackLevel;
    public float HitBackDistance, HitBackTime;
    public float IncreaseTenacityBreakValue, TenacityBreakTick;
    public float PoisonChangeValue, PunctureChangeValue, InfectChangeValue;
    public int AttackMaterial;
    public string SpecialAttackMaterial;
    public bool SpecialDamageConfidenceTip;
    public float PlayerAnimPauseTime;
    public float DmgPhysics, DmgElectric, DmgPsycho, DmgFire;
    public bool SpecialLightingTip;
    public int AttackInfoType;
    public bool IsNoCameraShake;
    public int SpecialEffectType;

    /// <summary>
    /// Covers each of the fifteen float fields; the int, bool and string fields have no such check,
    /// and neither Write nor Read calls this property.
    /// </summary>
    public bool IsFinite =>
        float.IsFinite(EnemyConfidenceValue) && float.IsFinite(AttackerConfidenceFix) &&
        float.IsFinite(AttackOnShieldEnemyConfidenceValue) && float.IsFinite(HitBackDistance) &&
        float.IsFinite(HitBackTime) && float.IsFinite(IncreaseTenacityBreakValue) &&
        float.IsFinite(TenacityBreakTick) && float.IsFinite(PoisonChangeValue) &&
        float.IsFinite(PunctureChangeValue) && float.IsFinite(InfectChangeValue) &&
        float.IsFinite(PlayerAnimPauseTime) && float.IsFinite(DmgPhysics) &&
        float.IsFinite(DmgElectric) && float.IsFinite(DmgPsycho) && float.IsFinite(DmgFire);

    /// <summary>
    /// Nothing marks where one field ends, so two same-typed fields written in an order Read does
    /// not match still parse and silently swap values, while a type mismatch shifts every later
    /// field.
    /// </summary>
    public void Write(NetWriter w)
    {
        w.Float(EnemyConfidenceValue); w.Float(AttackerConfidenceFix);
        w.Float(AttackOnShieldEnemyConfidenceValue);
        w.Int(TotalHurt); w.Int(AttackLevel);
        w.Float(HitBackDistance); w.Float(HitBackTime);
        w.Float(IncreaseTenacityBreakValue); w.Float(TenacityBreakTick);
        w.Float(PoisonChangeValue); w.Float(PunctureChangeValue); w.Float(InfectChangeValue);
        w.Int(AttackMaterial); w.String(SpecialAttackMaterial);
        w.Bool(SpecialDamageConfidenceTip);
        w.Float(PlayerAnimPauseTime);
        w.Float(DmgPhysics); w.Float(DmgElectric); w.Float(DmgPsycho); w.Float(DmgFire);
        w.Bool(SpecialLightingTip);
        w.Int(AttackInfoType);
        w.Bool(IsNoCameraShake);
        w.Int(SpecialEffectType);
    }

    /// <summary>
    /// Object-initializer assignments run in the order written, so each reader call consumes the
    /// next field on the wire; reordering these lines changes which field receives which value.
    /// </summary>
    public static FinalAttackInfoData Read(NetReader r) => new()
    {
        EnemyConfidenceValue = r.Float(), AttackerConfidenceFix = r.Float(),
        AttackOnShieldEnemyConfidenceValue = r.Float(),
        TotalHurt = r.Int(), AttackLevel = r.Int(),
        HitBackDistance = r.Float(), HitBackTime = r.Float(),
        IncreaseTenacityBreakValue = r.Float(), TenacityBreakTick = r.Float(),
        PoisonChangeValue = r.Float(), PunctureChangeValue = r.Float(), InfectChangeValue = r.Float(),
        AttackMaterial = r.Int(), SpecialAttackMaterial = r.String(),
        SpecialDamageConfidenceTip = r.Bool(),
        PlayerAnimPauseTime = r.Float(),
        DmgPhysics = r.Float(), DmgElectric = r.Float(), DmgPsycho = r.Float(), DmgFire = r.Float(),
        SpecialLightingTip = r.Bool(),
        AttackInfoType = r.Int(),
        IsNoCameraShake = r.Bool(),
        SpecialEffectType = r.Int(),
    };
}
