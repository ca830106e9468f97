/*
 * Bends the local player's shots, missiles and flying projectiles toward a remote opponent during
 * PvP. The target is the locked opponent, or, if nothing is locked and the player stands in an
 * arena, the nearest visible opponent it may fight inside a forward cone. Every public entry goes
 * through the private TryTarget, which gives nothing unless the runtime exists, local PvP is on,
 * ghosts are registered and the owner is the local player and not a target. Aim points use the
 * target's first lock point, or its root raised 1.2 units.
 */
using System;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// PvP 的自动瞄准：每次开火时把方向掰向锁定的对手，没锁时掰向"可见前方最近"的那个对手。
///
/// 击中判定是本地做的 —— 子弹/飞弹带自己的方向，所以改方向即改命中，远端不需要任何新数据。
/// 没有对手时原样不动，单机与 PvE 都是这里的 no-op。
/// </summary>
public static class PvpAim
{
    /// <summary>
    /// These counters only grow: ShotsAimed in TryShotDirection, BallsSteered in SteerBall,
    /// MissilesLocked in MissileLockPoint. Describe reports them.
    /// </summary>
    public static int ShotsAimed;
    public static int BallsSteered;
    public static int MissilesLocked;

    public static string Describe()
        => $"pvpAim(shots={ShotsAimed} balls={BallsSteered} missiles={MissilesLocked})";

    /// <summary>
    /// 武器补丁的入口：PvP 开着且场上有对手时给出命中点；否则 false。
    /// 只对本地玩家生效，靶子（IsTarget）不瞄，这里自查而不赌调用方。
    /// </summary>
    public static bool TryTarget(Player owner, out Vector3 point)
        => TryTarget(owner, out point, out _);

    /// <summary>
    /// 命中点 + 本次正在咬住的目标。
    /// </summary>
    private static bool TryTarget(Player owner, out Vector3 point, out RemotePlayer target)
    {
        point = default;
        target = null;
        var rt = HitRelay.Runtime;
        if (rt == null || !rt.Session.LocalPvp
            || GhostRegistry.Count == 0 || !GameState.IsLocalPlayer(owner)) return false;
        // If the IsTarget check throws, the shot counts as having no target, so the weapon keeps
        // its own aim.
        try { if (owner.IsTarget()) return false; } catch { return false; }

        // 锁为王：锁着就打那一个；没锁时只在竞技场里选"最近"。
        target = PvpLock.Current()
                 ?? (InArena(owner) ? Nearest(owner, 30f, 40f) : null);
        // For example, with no lock and the player outside an arena, target stays null here.
        if (target == null) return false;
        point = AimPoint(target);
        return true;
    }

    /// <summary>
    /// 前方锥内最近的可见对手。朝向取玩家根节点而不是 Camera.main：镜头和角色不是一个朝向。
    /// PvE（无 ghost）整颗 no-op。
    /// </summary>
    public static RemotePlayer Nearest(Player owner, float range, float cone)
    {
        var root = GameState.SafeRoot(owner);
        return root == null ? null : Nearest(root.position, root.forward, range, cone);
    }

    public static RemotePlayer Nearest(Vector3 origin, Vector3 forward, float range, float cone)
    {
        var rt = HitRelay.Runtime;
        if (rt == null || !rt.Session.LocalPvp || GhostRegistry.Count == 0) return null;
        // best starts at MaxValue so the first ghost that fits wins. The strict < keeps the
        // earlier ghost when two are the same distance away.
        var best = float.MaxValue;
        RemotePlayer bestG = null;
        foreach (var g in rt.Ghosts.All)
        {
            // 只挑活着、可见的对手。
            if (g?.PlayerComp == null || g.Tf == null || !g.IsVisible || g.IsDead) continue;
            // 不能交战的不咬。
            if (!rt.Session.CanFight(g.Peer, GameState.CurrentLevelId)) continue;
            var pt = AimPoint(g);
            // Only the horizontal part of forward is passed in, while the offset keeps its height.
            // d comes back as the distance used for ranking.
            if (PvpRules.InAimCone(forward.x, forward.z,
                                   pt.x - origin.x, pt.y - origin.y, pt.z - origin.z,
                                   range, cone, out var d) && d < best)
            { best = d; bestG = g; }
        }
        return bestG;
    }

    /// <summary>对外暴露同一个瞄准点。</summary>
    public static Vector3 AimPointOf(RemotePlayer ghost) => AimPoint(ghost);

    /// <summary>
    /// 飞弹锁定点：目标的首个 LockPoint，取不到就用目标根节点；没有目标返回 null。
    /// </summary>
    public static Transform MissileLockPoint()
    {
        if (!TryTarget(GameState.LocalPlayer, out _, out var g)) return null;
        try
        {
            var pt = g.PlayerComp.GetFirstLockPoint();
            MissilesLocked++;
            // The missile counter goes up even when the lock point is dead and the root transform
            // is used instead.
            return AILimitCoop.Util.Il2CppUtil.Alive(pt) ? pt : g.Tf;
        }
        catch { return null; }
    }

    /// <summary>
    /// 瞄准点：优先目标的首个 LockPoint，取不到则取根位置上抬 1.2。
    /// </summary>
    private static Vector3 AimPoint(RemotePlayer ghost)
    {
        try
        {
            var pt = ghost.PlayerComp.GetFirstLockPoint();
            if (Il2CppUtil.Alive(pt)) return pt.position;
        }
        catch { }
        // Fallback for a dead lock point or one that throws: a root at y=0 gives an aim point at
        // y=1.2.
        return ghost.Tf.position + Vector3.up * 1.2f;
    }

    /// <summary>选最近只在竞技场地图上生效。</summary>
    private static bool InArena(Player owner)
    {
        try
        {
            var p = GameState.SafePosition(owner);
            return PvpArenaRules.Inside(GameState.CurrentLevelId, p.x, p.y, p.z);
        }
        catch { return false; }
    }

    /// <summary>
    /// 射击方向：从开火点指向目标；有限角时限制在离角色朝向 limitAngle 度以内，
    /// 再绕角色 right 轴转 angle 保留散布。没有目标返回 false 让原逻辑走完。
    /// </summary>
    public static bool TryShotDirection(Player owner, Vector3 shootPoint, float angle, float limitAngle,
                                        out Vector3 dir)
    {
        dir = default;
        if (!TryTarget(owner, out var pt)) return false;
        // 锁定时不做限角。
        if (PvpLock.Current() != null) limitAngle = -1f;
        var root = GameState.SafeRoot(owner);
        var to = pt - shootPoint;
        // A shoot point within 0.01 of the target gives no usable direction to normalize, so the
        // original logic runs.
        if (to.sqrMagnitude < 0.0001f) return false;
        dir = to.normalized;
        if (limitAngle >= 0f && float.IsFinite(limitAngle))
            dir = Vector3.RotateTowards(root.forward, dir, limitAngle * Mathf.Deg2Rad, 0f);
        if (angle != 0f && float.IsFinite(angle))
            dir = Quaternion.AngleAxis(angle, root.right) * dir;
        // 只产出有限向量
        if (!float.IsFinite(dir.x) || !float.IsFinite(dir.y) || !float.IsFinite(dir.z)) return false;
        ShotsAimed++;
        return true;
    }

    /// <summary>
    /// 把飞行中的弹体转向目标。没有对手 / 非 PvP / 不到时机 = no-op。
    /// </summary>
    public static void SteerBall(GameObject ball, bool due)
    {
        // The cheap checks come first, so frames where steering is not due skip the target search
        // completely.
        if (!due || GhostRegistry.Count == 0 || ball == null) return;
        try
        {
            if (!TryTarget(GameState.LocalPlayer, out var pt)) return; // 非 PvP / 没有可见对手：整颗 no-op
            var tf = ball.transform;
            var to = pt - tf.position;
            if (to.sqrMagnitude < 0.0001f) return;
            // Points the ball's forward axis straight at the aim point. An exception is logged at
            // debug level and the ball is left as it is.
            tf.rotation = Quaternion.LookRotation(to);
            BallsSteered++;
        }
        catch (Exception e) { Log.Debug("[PvP] ball aim: " + e.Message); }
    }
}
