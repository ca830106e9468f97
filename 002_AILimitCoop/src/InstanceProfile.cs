using System;

namespace AILimitCoop;

/// <summary>
/// One machine can run several clients by suffixing their state files. A suffixed client can also send its own player name and
/// use read-only saves. Suffixed clients never write the shared config file; the normal BepInEx config remains the host/default.
/// </summary>
public static class InstanceProfile
{
    public static string Name = "";
    public static string PlayerName = "";
    public static int Port = -1;
    public static bool ReadOnlySaves;
    public static bool AutoContinue;
    public static bool AutoHost;
    public static string AutoJoin = "";

    public static string FileSuffix => string.IsNullOrEmpty(Name) ? "" : "." + Name;
    public static bool IsSecondary => !string.IsNullOrEmpty(Name);

    public static void Init()
    {
        // Name becomes part of file names through FileSuffix, so anything other than letters,
        // digits, '_' or '-' becomes '_'. For example, "a b/c" becomes "a_b_c".
        Name = Clean(Get("AILIMITCOOP_PROFILE"));
        PlayerName = Get("AILIMITCOOP_NAME");
        ReadOnlySaves = Flag("AILIMITCOOP_READONLY_SAVE");
        AutoContinue = Flag("AILIMITCOOP_AUTOCONTINUE");
        AutoHost = Flag("AILIMITCOOP_AUTOHOST");
        AutoJoin = Get("AILIMITCOOP_AUTOJOIN");
        var port = Get("AILIMITCOOP_PORT");
        // Port stays -1 unless the value parses as an integer. Describe prints "config" for any
        // port of zero or less.
        if (!string.IsNullOrEmpty(port) && int.TryParse(port, out int p)) Port = p;
    }

    public static string Describe()
    {
        // This is empty for a plain client, so Load logs no profile line.
        if (!IsSecondary && !ReadOnlySaves && !AutoContinue && !AutoHost && string.IsNullOrEmpty(AutoJoin)) return "";
        return $"profile='{Name}' name='{PlayerName}' readOnlySaves={ReadOnlySaves} autoContinue={AutoContinue} " +
               $"autoHost={AutoHost} autoJoin='{AutoJoin}' port={(Port > 0 ? Port.ToString() : "config")}";
    }

    private static string Get(string key)
    {
        // A failed read counts as unset.
        try { return Environment.GetEnvironmentVariable(key)?.Trim(); }
        catch { return null; }
    }

    private static bool Flag(string key)
    {
        string v = Get(key);
        // Any non-empty value other than "0" or "false" (in any case) turns a flag on, so "no" and
        // "off" also enable it.
        return !string.IsNullOrEmpty(v) && v != "0" && !v.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    private static string Clean(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var a = s.ToCharArray();
        for (int i = 0; i < a.Length; i++)
            if (!char.IsLetterOrDigit(a[i]) && a[i] != '_' && a[i] != '-') a[i] = '_';
        return new string(a);
    }
}
