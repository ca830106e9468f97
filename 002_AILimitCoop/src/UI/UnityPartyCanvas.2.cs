using System;
using System.Collections.Generic;
using System.Globalization;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.UI;

/// <summary>
/// Immediate-mode Unity IMGUI canvas. It remembers styles so repaint does not allocate, and remembers
/// elided strings and measured widths so the same text is not measured again on every pass.
/// Drawing happens only during the Repaint event.
/// </summary>
internal sealed class UnityPartyCanvas : IPartyCanvas
{
    /// <summary>
    /// Bounds each text cache; when full the whole cache is cleared rather than trimmed, so memory
    /// stays capped at this many entries.
    /// </summary>
    private const int TextCacheLimit = 1024;
    private sealed class StyleEntry
    {
        public GUIStyle Style;
        /// <summary>
        /// uint.MaxValue marks the style's text colour as not yet set, so the first Text call
        /// always assigns it.
        /// </summary>
        public uint Color = uint.MaxValue;
    }
    private readonly Dictionary<int, StyleEntry> _styles = new();
    private readonly Dictionary<(string Text, int Style, int Width), string> _fitted = new();
    private readonly Dictionary<(string Text, int Style), float> _widths = new();
    private readonly GUIContent _content = new();

    private Font _headingFont;
    private bool _fontAttempted;
    private bool _repaint;
    private bool _colorKnown;
    private float _r, _g, _b, _a;
    private Texture2D _white;

    public bool Repaint => _repaint;

    /// <summary>Serif font for the headings, created once from the OS fonts. If it cannot be created,
    /// null is returned and the styles keep the default font.</summary>
    private Font HeadingFont()
    {
        // Font creation is tried once; after a failure every later call returns null without
        // retrying or logging again.
        if (_headingFont != null) return _headingFont;
        if (_fontAttempted) return null;
        _fontAttempted = true;
        try
        {
            _headingFont = Font.CreateDynamicFontFromOSFont("Times New Roman", 20);
            if (_headingFont != null)
                _headingFont.hideFlags = HideFlags.HideAndDontSave;
        }
        catch (Exception ex)
        {
            Log.Warn("[UI] Heading font unavailable; using default. " + ex.Message);
        }
        return _headingFont;
    }

    internal static Color ColorOf(uint rgb, float alpha = 1f) =>
        Il2CppUtil.MakeColor((((rgb >> 16) & 255u) / 255f), (((rgb >> 8) & 255u) / 255f), ((rgb & 255u) / 255f), alpha);

    public void BeginPass()
    {
        // Layout and other events still run the drawing calls, but every drawing method returns
        // early unless this is Repaint.
        _repaint = Event.current.type == EventType.Repaint;
        // Unity resets GUI.color to white between passes, so the cached colour is resynced to
        // white here to match.
        _r = _g = _b = _a = 1f;
        _colorKnown = true;
        _white = null;        // the texture is scene-owned and may be recreated between passes
    }

    public void ResetColor() => SetColor(1, 1, 1, 1);

    private void SetColor(float r, float g, float b, float a)
    {
        // GUI.color is only written on change; exact float comparison is intended because the same
        // inputs give the same floats.
        if (_colorKnown && r == _r && g == _g && b == _b && a == _a) return;
        GUI.color = Il2CppUtil.MakeColor(r, g, b, a);
        _r = r; _g = g; _b = b; _a = a; _colorKnown = true;
    }

    public void Fill(float x, float y, float w, float h, uint color, float opacity = 1f)
    {
        if (w <= 0f || h <= 0f || !_repaint) return;
        SetColor((((color >> 16) & 255u) / 255f), (((color >> 8) & 255u) / 255f), ((color & 255u) / 255f), opacity);
        _white ??= Texture2D.whiteTexture;   // cached for the rest of the pass
        GUI.DrawTexture(Il2CppUtil.MakeRect(x, y, w, h), _white);
    }

    public void Line(float x1, float y1, float x2, float y2, uint color, float opacity = 1f)
    {
        if (!_repaint) return;
        // The line is drawn as a 1-pixel-high fill of this length, rotated about its start point.
        float dx = x2 - x1, dy = y2 - y1, len = (float)Math.Sqrt(dx * dx + dy * dy);
        // A zero-length line has no direction; dividing by len below would give NaN.
        if (len <= 0f) return;
        Matrix4x4 saved = GUI.matrix;
        try   // restored even if drawing throws; a leaked matrix would rotate every later widget
        {
            // dx/len and dy/len are the cosine and sine of the line's angle, e.g. (3,4) gives len
            // 5, cos 0.6, sin 0.8.
            GUI.matrix = TranslateRotate(saved, x1, y1, dx / len, dy / len);
            Fill(0f, 0f, len, 1f, color, opacity);
        }
        finally { GUI.matrix = saved; }
    }

    // Parent matrix times a translation by (x, y) and a rotation given as cos/sin.
    // R is only cos/sin, so the product reduces to these twelve entries.
    private static Matrix4x4 TranslateRotate(Matrix4x4 p, float x, float y, float cos, float sin)
    {
        Matrix4x4 r = p;
        // Column 0 is p times (cos, sin), column 1 is p times (-sin, cos), column 3 is p times (x,
        // y, 0, 1); column 2 is unchanged.
        r.m00 =  p.m00 * cos  + p.m01 * sin; r.m01 =  p.m01 * cos  - p.m00 * sin; r.m03 = p.m00 * x + p.m01 * y + p.m03;
        r.m10 =  p.m10 * cos  + p.m11 * sin; r.m11 =  p.m11 * cos  - p.m10 * sin; r.m13 = p.m10 * x + p.m11 * y + p.m13;
        r.m20 =  p.m20 * cos  + p.m21 * sin; r.m21 =  p.m21 * cos  - p.m20 * sin; r.m23 = p.m20 * x + p.m21 * y + p.m23;
        r.m30 =  p.m30 * cos  + p.m31 * sin; r.m31 =  p.m31 * cos  - p.m30 * sin; r.m33 = p.m30 * x + p.m31 * y + p.m33;
        return r;
    }

    private StyleEntry Style(int size, bool bold, bool right, bool serif, bool center, out int key)
    {
        // Four flag bits sit below the size, so each size and flag combination gets its own key;
        // size 14 bold right gives 14*16+2+1 = 227.
        key = size * 16 + (center ? 8 : 0) + (serif ? 4 : 0) + (bold ? 2 : 0) + (right ? 1 : 0);
        if (_styles.TryGetValue(key, out StyleEntry existing)) return existing;
        var style = new GUIStyle
        {
            fontSize = size,
            fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
            alignment = center ? TextAnchor.MiddleCenter : right ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft,
            clipping = TextClipping.Clip,
            wordWrap = false,
            richText = false,
        };
        // A null heading font leaves the style on the default font, and that choice stays cached
        // for this key.
        if (serif) style.font = HeadingFont();
        existing = new StyleEntry { Style = style };
        _styles.Add(key, existing);
        return existing;
    }

    public void Text(float x, float y, float w, float h, string text, int size, uint color,
                     bool bold = false, bool right = false, bool serif = false, float opacity = 1f, bool center = false)
    {
        if (w <= 0f || h <= 0f || !_repaint || opacity <= 0f || string.IsNullOrEmpty(text)) return;
        StyleEntry entry = Style(size, bold, right, serif, center, out int styleKey);

        // set once per entry, not per label; the alpha goes into GUI.color below
        if (entry.Color != color)
        {
            entry.Style.normal.textColor = ColorOf(color);
            entry.Color = color;
        }
        // Opacity above 1 is capped; only alpha changes here, since the text colour lives in the
        // style.
        SetColor(1f, 1f, 1f, Math.Min(1f, opacity));
        GUI.Label(Il2CppUtil.MakeRect(x, y, w, h), Fit(text, entry.Style, styleKey, w), entry.Style);
    }

    /// <summary>Text elided with "…" to fit the width, cached per text, style and quarter-pixel width.</summary>
    private string Fit(string text, GUIStyle style, int key, float width)
    {
        // Width is bucketed to quarter pixels so tiny float jitter still hits the cache; 100.3 and
        // 100.2 both map to 401.
        var cacheKey = (text, key, (int)(width * 4f));
        if (_fitted.TryGetValue(cacheKey, out string cached)) return cached;
        string fitted = FitUncached(text, style, width);
        if (_fitted.Count >= TextCacheLimit) _fitted.Clear();   // the UI's wording is bounded; this only cuts unusual text away
        _fitted[cacheKey] = fitted;
        return fitted;
    }

    private string FitUncached(string text, GUIStyle style, float width)
    {
        _content.text = text;
        // Text that already fits is returned unchanged, without an ellipsis.
        if (style.CalcSize(_content).x <= width) return text;
        // Cut only at text-element boundaries so a surrogate pair or combining sequence is never split.
        int[] units = StringInfo.ParseCombiningCharacters(text);
        // Binary search over element counts for the longest prefix that fits with the ellipsis; lo
        // may end at 0, giving just "…".
        int lo = 0, hi = units.Length;
        while (lo < hi)
        {
            // Rounding up keeps lo advancing when hi is lo + 1, so the loop always ends.
            int cutUnits = (lo + hi + 1) / 2;
            // units[i] is the start index of element i, so cutting there keeps exactly i whole
            // elements.
            int cut = cutUnits < units.Length ? units[cutUnits] : text.Length;
            _content.text = text.Substring(0, cut) + "…";
            if (style.CalcSize(_content).x <= width) lo = cutUnits; else hi = cutUnits - 1;
        }
        int chosenCutUnits = lo < units.Length ? units[lo] : text.Length;
        return text.Substring(0, chosenCutUnits) + "…";
    }

    public float TextWidth(string text, int size, bool bold = false, bool serif = false)
    {
        if (string.IsNullOrEmpty(text)) return 0f;
        StyleEntry entry = Style(size, bold, false, serif, false, out int styleKey);
        var key = (text, styleKey);
        if (_widths.TryGetValue(key, out float cached)) return cached;
        _content.text = text;
        float width = entry.Style.CalcSize(_content).x;
        if (_widths.Count >= TextCacheLimit) _widths.Clear();
        _widths[key] = width;
        return width;
    }
}
