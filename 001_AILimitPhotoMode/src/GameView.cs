using UnityEngine;

namespace AILimitPhotoMode;

/// <summary>
/// Null-safe reads of the game's state, the same way the co-op plugin reads it: a missing scene or
/// manager reads as "not there" rather than throwing.
/// </summary>
internal static class GameView
{
    /// <summary>The local player's character, or null before a save is loaded.</summary>
    public static Player LocalPlayer
    {
        get
        {
            try
            {
                var c = LocalPlayerController._Instance_k__BackingField;
                if (!PhotoModeHelpers.Alive(c) || !c.HasActor)
                {
                    return null;
                }
                var a = c.MainActor;
                return PhotoModeHelpers.Alive(a) ? a : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>The id of the level loaded, or -1 when there is none.</summary>
    public static int LevelId
    {
        get
        {
            try
            {
                var lm = LevelLoadManager.Instance;
                var root = lm != null ? lm.CurLevelRoot : null;
                if (!PhotoModeHelpers.Alive(root))
                {
                    return -1;
                }
                var m = root.LevelModel;
                return m == null ? -1 : m.ID;
            }
            catch
            {
                return -1;
            }
        }
    }

    /// <summary>True while the game loads a level; an unset flag counts as not loading.</summary>
    public static bool Loading
    {
        get
        {
            try
            {
                var lm = LevelLoadManager.Instance;
                return lm != null && lm.LoadingLevel != null && lm.LoadingLevel.Value;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>The character's health; 0 or less means down, and a missing character reads 0.</summary>
    public static float Hp(Player p)
    {
        try
        {
            return p == null ? 0f : p.GetHp();
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>The game's camera while it is active, otherwise the main camera, otherwise null.</summary>
    public static Camera Camera
    {
        get
        {
            try
            {
                var manager = ProcedureMonoSingleton<CameraManager>._Instance_k__BackingField;
                var cam = PhotoModeHelpers.Alive(manager) ? manager._RealCameraScript : null;
                if (PhotoModeHelpers.Alive(cam) && cam.isActiveAndEnabled)
                {
                    return cam;
                }
            }
            catch
            {
            }
            try
            {
                var cam = Camera.main;
                return PhotoModeHelpers.Alive(cam) ? cam : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>Where the character stands; zero for a null or unreadable one.</summary>
    public static Vector3 Position(Player p)
    {
        if (p == null)
        {
            return Vector3.zero;
        }
        try
        {
            return p.GetPosition();
        }
        catch
        {
            return Vector3.zero;
        }
    }

    /// <summary>True while the game's language is one of the Chinese ones.</summary>
    public static bool Chinese
    {
        get
        {
            try
            {
                var language = LocalizationManager.Instance?.CurLanguage ?? SystemLanguage.English;
                return language is SystemLanguage.Chinese or SystemLanguage.ChineseSimplified or SystemLanguage.ChineseTraditional;
            }
            catch
            {
                return false;
            }
        }
    }
}
