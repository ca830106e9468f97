namespace AILimitCoop.Game;

/// <summary>
/// Recognises the boss encounters of a Roguelike monster group by their health bar.
/// </summary>
public static class RogueSharedHealthBar
{
    /// <summary>
    /// True if the group has a usable health bar with at least one member, and that bar's
    /// localization id.
    /// </summary>
    public static bool IsBossFight(SenseGame.MonsterPresetGroup_Rogue group, out int barId)
    {
        barId = 0;
        if (group == null) return false;
        // Reading the game's bar data may throw; any failure counts as no boss fight, with barId
        // left at 0.
        try
        {
            var bars = group.HPBarGroups;
            if (bars == null) return false;
            for (int i = 0; i < bars.Length; i++)
            {
                var hp = bars[i];
                if (hp == null || !hp._CanUse) continue;
                // A bar with no members, or a null member list, is skipped.
                if ((hp.Members?.Length ?? 0) < 1) continue;
                barId = hp.LocalizationID;
                return true;
            }
        }
        catch { }
        return false;
    }
}
