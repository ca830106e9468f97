using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Checks that a monster or camera has a valid owner and target before native
/// combat code runs on it.
/// </summary>
internal static class NativeCombatSafety
{
    public static long InvalidEnemyUpdates { get; private set; }
    public static long InvalidCameraTargets { get; private set; }
    private static float _nextEnemyLog;
    private static float _nextCameraLog;

    /// <summary>
    /// Returns false when the native late update should be skipped because the owner, its root
    /// transform or its target is not alive.
    /// </summary>
    public static bool EnemyLateUpdate(Monster owner)
    {
        try
        {
            if (Il2CppUtil.Alive(owner) && Il2CppUtil.Alive(owner.GetRootTransform()))
            {
                if (!owner.IsTarget())
                    return true;

                var target = owner.GetTargetActor();
                if (target != null && Il2CppUtil.Alive(target.GetRootTransform()))
                    return true;
            }
        }
        catch
        {
            // Native accessors may throw on a wrapper that became invalid
            // between the call and the read. Treat that as an invalid target.
        }

        InvalidEnemyUpdates++;
        // Skips are counted every time, but the warning is logged at most once every 30 seconds.
        if (Time.realtimeSinceStartup >= _nextEnemyLog)
        {
            _nextEnemyLog = Time.realtimeSinceStartup + 30f;
            Log.Warn("[Combat safety] skipped an enemy late update with a missing owner/target transform");
        }
        return false;
    }

    /// <summary>
    /// Returns false to defer camera setup until the owner, both camera transforms, the target and
    /// its lock point are all alive.
    /// </summary>
    public static bool CameraTargetReady(CameraManager camera)
    {
        try
        {
            var owner = camera?._Owner;
            if (Il2CppUtil.Alive(owner) &&
                Il2CppUtil.Alive(camera._CameraLookAtInfoTrans) &&
                Il2CppUtil.Alive(camera._TargetLockTrans))
            {
                var target = owner.GetTargetActor();
                var point = owner.GetTargetPoint();
                if (target != null && Il2CppUtil.Alive(target.GetRootTransform()) &&
                    Il2CppUtil.Alive(point) && Il2CppUtil.Alive(point.transform))
                    return true;
            }
        }
        catch
        {
            // Native accessors may throw on a wrapper that became invalid
            // between the call and the read. Treat that as an invalid target.
        }

        InvalidCameraTargets++;
        // Uses real time so the 30 second log throttle still works when game time is paused or
        // scaled.
        if (Time.realtimeSinceStartup >= _nextCameraLog)
        {
            _nextCameraLog = Time.realtimeSinceStartup + 30f;
            Log.Warn("[Combat safety] deferred first-target camera setup until its owner, target and lock point are valid");
        }
        return false;
    }
}
