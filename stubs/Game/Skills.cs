// Stand-in for the game's buffs, spells, bullets and the compiler-named closure classes of their lambdas that the
// co-op patches. Members are plain state; the patched methods do nothing here but a bullet's start (Effects.cs).
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Logic;
using UnityEngine;

public partial class Buff : Il2CppSystem.Object
{
    public string LastTime;
    public string MaxTime;
    public GameDef.BuffDefine Model;
    public string _IsEnd;
}

public class BuffAttackAndDefenceUp : Buff
{
    public GameObject _EffectGO;
}

public partial class PartReform : MagicBase
{
}

public class BuffPoison : Buff
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnter() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnExit() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFixedRefresh() { }
}

public class BuffPuncture : Buff
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnter() { }
}

public class BuffHPRecover : Buff
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFixedRefresh() => Heal(Model.Value);
    public GameObject _EffectGO;
}

public class BuffHPRecoverPercent : Buff
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFixedRefresh() => Heal(Model.Value * MaxHp);
    public GameObject _EffectGO;
}

public partial class MagicBase : Il2CppSystem.Object
{
}

public partial class PioneerOath : MagicBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseSuccess() => _Owner?._MyBuffController?.AddBuff(OathBuff);
}

public class FlameSweep : MagicBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PostUpdate() { }
}

public class FurnaceOrder : MagicBase
{
    public sealed class __c__DisplayClass9_0 : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _CreateSinglePhantom_b__2() { }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseSuccess() { }
}

public class HeavenFlame : MagicBase
{
    public sealed class __c__DisplayClass13_0 : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _DoAction_b__1() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _DoAction_b__3() { }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _DoAction_b__13_0() { }
}

public class LightingAttack : MagicBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseSuccess() { }
}

public class LightingSpear : MagicBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _DoAction_b__10_1() { }
}

public class LightningScatter : MagicBase
{
    public sealed class __c__DisplayClass7_0 : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool _CreatThunderBall_b__2(GameObject p0) { return default; }
    }
}

public class MissilesBarrage : MagicBase
{
    public sealed class __c__DisplayClass6_0 : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _CreatBullet_b__2() { }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindClosedLockPoint(Il2CppSystem.Object p0, Transform p1) { return default; }
}

public class NecroEnergyBall : MagicBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _DoAction_b__2_0() { }
}

public class NecroLaser : MagicBase
{
    public sealed class __c__DisplayClass3_2 : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _UseSuccess_b__2() { }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseSuccess() { }
}

public class SimpleLightning : MagicBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Behavior() { }
}

public class ThunderBallCloud : MagicBase
{
    public sealed class __c__DisplayClass4_0 : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool _CreatThunderBall_b__2(GameObject p0) { return default; }
    }
}

public class FlyingObject : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtEnemy() { }
}

public partial class Bullet : MonoBehaviour
{
}

namespace Bullets
{
    public partial class BulletFactory : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hurt() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterCustomFollowStartStage() => Follow();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterFollowStartStage() => Follow();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterWorldStartStage() => World();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartToUpdate() => Fly();
        public GameObject _BulletObject_k__BackingField;
        public IActor __Owner_k__BackingField;
        public Transform transform;
    }
}
