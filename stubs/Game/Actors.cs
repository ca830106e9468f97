// Stand-in for the game's actors: the actor interface class, monsters, their state machines, action groups,
// states and hit boxes. Members are plain state; the methods the co-op patches exist here so Harmony finds them.
// The player's death state runs its course as the game's does (PlayerLife.cs).
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Logic;
using UnityEngine;

/// <summary>The game's actor interface, as Il2CppInterop exposes it: a class that players and monsters are cast to.</summary>
public class IActor : CustomMonoBehaviour
{
    /// <summary>
    /// These methods are not virtual, so a Monster reached through an IActor reference answers with
    /// these defaults (null state name, zero health) and not with its own values, unlike the game,
    /// where a call through the interface reaches the actor's own implementation.
    /// </summary>
    public string GetCurrentStateName() { return default; }
    public float GetHPMax() { return default; }
    public float GetHp() { return default; }
    public Vector3 GetPosition() => transform.position;
    public Transform GetRootTransform() => transform;
    public string GetName() => name;
}

namespace Logic
{
    public partial class Monster : IActor
    {
        public float BattleRange;
        /// <summary>The scene's instance id, plain state the host or a test sets.</summary>
        public int InstanceId;
        /// <summary>Health lives in the actor model, where the co-op writes it too.</summary>
        public float Hp { get => _ActorModel.HP.Value; set => _ActorModel.HP.Value = value; }
        public float HpMax { get => _ActorModel.HPMax.Value; set => _ActorModel.HPMax.Value = value; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeConfidence(float p0, ActorDefine.ConfidenceChangeType p1) => _ActorModel.Confidence.Value = Math.Clamp(_ActorModel.Confidence.Value + p0, 0f, ConfidenceMax);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckCanAttackAbility(IActor p0) { return default; }
        public bool CheckCanLock() { return default; }
        public void CheckHearEvent(Vector3 p0) { }
        public void CloseBehaviorTree() => GetBehaviourTree()?.DisableBehavior();
        public void CombatState() { }
        public MonsterActionGroupParent CurrentActionGroup;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DecreaseHp(float p0, ActorDefine.DeadType p1, bool p2, bool p3 = default, bool p4 = default) => TakeHp(p0);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Do(Il2CppSystem.Action<Param> p0, float p1, Param p2) { }
        public void EnableBehaviorTree() => GetBehaviourTree()?.EnableBehavior();
        public float GetAIActiveDistance() => AIActiveDistance;
        public float GetAIActiveDownHeight() => AIActiveHeight;
        public float GetAIActiveUpHeight() => AIActiveHeight;
        public ActorInitInfo GetActorInitInfo() => new ActorInitInfo { ActorInstanceID = InstanceId };
        public Animator GetAnimator() => GetComponent<Animator>();
        public Il2CppReferenceArray<Behaviour> GetAudioSources() { return default; }
        public float GetAuditoryDistance() { return default; }
        public BehaviorDesigner.Runtime.BehaviorTree GetBehaviourTree() => GetComponent<BehaviorDesigner.Runtime.BehaviorTree>();
        public Vector3 GetCenterPosition() { return default; }
        public float GetCharactorHeight() { return default; }
        public float GetConfidence() => _ActorModel.Confidence.Value;
        public float GetConfidenceMax() => ConfidenceMax;
        public MonsterActionGroupParent GetCurrentActionGroup() => CurrentActionGroup;
        public string GetCurrentStateName() => Machine?.CurrentState?.GetType().Name;
        public int GetDefineId() => _Define?.ID ?? 0;
        public GameDef.FactionType GetFaction() { return default; }
        public float GetHPMax() => HpMax;
        public float GetHp() => Hp;
        public LockPoint GetLockPointByIndex(int index) { return default; }
        public string GetName() => name;
        public UnityEngine.AI.NavMeshAgent? GetNavMeshAgent() { return default; }
        public Vector3 GetPosition() => transform.position;
        public float GetSightDistance() => SightDistance;
        public Transform GetSkeleton(ActorDefine.SkeletonType p0) { return default; }
        public IActor GetTargetActor() => _Target;
        public int GetUniqueId() => InstanceId;
        public void Hide(bool p0) => _Hidden = true;
        public void IncreaseHp(float delta) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IncreaseTenacityBreak(float p0) => TenacityBreak(p0);
        public string IsCanControl() { return default; }
        public bool IsHide() => _Hidden;
        public bool IsInCombat() => _InCombat;
        public bool IsNPCMonster() { return default; }
        public bool IsSleep() => _Sleeping;
        public bool IsTarget() { return default; }
        public bool IsWeak() { return default; }
        public MonsterMachine Machine;
        public SyncValue<float> NowTenacity;
        public SyncValue<float> NowTenacityBreak;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCustomUpdate() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFixedUpdate() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLateFixedUpdate() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRelieveLateUpdate() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() => Sense();
        public void PlayEffect(float p0, string p1, Transform parent, Vector3 p3, Vector3 p4, Vector3 p5, bool p6, bool p7, float p8) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayEffectByTransform(Param p0) { }
        public void Return() { }
        public void SendEventToBehaviorTree(string aiEvent) => HearEvent(aiEvent);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTarget(IActor actor, int p1 = default) { _Target = actor; _InCombat = actor != null; }
        public void Show() => _Hidden = false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Sleep(bool want) { _Sleeping = want; if (want) SetTarget(null); }
        public bool TargetInSight(Transform target, float viewAngle) { return default; }
        public float ViewAngle;
        public SenseGame.Logic.CommonModel _ActorModel = SenseGame.Logic.CommonModel.Full(100f);
        public bool _CanSeeAndHear;
        public MonsterDefine _Define;
        public bool _ForceDisableBT;
        public bool _LockHpToOne;
        public BuffController _MyBuffController;
        public IActor _Target;
        public GameDef.DeadViewType GetDeadViewType() { return default; }
    }
}

public class CustomMonoBehaviour : MonoBehaviour
{
}

public class StateMachine<TOwner, TMachine> : CustomMonoBehaviour
{
    public TOwner Owner;
}

public partial class PlayerMachine : StateMachine<Player, PlayerMachine>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionFootL() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionFootR() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeWeaponAction() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClimbEventCallBack() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomDestroy() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FootL() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FootR() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InterActiveEventCallBack() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InteractiveEvent() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void L1DownCallBack() => Owner.GuardSince = Time.time;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void L1UpCallBack() => Owner.GuardSince = -1f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateStateLateFixedUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateStateLateUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateStateUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifiCameraParamByLockTargetCallBack() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifiCameraParamByMonsterEventCallBack(Monster p0, bool p1) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAnimatorMove() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PreStateLateUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Random() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RightCallBack() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RollEvent() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowEventCallBack(Param param = null) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowTimeLineEventCallBack() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlideEventCallBack() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TargetCallBack() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TransferCallBack() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriangleCallBack() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpCallBack() { }
    public float _ChangeTargetResetTimer;
    public float _NowAnimatorSpeedRate;
    public float _RotateDelay;
    public ActorDefine.TargetRotateType _TargetRotate;
    public float _TurnBackCannotMoveTimer;
    public State<Player, PlayerMachine> CurrentState;
    public string CurrentStateName = "PlayerMoveState";
    public bool Fall;
    public bool IsAutoChangeToMoveState() { return default; }
    public bool IsRotateDelay() { return default; }
    public bool _CannotRun;
    public Vector3 _MoveDir;
    public float _StopCannotWalkTimer;
}

public class MonsterMachine : StateMachine<Monster, MonsterMachine>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FootL() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FootR() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateStateLateFixedUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateStateLateUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAnimatorMove() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PreStateLateUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RollEvent() { }
    public State<Logic.Monster, MonsterMachine> CurrentState;
    public DelayUtility _DelayUtility;
    public bool _Running;
}

public class State<TOwner, TMachine> : Il2CppSystem.Object
{
}

public class PlayerShowState : State<Player, PlayerMachine>
{
    public enum ShowType { Normal, Exexcuted, BranchRespawnPointShow, ChestView, DarkChestView, CechoChestView, SecretChestView }
    public float EndTimer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnter() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnExit() { }
    public Vector3 Position;
    public Quaternion Rotation;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInformation(Vector3 p0, Quaternion p1, PlayerShowState.ShowType p2, float p3, float p4, Transform p5, IActor p6, string p7, string p8, ActorDefine.DeadType p9, Il2CppReferenceArray<Il2CppSystem.Action> p10) { }
    public PlayerShowState.ShowType ShowTypeInst;
    public PlayerShowSateDefine CurrentAction;
    public Player _Owner;
}

public partial class PlayerDeadState : State<Player, PlayerMachine>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnter() { }
    /// <summary>The game's death screen, after which the player is back at its rest point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowDeadView(Il2CppSystem.Object p0 = null) => DeadView.Show();
    public bool _FakeDead;
    public Player _Owner;
}

public class PlayerTimeLineShowState : State<Player, PlayerMachine>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnter() { }
    public Player _Owner;
}

public class PlayerRollState : State<Player, PlayerMachine>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoRolling() { }
}

public partial class MonsterDeadState : State<Monster, MonsterMachine>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItem() => Drop();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateModlState() => WriteDeath();
    public Il2CppSystem.Collections.Generic.List<DropKickItemManager.DropKickInfo>? _DropKickInfoList;
    public GameDef.MonsterDropDefine? _MonsterDropDefine;
    public BackPackManager.PickUpInfo? _MyPickUpInfo;
    public Monster _Owner;
}

public class MonsterMoveState : State<Monster, MonsterMachine>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnter() { }
    public Monster _Owner;
}

public class MonsterActiveState : State<Monster, MonsterMachine>
{
    public int _Type;
    public bool _Inited;
    public float _Timer;
}

public class MonsterUnactiveState : State<Monster, MonsterMachine>
{
    public void OnEnter() { }
}

public class MonsterWeakState : State<Monster, MonsterMachine>
{
}

public class PlayerUseMagicState : State<Player, PlayerMachine>
{
}

public class PlayerWeakState : State<Player, PlayerMachine>
{
}

public class PlayerShowSateDefine : Il2CppSystem.Object
{
    public class Boss1213Drop : PlayerShowSateDefine
    {
        public IActor _Monster;
    }
}

public class MonsterDefine : Il2CppSystem.Object
{
    public int ID;
    public GameDef.ActorType MyActorType;
    public int CombatBGM;
    public int DropID;
    public int MaxTenacity;
    public bool NPCMonster;
    public string Name;
}

public class ActorInitInfo : Il2CppSystem.Object
{
    public int ActorInstanceID;
}

public class MonsterNode : Il2CppSystem.Object
{
    public int DefineID;
    public int InstanceID;
    public Transform transform;
}

public class SyncValue<T> : Il2CppSystem.Object
{
    public T Value;
}

public class AttackCheckDef
{
    public class HitBoxInfo2 : Il2CppSystem.Object
    {
        public float _posOffsetx;
        public float _posOffsety;
        public float _posOffsetz;
    }
}

public class Param : Il2CppSystem.Object
{
    public int AudioSourceIndex;
    public GameDef.AudioType AudioType;
    public bool BoolParam2;
    public float FloatParam1;
    public float FloatParam2;
    public Vector3 Position;
    public Vector3 Rotation;
    public Vector3 Scale;
    public PlayerShowState.ShowType ShowType;
    public string StringParam;
    public string StringParam2;
    public Transform TransformInst;
}

public class AttackInfo : Il2CppSystem.Object
{
    public ActorDefine.AttackInfoType AttackInfoType;
    public float ConfidenceAcquisitionForce;
    public float ConfidenceDamage;
    public float ConfidenceDamageFix;
    public float ElectricDamage;
    public float FallAttackDamageFix;
    public float FireDamage;
    public float InfectChangeValue;
    public float PhysicsDamage;
    public float PlayerFinalDamageFix;
    public float PoisonChangeValue;
    public float PsychoDamage;
    public float PunctureChangeValue;
    public float SpecialSkillDamageFix;
}

public class FinalAttackInfo : Il2CppSystem.Object
{
    public ActorDefine.AttackInfoType AttackInfoType;
    public int AttackLevel;
    public GameDef.AttackMaterial AttackMaterial;
    public float AttackOnShieldEnemyConfidenceValue;
    public float AttackerConfidenceFix;
    public float EnemyConfidenceValue;
    public float HitBackDistance;
    public float HitBackTime;
    public float IncreaseTenacityBreakValue;
    public float InfectChangeValue;
    public bool IsNoCameraShake;
    public float PlayerAnimPauseTime;
    public float PoisonChangeValue;
    public float PunctureChangeValue;
    public string SpecialAttackMterial;
    public bool SpecialDamageConfidenceTip;
    public int SpecialEffectType;
    public bool SpecialLightingTip;
    public float TenacityBreakTick;
    public int TotalHurt;
    public float dmg_Electric;
    public float dmg_Fire;
    public float dmg_Physics;
    public float dmg_Psycho;
}

public class LockPoint : CustomMonoBehaviour
{
}

public class WeaponInfo : Il2CppSystem.Object
{
    public int DefineId;
    public void RefreshWeaponDefine(int defineId) { }
    public int SpecialSkillSlot;
    public int UniqueId;
}

public class EquipmentAvatarInfo : Il2CppSystem.Object
{
    public int EquipmentDefineId;
    public Il2CppSystem.Collections.Generic.List<Renderer> ExtendRenderer;
    public GameObject Root;
    public Il2CppSystem.Collections.Generic.List<SkinnedMeshRenderer> SkinnedMeshRenderer;
}

public partial class BuffController : Il2CppSystem.Object
{
    public Buff AddBuff(int p0) => Add(p0);
    public Il2CppSystem.Collections.Generic.Dictionary<int, Buff> BuffDic = new();
    public void StopBuff(int p0) => Stop(p0);
    public Buff GetBuff(int p0) => BuffDic.TryGetValue(p0, out var buff) ? buff : null;
}

public partial class PlayerActionGroupParent : Il2CppSystem.Object
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BackStab(Monster p0) => Finish(p0, true);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Execute(Il2CppSystem.Object p0, Monster p1) => Finish(p1, false);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLateUpdate() { }
    public Player? _Owner;
    public void BeParried(BaseGetHit hb, Vector3 p1, Vector3 p2) { }
    public bool BeforeHurtCallBack(Transform p0) { return default; }
    public void BounceOffHurtHandle(Vector3 position, float p1) { }
    public Logic.Monster CanExcuteMonster;
    public string GetCurrentActionTypeInst() { return default; }
    public void OnDodgeSuccess() { }
    public Il2CppSystem.Object R1Action;
    /// <summary>The action the R1 button runs instead of its own, while one is registered (the co-op names it R1 and RightButton).</summary>
    public void RegisterInputSpecialAction(GameDef.InputSettingType p0, Il2CppSystem.Action press) { if (p0 != GameDef.InputSettingType.None) R1Action = press; }
    public void UnRegisterInputSpecialAction(GameDef.InputSettingType p0) { if (p0 != GameDef.InputSettingType.None) R1Action = null; }
}

public partial class MonsterActionGroupParent : Il2CppSystem.Object
{
    public sealed class __c__DisplayClass174_0 : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _MonsterSimpleChangeStage_b__1() { }
        public MonsterActionGroupParent __4__this;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttackDo(GameDef.ActionGroupDefine p0) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeBackStabbed(GameDef.GethitMaterialType p0, float p1) => TakeFinisher(Stabber, "BeBackStabbed");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeExecuted(Transform executing, float p1) => TakeFinisher(executing ? executing.GetComponentInParent<Player>() : null, "BeExecuted");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateManaBallProcess() => RaiseDefeated();
    public void DoSound(GameDef.AudioType p0, float p1, int p2) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHitPostControl() => RaiseKnocked();
    public int NextStageDefineId;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayBeBackStabbedEffet(Transform p0) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayBeBackStabbedEffet2(Transform p0) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TenacityBrokenGetHit() { }
    public Monster _Owner;
    public void BeParried(BaseGetHit hurtbox, Vector3 hitPos, Vector3 hitDir) => Reel();
    public void BeParryWeak(BaseGetHit p0) { }
    public void BounceOffHurtHandle(Vector3 hitPos, float p1) => Reel();
    public Il2CppSystem.Collections.Generic.List<WeaponTrailGroup> _WeaponTrailGroups;
}

public class WeaponTrailGroup : Il2CppSystem.Object
{
    public Il2CppSystem.Collections.Generic.List<WeaponTrailInfo> WeaponTrailInfos;
}

public class WeaponTrailInfo : Il2CppSystem.Object
{
    public void TrailStart(int speed) { }
    public void TrailStop(bool immediately) { }
}

public class Monster10101NormalActionGroup : MonsterActionGroupParent
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLateUpdate() { }
}

public class Monster10551NormalActionGroup : MonsterActionGroupParent
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBehaviorTreeLoaded() { }
}

public class Monster120202NormalActionGroup : MonsterActionGroupParent
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRealDead() { }
}

public class Monster1202NormalActionGroup : MonsterActionGroupParent
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeToStateSecond() => NextStage();
}

public class Monster1203NormalActionGroup : MonsterActionGroupParent
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRealDead() { }
    public bool _ModleChange2;
}

public class Monster1205NormalActionGroup : MonsterActionGroupParent
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dead() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _Dead_b__67_1() { }
}

public class Monster120601NormalActionGroup : MonsterActionGroupParent
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeToStateSecond() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _ChangeToStateSecond_b__67_1() { }
}

public class Monster120701NormalActionGroup : MonsterActionGroupParent
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeToStateSecond() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _ChangeToStateSecond_b__75_1() { }
}

public partial class Monster1209NormalActionGroup : MonsterActionGroupParent
{
    public enum WeakFlag { None }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack_Attack() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLateUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _Attack_Attack_b__54_2() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _Attack_Attack_b__54_5() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _Attack_Ready_b__51_1() { }
    public Il2CppSystem.Collections.Generic.List<GameObject> _ControlSqures;
    public bool _SetExcute;
    public bool m_CanExcute;
    public Monster1209NormalActionGroup.WeakFlag _WeakFlag;
}

public class Monster121101NormalActionGroup : MonsterActionGroupParent
{
    public sealed class __c__DisplayClass77_0 : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _GroupDead_b__0() { }
    }
}

public class Monster121204NormalActionGroup : MonsterActionGroupParent
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRealDead() { }
}

public class Monster1213NormalActionGroup : MonsterActionGroupParent
{
    public void PlayerExcuteAction() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerOnBackFall() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RotateRay() { }
    public Transform _RayCenter;
    public bool m_CanExcute;
}

public class Monster121501NormalActionGroup : MonsterActionGroupParent
{
    public void PlayerExcuteAction() { }
}

public class Monster120702NormalActionGroup : MonsterActionGroupParent
{
}

public class Monster120703NormalActionGroup : MonsterActionGroupParent
{
}

public class Monster120801NormalActionGroup : MonsterActionGroupParent
{
    public GameObject _Weapon;
    public Il2CppSystem.Collections.Generic.List<UnityEngine.Renderer> _WeaponRenderers;
}

public class Monster120802NormalActionGroup : MonsterActionGroupParent
{
    public GameObject _WeaponLeft;
    public Il2CppSystem.Collections.Generic.List<UnityEngine.Renderer> _WeaponRenderers;
    public GameObject _WeaponRight;
}

public class Monster120803NormalActionGroup : MonsterActionGroupParent
{
    public GameObject _Weapon;
    public Il2CppSystem.Collections.Generic.List<UnityEngine.Renderer> _WeaponRenderers;
}

public class Monster120804NormalActionGroup : MonsterActionGroupParent
{
    public GameObject _Weapon;
    public Il2CppSystem.Collections.Generic.List<UnityEngine.Renderer> _WeaponRenderers;
}

public class Monster1210NormalActionGroup : MonsterActionGroupParent
{
    public Il2CppSystem.Collections.Generic.List<Monster> _Puppets;
}

public partial class BaseGetHit : CustomMonoBehaviour
{
    public bool CheckBounceOff(int p0) { return default; }
    public bool CheckParry(IActor attacker, GameDef.DamageParamDefine param, Il2CppSystem.Nullable<UnityEngine.Vector3> dir) => param?.CanParry != false && Guard() == 2;
    public bool CheckShield(IActor attacker) => Guard() is 1 or 3;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CommomGethit(Transform p0, ActorDefine.FightType p1, Vector3 p2, Vector3 p3, Vector3 p4, FinalAttackInfo p5) => TakeHit(p0, p1, p5);
    public void GeneralHitReact(Transform attacker, Vector3 direction) { }
    /// <summary>A hit runs as the game's common hit from its attacker, with its final attack info if it has one.</summary>
    public void GetHit(IActor attacker, ActorDefine.FightType p1, Vector3 acd, Vector3 bd, Vector3 pos, Il2CppSystem.Nullable<FinalAttackInfo> fin)
        => CommomGethit(attacker ? attacker.transform : null, p1, acd, bd, pos, fin != null && fin.hasValue ? fin.value : null);
    /// <summary>The monster the hurtbox sits on.</summary>
    public Monster GetOwner() => GetComponentInParent<Monster>();
    public void SetOwner(IActor actor) { }
}

public class CrystalShieldGetHit : BaseGetHit
{
    public enum GethitState { Normal, Break }
    public bool CanBreak;
    /// <summary>The crystal's health changes by p0; a breakable crystal breaks when it has none left.</summary>
    public void ChangeHp(float p0)
    {
        if (GetHitQuality == null) return;
        GetHitQuality.HP = Math.Max(0f, GetHitQuality.HP + p0);
        if (GetHitQuality.HP > 0f || !CanBreak || _GethitState == GethitState.Break) return;
        _GethitState = GethitState.Break;
        (GetOwner()?.CurrentActionGroup as Monster1209NormalActionGroup)?.GethitBreakCallback();
    }
    public HitQuality GetHitQuality;
    public void SetQuilityHp(float hp, float maxHp)
    {
        (GetHitQuality ??= new HitQuality()).HP = hp;
        _TotleHP = maxHp;
    }
    public CrystalShieldGetHit.GethitState _GethitState { get => m_GethitState; [MethodImpl(MethodImplOptions.NoInlining)] set => m_GethitState = value; }
    public float _TotleHP;
    public CrystalShieldGetHit.GethitState m_GethitState;
}

public class Boss1210ShieldGetHit : BaseGetHit
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close() { }
    public float MaxHp;
    public Monster Owner;
    public Transform RootTransform;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActive(Vector3 p0 = default, Il2CppSystem.Object data = null) { }
    public Il2CppSystem.Object _Boss1210DataDefine;
    public float _HP;
}

public class Boss120702BallGethit : BaseGetHit
{
    public Monster GetOwner() { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerExcuteAction() { }
    public IActor _Owner;
}

public class M10551GetHit : BaseGetHit
{
    public void ChangeHp(float p0) { }
    public HitQuality GetHitQuality;
}

/// <summary>A weak point's own health.</summary>
public class HitQuality : Il2CppSystem.Object
{
    public float HP;
}
