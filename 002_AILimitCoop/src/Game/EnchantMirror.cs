namespace AILimitCoop.Game;

internal enum EnchantAction { None, Apply, Clear }

/// <summary>
/// Gives a replica the local player's current weapon enchant.
///
/// The replica mirrors the local fact rather than every call the host
/// makes: it is applied when the replica lacks the wanted enchant, when the
/// weapon changed, or when the remaining time jumps up (a re-cast), and
/// cleared when the local player no longer holds one. Applies and clears
/// are spaced at least RetryInterval apart.
/// </summary>
internal sealed class EnchantMirror
{
    /// <summary>The enchant index meaning "no enchant".</summary>
    public const byte None = 21;

    /// <summary>Seconds added to the remaining time when applying.</summary>
    public const float Margin = 3f;

    /// <summary>Minimum seconds between two actions.</summary>
    public const float RetryInterval = 1f;

    /// <summary>A rise in remaining time beyond this counts as a re-cast.</summary>
    public const float RecastJump = 1f;

    /// <summary>
    /// Reset to 0 when no enchant is held, so the next cast with more than RecastJump remaining
    /// counts as a re-cast.
    /// </summary>
    private float _lastRemaining;
    /// <summary>
    /// Stays set until an Apply happens, so a re-cast that falls inside the retry interval is not
    /// lost.
    /// </summary>
    private bool _recast;
    private float _nextAllowed;

    /// <summary>
    /// One decision per update. <paramref name="wanted"/> is the enchant
    /// the local player holds, <paramref name="remaining"/> its remaining
    /// time, <paramref name="ghostHas"/> the enchant the replica holds.
    /// <paramref name="seconds"/> is the duration to apply with.
    /// </summary>
    public EnchantAction Decide(byte wanted, float remaining,
        byte ghostHas, bool weaponChanged, float now, out float seconds)
    {
        seconds = 0f;
        if (wanted == None)
        {
            _lastRemaining = 0f;
            _recast = false;
            // Clears are throttled by the same interval as applies.
            if (ghostHas == None || now < _nextAllowed) return EnchantAction.None;
            _nextAllowed = now + RetryInterval;
            return EnchantAction.Clear;
        }
        // Remaining time that grows by more than the jump is a new cast.
        if (remaining > _lastRemaining + RecastJump) _recast = true;
        _lastRemaining = remaining;

        if (ghostHas == wanted && !_recast && !weaponChanged)
            return EnchantAction.None;
        if (now < _nextAllowed) return EnchantAction.None;
        _nextAllowed = now + RetryInterval;
        _recast = false;
        // For example, 20 s remaining applies 23 s.
        seconds = remaining + Margin;
        return EnchantAction.Apply;
    }
}
