/*
 * Draws the party interface through an abstract canvas: the in-game HUD of member cards or dense
 * rows, the menu frame, world-space ally health bars and names, the chat feed and input, and the
 * moderation and rules panels. Every method is a stateless immediate-mode draw that issues Fill,
 * Line and Text calls in back-to-front order, so later calls paint over earlier ones. Moderation
 * and Rules take an optional button callback and return the last action it reported, which gives
 * the caller one pass that both draws and handles input. Shared state is limited to string caches
 * and the chat line wrap cache held on each ChatLine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AILimitCoop.UI;

/// <summary>
/// Static helpers for layout and drawing. Positions are canvas units, and every element is
/// positioned by literal offsets from the x and y it is given.
/// </summary>
public static class PartyPresentation
{
    public const float HudWidth = 292f;
    public const float CardHeight = 90f;
    public const float CardGap = 6f;
    public const float MenuWidth = 860f;
    public const float MenuHeight = 682f;
    /// <summary>
    /// Eight cards fit on one roster page because Roster lays them out as two columns of four rows.
    /// </summary>
    public const int RosterPageSize = 8;
    /// <summary>
    /// Six moderation rows of 49 units fit between the tab row at y+78 and the pager at y+374.
    /// </summary>
    public const int ModerationPageSize = 6;

    // roster too full for cards: one compact row per member
    const float DenseRowHeight = 46f;
    /// <summary>
    /// Each dense row takes 46 + 4 = 50 units of height, against 96 units for a card plus its gap.
    /// </summary>
    const float DenseRowGap = 4f;

    /// <summary>
    /// PingColor, PingBars and Card compare against the literals 80, 150, 3 and 8, not these
    /// constants, so changing a constant here does not move those thresholds.
    /// </summary>
    public const int GoodPingMs = 80;
    public const int SlowPingMs = 150;
    public const int LossWarnPercent = 3;
    public const int LossBadPercent = 8;
    /// <summary>
    /// Four bars, each 2 wide on a 3-unit stride, span 3*3 + 2 = 11 units.
    /// </summary>
    public const float PingBarsWidth = 11f;
    /// <summary>
    /// The loss mark is two 3-unit squares and a cross that reaches x+15, so it spans 16 units.
    /// </summary>
    public const float LossMarkWidth = 16f;
    public const float MarkHeight = 9f;
    /// <summary>
    /// The near and far widths match the 76 and 44 that PlaceAllyBar interpolates between.
    /// </summary>
    public const float AllyBarNearWidth = 76f;
    public const float AllyBarFarWidth = 44f;
    public const float AllyBarHeight = 4f;
    public const float AllyBarOpacity = .9f;
    public const float AllyNameWidth = 180f;
    public const float AllyNameHeight = 16f;
    public const float RulesWidth = 532f;
    public const float RulesHeight = 436f;

    /// <summary>
    /// The header count is formatted from this table instead of calling ToString on every draw. It
    /// covers counts 0 to 32, and larger counts fall back to formatting.
    /// </summary>
    static readonly string[] Counts = CountLabels();

    static string[] CountLabels()
    {
        // Index i holds i as at least two digits in the invariant culture, so 5 becomes "05".
        var labels = new string[33];
        for (int i = 0; i < labels.Length; i++)
            labels[i] = i.ToString("00", CultureInfo.InvariantCulture);
        return labels;
    }

    /// <summary>
    /// Lazily filled cache for member counts 0 to 16. Each slot is built on first use and then
    /// reused.
    /// </summary>
    static readonly string[] _memberCounts = new string[17];
    static string _footerKey, _footer;

    /// <summary>
    /// The uint cast sends negative n to a huge value, so negatives and anything from 17 up skip
    /// the cache and are formatted every time.
    /// </summary>
    static string MemberCount(int n) =>
        (uint)n < (uint)_memberCounts.Length
            ? _memberCounts[n] ??= MemberCountText(n)
            : MemberCountText(n);

    /// <summary>
    /// One gives "01 MEMBER" and three gives "03 MEMBERS". No culture is passed, so the digits use
    /// the current culture.
    /// </summary>
    static string MemberCountText(int n) => n.ToString("00") + (n == 1 ? " MEMBER" : " MEMBERS");

    /// <summary>
    /// Returns "Player" for null, empty or blank input. Otherwise it trims the name, drops text
    /// elements that start with a control character, and keeps at most maxElements grapheme
    /// clusters, adding an ellipsis only when more remain.
    /// </summary>
    public static string Clean(string value, int maxElements = 48)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "Player";
        // most names are short single-line values already
        if (IsClean(value, maxElements))
            return value;
        var sb = new StringBuilder();
        // Enumerating text elements rather than chars keeps surrogate pairs and combining marks
        // together, so the cap never splits a visible character.
        var enumerator = StringInfo.GetTextElementEnumerator(value.Trim());
        int taken = 0;
        while (enumerator.MoveNext())
        {
            string element = enumerator.GetTextElement();
            if (char.IsControl(element, 0))
                continue;
            // The post-increment lets exactly maxElements elements through and fires only when
            // another element is left. With a cap of 3, "abcde" becomes "abc…" and "abc" stays
            // "abc".
            if (taken++ == maxElements)
            {
                sb.Append('…');
                break;
            }
            sb.Append(element);
        }
        // Input made only of control characters builds nothing and falls back to the placeholder.
        return sb.Length > 0 ? sb.ToString() : "Player";
    }

    // chars not codepoints: anything that passed here needed no rebuild,
    // and surrogates are never whitespace or control characters
    static bool IsClean(string value, int maxElements)
    {
        if (value.Length > maxElements || char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[^1]))
            return false;
        foreach (char c in value)
            if (char.IsControl(c))
                return false;
        return true;
    }

    /// <summary>
    /// Returns the share of health left, clamped to 0..1. NaN, infinities and a maximum of zero or
    /// less all give 0. For example, hp 30 of 120 gives .25, and hp 150 of 120 clamps to 1.
    /// </summary>
    public static float Fraction(float hp, float max)
    {
        if (!float.IsFinite(hp) || !float.IsFinite(max) || max <= 0f)
            return 0f;
        return Math.Clamp(hp / max, 0f, 1f);
    }

    /// <summary>
    /// The fixed 90 units cover the 66-unit header plus the footer line. With zero peers one slot
    /// is still reserved for the "No one here yet" placeholder. The same above-7 rule that Hud uses
    /// switches to dense rows: 3 peers give 90 + 3*96 = 378, and 8 peers give 90 + 8*50 = 490.
    /// </summary>
    public static float HudHeight(int peers)
        => CardHeight + Math.Max(1, peers) * (peers > 7 ? DenseRowHeight + DenseRowGap : CardHeight + CardGap);

    /// <summary>
    /// Rounds up with a floor of one page, so 0 members give 1 page, 8 give 1 and 9 give 2.
    /// </summary>
    public static int RosterPages(int count) => Math.Max(1, (count + RosterPageSize - 1) / RosterPageSize);

    /// <summary>
    /// Takes the smaller of the resolution-based scale and the scale at which the HUD still fits
    /// the screen. The resolution term is height/1080 clamped to .8..3 and multiplied by size. At
    /// 1920x1080, size 1 and 3 peers, the terms are 1, 1080/422 ≈ 2.56 and 1920/335 ≈ 5.73, so the
    /// scale is 1.
    /// </summary>
    public static float HudScale(float width, float height, float size, int peers)
        => Math.Min(Math.Clamp(height / 1080f, .8f, 3f) * size,
            Math.Min(height / (HudHeight(peers) + 44f), width / 335f));

    /// <summary>
    /// Draws in order: a shadow offset by (3,4), the body, a one-unit border, then corner brackets.
    /// Each bracket is an 18-unit horizontal tick plus a 14-unit vertical tick, inset 4 units. The
    /// caller's opacity scales every layer.
    /// </summary>
    public static void Panel(IPartyCanvas c, float x, float y, float w, float h, float opacity = 1f)
    {
        c.Fill(x + 3f, y + 4f, w, h, 0x000000, .35f * opacity);
        c.Fill(x, y, w, h, 1052946u, opacity);
        Frame(c, x, y, w, h, 4539971u, opacity);
        // This loop draws the horizontal ticks at all four corners. The vertical halves of the
        // brackets follow below.
        for (int left = 0; left < 2; left++)
            for (int top = 0; top < 2; top++)
                c.Fill(left == 0 ? x + 4f : x + w - 22f, top == 0 ? y + 4f : y + h - 5f, 18f, 1f, 7829615u, opacity);
        c.Fill(x + 4f, y + 4f, 1f, 14f, 7829615u, opacity);
        c.Fill(x + w - 5f, y + 4f, 1f, 14f, 7829615u, opacity);
        c.Fill(x + 4f, y + h - 18f, 1f, 14f, 7829615u, opacity);
        c.Fill(x + w - 5f, y + h - 18f, 1f, 14f, 7829615u, opacity);
    }

    /// <summary>
    /// All four edges are one unit thick and lie inside the given rectangle, so a frame never grows
    /// the area it outlines.
    /// </summary>
    public static void Frame(IPartyCanvas c, float x, float y, float w, float h, uint color, float opacity = 1f)
    {
        c.Fill(x, y, w, 1f, color, opacity);
        c.Fill(x, y + h - 1f, w, 1f, color, opacity);
        c.Fill(x, y, 1f, h, color, opacity);
        c.Fill(x + w - 1f, y, 1f, h, color, opacity);
    }

    /// <summary>
    /// Traces top, right, bottom, left and back to top. The radius is whole units, so the vertices
    /// land on integer offsets from the centre.
    /// </summary>
    public static void Diamond(IPartyCanvas c, float x, float y, int radius,
        uint color, float opacity = 1f)
    {
        c.Line(x, y - radius, x + radius, y, color, opacity);
        c.Line(x + radius, y, x, y + radius, color, opacity);
        c.Line(x, y + radius, x - radius, y, color, opacity);
        c.Line(x - radius, y, x, y - radius, color, opacity);
    }

    /// <summary>
    /// Splits the width into two lines with a 20-unit gap at the centre and places a radius-4
    /// diamond in that gap.
    /// </summary>
    public static void Rule(IPartyCanvas c, float x, float y, float w)
    {
        c.Fill(x, y, w / 2f - 10f, 1f, 4539971u);
        c.Fill(x + w / 2f + 10f, y, w / 2f - 10f, 1f, 4539971u);
        Diamond(c, x + w / 2f, y, 4, 12297593u);
    }

    /// <summary>
    /// Fixed layout for the MenuWidth by MenuHeight panel. The status line checks active before
    /// inWorld, so an active session always shows "In a session". The error line is drawn only when
    /// an error text exists.
    /// </summary>
    public static void MenuFrame(IPartyCanvas c, float x, float y, string connection, bool active,
        string footer, string error, bool inWorld = false)
    {
        Panel(c, x, y, MenuWidth, MenuHeight);
        c.Text(x + 28f, y + 16f, 350f, 18f, "AI LIMIT TOGETHER", 9, 12297593u);
        c.Text(x + 27f, y + 37f, 460f, 44f, "CO-OP", 34, 15262937u, false, false, true);
        c.Text(x + 535f, y + 25f, 217f, 22f, connection, 11,
            active ? 13225156u : 11184543u, true, true);
        c.Text(x + 535f, y + 50f, 217f, 22f, active ? "In a session" : inWorld ? "Host or join a session." : "Load a save to play together.", 11, 11184543u, false, true);
        Rule(c, x + 24f, y + 92f, 812f);
        Rule(c, x + 24f, y + 561f, 812f);
        c.Text(x + 24f, y + 626f, 812f, 20f, footer, 10, 11184543u);
        if (!string.IsNullOrEmpty(error))
            c.Text(x + 24f, y + 649f, 812f, 20f, error, 10, 13994619u);
    }

    /// <summary>
    /// The label size depends on width. Buttons narrower than 40 use size 16 with a 9-unit inset,
    /// buttons from 100 up use 13, and the rest use 11. Disabled buttons are dimmed more strongly
    /// unless primary.
    /// </summary>
    public static void ButtonSurface(IPartyCanvas c, float x, float y, float w, float h, string label,
        bool primary = false, bool enabled = true, bool hover = false)
    {
        uint accent = primary || (enabled && hover) ? 12297593u : 4539971u;
        float accentOpacity = enabled ? 1f : primary ? .7f : .5f;
        c.Fill(x, y, w, h, hover ? 3552559u : primary ? 2894115u : 2434599u, enabled ? 1f : primary ? .75f : .4f);
        c.Fill(x, y, w, 1f, accent, accentOpacity);
        c.Fill(x, y + h - 1f, w, 1f, accent, accentOpacity);
        float textX = w < 40f ? 9f : 12f;
        // Only wide primary buttons get the leading diamond, and the label shifts right to 25
        // units to clear it.
        if (primary && w >= 100f)
        {
            Diamond(c, x + 12f, y + h / 2f, 3, 12297593u, enabled ? 1f : .7f);
            textX = 25f;
        }
        uint color = enabled ? primary || hover ? 15262937u : 11184543u
            : primary ? 11184543u : 6711392u;
        c.Text(x + textX, y + 1f, w - textX - 8f, h - 2f, Loc.Button(label), w < 40f ? 16 : w >= 100f ? 13 : 11, color, false, false, w >= 40f);
    }

    public static void Badge(IPartyCanvas c, float cx, float cy, string initial, string? emblem,
        uint accent, float opacity = 1f, float size = 1f)
    {
        // The emblem sprite is used only when an emblem is given and the canvas also implements
        // IPartySpriteCanvas. In every other case it falls back to a diamond with the initial
        // inside.
        if (emblem is not null && c is IPartySpriteCanvas sprites)
        {
            float emblemSize = 36f * size;
            sprites.GameSprite(cx - emblemSize / 2f, cy - emblemSize / 2f, emblemSize, emblemSize,
                emblem, accent, opacity);
            return;
        }
        Diamond(c, cx, cy, (int)(16f * size), accent, opacity * .7f);
        c.Text(cx - 6f * size, cy - 12f * size, 19f * size, 24f * size, initial, (int)(17f * size), accent, false, false, true);
    }

    /// <summary>
    /// Above 150 ms takes the first color, 81 to 150 ms the second, and 80 ms or less the third.
    /// For example, 100 ms gives the middle color.
    /// </summary>
    public static uint PingColor(int ms)
        => ms > 150 ? 13994619u : ms > 80 ? 12954232u : 10335367u;

    public static void PingBars(IPartyCanvas c, float x, float y, int ms, float opacity = 1f)
    {
        // At 80 ms or less all four bars are lit, up to 150 ms two, and above that one. Unlit bars
        // switch color and drop to 55% opacity.
        int lit = ms <= 80 ? 4 : ms <= 150 ? 2 : 1;
        var color = PingColor(ms);
        for (int i = 0; i < 4; i++)
        {
            // The bars grow 3, 5, 7, 9 units tall and all end at y+9, so their bottoms line up.
            float height = 3f + i * 2f;
            c.Fill(x + i * 3f, y + 9f - height, 2f, height,
                i < lit ? color : 6711392u, i < lit ? opacity : opacity * .55f);
        }
    }

    public static void LossMark(IPartyCanvas c, float x, float y, int percent, float opacity = 1f)
    {
        // The mark is drawn whenever Card sees 3% or more loss. The color changes at 8%.
        uint color = percent >= 8 ? 13994619u : 12954232u;
        c.Fill(x, y + 3f, 3f, 3f, color, opacity);
        c.Fill(x + 5f, y + 3f, 3f, 3f, color, opacity);
        c.Line(x + 10f, y + 2f, x + 15f, y + 7f, color, opacity);
        c.Line(x + 10f, y + 7f, x + 15f, y + 2f, color, opacity);
    }

    /// <summary>
    /// Lays out one member card, CardHeight tall. Ping bars, loss mark and detail text are placed
    /// from right to left so that the detail text never overlaps the indicators.
    /// </summary>
    public static void Card(IPartyCanvas c, float x, float y, float w, PartyMemberView m,
        float opacity = 1f, bool everyPing = true)
    {
        c.Fill(x, y, w, CardHeight, 1645083u, opacity);
        c.Fill(x, y, w, 1f, 4539971u, opacity);
        c.Fill(x, y + CardHeight - 1f, w, 1f, 4539971u, opacity);
        Badge(c, x + 26f, y + 27f, m.Initial, m.Emblem, m.Accent, opacity);
        // Roles longer than four characters get the wider 72-unit slot. The name width shrinks by
        // the same amount.
        float roleWidth = m.Role.Length > 4 ? 72f : 45f;
        // The Verbatim counter is raised only around the name text and lowered right after, so the
        // role and status texts are drawn with it at its prior value.
        Loc.Verbatim++;
        c.Text(x + 50f, y + 10f, w - roleWidth - 74f, 23f, m.Name, 16, 15262937u, false, false, true);
        Loc.Verbatim--;
        c.Text(x + w - roleWidth - 12f, y + 13f, roleWidth, 16f, m.Role, 9, m.Accent, true, true);
        // With everyPing false, which is how Hud calls this, the ping text appears only when
        // latency is above 80 ms.
        bool ping = m.PingText is not null && (everyPing || m.PingMs > 80);
        // right starts at the inner edge minus the ping text width and a 5-unit gap. Each
        // indicator then moves it left by its own width plus a 6-unit gap: 11 for the bars and 16
        // for the loss mark.
        float right = x + w - 12f - (ping ? c.TextWidth(m.PingText!, 10) + 5f : 0f);
        if (ping && m.PingMs > 80)
        {
            right -= 11f;
            PingBars(c, right, y + 37f, m.PingMs, opacity);
            right -= 6f;
        }
        if (m.LossPercent >= 3)
        {
            right -= 16f;
            LossMark(c, right, y + 37f, m.LossPercent, opacity);
            right -= 6f;
        }
        // The detail width is the smaller of a fixed budget, narrower when ping is shown, and the
        // space left before the rightmost indicator.
        c.Text(x + 50f, y + 34f, Math.Min(w - (ping ? 122 : 62), right - (x + 50f)), 16f, m.Detail,
            10, 11184543u);
        if (ping)
            c.Text(x + w - 72f, y + 34f, 60f, 16f, m.PingText!, 10, PingColor(m.PingMs), false, true);
        // The health bar layers are: frame, dark track, trail, live health, a one-unit highlight,
        // then the optional sync strip below.
        float barX = x + 12f, barY = y + 58f, barW = w - 24f;
        Frame(c, barX - 1f, barY - 2f, barW + 2f, 8f, 7829615u, opacity * .7f);
        c.Fill(barX, barY, barW, 4f, 3158319u, opacity);
        if (m.HealthKnown)
        {
            float live = Math.Clamp(m.Health, 0f, 1f);
            // The trail is clamped to at least the live value, so it only shows as a band beyond
            // current health and never inside it.
            c.Fill(barX, barY, barW * Math.Clamp(m.Trail, live, 1f), 4f, 8021591u);
            c.Fill(barX, barY, barW * live, 4f,
                live <= .25f ? 13994619u : 13225156u);
            c.Fill(barX, barY, barW * live, 1f, 15262937u, .6f);
            // A negative or non-finite Sync hides the strip. The comparison also rejects NaN.
            if (m.Sync >= 0f && float.IsFinite(m.Sync))
            {
                c.Fill(barX, barY + 5f, barW, 2f, 3158319u, opacity);
                c.Fill(barX, barY + 5f, barW * Math.Clamp(m.Sync, 0f, 1f), 2f, 8366025u, opacity);
            }
        }
        c.Text(x + 12f, y + 68f, w * .58f, 15f, m.Status, 9, m.StatusColor, true);
        c.Text(x + w * .57f, y + 67f, w * .43f - 12f, 16f, m.HealthText, 10, 11184543u, false, true);
    }

    /// <summary>
    /// Draws the HUD panel. The header count is the number of listed members plus one. Rows switch
    /// from cards to dense rows above seven members, matching HudHeight, and the footer sits
    /// directly below the last row or the placeholder.
    /// </summary>
    public static void Hud(IPartyCanvas c, float x, float y, IReadOnlyList<PartyMemberView> members,
        string connection, string menuKey, float opacity = .9f)
    {
        Panel(c, x, y, HudWidth, HudHeight(members.Count), opacity);
        c.Text(x + 14f, y + 12f, 180f, 23f, "PARTY", 16, 15262937u, false, false, true);
        int count = members.Count + 1;
        c.Text(x + HudWidth - 70f, y + 12f, 56f, 23f, count < Counts.Length ? Counts[count] : count.ToString("00"),
            18, 12297593u, false, true, true);
        c.Text(x + 14f, y + 37f, 264f, 17f, connection, 10, 11184543u);
        float cardY = y + 66f;
        foreach (var member in members)
        {
            if (members.Count > 7)
            {
                DenseRow(c, x + 8f, cardY, HudWidth - 16f, member, opacity);
                cardY += DenseRowHeight + DenseRowGap;
            }
            else
            {
                Card(c, x + 8f, cardY, HudWidth - 16f, member, opacity, everyPing: false);
                cardY += CardHeight + CardGap;
            }
        }
        // With no members this placeholder fills the card slot that HudHeight reserves for zero
        // peers.
        if (members.Count == 0)
        {
            c.Fill(x + 8f, cardY, HudWidth - 16f, CardHeight, 1645083u, opacity);
            c.Text(x + 22f, cardY + 20f, 248f, 22f, "No one here yet", 16, 15262937u, false, false, true);
            c.Text(x + 22f, cardY + 48f, 248f, 18f, "Open the party menu to invite players.", 10, 11184543u);
            cardY += CardHeight + CardGap;
        }
        // The footer string is rebuilt only when a different string instance is passed. Passing
        // the same key object every frame reuses the cached concatenation.
        if (!ReferenceEquals(menuKey, _footerKey))
        {
            _footerKey = menuKey;
            _footer = menuKey + "  /  PARTY MENU";
        }
        c.Text(x + 14f, cardY + 2f, HudWidth - 28f, 17f, _footer, 9, 11184543u);
    }

    /// <summary>
    /// Compact 46-unit row: name and role, a 3-unit health bar without a trail, then status and
    /// health text.
    /// </summary>
    static void DenseRow(IPartyCanvas c, float x, float y, float w, PartyMemberView member, float opacity)
    {
        c.Fill(x, y, w, DenseRowHeight, 1645083u, opacity);
        c.Fill(x, y + DenseRowHeight - 1f, w, 1f, 4539971u, opacity);
        Loc.Verbatim++;
        c.Text(x + 12f, y + 2f, w - 70f, 20f, member.Name, 12, 15262937u, true);
        Loc.Verbatim--;
        c.Text(x + w - 54f, y + 4f, 42f, 16f, member.Role, 9, member.Accent, true, true);
        c.Fill(x + 12f, y + 23f, w - 24f, 3f, 4539971u, opacity);
        if (member.HealthKnown)
            c.Fill(x + 12f, y + 23f, (w - 24f) * Math.Clamp(member.Health, 0f, 1f), 3f, member.Health <= .25f ? 13994619u : 13225156u);
        c.Text(x + 12f, y + 29f, w * .57f - 12f, 14f, member.Status, 9, member.StatusColor, true);
        c.Text(x + w * .57f, y + 28f, w * .43f - 12f, 16f, member.HealthText, 10, 11184543u,
            false, true);
    }

    /// <summary>
    /// Converts a projected viewport point into canvas space and returns false when the bar should
    /// not be drawn. Negated comparisons such as !(depth &gt; .1f) also reject NaN. When it returns
    /// false, every output has already been set to zero.
    /// </summary>
    public static bool PlaceAllyBar(float viewportX, float viewportY, float depth, float distance,
        float maxDistance, float screenWidth, float screenHeight, float scale,
        out float centerX, out float bottomY, out float width, out float opacity, out float nameOpacity)
    {
        centerX = bottomY = width = opacity = nameOpacity = 0f;
        // Unity's projection can emit infinite points for degenerate vectors
        if (!(depth > .1f) || !(scale > 0f) || !(maxDistance > 0f)
            || !float.IsFinite(viewportX) || !float.IsFinite(viewportY)
            || !float.IsFinite(distance) || distance >= maxDistance)
            return false;
        // Width is 76 up to distance 6 and shrinks linearly to 44 at distance 36. For example,
        // distance 21 gives 76 - 32*.5 = 60.
        width = 76f - 32f * Math.Clamp((distance - 6f) / 30f, 0f, 1f);
        float fadeStart = maxDistance * .7f;
        // Opacity holds at .9 up to 70% of maxDistance, then falls to 0 at maxDistance. With
        // maxDistance 50, the fade runs from 35 to 50, and 42.5 gives .45.
        opacity = .9f * (1f - Math.Clamp((distance - fadeStart) / (maxDistance - fadeStart), 0f, 1f));
        // The name fades earlier, between 45% and 60% of maxDistance. With maxDistance 50 it is
        // gone by 30 while the bar stays visible.
        nameOpacity = opacity * (1f - Math.Clamp(
            (distance - maxDistance * .45f) / (maxDistance * .15f), 0f, 1f));
        // canvas space: screen pixels divided by the UI scale
        float viewW = screenWidth / scale, viewH = screenHeight / scale;
        centerX = viewportX * viewW;
        // Viewport y grows upward while canvas y grows downward, hence the flip.
        bottomY = (1f - viewportY) * viewH;
        // fully on-screen: clipped rows would leave a partial frame
        return opacity >= .02f
            && centerX - width / 2f - 1f >= 0f && centerX + width / 2f + 1f <= viewW
            && bottomY - 4f - 1f >= 0f && bottomY + 1f <= viewH;
    }

    // bottomY is the bar's bottom edge; sync in 0..1 adds a thin line under
    // the bar, negative means none. Hostile bars always use the hostile color.
    public static void AllyBar(IPartyCanvas c, float centerX, float bottomY, float width,
        float health, float trail, float opacity, bool hostile = false, float sync = -1f)
    {
        // Non-finite health draws nothing at all. A non-finite trail only collapses to the health
        // value.
        if (!float.IsFinite(health))
            return;
        health = Math.Clamp(health, 0f, 1f);
        trail = float.IsFinite(trail) ? Math.Clamp(trail, health, 1f) : health;
        // The bar is 4 units tall and ends at bottomY. Its backing plate extends one unit beyond
        // it on every side.
        float x = centerX - width / 2f, y = bottomY - 4f;
        c.Fill(x - 1f, y - 1f, width + 2f, 6f, 0x000000, .55f * opacity);
        c.Fill(x, y, width, 4f, 3158319u, .8f * opacity);
        c.Fill(x, y, width * trail, 4f, 8021591u, opacity);
        // At or below a quarter health the low color is used. Hostile bars take the same color at
        // any health.
        c.Fill(x, y, width * health, 4f, hostile || health <= .25f ? 13994619u : 13225156u, opacity);
        c.Fill(x, y, width * health, 1f, 15262937u, .5f * opacity);
        if (sync >= 0f && float.IsFinite(sync))
        {
            c.Fill(x - 1f, y + 5f, width + 2f, 3f, 0x000000, .5f * opacity);
            c.Fill(x, y + 6f, width * Math.Clamp(sync, 0f, 1f), 1f, 8366025u, opacity);
        }
    }

    // dark shadow pass then the name over it: the plate behind a bar can be
    // bright. color is the badge's accent.
    public static void AllyName(IPartyCanvas c, float centerX, float bottomY, float viewWidth,
        string name, float opacity, bool hostile = false, uint color = 15262937u)
    {
        // The name box sits above the bar: bottomY minus the 4-unit bar, a 3-unit gap and the
        // 16-unit text height.
        float y = bottomY - 4f - 3f - 16f;
        // Nothing is drawn when the name is invisible, empty, above the top edge, or when the view
        // is too narrow for the 180-unit box plus one unit.
        if (opacity < .02f || string.IsNullOrEmpty(name) || y < 0f || viewWidth < 181f)
            return;
        const float w = 180f;
        // The clamp slides the box sideways to stay within the view, so a bar near a screen edge
        // gets an off-centre name instead of a clipped one.
        float x = Math.Clamp(centerX - w / 2f, 0f, viewWidth - w - 1f);
        c.Text(x + 1f, y + 1f, w, 16f, name, 12, 0x000000, false, false, true, .7f * opacity, true);
        c.Text(x, y, w, 16f, name, 12, hostile ? 13994619u : color, false, false, true, opacity, true);
    }

    /// <summary>
    /// The finally block lowers the Verbatim counter even if drawing throws, so the counter cannot
    /// stay raised for later draws.
    /// </summary>
    public static void ChatFeed(IPartyCanvas c, float x, float bottom,
        IReadOnlyList<ChatLine> lines, bool open)
    {
        Loc.Verbatim++;
        try
        {
            ChatLines(c, x, bottom, lines, open);
        }
        finally
        {
            Loc.Verbatim--;
        }
    }

    /// <summary>
    /// ChatTextX at 60 is where both the input placeholder and ChatFieldWidth start measuring the
    /// typed text.
    /// </summary>
    public const float ChatWidth = 470f, ChatLineHeight = 18f;
    public const float ChatInputHeight = 30f;
    public const float ChatTextX = 60f;

    /// <summary>
    /// Wraps every line first so the total height is known. It then draws downward from bottom
    /// minus that height, so the newest line ends at bottom. For example, a one-row and a two-row
    /// line give 22 + 40 = 62.
    /// </summary>
    static void ChatLines(IPartyCanvas c, float x, float bottom,
        IReadOnlyList<ChatLine> lines, bool open)
    {
        const float width = 446f;
        float height = 0f;
        foreach (var line in lines)
        {
            WrapChat(c, line, width);
            height += RowHeight(line);
        }
        // An empty feed draws nothing, not even the open plate.
        if (height <= 0f)
            return;
        // the plate covers only the text rows
        float top = bottom - height;
        if (open)
        {
            c.Fill(x, top - 8f, ChatWidth, height + 8f, 1052946u, .78f);
            c.Fill(x, top - 8f, ChatWidth, 1f, 4539971u);
        }
        foreach (var line in lines)
        {
            ChatRow(c, x + 12f, top, width, line, open);
            top += RowHeight(line);
        }
    }

    /// <summary>
    /// A single row is 18 + 4 = 22 units and a wrapped row 2*18 + 4 = 40.
    /// </summary>
    static float RowHeight(ChatLine line) => (line.Second is null ? 1 : 2) * ChatLineHeight + 4f;

    /// <summary>
    /// The first row holds the name and the start of the message. The second row, if any, uses the
    /// full width from the left edge.
    /// </summary>
    static void ChatRow(IPartyCanvas c, float x, float y, float width, ChatLine line, bool open)
    {
        float opacity = line.Opacity;
        // the name takes up to 40% of the row: a long alias would otherwise
        // starve the message down to words a single letter wide
        float message = x + line.NameWidth + 8f, messageW = x + width - message;
        // When the feed is closed there is no plate behind the text, so each piece first gets a
        // dark copy offset by one unit.
        if (!open)
        {
            c.Text(x + 1f, y + 1f, line.NameWidth + 8f, ChatLineHeight, line.Name, 12, 0x000000,
                true, false, true, .7f * opacity);
            c.Text(message + 1f, y + 1f, messageW, ChatLineHeight, line.First, 12, 0x000000,
                false, false, false, .7f * opacity);
            if (line.Second is not null)
                c.Text(x + 1f, y + ChatLineHeight + 1f, width, ChatLineHeight, line.Second, 12, 0x000000,
                    false, false, false, .7f * opacity);
        }
        c.Text(x, y, line.NameWidth + 8f, ChatLineHeight, line.Name, 12, line.Accent, true, false, true, opacity);
        c.Text(message, y, messageW, ChatLineHeight, line.First, 12, 15262937u, false, false, false, opacity);
        if (line.Second is not null)
            c.Text(x, y + ChatLineHeight, width, ChatLineHeight, line.Second, 12, 15262937u, false, false, false, opacity);
    }

    // cached per width: rewrapping measures the text again and again,
    // which a long scrollback must not pay every frame
    public static void WrapChat(IPartyCanvas c, ChatLine line, float width)
    {
        // The cache is valid only when the width matches and a wrap has already happened. First is
        // null until then.
        if (line.WrapWidth == width && line.First is not null)
            return;
        line.WrapWidth = width;
        line.NameWidth = Math.Min(c.TextWidth(line.Name, 12, true, true), width * .4f);
        int cut = FitPrefix(c, line.Text, width - line.NameWidth - 8f);
        if (cut >= line.Text.Length)
        {
            line.First = line.Text;
            line.Second = null;
        }
        else
        {
            // The first piece loses trailing spaces and the second loses leading ones. A remainder
            // made only of spaces becomes null, which keeps the row single-height.
            line.First = line.Text[..cut].TrimEnd();
            line.Second = line.Text[cut..].TrimStart();
            if (line.Second.Length == 0)
                line.Second = null;
        }
    }

    // first cut prefers the last space; pieces stay in original order so
    // the row can draw them top to bottom.
    public static (string First, string? Second) SplitLine(IPartyCanvas c, string text,
        float width, int size)
    {
        if (string.IsNullOrEmpty(text))
            return (text, null);
        text = Loc.T(text);
        int cut = FitPrefix(c, text, width, size);
        if (cut >= text.Length)
            return (text, null);
        string second = text[cut..].TrimStart();
        return (text[..cut].TrimEnd(), second.Length == 0 ? null : second);
    }

    /// <summary>
    /// Returns the length of the first piece. The binary search finds the longest prefix of 1 to
    /// length-1 chars that fits, assuming width grows with length. If nothing fits, the search
    /// still settles on one char, so every call makes progress.
    /// </summary>
    static int FitPrefix(IPartyCanvas c, string text, float width, int size = 12)
    {
        if (text.Length <= 1 || c.TextWidth(text, size) <= width)
            return text.Length;
        int lo = 1, hi = text.Length - 1;
        while (lo < hi)
        {
            // Rounding mid up keeps lo moving when lo and hi differ by one, so the loop cannot
            // stall.
            int mid = (lo + hi + 1) / 2;
            if (c.TextWidth(text[..mid], size) <= width)
                lo = mid;
            else
                hi = mid - 1;
        }
        // may split mid-word, never mid-character:
        // a lone high surrogate renders as a missing-glyph marker
        if (char.IsLowSurrogate(text[lo]))
            lo = lo > 1 ? lo - 1 : Math.Min(2, text.Length);
        // Breaking after the last space at or before lo keeps words whole. The space stays in the
        // first piece for TrimEnd to drop. For example, if "hello wo" fits in "hello world", lo is
        // 8, the space is at 5, and the cut is 6, giving "hello" and "world". A space at index 0
        // is ignored so the first piece is never empty.
        int space = text.LastIndexOf(' ', Math.Min(lo, text.Length - 1));
        return space > 0 ? space + 1 : lo;
    }

    const int ChatTextSize = 12;
    const float ChatNameGap = 8f;
    const float ChatPadding = 12f;
    const float ChatRowGap = 4f;

    /// <summary>
    /// The empty field stops short of the 176-unit key hint on the right. The result is 470 - 60 -
    /// 184 = 226 when empty and 470 - 60 - 12 = 398 otherwise.
    /// </summary>
    public static float ChatFieldWidth(bool empty)
        => ChatWidth - 60f - (empty ? 184f : 12f);

    public static void ChatInput(IPartyCanvas c, float x, float y, bool empty)
    {
        const float w = ChatWidth, h = 30f;
        c.Fill(x, y, w, h, 2434599u, .96f);
        c.Fill(x, y, w, 1f, 12297593u, .9f);
        c.Fill(x, y + h - 1f, w, 1f, 4539971u);
        Diamond(c, x + 14f, y + 15f, 3, 12297593u);
        c.Text(x + 24f, y, 34f, h, "SAY", 9, 12297593u, true);
        // When the field has text, only the frame, the diamond and the SAY label are drawn, and
        // the field area is left blank.
        if (!empty)
            return;
        c.Text(x + 60f, y, 200f, h, "Type a message", 12, 6711392u);
        c.Text(x + w - 176f, y, 164f, h, "ENTER SEND  /  ESC CLOSE", 9, 11184543u,
            false, true);
    }

    /// <summary>
    /// Draws one page of players or bans and reports what was clicked. Without a callback every
    /// button is only drawn. With a callback, each button that returns true overwrites the result,
    /// so the last one drawn wins. When nothing was clicked the result is None and -1.
    /// </summary>
    public static (PartyModerationAction Action, int Selected) Moderation(IPartyCanvas c, float x,
        float y, float w, IReadOnlyList<PartyModerationRow> rows, bool bans, int banCount, int page,
        Func<float, float, float, float, string, bool, bool>? button = null, bool? locked = null)
    {
        var action = PartyModerationAction.None;
        int selected = -1;
        void Button(float bx, float by, float bw, float bh, string label,
            PartyModerationAction kind, bool enabled = true, int index = -1)
        {
            if (button is null)
            {
                ButtonSurface(c, bx, by, bw, bh, label, enabled: enabled);
                return;
            }
            if (button(bx, by, bw, bh, label, enabled))
            {
                action = kind;
                selected = index;
            }
        }
        c.Text(x, y, w - 100f, 24f, "MANAGE PLAYERS", 16, 15262937u, false, false, true);
        Button(x + w - 78f, y, 78f, 26f, "BACK", PartyModerationAction.Back);
        Button(x, y + 34f, 132f, 28f, "PLAYERS", PartyModerationAction.Players);
        // The underline below is moved under the BANS tab when bans is true, marking the active
        // list.
        Button(x + 142f, y + 34f, 132f, 28f, "BANS (" + banCount + ")", PartyModerationAction.Bans);
        c.Fill(x + (bans ? 142f : 0f), y + 61f, 132f, 2f, 12297593u);
        // The lock button appears only when a lock state is supplied, and its label shows the
        // opposite of the current state.
        if (locked is not null)
            Button(x + w - 150f, y + 34f, 150f, 28f, locked.Value ? "UNLOCK GAME" : "LOCK GAME",
                PartyModerationAction.Lock);
        int pages = Math.Max(1, (rows.Count + ModerationPageSize - 1) / ModerationPageSize);
        // An out-of-range page is clamped, so a list that shrank under a later page still shows
        // its last page.
        page = Math.Clamp(page, 0, pages - 1);
        int start = page * ModerationPageSize;
        for (int i = start; i < rows.Count && i < start + ModerationPageSize; i++)
        {
            var row = rows[i];
            // Rows are 44 units tall on a 49-unit stride. The reported index is the absolute row
            // index i, not the position on the page.
            float ry = y + 78f + (i - start) * 49f;
            c.Fill(x, ry, w, 44f, 1645083u);
            Loc.Verbatim++;
            c.Text(x + 12f, ry + 3f, w - 204f, 21f, PartyPresentation.Clean(row.Name), 13, 15262937u, true);
            Loc.Verbatim--;
            c.Text(x + 12f, ry + 24f, w - 204f, 16f, row.Detail, 10, 11184543u);
            if (bans)
                Button(x + w - 92f, ry + 7f, 80f, 30f, "UNBAN", PartyModerationAction.Unban, index: i);
            else
            {
                Button(x + w - 180f, ry + 7f, 80f, 30f, "KICK", PartyModerationAction.Kick, index: i);
                // Ban is enabled only when row.CanBan is true. Kick is always enabled.
                Button(x + w - 92f, ry + 7f, 80f, 30f, "BAN", PartyModerationAction.Ban, row.CanBan, i);
            }
        }
        if (rows.Count == 0)
            c.Text(x + 12f, y + 92f, w - 24f, 24f,
                bans ? "No banned Steam players." : "No other players in this session.",
                13, 11184543u);
        Button(x, y + 374f, 32f, 26f, "<", PartyModerationAction.Previous, page > 0);
        c.Text(x + 46f, y + 374f, 90f, 26f, (page + 1) + " / " + pages, 10, 11184543u);
        Button(x + 138f, y + 374f, 32f, 26f, ">", PartyModerationAction.Next, page < pages - 1);
        c.Text(x, y + 409f, w, 22f,
            bans ? "Steam bans stay saved until you unban the account."
            : locked == true ? "Locked: no one new can join. Players already here stay."
            : "Kick removes a player. Ban also blocks their Steam account.",
            10, locked == true && !bans ? 12954232u : 11184543u);
        return (action, selected);
    }

    /// <summary>
    /// Draws the rules panel in the same way as Moderation. The selected flag is passed as primary,
    /// so the chosen preset gets the primary look and the diamond on wide buttons.
    /// </summary>
    public static (PartyRulesAction Action, int Chosen) Rules(IPartyCanvas c, float x, float y,
        PartyRulesView v, PartyButton? button = null)
    {
        var action = PartyRulesAction.None;
        int chosen = -1;
        void Choice(float bx, float by, float bw, float bh, string label, bool selected,
            bool enabled, PartyRulesAction kind, int index = -1)
        {
            if (button is null)
            {
                ButtonSurface(c, bx, by, bw, bh, label, selected, enabled);
                return;
            }
            if (button(bx, by, bw, bh, label, selected, enabled))
            {
                action = kind;
                chosen = index;
            }
        }
        c.Fill(x, y, RulesWidth, RulesHeight, 1645083u);
        PartyPresentation.Frame(c, x, y, RulesWidth, RulesHeight, 4539971u);
        c.Text(x + 14f, y + 10f, 300f, 22f, "RULES", 16, 15262937u, false, false, true);

        c.Text(x + 14f, y + 42f, 200f, 18f, "DIFFICULTY", 10, 11184543u, true);
        float diffX = x + 214f;

        c.Text(diffX, y + 42f, 304f, 18f, v.DifficultyNote, 10, 11184543u, false, true);

        float diffW = 127f;
        // At most four preset buttons are drawn on a 127-unit stride, even if more labels exist.
        for (int i = 0; i < v.DifficultyLabels.Length && i < 4; i++)
            Choice(x + 14f + i * diffW, y + 64f, 121f, 32f, v.DifficultyLabels[i],
                i == v.DifficultySelected, v.DifficultyEditable, PartyRulesAction.Difficulty, i);

        // Custom mode reads indices 0 to 2 of CustomLabels, CustomCanLower and CustomCanRaise, so
        // each needs at least three entries when ShowCustom is true.
        if (v.ShowCustom)
        {
            for (int i = 0; i < 3; i++)
            {
                float ox = x + 14f + i * 168f;
                // For row i, lowering reports index i*2 and raising reports i*2+1. For example,
                // row 1 reports 2 for minus and 3 for plus.
                Choice(ox, y + 102f, 28f, 24f, "−", false, v.DifficultyEditable && v.CustomCanLower[i],
                    PartyRulesAction.CustomValue, i * 2);
                c.Text(ox + 34f, y + 105f, 96f, 18f, v.CustomLabels[i], 11, 15262937u, true);
                Choice(ox + 132f, y + 102f, 28f, 24f, "+", false, v.DifficultyEditable && v.CustomCanRaise[i],
                    PartyRulesAction.CustomValue, i * 2 + 1);
            }
            c.Text(x + 14f, y + 132f, RulesWidth - 28f, 18f, v.DifficultyDetail, 10,
                11184543u);
        }
        else
        {
            c.Text(x + 14f, y + 104f, RulesWidth - 28f, 18f, v.DifficultyLine, 11, 15262937u);
            c.Text(x + 14f, y + 124f, RulesWidth - 28f, 18f, v.DifficultyDetail, 10, 11184543u);
        }
        c.Fill(x + 14f, y + 154f, RulesWidth - 28f, 1f, 4539971u);

        // pvp toggle: left toggle, right status
        c.Text(x + 14f, y + 166f, 200f, 18f, "PVP", 10, 11184543u, true);
        Choice(x + 14f, y + 188f, 150f, 34f, v.PvpOn ? "PVP ON" : "PVP OFF",
            v.PvpOn, v.PvpToggleEnabled, PartyRulesAction.Pvp);
        c.Text(x + 176f, y + 188f, 342f, 34f, v.PvpStatus, 11, v.PvpStatusColor);

        // pvp damage band, four presets like difficulty
        c.Text(x + 14f, y + 234f, 250f, 18f, "DAMAGE TO PLAYERS", 10, 11184543u, true);
        float dmgX = x + 264f;

        c.Text(dmgX, y + 234f, 254f, 18f, v.DamageNote, 10, 11184543u, false, true);

        for (int i = 0; i < v.DamageLabels.Length && i < 4; i++)
            Choice(x + 14f + i * diffW, y + 256f, 121f, 30f, v.DamageLabels[i],
                i == v.DamageSelected, v.DamageEditable, PartyRulesAction.PvpDamage, i);
        c.Text(x + 14f, y + 292f, RulesWidth - 28f, 18f, v.DamageLine, 10, 11184543u);

        // arena PvP permission
        Choice(x + 14f, y + 320f, 190f, 30f,
            v.PvpAllowed ? "PVP ALLOWED" : "PVP NOT ALLOWED",
            v.PvpAllowed, v.PvpAllowedEditable, PartyRulesAction.PvpAllowed);
        float allowedX = x + 216f;

        c.Text(allowedX, y + 320f, 302f, 30f, v.PvpAllowedNote, 10, 11184543u);

        c.Fill(x + 14f, y + 364f, RulesWidth - 28f, 1f, 4539971u);
        c.Text(x + 14f, y + 374f, RulesWidth - 28f, 18f,
            "Players can only hurt each other when both have PvP on and are in the same area.",
            10, 11184543u);
        // The two arena lines at y+394 and y+414 end at y+432, inside the 436-unit panel.
        if (!string.IsNullOrEmpty(v.ArenaNote))
        {
            c.Text(x + 14f, y + 394f, RulesWidth - 28f, 18f, v.ArenaNote, 10, 11184543u);
            c.Text(x + 14f, y + 414f, RulesWidth - 28f, 18f,
                "Dying in the PvP Arena costs no crystals.", 10, 11184543u);
        }
        return (action, chosen);
    }

    /// <summary>
    /// Shows one page of up to eight cards in two columns. Columns are (w - 10)/2 wide on a stride
    /// of that width plus 10, so they fill w exactly. For example, w 812 gives 401-unit cards.
    /// </summary>
    public static void Roster(IPartyCanvas c, float x, float y, float w, IReadOnlyList<PartyMemberView> members,
        int page = 0)
    {
        c.Text(x, y, w - 80f, 22f, "PARTY", 16, 15262937u, false, false, true);
        c.Text(x + w - 80f, y, 80f, 22f, MemberCount(members.Count), 10, 11184543u, false, true);
        float cardWidth = (w - CardGap - 4f) / 2f;
        // The page is clamped to the last valid page, so it never starts past the end of the list.
        int first = Math.Clamp(page, 0, RosterPages(members.Count) - 1) * RosterPageSize;
        for (int slot = 0; slot < RosterPageSize && first + slot < members.Count; slot++)
            Card(c, x + (slot % 2) * (cardWidth + 10f),
                y + 34f + (slot / 2) * (CardHeight + 10f), cardWidth,
                members[first + slot]);
        // With zero or one member, the right-hand slot of the first row gets a placeholder card,
        // so the grid never looks half empty.
        if (members.Count <= 1)
        {
            float ey = y + 34f;
            c.Fill(x + cardWidth + 10f, ey, cardWidth,
                CardHeight, 1645083u);
            c.Text(x + cardWidth + 10f + 14f, ey + 20f, cardWidth - 28f, 22f,
                "No one here yet", 16, 15262937u, false, false, true);
        }
    }
}
