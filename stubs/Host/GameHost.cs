// The host example: does the game process's part and no more. It starts the chainloader on the plugins,
// runs the player loop one frame at a time, and carries out the input lines (the device's input and the
// game's own doings) listed in the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;

namespace Host;

public sealed partial class GameHost
{
    public static readonly string[] AllPlugins = { "AILimitCoop", "AILimitPhotoMode" };

    GameObject _level, _player, _camera, _ui, _managers;
    ProcedureManager _procedure;
    public bool Quit { get; private set; }

    /// <summary>Starts the chainloader on the named plugin assemblies, found beside the host.</summary>
    public void Start(IEnumerable<string> plugins)
    {
        var assemblies = new List<Assembly>();
        foreach (var name in plugins)
        {
            try { assemblies.Add(Assembly.Load(name)); }
            catch (FileNotFoundException) { Console.Error.WriteLine($"[Host] no plugin assembly {name}"); }
        }
        _managers = new GameObject("GameManagers");
        LocalizationManager.Instance = new LocalizationManager();
        AddressGameObjectPool.Instance = _managers.AddComponent<AddressGameObjectPool>();
        ArchiveManager.Folder = Paths.GameRootPath;
        LevelLoadManager.Instance = _managers.AddComponent<LevelLoadManager>();
        LocalPlayerController._Instance_k__BackingField = _managers.AddComponent<LocalPlayerController>();
        InputManager.Instance = _managers.AddComponent<InputManager>();
        ShopManager.Instance = _managers.AddComponent<ShopManager>();
        _procedure = _managers.AddComponent<ProcedureManager>();
        LevelMonsters.Managers(_managers);
        var asset = ScriptableObject.CreateInstance<InputActionAsset>();
        var map = asset.AddActionMap("Player");
        foreach (var a in new[] { "Move", "Look", "Attack", "Dodge", "Map" }) map.AddAction(a);
        asset.Enable();
        InputManager.Instance._inputCodeGen = new GameInputActions { asset = asset };
        // BepInEx's own chainloader finds plugins by scanning its plugins folder. This stub's
        // Execute is instead handed the assemblies loaded by name above, so a name that fails to
        // load is simply absent.
        IL2CPPChainloader.Instance.Execute(assemblies);
    }

    /// <summary>Carries out one input line; returns what it prints.</summary>
    public string Do(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        var arg = parts.Length > 1 ? parts[1].Trim() : "";
        var args = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float F(int i) => float.Parse(args[i], CultureInfo.InvariantCulture);
        var kb = Keyboard.current;
        switch (parts[0])
        {
            case "frames": Frames(args.Length > 0 ? int.Parse(args[0]) : 1); return "";
            case "key": kb[ParseKey(arg)].Press(); return "";
            case "down": kb[ParseKey(arg)].Set(1); return "";
            case "up": kb[ParseKey(arg)].Set(0); return "";
            case "pad": Button(arg).Press(); return "";
            case "paddown": Button(arg).Set(1); return "";
            case "padup": Button(arg).Set(0); return "";
            case "stick":
                var stick = args[0] == "left" ? Pad().leftStick : Pad().rightStick;
                stick.x.Set(F(1));
                stick.y.Set(F(2));
                return "";
            case "mouse":
                Mouse.current.delta.x.Then(F(0), 0);
                Mouse.current.delta.y.Then(F(1), 0);
                return "";
            case "click":
                Mouse.current.position.x.Set(F(0));
                Mouse.current.position.y.Set(F(1));
                Mouse.current.leftButton.Press();
                return "";
            case "scroll":
                Mouse.current.scroll.y.Then(F(0), 0);
                return "";
            case "type": EngineLoop.Type(arg); return "";
            case "screen": return Screen();
            case "level": Level(int.Parse(arg)); return "";
            case "title": Title(); return "";
            case "use": return Use(int.Parse(arg));
            case "spawn": return Spawn(int.Parse(arg));
            case "move":
                if (_player) _player.transform.position = new Vector3(F(0), F(1), F(2));
                return "";
            case "strike": return LevelMonsters.Strike(int.Parse(args[0]), args.Length > 1 ? args[1] : "");
            case "struck": return LevelMonsters.Struck(int.Parse(arg));
            case "arena": return LevelMonsters.Arena(int.Parse(arg));
            case "hit":
                if (_player) _player.GetComponent<Player>().DecreaseHp(F(0), ActorDefine.DeadType.Common);
                return "";
            case "rest":
                LevelLoadManager.Instance.Rest();
                return "";
            case "anim":
                if (_player) _player.GetComponent<Player>()._Animator.Play(arg);
                return "";
            case "attack":
                Attack(arg == "skill");
                return "";
            case "language":
                LocalizationManager.Instance.CurLanguage = Enum.Parse<SystemLanguage>(arg, true);
                return "";
            case "save":
                (ArchiveManager.Instance ??= _managers.AddComponent<ArchiveManager>()).SaveAllArchiveData();
                return "";
            case "shop": return Shop(int.Parse(arg));
            case "buy": return Buy(int.Parse(arg));
            case "wear": return Wear(int.Parse(arg));
            case "cast": return Cast(int.Parse(arg));
            case "pvphit": return PvpHit(arg);
            case "transfer": return Transfer(int.Parse(arg));
            case "quit": Quit = true; return "";
            default: return $"unknown line: {line}";
        }
    }

    public void Frames(int n)
    {
        for (var i = 0; i < n; i++)
        {
            EngineLoop.Frame();
            // R3 is the game's lock-on button: the local player's machine takes the press.
            if (Gamepad.current?.rightStickButton.wasPressedThisFrame == true && _player) _player.GetComponent<PlayerMachine>()?.TargetCallBack();
            // R1 runs the action the local player's action group has registered for it (an execution offered).
            if (Gamepad.current?.rightShoulder.wasPressedThisFrame == true && _player) (_player.GetComponent<Player>().CurrentActionGroup?.R1Action as Il2CppSystem.Action)?.Invoke();
            // L1 raises and lowers the local player's guard.
            if (Gamepad.current?.leftShoulder.wasPressedThisFrame == true && _player) _player.GetComponent<PlayerMachine>()?.L1DownCallBack();
            if (Gamepad.current?.leftShoulder.wasReleasedThisFrame == true && _player) _player.GetComponent<PlayerMachine>()?.L1UpCallBack();
        }
    }

    static Key ParseKey(string name) => name.ToLowerInvariant() switch
    {
        "esc" => Key.Escape,
        "return" => Key.Enter,
        "shift" => Key.LeftShift,
        "ctrl" => Key.LeftCtrl,
        _ => Enum.Parse<Key>(name, true),
    };

    /// <summary>
    /// This stub sets Gamepad.current and makes the pad with new. In Unity's Input System,
    /// Gamepad.current cannot be set from outside, and a pad has to be added through
    /// InputSystem.AddDevice before it counts as a device.
    /// </summary>
    static Gamepad Pad() => Gamepad.current ??= new Gamepad { layout = "XInputControllerWindows" };

    static ButtonControl Button(string name)
    {
        var p = Pad();
        return name.ToLowerInvariant() switch
        {
            "a" => p.buttonSouth, "b" => p.buttonEast, "x" => p.buttonWest, "y" => p.buttonNorth,
            "lb" => p.leftShoulder, "rb" => p.rightShoulder, "lt" => p.leftTrigger, "rt" => p.rightTrigger,
            "l3" => p.leftStickButton, "r3" => p.rightStickButton, "view" => p.selectButton, "menu" => p.startButton,
            "up" => p.dpad.up, "down" => p.dpad.down, "left" => p.dpad.left, "right" => p.dpad.right,
            _ => throw new ArgumentException("unknown pad button " + name),
        };
    }

    string Screen()
    {
        var sb = new StringBuilder();
        foreach (var d in GUI.Drawn.Where(d => d.Kind != "texture"))
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} ({1:0},{2:0} {3:0}x{4:0}) {5}", d.Kind, d.Rect.x, d.Rect.y, d.Rect.width, d.Rect.height, d.Text));
        return sb.ToString();
    }

    const string PlayerPrefab = "ArrisaActor2";

    /// <summary>The clips the game's character animator has, by name.</summary>
    static readonly string[] Clips =
    {
        "Idle", "UnarmedIdle", "SpecialIdle2", "SpecialIdle3", "StoryAlert", "Survey", "CallStone", "GiveItem", "Trade",
        "ShowItem", "Hug", "PressButton", "Enchantment", "MagicBuff", "RestOn", "Blessed_Idle", "Blessed", "Branch_Breed",
        "Branch_Link", "Branch_Rest", "BeTied", "Weak", "Death", "Reborn", "SwordHeavyHoldAttack1Ready",
        "TachiSkillAttack3_Idle", "SwordSkillAttack1", "SwordLightAttack3", "SwordFallAttack", "DodgeForward", "MagicLightning",
    };

    /// <summary>The game loads a level: its root and id, the local player at the origin, the main camera and the HUD.</summary>
    void Level(int id)
    {
        bool playing = _level;
        Title(false);
        LevelLoadManager.Instance.Load(id);
        _level = LevelLoadManager.Instance.CurLevelRoot.gameObject;
        // The loaded save: the player's archive (level, new-game count, crystals).
        (PlayerSys.Instance ??= _managers.AddComponent<PlayerSys>()).Archive ??= new ArchiveDef.ArchiveData { _Level = 1, Crystals = 1000 };

        _player = new GameObject("Player");
        var player = _player.AddComponent<Player>();
        Part(_player, "Body").AddComponent<SkinnedMeshRenderer>();
        Part(Part(_player, "Bip001"), "Bip001 Head");
        Part(_player, "Hair").AddComponent<MagicaCloth>();
        Part(_player, "HurtBox").AddComponent<BaseGetHit>();
        var controller = new RuntimeAnimatorController { name = "PlayerController" };
        foreach (var c in Clips) controller.Clips.Add(new AnimationClip { name = c, length = 1.5f });
        var anim = _player.AddComponent<Animator>();
        anim.runtimeAnimatorController = controller;
        player._Animator = anim;
        player.CurrentWeapon = MakeWeapon("Sword");
        player.ReserveWeapon = MakeWeapon("Tachi");
        player.WeaponHeld = true;
        player._Define = new GameDef.PlayerDefine { Resource = PlayerPrefab };
        player.CurrentActionGroup = new PlayerActionGroupParent { _Owner = player };
        LocalPlayerController._Instance_k__BackingField.MainActor = player;
        // The game's addressable copy of the character body, which other players' bodies are made from.
        if (!UnityEngine.StandIn.Assets.Prefabs.TryGetValue(PlayerPrefab, out var prefab) || !prefab)
        {
            prefab = UnityEngine.Object.Instantiate(_player);
            prefab.name = PlayerPrefab;
            prefab.SetActive(false);
            UnityEngine.StandIn.Assets.Prefabs[PlayerPrefab] = prefab;
        }
        // The local player's state machine, which takes its button callbacks.
        player.Machine = _player.AddComponent<PlayerMachine>();
        player.Machine.Owner = player;

        // The main camera hangs from the camera's look-at point, which follows the player.
        _camera = new GameObject("CameraLookAt");
        _camera.transform.position = Vector3.up * CameraManager.LookHeight;
        var view = Part(_camera, "Main Camera");
        view.tag = "MainCamera";
        view.transform.SetPositionAndRotation(new Vector3(0, 2, -4), Quaternion.Euler(15, 0, 0));
        var cm = ProcedureMonoSingleton<CameraManager>._Instance_k__BackingField = _camera.AddComponent<CameraManager>();
        cm._RealCameraScript = view.AddComponent<Camera>();
        cm._CameraLookAtInfoTrans = _camera.transform;
        cm._Running = true;
        cm.SetOwner(player);

        _ui = new GameObject("HUD");
        _ui.AddComponent<Canvas>();
        // The game starts its logic when a save is loaded, and loads a new scene when going from level to level.
        if (playing) _procedure.OnLoadNewScene();
        else _procedure.StartGameInitAllLogic();
    }

    static GameObject Part(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    Weapon MakeWeapon(string name)
    {
        var root = Part(_player, name);
        var attachments = root.AddComponent<WeaponAttachments>();
        var blade = Part(root, name + "_Blade");
        attachments.HandWeaponMeshes.Add(blade.AddComponent<MeshRenderer>());
        attachments.Sheath = Part(root, name + "_Sheath").transform;
        attachments.Sheath.gameObject.AddComponent<MeshRenderer>();
        return new Weapon { Root = root, WeaponAttachments = attachments };
    }

    /// <summary>
    /// The local player attacks with its current weapon as the game shows it: the attack's state, its effect on the
    /// blade and, for the weapon's skill attack, the projectile it launches.
    /// </summary>
    void Attack(bool skill)
    {
        var player = _player ? _player.GetComponent<Player>() : null;
        if (!player || player.Hp <= 0f) return;
        var weapon = player.CurrentWeapon;
        var blade = weapon?.WeaponAttachments?.HandWeaponMeshes.Count > 0 ? weapon.WeaponAttachments.HandWeaponMeshes[0].transform : _player.transform;
        var state = (weapon?.Root ? weapon.Root.name : "Sword") + (skill ? "SkillAttack1" : "LightAttack3");
        player._Animator.Play(state);
        player.PlayEffectByTransform(new Param { StringParam = "Fx_" + state, TransformInst = blade, Scale = Vector3.one });
        if (!skill) return;
        var at = _player.transform;
        AddressGameObjectPool.Instance.GetGameObject("Bullet_" + state, at.position + at.forward + Vector3.up,
            new Il2CppSystem.Nullable<Quaternion> { value = at.rotation, hasValue = true }, new Il2CppSystem.Nullable<Vector3>(),
            new Action<GameObject, Il2CppSystem.Object>((go, _) =>
            {
                var shot = new Bullets.BulletFactory { _BulletObject_k__BackingField = go, __Owner_k__BackingField = player };
                shot.RegisterFollowStartStage();
                shot.StartToUpdate();
            }), null);
    }

    /// <summary>The game goes back to its title screen: no level, no local player, no game camera.</summary>
    void Title(bool close = true)
    {
        // The level the game is in, which may be one it transferred to itself.
        if (LevelLoadManager.Instance.CurLevelRoot) _level = LevelLoadManager.Instance.CurLevelRoot.gameObject;
        if (close && _level) _procedure.CloseAllLogic();
        foreach (var go in new[] { _level, _player, _camera, _ui })
            if (go) UnityEngine.Object.Destroy(go);
        LevelLoadManager.Instance.CurLevelRoot = null;
        LocalPlayerController._Instance_k__BackingField.MainActor = null;
        ProcedureMonoSingleton<CameraManager>._Instance_k__BackingField = null;
    }

    /// <summary>The local player uses the level's interactive object ID, as its own interaction does.</summary>
    string Use(int id)
    {
        var list = InteractiveManager.Instance?.InteractiveList;
        if (list == null || !list.TryGetValue(id, out var o) || !o) return $"no interactive object {id}";
        switch (o)
        {
            case LevelEdit.Door door: door.OnOpenChest(); break;
            case LevelEdit.Chest chest: chest.OnOpenChest(); break;
            case LevelEdit.Elevator lift: lift.OnElevaror_BarPush(lift._Floor < lift.TargetPositionList.Count ? lift._Floor + 1 : lift._Floor - 1); break;
            case LevelEdit.Elevator_Bar bar: bar.Push(); break;
            case PushTrigger lever: lever.PushEvent(); break;
            case LightDoorTrigger trial: trial.TriggerEvent(); break;
            case DropItemKick pickup: pickup.PickUp(); break;
            default: return $"{o.name} is not used by the player";
        }
        return "";
    }

    /// <summary>The local player's roguelike ability calls summon DEFINE (a blader: 399901) beside the player.</summary>
    string Spawn(int define)
    {
        var root = LevelLoadManager.Instance.CurLevelRoot;
        if (!root || !_player) return "no level";
        var at = _player.transform.position + _player.transform.forward * 2f;
        root.SpawnSummoned(define, at, _player.transform.eulerAngles, 0, false, null, null, null, false);
        return "";
    }
}
