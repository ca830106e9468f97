/*
 * Tracks whether menu capture is ready and controls gameplay input while a menu has focus.
 * MenuCaptureHooks is ready only when early input is registered and every Required name has been
 * recorded. ScopedInputOverride forces a flag on until it is disposed. MenuCaptureGate keeps
 * blocking for a short delay after a request ends. InputCaptureLease disables a set of actions,
 * queues the states they should have, and writes those states back on Release.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.UI;

public sealed class MenuCaptureHooks
{
	static readonly string[] Required =
	{
		"MenuFocus_ActionEnable","MenuFocus_ActionDisable","MenuFocus_MapEnable",
		"MenuFocus_MapDisable","MenuFocus_AssetEnable","MenuFocus_AssetDisable",
		"MenuFocus_EventSystem","MenuFocus_CameraUpdate","MenuFocus_InputClose"
	};
	readonly System.Collections.Generic.HashSet<string> _installed = new();
	public void Installed(string name) => _installed.Add(name);
	/// <summary>
	/// Lists the names not yet installed, comma-separated and in Required order; it is an empty
	/// string once all nine are installed.
	/// </summary>
	public string Missing => string.Join(", ", Array.FindAll(Required, name => !_installed.Contains(name)));
	public bool Ready(bool earlyInputRegistered) => earlyInputRegistered && Array.TrueForAll(Required, _installed.Contains);
}

public sealed class ScopedInputOverride : IDisposable
{
	Action<bool> _restore;
	readonly bool _previous;
	/// <summary>
	/// The constructor reads the prior value before forcing the flag true; Dispose nulls the
	/// restorer first, so a second Dispose restores nothing.
	/// </summary>
	public ScopedInputOverride(Func<bool> get, Action<bool> set) { _previous = get(); _restore = set; set(true); }
	public void Dispose() { var r = _restore; _restore = null; r?.Invoke(_previous); }
}

// Keeps gameplay blocked briefly after visible UI ownership ends, and while
// the mouse is still held.
public sealed class MenuCaptureGate
{
	bool _requested;
	double _releaseAt;
	public bool Blocked { get; private set; }
	public bool Update(bool requested, bool mouseHeld, double now)
	{
		if (requested) Blocked = true;
		else if (_requested) _releaseAt = now + .12;
		_requested = requested;
		if (!requested && !mouseHeld && now >= _releaseAt) Blocked = false;
		return Blocked;
	}
	public void Reset() { _requested = Blocked = false; _releaseAt = 0; }
}

public sealed class InputCaptureLease<T> where T : class
{
	readonly Func<T, long> _key;
	readonly Func<T, bool> _enabled;
	readonly Action<T, bool> _set;
	readonly System.Collections.Generic.Dictionary<long, Entry> _actions = new();
	long _nativeKey;
	bool _nativeValue, _nativePending;
	bool _releaseRequested;
	public bool Active { get; private set; }
	public bool Changing { get; private set; }

	/// <summary>
	/// Wanted is the state written back on Release; it starts as the state seen at capture, and
	/// later requests overwrite it.
	/// </summary>
	sealed class Entry { public T Action; public bool Wanted; }

	public InputCaptureLease(Func<T, long> key, Func<T, bool> enabled, Action<T, bool> set)
	{
		_key = key; _enabled = enabled; _set = set;
	}
	public void Capture(IEnumerable<T> actions)
	{
		if (Changing) return;
		Active = true;
		// A key that was captured earlier keeps its first recorded state, so a recapture does not
		// replace it with the already-disabled value.
		foreach (var action in actions)
			if (!_actions.ContainsKey(_key(action)))
				_actions.Add(_key(action), new Entry { Action = action, Wanted = _enabled(action) });
		Suspend();
	}
	public void Request(T action, bool enabled)
	{
		if (!Active) return;
		long key = _key(action);
		if (_actions.TryGetValue(key, out var entry)) entry.Wanted = enabled;
		else _actions.Add(key, new Entry { Action = action, Wanted = enabled });
	}
	public bool AllowNativeRequest(T action, bool enabled)
	{
		if (!Active) return true;
		// Only the call that matches the Set in progress, with the same key and value, passes; any
		// other change is recorded as wanted and refused.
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
		try { _set(action, enabled); }
		finally { _nativePending = false; }
	}
	public void Suspend()
	{
		if (!Active || Changing) return;
		Changing = true;
		try
		{
			// The loop walks a snapshot because a nested Request during Set can add entries to the
			// dictionary.
			foreach (var entry in new System.Collections.Generic.List<Entry>(_actions.Values))
				if (_enabled(entry.Action)) Set(entry.Action, false);
		}
		finally
		{
			Changing = false;
		}
		// A same-frame reset must survive nested suspends: Release stays
		// blocked while Changing, and Active would never clear.
		if (_releaseRequested)
		{
			_releaseRequested = false;
			Release();
		}
	}
	public void Release()
	{
		if (!Active) return;
		// A Release inside Suspend is deferred and runs once Suspend finishes; a Release inside
		// Release is dropped, because the running pass already ends the lease.
		if (Changing) { _releaseRequested = true; return; }
		var errors = new System.Collections.Generic.List<Exception>();
		Changing = true;
		try
		{
			// Repeat until no wanted value changes; the pass bound breaks a cycle.
			for (int pass = 0; pass < 4; pass++)
			{
				bool changed = false;
				foreach (var entry in new System.Collections.Generic.List<Entry>(_actions.Values))
				{
					try
					{
						if (_enabled(entry.Action) != entry.Wanted)
						{
							Set(entry.Action, entry.Wanted);
							changed = true;
						}
					}
					catch (Exception e) { errors.Add(e); }
				}
				// The loop stops after a pass with no change or after any error, and leaves any
				// remaining mismatches as they are.
				if (!changed || errors.Count > 0) break;
			}
		}
		finally { Active = _releaseRequested = _nativePending = Changing = false; _actions.Clear(); }
		if (errors.Count > 0) throw new AggregateException("Could not restore input actions", errors);
	}
}
