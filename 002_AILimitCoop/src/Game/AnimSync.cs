using System;
using System.Collections.Generic;
using AILimitCoop.Net;

namespace AILimitCoop.Game;

/// <summary>
/// Discovers the local player's Animator parameter hashes (once) so the
/// wire layer can dictionary-intern them.
/// </summary>
/// <remarks>
/// Degradation: the AnimatorDefine.Condition getters return 0 when uninit;
/// every non-zero distinct value is kept.
/// </remarks>
public static class AnimSync
{
    /// <summary>
    /// The result is cached after the first call, so an empty result from a call made before init
    /// is kept as well.
    /// </summary>
    private static int[] _playerParams;

    public static int[] PlayerParamHashes()
    {
        if (_playerParams != null) return _playerParams;
        var list = new List<int>();
        AddIfPresent(() => AnimatorDefine.Condition.MoveX, ref list);
        AddIfPresent(() => AnimatorDefine.Condition.MoveY, ref list);
        AddIfPresent(() => AnimatorDefine.Condition.MoveMag, ref list);
        AddIfPresent(() => AnimatorDefine.Condition.Velocity, ref list);
        AddIfPresent(() => AnimatorDefine.Condition.MoveModeFloat, ref list);
        AddIfPresent(() => AnimatorDefine.Condition.TargetMoveDir, ref list);
        AddIfPresent(() => AnimatorDefine.Condition.UnArmedFloat, ref list);
        AddIfPresent(() => AnimatorDefine.Condition.LookAtX, ref list);
        AddIfPresent(() => AnimatorDefine.Condition.LookAtY, ref list);
        AddIfPresent(() => AnimatorDefine.Condition.LandValue, ref list);
        AddIfPresent(() => AnimatorDefine.Condition.TargetSpeed, ref list);
        AddIfPresent(() => AnimatorDefine.Condition.SmallMove, ref list);
        _playerParams = list.ToArray();
        // The wire layer gets this same array, and its order is the table order.
        AnimWire.PlayerParamTable = _playerParams;
        return _playerParams;
    }

    private static void AddIfPresent(Func<int> getter, ref List<int> list)
    {
        try
        {
            // Zero means uninitialized and is skipped. Duplicates are skipped so the table stays
            // distinct.
            int h = getter();
            if (h != 0 && !list.Contains(h)) list.Add(h);
        }
        catch { /* property unavailable before game init */ }
    }
}
