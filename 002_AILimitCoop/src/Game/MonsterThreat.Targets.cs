using AILimitCoop.Util;
using BehaviorDesigner.Runtime;
using UnityEngine;

namespace AILimitCoop.Game;

public sealed partial class MonsterThreat
{
    /// <summary>
    /// The monster's threat table, made on first use. A new native object under a known instance id
    /// starts from an empty table.
    /// </summary>
    private Entry For(Monster m)
    {
        int id = GameState.MonsterInstanceId(m);
        if (!_tables.TryGetValue(id, out var e) || e.Monster != m.Pointer)
            _tables[id] = e = new Entry { Monster = m.Pointer };
        return e;
    }

    /// <summary>
    /// Points the behaviour tree's own "Target" variable at the player as well, so the tree's next
    /// decision already acts on the native target just set.
    /// </summary>
    public void RestoreTreeTarget(Monster m, Player player)
    {
        if (m == null || player == null)
            return;
        try
        {
            var target = m.GetBehaviourTree()?.GetVariable("Target")?.TryCast<SharedGameObject>();
            if (target != null) target.Value = player.gameObject;
        }
        catch (Exception ex) { Log.Debug($"[Threat] tree target {GameState.MonsterInstanceId(m)}: {ex.Message}"); }
    }

    /// <summary>
    /// A monster that wakes with no living target is turned to a living player: its pending
    /// candidate, or else the nearest one. False when it already has a living target or no player
    /// is available.
    /// </summary>
    public bool AimWaking(Monster m)
    {
        if (m == null || GameState.SafeHp(m) <= 0f)
            return false;
        var current = m._Target;
        if (current != null && GameState.SafeHp(current) > 0f)
            return false;
        Players();
        var player = RecoveryTarget(m);
        if (player == null)
            return false;
        // The flag lets AllowNativeTarget accept this SetTarget.
        _committing = true;
        try
        {
            m.SetTarget(player.Cast<IActor>(), 0);
            RestoreTreeTarget(m, player);
        }
        finally
        {
            _committing = false;
        }
        return true;
    }
}
