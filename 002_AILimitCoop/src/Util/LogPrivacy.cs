/*
 * LogPrivacy rewrites log text in a fixed order: it masks user-folder paths, then Steam IDs and IP
 * addresses, then registered names, then the machine and account names. Labels such as "ip-1" are
 * handed out per distinct value and stay stable until Reset. The label tables are guarded by Gate.
 * The name regex is rebuilt on each registration and read without the lock as a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AILimitCoop.Util;

/// <summary>
/// Redacts identifiers before managed log strings escape into BepInEx's console and file.
/// The known local account and machine names are replaced everywhere. Steam IDs, IP addresses
/// and registered player names are replaced by stable per-session labels.
/// </summary>
public static class LogPrivacy
{
    // Name candidates also arrive on the high-volume chat path, so their replacement space is
    // hard-bounded instead of growing with every unique nickname.
    private const int MaxLabelsPerKind = 256;
    private const int MaxNameLength = 256;
    private const RegexOptions Options = RegexOptions.Compiled | RegexOptions.CultureInvariant;
    /// <summary>
    /// Matches 17-digit IDs that start with this prefix and are not surrounded by further digits.
    /// </summary>
    private static readonly Regex SteamIds = new(@"(?<!\d)7656119\d{10}(?!\d)", Options);
    private static readonly Regex Ipv4 = new(@"(?<![\w.])(?<!Version=)(?:\d{1,3}\.){3}\d{1,3}(?!\w|\.\d)", Options);
    private static readonly Regex Ipv6 =
        new(@"(?<![\w:.])(?:[0-9A-Fa-f]{0,4}:){2,7}[0-9A-Fa-f]{0,4}(?![\w:])", Options);
    private static readonly Regex AccountFolder = new(
        @"((?:[A-Za-z]:[\\/]+Users|(?:^|[\\/])home)[\\/]+)(?:[^\\/\r\n""'<>|:*?]{1,64}?(?=[\\/])|[^\s\\/""'<>|:*?;,()\[\]]+)",
        RegexOptions.IgnoreCase | Options);
    /// <summary>
    /// Placeholder rejects default names and this class's own labels, so a label such as "name-3"
    /// is never registered as a name.
    /// </summary>
    private static readonly Regex Placeholder = new(
        @"^(?:Player\d*|steam-user-\d+|ip-\d+|name-\d+)$", RegexOptions.IgnoreCase | Options);
    private static readonly HashSet<string> LogWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "host", "client", "peer", "player", "ghost", "session", "steam", "udp", "user", "name",
        "level", "monster", "monstersync", "boss", "game", "coop", "party", "life", "menu", "input",
        "chat", "local", "unknown", "test", "hit", "threat", "rewards", "overlay", "hooks",
        "interaction", "perf", "net", "send", "types", "auto", "fake", "dev", "dbg", "trace",
        "moderation", "combat", "safety", "joined", "left", "username", "computername",
    };
    private static readonly object Gate = new();
    private static readonly Dictionary<string, string> SteamLabels = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> IpLabels = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> NameLabels = new(StringComparer.OrdinalIgnoreCase);
    private static Regex? _names;
    private static Regex? _userName;
    private static Regex? _machineName;

    static LogPrivacy()
    {
        string? user = null, machine = null;
        try { user = Environment.UserName; } catch { }
        try { machine = Environment.MachineName; } catch { }
        UseEnvironment(user, machine);
    }

    /// <summary>Sets the local account and machine names that are always hidden.</summary>
    public static void UseEnvironment(string? userName, string? machineName)
    {
        _userName = IsHideable(userName) ? WholeWords(new[] { userName!.Trim() }) : null;
        _machineName = IsHideable(machineName) ? WholeWords(new[] { machineName!.Trim() }) : null;
    }

    /// <summary>
    /// Registers a player's name so later log lines replace it with a label. Reset clears it
    /// with the rest of the session-local labels.
    /// </summary>
    public static void RegisterName(string? name)
    {
        if (!IsHideable(name))
            return;
        name = name!.Trim();
        lock (Gate)
        {
            if (NameLabels.ContainsKey(name) || NameLabels.Count >= MaxLabelsPerKind)
                return;
            NameLabels[name] = "name-" + (NameLabels.Count + 1);
            // The whole alternation is rebuilt on each new name. After 256 names, new ones are
            // ignored.
            _names = WholeWords(NameLabels.Keys);
        }
    }

    /// <summary>Discard remote identities after a real leave. Local account/machine detection remains.</summary>
    public static void Reset()
    {
        lock (Gate)
        {
            SteamLabels.Clear();
            IpLabels.Clear();
            NameLabels.Clear();
            _names = null;
        }
    }

    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return text!;

        // Keeps the "C:\Users\" or "/home/" prefix through $1 and replaces only the folder name
        // that follows it.
        text = AccountFolder.Replace(text, "$1%USERNAME%");
        text = SteamIds.Replace(text, m => Label(SteamLabels, m.Value, "steam-user"));
        text = Ipv4.Replace(text, m => IsHiddenIpv4(m.Value) ? Label(IpLabels, m.Value, "ip") : m.Value);
        // Text with two colons and no "::", such as "12:34:56", fails LooksLikeIpv6 and is left
        // unchanged.
        text = Ipv6.Replace(text, m => LooksLikeIpv6(m.Value) ? Label(IpLabels, m.Value, "ip") : m.Value);

        // The regex fields are copied once, so a concurrent RegisterName or Reset cannot change
        // them partway through this call.
        Regex? names = _names, userName = _userName, machineName = _machineName;
        if (names is not null)
            // Longest matching name wins.
            text = names.Replace(text, m =>
            {
                lock (Gate)
                    return NameLabels.TryGetValue(m.Value, out var label) ? label : "name";
            });
        if (machineName is not null) text = machineName.Replace(text, "%COMPUTERNAME%");
        if (userName is not null) text = userName.Replace(text, "%USERNAME%");
        return text;
    }

    private static string Label(Dictionary<string, string> labels, string value, string kind)
    {
        lock (Gate)
        {
            if (labels.TryGetValue(value, out var label)) return label;
            // Once a kind holds 256 labels, new values are replaced by the bare kind, for example
            // "ip". They are still hidden but can no longer be told apart.
            if (labels.Count >= MaxLabelsPerKind) return kind;
            label = kind + "-" + (labels.Count + 1);
            labels[value] = label;
            return label;
        }
    }

    private static bool IsHiddenIpv4(string text)
    {
        // The IPv4 regex only matches four dot-separated digit groups, so parts has four entries.
        // Groups such as "300" are rejected by the 255 check.
        var parts = text.Split('.');
        var octets = new int[4];
        for (int i = 0; i < 4; i++)
            if (!int.TryParse(parts[i], out octets[i]) || octets[i] > 255) return false;
        // Loopback is not identifying and distinguishes local tests from real endpoints.
        return octets[0] != 127 && (octets[0] | octets[1] | octets[2] | octets[3]) != 0;
    }

    private static bool LooksLikeIpv6(string text)
    {
        if (text == "::" || text == "::1" || !text.Any(Uri.IsHexDigit))
            return false;
        return text.Contains("::") || text.Count(c => c == ':') >= 5;
    }

    private static bool IsHideable(string? word)
    {
        word = word?.Trim();
        // Accepts 3 to 256 characters with at least one letter, and rejects common log words and
        // placeholder forms. This keeps short tokens and tag text from being redacted everywhere.
        return !string.IsNullOrEmpty(word)
            && word!.Length is >= 3 and <= MaxNameLength
            && word.Any(char.IsLetter)
            && !LogWords.Contains(word)
            && !Placeholder.IsMatch(word);
    }

    private static Regex WholeWords(IEnumerable<string> words)
    {
        // Longer names come first in the alternation, so a name that contains another shorter name
        // is matched as the whole longer name.
        var pattern = string.Join("|", words.OrderByDescending(w => w.Length).Select(Regex.Escape));
        return new(@"(?<![\p{L}\p{N}_])(?:" + pattern + @")(?![\p{L}\p{N}_])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
