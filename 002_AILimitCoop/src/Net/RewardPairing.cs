using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>
/// A shared team award and the holder's own drop for the same kill must not pay
/// the same drop table twice.
/// 
/// The two arrive in either order: the holder's own drop first, or the shared
/// award first with the own drop shortly behind. Each arrival looks for its
/// counterpart within the pairing window and tells its caller whether to grant.
/// </summary>
public sealed class RewardPairing
{
    /// <summary>
    /// How long a kept own drop or a granted shared award waits for its other half.
    /// </summary>
    public const float PairSeconds = 300f;
    /// <summary>how long further own drops for a kill stay refused after one was refused as a duplicate</summary>
    public const float SameKillSeconds = 15f;

    /// <summary>
    /// Each dictionary is keyed by kill and holds times on the same clock as now. Entries leave
    /// only when matched, expired on lookup, or cleared.
    /// </summary>
    private readonly Dictionary<string, float> _ownKept = new Dictionary<string, float>();
    private readonly Dictionary<string, float> _sharedGranted = new Dictionary<string, float>();
    private readonly Dictionary<string, float> _ownRefusedUntil = new Dictionary<string, float>();

    /// <summary>Own drops kept.</summary>
    public int OwnKept;
    /// <summary>Own drops refused — their paired shared award was already granted.</summary>
    public int OwnRefused;
    /// <summary>Shared awards refused — their paired own drop was already kept.</summary>
    public int SharedRefused;

    /// <summary>
    /// True when the own drop is kept (and remembered so its shared half finds it);
    /// false when its shared award was already granted within the window.
    /// </summary>
    public bool OwnDrop(string kill, float now)
    {
        // Inside a refusal window every further own drop is refused. An expired window is dropped
        // and the drop is judged normally.
        if (_ownRefusedUntil.TryGetValue(kill, out var refuseUntil))
        {
            if (now < refuseUntil) { OwnRefused++; return false; }
            _ownRefusedUntil.Remove(kill);
        }
        if (_sharedGranted.TryGetValue(kill, out var at))
        {
            // The shared entry is used up either way, so one shared award refuses one own drop
            // plus any in the following window.
            _sharedGranted.Remove(kill);
            if (now - at < PairSeconds)
            {
                // A refusal at 100 keeps own drops for the kill refused until 115.
                _ownRefusedUntil[kill] = now + SameKillSeconds;
                OwnRefused++;
                return false;
            }
        }
        // A later own drop for the same kill replaces the stored time.
        _ownKept[kill] = now;
        OwnKept++;
        return true;
    }

    /// <summary>
    /// A kept own drop for the same kill within the window refuses this award as a duplicate.
    /// </summary>
    public bool SharedReward(string kill, float now)
    {
        if (_ownKept.TryGetValue(kill, out var at))
        {
            // The entry is used up even when stale. An own drop 300 s or more old does not refuse
            // the award.
            _ownKept.Remove(kill);
            if (now - at < PairSeconds) { SharedRefused++; return false; }
        }
        _sharedGranted[kill] = now;
        return true;
    }

    public void Clear()
    {
        _ownKept.Clear();
        _sharedGranted.Clear();
        _ownRefusedUntil.Clear();
    }
}
