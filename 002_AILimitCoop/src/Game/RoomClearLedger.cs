using System;
using System.Collections.Generic;
using AILimitCoop.Net;

namespace AILimitCoop.Game;

/// <summary>
/// The pure part of a room's clear agreement: which rooms have been agreed on, and which agreements
/// are being held back to let the satisfied disposition open pickups first.
///
/// It holds no game references, so the reasons agreements were dropped, and the delay that keeps
/// them there, can be asserted in the test suite.
/// </summary>
public sealed class RoomClearLedger
{
    /// <summary>Rooms already agreed on.</summary>
    private readonly System.Collections.Generic.HashSet<string> _cleared = new();

    /// <summary>Agreements being held back until their due time.</summary>
    private readonly System.Collections.Generic.List<(RoomClearMsg Msg, float Due)> _pending = new();
    /// <summary>
    /// Each offered agreement is held this long past the time it is offered.
    /// </summary>
    private readonly float _delay;

    /// <summary>Agreements dropped because the room was already done.</summary>
    public int AlreadyClear { get; private set; }

    /// <summary>Agreements still being held back by the delay.</summary>
    public int PendingCount => _pending.Count;

    public RoomClearLedger(float delay)
    {
        _delay = delay;
    }

    /// <summary>True if the room's clear has already been agreed on.</summary>
    public bool IsCleared(string key) => _cleared.Contains(key);

    /// <summary>
    /// Records that a room has been agreed on. A held agreement for the room is dropped as well, so
    /// the same room is not acted on twice.
    /// </summary>
    public void MarkCleared(string key)
    {
        _cleared.Add(key);
        // An agreement still held for the room is dropped so TakeDue cannot release it as well.
        _pending.RemoveAll(p => p.Msg.Key == key);
    }

    /// <summary>
    /// Forgets a room so it is free to be opened again. A held agreement for it is forgotten with it.
    /// </summary>
    public void Forget(string key)
    {
        _cleared.Remove(key);
        _pending.RemoveAll(p => p.Msg.Key == key);
    }

    /// <summary>
    /// Holds an agreement back until its due time. Requests are de-duplicated by room key, and one
    /// for a room already agreed on is counted and dropped.
    /// </summary>
    /// <returns>True if the agreement is newly held back.</returns>
    public bool Offer(RoomClearMsg msg, float now)
    {
        if (msg == null || !msg.IsValid) return false;
        // An agreement for a room already cleared is counted, not held.
        if (_cleared.Contains(msg.Key))
        {
            AlreadyClear++;
            return false;
        }
        // A second offer for a held room keeps the first due time and is not counted.
        foreach (var p in _pending)
            if (p.Msg.Key == msg.Key) return false;
        // With a 0.5 s delay, one offered at 10 s becomes due at 10.5 s.
        _pending.Add((msg, now + _delay));
        return true;
    }

    /// <summary>
    /// Releases every held agreement whose time has come. One for a room agreed on during the delay
    /// is dropped and counted as already clear.
    /// </summary>
    public void TakeDue(float now, List<RoomClearMsg> into)
    {
        // The index advances only past held entries, since RemoveAt moves the next entry into slot
        // i.
        for (int i = 0; i < _pending.Count;)
        {
            var (msg, due) = _pending[i];
            if (now < due)
            {
                i++;
                continue;
            }
            _pending.RemoveAt(i);
            // A room marked cleared during the delay is counted here instead of being released.
            if (_cleared.Contains(msg.Key))
                AlreadyClear++;
            else
                into.Add(msg);
        }
    }

    /// <summary>Forgets every room and every held agreement.</summary>
    public void Reset()
    {
        // Counters are left alone; ResetCounters clears them.
        _cleared.Clear();
        _pending.Clear();
    }

    /// <summary>
    /// Whether treasure and access hold back for a short wait after the game counts a room clear: an
    /// own pickup is waiting, or the own count says clear and the grace time has not passed.
    /// </summary>
    public static bool WaitForOwnReward(bool ownPickupWaiting, bool ownCountClear, float waitedSeconds,
        float grace) =>
        ownPickupWaiting || (ownCountClear && waitedSeconds < grace);

    /// <summary>Clears the counters.</summary>
    public void ResetCounters()
    {
        AlreadyClear = 0;
    }
}
