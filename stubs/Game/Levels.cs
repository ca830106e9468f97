// Stand-in for the game's level objects: level-edit pieces (chests, doors, lifts), triggers and their events,
// portals, the roguelike and boss-rush rooms. Plain state; what the levels hold and the work their pieces do is in LevelWorld.cs.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Logic;
using UnityEngine;

public partial class LevelRoot_Rogue : LevelRoot
{
}

public class InteractiveObject : CustomMonoBehaviour
{
    public int InteractiveID;
}

public class TriggerEvent : Il2CppSystem.Object
{
    public string? AIEventString;
    public string AnimName;
    public string AnimName_Hold;
    public TriggerEventType EventType;
    public int ID;
    public Transform MyTransform;
    public int RogueGameStage;
    public SenseGame.MonsterPresetGroup_Rogue? Room;
    public int State;
    public TriggerEventList SubEventList;
    public Animator TargetAnimator;
}

public class TriggerEventList : Il2CppSystem.Object
{
    public Il2CppSystem.Collections.Generic.List<TriggerEvent> List;
}

public partial class PushTrigger : InteractiveObject
{
    public TriggerEventList EventList;
    public bool IsLoop;
    public Transform MoveTarget;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerExit(Collider p0) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(Collider p0) { }
    public bool _Triggered;
}

public class TouchTrigger : InteractiveObject
{
    public byte EnterDelayTime;
    public TriggerEventList EventList;
    public bool IsLoop;
    public LayerMask LayerMask;
    public void PushEvent(IActor actor, TriggerEventList eventList) { }
    public bool _Triggered;
}

public class GroupTrigger : InteractiveObject
{
    public Il2CppSystem.Collections.Generic.List<int> MonstersID;
    public float Radius;
    public void SendPatrolEvent() { }
    public bool UseDisCheck;
}

public class PatrolTrigger : InteractiveObject
{
    public float Radius;
    public void SendPatrolEvent() { }
    public bool UseDisCheck;
    public Il2CppSystem.Collections.Generic.List<int>? actorSettingIDList;
}

public class SetTargetTrigger : InteractiveObject
{
    public class CustomSetTarget : Il2CppSystem.Object
    {
        public MonsterNode Node;
    }
    public Il2CppSystem.Collections.Generic.List<MonsterNode>? ActorSettingIDList;
    public Il2CppSystem.Collections.Generic.List<SetTargetTrigger.CustomSetTarget> CustomActorSettingIDList;
    public void SendSetTargetEvent() { }
    public int TargetSettingID;
}

public class PortalBase : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckTarget(GameObject p0) { return default; }
}

public partial class Transfer : PortalBase
{
    public static Il2CppSystem.Collections.Generic.List<Transfer> ActiveTransfers;
    public int InteractiveID;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TransferPlayer(GameDef.TransferDefine p0) => Arrive(p0);
    public void SetInteractiveID(int p0) { }
    public int TransferID;
}

public partial class DropItemKick : InteractiveObject
{
}

public class RoguelikeDropItemKick : DropItemKick
{
    public GameObject MyRoot;
}

public class LineRenderPath : MonoBehaviour
{
    public Transform EndPoint;
    public void Init() { }
    public void Stop() { }
}

public class RendererGroup : MonoBehaviour
{
    public Il2CppReferenceArray<Light> Lights;
    public Il2CppReferenceArray<Renderer> Renderers;
    public Transform Root;
}

public partial class LightDoorTrigger : InteractiveObject
{
}

/// <summary>The scene-streaming start loader: a component whose Update and OnGUI the player loop calls by name.</summary>
public class SECTR_StartLoader : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnGUI() { }
}

public class SECTR_LoadingDoor : MonoBehaviour
{
}

namespace LevelEdit
{
    public partial class Chest : InteractiveObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider p0) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit(Collider p0) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerStay(Collider p0) { }
        public SenseGame.Tasks.Task _OpenTask;
    }

    public class WeaponChest : InteractiveObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnOpenChest() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider p0) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit(Collider p0) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerStay(Collider p0) { }
        public SenseGame.Tasks.Task _OpenTask;
    }

    public partial class Door : InteractiveObject
    {
        public string CloseAnim;
        public string CloseHoldAnim;
        public Transform MoveTarget;
        public Animator MyAnimator;
        public Il2CppSystem.Collections.Generic.List<Behaviour> NavObstacles;
        public Il2CppSystem.Collections.Generic.List<UnityEngine.OcclusionPortal> Occlusions;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider p0) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit(Collider p0) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerStay(Collider p0) { }
        public string OpenAnim;
        public string OpenHoldAnim;
        public bool RepeatInteractive;
        public bool _IsOpen;
    }

    public partial class Elevator : InteractiveObject
    {
        public Transform Elevator_Car;
        public MonoBehaviour Elevator_CarScript;
        public Il2CppSystem.Collections.Generic.List<LevelEdit.Elevator_Bar> TargetBarList;
        public Transform TargetPoint;
        public Il2CppSystem.Collections.Generic.List<Transform> TargetPositionList;
        public float _EndDelayTimer;
        public int _Floor;
        public bool _IsUp;
        public bool _IsWorking;
        public int _LastFloor;
        public float _MoveTime;
        public float _StartDelayTimer;
        public Vector3 _StartPos;
        public float _Timer;
    }

    public partial class Elevator_Bar : InteractiveObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider p0) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit(Collider p0) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerStay(Collider p0) { }
        public Transform MoveTarget;
        public int TargetFloor;
    }

    public class Elevator_Button : InteractiveObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider p0) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit(Collider p0) { }
    }
}

namespace SenseGame
{
    public partial class BossShowInfoManager : MonoBehaviour
    {
        public class BossShowInfo : Il2CppSystem.Object
        {
            public TimelineDirector AfterPlayTime;
            public Il2CppSystem.Collections.Generic.List<MonsterNode> BossNodes;
            public Il2CppSystem.Collections.Generic.List<TriggerEvent> LoadList;
            public int TimelineID;
        }
        public Il2CppSystem.Collections.Generic.List<SenseGame.BossShowInfoManager.BossShowInfo> BossShowInfos;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMonsterTrigger(bool p0, int p1) => Trigger(p0, p1);
    }

    public partial class MonsterRoot_Rogue : CustomMonoBehaviour
    {
        public int StageIndex;
    }

    public partial class MonsterPresetGroup_Rogue : CustomMonoBehaviour
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MonsterNode> AllMonsterNodes;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject> AreaDoors;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MonsterNode> EliteMonsterNodes;
        public int EliteMonsterNodesDeadCount;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<SenseGame.HPBarGroup> HPBarGroups;
        public SenseGame.MonsterPreset_Rogue TutorialPreset;
        public int MonsterCount;
        public bool RogueliekStageUnlockRoom;
    }

    public class MonsterPreset_Rogue : MonoBehaviour
    {
    }

    public class HPBarGroup : Il2CppSystem.Object
    {
        public bool _CanUse;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Monster> Members;
        public int LocalizationID;
    }

    public partial class PresetConfig : Il2CppSystem.Object
    {
    }

    public class AreaMonsterInfo : Il2CppSystem.Object
    {
        public SenseGame.MonsterPresetGroup_Rogue area;
        public string? areaName;
        public Il2CppSystem.Collections.Generic.List<SenseGame.PresetConfig> presetGroup;
    }

    public class DropUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropItem(GameDef.MonsterDropDefine p0, Monster p1) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GeneralDropHandle(Il2CppSystem.Object p0, Il2CppSystem.Object p1, Il2CppSystem.Object p2, Il2CppSystem.Object p3, BackPackManager.PickUpInfo p4, Il2CppSystem.Collections.Generic.List<DropKickItemManager.DropKickInfo> p5) { }
    }
}

namespace SenseGame.Logic
{
    public class ShaderDissolveData : Il2CppSystem.Object
    {
        public float DissolveDelayTimer;
        public float DissolveTimer;
        public Il2CppSystem.Object DissolveUseCurve;
        public float StartTimePercent;
    }

    public class CommonModel : Il2CppSystem.Object
    {
        public SyncValue<float> HP;
        public SyncValue<float> HPMax;
        public SyncValue<float> Confidence;
        public SyncValue<bool> IsInvincible;
        public SyncValue<bool> RealInvincible;
        public SyncValue<bool> BuffInvincible;
        public SyncValue<Vector2> CameraOriginInputDir;

        /// <summary>A model at full health, every value present.</summary>
        public static CommonModel Full(float hp) => new()
        {
            HP = new() { Value = hp }, HPMax = new() { Value = hp }, Confidence = new(), IsInvincible = new(),
            RealInvincible = new(), BuffInvincible = new(), CameraOriginInputDir = new(),
        };
    }
}

namespace SenseGame.Tasks
{
    public class Task : Il2CppSystem.Object
    {
        public bool Running;
        public void Stop() { }
    }
}

namespace Logic.BossRush
{
    public partial class BossRushRoom : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<MonsterNode>? BossList;
        public BossRushManager.RushBossTypeID RushBossType;
    }

    public class BossRushManager : MonoBehaviour
    {
        public enum RushBossTypeID { None, Monster100060x = 8 }

        public static Logic.BossRush.BossRushManager Instance;
        public bool BossRushOrChallageRunning;
    }
}

namespace Logic.RoguelikeAbility
{
    public partial class RoguelikeManager : MonoBehaviour
    {
        public bool GameStage1RandomPortal;
        public static Logic.RoguelikeAbility.RoguelikeManager Instance;
        public Il2CppSystem.Collections.Generic.List<int> Stage2RandomBossList;
        public Il2CppSystem.Collections.Generic.List<int> Stage3RandomBossList;
        public int _RogueliekStageUnlockState;
    }

    public class RoguelikeTriggerShow : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }

    public class LightDoorTrigger_Rogue : LightDoorTrigger
    {
        /// <summary>A roguelike trial door: enters the trial as any light door does.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TriggerEvent() => base.TriggerEvent();
    }

    public class RoguelikeAbilityCMDManage : Il2CppSystem.Object
    {
    }

    public class RGAbility_3999 : Il2CppSystem.Object
    {
        public class M399901 : Il2CppSystem.Object
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Action(Monster p0) { }
            public Monster _Monster;
        }

        public class M399902 : Il2CppSystem.Object
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Action(Monster p0) { }
            public Monster _Monster;
        }

        public class M399903 : Il2CppSystem.Object
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Action(Monster p0) { }
            public Monster _Monster;
        }
    }
}

// Namespaces the co-op imports without naming a type from them: each needs one type to exist in metadata.
namespace Sense.Logic
{
    internal static class NamespaceMarker { }
}

namespace Character
{
    internal static class NamespaceMarker { }
}

namespace SL.GameEvents
{
    internal static class NamespaceMarker { }
}

namespace Game.AI
{
    internal static class NamespaceMarker { }
}
