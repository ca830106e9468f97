/*
 * Drops repeated per-monster state updates and compares wrapping 16-bit sequence numbers.
 */
using System.Collections.Generic;

namespace AILimitCoop.Net;

public sealed class StateStreamGate
{
	readonly Dictionary<(int level, int monster), (int revision, byte owner, float time)> _last = new();

	public bool Accept(
		int level, int monster, int revision, byte owner, float time)
	{
		if (!float.IsFinite(time) || time < 0f) {
			return false;
		}

		var key = (level, monster);
		// A new revision or owner is accepted whatever its time.
		if (_last.TryGetValue(key, out var previous)
			&& previous.revision == revision
			&& previous.owner == owner
			&& time <= previous.time) {
			return false;
		}

		_last[key] = (revision, owner, time);
		return true;
	}

	public void Clear() => _last.Clear();

	// wrap-around comparison of 16-bit sequence numbers.
	public static bool IsNewer(ushort incoming, ushort previous)
	{
		// Incoming 2 after 65534 gives ahead 4, so it is newer; gaps of 32768 or more count as
		// older.
		ushort ahead = (ushort)(incoming - previous);
		return ahead != 0 && ahead < 32768;
	}
}
