namespace AILimitCoop.UI;

/// <summary>
/// What the party drawing needs from a painter: boxes, lines and text, in screen pixels.
/// Colours are 0xRRGGBB.
/// </summary>
public interface IPartyCanvas
{
    void Fill(float x, float y, float w, float h, uint color, float opacity = 1f);
    void Line(float x1, float y1, float x2, float y2, uint color, float opacity = 1f);
    void Text(float x, float y, float w, float h, string text, int size, uint color, bool bold = false,
        bool right = false, bool serif = false, float opacity = 1f, bool center = false);
    float TextWidth(string text, int size, bool bold = false, bool serif = false);
}

/// <summary>
/// A painter that can also draw the game's own sprites. Callers test for it and keep their flat
/// drawing where it is missing.
/// </summary>
public interface IPartySpriteCanvas : IPartyCanvas
{
    /// <summary>A UI sprite found by name; false when it is absent and nothing was drawn.</summary>
    bool UiSprite(float x, float y, float w, float h, string name, uint tint = 0xFFFFFF, float opacity = 1f,
        bool stretch = false, bool flipX = false);
    /// <summary>A sprite from the game's sprite sheets.</summary>
    void GameSprite(float x, float y, float w, float h, string name, uint tint, float opacity = 1f);
}

/// <summary>Draws a button and reports whether it was pressed this pass.</summary>
public delegate bool PartyButton(float x, float y, float w, float h, string label, bool selected, bool enabled);

/// <summary>Hit-tests an area: true when pressed, with <paramref name="hot"/> set while it has the
/// pointer or focus. A null label marks an area that is only hovered, never pressed.</summary>
public delegate bool PartyHit(float x, float y, float w, float h, string? label, bool enabled, out bool hot);

public enum PartyModerationAction
{
    None,
    Back,
    Players,
    Bans,
    Lock,
    Kick,
    Ban,
    Unban,
    Previous,
    Next
}

public enum PartyRulesAction
{
    None,
    Difficulty,
    CustomValue,
    Pvp,
    PvpDamage,
    PvpAllowed
}
