using AILimitCoop.Net;
using AILimitCoop.Util;
using HarmonyLib;
using SenseGame;

namespace AILimitCoop.Game;

/// <summary>
/// Decides when a player's weapon enchantment must be applied to or cleared from their ghost copy,
/// with a retry interval and a safety margin on the applied duration.
/// </summary>
internal sealed class EnchantMirror {
    /// <summary>
    /// A value of 21 is treated as "no enchantment".
    /// </summary>
    public const byte None = 21;
    public const float Margin = 3f, RetryInterval = 1f, RecastJump = 1f;
    private float _lastRemaining;
    private bool _recast;
    private float _nextAllowed;

    public EnchantAction Decide(
        byte wanted, float remaining, byte ghostHas, bool weaponChanged, float now, out float seconds) {
        seconds = 0f;
        if (wanted == None) {
            _lastRemaining = 0f; _recast = false;
            // A clear is sent only if the ghost still shows one, and no more than once per
            // RetryInterval.
            if (ghostHas == None || now < _nextAllowed) return EnchantAction.None;
            _nextAllowed = now + RetryInterval;
            return EnchantAction.Clear;
        }
        // Remaining time rising by more than 1s between calls means a recast, so the enchantment
        // is applied again even though the type matches.
        if (remaining > _lastRemaining + RecastJump) _recast = true;
        _lastRemaining = remaining;
        if (ghostHas == wanted && !_recast && !weaponChanged) return EnchantAction.None;
        if (now < _nextAllowed) return EnchantAction.None;
        _nextAllowed = now + RetryInterval;
        _recast = false;
        // Example: 12s remaining is applied as 15s so that the ghost's copy does not lapse before
        // the owner's.
        seconds = remaining + Margin;
        return EnchantAction.Apply;
    }
}
