namespace AILimitCoop.Net;

/// <summary>The game's invincibility gate, kept dependency-free for tests:
/// real invincibility always refuses; SkipInvincible bypasses transient
/// invincibility only.</summary>
public static class InvincibilityRule
{
    /// <summary>
    /// Real invincibility refuses whatever the skip flag says.
    /// </summary>
    public static bool Refuses(bool realInvincible, bool invincible, bool skipInvincible)
        => realInvincible || (invincible && !skipInvincible);
}
