// Stand-in for the game's own classes that the plugins read: the local player and its weapons, the level
// manager, the camera and input managers, the language. Plain state that the host example sets; what the
// player does for the game's own doings (health, death, equipment, position) is in PlayerLife.cs.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Logic;
using UnityEngine;
using UnityEngine.InputSystem;

public partial class Player : IActor
{
    /// <summary>Health lives in the actor model, where the co-op writes it too.</summary>
    public float Hp { get => _ActorModel.HP.Value; set => _ActorModel.HP.Value = value; }
    public float HpMax { get => _ActorModel.HPMax.Value; set => _ActorModel.HPMax.Value = value; }
    public bool InCombat;
    public bool WeaponHeld;
    public Weapon CurrentWeapon { get; set; }
    public Weapon ReserveWeapon { get; set; }
    public Animator _Animator { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHp() => Hp;
    public float GetHPMax() => HpMax;
    public Vector3 GetPosition() => transform.position;
    public Transform GetRootTransform() => transform;
    public bool IsInCombat() => InCombat;
    public bool IsHoldWeapon() => WeaponHeld;
    public void HoldWeapon(bool hold, bool immediately) => WeaponHeld = hold;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddEvent() { }
    public void BigHeal(bool p0) => Hp = HpMax;
    public float CalculateAttrByType(AttrType p0) { return default; }
    public void ChangeAccessories(int id) { }
    public void ChangeBody(int id, Il2CppSystem.Action equipmentReady) => Equip(EquipmentBodyInfo = new EquipmentAvatarInfo { EquipmentDefineId = id }, equipmentReady);
    public void ChangeHead(int id, Il2CppSystem.Action equipmentReady) { WearHead(id); equipmentReady?.Invoke(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanAttackAbility(IActor p0) { return default; }
    public PlayerActionGroupParent CurrentActionGroup;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DecreaseHp(float p0, ActorDefine.DeadType p1 = default, bool p2 = default, bool p3 = default, bool p4 = default) => TakeDamage(p0);
    public bool DodgeTip;
    public EquipmentAvatarInfo EquipmentAccessoriesInfo;
    public EquipmentAvatarInfo EquipmentBodyInfo;
    public EquipmentAvatarInfo EquipmentHeadInfo;
    public float GetAnimationTime(string p0) { return default; }
    public Animator GetAnimator() => _Animator;
    public bool GetCanMoveType() { return default; }
    public CharacterController GetCharacterController() { return default; }
    public float GetCharactorHeight() { return default; }
    public float GetConfidence() => _ActorModel.Confidence.Value;
    public float GetConfidenceMax() => SyncMax;
    public string GetCurrentStateName() => GetComponent<PlayerMachine>()?.CurrentStateName;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetDefenseAttribute(AttrType p0, int p1, ArchiveDef.ArmorInfo p2, ArchiveDef.HeadwearInfo p3) { }
    public GameDef.FactionType GetFaction() { return default; }
    public Transform GetFirstLockPoint() { return default; }
    public bool GetImmortal() { return default; }
    public LockPoint GetLockPointByIndex() { return default; }
    public string GetName() { return default; }
    public void GetNewWeaponAndChangeCurrent(WeaponInfo p0, Il2CppSystem.Action equipmentReady, bool p2) => Equip(CurrentWeapon = OwnWeapon(CurrentWeapon, p0), equipmentReady);
    public void GetNewWeaponAndChangeReserve(WeaponInfo p0, bool p1, Il2CppSystem.Action equipmentReady, bool p3) => Equip(ReserveWeapon = OwnWeapon(ReserveWeapon, p0), equipmentReady);
    public Vector3 GetNowMoveIncrement() { return default; }
    public RootMotion.Dynamics.PuppetMaster GetPuppetMaster() { return default; }
    public Il2CppReferenceArray<Renderer> GetRenderers() { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetResistanceAttribute(AttrType p0, int p1, ArchiveDef.ArmorInfo p2, ArchiveDef.HeadwearInfo p3) { }
    public float GetRunSpeedRate() { return default; }
    public int GetShieldStage() => GuardStage();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IActor GetTargetActor() { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public LockPoint GetTargetPoint() { return default; }
    public string GetUniqueId() { return default; }
    public string IsGrounded() { return default; }
    public bool IsHide() { return default; }
    public bool IsInvincible() { return default; }
    public bool IsRealInvincible() { return default; }
    public string IsSleep() { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTarget() { return default; }
    public string LastMoveFlag;
    public PlayerMachine Machine;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCustomUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFixedUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLateFixedUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUpdate() { }
    public void OpenShield(bool wanted) { }
    public void PlayEffect(float p0, string p1, Transform anchor, Vector3 p3, Vector3 p4, Vector3 p5, bool p6, bool p7, float p8) => Effect(p1, anchor, p3, p4, p5, p7);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayEffectByTransform(Param p0) => Effect(p0.StringParam, p0.TransformInst, p0.Position, p0.Rotation, p0.Scale, p0.BoolParam2);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterInputEvent() { }
    public void Relive() => Revive();
    public void Return(Il2CppSystem.Action onDone) { }
    public void Rotate(Vector3 forward, float p1) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAllCanControl() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCache() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCanCache(bool p0, Il2CppStructArray<GameDef.InputSettingType> p1) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCanControl(Param p0) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCanControl(bool p0, Il2CppStructArray<GameDef.InputSettingType> p1) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCannotCache(Il2CppStructArray<GameDef.InputSettingType> p0) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCannotCache() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCannotControl(Param noExceptions) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCannotControl(Il2CppStructArray<GameDef.InputSettingType> noExceptions) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCannotMove() { }
    public void SetImmortal(bool p0) { }
    public void SetInformation(int p0, GameDef.PlayerDefine define, WeaponInfo mainWeapon, WeaponInfo reserveWeapon, int head, int body, int acc, Il2CppSystem.Action equipmentReady) => Inform(p0, define, mainWeapon, reserveWeapon, head, body, acc, equipmentReady);
    public void SetIsInvincibleFalse(Il2CppSystem.Object source) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoveByInputOrNav() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoveByRootMotion(Il2CppSystem.Object p0 = null) { }
    public void SetPosition(Vector3 at, bool p1, Il2CppSystem.Nullable<UnityEngine.Vector3> noDirection, bool p3) => transform.position = at;
    public void SetRealInvincible(bool p0) { }
    public void SetTarget(Monster monster, int index) { }
    public void ShowEnchantEffect(AttrType p0, float seconds) => CurrentWeapon?.Enchant(p0, seconds);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sleep() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnRegisterInputEvent() { }
    public SenseGame.Logic.CommonModel _ActorModel = SenseGame.Logic.CommonModel.Full(100f);
    public CharacterController _CharacterController;
    public GameDef.PlayerDefine _Define;
    public string _Id;
    public bool _Immortal;
    public Monster _LockTarget;
    public int _LockTargetIndex;
    public bool _MoveType;
    public BuffController _MyBuffController;
    public Vector3 _NowFrameMove;
}

public partial class Weapon : Il2CppSystem.Object
{
    public GameObject Root { get; set; }
    public WeaponAttachments WeaponAttachments { get; set; }
    public float GetEnchantsRemainTime() => Math.Max(0f, _enchantUntil - Time.time);
    public AttrType GetEnchantsType() => GetEnchantsRemainTime() > 0f ? _enchant : AttrType.Num;
    public float GetEnchantsValue(AttrType e) { return default; }
    public GameDef.WeaponDefine WeaponDefine;
    public WeaponInfo WeaponInfo;
}

public class WeaponAttachments : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<Renderer> HandWeaponMeshes { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<Renderer> BackWeaponMeshes { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<Renderer> SheathMeshes { get; set; } = new();
    public Transform RightWeapon { get; set; }
    public Transform LeftWeapon { get; set; }
    public Transform BackWeapon { get; set; }
    public Transform Sheath { get; set; }
}

public class LocalPlayerController : MonoBehaviour
{
    public static LocalPlayerController _Instance_k__BackingField;
    public Player MainActor { get; set; }
    public bool HasActor => MainActor != null;
    public static LocalPlayerController Instance;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMainActor(Player p0) { }
    public Il2CppSystem.Collections.Generic.List<AnimatorOverrideController> ActionGroupAnimatorOverrideController;
}

public class LevelModel : Il2CppSystem.Object
{
    public int ID { get; set; }
}

public partial class LevelRoot : CustomMonoBehaviour
{
    public LevelModel LevelModel { get; set; }
    public string SceneName { get; set; }
    public Il2CppSystem.Collections.Generic.List<Monster> ActorList = new();
    public Il2CppSystem.Collections.Generic.List<SceneSettingDef.ActorSetting> AllActorSettings;
    public void PreloadMonsterBehaviorTree(SceneSettingDef.ActorSetting setting) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetMonster() => LevelMonsters.Reset(this);
    public void SpawMonsterAsync(SceneSettingDef.ActorSetting setting, Il2CppSystem.Action<Monster, SceneSettingDef.ActorSetting> ready, Il2CppSystem.Action<Monster> spawned) { }
    public void SummonMonsterGroup(int group) { }
    /// <summary>The last summon id handed out; summon ids start above every level monster's id (below 1,000,000, LevelWorld.Instance).</summary>
    public static int SummondActorIDUsed = 1_000_000;
    public bool TryGetMonsterByDefineId(int defineId, out Monster monster)
    {
        monster = System.Linq.Enumerable.FirstOrDefault(ActorList, m => m && m._Define?.ID == defineId);
        return monster != null;
    }
}

public partial class LevelLoadManager : MonoBehaviour
{
    public static LevelLoadManager Instance { get; set; }
    public LevelRoot CurLevelRoot { get; set; }
    public bool? LoadingLevel { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetScene(bool p0, bool p1) => Reset(p0);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Rest() => RestHere();
    public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> _HighID;
    public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> _NormalID;
}

public class LocalizationManager : Il2CppSystem.Object
{
    public static LocalizationManager Instance { get; set; }
    public SystemLanguage CurLanguage { get; set; } = SystemLanguage.English;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetCurLocal(int id) { return default; }
}

public class ProcedureMonoSingleton<T> : MonoBehaviour where T : class
{
    public static T _Instance_k__BackingField;
    public static T Instance => _Instance_k__BackingField;
}

public partial class CameraManager : ProcedureMonoSingleton<CameraManager>
{
    public Camera _RealCameraScript { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLateFixedUpdate() => Follow();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFirstTarget(bool p0) { }
    public void SetOwner(Player p0) => _Owner = p0;
    public Transform _CameraLookAtInfoTrans;
    public bool _DeadLook;
    public Player _Owner;
    public bool _R3FixCameraRunning;
    public bool _Running;
    public bool _SpecialLock;
    public Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? _TargetLockTrans;
}

/// <summary>The game's generated input wrapper around its action asset.</summary>
public class GameInputActions : Il2CppSystem.Object
{
    public InputActionAsset asset { get; set; }
}

public class InputManager : MonoBehaviour
{
    public static InputManager Instance { get; set; }
    public GameInputActions _inputCodeGen { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddControlType(GameDef.InputControlType p0) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitPlayerInput() { }
    public bool IsCompositeCanControlOpen;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LockUIInput() { }
    public bool MouseMoveCamera;
    public void RemoveControlType(GameDef.InputControlType p0) { }
    public string Running;
    public void UISubmitInput(Il2CppSystem.Object context) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnLockUIInput() { }
    public Vector2 _CameraInput;
    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<bool> _CanNotControlInputSetting;
    public Vector2 _CurrentMoveInput;
    public bool _LockMouseMoveCamera_k__BackingField;
    public Vector2 _MoveInput;
    public Il2CppSystem.Collections.Generic.List<GameDef.InputControlDefine> _NowInputControlDefines;
    public Vector2 _PCCameraInput;
    public Vector2 _PCMoveInput;
}
