using AILimitCoop.Net;
using AILimitCoop.Util;
using GameDef;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Thin, null-safe accessors over the singletons the mod touches. Anything that reads game
/// state should come through here so a missing scene degrades to "feature off", not a crash.
/// </summary>
public static class GameState
{
    /// <summary>
    /// Used when the local player's define or its resource is not available.
    /// </summary>
    public const string DefaultPlayerPrefabKey = "ArrisaActor2";

    static Player? _player;

    public static LocalPlayerController? LocalPlayerControllerOrNull
    {
        get
        {
            try { var c = LocalPlayerController._Instance_k__BackingField; return Il2CppUtil.Alive(c) ? c : null; }
            catch { return null; }
        }
    }

    public static void InvalidateFrameCache()
    {
        // -1 forces a fresh read on the next access.
        _playerFrame = -1;
        _levelFrame = -1;
        _player = null;
    }

    static int _playerFrame = -1;
    static int _levelFrame = -1;

    static int Frame
    {
        // -2 when the frame count cannot be read. Such frames never use the cache because of the
        // frame >= 0 checks.
        get { try { return Time.frameCount; } catch { return -2; } }
    }

    public static Player? LocalPlayer
    {
        get
        {
            int frame = Frame;
            // A cached player is re-checked for liveness because it can be destroyed within the
            // frame. A cached null stays for the rest of the frame.
            if (frame >= 0 && frame == _playerFrame && (_player == null || Il2CppUtil.Alive(_player))) return _player;
            _player = ReadLocalPlayer();
            _playerFrame = frame;
            return _player;
        }
    }

    static Player? ReadLocalPlayer()
    {
        try
        {
            var c = LocalPlayerControllerOrNull;
            if (c == null || !c.HasActor) return null;
            var a = c.MainActor;
            return Il2CppUtil.Alive(a) ? a : null;
        }
        catch { return null; }
    }

    public static bool IsLocalActor(IActor? actor)
    {
        var local = LocalPlayer;
        return actor != null && local != null && actor.Pointer == local.Pointer;
    }

    public static bool IsLocalPlayer(Player? p)
    {
        var local = LocalPlayer;
        return local != null && p != null && local.Pointer == p.Pointer;
    }

    /// <summary>The root of the level currently loaded, or null.</summary>
    public static LevelRoot? CurrentLevelRoot
    {
        get
        {
            try
            {
                var lm = LevelLoadManager.Instance;
                if (lm == null) return null;
                var r = lm.CurLevelRoot;
                return Il2CppUtil.Alive(r) ? r : null;
            }
            catch { return null; }
        }
    }

    /// <summary>The id of the level the local player is currently standing in.</summary>
    /// <remarks>Read at most once per frame; later reads in the same frame use the cached value.</remarks>
    public static int CurrentLevelId
    {
        get
        {
            int frame = Frame;
            // Returns -1 when no level or level model is available.
            if (frame >= 0 && frame == _levelFrame) return _levelId;
            _levelId = ReadLevelId();
            _levelFrame = frame;
            return _levelId;
        }
    }

    static int _levelId = -1;

    static int ReadLevelId()
    {
        try
        {
            var root = CurrentLevelRoot;
            if (root == null) return -1;
            var m = root.LevelModel;
            return m == null ? -1 : m.ID;
        }
        catch { return -1; }
    }

    public static string CurrentSceneName
    {
        get
        {
            try
            {
                var r = CurrentLevelRoot;
                return r == null ? "" : r.SceneName ?? "";
            }
            catch { return ""; }
        }
    }

    public static bool IsLoadingLevel
    {
        get
        {
            try
            {
                var lm = LevelLoadManager.Instance;
                // An unset LoadingLevel counts as not loading.
                return lm != null && lm.LoadingLevel != null && lm.LoadingLevel.Value;
            }
            catch { return false; }
        }
    }

    public static string PlayerPrefabKey(Player? local)
    {
        try
        {
            var d = local?._Define;
            if (d != null && !string.IsNullOrEmpty(d.Resource)) return d.Resource;
        }
        catch { }
        // Fallback for a player whose define is not ready yet.
        return DefaultPlayerPrefabKey;
    }

    /// <summary>Look up a player character's define by id, or null.</summary>
    public static GameDef.PlayerDefine? PlayerDefineById(int id)
    {
        try
        {
            var cfg = GlobalConfig.ConfigData;
            return cfg == null ? null : cfg.GetPlayerByID(id);
        }
        catch { return null; }
    }

    public static GameDef.WeaponDefine? WeaponDefineById(int id)
    {
        try { return GlobalConfig.ConfigData?.GetWeaponByID(id); }
        catch { return null; }
    }

    /// <summary>Every live monster in the given level root.</summary>
    public static List<Monster> CollectMonsters(LevelRoot? root)
    {
        var list = new List<Monster>();
        if (root == null) return list;
        // Dead entries are skipped. An exception mid-walk returns the monsters collected so far.
        try { foreach (var m in Il2CppUtil.Each(root.ActorList)) if (Il2CppUtil.Alive(m)) list.Add(m); }
        catch (Exception e) { Log.Debug("CollectMonsters: " + e.Message); }
        return list;
    }

    public static bool IsNpc(Monster? m)
    {
        if (m == null) return false;
        // A shared ally summon is never treated as an NPC, whatever its flags say.
        if (IsSharedAlly(m)) return false;
        try
        {
            var d = m._Define;
            if (d != null && (d.NPCMonster || d.MyActorType == ActorType.NPC)) return true;
        }
        catch { }
        try { if (m.IsNPCMonster()) return true; }
        catch { }
        try { var n = ActorNodeManager.Instance; if (n != null && n.MonsterISNPC(m.GetDefineId())) return true; }
        catch { }
        // Bosses count as enemies even when their maximum HP is very large.
        try
        {
            var type = m._Define?.MyActorType;
            if (type is ActorType.Boss or ActorType.MultiPhaseBoss) return false;
        }
        catch { }
        // A reserved, near-unreachable maximum marks a scripted actor.
        try { if ((CoopRuntime.Instance?.HealthScaling.NativeMax(m) ?? SafeHpMax(m)) >= 90000f) return true; }
        catch { }
        return false;
    }

    /// <summary>Whether the monster's define is one of the guardian defines.</summary>
    public static bool IsGuardian(Monster? m)
    {
        if (m == null) return false;
        try { var d = m._Define; return d != null && RemoteMonster.GuardianDefine(d.ID); }
        catch { return false; }
    }

    public static bool IsHelper(Monster? m)
    {
        if (m == null) return false;
        try { var d = m._Define; return d != null && HelperDefines.IsHelper(d.ID); }
        catch { return false; }
    }

    /// <summary>A helper summon that is not shared with the session. Without a summon registry every helper is private.</summary>
    public static bool IsPrivateHelper(Monster? m)
    {
        if (!IsHelper(m)) return false;
        var summons = CoopRuntime.Instance?.Summons;
        // Without a summon registry every helper counts as private.
        return summons == null || !summons.IsSharedHelper(MonsterInstanceId(m));
    }

    public static readonly Dictionary<nint, int> SharedAllies = new();
    public static bool HelpersPresent;

    // A registered ally, or a helper that the summon registry shares.
    static bool IsSharedAlly(Monster m)
    {
        if (SharedAllies.Count > 0 && SharedAllies.ContainsKey(m.Pointer)) return true;
        // Quick exit when neither allies nor helpers exist.
        if (!HelpersPresent && SharedAllies.Count == 0) return false;
        var summons = CoopRuntime.Instance?.Summons;
        return summons != null && summons.SharedHelperCount > 0 && IsHelper(m) && summons.IsSharedHelper(MonsterInstanceId(m));
    }

    /// <summary>
    /// Returns -1 when no id can be read, including for a null monster.
    /// </summary>
    public static int MonsterInstanceId(Monster? m)
    {
        if (SharedAllies.Count > 0 && m != null && SharedAllies.TryGetValue(m.Pointer, out int recordedId)) return recordedId;
        // The recorded ally id wins; then the scene's instance id, then the unique id.
        try
        {
            var init = m!.GetActorInitInfo();
            if (init != null) return init.ActorInstanceID;
        }
        catch { }
        try { return m!.GetUniqueId(); } catch { return -1; }
    }

    /// <summary>
    /// Raised for the duration of a Player or IActor HP read and lowered in finally, so nesting and
    /// exceptions keep it balanced. Monster reads leave it alone.
    /// </summary>
    [ThreadStatic] public static int ModHpQuery;

    // Each accessor swallows the exceptions of actors torn down mid-scene.
    public static string SafeStateName(Player a) { try { return a.GetCurrentStateName() ?? ""; } catch { return ""; } }
    public static string SafeStateName(Monster a) { try { return a.GetCurrentStateName() ?? ""; } catch { return ""; } }
    public static string SafeStateName(IActor a) { try { return a.GetCurrentStateName() ?? ""; } catch { return ""; } }
    /// <summary>
    /// Failure returns the origin, which looks like a real position. TryPosition tells the two
    /// apart.
    /// </summary>
    public static Vector3 SafePosition(Player a) { try { return a.GetPosition(); } catch { return Vector3.zero; } }
    /// <summary>
    /// False for null, a failed read, or any non-finite coordinate.
    /// </summary>
    public static bool TryPosition(Player? a, out Vector3 position)
    {
        position = default;
        try
        {
            if (a == null) return false;
            position = a.GetPosition();
            return float.IsFinite(position.x) && float.IsFinite(position.y) && float.IsFinite(position.z);
        }
        catch { position = default; return false; }
    }
    public static Vector3 SafePosition(Monster a) { try { return a.GetPosition(); } catch { return Vector3.zero; } }
    public static Vector3 SafePosition(IActor a) { try { return a.GetPosition(); } catch { return Vector3.zero; } }
    /// <summary>
    /// Falls back to the actor's own transform. The IActor overload has no fallback.
    /// </summary>
    public static UnityEngine.Transform? SafeRoot(Player a) { try { var r = a.GetRootTransform(); if (Il2CppUtil.Alive(r)) return r; } catch { } try { return a.transform; } catch { return null; } }
    public static UnityEngine.Transform? SafeRoot(Monster a) { try { var r = a.GetRootTransform(); if (Il2CppUtil.Alive(r)) return r; } catch { } try { return a.transform; } catch { return null; } }
    public static UnityEngine.Transform? SafeRoot(IActor a) { try { var r = a.GetRootTransform(); if (Il2CppUtil.Alive(r)) return r; } catch { } return null; }
    public static float SafeHp(Player a) { ModHpQuery++; try { return a.GetHp(); } catch { return 0f; } finally { ModHpQuery--; } }
    public static float SafeHp(Monster a) { try { return a.GetHp(); } catch { return 0f; } }
    public static float SafeHp(IActor a) { ModHpQuery++; try { return a.GetHp(); } catch { return 0f; } finally { ModHpQuery--; } }
    public static float SafeHpMax(Player a) { try { return a.GetHPMax(); } catch { return 0f; } }
    public static float SafeHpMax(Monster a) { try { return a.GetHPMax(); } catch { return 0f; } }
    public static float SafeHpMax(IActor a) { try { return a.GetHPMax(); } catch { return 0f; } }
}
