// All party-menu drawing, in one place.
//
// This file knows WHERE things are and WHAT they look like; it knows nothing about
// party mechanics. It draws through IPartyCanvas/IPartySpriteCanvas only, so it
// compiles and runs in the headless tests unchanged.
//
// Layout is in 1920x1080 logical px. The backdrop is the game's own artwork where it
// loads; elsewhere a flat panel stands in, which is why `Backdrop` checks for sprite
// support at runtime instead of assuming it.
namespace AILimitCoop.UI;


/// <summary>Pure drawing for the party menu.</summary>
public static class InkMenu
{
    /// <summary>
    /// The Backdrop below takes its height from the sh argument, not from this constant.
    /// </summary>
    public const float Height = 1080;
    public const float PanelWidth = 1240;
    public const float MinWidth = 1280;

    public const float TitleX = 120;
    public const float TitleY = 92;

    public const float ListX = 120, ListY = 262, ListWidth = 290, ItemHeight = 46, ItemGap = 8;
    public const float PageX = 470, PageY = 240, PageWidth = 640;
    public const float RowHeight = 44, RowGap = 6;

    // the main-menu panel is near-black with faded section headings and
    // quieter secondary text
    const uint Ink = 0x050606, Bright = 0xF2EFE8, Soft = 0xB4B0A6, Faint = 0x7A776F, Header = 0xD2CCBE;

    static readonly string[] CustomNames = { "ENEMIES", "BOSSES", "STAGGER" };

    static IPartySpriteCanvas? Sprites(IPartyCanvas c) => c as IPartySpriteCanvas;

    public static void Backdrop(IPartyCanvas c, float sw, float sh)
    {
        // Everything behind (the player, enemies, the game world) stays alive -
        // a co-op game cannot pause - so we dim it, we do not try to hide it.
        c.Fill(0, 0, sw, sh, 0x000000, 0.20f);

        // a stone panel - the same artwork the native glyph list is
        // drawn on, so it blends into the title art
        float panelW = System.Math.Min(sw, PanelWidth);
        // The panel is capped at 1240 px but never wider than the screen. The artwork is drawn
        // mirrored, and its ink overlay stops 170 px short of the edge so the art's own fade
        // shows.
        if (Sprites(c)?.UiSprite(0, 0, panelW, sh, "function_bg_right", 0xFFFFFF, 1f, true, flipX: true) == true)
        {
            // let some of the art back through
            c.Fill(0, 0, panelW - 170, sh, Ink, 0.45f);
        }
        else
        {
            // flat fallback: a hard panel loses the title artwork entirely; a fade preserves it
            c.Fill(0, 0, panelW - 90, sh, Ink, 0.94f);
            // Nine 10 px bands cover exactly the 90 px the solid fill left open. Alpha falls as
            // 0.94*(1-(i+1)/10): about 0.85 at the first band and 0.09 at the ninth.
            const int bands = 9;
            for (int i = 0; i < bands; i++)
                c.Fill(panelW - 90 + i * 10, 0, 10, sh, Ink, 0.94f * (1 - (i + 1) / (float)(bands + 1)));
        }
    }

    /// <summary>
    /// The fallback rule is 24 segments of 25 px, the same 600 px as the sprite. Its alpha follows
    /// a sine that peaks at 0.7 in the middle and falls to about 0.14 at the ends.
    /// </summary>
    public static void Title(IPartyCanvas c, float x, float y, string title, string subtitle)
    {
        // the dim dividing stroke that runs along the panel edge in the native menu
        c.Fill(x - 16, y - 22, 1, 128, Soft, 0.55f);
        // then the faded dotted rule under the heading
        if (Sprites(c)?.UiSprite(x - 70, y + 50, 600, 12, "tutorial_titleline", 0xFFFFFF, 0.8f) != true)
            for (int i = 0; i < 24; i++)
                c.Fill(x - 70 + i * 25, y + 55, 25, 1, Soft,
                    0.1f + 0.6f * (float)System.Math.Sin(System.Math.PI * (i + 0.5f) / 24));
        c.Text(x, y, 560, 48, title, 34, Bright);
        c.Text(x, y + 66, 600, 30, subtitle, 17, Soft);
    }

    public static void ListItem(IPartyCanvas c, float x, float y, float w,
        string label, bool selected, bool hot, bool enabled)
    {
        // the native select glow: a soft horizontal highlight behind the current row
        float glow = selected ? 0.7f : hot ? 0.55f : 0.38f;
        // Twelve glow bands span from x-30 to x+w+40. The first eight are at full strength and the
        // last four fade by fifths, 4/5 down to 1/5. For example, w=290 gives 30 px bands.
        float bw = (w + 70) / 12;
        for (int i = 0; i < 12; i++)
            c.Fill(x - 30 + i * bw, y + 5, bw, ItemHeight - 10, 0, glow *
                (i < 8 ? 1 : (12 - i) / 5f));

        uint c1 = !enabled ? Faint : selected | hot ? Bright : Soft;
        c.Text(x, y, w, ItemHeight - 6, Loc.Button(label), 17, c1);
        // Only the selected or hovered item gets the underline. Its alpha is 1 when selected and
        // 0.45 when only hovered.
        if (!selected && !hot) return;
        float a = selected ? 1 : 0.45f;
        // the native line under the current item
        if (Sprites(c)?.UiSprite(x - 34, y + ItemHeight - 22, w * 0.82f, 22,
            "mainmenu_btn_line", 0xFFFFFF, a) != true)
            c.Fill(x - 20, y + ItemHeight - 11, w * 0.7f, 1, Bright, a);
    }

    /// <summary>A section heading with an optional note beside it and a faint rule
    /// beneath; returns where the section's first row goes.</summary>
    static float Section(IPartyCanvas c, float x, float y, float w, string name, string note)
    {
        c.Text(x + 4, y, 320, 26, name, 14, Header);
        if (!string.IsNullOrEmpty(note))
            c.Text(x + 320, y, w - 324, 26, note, 12, Faint, false, true);
        c.Fill(x, y + 29, w, 1, Faint, 0.5f);
        // The heading is 26 px tall and the rule sits at +29, so the first row starts 11 px below
        // the rule.
        return y + 40;
    }

    /// <summary>Draws one settings page - `v` carries every number, so this file
    /// decides nothing about the game and can be tested with faked numbers.
    /// Returns the action and the index it picked.</summary>
    public static (PartyRulesAction action, int chosen) Rules(IPartyCanvas c,
        float x, float y, float w, PartyRulesView v, PartyHit hit)
    {
        // Nothing hit leaves (None, -1). Hit tests run in drawing order, so when several report a
        // take, the last one wins.
        var action = PartyRulesAction.None; int chosen = -1;
        float cy = y;

        cy = Section(c, x, cy, w, "DIFFICULTY", v.DifficultyNote);
        int sel = v.DifficultySelected;
        // An out-of-range selection shows an empty value. The arrows stop at either end of the
        // list, and chosen carries the new index (sel-1 or sel+1), not a direction.
        Level("DIFFICULTY", sel >= 0 && sel < v.DifficultyLabels.Length ? v.DifficultyLabels[sel] : "",
            v.DifficultyEditable && sel > 0, v.DifficultyEditable && sel < v.DifficultyLabels.Length - 1,
            PartyRulesAction.Difficulty, sel - 1, sel + 1);
        if (v.ShowCustom)
        {
            // For custom rows, chosen encodes row and direction: i*2 lowers row i and i*2+1 raises
            // it. For example, 3 means raise BOSSES. The three view arrays must each hold at least
            // three entries.
            for (int i = 0; i < 3; i++)
                Level(CustomNames[i], v.CustomValues[i], v.DifficultyEditable && v.CustomCanLower[i],
                    v.DifficultyEditable && v.CustomCanRaise[i], PartyRulesAction.CustomValue, i * 2, i * 2 + 1);
        }
        else Line(v.DifficultyLine, Soft);
        Line(v.DifficultyDetail, Faint);

        cy += 18;
        cy = Section(c, x, cy, w, "PVP", "");
        // A toggle drawn as a picker: the left arrow only turns it off and the right only turns it
        // on, so chosen stays -1.
        Level("PVP", v.PvpOn ? "ON" : "OFF", v.PvpToggleEnabled && v.PvpOn, v.PvpToggleEnabled && !v.PvpOn,
            PartyRulesAction.Pvp, -1, -1);
        Line(v.PvpStatus, v.PvpStatusColor);
        cy += 6;
        int dsel = v.DamageSelected;
        Level("DAMAGE TO PLAYERS",
            dsel >= 0 && dsel < v.DamageLabels.Length ? v.DamageLabels[dsel] : "",
            v.DamageEditable && dsel > 0, v.DamageEditable && dsel < v.DamageLabels.Length - 1,
            PartyRulesAction.PvpDamage, dsel - 1, dsel + 1);
        Line(v.DamageLine, Faint);
        cy += 6;
        Level("PVP ALLOWED", v.PvpAllowed ? "YES" : "NO", v.PvpAllowedEditable && v.PvpAllowed,
            v.PvpAllowedEditable && !v.PvpAllowed, PartyRulesAction.PvpAllowed, -1, -1);
        Line(v.PvpAllowedNote, Faint);
        cy += 14;
        Line("Players can only hurt each other when both have PvP on and are in the same area.", Faint);
        if (!string.IsNullOrEmpty(v.ArenaNote))
        {
            Line(v.ArenaNote, Faint);
            Line("Dying in the PvP Arena costs no crystals.", Faint);
        }
        // This return sits above the local functions. They capture cy, action and chosen by
        // reference, so every Level and Line call moves cy down and can overwrite the result.
        return (action, chosen);

        // A value picker in the menu's own terms: one row with the value between arrow
        // buttons, the way the native graphics options lay out their rows.
        // enemies, bosses, stagger - same vocabulary, same widget
        void Level(string label, string value, bool canLower, bool canRaise,
            PartyRulesAction kind, int lowerIndex, int raiseIndex)
        {
            // The whole-row hit has no id. It is only there to light the row on hover.
            hit(x, cy, w, RowHeight, null, true, out bool rowHot);
            float rx = x + w - 250;
            if (hit(rx, cy, RowHeight, RowHeight, label + " <", canLower, out bool lHot))
            { action = kind; chosen = lowerIndex; }
            // The raise arrow is tested after the lower one, so if both report a take in the same
            // frame, raise wins.
            bool rTaken = hit(x + w - RowHeight - 6, cy, RowHeight, RowHeight, label + " >", canRaise, out bool rHot);
            if (rTaken) { action = kind; chosen = raiseIndex; }
            bool on = canLower || canRaise;

            RowSurface(c, x, cy, w, RowHeight, rowHot | lHot | rHot);
            c.Text(x + 22, cy, w - ListWidth, RowHeight, label, 15, on ? Bright : Soft);
            Arrow(c, rx + 22, cy + 22, left: true, canLower, lHot);
            c.Text(rx + RowHeight, cy, 156, RowHeight, value, 15, on ? Bright : Soft, false, false, true, 1f, true);
            Arrow(c, x + w - 28, cy + 22, left: false, canRaise, rHot);
            // Each row advances by RowHeight plus a 6 px gap, 50 px in all.
            cy += RowHeight + 6;
        }

        void Line(string text, uint color = Faint)
        {
            // Empty text takes no vertical space, so optional notes leave no gap.
            if (string.IsNullOrEmpty(text)) return;
            c.Text(x + 22, cy, w - RowHeight, 20, text, 12, color);
            cy += 22;
        }
    }

    /// <summary>A settings row: the native bar artwork, lit on hover, or a faintly
    /// lighter surface with a thin border that brightens on hover.</summary>
    static void RowSurface(IPartyCanvas c, float x, float y, float w, float h, bool hot)
    {
        // the native settings panel uses its own artwork: a dark ink bar, and a
        // highlighted one over it while the pointer is on the row
        if (Sprites(c)?.UiSprite(x, y, w, h, "btn_setting_m_bg_settingbar", 0xFFFFFF, 0.95f) == true)
        {
            // The cast cannot be null here, because the call above only returns true through a
            // sprite canvas.
            if (hot) Sprites(c)!.UiSprite(x, y, w, h, "btn_setting_m_bg_settingbar_hl", 0xFFFFFF, 0.9f);
            return;
        }
        // fallback: the hover shift, done in pixels
        c.Fill(x, y, w, h, 0x0B0C0C, 0.85f);
        PartyPresentation.Frame(c, x, y, w, h, hot ? 0xF2EFE8u : 0x454643u, hot ? 0.8f : 0.6f);
    }

    static void Arrow(IPartyCanvas c, float cx, float cy, bool left, bool enabled, bool hot)
    {
        float a = !enabled ? 0.15f : hot ? 1 : 0.65f;
        // native arrow, drawn over the row - present regardless of whether the row itself shipped
        if (Sprites(c)?.UiSprite(cx - 8, cy - 13, 16, 26, "common_arrow_left", 0xFFFFFF, a, false, flipX: !left) == true) return;
        // d mirrors the chevron. Its tip sits 4 px toward the pointing side and its arms 5 px
        // back.
        float d = left ? 1 : -1;
        c.Line(cx + 5 * d, cy - 8, cx - 4 * d, cy, Bright, a);
        c.Line(cx - 4 * d, cy, cx + 5 * d, cy + 8, Bright, a);
    }
}
