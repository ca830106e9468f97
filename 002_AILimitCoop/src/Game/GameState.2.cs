/*
 * Wraps reads of game singletons and actors in try/catch so that failures come back as null, -1,
 * empty strings or zero. The local player and the level ID are cached per frame through Frame, and
 * InvalidateFrameCache clears both caches. Monster helpers sort actors into NPCs, helpers and
 * private helpers; the last check asks CoopRuntime's summons registry.
 */
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>Accessors over game state. Every read goes through the il2cpp-wrapper guard.</summary>
public static class GameState
{
    public const string DefaultPlayerPrefabKey = "ArrisaActor2";
    /// <summary>
    /// These hold the frame at which _player and _levelId were last read; -1 means nothing is
    /// cached.
    /// </summary>
    private static int _playerFrame = -1;
    private static int _levelFrame = -1;
    private static Player? _player;
    private static int _levelId = -1;
    public static bool HelpersPresent;

    public static LocalPlayerController? LocalPlayerControllerOrNull
    {
        get { try { var c = LocalPlayerController.Instance; return Il2CppUtil.Alive(c) ? c : null; } catch { return null; } }
    }

    /// <summary>Drop the per-frame caches.</summary>
    public static void InvalidateFrameCache()
    {
        _playerFrame = -1;
        _levelFrame = -1;
        _player = null;
    }

    /// <summary>Frame number, or -2 when il2cpp is unavailable (never cached).</summary>
    private static int Frame { get { try { return Time.frameCount; } catch { return -2; } } }

    public static Player? LocalPlayer
    {
        get
        {
            var f = Frame;
            // The cache is used only for a real frame that matches the cached one, and a cached
            // player must still be alive; a cached null is reused for that frame. When Frame is
            // -2, the stored -2 can never match, so every call reads again.
            if (f >= 0 && f == _playerFrame && (_player == null || Il2CppUtil.Alive(_player))) return _player;
            _player = ReadLocalPlayer();
            _playerFrame = f;
            return _player;
        }
    }

    private static Player? ReadLocalPlayer()
    {
        try
        {
            var lp = LocalPlayerControllerOrNull;
            if (lp == null || !lp.HasActor) return null;
            var p = lp.MainActor;
            return Il2CppUtil.Alive(p) ? p : null;
        }
        catch { return null; }
    }

    public static bool IsLocalActor(IActor? actor)
    {
        var lp = LocalPlayer;
        // Compares native pointers, so two wrapper objects for the same game actor count as equal.
        return actor != null && lp != null && actor.Pointer == lp.Pointer;
    }

    public static bool IsLocalPlayer(Player? p)
    {
        var lp = LocalPlayer;
        return lp != null && p != null && lp.Pointer == p.Pointer;
    }

    public static LevelRoot? CurrentLevelRoot
    {
        get { try { var lrm = LevelLoadManager.Instance; if (lrm == null) return null; var r = lrm.CurLevelRoot; return Il2CppUtil.Alive(r) ? r : null; } catch { return null; } }
    }

    public static int CurrentLevelId
    {
        get
        {
            var f = Frame;
            // Unlike the player cache, this has no liveness check, and a -1 result is also cached
            // for the frame.
            if (f >= 0 && f == _levelFrame) return _levelId;
            _levelId = ReadLevelId();
            _levelFrame = f;
            return _levelId;
        }
    }

    private static int ReadLevelId()
    {
        try { var r = CurrentLevelRoot; if (r == null) return -1; var d = r.LevelModel; return d == null ? -1 : d.ID; }
        catch { return -1; }
    }

    public static string CurrentSceneName
    {
        get { try { var r = CurrentLevelRoot; return r == null ? "" : (r.SceneName ?? ""); } catch { return ""; } }
    }

    public static bool IsLoadingLevel
    {
        get
        {
            // A null LoadingLevel makes the comparison false, so it reports not loading.
            try { var lrm = LevelLoadManager.Instance; return lrm != null && lrm.LoadingLevel?.Value == true; }
            catch { return false; }
        }
    }

    public static string PlayerPrefabKey(Player? local)
    {
        // A null or empty Resource falls back to DefaultPlayerPrefabKey.
        try { var d = local?._Define; if (d != null && !string.IsNullOrEmpty(d.Resource)) return d.Resource; }
        catch { }
        return DefaultPlayerPrefabKey;
    }

    public static GameDef.PlayerDefine? PlayerDefineById(int id)
    {
        try { var c = GlobalConfig.ConfigData; return c == null ? null : c.GetPlayerByID(id, null); }
        catch { return null; }
    }

    public static GameDef.WeaponDefine? WeaponDefineById(int id)
    {
        try { return GlobalConfig.ConfigData?.GetWeaponByID(id, null); }
        catch { return null; }
    }

    /// <summary>All alive monsters of a level root.</summary>
    public static List<Monster> CollectMonsters(LevelRoot? root)
    {
        var list = new List<Monster>();
        if (root == null) return list;
        try
        {
            // If enumeration throws partway, the monsters collected before the failure are still
            // returned.
            foreach (var m in root.ActorList.Each<Monster>()) if (Il2CppUtil.Alive(m)) list.Add(m);
        }
        catch (Exception e) { Log.Debug($"CollectMonsters: {e.Message}"); }
        return list;
    }

    public static bool IsNpc(Monster? m)
    {
        if (m == null) return false;
        try
        {
            var def = m._Define;
            if (def != null)
            {
                if (def.NPCMonster || def.MyActorType == GameDef.ActorType.Npc) return true;    // hard marks
            }
        }
        catch { }
        // Each check has its own try, so one that throws does not stop the checks after it.
        try { if (m.IsNPCMonster()) return true; } catch { }
        try { var node = ActorNodeManager.Instance; if (node != null && node.MonsterISNPC(m.GetDefineId())) return true; } catch { }
        // These types never count as NPC by health alone.
        try { var t = m._Define?.MyActorType; if (t == GameDef.ActorType.Monster || t == GameDef.ActorType.InteractableMonster) return false; }
        catch { }
        // This is reached only when the actor type is neither Monster nor InteractableMonster, or
        // reading it threw. It uses HealthScaling's native maximum when a runtime exists, else
        // SafeHpMax; a maximum of 90000 counts as an NPC, 89999 does not.
        try { if ((CoopRuntime.Instance?.HealthScaling.NativeMax(m) ?? SafeHpMax(m)) >= 90000f) return true; } catch { }
        return false;
    }

    public static bool IsHelper(Monster? m)
    {
        if (m == null) return false;
        try { var def = m._Define; return def != null && Net.HelperDefines.IsHelper(def.ID); }
        catch { return false; }
    }

    /// <summary>Helper that is not in the shared helper registry.</summary>
    public static bool IsPrivateHelper(Monster? m)
    {
        if (!IsHelper(m)) return false;
        var s = CoopRuntime.Instance?.Summons;
        // With no runtime or summons registry, every helper counts as private.
        return s == null || !s.IsSharedHelper(MonsterInstanceId(m!));
    }

    /// <summary>Stable instance ID (placement instance ID from scene placement if available, else game-internal ID).</summary>
    public static int MonsterInstanceId(Monster m)
    {
        // Prefers the init-info instance ID, falls back to GetUniqueId, and returns -1 if both
        // reads throw.
        try { var info = m.GetActorInitInfo(); if (info != null) return info.ActorInstanceID; }
        catch { }
        try { return m.GetUniqueId(); }
        catch { return -1; }
    }

    /// <summary>
    /// A null argument throws inside the try, so these return the empty default instead of failing.
    /// </summary>
    public static string SafeStateName(Player? a) { try { return a!.GetCurrentStateName() ?? ""; } catch { return ""; } }
    public static string SafeStateName(Monster? a) { try { return a!.GetCurrentStateName() ?? ""; } catch { return ""; } }
    public static string SafeStateName(IActor? a) { try { return a!.GetCurrentStateName() ?? ""; } catch { return ""; } }

    public static UnityEngine.Vector3 SafePosition(Player? a) { try { return a!.GetPosition(); } catch { return UnityEngine.Vector3.zero; } }
    public static UnityEngine.Vector3 SafePosition(Monster? a) { try { return a!.GetPosition(); } catch { return UnityEngine.Vector3.zero; } }
    public static UnityEngine.Vector3 SafePosition(IActor? a) { try { return a!.GetPosition(); } catch { return UnityEngine.Vector3.zero; } }

    public static UnityEngine.Transform? SafeRoot(Player? a) { try { var r = a!.GetRootTransform(); if (Il2CppUtil.Alive(r)) return r; } catch { } try { return a!.transform; } catch { return null; } }
    public static UnityEngine.Transform? SafeRoot(Monster? a) { try { var r = a!.GetRootTransform(); if (Il2CppUtil.Alive(r)) return r; } catch { } try { return a!.transform; } catch { return null; } }
    /// <summary>
    /// Unlike the Player and Monster overloads, this has no fallback to transform.
    /// </summary>
    public static UnityEngine.Transform? SafeRoot(IActor? a) { try { var r = a!.GetRootTransform(); if (Il2CppUtil.Alive(r)) return r; } catch { } return null; }

    /// <summary>
    /// Zero doubles as the failure value, so a failed read looks the same as zero health.
    /// </summary>
    public static float SafeHp(Player? a) { try { return a!.GetHp(); } catch { return 0f; } }
    public static float SafeHp(Monster? a) { try { return a!.GetHp(); } catch { return 0f; } }
    public static float SafeHp(IActor? a) { try { return a!.GetHp(); } catch { return 0f; } }
    public static float SafeHpMax(Player? a) { try { return a!.GetHPMax(); } catch { return 0f; } }
    public static float SafeHpMax(Monster? a) { try { return a!.GetHPMax(); } catch { return 0f; } }
    public static float SafeHpMax(IActor? a) { try { return a!.GetHPMax(); } catch { return 0f; } }
}
