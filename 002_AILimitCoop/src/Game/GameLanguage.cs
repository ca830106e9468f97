using AILimitCoop.UI;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Chooses whether the mod's UI text is shown in Chinese, following the game's current
/// language once a second, and loads the embedded Chinese table on first use.
/// </summary>
public static class GameLanguage
{
    /// <summary>When set, forces the language: "zh" for Chinese, anything else for English.</summary>
    public static string? Override;
    static bool _loaded;
    static float _checkAt;

    public static void Tick(float now)
    {
        // Load runs only once, even when it fails.
        if (!_loaded) Load();
        if (now < _checkAt) return;
        // Checked at most once a second. _checkAt starts at zero, so the first tick checks.
        _checkAt = now + 1f;
        // The override is compared exactly, so "ZH" selects English.
        if (Override is not null) { Loc.Chinese = Override == "zh"; return; }
        try
        {
            // Without a localization manager the game language counts as English.
            var language = LocalizationManager.Instance?.CurLanguage ?? SystemLanguage.English;
            Loc.Chinese = language is SystemLanguage.Chinese or SystemLanguage.ChineseSimplified or SystemLanguage.ChineseTraditional;
        }
        catch { }
    }

    static void Load()
    {
        // Set before loading so a failing load is not retried on every tick.
        _loaded = true;
        // A missing or unreadable table is logged; the English text stays in use.
        try
        {
            using var stream = typeof(GameLanguage).Assembly.GetManifestResourceStream("AILimitCoop.Lang.zh-CN.tsv");
            if (stream == null) { Log.Warn("[UI] missing embedded Chinese table"); return; }
            using var reader = new StreamReader(stream);
            var bad = Loc.Load(reader.ReadToEnd());
            foreach (var b in bad) Log.Warn("[UI] Chinese table " + b);
            Log.Info($"[UI] Chinese table: {Loc.Entries} entries");
        }
        catch (Exception ex) { Log.Warn("[UI] Chinese table: " + ex.Message); }
    }
}
