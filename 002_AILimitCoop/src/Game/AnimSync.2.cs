/*
 * Builds, once, the list of player-animator float-parameter hashes that avatar sync uses, caches
 * it, and publishes the same array as the wire parameter table. Each hash is read through Try, so
 * a getter that throws or returns zero only drops that one entry and the rest are still collected.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using AILimitCoop.Net;

namespace AILimitCoop.Game;

/// <summary>
/// Animator-parameter hash lists for player avatar sync.
/// </summary>
public static class AnimSync
{
    /// <summary>
    /// Null until the first PlayerParamHashes call; after that, every caller gets this same array.
    /// </summary>
    static int[] _playerParams;

    /// <summary>
    /// Curated locomotion float parameter hashes of the player animator; also published as
    /// the wire parameter table.
    /// </summary>
    public static int[] PlayerParamHashes()
    {
        if (_playerParams != null) return _playerParams;
        var list = new List<int>();
        Try(list, () => AnimatorDefine.Condition.MoveX); Try(list, () => AnimatorDefine.Condition.MoveY);
        Try(list, () => AnimatorDefine.Condition.MoveMag); Try(list, () => AnimatorDefine.Condition.Velocity);
        Try(list, () => AnimatorDefine.Condition.MoveModeFloat); Try(list, () => AnimatorDefine.Condition.TargetMoveDir);
        Try(list, () => AnimatorDefine.Condition.UnArmedFloat); Try(list, () => AnimatorDefine.Condition.LookAtX);
        Try(list, () => AnimatorDefine.Condition.LookAtY); Try(list, () => AnimatorDefine.Condition.LandValue);
        Try(list, () => AnimatorDefine.Condition.TargetSpeed); Try(list, () => AnimatorDefine.Condition.SmallMove);
        _playerParams = list.ToArray();
        // The wire table and the returned value are the same array instance.
        AnimWire.PlayerParamTable = _playerParams;
        return _playerParams;
    }

    static void Try(List<int> list, Func<int> getter)
    {
        try
        {
            int h = getter();
            // Zero hashes are skipped and duplicates are kept at their first position, so the
            // result holds at most twelve entries in getter order.
            if (h != 0 && !list.Contains(h)) list.Add(h);
        }
        catch { }
    }
}
