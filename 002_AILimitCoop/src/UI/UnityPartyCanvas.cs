using System;
using System.Collections.Generic;
using System.Globalization;
using AILimitCoop.Gameplay;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.UI {
    /// <summary>
    /// Paints party UI through UnityEngine.GUI.
    /// </summary>
    internal sealed class UnityPartyCanvas : IPartyCanvas, IPartySpriteCanvas {
        /// <summary>
        /// Both text caches are emptied whole on reaching this count, never trimmed entry by entry.
        /// </summary>
        const int TextCacheLimit = 1024;
        sealed class StyleEntry {
            public GUIStyle Style;
            public uint Color = 0xFFFFFFFF;
        }
        readonly Dictionary<int, StyleEntry> _styles = new Dictionary<int, StyleEntry>();
        // Fitted strings and measured widths are cached per style; a clipped string is keyed
        // with its width, and both caches are cleared once they grow past the limit.
        readonly Dictionary<(string, int, int), string> _fitted = new Dictionary<(string, int, int), string>();
        readonly Dictionary<(string, int), float> _widths = new Dictionary<(string, int), float>();
        readonly GUIContent _content = new GUIContent();
        UnityEngine.Font _headingFont;
        bool _fontAttempted;
        bool _repaint;
        // The colour last handed to GUI, so a widget that paints many pieces without changing
        // colour hands it over once rather than once per piece.
        bool _colorKnown;
        float _r, _g, _b, _a;
        Texture2D _white;

        /// <summary>Whether the current pass is a Repaint.  Every drawing handler tests this first.</summary>
        public bool Repaint { get { return _repaint; } }

        /// <summary>
        /// Whether text should be set in the game's own serif instead of the GUI skin's.
        /// </summary>
        public bool GameFont {
            get { return _gameFont; }
            set {
                if (_gameFont == value) return;
                _gameFont = value;
                // A change of face invalidates every style and everything measured with them.
                _styles.Clear();
                _fitted.Clear();
                _widths.Clear();
            }
        }
        bool _gameFont;

        UnityEngine.Font SerifFont() {
            return _gameFont ? GameSerif() ?? HeadingFont() : HeadingFont();
        }

        // The game's font may not be loaded yet, so the first lookups can fall back to the
        // heading face; rescan until it appears and drop any cached styles when it does.
        UnityEngine.Font _gameSerif;
        /// <summary>
        /// Starts far in the past so the first call scans at once.
        /// </summary>
        float _gameSerifAt = -100;
        UnityEngine.Font GameSerif() {
            if (_gameSerif != null && Il2CppUtil.Alive(_gameSerif)) return _gameSerif;
            float now = Time.realtimeSinceStartup;
            // A font not yet found is looked for at most once every 10 seconds of real time.
            if (now - _gameSerifAt < 10f) return null;
            _gameSerifAt = now;
            try {
                foreach (var f in Resources.FindObjectsOfTypeAll<UnityEngine.Font>()) {
                    if (f != null && f.name == "SourceHanSerif-Medium") {
                        _gameSerif = f;
                        _styles.Clear();
                        _fitted.Clear();
                        _widths.Clear();
                        break;
                    }
                }
            } catch (Exception ex) {
                Log.Warn("[UI] the game's font could not be found: " + ex.Message);
            }
            return _gameSerif;
        }

        UnityEngine.Font HeadingFont() {
            if (_headingFont != null) return _headingFont;
            // Creation is tried once; after a failure styles keep the skin's default font.
            if (_fontAttempted) return null;
            _fontAttempted = true;
            try {
                _headingFont = UnityEngine.Font.CreateDynamicFontFromOSFont("Times New Roman", 20);
                // HideAndDontSave keeps the font out of the hierarchy and out of unused-asset
                // unloading.
                if (_headingFont != null) _headingFont.hideFlags = HideFlags.HideAndDontSave;
            } catch (Exception ex) {
                Log.Warn("[UI] Heading font unavailable; using default. " + ex.Message);
            }
            return _headingFont;
        }

        internal static Color ColorOf(uint rgb, float alpha = 1f) {
            // The top byte is ignored; 0xE8BE5A gives about (0.910, 0.745, 0.353).
            return Il2CppUtil.MakeColor(((rgb >> 16) & 0xFF) / 255f,
                                        ((rgb >> 8) & 0xFF) / 255f,
                                        (rgb & 0xFF) / 255f,
                                        alpha);
        }

        public void BeginPass() {
            // Layout and input passes see false, so drawing calls do nothing in them.
            _repaint = UnityEngine.Event.current.type == EventType.Repaint;
            Loc.Verbatim = 0;
            // Resets the cache SetColor compares against; GUI.color itself is not written here.
            _r = _g = _b = _a = 1f;
            _colorKnown = true;
            // Cleared each pass, so the white texture is fetched again on the next Fill.
            _white = null;
        }

        public void ResetColor() { SetColor(1f, 1f, 1f, 1f); }

        void SetColor(float r, float g, float b, float a) {
            // Exact comparison works because the same uint always yields the same floats.
            if (_colorKnown && r == _r && g == _g && b == _b && a == _a) return;
            GUI.color = Il2CppUtil.MakeColor(r, g, b, a);
            _r = r; _g = g; _b = b; _a = a;
            _colorKnown = true;
        }

        public void Fill(float x, float y, float w, float h, uint color, float opacity = 1f) {
            // Degenerate boxes and non-Repaint passes draw nothing.
            if (w <= 0 || h <= 0 || !_repaint) return;
            SetColor(((color >> 16) & 0xFF) / 255f,
                     ((color >> 8) & 0xFF) / 255f,
                     (color & 0xFF) / 255f,
                     opacity);
            // The engine's own white texture.
            if (ReferenceEquals(_white, null)) _white = Texture2D.whiteTexture;
            GUI.DrawTexture(Il2CppUtil.MakeRect(x, y, w, h), _white);
        }

        Dictionary<string, UnityEngine.Sprite> _uiSprites;
        float _uiSpritesAt = -100f;
        bool _uiSpriteScanLogged;

        /// <summary>
        /// A sprite the game owns, found by name.
        /// Returns false rather than a placeholder when absent, so the caller keeps the art it
        /// already drew.
        /// </summary>
        public bool UiSprite(float x, float y, float w, float h, string name,
                             uint tint = 0x00FFFFFF, float opacity = 1f,
                             bool stretch = false, bool mirror = false) {
            // The default tint's top byte is ignored, so it paints white.
            if (string.IsNullOrEmpty(name)) return false;
            UnityEngine.Sprite sprite = FindUiSprite(name);
            if (sprite == null) return false;
            // Returns true in every pass when found, so layout decisions agree between Layout and
            // Repaint.
            if (_repaint) Sprite(x, y, w, h, sprite, tint, opacity, stretch, mirror);
            return true;
        }

        UnityEngine.Sprite FindUiSprite(string name) {
            UnityEngine.Sprite hit;
            // A cached hit is reused only while the object is still alive; a destroyed one forces
            // a rescan.
            if (_uiSprites != null && _uiSprites.TryGetValue(name, out hit)
                && Il2CppUtil.Alive(hit)) return hit;
            float now = Time.realtimeSinceStartup;
            // The first call always scans; after that a missing name waits 10 seconds before
            // another scan.
            if (_uiSprites != null && now - _uiSpritesAt < 10f) return null;
            _uiSpritesAt = now;
            var index = new Dictionary<string, UnityEngine.Sprite>(StringComparer.Ordinal);
            try {
                foreach (var s in Resources.FindObjectsOfTypeAll<UnityEngine.Sprite>()) {
                    // The first sprite seen under a name wins; later duplicates are ignored.
                    if (s != null && !index.ContainsKey(s.name)) index[s.name] = s;
                }
            } catch (Exception ex) {
                if (!_uiSpriteScanLogged) {
                    _uiSpriteScanLogged = true;
                    Log.Warn("[UI] listing the game's sprites failed: " + ex.Message);
                }
            }
            // A partial index from a failed scan is still kept, and retried only after the 10
            // second wait.
            _uiSprites = index;
            return index.TryGetValue(name, out hit) ? hit : null;
        }

        readonly Dictionary<string, UnityEngine.Sprite> _gameSprites =
            new Dictionary<string, UnityEngine.Sprite>();

        /// <summary>A sprite from the game's own sheets, kept so it is looked up once.</summary>
        public void GameSprite(float x, float y, float w, float h, string name,
                               uint tint, float opacity = 1f) {
            if (!_repaint || string.IsNullOrEmpty(name)) return;
            UnityEngine.Sprite sprite;
            if (!_gameSprites.TryGetValue(name, out sprite)
                || !Il2CppUtil.Alive(sprite)) {
                // A failed lookup is not cached, so the next Repaint asks again.
                try { sprite = SpriteManager.Instance?.GetSprite(name); }
                catch { sprite = null; }
                if (sprite == null) return;
                _gameSprites[name] = sprite;
            }
            Sprite(x, y, w, h, sprite, tint, opacity);
        }

        bool _spriteErrorLogged;

        /// <summary>
        /// A sprite from the game's sheets, drawn the way the game draws one.
        /// A sprite sits inside its texture rect, which a plain texture draw would ignore and so
        /// show the neighbouring sprite that shares the sheet. Scaled uniformly unless asked
        /// not to, and centred in the box.
        /// </summary>
        public void Sprite(float x, float y, float w, float h, UnityEngine.Sprite sprite,
                                      uint tint = 0x00FFFFFF, float opacity = 1f,
                                      bool stretch = false, bool mirror = false) {
            if (!_repaint || sprite == null || w <= 0 || h <= 0) return;
            try {
                Texture2D tex = sprite.texture;
                if (tex == null) return;
                Rect tr = sprite.textureRect; // bottom-left origin, per texture
                float sx = w / tr.width, sy = h / tr.height;
                // The smaller factor wins: a 64×32 rect in a 40×40 box scales by 0.625 to 40×20,
                // centred 10 down.
                if (!stretch) sx = sy = Math.Min(sx, sy);
                float fw = tr.width * sx, fh = tr.height * sy;
                SetColor(((tint >> 16) & 0xFF) / 255f, ((tint >> 8) & 0xFF) / 255f,
                         (tint & 0xFF) / 255f, opacity);
                // GUI measures from the top, so the texture is flipped about this box
                // and the whole sheet is scaled, then pulled back by the rect's own origin.
                float fullW = tex.width * sx, fullH = tex.height * sy;
                float ox = -tr.x * sx;
                // Converts the bottom-left origin: a rect at y 0, 32 high, in a 256-high sheet
                // sits 224 from the top.
                float oy = -(tex.height - tr.y - tr.height) * sy;
                // The group clips to the fitted box, hiding the rest of the sheet.
                GUI.BeginGroup(Il2CppUtil.MakeRect(x + (w - fw) / 2f, y + (h - fh) / 2f, fw, fh));
                try {
                    GUI.DrawTexture(mirror
                        ? Il2CppUtil.MakeRect(fw - ox, oy, -fullW, fullH)
                        : Il2CppUtil.MakeRect(ox, oy, fullW, fullH),
                        tex);
                } finally {
                    GUI.EndGroup();
                }
            } catch (Exception ex) {
                // Only the first failure is logged, since this runs every frame.
                if (_spriteErrorLogged) return;
                _spriteErrorLogged = true;
                Log.Warn("[UI] sprite drawing failed: " + ex);
            }
        }

        public void Line(float x1, float y1, float x2, float y2, uint color, float opacity = 1f) {
            if (!_repaint) return;
            float dx = x2 - x1, dy = y2 - y1;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // A zero-length line draws nothing and avoids dividing by zero.
            if (len <= 0) return;
            float cos = dx / len, sin = dy / len;
            Matrix4x4 previous = GUI.matrix;
            try {
                // Rotate about the point rather than assigning a matrix outright, so the
                // translation already in place is kept and the line lands where it should.
                GUI.matrix = TranslateRotate(previous, x1, y1, cos, sin);
                // Drawn along the rotated x axis, one unit thick under the current matrix.
                Fill(0, 0, len, 1f, color, opacity);
            } finally {
                GUI.matrix = previous;
            }
        }

        /// <summary>
        /// Returns p · T(x, y) · R, with R a rotation in the XY plane; the z column is left as in
        /// p.
        /// </summary>
        static Matrix4x4 TranslateRotate(Matrix4x4 p, float x, float y, float cos, float sin) {
            var m = p;
            m.m00 = p.m00 * cos + p.m01 * sin;
            m.m01 = p.m01 * cos - p.m00 * sin;
            m.m03 = p.m00 * x + p.m01 * y + p.m03;
            m.m10 = p.m10 * cos + p.m11 * sin;
            m.m11 = p.m11 * cos - p.m10 * sin;
            m.m13 = p.m10 * x + p.m11 * y + p.m13;
            m.m20 = p.m20 * cos + p.m21 * sin;
            m.m21 = p.m21 * cos - p.m20 * sin;
            m.m23 = p.m20 * x + p.m21 * y + p.m23;
            m.m30 = p.m30 * cos + p.m31 * sin;
            m.m31 = p.m31 * cos - p.m30 * sin;
            m.m33 = p.m30 * x + p.m31 * y + p.m33;
            return m;
        }

        StyleEntry Style(int size, bool bold, bool right, bool serif, bool center, out int key) {
            // Four flags in the low bits, size above: size 14, serif and bold gives (14 << 4) | 4
            // | 2 = 230.
            key = (size << 4) | (center ? 8 : 0) | (serif ? 4 : 0) | (bold ? 2 : 0) | (right ? 1 : 0);
            StyleEntry e;
            if (_styles.TryGetValue(key, out e)) return e;
            var s = new GUIStyle();
            s.fontSize = size;
            s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            // SerifFont may return null, leaving the skin's default font.
            if (serif) s.font = SerifFont();
            s.alignment = center ? TextAnchor.MiddleCenter
                        : right ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
            // Rich text is off, so markup inside a player's name shows as written.
            s.clipping = TextClipping.Clip;
            s.wordWrap = false;
            s.richText = false;
            e = new StyleEntry { Style = s };
            _styles.Add(key, e);
            return e;
        }

        public void Text(float x, float y, float w, float h, string text,
                                int size, uint color, bool bold = false,
                                bool right = false, bool serif = false, float opacity = 1f,
                                bool center = false) {
            if (w <= 0 || h <= 0 || !_repaint || opacity <= 0f || string.IsNullOrEmpty(text)) return;
            // Translation comes before measuring, so caches are keyed by the translated text.
            text = Loc.T(text);
            int key;
            StyleEntry e = Style(size, bold, right, serif, center, out key);
            // Entries are shared across colours; textColor is rewritten only when the colour
            // differs from the last use.
            if (e.Color != color) { e.Style.normal.textColor = ColorOf(color); e.Color = color; }
            // Text colour lives in the style; GUI.color carries only the opacity, capped at 1.
            SetColor(1f, 1f, 1f, Math.Min(1f, opacity));
            GUI.Label(Il2CppUtil.MakeRect(x, y, w, h), Fit(text, e.Style, key, w), e.Style);
        }

        public float TextWidth(string text, int size, bool bold = false, bool serif = false) {
            if (string.IsNullOrEmpty(text)) return 0;
            text = Loc.T(text);
            int key;
            StyleEntry e = Style(size, bold, false, serif, false, out key);
            float width;
            if (_widths.TryGetValue((text, key), out width)) return width;
            _content.text = text;
            width = e.Style.CalcSize(_content).x;
            // Emptied whole when full, as with the fitted cache.
            if (_widths.Count >= TextCacheLimit) _widths.Clear();
            _widths[(text, key)] = width;
            return width;
        }

        string Fit(string text, GUIStyle style, int key, float width) {
            // Keyed with the width in quarter pixels, so each distinct fit is computed once.
            var probeKey = (text, key, (int)(width * 4f));
            string hit;
            if (_fitted.TryGetValue(probeKey, out hit)) return hit;
            string result = FitUncached(text, style, width);
            if (_fitted.Count >= TextCacheLimit) _fitted.Clear();
            _fitted[probeKey] = result;
            return result;
        }

        string FitUncached(string text, GUIStyle style, float width) {
            _content.text = text;
            // Text that fits is returned unchanged, with no ellipsis.
            if (style.CalcSize(_content).x <= width) return text;
            // Truncate on grapheme boundaries, so a base character is never cut from its
            // combining marks; the longest prefix that fits with the ellipsis is found by
            // binary search.
            var unit = StringInfo.ParseCombiningCharacters(text);
            // lo is the number of whole text elements kept; 0 leaves the ellipsis alone.
            int lo = 0, hi = unit.Length;
            while (lo < hi) {
                // Rounding mid up lets the loop end when hi is lo + 1.
                int mid = (lo + hi + 1) / 2;
                // unit[mid] is where element mid starts, so the prefix holds exactly mid elements.
                _content.text = text.Substring(0, mid < unit.Length ? unit[mid] : text.Length) + "…";
                if (style.CalcSize(_content).x <= width) lo = mid; else hi = mid - 1;
            }
            // If even the bare ellipsis is too wide, it is still returned and the style clips it.
            return text.Substring(0, lo < unit.Length ? unit[lo] : text.Length) + "…";
        }
    }
}
