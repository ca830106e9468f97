namespace AILimitCoop.UI;

/// <summary>
/// Rules for the mod's key choices. The UI owns waiting for input; the
/// plugin supplies the key codes.
/// </summary>
public static class KeyBindingRules
{
    public enum Action
    {
        Menu,
        Host,
        Join,
        Leave,
        Ping,
        Chat
    }

    public static readonly Action[] Order =
    {
        Action.Menu,
        Action.Host,
        Action.Join,
        Action.Leave,
        Action.Ping,
        Action.Chat
    };

    public enum Outcome
    {
        Bound,
        Cancelled,
        Unsupported,
        Clash,
        Reserved
    }

    public const int None = 0;
    public const int Escape = 27;
    public const int F9 = 290;
    public const int Mouse0 = 323;
    public const int Mouse1 = 324;

    public static string Label(Action a) => a switch
    {
        Action.Host => "HOST SESSION",
        Action.Join => "JOIN SESSION",
        Action.Leave => "LEAVE SESSION",
        Action.Ping => "PING",
        Action.Menu => "OPEN MENU",
        _ => "CHAT"
    };

    /// <summary>
    /// Menu is the one action that must always keep a key.
    /// </summary>
    public static bool CanClear(Action action) => action != Action.Menu;

    /// <summary>
    /// Validates a picked key: escape cancels, no key, the left and right mouse buttons
    /// and unsupported keys are refused, F9 is reserved, and a key another action
    /// already uses clashes.
    /// </summary>
    public static Outcome Check(Action action, int picked,
        IReadOnlyDictionary<Action, int> current, bool supported, out Action clash)
    {
        // Clash is set to the action itself unless the outcome is Clash.
        clash = action;
        // Order matters: Escape cancels even when unsupported, and an unsupported F9 reports
        // Unsupported, not Reserved.
        if (picked == Escape) return Outcome.Cancelled;
        if (picked == None || picked == Mouse0 || picked == Mouse1 || !supported) return Outcome.Unsupported;
        if (picked == F9) return Outcome.Reserved;
        foreach (var kv in current)
            if (kv.Key != action && kv.Value != None && kv.Value == picked)
            {
                clash = kv.Key;
                return Outcome.Clash;
            }
        return Outcome.Bound;
    }
}

/// <summary>
/// Leaving drops your claim on the world, so it takes two presses like restarting does.
/// </summary>
public sealed class LeaveConfirm
{
    public const float Window = 3f;
    /// <summary>
    /// Negative infinity makes now minus _armedAt infinite, so the first press can never confirm.
    /// </summary>
    float _armedAt = float.NegativeInfinity;

    /// <summary>True when this press is the confirming one.</summary>
    public bool Press(float now)
    {
        // A scene change can rewind the clock. An arming made in the future is just
        // as stale as one too old.
        if (now - _armedAt <= Window && now >= _armedAt) { _armedAt = float.NegativeInfinity; return true; }
        // A press that does not confirm re-arms at now. For example, armed at 10, a press at 13
        // confirms but one at 13.01 starts a new window.
        _armedAt = now;
        return false;
    }

    public bool Armed(float now) => now - _armedAt <= Window && now >= _armedAt;
    public void Reset() => _armedAt = float.NegativeInfinity;
}
