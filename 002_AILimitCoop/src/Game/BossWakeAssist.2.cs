/*
 * Acts on the host while its local player is spectating. Tick recomputes the static Armed flag on
 * every call and, when armed, scans the living bosses this machine owns at most every Interval
 * seconds. A boss not yet woken gets its behaviour tree enabled once if a teammate is fighting it;
 * a woken boss that is out of combat is re-aimed at a nearby teammate. ReleaseForTeammate, called
 * from a sleeping boss's task, does the wake and records the spot in _woken; TeammateAtNearbyFight
 * reads those spots so that bosses near a woken one also count as being fought. Clear runs when
 * the session ends.
 */
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

// While the host is down and spectating, wakes the bosses on the host's level that a living
// teammate is fighting and keeps them pointed at a teammate.
public sealed class BossWakeAssist
{
    /// <summary>
    /// Minimum gap in seconds between the boss scans in Tick.
    /// </summary>
    private const float Interval = 0.25f;
    private const float StateAge = 5f;
    private const float SquadRadius = 60f;
    private const float SquadHeight = 20f;
    private const float EngagedMargin = 24f;

    /// <summary>
    /// Static so ReleaseForTeammate, reached from a sleep task, sees the flag that Tick last
    /// computed.
    /// </summary>
    public static bool Armed;

    private readonly CoopRuntime _rt;
    private float _next;
    // Woken boss id -> where he was woken.
    private readonly Dictionary<int, Vector3> _woken = new Dictionary<int, Vector3>();
    /// <summary>
    /// Ids already handled by OpenTreeIfNeeded, added even when the tree was already running or
    /// enabling it failed, so each boss is tried once.
    /// </summary>
    private readonly HashSet<int> _opened = new HashSet<int>();
    public int Woken;

    public BossWakeAssist(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnSessionEnded += _ => Clear();
    }

    public void Clear() { _woken.Clear(); _opened.Clear(); _next = 0; Armed = false; }

    // A living teammate standing beside another boss already woken near this one.
    private RemotePlayer? TeammateAtNearbyFight(int id, Vector3 pos)
    {
        // Walks the other woken bosses that sit within fight range of this position, and returns a
        // living teammate standing within range of one of those bosses.
        foreach (var kv in _woken)
            if (kv.Key != id && BesideFight(pos, kv.Value))
                foreach (var rp in LivingTeammates())
                    if (BesideFight(kv.Value, rp.Position)) return rp;
        return null;
    }

    static bool BesideFight(Vector3 a, Vector3 b)
    {
        // Range is a 60-unit horizontal circle plus a vertical band strictly inside ±20; for
        // example, dx 30 and dz 40 give 2500 ≤ 3600, so dy 10 passes but dy 20 does not.
        float dx = a.x - b.x, dz = a.z - b.z, dy = a.y - b.y;
        return dx * dx + dz * dz <= 60f * 60f && dy < 20 && dy > -20;
    }

    static bool IsBoss(Monster? m) =>
        Il2CppUtil.Alive(m) && m._Define is not null &&
        (m._Define.MyActorType == GameDef.ActorType.Boss || m._Define.MyActorType == GameDef.ActorType.Baby);

    public void Tick(float now)
    {
        // Armed requires the config option, host role, a connection, an active game, no level load
        // and a spectating local player; any one missing disarms both paths.
        Armed = CoopConfig.AssistBossWake.Value && _rt.Session.IsHost
                && _rt.Session.IsConnected && _rt.GameActive && !GameState.IsLoadingLevel
                && _rt.Life.IsSpectating;
        if (!Armed) return;
        if (now < _next) return;
        _next = now + Interval;
        int level = GameState.CurrentLevelId; if (level <= 0) return;

        try
        {
            foreach (var m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
            {
                if (!IsBoss(m) || GameState.SafeHp(m) <= 0) continue;
                int id = GameState.MonsterInstanceId(m);
                // Bosses owned by another machine are left to that machine.
                if (id < 0 || !_rt.Authority.IsMine(id)) continue;
                if (!_woken.ContainsKey(id))
                    OpenTreeIfNeeded(m, id);
                else
                {
                    bool engaged;
                    // If the combat check throws, the boss is skipped for this pass only.
                    try { engaged = m.IsInCombat(); }
                    catch { continue; }
                    // A woken boss that has dropped out of combat is re-aimed when a living
                    // teammate is within its awake circle plus 24 units.
                    if (!engaged && TeammateInside(m, 24f) is { } rp)
                        HitRelay.AggroOnto(m, rp);
                }
            }
        }
        catch (Exception e) { Log.Warn("[Encounter] keeping a boss pointed at a teammate failed: " + e.Message); }
    }

    // Switches on the behaviour tree of a boss a teammate is fighting, once per boss.
    private void OpenTreeIfNeeded(Monster m, int id)
    {
        // When no teammate is fighting the boss, the id is not added, so the boss is checked again
        // next pass.
        if (_opened.Contains(id) || FightingTeammate(m, id, out string _) is null) return;
        _opened.Add(id);
        try
        {
            bool tree = TreeRunning(m);
            if (tree) return;
            m.EnableBehaviorTree();
            Log.Info($"[Encounter] the host is down; opened the behaviour tree of the boss its teammate is fighting (actor {id})");
        }
        catch (Exception e) { Log.Warn("[Encounter] opening a boss's behaviour tree failed: " + e.Message); }
    }

    // Whether the boss's behaviour tree is in BehaviorManager's list of running trees.
    // When it cannot be read, the tree is treated as running and left alone.
    internal static bool TreeRunning(Monster m)
    {
        try
        {
            var tree = m.GetBehaviourTree();
            var os = BehaviorDesigner.Runtime.BehaviorManager.instance;
            // A missing tree or manager counts as not running, so the caller tries to enable the
            // tree.
            if (tree == null || os == null) return false;
            foreach (var bt in os.BehaviorTrees)
                if (bt?.behavior != null && bt.behavior.Pointer == tree.Pointer) return true;
            return false;
        }
        catch { return true; }
    }

    private RemotePlayer? FightingTeammate(Monster m, int id, out string why)
    {
        why = "a living teammate is standing in front of";
        // Checks run in order: a teammate within 8 units of the awake circle, then, only if the
        // boss has lost health, within 24 units, then a teammate at a woken boss nearby.
        RemotePlayer? at = TeammateInside(m, 8f);
        if (at is not null) return at;
        if (GameState.SafeHp(m) < GameState.SafeHpMax(m))
        {
            RemotePlayer? near = TeammateInside(m, 24f);
            if (near is not null) { why = "a teammate is already fighting"; return near; }
        }
        RemotePlayer? fighting = TeammateAtNearbyFight(id, GameState.SafePosition(m));
        if (fighting is not null) { why = "standing with one already fighting a teammate"; return fighting; }
        return null;
    }

    // Called from a sleeping boss's AISleep task: wakes the boss when a teammate is fighting it.
    public bool ReleaseForTeammate(BehaviorDesigner.Runtime.Tasks.AISleep? task)
    {
        if (!Armed || task is null) return false;
        Monster? m;
        // Reading the owner actor can throw, and a failure means no release.
        try { m = task.OwnerActor?.Value; } catch { return false; }
        if (!IsBoss(m) || GameState.SafeHp(m) <= 0) return false;

        int id = GameState.MonsterInstanceId(m);
        if (id < 0 || !_rt.Authority.IsMine(id)) return false;

        RemotePlayer? rp = FightingTeammate(m!, id, out string why);
        if (rp is null) return false;

        try
        {
            // The task is told the boss is active before Sleep(false) and the aggro hand-over.
            task.BossActorActive();
            m!.Sleep(false);
            bool aimed = HitRelay.AggroOnto(m!, rp);
            // Only the first wake records the position and counts it; later calls still return
            // true and re-aim the boss.
            if (!_woken.ContainsKey(id))
            {
                _woken[id] = GameState.SafePosition(m!); Woken++;
                Log.Info($"[Encounter] the host is down; started the boss {why} (actor {id}, target {(aimed ? "handed over" : "not handed over")})");
            }
            return true;
        }
        catch (Exception e) { Log.Warn("[Encounter] starting a boss for a teammate failed: " + e.Message); return false; }
    }

    private RemotePlayer? TeammateInside(Monster m, float margin)
    {
        foreach (var rp in LivingTeammates())
            if (BossEncounterSync.InsideAwakeCircle(m, rp.Position, margin)) return rp;
        return null;
    }

    // Visible, living teammates on this level whose state arrived recently.
    private IEnumerable<RemotePlayer> LivingTeammates()
    {
        int level = _rt.LevelId;
        foreach (var rp in _rt.Ghosts.All)
            if (rp.IsVisible && !rp.IsDead && rp.Hp > 0 && rp.PlayerComp != null &&
                rp.LevelId == level && _rt.Session.Now - rp.Peer.LastStateReceivedAt < 5f)
                yield return rp;
    }

    public string Describe() => $"wakeAssist(woken={Woken} opened={_opened.Count} armed={Armed})";
}
