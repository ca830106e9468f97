namespace AILimitCoop.UI
{
    // Turns a held direction into steps: one immediately, nothing during the
    // delay, then one every interval while held. Releasing re-arms the delay, so
    // pressing again later steps once rather than running on an old schedule.
    public sealed class PadRepeat
    {
        /// <summary>
        /// Seconds, in the same clock as `now`.
        /// </summary>
        public float Delay = 0.38f;
        public float Interval = 0.11f;
        private int _dx, _dy;
        private float _next;

        public (int dx, int dy) Step(int dx, int dy, float now)
        {
            if (dx == 0 && dy == 0)
            {
                _dx = _dy = 0;
                return (0, 0);
            }
            // Any change of direction, diagonals included, counts as a fresh press and restarts
            // the delay.
            if (dx != _dx || dy != _dy)
            {
                _dx = dx;
                _dy = dy;
                _next = now + Delay;
                return (dx, dy);
            }
            if (now < _next)
            {
                return (0, 0);
            }
            // Scheduled from now, not from _next, so a slow frame never produces a burst of
            // catch-up steps.
            _next = now + Interval;
            return (dx, dy);
        }
    }

    // Reports a hold once, after `Seconds` of continuous contact. Any release
    // re-arms it.
    public sealed class PadHold
    {
        public float Seconds = 0.5f;
        public const float MapTapSeconds = 0.45f;
        /// <summary>
        /// -1 marks not held, so `now` must never be negative.
        /// </summary>
        private float _since = -1f;
        private bool _fired;

        // True on the frame the hold completes; after that it stays silent
        // until the control is released.
        public bool Update(bool down, float now)
        {
            if (!down)
            {
                _since = -1f;
                _fired = false;
                return false;
            }
            if (_since < 0f)
            {
                _since = now;
            }
            if (_fired || now - _since < Seconds)
            {
                return false;
            }
            _fired = true;
            return true;
        }
    }
}
