using System;
using System.Collections.Generic;

namespace AILimitCoop.UI
{
    // Focus navigation for gamepad / keyboard in coop menus.
    //
    // A menu is immediate-mode: every frame the renderer re-draws, and `Begin`
    // resets the list of buildable targets. Focus is remembered as an exact rect,
    // so it survives those resets. When a menu moves or disappears, the focus is
    // re-matched or re-snapped only at `End`.
    public sealed class PadNavigation
    {
        /// <summary>
        /// A control is identified only by its rect, so two controls drawn at the same place within
        /// half a unit count as one target.
        /// </summary>
        public readonly struct Target
        {
            public readonly float X, Y, W, H;
            public readonly bool Enabled;
            public readonly string Label;

            public Target(float x, float y, float w, float h, bool enabled, string label)
            { X = x; Y = y; W = w; H = h; Enabled = enabled; Label = label ?? ""; }

            public float CenterX { get { return X + W / 2f; } }
            public float CenterY { get { return Y + H / 2f; } }

            public bool Same(float x, float y, float w, float h)
            {
                // All four edges must agree within 0.5, so small float drift between frames still
                // matches while neighbouring controls do not.
                return Math.Abs(X - x) < 0.5f && Math.Abs(Y - y) < 0.5f &&
                       Math.Abs(W - w) < 0.5f && Math.Abs(H - h) < 0.5f;
            }
        }

        /// <summary>
        /// The two lists are swapped at End rather than reallocated, so a frame creates no new
        /// list.
        /// </summary>
        private List<Target> _building = new List<Target>();
        private List<Target> _shown = new List<Target>();
        private Target? _focus;
        /// <summary>
        /// Index in _shown where page content begins; targets before it are passed over by
        /// Default's first pass.
        /// </summary>
        private int _pageStart;
        private int _buildingPageStart;

        // The selected control. `Shown` is rebuilt only at `End`; between
        // `Begin` and `End` of a frame it is the previous frame's layout, which
        // is what focus must be resolved against.
        public bool HasFocus { get { return _focus.HasValue; } }
        public Target? Focus { get { return _focus; } }
        public IReadOnlyList<Target> Shown { get { return _shown; } }

        // The target to fire when its control next checks `TakeActivation`.
        private Target? _pending;

        // Default focus first prefers page content. Generic labels stay last in
        // case they are the only target, so modal panels still do not open empty.
        public string[] SkipForDefault = { "CLOSE", "BACK" };
        private bool _wantDefault;
        public void Begin()
        {
            _building.Clear();
            _buildingPageStart = 0;
        }
        public void MarkPage()
        {
            _buildingPageStart = _building.Count;
        }
        public void Add(float x, float y, float w, float h, bool enabled, string label)
        {
            _building.Add(new Target(x, y, w, h, enabled, label));
        }
        public void End()
        {
            List<Target> swap = _building;
            _building = _shown;
            _shown = swap;
            _pageStart = _buildingPageStart;

            // A pending default request wins over the old focus, and no resnap follows it.
            if (_wantDefault)
            {
                _wantDefault = false;
                _focus = Default();
                return;
            }
            if (_focus.HasValue)
            {
                // Keeps an exact match, else the nearest enabled control, else Default; focus
                // becomes null when nothing is enabled.
                _focus = Resnap(_focus.Value);
            }
        }
        // An explicitly chosen target, not a nearest guess.
        public void FocusOn(float x, float y, float w, float h)
        {
            _focus = new Target(x, y, w, h, true, "");
            _wantDefault = false;
            _pending = null;
        }
        public void Reset()
        {
            // Dropping the pending target too stops a queued activation from firing after the
            // reset.
            _pending = _focus = null;
            _wantDefault = false;
        }
        /// <summary>
        /// Takes effect at the next End, against that frame's layout.
        /// </summary>
        public void FocusDefaultNext() { _wantDefault = true; _pending = null; }
        // True when there is now a focus. A first call with none focuses the
        // default and reports false, since there is nothing to Activate yet.
        public bool EnsureFocus()
        {
            if (_focus.HasValue) return true;
            _focus = Default();
            return false;
        }
        public bool IsFocused(float x, float y, float w, float h)
        {
            return _focus.HasValue && _focus.Value.Same(x, y, w, h);
        }
        public bool Move(int dx, int dy)
        {
            // With no focus, the first press only picks the default and does not move; the result
            // says whether a focus now exists.
            if (!EnsureFocus())
            {
                return _focus.HasValue;
            }
            Target cur = _focus.Value;

            Target? best = null;
            float bestScore = float.MaxValue;
            foreach (Target t in _shown)
            {
                if (!t.Enabled || t.Same(cur.X, cur.Y, cur.W, cur.H))
                {
                    continue;
                }
                float ex = t.CenterX - cur.CenterX;
                float ey = t.CenterY - cur.CenterY;
                // Projection onto the direction; targets less than one unit ahead, level or
                // behind, are never chosen.
                float ahead = ex * dx + ey * dy;
                if (ahead <= 1f)
                {
                    continue;
                }

                // Extent is measured on the axis the move is about, so walking
                // along a column does not drift onto a neighbouring one.
                float side;
                float across;
                if (dx != 0)
                {
                    // side is the gap across the move axis and across the gap along it;
                    // overlapping edges give 0.
                    side = Math.Max(0f, Math.Max(t.Y - (cur.Y + cur.H), cur.Y - (t.Y + t.H)));
                    across = Math.Max(0f, Math.Max(t.X - (cur.X + cur.W), cur.X - (t.X + t.W)));
                }
                else
                {
                    side = Math.Max(0f, Math.Max(t.X - (cur.X + cur.W), cur.X - (t.X + t.W)));
                    across = Math.Max(0f, Math.Max(t.Y - (cur.Y + cur.H), cur.Y - (t.Y + t.H)));
                }
                // A control off the axis is always ranked behind one on it.
                float score = (side > 0f ? 100000f : 0f) + across + ahead * 0.1f + side * 3f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = t;
                }
            }
            if (!best.HasValue)
            {
                // No candidate: focus stays where it was.
                return false;
            }
            _focus = best;
            return true;
        }

        // Queue the focused target, to be fired by `TakeActivation` when its
        // control is next drawn.
        public void Activate()
        {
            if (!EnsureFocus())
            {
                return;
            }
            // A disabled target never queues an activation, for example an exact match that Resnap
            // kept while disabled.
            if (_focus.HasValue && _focus.Value.Enabled)
            {
                _pending = _focus;
            }
        }
        /// <summary>
        /// Fires once, for the first control drawn with the pending rect; until then the target
        /// waits across frames.
        /// </summary>
        public bool TakeActivation(float x, float y, float w, float h)
        {
            if (!_pending.HasValue || !_pending.Value.Same(x, y, w, h))
            {
                return false;
            }
            _pending = null;
            return true;
        }

        private Target? Default()
        {
            // Passes: page content without skipped labels, then any non-skipped target, then any
            // enabled one. Labels must match exactly, case included.
            for (int i = _pageStart; i < _shown.Count; i++)
            {
                if (_shown[i].Enabled && Array.IndexOf(SkipForDefault, _shown[i].Label) < 0)
                {
                    return _shown[i];
                }
            }
            foreach (Target t in _shown)
            {
                if (t.Enabled && Array.IndexOf(SkipForDefault, t.Label) < 0)
                {
                    return t;
                }
            }
            foreach (Target t in _shown)
            {
                if (t.Enabled)
                {
                    return t;
                }
            }
            return null;
        }
        private Target? Resnap(Target old)
        {
            Target? best = null;
            float bestDist = float.MaxValue;
            foreach (Target t in _shown)
            {
                // The exact match is checked before Enabled, so a focused control that becomes
                // disabled keeps focus.
                if (t.Same(old.X, old.Y, old.W, old.H))
                {
                    return t;
                }
                if (!t.Enabled)
                {
                    continue;
                }
                float ex = t.CenterX - old.CenterX;
                float ey = t.CenterY - old.CenterY;
                // Squared distance is enough to compare, so no square root is taken.
                float dist = ex * ex + ey * ey;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = t;
                }
            }
            return best ?? Default();
        }
    }
}
