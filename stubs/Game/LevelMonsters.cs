// Stand-in for the game's level content: the monsters and bosses each stand-in level places (as plain data: the
// boss actors, defines, intro cutscenes and progress flags the co-op names in its encounter profiles, and a few
// ordinary monsters), built as the game spawns a monster, with the level's boss show and cutscene directors; the
// managers the game keeps for the whole session; and the game's own doings the host example asks for: the local
// player's attack on a monster, a monster's attack on the local player, and a player walking into a boss's arena.
using System;
using System.Collections.Generic;
using System.Linq;
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using Logic;
using UnityEngine;
using UnityEngine.Playables;

public static class LevelMonsters
{
    /// <summary>One monster as its level places it (asleep, waiting for a player): instance id, define, name, type,
    /// health, place, battle range (how far it pursues a player it fights); a boss's fight music, drop, tenacity, next
    /// stage and progress flags; whether it starts hidden; the define it has instead once the save holds flag
    /// <c>After</c>.</summary>
    sealed record Placed(int Instance, int Define, string Name, GameDef.ActorType Type, float Hp, float X, float Z, float Range,
        int Music = 0, int Drop = 0, int Tenacity = 100, int NextStage = 0, int[] Progress = null, bool Hidden = false,
        int After = 0, int AfterDefine = 0);

    static readonly Dictionary<int, Placed[]> Levels = new()
    {
        // Lore (the co-op's encounter profile: actors 1 and 173, defines 1202 then 120202, progress flags 360000 and
        // 360050) and the level's ordinary monsters.
        [10101] = new Placed[]
        {
            new(1, 1202, "Lore", GameDef.ActorType.Boss, 3000f, 0f, 60f, 30f, Music: 12, Tenacity: 300, NextStage: 120202, Progress: new[] { 360000 }),
            new(173, 120202, "Lore", GameDef.ActorType.Boss, 4000f, 0f, 60f, 30f, Music: 13, Drop: 1202, Tenacity: 400, Progress: new[] { 360050 }, Hidden: true),
            new(5, 1001, "Husk", GameDef.ActorType.Normal, 300f, 15f, 25f, 5f),
            new(6, 1001, "Husk", GameDef.ActorType.Normal, 300f, -18f, 30f, 5f),
            new(7, 1002, "Stalker", GameDef.ActorType.Elite, 600f, 25f, -20f, 10f, Tenacity: 150),
            // Once Lore is beaten (flag 360050) the warden at the level's gate is its awakened kind.
            new(9, 1003, "Warden", GameDef.ActorType.Elite, 800f, -30f, -10f, 12f, Tenacity: 200, After: 360050, AfterDefine: 1004),
        },
        // The Scavenger Patriarch (actor 3, define 1203, progress flags 360002 and 360052) and one ordinary monster.
        [10201] = new Placed[]
        {
            new(3, 1203, "Scavenger Patriarch", GameDef.ActorType.Boss, 3500f, 0f, 50f, 25f, Music: 14, Drop: 1203, Tenacity: 300, Progress: new[] { 360002, 360052 }),
            new(8, 1001, "Husk", GameDef.ActorType.Normal, 300f, 20f, 15f, 5f),
        },
    };

    /// <summary>Each level's boss shows: the intro cutscene and the bosses it presents.</summary>
    static readonly Dictionary<int, (int Timeline, int[] Bosses)[]> Shows = new()
    {
        [10101] = new[] { (91202, new[] { 1 }) },
        [10201] = new[] { (91203, new[] { 3 }) },
    };

    /// <summary>What each drop define gives: (type, id, count).</summary>
    static readonly Dictionary<int, (GameDef.ItemType Type, int Id, int Count)[]> Drops = new()
    {
        [1202] = new[] { (GameDef.ItemType.None, 31202, 1), (GameDef.ItemType.Money, 1, 8000), (GameDef.ItemType.Magic, 2102, 1) },
        [1203] = new[] { (GameDef.ItemType.None, 31203, 1), (GameDef.ItemType.Money, 1, 6000) },
    };

    /// <summary>The clips a monster's animator has.</summary>
    static readonly string[] Clips = { "Idle", "Attack01", "GetHit", "Death", "BeExecuted", "BeBackStabbed" };

    /// <summary>The pickup a drop define gives, empty for none.</summary>
    public static BackPackManager.PickUpInfo Drop(int drop)
    {
        var pick = new BackPackManager.PickUpInfo();
        if (Drops.TryGetValue(drop, out var items))
            foreach (var (type, id, count) in items) pick.AddPickInfoByDropType(type, id, count);
        return pick;
    }

    /// <summary>The game's managers that last the whole session.</summary>
    public static void Managers(GameObject managers)
    {
        BackPackManager.Instance = managers.AddComponent<BackPackManager>();
        InteractiveManager.Instance = managers.AddComponent<InteractiveManager>();
        ActorManager.Instance = managers.AddComponent<ActorManager>();
        ProcedureMonoSingleton<AudioManager>._Instance_k__BackingField = managers.AddComponent<AudioManager>();
        var global = ProcedureMonoSingleton<Global>._Instance_k__BackingField = managers.AddComponent<Global>();
        global.BackgroundMusicConfig = new BackgroundMusicConfig();
    }

    /// <summary>The level's content as it loads: the level's monsters (all but a boss the save records dead), its boss
    /// shows and the views they use.</summary>
    public static void Build(LevelRoot root)
    {
        int level = root.LevelModel.ID;
        var config = GlobalConfig.ConfigData ??= new GameDef.Config();
        config._MonsterByID ??= new();
        root.ActorList ??= new();
        foreach (var p in Levels.GetValueOrDefault(level) ?? Array.Empty<Placed>())
        {
            var record = InteractiveManager.Instance?.GetActorStateModelByID(level, p.Instance);
            if (record is { IsDead: true, CanRelive: false }) continue;
            var m = Spawn(root, p);
            config._MonsterByID[m._Define.ID] = m._Define;
        }
        var shows = Shows.GetValueOrDefault(level);
        if (shows == null) return;

        var directors = TimelineDirectorMananger.Instance = root.gameObject.AddComponent<TimelineDirectorMananger>();
        directors._TimelineDic = new();
        var manager = root.gameObject.AddComponent<SenseGame.BossShowInfoManager>();
        manager.BossShowInfos = new();
        foreach (var (timeline, bosses) in shows)
        {
            var director = Part(root.gameObject, "Timeline_" + timeline).AddComponent<TimelineDirector>();
            director.ID = timeline;
            director._PlayableDirector = director.gameObject.AddComponent<PlayableDirector>();
            director._PlayableDirector.duration = 15;
            directors._TimelineDic[timeline] = director;
            var nodes = new Il2CppSystem.Collections.Generic.List<MonsterNode>();
            foreach (var m in root.ActorList.Where(m => m && bosses.Contains(m.InstanceId)))
                nodes.Add(new MonsterNode { DefineID = m._Define.ID, InstanceID = m.InstanceId, transform = m.transform });
            manager.BossShowInfos.Add(new SenseGame.BossShowInfoManager.BossShowInfo { TimelineID = timeline, BossNodes = nodes, LoadList = new() });
        }
        Part(root.gameObject, "UI_BossHPList").AddComponent<UI_BossHPList>();
        var view = Part(root.gameObject, "TimeLineView").AddComponent<TimeLineView>();
        view.CanvasGroup = view.gameObject.AddComponent<CanvasGroup>();
        view.CanvasGroup.alpha = 0f;
        view.duration = 1;
        // Unity enables the manager with its level.
        manager.OnEnable();
    }

    /// <summary>The level's monsters back as placed, asleep at full health (the game's respawn at a rest, a reset
    /// or a resynchronisation): all but a boss whose death the save records.</summary>
    public static void Reset(LevelRoot root)
    {
        var placed = root?.LevelModel == null ? null : Levels.GetValueOrDefault(root.LevelModel.ID);
        if (placed == null) return;
        foreach (var m in ActorManager.Monsters().ToList())
        {
            var p = placed.FirstOrDefault(x => x.Instance == m.InstanceId);
            var record = InteractiveManager.Instance?.GetActorStateModelByID(root.LevelModel.ID, m.InstanceId);
            if (p == null || record is { IsDead: true, CanRelive: false }) continue;
            m.Respawn(new Vector3(p.X, 0f, p.Z), p.Hidden);
        }
    }

    static Monster Spawn(LevelRoot root, Placed p)
    {
        var go = Part(root.gameObject, p.Name + "_" + p.Instance);
        go.transform.position = new Vector3(p.X, 0f, p.Z);
        go.transform.rotation = Quaternion.LookRotation(-go.transform.position.normalized);
        var m = go.AddComponent<Monster>();
        m.InstanceId = p.Instance;
        bool after = p.After > 0 && (InteractiveManager.Instance?.GetInteractiveStateModelByID(p.After)?.State ?? 0) >= 1;
        m._Define = new MonsterDefine
        {
            ID = after ? p.AfterDefine : p.Define, Name = p.Name, MyActorType = p.Type, CombatBGM = p.Music, DropID = p.Drop, MaxTenacity = p.Tenacity,
        };
        m.HpMax = m.Hp = p.Hp;
        m.BattleRange = p.Range;
        m._ActorModel.Confidence.Value = m.ConfidenceMax;
        m.NowTenacity = new SyncValue<float> { Value = p.Tenacity };
        m.NowTenacityBreak = new SyncValue<float>();
        m.ProgressFlags = p.Progress ?? Array.Empty<int>();
        if (p.Type == GameDef.ActorType.Boss) m.AIActiveDistance = 25f;

        var controller = new RuntimeAnimatorController { name = "Monster" + p.Define };
        foreach (var c in Clips) controller.Clips.Add(new AnimationClip { name = c, length = 1.2f, isLooping = c == "Idle" });
        var anim = go.AddComponent<Animator>();
        anim.runtimeAnimatorController = controller;
        anim.Play("Idle");

        m.Machine = go.AddComponent<MonsterMachine>();
        m.Machine.Owner = m;
        m.Machine.CurrentState = new MonsterUnactiveState();
        m.CurrentActionGroup = p.Define switch
        {
            1202 => new Monster1202NormalActionGroup(),
            120202 => new Monster120202NormalActionGroup(),
            1203 => new Monster1203NormalActionGroup(),
            _ => new MonsterActionGroupParent(),
        };
        m.CurrentActionGroup._Owner = m;
        m.CurrentActionGroup.NextStageDefineId = p.NextStage;

        var tree = go.AddComponent<BehaviorTree>();
        tree.Variables.Add(new SharedGameObject { Name = "Target" });
        tree.Variables.Add(new SharedBool { Name = "ResetBossState" });
        m.SleepTask = new AISleep { Owner = tree, OwnerActor = new SharedVariable<Monster> { Value = m } };
        m.Sleep(true);
        // A boss's tree starts with its activation.
        if (p.Type != GameDef.ActorType.Boss) tree.EnableBehavior();
        if (p.Hidden) m.Hide(true);
        Part(go, "Hurtbox").AddComponent<BaseGetHit>();
        root.ActorList.Add(m);
        return m;
    }

    static GameObject Part(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static Player LocalPlayer => LocalPlayerController._Instance_k__BackingField?.MainActor;

    static Monster Find(int id) => ActorManager.Monsters().FirstOrDefault(m => m.InstanceId == id);

    /// <summary>One physics frame of an attack check: the owner's swing reaches these bodies.</summary>
    static void Swing(IActor owner, IEnumerable<BaseGetHit> bodies, AttackInfo attack, GameDef.DamageParamDefine param)
    {
        var check = new AttackCheckUtility { _Owner = owner, Attack = attack, Param = param };
        check.Reached.AddRange(bodies);
        check.OnLateFixedUpdate();
    }

    /// <summary>The local player's attack on monster <paramref name="id"/>: a plain hit of the held weapon (on its
    /// crystal while the crystal stands), an execution or a backstab.</summary>
    public static string Strike(int id, string kind)
    {
        var player = LocalPlayer;
        var m = Find(id);
        if (!player || !m) return $"no monster {id} here";
        if (kind == "execute" || kind == "backstab")
        {
            var group = player.CurrentActionGroup;
            bool started = kind == "execute" ? group.Execute(null, m) : group.BackStab(m);
            return started ? "" : $"monster {id} can't be finished now";
        }
        // A standing crystal weak point takes the strike; else the body's hurtbox does.
        var crystal = m.GetComponentInChildren<CrystalShieldGetHit>();
        var hurtbox = crystal && crystal.m_GethitState == CrystalShieldGetHit.GethitState.Normal ? crystal : m.GetComponentInChildren<BaseGetHit>();
        float power = 40f + 10f * (player.CurrentWeapon?.WeaponDefine?.WeaponType ?? 0);
        Swing(player, new[] { hurtbox }, new AttackInfo { PhysicsDamage = power, ConfidenceDamage = 10f },
            new GameDef.DamageParamDefine { ID = 1, AttackLevel = 1 });
        return "";
    }

    /// <summary>Monster <paramref name="id"/>'s swing at the local player: it reaches every living body standing
    /// within 2 m of the local player (a teammate's too); each body's guard judges it.</summary>
    public static string Struck(int id)
    {
        var player = LocalPlayer;
        var m = Find(id);
        if (!player || !m || m.Hp <= 0f) return $"no monster {id} here";
        m.GetAnimator()?.Play("Attack01");
        var bodies = UnityEngine.Object.FindObjectsOfType<Player>()
            .Where(p => p && p.gameObject.activeInHierarchy && p.Hp > 0f && Vector3.Distance(p.transform.position, player.transform.position) <= 2f)
            .Select(p => p.GetComponentInChildren<BaseGetHit>()).Where(h => h);
        Swing(m, bodies, new AttackInfo { PhysicsDamage = m.AttackPower, ConfidenceDamage = 5f },
            new GameDef.DamageParamDefine { ID = 2, CanParry = true, AttackLevel = 1, ParryCheckLevel = 1 });
        return "";
    }

    /// <summary>The local player walks into boss <paramref name="id"/>'s arena: to 10 m in front of it, where the
    /// arena's trigger tells the boss show.</summary>
    public static string Arena(int id)
    {
        var player = LocalPlayer;
        var m = Find(id);
        var show = UnityEngine.Object.FindObjectOfType<SenseGame.BossShowInfoManager>();
        if (!player || !m || !show) return $"no boss arena {id} here";
        player.transform.position = m.transform.position + m.transform.forward * 10f;
        show.OnMonsterTrigger(true, m.GetUniqueId());
        return "";
    }
}
