// Stand-in for the game's definition tables and enums (GameDef, ArchiveDef, SceneSettingDef, ActorDefine and the
// global enums): plain rows of state that the plugins read; no game logic.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Logic;
using UnityEngine;

namespace GameDef
{
    /// <summary>The co-op spells a boss both Boss and BOSS, a multi-phase boss both MultiPhaseBoss and BOSS_MULTI: one type each.</summary>
    public enum ActorType { Normal, Elite, Boss, BOSSTWO = 4, Baby = 6, MidBoss, MiniBoss, EliteBoss, NPC, Senate, BossSummon, MultiPhaseBoss, BOSS = Boss, BOSS_MULTI = MultiPhaseBoss }
    public enum DamageSourceType { Normal, ExecutedWeapon, SpecialWeaponExecuted }
    public enum InputSettingType { None, R1, RightButton }
    public enum InputControlType { None, KeyBindControl }
    public enum AudioType { None }
    public enum ItemType { None, Money, Armor, Headwear, Accessories, Magic, Skill, Seal }
    public enum DeadViewType { Normal, FlyMeteor, SemblanceQTE, Succumb }
    public enum FactionType { None }
    public enum MagicType { None, Attack, Heal, Buff }
    public enum GethitMaterialType { None }
    public enum ActionType { None }
    public enum AttackMaterial { None }

    public class DamageParamDefine : Il2CppSystem.Object
    {
        public int AttackLevel;
        public bool CanParry;
        public int ID;
        public int ParryCheckLevel;
        public bool SkipInvincible;
        public bool SkipShield;
        public GameDef.DamageSourceType Type;
    }

    public class TransferDefine : Il2CppSystem.Object
    {
        public int AreaID;
        public bool DLCTransfer;
        public int DescriptionID;
        public bool DontSavePos;
        public int ID;
        public string Icon;
        public bool IsNotRestTrandfer;
        public int LevelID;
        public int LevelNameID;
        public string Name;
        public int NameID;
        public bool ShowAreaInfo;
        public bool ShowInDevelopView;
        public int SortID;
    }

    public class ShopEventInfo : Il2CppSystem.Object
    {
        public int EventId;
        public int EventState;
    }

    public class ShopItemInfoDefine : Il2CppSystem.Object
    {
        public GameDef.ShopEventInfo AddEvent;
        public int AdditionalItemId;
        public GameDef.ItemType GoodsType;
        public int ID;
        public int ItemCount;
        public int ItemID;
        public int Price;
        public int PriceItemCount;
        public int PriceItemID;
        public GameDef.ItemType PriceItemType;
        public GameDef.ShopEventInfo RemoveEvent;
        public int ShopID;
    }

    public class MagicDefine : Il2CppSystem.Object
    {
        public string Consumption;
        public string DLCMagic;
        public int DescriptionID;
        public string DisorderValue;
        public string FactionsType;
        public int FragmentDisplaceCount;
        public int ID;
        public string Icon;
        public int MemoryDescriptionID;
        public int NameID;
        public string NeedMental;
        public string NeedSkill;
        public string NeedStrength;
        public string Rarity;
        public int SortID;
        public string Type;
        public string nPower;
        public string nPowerRogue;
    }

    public class BuffDefine : Il2CppSystem.Object
    {
        public string BuffID;
        public bool CanSave;
        public string CantAdd;
        public string Detach;
        public string DissipateTime;
        public float Frequency;
        public int ID;
        public string Icon;
        public bool IsTimeBuff;
        public string MyBuffType;
        public string Name;
        public string Overlap;
        public float Time;
        public float Value;
    }

    public class MonsterDropDefine : Il2CppSystem.Object
    {
        public int ID;
    }

    public class ActionGroupDefine : Il2CppSystem.Object
    {
        public float AirTime;
        public float GoTime;
        public int NextCharge;
        public Il2CppSystem.Collections.Generic.List<GameDef.WeaponTrailInfo> WeapontrailInfo;
    }

    public class WeaponTrailInfo : Il2CppSystem.Object
    {
        public int Index;
        public float Start;
        public float End;
        public bool ReadyBegin;
        public int Speed;
    }

    public class WeaponDefine : Il2CppSystem.Object
    {
        public int WeaponType;
    }

    public class SummonedDefine : Il2CppSystem.Object
    {
        public int ActorID;
        /// <summary>How long the summon stays, in seconds (0: until it dies).</summary>
        public float LifeTime;
    }

    public class PlayerDefine : Il2CppSystem.Object
    {
        public int ID;
        public string Resource;
    }

    public partial class HeadwearDefine : Il2CppSystem.Object
    {
        public int DescriptionID;
        public int ID;
        public string Icon;
        public int MemoryDescriptionID;
        public int NameID;
    }

    public class LevelDefine : Il2CppSystem.Object
    {
        public int ID;
        public int NameID;
    }

    public class ItemDefine : Il2CppSystem.Object
    {
        public bool AutoSupplyFromStorage;
        public bool CannotStore;
        public int DescriptionID;
        public int EffectDescriptionID;
        public int FragmentDisplaceCount;
        public int ID;
        public string Icon;
        public bool IsCloseView;
        public string IsInfinite;
        public string MaxCount;
        public string MaxStorageCount;
        public int MemoryDescriptionID;
        public int NameID;
        public bool NotInheriting;
        public string PaperInfo;
        public string RarityLevel;
        public string SellPrice;
        public int SellPrice2;
        public int SellPrice3;
        public int SortID;
        public string SortType;
        public string Type;
    }

    public class InputControlDefine : Il2CppSystem.Object
    {
        public bool PlayerMove;
        public GameDef.InputControlType Type;
        public bool UIOption;
        public bool UIRight;
    }

    public partial class Config : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<BuffDefine?> Buff;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameDef.LevelDefine GetLevelByID(int p0) => _LevelByID != null && _LevelByID.TryGetValue(p0, out var l) ? l : new GameDef.LevelDefine { ID = p0 };
        public Il2CppSystem.Collections.Generic.List<ItemDefine> Item;
        public Il2CppSystem.Collections.Generic.List<MagicDefine?> Magic;
        public Il2CppSystem.Collections.Generic.Dictionary<int, GameDef.ItemDefine> _ItemByID;
        public Il2CppSystem.Collections.Generic.Dictionary<int, GameDef.ShopItemInfoDefine> _ShopItemInfoByID;
        public GameDef.DamageParamDefine GetDamageParamByType(GameDef.DamageSourceType type, Il2CppSystem.Object fallback) { return default; }
        public GameDef.PlayerDefine GetPlayerByID(int id) { return default; }
        public GameDef.ShopItemInfoDefine GetShopItemInfoByID(int id, GameDef.ShopItemInfoDefine fallback) => Row(_ShopItemInfoByID, id, fallback);
        public GameDef.SummonedDefine GetSummonedByID(int id, GameDef.SummonedDefine fallback) => Row(_SummonedByID, id, fallback);
        public GameDef.TransferDefine GetTransferByID(int id, GameDef.TransferDefine fallback) => Row(_TransferByID, id, fallback);
        public GameDef.WeaponDefine GetWeaponByID(int id) { return default; }
        public Il2CppSystem.Collections.Generic.List<GameDef.HeadwearDefine> Headwear;
        public Il2CppSystem.Collections.Generic.List<GameDef.TransferDefine> Transfer;
        public Il2CppSystem.Collections.Generic.Dictionary<int, GameDef.BuffDefine> _BuffByID;
        public Il2CppSystem.Collections.Generic.Dictionary<int, GameDef.HeadwearDefine> _HeadwearByID;
        public Il2CppSystem.Collections.Generic.Dictionary<int, GameDef.LevelDefine> _LevelByID;
        public Il2CppSystem.Collections.Generic.Dictionary<int, GameDef.MagicDefine> _MagicByID;
        public Il2CppSystem.Collections.Generic.Dictionary<int, MonsterDefine> _MonsterByID;
        public Il2CppSystem.Collections.Generic.Dictionary<int, GameDef.TransferDefine> _TransferByID;
        public Il2CppSystem.Collections.Generic.Dictionary<int, GameDef.SummonedDefine> _SummonedByID;
    }

    public static class GameDefConfigExtension
    {
        public static float DelayTime_Attack(GameDef.ActionGroupDefine define) { return default; }
        public static float GetChargetime(GameDef.ActionGroupDefine define, ActorDefine.ActorType p1) { return default; }
    }
}

namespace ArchiveDef
{
    public partial class ArchiveData : Il2CppSystem.Object
    {
        public int _CurrentTransferID;
        public ArchiveDef.InteractiveStateData _InteractiveStateData;
        public bool _IsSavePos;
        public Il2CppSystem.Collections.Generic.List<int> _MagicSlots;
        public ArchiveDef.ArchiveVector3 _PlayerLastPos;
        public Il2CppSystem.Collections.Generic.List<int> _TransferList;
        public int CurrentTransferID { get => _CurrentTransferID; set => _CurrentTransferID = value; }
        public int _Level;
        public int _NewGameCount;
    }

    public class ArchiveVector3 : Il2CppSystem.Object
    {
        public float _x;
        public float _y;
        public float _z;
    }

    public class ArchiveVessel : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<ArchiveDef.ArchiveData> _ArchiveDataList;
    }

    public class ShopSystemData : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<ArchiveDef.Shop> _ShopList;
    }

    public class ItemInfo : Il2CppSystem.Object
    {
        public int ItemCount;
        public int ItemID;
        public int UniqueId;
    }

    public class ArmorInfo : ItemInfo
    {
    }

    public class HeadwearInfo : ItemInfo
    {
        public int DefineId;
    }

    public class MagicInfo : ItemInfo
    {
        public int DefineId;
    }

    public class ShopItemInfo : Il2CppSystem.Object
    {
        public int _BoughtCount;
        public int _GoodsDefineId;
        public int _ItemDefineId;
        public GameDef.ShopItemInfoDefine _ShopItemDefine;
    }

    public class Shop : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<ArchiveDef.ShopItemInfo> _ItemList;
    }

    public class MonsterStateModel : Il2CppSystem.Object
    {
        public bool CanRelive;
        public int ID;
        public bool IsDead;
        public int LevelID;
    }

    public class InteractiveStateData : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<InteractiveStateModel> _List;
    }

    public class InteractiveStateModel : Il2CppSystem.Object
    {
        public int ID;
        public int State;
        public int _ID;
    }
}

namespace SceneSettingDef
{
    public class ActorSetting : Il2CppSystem.Object
    {
        public int _ActorID;
        public int _ActorInstanceID;
        public int _SummonGroupID;
    }
}

public static class ActorDefine
{
    /// <summary>Numbered as the co-op's hit types carry them (FightTypes): 1 a parry, 2 a shield, 4 a bounce, 5 a block.</summary>
    public enum FightType { Normal = 0, BlockDeflect = 1, BlockBreak = 2, Bounce = 4, Block = 5, BossNormal = 7 }
    public enum DeadType { Normal, Common }
    public enum AttackInfoType { Normal }
    public enum ConfidenceChangeType { Normal, Hit }
    public enum TargetRotateType { Idle }
    public enum SkeletonType { RootTransform }
    public enum ActorType { Me }
}

public enum AttrType { Physics, Magic, Num = 21 }

public enum GameEvent { SHOW_BOSS_BAR, SHUT_OFF_ROOM_DOOR, CAMERA_HIDE_ENEMIES, BossCameraEvent, Bosshp, MonsterHpObjAction }

public enum TriggerEventType { StateChange, PlayAnimationByName, DisableObject, EnableObject, RoguelikeTransfer = 32 }

public static class AnimatorDefine
{
    public static class Condition
    {
        public static int LandValue;
        public static int LookAtX;
        public static int LookAtY;
        public static int MoveMag;
        public static int MoveModeFloat;
        public static int MoveX;
        public static int MoveY;
        public static int SmallMove;
        public static int TargetMoveDir;
        public static int TargetSpeed;
        public static int UnArmedFloat;
        public static int Velocity;
    }
    public static class Animation
    {
        public static AnimatorDefine.AnimationInfo BackStab;
        public static AnimatorDefine.AnimationInfo Decapitate;
    }

    public class AnimationInfo : Il2CppSystem.Object
    {
        public string Name;
    }
}
