/*
 * Holds the game's input back while the mod's menu has focus. MenuCaptureHooks reports readiness
 * only once every required focus hook is installed and early input is registered.
 * ScopedInputOverride forces a flag on for a scope. MenuCaptureGate keeps shortcuts blocked
 * briefly after capture ends. InputCaptureLease remembers each captured action's wanted state,
 * disables the action, and later restores that state, refusing native changes made in between.
 */
namespace AILimitCoop.UI;
using System.Linq;

/// <summary>
/// Tracks which menu-focus hooks are installed; ready once all of them are.
/// </summary>
public sealed class MenuCaptureHooks
{
    readonly HashSet<string> _installed = new(StringComparer.Ordinal);
    static readonly string[] Required =
    [
        "MenuFocus_ActionEnable","MenuFocus_ActionDisable",
        "MenuFocus_MapEnable","MenuFocus_MapDisable",
        "MenuFocus_AssetEnable","MenuFocus_AssetDisable",
        "MenuFocus_EventSystem","MenuFocus_CameraUpdate","MenuFocus_InputClose"
    ];
    public void Installed(string name) => _installed.Add(name);
    /// <summary>
    /// Names still missing, in Required order and comma-separated; empty once every hook is
    /// installed.
    /// </summary>
    public string Missing => string.Join(", ", Required.Where(name => !_installed.Contains(name)));
    public bool Ready(bool earlyInputRegistered)
        => earlyInputRegistered && Required.All(_installed.Contains);
}

/// <summary>
/// Turns an override on for the length of a scope and restores the previous
/// value when disposed; disposing twice restores once.
/// </summary>
public sealed class ScopedInputOverride : IDisposable
{
    Action<bool>? _restore;
    readonly bool _previous;

    public ScopedInputOverride(Func<bool> get, Action<bool> set)
    {
        // Reading the old value before set(true) lets Dispose put back whatever was there, even if
        // it was already true.
        _previous = get();
        _restore = set;
        set(true);
    }

    public void Dispose()
    {
        // Clearing _restore before invoking makes any later Dispose a no-op.
        var restore = _restore;
        _restore = null;
        restore?.Invoke(_previous);
    }
}

/// <summary>Keeps game shortcuts cleared briefly after embedded menu input ends.</summary>
public sealed class MenuCaptureGate
{
    bool _requested;
    double _releaseAt;
    public bool Blocked { get; private set; }

    public bool Update(bool requested, bool mouseHeld, double now)
    {
        if (requested) Blocked = true;
        else if (_requested) _releaseAt = now + 0.12;
        _requested = requested;
        // A held mouse button keeps the block past the deadline.
        if (!requested && !mouseHeld && now >= _releaseAt) Blocked = false;
        return Blocked;
    }

    public void Reset()
    {
        _requested = Blocked = false;
        _releaseAt = 0;
    }
}

/// <summary>
/// Holds a group of zero or more input actions disabled while captured. Requests
/// are accepted only while the capture is active; deferred changes are applied when
/// it is released.
/// </summary>
public sealed class InputCaptureLease<T> where T : class
{
    /// <summary>
    /// Wanted is the state Release restores; requests made during capture change it instead of the
    /// live action.
    /// </summary>
    sealed class Entry { public T Action = null!; public bool Wanted; }

    readonly Func<T, long> _key;
    readonly Func<T, bool> _enabled;
    readonly Action<T, bool> _set;
    readonly Dictionary<long, Entry> _actions = new();
    long _nativeKey;
    bool _nativeValue, _nativePending, _releaseRequested;
    public bool Active { get; private set; }
    public bool Changing { get; private set; }

    public InputCaptureLease(Func<T, long> key, Func<T, bool> enabled, Action<T, bool> set)
    {
        _key = key; _enabled = enabled; _set = set;
    }

    public void Capture(IEnumerable<T> actions)
    {
        // Capture called from inside Suspend or Release is ignored.
        if (Changing) return;
        Active = true;
        // Only an action's first capture records its live state, so a repeat capture cannot
        // overwrite the state already remembered.
        foreach (var action in actions)
            if (!_actions.ContainsKey(_key(action)))
                _actions.Add(_key(action), new Entry { Action = action, Wanted = _enabled(action) });
        Suspend();
    }

    public void Request(T action, bool enabled)
    {
        if (!Active) return;
        var key = _key(action);
        if (_actions.TryGetValue(key, out var entry)) entry.Wanted = enabled;
        else _actions.Add(key, new Entry { Action = action, Wanted = enabled });
    }

    public bool AllowNativeRequest(T action, bool enabled)
    {
        if (!Active) return true;
        // Only the native call that echoes the change Set is making right now passes, and only
        // once; any other change is stored as wanted and refused.
        if (_nativePending && _nativeKey == _key(action) && _nativeValue == enabled)
        {
            _nativePending = false;
            return true;
        }
        Request(action, enabled);
        return false;
    }

    void Set(T action, bool enabled)
    {
        _nativeKey = _key(action);
        _nativeValue = enabled;
        _nativePending = true;
        // Clearing in finally stops a throwing _set from leaving the next native request let
        // through.
        try { _set(action, enabled); }
        finally { _nativePending = false; }
    }

    public void Suspend()
    {
        if (!Active || Changing) return;
        Changing = true;
        try
        {
            // Iterating over a copy lets _set callbacks add entries through Request without
            // breaking the loop.
            foreach (var entry in new List<Entry>(_actions.Values))
                if (_enabled(entry.Action)) Set(entry.Action, false);
        }
        finally { Changing = false; }
        // A Release asked for during this Suspend runs once it finishes.
        if (_releaseRequested) { _releaseRequested = false; Release(); }
    }

    public void Release()
    {
        if (!Active) return;
        if (Changing) { _releaseRequested = true; return; }
        var errors = new List<Exception>();
        Changing = true;
        try
        {
            // Restoring one action can change another through callbacks, so up to four passes run.
            // They stop after a pass with no change, or on any error.
            for (int pass = 0; pass < 4; pass++)
            {
                bool changed = false;
                foreach (var entry in new List<Entry>(_actions.Values))
                    try
                    {
                        if (_enabled(entry.Action) != entry.Wanted)
                        {
                            Set(entry.Action, entry.Wanted);
                            changed = true;
                        }
                    }
                    catch (Exception e) { errors.Add(e); }
                if (!changed || errors.Count > 0) break;
            }
        }
        finally
        {
            // The lease ends even when restoring fails; the collected errors are thrown afterwards
            // as one exception.
            Active = Changing = _releaseRequested = _nativePending = false;
            _actions.Clear();
        }
        if (errors.Count > 0)
            throw new AggregateException("Could not restore input actions", errors);
    }
}
