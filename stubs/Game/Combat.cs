// Stand-in for the game's hits on a player body: the attack check that lands an attacker's strikes on the hurtboxes
// they reach, the final attack values worked out from an attack, and a hit taken through the player's damage path.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BaseGetHit
{
    /// <summary>A hit on a player body: its total hurt, scaled by the game's hostile ratio, through the player's damage path.</summary>
    void HurtPlayer(IActor attacker, FinalAttackInfo fin)
    {
        var player = GetComponentInParent<Player>();
        if (!player) return;
        player.DecreaseHp(fin.TotalHurt * new ActorUtility().GetHostileDamageRatio(attacker, player));
        player.DrainSync(fin.EnemyConfidenceValue);
    }
}

public partial class HurtUtility
{
    /// <summary>An attack's final values: each kind of damage the attack carries, and their sum as the total hurt.</summary>
    static FinalAttackInfo Final(AttackInfo info, GameDef.DamageParamDefine param) => new()
    {
        AttackInfoType = info.AttackInfoType,
        AttackLevel = param?.AttackLevel ?? 0,
        dmg_Physics = info.PhysicsDamage,
        dmg_Fire = info.FireDamage,
        dmg_Electric = info.ElectricDamage,
        dmg_Psycho = info.PsychoDamage,
        PoisonChangeValue = info.PoisonChangeValue,
        PunctureChangeValue = info.PunctureChangeValue,
        InfectChangeValue = info.InfectChangeValue,
        EnemyConfidenceValue = info.ConfidenceDamage,
        TotalHurt = (int)MathF.Round(info.PhysicsDamage + info.FireDamage + info.ElectricDamage + info.PsychoDamage),
    };
}

public partial class HurtUtility
{
    /// <summary>An execution takes this share of the victim's life.</summary>
    const float ExecutionShare = 0.6f;

    static int ExecutionDamage(IActor victim, GameDef.DamageSourceType type)
        => (int)MathF.Round((victim is Player p ? p.HpMax : victim is Logic.Monster m ? m.HpMax : victim.GetHPMax()) * ExecutionShare);
}

public partial class AttackCheckUtility
{
    /// <summary>The hurtboxes the owner's attack boxes reach this fixed frame, with the attack each one takes.</summary>
    public readonly List<(BaseGetHit Hurtbox, AttackInfo Attack)> Reached = new();

    /// <summary>The attack check: each reached hurtbox is hurt once, from the owner towards it.</summary>
    void Check()
    {
        foreach (var (hurtbox, attack) in Reached.ToArray())
        {
            if (!hurtbox) continue;
            var from = _Owner.GetRootTransform().position;
            var at = hurtbox.transform.position;
            var dir = at - from;
            dir = dir.sqrMagnitude > 0f ? dir.normalized : _Owner.GetRootTransform().forward;
            HurtUtility.HurtActorPostProcessor(_Owner, hurtbox, attack, null, ActorDefine.FightType.Normal, at, dir, dir, 0f);
        }
        Reached.Clear();
    }
}
