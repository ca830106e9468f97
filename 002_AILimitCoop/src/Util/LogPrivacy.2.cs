/*
 * Rewrites log text so that account folders, Steam IDs, IP addresses, registered names, and the
 * local user and machine names become placeholders. Redact applies the patterns in a fixed order.
 * Label hands out stable numbered labels per value, such as steam-user-1 or ip-2, from
 * dictionaries guarded by Gate. RegisterName and UseEnvironment rebuild the whole-word regexes
 * that Redact reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AILimitCoop.Util;

public static class LogPrivacy
{
    /// <summary>
    /// This is the label cap for each kind. Beyond it, Label returns only the bare kind, such as
    /// ip.
    /// </summary>
    const int MaxLabelsPerKind = 256, MaxNameLength = 256;
    const RegexOptions Options = RegexOptions.CultureInvariant | RegexOptions.Compiled;
    static readonly Regex SteamIds = new(@"(?<!\d)7656119\d{10}(?!\d)", Options);
    /// <summary>
    /// The Version= lookbehind leaves assembly versions alone. The trailing lookahead stops a match
    /// inside a longer dotted number.
    /// </summary>
    static readonly Regex Ipv4 = new(@"(?<![\w.])(?<!Version=)(?:\d{1,3}\.){3}\d{1,3}(?!\w|\.\d)", Options);
    /// <summary>
    /// This pattern also matches clock times such as 12:34:56, which LooksLikeIpv6 filters out
    /// afterwards.
    /// </summary>
    static readonly Regex Ipv6 = new(@"(?<![\w:.])(?:[0-9A-Fa-f]{0,4}:){2,7}[0-9A-Fa-f]{0,4}(?![\w:])", Options);
    // Match a hidden-user home folder whether it is the final component or is
    // followed by private work, without leaking whatever path component follows.
    static readonly Regex AccountFolder = new(
        @"((?:[A-Za-z]:[\\/]+Users|(?:^|[\\/])home)[\\/]+)(?:[^\\/\r\n""'<>|:*?]{1,64}?(?=[\\/])|[^\s\\/""'<>|:*?;,()\[\]]+)",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Words already shaped like generated labels or default names are never treated as hideable.
    /// </summary>
    static readonly Regex Placeholder = new(@"^(?:Player\d*|steam-user-\d+|ip-\d+|name-\d+)$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    static readonly HashSet<string> LogWords = new(StringComparer.OrdinalIgnoreCase) {
        "host", "client", "peer", "player", "ghost", "session", "steam", "udp", "user", "name",
        "level", "monster", "monstersync", "boss", "game", "coop", "party", "life", "menu", "input", "chat",
        "local", "unknown", "test", "hit", "threat", "rewards", "overlay", "hooks", "interaction", "perf",
        "net", "send", "types", "auto", "fake", "dev", "dbg", "trace", "moderation", "combat", "safety", "joined", "left",
        "username", "computername" };
    static readonly object Gate = new();
    static readonly Dictionary<string, string> SteamLabels = new(StringComparer.Ordinal);
    static readonly Dictionary<string, string> IpLabels = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, string> NameLabels = new(StringComparer.OrdinalIgnoreCase);
    static Regex? _names, _userName, _machineName;

    static LogPrivacy()
    {
        string? user = null, machine = null;
        try { user = Environment.UserName; } catch { }
        try { machine = Environment.MachineName; } catch { }
        UseEnvironment(user, machine);
    }

    public static void UseEnvironment(string? userName, string? machineName)
    {
        _userName = IsHideable(userName) ? WholeWords(new[] { userName!.Trim() }) : null;
        _machineName = IsHideable(machineName) ? WholeWords(new[] { machineName!.Trim() }) : null;
    }

    public static void RegisterName(string? name)
    {
        if (!IsHideable(name)) return;
        name = name!.Trim();
        lock (Gate)
        {
            if (NameLabels.ContainsKey(name) || NameLabels.Count >= MaxLabelsPerKind) return;
            // Labels follow registration order: the first name becomes name-1 and the second
            // becomes name-2.
            NameLabels[name] = "name-" + (NameLabels.Count + 1);
            // The regex is rebuilt from all keys on each new name, so later Redact calls include
            // it.
            _names = WholeWords(NameLabels.Keys);
        }
    }

    public static void Reset()
    { lock (Gate) { SteamLabels.Clear(); IpLabels.Clear(); NameLabels.Clear(); _names = null; } }

    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text!;
        // Account folders are masked first, so that path component is hidden even when it differs
        // from the environment user name.
        text = AccountFolder.Replace(text, "$1%USERNAME%");
        text = SteamIds.Replace(text, m => Label(SteamLabels, m.Value, "steam-user"));
        text = Ipv4.Replace(text, m => IsHiddenIpv4(m.Value) ? Label(IpLabels, m.Value, "ip") : m.Value);
        text = Ipv6.Replace(text, m => LooksLikeIpv6(m.Value) ? Label(IpLabels, m.Value, "ip") : m.Value);
        // Each regex field is read once, so one call uses a single consistent pattern even if
        // another thread replaces it.
        var names = _names; var user = _userName; var machine = _machineName;
        // The dictionary lookup is case-insensitive. A match with no entry becomes plain name.
        if (names != null) text = names.Replace(text, m => { lock (Gate) return NameLabels.TryGetValue(m.Value, out var v) ? v : "name"; });
        if (machine != null) text = machine.Replace(text, "%COMPUTERNAME%");
        if (user != null) text = user.Replace(text, "%USERNAME%");
        return text;
    }

    static string Label(Dictionary<string, string> labels, string value, string kind)
    {
        lock (Gate)
        {
            if (labels.TryGetValue(value, out var label)) return label;
            if (labels.Count >= MaxLabelsPerKind) return kind;
            label = kind + "-" + (labels.Count + 1);
            labels[value] = label;
            return label;
        }
    }

    static bool IsHiddenIpv4(string text)
    {
        // Keep loopback and unspecified diagnostics visible; hide all remote and private addresses.
        var parts = text.Split('.'); var octet = new int[4];
        for (int i = 0; i < 4; i++) if (!int.TryParse(parts[i], out octet[i]) || octet[i] > 255) return false;
        return octet[0] != 127 && (octet[0] | octet[1] | octet[2] | octet[3]) != 0;
    }

    static bool LooksLikeIpv6(string text)
    {
        if (text == "::" || text == "::1" || !text.Any(Uri.IsHexDigit)) return false;
        // A match needs :: or at least five colons, so 12:34:56, with two colons, stays as
        // written.
        return text.Contains("::") || text.Count(c => c == ':') >= 5;
    }

    static bool IsHideable(string? word)
    {
        word = word?.Trim();
        // A hideable word needs 3 to 256 characters including a letter. Common log words such as
        // host or player are rejected so they are not masked everywhere.
        return !string.IsNullOrEmpty(word) && word.Length >= 3 && word.Length <= MaxNameLength &&
               word.Any(char.IsLetter) && !LogWords.Contains(word!) &&
               !Placeholder.IsMatch(word!);
    }

    static Regex WholeWords(IEnumerable<string> words)
    {
        // Longer words come first so a name is not cut short by a shorter one it starts with. Word
        // boundaries are letters, digits and underscore.
        var pattern = @"(?<![\p{L}\p{N}_])(?:" +
            string.Join("|", words.OrderByDescending(w => w.Length).Select(Regex.Escape)) +
            @")(?![\p{L}\p{N}_])";
        return new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}
