// Stand-in for the game's own classes that the plugins read: the local player and its weapons, the level
// manager, the camera and input managers, the language. Plain state that the host example sets; no game logic.
using System;
using UnityEngine;
using UnityEngine.InputSystem;

public class Player : MonoBehaviour
{
    public float Hp = 100f;
    public float HpMax = 100f;
    public bool InCombat;
    public bool WeaponHeld;
    public Weapon CurrentWeapon { get; set; }
    public Weapon ReserveWeapon { get; set; }
    public Animator _Animator { get; set; }

    public float GetHp() => Hp;
    public float GetHPMax() => HpMax;
    public Vector3 GetPosition() => transform.position;
    public Transform GetRootTransform() => transform;
    public bool IsInCombat() => InCombat;
    public bool IsHoldWeapon() => WeaponHeld;
    public void HoldWeapon(bool hold, bool immediately) => WeaponHeld = hold;
}

public class Weapon : Il2CppSystem.Object
{
    public GameObject Root { get; set; }
    public WeaponAttachments WeaponAttachments { get; set; }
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
}

public class LevelModel : Il2CppSystem.Object
{
    public int ID { get; set; }
}

public class LevelRoot : MonoBehaviour
{
    public LevelModel LevelModel { get; set; }
    public string SceneName { get; set; }
}

public class LevelLoadManager : MonoBehaviour
{
    public static LevelLoadManager Instance { get; set; }
    public LevelRoot CurLevelRoot { get; set; }
    public bool? LoadingLevel { get; set; }
}

public class LocalizationManager : Il2CppSystem.Object
{
    public static LocalizationManager Instance { get; set; }
    public SystemLanguage CurLanguage { get; set; } = SystemLanguage.English;
}

public class ProcedureMonoSingleton<T> : MonoBehaviour where T : class
{
    public static T _Instance_k__BackingField;
}

public class CameraManager : ProcedureMonoSingleton<CameraManager>
{
    public Camera _RealCameraScript { get; set; }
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
}
