namespace AILimitCoop.Game;

/// <summary>
/// Localized level names by level id, cached after the first lookup.
/// </summary>
public static class GameText
{
    static readonly Dictionary<int, string> _levels = new();

    /// <summary>Empty for an unknown id, so the caller falls back to the current scene name.</summary>
    public static string LevelName(int levelId)
    {
        // Ids of zero or below are never looked up.
        if (levelId <= 0) return "";
        if (_levels.TryGetValue(levelId, out var cached)) return cached;

        string result = "";
        try
        {
            var byId = GlobalConfig.ConfigData?._LevelByID;
            // A missing config returns empty without caching, so the id is tried again later.
            if (byId == null) return "";
            if (byId.ContainsKey(levelId))
            {
                var text = LocalizationManager.Instance?.GetCurLocal(byId[levelId].NameID);
                if (!string.IsNullOrWhiteSpace(text)) result = text!.Replace('\n', ' ').Trim();
            }
        }
        catch { }

        // Failed lookups are cached as empty too. Cached names keep the language of their first
        // lookup.
        _levels[levelId] = result;
        return result;
    }
}
