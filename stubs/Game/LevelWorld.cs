// Stand-in for the game's level load (LevelLoadManager.Load) and the content its levels hold, as plain data
// the co-op's code names: in every level a door, a lever that opens a gate, a lift with its call bars, a chest,
// a trigger volume and a pickup, kept in the InteractiveManager's list; in the roguelike levels (11001 the hub,
// 11002 to 11099 the run) the roguelike root, its monster root with room groups, the run's manager, a trial
// door and the stage exit; the guardians' Boss Rush room with their group manager (11015); a crystal
// weak-point boss (10901). The interactive objects, summons and the level load do the game's part: doors open,
// levers push their events, lifts move, rooms open their doors when their monsters die, summons spawn and end.
// The rolls a roguelike level's build makes go through UnityEngine.Random, as the game's do.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Logic;
using Logic.RoguelikeAbility;
using SenseGame;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>The content of the game's levels, built by the level load.</summary>
public static class LevelWorld
{
    public const int Hub = 11001, RunFirst = 11002, Stage2 = 11009, Stage3 = 11015;
    /// <summary>The level whose Boss Rush room holds the six guardians.</summary>
    public const int GuardianLevel = Stage3;
    /// <summary>The level of the crystal weak-point boss.</summary>
    public const int WeakPointLevel = 10901;
    /// <summary>The roguelike blader summons the 3999 abilities call (summon define = monster define).</summary>
    public static readonly int[] Bladers = { 399901, 399902, 399903 };

    public static bool IsRogue(int level) => level >= Hub && level < 11100;

    /// <summary>The id of an interactive object of a level: the level's id times 100 plus its number.</summary>
    public static int Id(int level, int n) => level * 100 + n;

    /// <summary>The instance id of a level's monster n, below the summons' id bands.</summary>
    public static int Instance(int level, int n) => level % 10000 * 100 + n;

    /// <summary>Builds a level's content under its root, as the level load does.</summary>
    public static void Build(LevelRoot root)
    {
        int level = root.LevelModel.ID;
        Tables();
        var managers = GameObject.Find("GameManagers") ?? new GameObject("GameManagers");
        ActorManager.Instance ??= managers.AddComponent<ActorManager>();
        var im = InteractiveManager.Instance ??= managers.AddComponent<InteractiveManager>();
        if (!Object.FindObjectOfType<TriggerEventManager>()) managers.AddComponent<TriggerEventManager>();
        im.InteractiveList = new();
        im.StateDic ??= new();
        SharedWorld(root, level);
        if (IsRogue(level)) Rogue((LevelRoot_Rogue)root, level);
        if (level == GuardianLevel) Guardians(root, level);
        if (level == WeakPointLevel) WeakPointBoss(root, level);
    }

    /// <summary>The definition rows the levels use: the stage exits' transfers, the bladers' summons, the stage-2 maps.</summary>
    static void Tables()
    {
        var config = GlobalConfig.ConfigData ??= new GameDef.Config();
        config._TransferByID ??= new();
        foreach (var (id, to) in new[] { (Id(Hub, 1), RunFirst), (Id(RunFirst, 1), Stage2), (Id(Stage2, 1), Stage3), (Id(Stage3, 1), Hub) })
            if (!config._TransferByID.ContainsKey(id))
                config._TransferByID[id] = new GameDef.TransferDefine { ID = id, LevelID = to, Name = "Transfer_" + id, DLCTransfer = true };
        config._SummonedByID ??= new();
        foreach (var d in Bladers)
            if (!config._SummonedByID.ContainsKey(d)) config._SummonedByID[d] = new GameDef.SummonedDefine { ActorID = d, LifeTime = 20f };
        LevelLoadManager._NormalID ??= new Il2CppStructArray<int>(new[] { 11010, 11011, 11012 });
        LevelLoadManager._HighID ??= new Il2CppStructArray<int>(new[] { 11013, 11014 });
    }

    static GameObject Part(Transform parent, string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    static T Interactive<T>(LevelRoot root, string name, Vector3 at, int id) where T : InteractiveObject
    {
        var o = Part(root.transform, name, at).AddComponent<T>();
        o.InteractiveID = id;
        InteractiveManager.Instance.InteractiveList[id] = o;
        return o;
    }

    static TriggerEventList Events(params TriggerEvent[] events)
    {
        var list = new Il2CppSystem.Collections.Generic.List<TriggerEvent>();
        foreach (var e in events) list.Add(e);
        return new TriggerEventList { List = list };
    }

    static LevelEdit.Door Door(LevelRoot root, string name, Vector3 at, int id)
    {
        var door = Interactive<LevelEdit.Door>(root, name, at, id);
        door.MyAnimator = door.gameObject.AddComponent<Animator>();
        door.OpenAnim = "Open"; door.CloseAnim = "Close"; door.OpenHoldAnim = "Opened"; door.CloseHoldAnim = "Closed";
        door.RepeatInteractive = true;
        door.MoveTarget = Part(door.transform, "MoveTarget", new Vector3(0, 0, -1.5f)).transform;
        door.Occlusions = new();
        door.Occlusions.Add(door.gameObject.AddComponent<OcclusionPortal>());
        door.NavObstacles = new();
        // A door keeps the state the save holds for it.
        door.SetOpen(InteractiveManager.Instance.GetInteractiveStateModelByID(id)?.State == 1, false);
        return door;
    }

    /// <summary>A door, a lever that opens a gate, a lift, a chest, a trigger volume and a pickup, behind the start.</summary>
    static void SharedWorld(LevelRoot root, int level)
    {
        Door(root, "Door", new Vector3(-30, 0, -30), Id(level, 1));
        var gate = Door(root, "Gate", new Vector3(-22, 0, -30), Id(level, 3));
        gate.RepeatInteractive = false;

        var lever = Interactive<PushTrigger>(root, "Lever", new Vector3(-26, 0, -30), Id(level, 2));
        var leverAnim = lever.gameObject.AddComponent<Animator>();
        lever.MoveTarget = Part(lever.transform, "MoveTarget", new Vector3(0, 0, -1)).transform;
        TriggerEvent Hold(string anim) => new() { EventType = TriggerEventType.PlayAnimationByName, TargetAnimator = leverAnim, AnimName = anim, AnimName_Hold = anim, SubEventList = Events() };
        lever.EventList = Events(
            new TriggerEvent { EventType = TriggerEventType.PlayAnimationByName, TargetAnimator = leverAnim, AnimName = "Pull", AnimName_Hold = "Pulled", SubEventList = Events(Hold("Pulled")) },
            new TriggerEvent { EventType = TriggerEventType.StateChange, ID = gate.InteractiveID, State = 1, SubEventList = Events(Hold("Pulled")) });
        lever._Triggered = InteractiveManager.Instance.GetInteractiveStateModelByID(lever.InteractiveID)?.State == 1;

        var lift = Interactive<LevelEdit.Elevator>(root, "Lift", new Vector3(-40, 0, -30), Id(level, 4));
        lift.TargetPositionList = new();
        lift.TargetBarList = new();
        for (int floor = 1; floor <= 2; floor++)
        {
            var stop = Part(lift.transform, "Floor" + floor, new Vector3(0, (floor - 1) * 10f, 0)).transform;
            lift.TargetPositionList.Add(stop);
            var bar = Interactive<LevelEdit.Elevator_Bar>(root, "CallBar" + floor, new Vector3(-37, (floor - 1) * 10f, -30), Id(level, 7 + floor));
            bar.transform.SetParent(lift.transform, true);
            bar.TargetFloor = floor;
            bar.MoveTarget = bar.transform;
            lift.TargetBarList.Add(bar);
        }
        var car = Part(lift.transform, "Car", Vector3.zero);
        car.AddComponent<Animator>();
        lift.Elevator_Car = car.transform;
        lift.Elevator_CarScript = car.AddComponent<LevelEdit.Elevator_Button>();
        lift._Floor = lift._LastFloor = 1;
        lift._IsUp = true;
        lift.TargetPoint = lift.TargetPositionList[0];
        // The lift is switched on: any floor may be called.
        if (InteractiveManager.Instance.GetInteractiveStateModelByID(lift.InteractiveID) == null) lift.SetElevatorState(1);

        var chest = Interactive<LevelEdit.Chest>(root, "Chest", new Vector3(-34, 0, -26), Id(level, 5));
        chest._OpenTask = new SenseGame.Tasks.Task();
        chest.gameObject.AddComponent<Animator>();

        var volume = Interactive<TouchTrigger>(root, "TouchTrigger", new Vector3(-30, 0, -20), Id(level, 6));
        var box = volume.gameObject.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(4, 3, 4);
        // A player of any layer who walks in sends its AI event to the monster waiting beyond it (monster 6, where it stands).
        volume.LayerMask = ~0;
        volume.EventList = Events(new TriggerEvent { EventType = (TriggerEventType)18, ID = 6, AIEventString = "Alert" });

        Interactive<DropItemKick>(root, "Pickup", new Vector3(-28, 0, -26), Id(level, 7));
    }

    /// <summary>
    /// A roguelike level: its floors and subscenes, the run's start on its first level, the stage's maps on stage 2,
    /// the room groups with their presets rolled and their monsters, a trial door and the stage exit.
    /// </summary>
    static void Rogue(LevelRoot_Rogue root, int level)
    {
        var manager = RoguelikeManager.Instance ??= new GameObject("RoguelikeManager").AddComponent<RoguelikeManager>();
        var sub = Part(root.transform, "SubScenes", Vector3.zero);
        if (level == Stage2)
        {
            // Stage 2 loads two maps, one of the normal ones and one of the high ones.
            var config = GlobalConfig.ConfigData;
            config.GetLevelByID(level);
            var normal = config.GetLevelByID(LevelLoadManager._NormalID[Random.Range(0, LevelLoadManager._NormalID.Length)]);
            var high = config.GetLevelByID(LevelLoadManager._HighID[Random.Range(0, LevelLoadManager._HighID.Length)]);
            Part(sub.transform, "Map_" + normal.ID, Vector3.zero);
            Part(sub.transform, "Map_" + high.ID, Vector3.zero);
        }
        else Part(sub.transform, "Map_" + level, Vector3.zero);
        root.SetSubScenesTransform();
        root.SetLevelRoot();
        if (level == RunFirst) manager.InitRoguelikeData();

        var exit = Interactive<PushTrigger>(root, "StageExit", new Vector3(0, 0, 40), Id(level, 1));
        exit.EventList = Events(new TriggerEvent { EventType = TriggerEventType.RoguelikeTransfer, ID = Id(level, 1), RogueGameStage = StageOf(level) });
        exit.MoveTarget = exit.transform;
        if (level == Hub) return;

        var trial = Interactive<LightDoorTrigger_Rogue>(root, "TrialDoor", new Vector3(8, 0, 12), Id(level, 20));
        trial.TrialRoom = Part(trial.transform, "TrialRoom", new Vector3(0, 0, 6));
        trial.TrialRoom.SetActive(false);

        var monsters = Part(root.transform, "MonsterRoot", Vector3.zero).AddComponent<MonsterRoot_Rogue>();
        monsters.StageIndex = StageOf(level);
        var areas = new Il2CppSystem.Collections.Generic.List<AreaMonsterInfo>();
        for (int r = 1; r <= 3; r++)
        {
            var room = Part(monsters.transform, "Room_" + r, new Vector3(r * 12f - 24f, 0, 20)).AddComponent<MonsterPresetGroup_Rogue>();
            room.AreaDoors = new Il2CppReferenceArray<GameObject>(new[] { Part(room.transform, "AreaDoor_In", new Vector3(0, 0, -5)), Part(room.transform, "AreaDoor_Out", new Vector3(0, 0, 5)) });
            var presets = new Il2CppSystem.Collections.Generic.List<PresetConfig>();
            for (int p = 0; p < 3; p++) presets.Add(new PresetConfig { Name = $"Preset_{r}_{p}", MonsterDefines = Defines(level, r, p) });
            areas.Add(new AreaMonsterInfo { area = room, areaName = room.name, presetGroup = presets });
        }
        // The last room is a shared-health-bar fight.
        var picks = monsters.BuildRooms(areas);
        foreach (var info in areas)
            if (picks != null && picks.TryGetValue(info.area, out var preset)) info.area.Fill(root, preset, info.area.name == "Room_3");
    }

    static int StageOf(int level) => level >= Stage3 ? 3 : level >= Stage2 ? 2 : 1;

    static int[] Defines(int level, int room, int preset)
    {
        var ids = new int[2 + preset];
        for (int i = 0; i < ids.Length; i++) ids[i] = 110000 + StageOf(level) * 100 + room * 10 + (preset + i) % 10;
        return ids;
    }

    /// <summary>A monster of the level with its hurtbox and action group, listed among the level's actors.</summary>
    public static Monster Monster(LevelRoot root, Transform parent, string name, Vector3 at, int define, int instance, float hp)
    {
        var m = Part(parent, name, at).AddComponent<Monster>();
        m._Define = new MonsterDefine { ID = define, Name = name };
        m.InstanceId = instance;
        m.HpMax = m.Hp = hp;
        // How far it pursues a player it fights.
        m.BattleRange = 8f;
        // Its body's hurtbox, which attacks reach, and the action group its hits run through.
        Part(m.transform, "Hurtbox", Vector3.zero).AddComponent<BaseGetHit>();
        m.CurrentActionGroup = new MonsterActionGroupParent { _Owner = m };
        root.ActorList.Add(m);
        return m;
    }

    /// <summary>
    /// The Boss Rush room of the six guardians (1208xx), the group manager that runs their fight, the arena's
    /// trigger that starts it and the exit the room's pass opens. The guardians are no bosses of their own: their
    /// fight is won as one, through the group manager.
    /// </summary>
    static void Guardians(LevelRoot root, int level)
    {
        var room = Part(root.transform, "BossRushRoom_8", new Vector3(0, 0, 80)).AddComponent<Logic.BossRush.BossRushRoom>();
        room.RushBossType = Logic.BossRush.BossRushManager.RushBossTypeID.Monster100060x;
        room.BossList = new();
        var arena = Part(room.transform, "Arena", Vector3.zero).AddComponent<BoxCollider>();
        arena.isTrigger = true;
        arena.size = new Vector3(40, 10, 40);
        room.Arena = arena;
        room.Exit = Part(room.transform, "ExitRift", new Vector3(0, 0, 15));
        room.Exit.SetActive(false);
        var group = room.gameObject.AddComponent<MonsterGroupManager.Boss1208GroupManager>();
        MonsterGroupManager.Boss1208GroupManager.Instance = group;
        var guardians = new Monster[6];
        for (int i = 0; i < 6; i++)
        {
            int define = 120801 + i;
            var m = guardians[i] = Monster(root, room.transform, "Guardian_" + define, new Vector3(i * 3f - 7.5f, 0, 0), define, Instance(level, 80 + i), 1000f);
            m._Define.MyActorType = GameDef.ActorType.EliteBoss;
            MonsterActionGroupParent ag = (i % 4) switch
            {
                0 => new Monster120801NormalActionGroup { _Weapon = Part(m.transform, "Weapon", Vector3.zero) },
                1 => new Monster120802NormalActionGroup { _WeaponRight = Part(m.transform, "WeaponR", Vector3.zero), _WeaponLeft = Part(m.transform, "WeaponL", Vector3.zero) },
                2 => new Monster120803NormalActionGroup { _Weapon = Part(m.transform, "Weapon", Vector3.zero) },
                _ => new Monster120804NormalActionGroup { _Weapon = Part(m.transform, "Weapon", Vector3.zero) },
            };
            ag._Owner = m;
            m.CurrentActionGroup = ag;
            room.BossList.Add(new MonsterNode { DefineID = define, InstanceID = m.InstanceId, transform = m.transform });
        }
        group.GroupMonsters = new Il2CppReferenceArray<Monster>(guardians);
        group.BaseHPValue = 6000f;
    }

    /// <summary>The crystal boss (1209) and the crystal weak point on it.</summary>
    static void WeakPointBoss(LevelRoot root, int level)
    {
        var boss = Monster(root, root.transform, "Boss_120901", new Vector3(0, 0, 25), 120901, Instance(level, 90), 5000f);
        boss._Define.MyActorType = GameDef.ActorType.Boss;
        boss.CurrentActionGroup = new Monster1209NormalActionGroup { _Owner = boss };
        var crystal = Part(boss.transform, "Crystal", new Vector3(0, 2, 1)).AddComponent<CrystalShieldGetHit>();
        crystal.GetHitQuality = new HitQuality { HP = 300f };
        crystal._TotleHP = 300f;
        crystal.CanBreak = true;
        crystal.gameObject.AddComponent<BoxCollider>().size = new Vector3(1, 1, 1);
    }
}

public partial class LevelLoadManager
{
    /// <summary>
    /// The game loads a level: the old level goes, the new root, its ground and its content are built, and the
    /// level is current. Going from level to level (a transfer), the player arrives at the start and the game
    /// loads its new scene.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(int p0)
    {
        var old = CurLevelRoot;
        LoadingLevel = true;
        CurLevelRoot = null;
        if (old) Destroy(old.gameObject);
        var go = new GameObject("LevelRoot_" + p0);
        var root = LevelWorld.IsRogue(p0) ? go.AddComponent<LevelRoot_Rogue>() : go.AddComponent<LevelRoot>();
        root.LevelModel = new LevelModel { ID = p0 };
        root.SceneName = "Level_" + p0;
        // The level's ground under the origin, which the view ray meets.
        var ground = new GameObject("Ground").AddComponent<BoxCollider>();
        ground.transform.SetParent(go.transform, false);
        ground.center = new Vector3(0, -0.5f, 0);
        ground.size = new Vector3(500, 1, 500);
        LevelWorld.Build(root);
        LevelMonsters.Build(root);
        Transfers.Place(root);
        CurLevelRoot = root;
        LoadingLevel = false;
        if (!old) return;
        var player = LocalPlayerController._Instance_k__BackingField?.MainActor;
        if (player) player.transform.position = Vector3.zero;
        FindObjectOfType<ProcedureManager>()?.OnLoadNewScene();
    }
}

public partial class LevelRoot
{
    /// <summary>Summons this level spawned, with the seconds each has left (0: until it dies).</summary>
    readonly Dictionary<Monster, float> _summoned = new();

    /// <summary>
    /// Spawns a summon: it takes the next summoned-actor id, its monster is the summon define's actor, it joins
    /// the level's actors with its behaviour running, and both callbacks get it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnSummoned(int summonDefine, Vector3 p1, Vector3 p2, int p3, bool p4, Il2CppSystem.Collections.Generic.List<int> companions, Il2CppSystem.Action<Monster> onSpawned, Il2CppSystem.Action<Monster> onLoaded, bool p8)
    {
        var define = GlobalConfig.ConfigData?.GetSummonedByID(summonDefine, null);
        int id = ++SummondActorIDUsed;
        var m = LevelWorld.Monster(this, transform, "Summoned_" + id, p1, define?.ActorID ?? summonDefine, id, 100f);
        m.transform.rotation = Quaternion.Euler(p2);
        m.gameObject.AddComponent<BehaviorDesigner.Runtime.BehaviorTree>().EnableBehavior();
        _summoned[m] = define?.LifeTime ?? 0f;
        onSpawned?.Invoke(m);
        if (onLoaded != null && !ReferenceEquals(onLoaded, onSpawned)) onLoaded.Invoke(m);
    }

    /// <summary>A summon whose own behaviour runs ends when its time is up.</summary>
    void Update()
    {
        List<Monster>? ended = null;
        foreach (var m in new List<Monster>(_summoned.Keys))
        {
            if (!m) { _summoned.Remove(m); continue; }
            var tree = m.GetBehaviourTree();
            if (_summoned[m] <= 0f || tree == null || tree.isPaused || tree.ExecutionStatus != BehaviorDesigner.Runtime.Tasks.TaskStatus.Running) continue;
            if ((_summoned[m] -= Time.deltaTime) <= 0f) (ended ??= new()).Add(m);
        }
        if (ended != null)
            foreach (var m in ended) { _summoned.Remove(m); ActorManager.Instance?.RemoveActor(m.GetUniqueId()); }
    }
}

public partial class LevelRoot_Rogue
{
    /// <summary>Turns the level's subscenes: each faces one of the four ways.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSubScenesTransform()
    {
        var sub = transform.Find("SubScenes");
        if (!sub) return;
        for (int i = 0; i < sub.childCount; i++) sub.GetChild(i).localRotation = Quaternion.Euler(0, Random.Range(0, 4) * 90f, 0);
    }

    /// <summary>Lays out the floors: the level's maps follow each other in the order the run rolls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevelRoot()
    {
        var sub = transform.Find("SubScenes");
        if (!sub) return;
        var order = new List<Transform>();
        for (int i = 0; i < sub.childCount; i++) order.Insert(Random.Range(0, order.Count + 1), sub.GetChild(i));
        for (int i = 0; i < order.Count; i++) order[i].localPosition = new Vector3(0, 0, i * 60f);
    }
}

public partial class ActorManager
{
    /// <summary>An actor leaves the level: it is taken off the level's actors and destroyed.</summary>
    public void RemoveActor(int p0)
    {
        var root = LevelLoadManager.Instance?.CurLevelRoot;
        if (root?.ActorList == null) return;
        foreach (var m in root.ActorList.ToArray())
        {
            if (!m || m.GetUniqueId() != p0) continue;
            root.ActorList.Remove(m);
            AllActors?.Remove(m);
            Destroy(m.gameObject);
        }
    }
}

public partial class InteractiveManager
{
    /// <summary>Sets an object's state record and saves it in the player's archive.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeInteractiveState(int p0, int p1)
    {
        ChangeInteractiveStateAndDontSaveArchive(p0, p1);
        var archive = PlayerSys.Instance?.Archive;
        if (archive == null) return;
        var data = archive._InteractiveStateData ??= new ArchiveDef.InteractiveStateData();
        data._List ??= new();
        foreach (var m in data._List)
            if (m.ID == p0) { m.State = p1; return; }
        data._List.Add(new ArchiveDef.InteractiveStateModel { ID = p0, _ID = p0, State = p1 });
    }

    /// <summary>Sets an object's state record for this visit only.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeInteractiveStateAndDontSaveArchive(int p0, int p1)
    {
        StateDic ??= new();
        if (!StateDic.TryGetValue(p0, out var model)) StateDic[p0] = model = new ArchiveDef.InteractiveStateModel { ID = p0, _ID = p0 };
        model.State = p1;
    }

    /// <summary>An object's state record, or null when it has none.</summary>
    public ArchiveDef.InteractiveStateModel GetInteractiveStateModelByID(int id) =>
        StateDic != null && StateDic.TryGetValue(id, out var model) ? model : null;
}

public partial class TriggerEventManager
{
    /// <summary>Carries out a trigger event and then its sub-events.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PushEvent(TriggerEvent p0, Il2CppSystem.Object p1, InteractiveObject p2)
    {
        if (p0 == null) return;
        var im = InteractiveManager.Instance;
        switch (p0.EventType)
        {
            case TriggerEventType.StateChange:
                im?.ChangeInteractiveState(p0.ID, p0.State);
                if (im?.InteractiveList != null && im.InteractiveList.TryGetValue(p0.ID, out var target))
                {
                    if (target is LevelEdit.Door door) door.SetOpen(p0.State != 0, true);
                    else if (target is LevelEdit.Elevator lift) lift.SetElevatorState(p0.State);
                }
                break;
            case TriggerEventType.PlayAnimationByName:
                if (p0.TargetAnimator && !string.IsNullOrEmpty(p0.AnimName)) p0.TargetAnimator.Play(p0.AnimName);
                break;
            case TriggerEventType.DisableObject:
            case TriggerEventType.EnableObject:
                if (p0.MyTransform) p0.MyTransform.gameObject.SetActive(p0.EventType == TriggerEventType.EnableObject);
                break;
            case TriggerEventType.RoguelikeTransfer:
                var transfer = GlobalConfig.ConfigData?.GetTransferByID(p0.ID, null);
                if (transfer != null) LevelLoadManager.Instance?.Load(transfer.LevelID);
                return;
        }
        if (p0.SubEventList?.List != null)
            foreach (var sub in p0.SubEventList.List) if (sub != null && sub.EventType == TriggerEventType.PlayAnimationByName) PushEvent(sub, p1, p2);
    }
}

public partial class PushTrigger
{
    public bool Triggered { get => _Triggered; set => _Triggered = value; }

    /// <summary>The lever is pushed: it stays down unless it loops, and its events are carried out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PushEvent()
    {
        if (_Triggered && !IsLoop) return;
        _Triggered = !IsLoop;
        InteractiveManager.Instance?.ChangeInteractiveState(InteractiveID, 1);
        var manager = FindObjectOfType<TriggerEventManager>();
        var player = LocalPlayerController._Instance_k__BackingField?.MainActor;
        if (manager && EventList?.List != null)
            foreach (var e in EventList.List.ToArray()) manager.PushEvent(e, player, this);
    }
}

public partial class LightDoorTrigger
{
    /// <summary>The trial behind the light door.</summary>
    public GameObject TrialRoom;

    /// <summary>The player enters the light door: its trial opens.</summary>
    public virtual void TriggerEvent()
    {
        if (TrialRoom) TrialRoom.SetActive(true);
        InteractiveManager.Instance?.ChangeInteractiveState(InteractiveID, 1);
    }
}

public partial class DropItemKick
{
    /// <summary>The player picks the item up: it goes to the backpack and leaves the level.</summary>
    public void PickUp()
    {
        InteractiveManager.Instance?.ChangeInteractiveState(InteractiveID, 1);
        BackPackManager.Instance?.PickUp(new BackPackManager.PickUpInfo());
        gameObject.SetActive(false);
    }
}

namespace LevelEdit
{
    public partial class Door
    {
        public bool IsOpen { get => _IsOpen; set => _IsOpen = value; }

        /// <summary>The player uses the door: it opens, or closes again when it can be used again.</summary>
        public void OnOpenChest()
        {
            if (_IsOpen && !RepeatInteractive) return;
            SetOpen(!_IsOpen, true);
            InteractiveManager.Instance?.ChangeInteractiveState(InteractiveID, _IsOpen ? 1 : 0);
        }

        /// <summary>Opens or closes the door: its animation, occlusion and obstacles.</summary>
        internal void SetOpen(bool open, bool animate)
        {
            bool change = _IsOpen != open;
            _IsOpen = open;
            if (Occlusions != null) foreach (var o in Occlusions) if (o) o.open = open;
            if (NavObstacles != null) foreach (var n in NavObstacles) if (n) n.enabled = !open;
            var anim = animate && change ? open ? OpenAnim : CloseAnim : open ? OpenHoldAnim : CloseHoldAnim;
            if (MyAnimator && !string.IsNullOrEmpty(anim)) MyAnimator.Play(anim);
        }
    }

    public partial class Chest
    {
        /// <summary>The player opens the chest, once: it plays its opening and its record says open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnOpenChest()
        {
            if (_OpenTask?.Running == true || InteractiveManager.Instance?.GetInteractiveStateModelByID(InteractiveID)?.State == 1) return;
            if (_OpenTask != null) _OpenTask.Running = true;
            GetComponent<Animator>()?.Play("Open");
            InteractiveManager.Instance?.ChangeInteractiveState(InteractiveID, 1);
            if (_OpenTask != null) _OpenTask.Running = false;
        }
    }

    public partial class Elevator
    {
        const float Speed = 4f, Delay = 0.5f;

        public bool IsWorking { get => _IsWorking; set => _IsWorking = value; }

        /// <summary>Whether the lift is switched on (its state record), so any floor may be called.</summary>
        public bool CheckElevatorActive() => InteractiveManager.Instance?.GetInteractiveStateModelByID(InteractiveID)?.State > 0;

        /// <summary>Switches the lift on or off.</summary>
        public void SetElevatorState(int state) => InteractiveManager.Instance?.ChangeInteractiveState(InteractiveID, state);

        /// <summary>A call bar or the car's button asks for a floor: the car sets off there.</summary>
        public void OnElevaror_BarPush(int value)
        {
            if (_IsWorking || TargetPositionList == null || value < 1 || value > TargetPositionList.Count || value == _Floor) return;
            _LastFloor = _Floor;
            _Floor = value;
            _IsUp = _Floor > _LastFloor;
            TargetPoint = TargetPositionList[value - 1];
            StartMove();
        }

        /// <summary>The car starts for its target point, after a short wait.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartMove()
        {
            if (!Elevator_Car || !TargetPoint) return;
            _IsWorking = true;
            _StartPos = Elevator_Car.position;
            _Timer = 0f;
            _StartDelayTimer = _EndDelayTimer = Delay;
            _MoveTime = Math.Max(0.1f, (TargetPoint.position - _StartPos).magnitude / Speed);
        }

        /// <summary>The car stops at its target point.</summary>
        public void StopMove()
        {
            _IsWorking = false;
            if (Elevator_Car && TargetPoint) Elevator_Car.position = TargetPoint.position;
            CarStopAnimControl();
        }

        public void CarStopAnimControl() => Elevator_Car?.GetComponent<Animator>()?.Play("Stop");

        void Update()
        {
            if (!_IsWorking || !Elevator_Car || !TargetPoint) return;
            float dt = Time.deltaTime;
            if (_StartDelayTimer > 0f) { _StartDelayTimer -= dt; return; }
            _Timer += dt;
            Elevator_Car.position = Vector3.Lerp(_StartPos, TargetPoint.position, Mathf.Clamp01(_Timer / _MoveTime));
            if (_Timer < _MoveTime) return;
            if (_EndDelayTimer > 0f) { _EndDelayTimer -= dt; return; }
            StopMove();
        }
    }

    public partial class Elevator_Bar
    {
        /// <summary>The player pushes the call bar: the lift is called to the bar's floor.</summary>
        public void Push() => GetComponentInParent<Elevator>()?.OnElevaror_BarPush(TargetFloor);
    }
}

namespace SenseGame
{
    public partial class PresetConfig
    {
        public string Name;
        /// <summary>The monsters the preset puts in its room, by define.</summary>
        public int[] MonsterDefines = Array.Empty<int>();
    }

    public partial class MonsterRoot_Rogue
    {
        /// <summary>The stage's rooms: the stage-one mechanic, then a preset rolled for every room.</summary>
        internal Il2CppSystem.Collections.Generic.Dictionary<MonsterPresetGroup_Rogue, PresetConfig> BuildRooms(Il2CppSystem.Collections.Generic.List<AreaMonsterInfo> areas)
        {
            Stage1SpecialMechanic(areas);
            return GetAreaMonsterConfig_Random(areas);
        }

        /// <summary>On stage one the first room unlocks the stage.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stage1SpecialMechanic(Il2CppSystem.Collections.Generic.List<AreaMonsterInfo> p0)
        {
            if (StageIndex == 1 && p0 != null && p0.Count > 0 && p0[0]?.area) p0[0].area.RogueliekStageUnlockRoom = true;
        }

        /// <summary>Rolls each room's preset from its list.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.Dictionary<MonsterPresetGroup_Rogue, PresetConfig> GetAreaMonsterConfig_Random(Il2CppSystem.Collections.Generic.List<AreaMonsterInfo> p0)
        {
            var picks = new Il2CppSystem.Collections.Generic.Dictionary<MonsterPresetGroup_Rogue, PresetConfig>();
            if (p0 == null) return picks;
            foreach (var info in p0)
                if (info?.area && info.presetGroup != null && info.presetGroup.Count > 0)
                    picks[info.area] = info.presetGroup[Random.Range(0, info.presetGroup.Count)];
            return picks;
        }
    }

    public partial class MonsterPresetGroup_Rogue
    {
        readonly HashSet<int> _dead = new();

        /// <summary>Puts the preset's monsters in the room; a shared-bar room shows them on one health bar.</summary>
        internal void Fill(LevelRoot root, PresetConfig preset, bool sharedBar)
        {
            var defines = preset.MonsterDefines;
            var monsters = new Monster[defines.Length];
            var nodes = new MonsterNode[defines.Length];
            int level = root.LevelModel.ID;
            for (int i = 0; i < defines.Length; i++)
            {
                int instance = LevelWorld.Instance(level, transform.GetSiblingIndex() * 10 + i + 1);
                monsters[i] = LevelWorld.Monster(root, transform, $"{preset.Name}_{i}", new Vector3(i * 2f - defines.Length, 0, 0), defines[i], instance, 200f);
                nodes[i] = new MonsterNode { DefineID = defines[i], InstanceID = instance, transform = monsters[i].transform };
            }
            AllMonsterNodes = new Il2CppReferenceArray<MonsterNode>(nodes);
            EliteMonsterNodes = new Il2CppReferenceArray<MonsterNode>(Array.Empty<MonsterNode>());
            MonsterCount = defines.Length;
            HPBarGroups = new Il2CppReferenceArray<HPBarGroup>(sharedBar
                ? new[] { new HPBarGroup { _CanUse = true, Members = new Il2CppReferenceArray<Monster>(monsters), LocalizationID = 5000 + level % 100 } }
                : Array.Empty<HPBarGroup>());
        }

        /// <summary>One of the room's monsters died: the count goes down, and the last one opens the room.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMonsterDead(int p0)
        {
            if (MonsterCount <= 0) return;
            MonsterCount--;
            if (MonsterCount > EliteMonsterNodesDeadCount) return;
            if (HPBarGroups != null && HPBarGroups.Length > 0) RoguelikeChallengeSuccess();
            OpenDoors();
        }

        /// <summary>The room's doors open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenDoors()
        {
            if (AreaDoors == null) return;
            foreach (var door in AreaDoors) if (door) door.SetActive(false);
        }

        /// <summary>The room's challenge is won: its reward appears in the room, to be picked up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RoguelikeChallengeSuccess()
        {
            var reward = new GameObject("Reward").AddComponent<RoguelikeDropItemKick>();
            reward.transform.SetParent(transform, false);
            reward.MyRoot = gameObject;
            reward.InteractiveID = LevelLoadManager.Instance.CurLevelRoot.LevelModel.ID * 100 + 30 + transform.GetSiblingIndex();
            InteractiveManager.Instance.InteractiveList[reward.InteractiveID] = reward;
        }

        /// <summary>The game hears of each room monster's death.</summary>
        void Update()
        {
            if (AllMonsterNodes == null) return;
            var root = LevelLoadManager.Instance?.CurLevelRoot;
            if (root?.ActorList == null) return;
            foreach (var m in root.ActorList.ToArray())
                if (m && m.Hp <= 0f && m.transform.parent == transform && _dead.Add(m.InstanceId)) OnMonsterDead(m.InstanceId);
        }
    }
}

namespace Logic.RoguelikeAbility
{
    public partial class RoguelikeManager
    {
        static readonly int[] Stage2Bosses = { 120201, 120301, 120501, 120601 }, Stage3Bosses = { 120701, 121001, 121101, 121301 };

        /// <summary>A run starts: whether stage one's portal is random, and the two bosses each of stages 2 and 3 meets.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitRoguelikeData()
        {
            GameStage1RandomPortal = Random.Range(0, 2) == 1;
            Stage2RandomBossList = Pick(Stage2Bosses);
            Stage3RandomBossList = Pick(Stage3Bosses);
        }

        static Il2CppSystem.Collections.Generic.List<int> Pick(int[] from)
        {
            var left = new List<int>(from);
            var list = new Il2CppSystem.Collections.Generic.List<int>();
            for (int i = 0; i < 2; i++) { int k = Random.Range(0, left.Count); list.Add(left[k]); left.RemoveAt(k); }
            return list;
        }
    }
}

public partial class MonsterGroupManager
{
    public partial class Boss1208GroupManager
    {
        /// <summary>The fight's victory, which the manager runs as a closure of its update.</summary>
        public sealed class __c__DisplayClass54_0 : Il2CppSystem.Object
        {
            public Boss1208GroupManager __4__this;

            /// <summary>The guardians are beaten: the fight ends and passes their Boss Rush room.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void _OnUpdate_b__0()
            {
                __4__this.CombatOut();
                __4__this.GetComponent<Logic.BossRush.BossRushRoom>()?.PassThisBoss();
            }
        }

        const float LeaveReach = 45f;
        const int VictoryKills = 5;

        void Update() => OnUpdate();

        /// <summary>
        /// The manager's frame while its fight runs (the arena's trigger starts it): the fallen are counted, the
        /// stage follows the count, the fight is won at five kills and ends when the player leaves the arena.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            var player = LocalPlayerController._Instance_k__BackingField?.MainActor;
            if (!_Running || !player || GroupMonsters == null) return;
            float nearest = float.MaxValue;
            int dead = 0;
            foreach (var m in GroupMonsters)
            {
                if (!m) continue;
                if (m.Hp <= 0f) { dead++; continue; }
                nearest = Math.Min(nearest, (m.transform.position - player.transform.position).magnitude);
            }
            if (dead > DeadCount) DeadCount = dead;
            AttackStageController();
            if (DeadCount >= VictoryKills) new __c__DisplayClass54_0 { __4__this = this }._OnUpdate_b__0();
            else if (nearest > LeaveReach || player.Hp <= 0f) CombatOut();
        }

        /// <summary>The fight starts: its first stage, the standing guardians woken.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Combat()
        {
            _Running = true;
            _AttackStage = 1;
            if (GroupMonsters != null)
                foreach (var m in GroupMonsters) if (m && m.Hp > 0f) ActiveMonster(m);
        }

        /// <summary>A guardian wakes and takes up its weapon.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActiveMonster(Monster p0)
        {
            if (!p0) return;
            p0.gameObject.SetActive(true);
            var ag = p0.CurrentActionGroup;
            var weapon = (ag as Monster120801NormalActionGroup)?._Weapon ?? (ag as Monster120802NormalActionGroup)?._WeaponRight
                ?? (ag as Monster120803NormalActionGroup)?._Weapon ?? (ag as Monster120804NormalActionGroup)?._Weapon;
            if (weapon) weapon.SetActive(true);
        }

        /// <summary>The fight's stage follows its kills: one more stage every two guardians down.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttackStageController() => _AttackStage = 1 + DeadCount / 2;

        /// <summary>The fight ends.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CombatOut()
        {
            _Running = false;
            _AttackStage = 0;
        }

        /// <summary>The fight goes back to its start: no kills, every guardian up at full health.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetManager()
        {
            _Running = false;
            _AttackStage = 0;
            DeadCount = 0;
            if (GroupMonsters != null)
                foreach (var m in GroupMonsters) if (m) m.Hp = m.HpMax;
        }
    }
}

namespace Logic.BossRush
{
    public partial class BossRushRoom
    {
        /// <summary>The arena's trigger volume, where a player walking in starts the room's fight.</summary>
        public Collider Arena;
        /// <summary>The room's exit, open once its boss is passed.</summary>
        public GameObject Exit;
        /// <summary>Whether the room's boss is passed.</summary>
        public bool BossPassed;
        bool _inArena;

        /// <summary>
        /// The arena's trigger: the local player walking in starts the fight of the room's group manager, unless
        /// it runs already or the room is passed.
        /// </summary>
        void Update()
        {
            var player = LocalPlayerController._Instance_k__BackingField?.MainActor;
            bool inside = player && Arena && Arena.bounds.Contains(player.transform.position);
            var group = GetComponent<MonsterGroupManager.Boss1208GroupManager>();
            if (inside && !_inArena && group && !group._Running && !BossPassed) group.Combat();
            _inArena = inside;
        }

        /// <summary>
        /// The room's boss is beaten (a monster of the room's list, or the room's fight as a whole when none is
        /// named): the boss is marked passed and the room's exit opens.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PassThisBoss(Monster boss = null)
        {
            bool listed = !boss;
            if (boss && BossList != null)
                foreach (var node in BossList) listed |= node != null && node.InstanceID == boss.InstanceId;
            if (!listed) return;
            BossPassed = true;
            if (Exit) Exit.SetActive(true);
        }

        /// <summary>The room is armed again: its boss not passed, its exit closed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetBossState()
        {
            BossPassed = false;
            if (Exit) Exit.SetActive(false);
        }
    }
}

public partial class Monster1209NormalActionGroup
{
    /// <summary>The crystal broke: the boss is open to an execution.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GethitBreakCallback() => m_CanExcute = true;

    /// <summary>The player executes the open boss: it takes a fifth of its health and the window closes.</summary>
    public void PlayerExcuteAction()
    {
        if (!m_CanExcute || !_Owner) return;
        m_CanExcute = false;
        _Owner.Hp = Math.Max(0f, _Owner.Hp - _Owner.HpMax / 5f);
    }
}
