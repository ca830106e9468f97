// Stand-in for the game's managers, utilities and views: singletons as plain statics the host can set, state as
// plain fields, and the methods the co-op patches, which here do nothing unless Archive.cs, LevelWorld.cs or
// PlayerLife.cs gives them the game's work.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Logic;
using UnityEngine;

public class AILimitGameManager : MonoBehaviour
{
    public static AILimitGameManager Instance;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MenuPauseGame(bool p0) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MenuResumeGame() { }
    public bool _AuidoPause;
}

public class ProcedureManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseAllLogic() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLoadNewScene() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGameInitAllLogic() { }
}

public partial class ArchiveManager : MonoBehaviour
{
    public static int DefaultDataIndex;
    public ArchiveDef.ArchiveVessel ArchiveVessel;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoSaveAllArchiveData() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoSaveBackUpArchiveData() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetProvisionalSerializeBytes() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetSerializeBytes() => Serialize();
    public static ArchiveManager Instance;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveAllArchiveData() => WriteSave();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveBackUpArchiveData() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveDLCDefenseFiles() { }
}

public class PlayerSys : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ChangeCash(int p0) => Archive != null && Archive.ChangeCrystals(p0);
    public static PlayerSys Instance;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveArchive() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpecialSaveArchive() { }
    public ArchiveDef.ArchiveData Archive;
}

public partial class ActorManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IActor GetActorByGameObject(GameObject p0) { return default; }
    public Monster GetActorBySettingID(int id) => System.Linq.Enumerable.FirstOrDefault(Monsters(), m => m.InstanceId == id);
    public static ActorManager Instance;
    public Il2CppSystem.Collections.Generic.List<IActor> AllActors;
    public IActor GetActorByUniqueId(int uniqueId) => System.Linq.Enumerable.FirstOrDefault(Monsters(), m => m.GetUniqueId() == uniqueId);
}

public class ActorNodeManager : MonoBehaviour
{
    public static ActorNodeManager Instance;
    public bool MonsterISNPC(int defineId) { return default; }
}

/// <summary>The effect pool: objects by address; a request spawns one at the placement asked for and hands it to the callback.</summary>
public class AddressGameObjectPool : MonoBehaviour
{
    public static AddressGameObjectPool Instance;
    public Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.List<GameObject>> _AddressPoolList = new();

    public void GetGameObject(string address, Vector3 position, Il2CppSystem.Nullable<Quaternion> rotation, Il2CppSystem.Nullable<Vector3> scale,
        Il2CppSystem.Action<GameObject, Il2CppSystem.Object> onLoaded, Il2CppSystem.Object userData)
    {
        var go = new GameObject(address);
        go.transform.position = position;
        if (rotation != null && rotation.hasValue) go.transform.rotation = rotation.value;
        if (scale != null && scale.hasValue) go.transform.localScale = scale.value;
        if (!_AddressPoolList.ContainsKey(address)) _AddressPoolList[address] = new();
        _AddressPoolList[address].Add(go);
        onLoaded?.Invoke(go, userData);
    }

    public void ReleaseGameObject(GameObject go) { if (go) go.SetActive(false); }
}

public partial class InteractiveManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddMonsterState(ArchiveDef.MonsterStateModel p0) => MonsterStates.Add(p0);
    public static InteractiveManager Instance;
    public bool IsSummonActorSummoned(int group) { return default; }
    public ArchiveDef.MonsterStateModel GetActorStateModelByID(int level, int actor) => MonsterStates.Find(m => m.LevelID == level && m.ID == actor);
    public Il2CppSystem.Collections.Generic.Dictionary<int, InteractiveObject> InteractiveList;
    public Il2CppSystem.Collections.Generic.Dictionary<int, ArchiveDef.InteractiveStateModel> StateDic;
}

public partial class BackPackManager : MonoBehaviour
{
    public enum SlotPart { Item1 }

    public partial class PickUpInfo : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<int>? AccessoriesInfoList;
        public void AddPickInfoByDropType(GameDef.ItemType dropType, int id, int count) => Add(dropType, id, count);
        public Il2CppSystem.Collections.Generic.List<int>? ArmorInfoList;
        public Il2CppSystem.Collections.Generic.List<int>? HeadwearInfoList;
        public bool IsEmpty() => Entries() == 0;
        public Il2CppSystem.Collections.Generic.List<PickUpItemInfo> ItemInfoList;
        public Il2CppSystem.Collections.Generic.List<int>? MagicInfoList;
        public Il2CppSystem.Collections.Generic.List<int>? SealInfoList;
        public Il2CppSystem.Collections.Generic.List<int>? SkillInfoList;
        public Il2CppSystem.Collections.Generic.List<BackPackManager.PickUpWeaponInfo> WeaponInfoList;
    }

    public class PickUpItemInfo : Il2CppSystem.Object
    {
        public int Count;
        public int Id;
    }

    public class PickUpWeaponInfo : Il2CppSystem.Object
    {
        public int SkillId;
        public int WeaponId;
    }
    public void ChangeEquip(BackPackManager.SlotPart part, int uniqueId, bool p2) { }
    public Il2CppSystem.Collections.Generic.List<ArchiveDef.ItemInfo> GetItemList() { return default; }
    public static BackPackManager Instance;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUp(BackPackManager.PickUpInfo p0, bool p1 = false) => Take(p0);
    public Il2CppSystem.Collections.Generic.Dictionary<BackPackManager.SlotPart, int> SlotList;
    public Il2CppSystem.Collections.Generic.List<ArchiveDef.HeadwearInfo> GetHeadwearList() => Headwear;
    public Il2CppSystem.Collections.Generic.List<ArchiveDef.MagicInfo> GetMagicList() => Magic;
}

public class DropKickItemManager : MonoBehaviour
{
    public class DropKickInfo : Il2CppSystem.Object
    {
        public DropKickItemManager.DropItemInfo DropInfo;
        public int DropType;
    }

    public class DropItemInfo : Il2CppSystem.Object
    {
        public int ID;
        public int Count;
    }
    public static GameDef.ItemType ParseType(int dropType) { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItem(Il2CppSystem.Collections.Generic.List<DropKickItemManager.DropKickInfo> p0) { }
}

public partial class ShopManager : MonoBehaviour
{
    public static ShopManager Instance;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetCurrentShop(int p0) => Open(p0);
    public ArchiveDef.ShopSystemData ShopSystemData = Stock();
    public ShopManager.CurrentShopData CurrentShop;

    /// <summary>The open shop's stock, by goods id.</summary>
    public class CurrentShopData : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.Dictionary<int, ArchiveDef.ShopItemInfo> ShopItemsDic;
    }
}

public class SpriteManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetSprite(string p0) { return default; }
    public static SpriteManager Instance;
}

public class AudioManager : ProcedureMonoSingleton<AudioManager>
{
    public bool CGPause;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMainAudioPlayer(Transform p0) { }
    /// <summary>What plays: a track of its own, or the area's music.</summary>
    public GameDef.AudioType Music;
    public bool AreaBgm = true;
    public GameDef.AudioType GetNowMusicType() => Music;
    public bool IsPlayingAreaBgm() => AreaBgm;
    public void PlayMusic(GameDef.AudioType p0) { Music = p0; AreaBgm = false; }
    public void SwitchToAreaBgm() { Music = default; AreaBgm = true; }
}

public class UiHPPool : ProcedureMonoSingleton<UiHPPool>
{
    public UiHPRoot HpUIRoot;
    public static Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object> _NormalHp;
}

public class UiHPRoot : MonoBehaviour
{
    public bool IsShow;
}

public class MonoManager : MonoBehaviour
{
    public class MonoClass : Il2CppSystem.Object
    {
        public Il2CppSystem.Delegate Func;
    }
}

public class AreaDoorManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowBossDoor(bool p0, int p1) { }
}

public partial class TriggerEventManager : MonoBehaviour
{
}

public class TimelineDirectorMananger : MonoBehaviour
{
    public static TimelineDirectorMananger Instance;
    public static bool TimelineRunning;
    public void PlayTimeline(int p0, Il2CppSystem.Object p1)
    {
        if (_TimelineDic != null && _TimelineDic.TryGetValue(p0, out var director) && director) director.PlayTimeline();
    }
    public Il2CppSystem.Collections.Generic.Dictionary<int, TimelineDirector> _TimelineDic;
}

public partial class TimelineDirector : MonoBehaviour
{
    public int ID;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayTimeline() => Play();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopTimeline() => Stop();
    public UnityEngine.Playables.PlayableDirector _PlayableDirector;
}

public class TimeLineRecovery : MonoBehaviour
{
    public bool _AlreadyRecovery;
}

public partial class MagicSystem : MonoBehaviour
{
    public static bool ContainsMagic(int id) => Owned(id);
    public static GameDef.MagicDefine CurrentMagicDefine;
    public static int GetCurrentValidMagicSlot() { return default; }
    public static int GetMagicSlot(int slot) { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunMagicAction(GameDef.MagicType p0) => Run(p0);
}

public class EventDispatcher
{
    public class FEventRouter : Il2CppSystem.Object
    {
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Il2CppSystem.Collections.Generic.List<EventDispatcher.FEventRouter> DealList(GameEvent p0) => new();
    static readonly EventDispatcher Dispatcher = new();
    /// <summary>An event goes to the routers listening for it (the stand-in's player has no roguelike abilities, so none
    /// listen to the monsters' events).</summary>
    public static void TriggerEvent<T>(GameEvent gameEvent, T arg) => Dispatcher.DealList(gameEvent);
    public static void TriggerEvent<T1, T2>(GameEvent gameEvent, T1 arg1, T2 arg2)
    {
        // The boss bar listens for its events.
        if (gameEvent is GameEvent.Bosshp or GameEvent.SHOW_BOSS_BAR && arg1 is IActor actor && arg2 is bool show)
            UnityEngine.Object.FindObjectOfType<UI_BossHPList>()?.ShowBossHP(actor, show);
    }
}

public class GlobalConfig
{
    public static GameDef.Config ConfigData = GameDef.Config.Tables();
}

public class Global : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DealExcuteHint() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DealTargetPoint() { }
    public bool ExcuteHintActive;
    public Transform _ExcuteHint;
    public bool _IsExcuteHintShow;
    public BackgroundMusicConfig BackgroundMusicConfig;
}

/// <summary>Which music each boss define plays in and out of combat, and the track that ends it.</summary>
public class BackgroundMusicConfig : Il2CppSystem.Object
{
    public GameDef.AudioType GetBossBGMMusic(int monsterDefine, bool combat) =>
        combat && GlobalConfig.ConfigData?._MonsterByID != null && GlobalConfig.ConfigData._MonsterByID.TryGetValue(monsterDefine, out var define)
            ? (GameDef.AudioType)define.CombatBGM : GameDef.AudioType.None;
    public GameDef.AudioType GetEndAudio(int monsterDefine, GameDef.AudioType music) { return default; }
}

public class AIUtility
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItem(int p0, Il2CppSystem.Object p1, Il2CppSystem.Object p2, Monster p3) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WriteCannotReliveDeadState(Monster p0) { }
}

public class ActorUtility
{
    public static void DamageAddBuffHandle(GameDef.DamageParamDefine param, IActor p1) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExcuteCheck(Il2CppReferenceArray<Collider> p0, bool p1, Monster p2, GameDef.ActionType p3, Vector3 p4, Quaternion p5, float p6, string p7, string p8, Transform p9, Il2CppSystem.Action<Monster, Player> p10, Il2CppSystem.Action<Monster, Player> p11, Il2CppReferenceArray<Il2CppSystem.Action> p12) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHostileDamageRatio(IActor p0, IActor p1) => 1f;
}

public partial class HurtUtility
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetDeductHpValueByExecutedWeapon(IActor att, IActor v, GameDef.DamageSourceType p2) => ExecutedWeaponDamage(att, p2);
    public static FinalAttackInfo GetFinalAttackInfo(IActor p0, AttackInfo info, GameDef.DamageParamDefine param, bool p3, float p4) => Final(info, param);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HurtActorPostProcessor(IActor attacker, BaseGetHit hurtbox, AttackInfo dmg, GameDef.DamageParamDefine param, ActorDefine.FightType p4, Vector3 pos, Vector3 acd, Vector3 gbd, float p8, bool p9 = default, bool p10 = default, bool p11 = default) => Hurt(attacker, hurtbox, dmg, param, p4, pos, acd, gbd);
}

public class PlayerUtility
{
    public static int ActiveBossCount;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetDefaultShootDir(Player p0, Vector3 p1, float p2, float p3) => Quaternion.AngleAxis(p2, p0.transform.right) * p0.transform.forward;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Monster IsExecute(Player p0, Il2CppSystem.Object p1, bool p2) { return default; }
}

public partial class AttackCheckUtility
{
    public class HitBoxRunTime : Il2CppSystem.Object
    {
        public HitBoxRunTime() { }
        public HitBoxRunTime(IntPtr pointer) : base(pointer) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hurt(Il2CppSystem.Object p0, Il2CppSystem.Object p1, Il2CppSystem.Object p2, Vector3 p3) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }
        public IActor _Owner;
        public Transform _PointRoot;
        public Il2CppSystem.Collections.Generic.List<AttackCheckDef.HitBoxInfo2> _Points;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSectorAttackCheckInfo() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLateFixedUpdate() => CheckSwings();
    public IActor _Owner;
}

public class DelayUtility : Il2CppSystem.Object
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeleteAllAttackAction() { }
}

public class Utility
{
    public static Il2CppSystem.Object DissolveAnimationCurve;
    public static float GetAngleWithDegrees(Vector3 to, Vector3 forward) { return default; }
    public static SenseGame.Tasks.Task ShaderBlackWater(SenseGame.Logic.ShaderDissolveData dissolve, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Renderer> renderers, Il2CppSystem.Action onDone) { return default; }
    public static void ShaderBlackWaterDisappera(Il2CppSystem.Object renderers) { }
    public static void ShaderDissolveAppera(Il2CppSystem.Collections.Generic.List<UnityEngine.Renderer> renderers, bool p1) { }
    public static float UpdateLerpFix(float rate) { return default; }
}

public partial class MonsterGroupManager : MonoBehaviour
{
    public partial class Boss1208GroupManager : MonsterGroupManager
    {
        public float BaseHPValue;
        public int DeadCount;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Monster> GroupMonsters;
        public static MonsterGroupManager.Boss1208GroupManager Instance;
        public int _AttackStage;
        public bool _Running;
    }

    public class Boss1212GroupManager : MonsterGroupManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake121204() { }
        public object Awake121204Count { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillAll() { }
        public Monster _Boss121201;
    }
}

public class BlackScreen : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnChangeBlackScreenWithHud(bool p0) { }
    public bool StateRestore;
    public SenseGame.Tasks.Task TransitionBlackScreenAndWaitOverTask;
    public static BlackScreen _Instance;
    public void HideBlackScreenIfInBlack() { }
    public CanvasGroup ImgCanvasGroup;
}

public class TitleView : MonoBehaviour
{
    public void Continue() { }
    public void InvokeButton() { }
}

public partial class TimeLineView : MonoBehaviour
{
    public CanvasGroup CanvasGroup;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipTimeLine() => Skip();
    public byte duration;
    public float timer;
}

public partial class DeadView : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BackToHUD() => Back();
}

public class BranchView : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TransferByModel(GameDef.TransferDefine model, Il2CppSystem.Action onDone = null, bool p2 = false, Il2CppSystem.Action onFail = null) => Transfers.Go(model, onDone, onFail);
}

public class TransferView : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadLevelItems() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLevelSelect(UI_TransferLevel p0) { }
}

public class UI_TransferLevel : MonoBehaviour
{
    public int AreaId;
}

public partial class UI_BossHPList : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllBossState() => Shown.Clear();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowBossHP(IActor p0, bool p1) { Shown.Remove(p0); if (p1) Shown.Add(p0); }
}
