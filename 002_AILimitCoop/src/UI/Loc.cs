using System.Text.RegularExpressions;

namespace AILimitCoop.UI;

/// <summary>
/// English -> Chinese for this mod's own interface, from a table loaded with `Load`.
///
/// Untranslated text comes back untouched: English is the fallback, never a hole.
/// </summary>
public static class Loc
{
    public static bool Chinese;

    /// <summary>While positive, the lookup is a no-op, so that every call can be spelled
    /// `Loc.T` while a line that must stay in English - a thing to be typed, read back,
    /// or matched - simply does not say so.</summary>
    public static int Verbatim;

    const string Separator = "  /  ";
    /// <summary>
    /// When the cache reaches this size it is emptied wholesale, not trimmed.
    /// </summary>
    const int CacheLimit = 4000;

    // Two tables, in this order:
    //   exact      "<English>"                  -> "<Chinese>"
    //   patterns   "<English with N gaps>"      -> "<Chinese, the same N gaps>"
    //
    // Patterns exist so a line's numbers travel with it. The alternative - a map from
    // whole English strings - translates the set and not the sentence: "Raise your
    // tension" would be in the table while "Hold R ... in the next {0}s." is not, and
    // the line that tells you what to do would stay English next to everything else.
    static readonly Dictionary<string, string> _exact = new(StringComparer.Ordinal);
    static readonly List<(Regex rx, string written, int literal)> _patterns = new();
    static readonly Dictionary<string, string> _cache = new(StringComparer.Ordinal);

    // button labels keyed by the text the game shows; consulted only by `Button`,
    // ahead of the general lookup
    static readonly Dictionary<string, string> _buttons = new(StringComparer.Ordinal);

    // What the table does not cover. Kept, not printed: a missing line degrades to
    // English and nobody notices, so the place that finds out is a test, and a run
    // of the game is how you ask it whether the list is empty.
    static readonly HashSet<string> _missing = new(StringComparer.Ordinal);

    /// <summary>
    /// Only single-digit slots, {0} to {9}, are recognised.
    /// </summary>
    static readonly Regex Slot = new(@"\{(\d)\}", RegexOptions.Compiled);

    public static int Entries => _exact.Count + _patterns.Count;
    public static IReadOnlyCollection<string> Missing => _missing;

    /// <summary>Loads a table, returning what it could not read instead of throwing.</summary>
    public static List<string> Load(string table)
    {
        var problems = new List<string>();
        // Each Load replaces every table, and clears the cache and the missing list.
        _exact.Clear(); _patterns.Clear(); _cache.Clear(); _missing.Clear(); _buttons.Clear();

        int line = 0;
        foreach (var raw in table.Split('\n'))
        {
            line++;
            var s = raw.TrimEnd('\r');
            if (s.Length == 0 || s[0] == '#') continue;
            int tab = s.IndexOf('\t');
            // A leading tab (no English) or a trailing tab (no Chinese) is rejected. Only the
            // Chinese side is trimmed.
            if (tab <= 0 || tab == s.Length - 1) { problems.Add($"line {line}: needs English, a tab, then Chinese"); continue; }

            string en = Unescape(s.Substring(0, tab));
            string zh = Unescape(s.Substring(tab + 1).Trim());
            // Slots compare as bitmasks, so both sides need the same set of indices, in any order.
            // "{0} of {1}" matches "{1}/{0}", and a repeated {0} counts once.
            if (Slots(en) != Slots(zh)) { problems.Add($"line {line}: {{0}} slots differ between \"{en}\" and \"{zh}\""); continue; }

            // The slot check runs first, so a "button:" line containing a slot becomes a pattern,
            // not a button.
            if (Slot.IsMatch(en))
            {
                var sb = new System.Text.StringBuilder("^");
                int at = 0;
                foreach (Match m in Slot.Matches(en))
                {
                    sb.Append(Regex.Escape(en.Substring(at, m.Index - at)));
                    // Each slot is lazy and needs at least one character.
                    sb.Append("(?<s").Append(m.Groups[1].Value).Append(">.+?)");
                    at = m.Index + m.Length;
                }
                sb.Append(Regex.Escape(en.Substring(at))).Append('$');
                // Literal is the English length without slot markers. For example, "Wait {0}s."
                // gives 6.
                _patterns.Add((new Regex(sb.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant), zh, Slot.Replace(en, "").Length));
            }
            else if (en.StartsWith(ButtonPrefix, StringComparison.Ordinal))
            {
                _buttons[en.Substring(ButtonPrefix.Length)] = zh;
            }
            else if (!_exact.TryAdd(en, zh))
                problems.Add($"line {line}: \"{en}\" is listed twice");
        }

        // longest English first, so a sentence and one of its fragments can both be translated
        var ordered = new List<(Regex rx, string written, int literal)>(_patterns);
        // Sorting by literal length descending lets the first match in Translate be the most
        // specific. Ties keep no guaranteed order.
        ordered.Sort((a, b) => b.literal.CompareTo(a.literal));
        _patterns.Clear(); _patterns.AddRange(ordered);
        return problems;
    }

    /// <summary>Table lines starting with this hold button labels, keyed by the
    /// text exactly as the game shows it.</summary>
    const string ButtonPrefix = "button:";

    /// <summary>The text of a button's label in the current language.</summary>
    public static string Button(string label)
        => Chinese && Verbatim == 0 && label is not null && _buttons.TryGetValue(label, out var zh)
            ? zh : T(label);

    /// <summary>
    /// The translation of a line, or the line itself when there is none.
    /// Empty text is returned as-is: it matches nothing and must not be reported.
    /// </summary>
    public static string T(string text)
    {
        if (!Chinese || Verbatim > 0 || string.IsNullOrEmpty(text)) return text;
        if (_cache.TryGetValue(text, out var done)) return done;
        var found = Translate(text, 0) ?? text;
        // Only things that are translatable;
        // "x2" and "3/5" are not going to be in any table and would fill the report.
        if (ReferenceEquals(found, text) && text.Length > 1 && HasLetters(text) && _missing.Count < 1000) _missing.Add(text);
        if (_cache.Count >= CacheLimit) _cache.Clear();
        _cache[text] = found;
        return found;
    }

    // Depth is bounded: a table can only make a pattern inside a value it already
    // produced by accident, and one translation of each piece is all any of it gets.
    static string? Translate(string text, int depth)
    {
        if (_exact.TryGetValue(text, out var zh)) return zh;
        // Exact matches are tried at every depth; patterns and separator splitting stop below
        // depth 2.
        if (depth > 2) return null;
        foreach (var (rx, written, _) in _patterns)
        {
            var m = rx.Match(text);
            if (!m.Success) continue;
            return Slot.Replace(written, s =>
            {
                var inner = m.Groups["s" + s.Groups[1].Value].Value;
                // A slot's captured text is translated in turn and kept as-is when there is no
                // translation.
                return Translate(inner, depth + 1) ?? inner;
            });
        }
        // A line joined from several parts would otherwise sit in no table while the
        // same parts elsewhere were translated: a sentence the player could only see
        // half of. So a line made of translatable parts gets each part translated,
        // and only those.
        if (text.Contains(Separator))
        {
            var parts = text.Split(new[] { Separator }, StringSplitOptions.None);
            bool any = false;
            for (int i = 0; i < parts.Length; i++)
                if (Translate(parts[i].Trim(), depth + 1) is { } p) { parts[i] = p; any = true; }
            if (any) return string.Join(Separator, parts);
        }
        return null;
    }

    static int Slots(string s)
    {
        int mask = 0;
        // Bit n is set for each {n} present.
        foreach (Match m in Slot.Matches(s)) mask |= 1 << (m.Groups[1].Value[0] - '0');
        return mask;
    }

    // \n is the one escape a table can carry, for the lines that ship as one string.
    static string Unescape(string s) => s.Replace("\\n", "\n");

    // Anything from U+3000 up (CJK punctuation, ideographs, fullwidth forms)
    // counts as "already in Chinese" - a label made of English words plus one of
    // those does not need reporting.
    static bool HasLetters(string s)
    {
        bool latin = false;
        foreach (char ch in s)
        {
            if (ch >= 0x3000) return false;
            if (ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z') latin = true;
        }
        return latin;
    }
}
