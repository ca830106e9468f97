using System;
using UnityEngine;

namespace AILimitCoop.Game;

public static partial class PvpLock
{
    /// <summary>
    /// Whether the held player has been hidden behind scenery for the whole grace period.
    /// The camera line is checked every SightCheckInterval; a new target starts clear.
    /// </summary>
    static bool OutOfSight(RemotePlayer ghost, Player local)
    {
        float now = Time.time;
        IntPtr who = ghost.PlayerComp.Pointer;
        if (who != _sightTarget)
        {
            _sightTarget = who;
            _hiddenFor = 0f;
            _lastSightCheck = now;
            _nextSightCheck = now;
        }
        if (now < _nextSightCheck) return PvpLockRules.LostSight(_hiddenFor);
        _nextSightCheck = now + PvpLockRules.SightCheckInterval;

        // A check that throws counts as a clear view.
        bool blocked = false;
        try { blocked = Blocked(ghost, local); } catch { }
        SightChecks++;
        if (blocked) SightBlocked++;
        _hiddenFor = PvpLockRules.HiddenFor(_hiddenFor, blocked, now - _lastSightCheck);
        _lastSightCheck = now;
        return PvpLockRules.LostSight(_hiddenFor);
    }
}
