namespace AILimitCoop.Net;

// One record per (simulator, hitId), pruned against the scene frame they were
// queued on. Entries are dropped only when the client already has that
// simulator's post-impact state, or when the deadline means no replica will
// ever appear — never on a fixed frame delta, never by a ring overwriting an
// entry that has not yet resolved.
public sealed class HitTimeline<T>
{
    /// <summary>
    /// Held entries are capped at this many; Enqueue reports overflow instead of growing the list
    /// or evicting an older entry.
    /// </summary>
    public const int Capacity = 256;
    // Upper bound on how long an impact ahead of the local clock is held.
    // Still bounded so a rejected damage attempt cannot stall forever.
    public const float MaxLeadSeconds = 0.6f;
    // Additive safety on top of the lead bound above.
    public const float GraceSeconds = 0.25f;
    // A valid old clock must live at least as long as an expired one. Short
    // client stalls can preserve a past local clock and host simulator clock.
    public const float NoClockWaitSeconds = GraceSeconds;
    /// <summary>
    /// Running totals for Diagnostics; Clear and Forget leave them untouched, so they span
    /// restarts.
    /// </summary>
    public int OnTime, Late, Duplicates;
    /// <summary>
    /// Both arrays are indexed by the enum value, so each enum's values must run densely from zero.
    /// </summary>
    public readonly int[] Fallbacks = new int[Enum.GetValues(typeof(FallbackReason)).Length];
    public readonly int[] Cancels = new int[Enum.GetValues(typeof(CancelReason)).Length];
    public float MaxHeld, MaxLateFrames;
    /// <summary>
    /// These start at zero, so the receipt figure only moves below zero and the resolution figure
    /// keeps whichever sign had the larger magnitude.
    /// </summary>
    public float WorstLeadAtReceipt, WorstLeadAtResolution;

    public sealed class Entry
    {
        public GhostHitMsg Hit;
        public T Context;
        public float ReceivedAt;
        public int ReceivedFrame;
        public float Deadline;
        public float LeadAtReceipt;
    }

    readonly List<Entry> _pending = new();
    /// <summary>
    /// Duplicate filter keyed by (simulator, hitId); it remembers hits after they leave the pending
    /// list, so a resent hit is still refused.
    /// </summary>
    readonly HitOutcomeBook _seen = new(4096);

    public int Count => _pending.Count;
    public IReadOnlyList<Entry> Entries => _pending;
    public bool Contains(byte simulator, uint hitId) => _seen.Contains(simulator, hitId);

    public static float DeadlineFor(float receivedAt, float impactTime, float clock)
    {
        // Without a valid clock the lead is unknown, so the wait is only the grace period.
        if (!float.IsFinite(clock))
            return receivedAt + NoClockWaitSeconds;
        // The lead is from the peer's clock at its own send instant; arrival
        // time is unknown without one. The allowance already provides that
        // lower bound; the upper bound belongs to the common structural margin.
        return receivedAt + Math.Clamp(impactTime - clock, 0, MaxLeadSeconds) +
               GraceSeconds;
    }

    // `clock` is the scene clock for the same truth epoch when it is valid;
    // otherwise NaN and the entry waits for this epoch to estimate one before
    // falling back. `Deadline` is the one wall-clock safety net.
    public Entry Enqueue(GhostHitMsg hit, T context, float now, int frame, float clock,
        out bool overflow)
    {
        // A duplicate returns null; an overflowing entry is returned but never added, so the
        // caller must handle it itself.
        overflow = false;
        if (!_seen.Accept(hit.SimulatorPeerId, hit.HitId))
        {
            Duplicates++;
            return null;
        }
        // With no impact time the deadline is now, so Tick times it out on its first pass unless
        // it resolves first. Example: receivedAt 10.0, impact 10.9, clock 10.1 gives 10.0 +
        // min(0.8, 0.6) + 0.25 = 10.85.
        var e = new Entry
        {
            Hit = hit, Context = context, ReceivedAt = now, ReceivedFrame = frame,
            Deadline = hit.HasImpactTime ? DeadlineFor(now, hit.ImpactTime, clock) : now,
            LeadAtReceipt = hit.HasImpactTime && float.IsFinite(clock)
                ? clock - hit.ImpactTime : float.NaN,
        };
        // The hit is already recorded in the seen book, so a resend after overflow counts as a
        // duplicate.
        if (_pending.Count >= Capacity)
        {
            // A bound to keep a quiet but connected host stream from growing
            // forever; one frame does not fill it.
            overflow = true;
            return e;
        }
        _pending.Add(e);
        return e;
    }

    // The fallback for packets that can never gain an impact time: the old
    // path, on the frame the damage was queued on.
    public HitResolution Immediate(Entry entry, int frame, float now, FallbackReason reason)
    {
        // Held is clamped at zero in case now is earlier than the receive time.
        var r = new HitResolution
        {
            Outcome = HitOutcome.Fallback, Fallback = reason, DecidingFrame = frame,
            CurrentFrame = frame, Held = Math.Max(0, now - entry.ReceivedAt),
            LeadAtReceipt = entry.LeadAtReceipt, LeadAtResolution = float.NaN,
        };
        Tally(r);
        return r;
    }

    // One pass, every network frame, oldest entry first. `release` runs once
    // per entry that leaves the list, whether it resolved or was cancelled.
    public void Tick(int frame, float now, Func<Entry, CancelReason> validate,
        Func<Entry, PresentationView> view, Action<Entry, HitResolution> resolve,
        Action<Entry> release)
    {
        // The index advances only when an entry stays, because RemoveAt shifts the next entry into
        // slot i.
        for (var i = 0; i < _pending.Count;)
        {
            var entry = _pending[i];
            if (!Decide(entry, frame, now, validate, view, out var r))
            {
                i++;
                continue;
            }
            // The entry is removed and counted before the callbacks run, so a throwing resolve
            // cannot leave it to be decided twice.
            _pending.RemoveAt(i);
            Tally(r);
            try
            {
                if (r.Outcome != HitOutcome.Cancelled)
                    resolve(entry, r);
            }
            finally
            {
                // The finally block makes release run even when resolve throws.
                release?.Invoke(entry);
            }
        }
    }

    static bool Decide(Entry entry, int frame, float now, Func<Entry, CancelReason> validate,
        Func<Entry, PresentationView> view, out HitResolution r)
    {
        // DecidingFrame defaults to the current frame; only a Found crossing sets it to something
        // else.
        r = new HitResolution
        {
            CurrentFrame = frame, DecidingFrame = frame,
            Held = Math.Max(0, now - entry.ReceivedAt),
            LeadAtReceipt = entry.LeadAtReceipt, LeadAtResolution = float.NaN,
        };

        // These first: an entry carrying a stale crossing must be cancelled,
        // never classified by it.
        var reason = validate(entry);
        if (reason != CancelReason.None)
        {
            r.Outcome = HitOutcome.Cancelled;
            r.Cancel = reason;
            return true;
        }

        // With no impact time there is nothing to find in the history, so the view is never
        // consulted.
        if (!entry.Hit.HasImpactTime)
            return Fall(ref r, FallbackReason.NoImpactTime);

        var v = view(entry);
        if (!v.HasReplica)
            return Fall(ref r, FallbackReason.NoReplica);
        if (!v.TimelineMatches)
            return Fall(ref r, FallbackReason.TimelineChanged);

        // The resolution lead is recorded even when a fallback follows, so the TooOld and Timeout
        // paths still report it.
        if (float.IsFinite(v.Clock))
            r.LeadAtResolution = v.Clock - entry.Hit.ImpactTime;

        if (v.Crossing == PresentationHistory.Crossing.TooOld)
            return Fall(ref r, FallbackReason.HistoryExpired);

        if (v.Crossing == PresentationHistory.Crossing.Found)
        {
            // Hold until one full presentation frame is on the screen: the
            // crossing is between two states and neither is presentable.
            var deciding = v.PresentedFrame + 1;
            // Returning false keeps the entry pending, so it is checked again on the next Tick.
            if (frame < deciding)
                return false;
            r.DecidingFrame = deciding;
            // If the hit arrived after its deciding frame it is Late, otherwise OnTime. Example:
            // presented frame 100 makes frame 101 the deciding frame, and a hit received on frame
            // 103 is Late.
            r.Outcome = entry.ReceivedFrame > deciding ? HitOutcome.Late : HitOutcome.OnTime;
            return true;
        }

        // The deadline is checked only when no crossing was found, so a Found crossing waiting for
        // its frame never times out.
        if (now >= entry.Deadline)
            return Fall(ref r, FallbackReason.Timeout);
        return false;
    }

    static bool Fall(ref HitResolution r, FallbackReason reason)
    {
        r.Outcome = HitOutcome.Fallback;
        r.Fallback = reason;
        r.DecidingFrame = r.CurrentFrame;
        return true;
    }

    void Tally(in HitResolution r)
    {
        switch (r.Outcome)
        {
            case HitOutcome.OnTime: OnTime++; break;
            case HitOutcome.Late: Late++; break;
            case HitOutcome.Fallback: Fallbacks[(int)r.Fallback]++; break;
            // A cancel returns early so it affects none of the held, late-frame or lead
            // statistics.
            case HitOutcome.Cancelled: Cancels[(int)r.Cancel]++; return;
        }
        MaxHeld = Math.Max(MaxHeld, r.Held);
        if (r.UsesHistory)
            MaxLateFrames = Math.Max(MaxLateFrames, r.CurrentFrame - r.DecidingFrame);
        // Only entries the host timed and that this epoch's clock covered —
        // either a genuine miss, or a genuine ahead-of-its-time apply.
        if (float.IsFinite(r.LeadAtReceipt))
            WorstLeadAtReceipt = Math.Min(WorstLeadAtReceipt, r.LeadAtReceipt);
        if (float.IsFinite(r.LeadAtResolution) &&
            Math.Abs(r.LeadAtResolution) > Math.Abs(WorstLeadAtResolution))
            WorstLeadAtResolution = r.LeadAtResolution;
    }

    public int FallbackTotal { get { var n = 0; foreach (var v in Fallbacks) n += v; return n; } }
    public int CancelTotal { get { var n = 0; foreach (var v in Cancels) n += v; return n; } }

    // Restart or session end: every entry leaves the list through `release`,
    // whether it resolved or was cancelled.
    public void Clear(Action<Entry> release)
    {
        // Every entry gets release, and the seen book is cleared too, so hit ids can be accepted
        // again after a restart.
        for (var i = 0; i < _pending.Count; i++)
            release?.Invoke(_pending[i]);
        _pending.Clear();
        _seen.Clear();
    }

    // A peer left: none of its remaining hits may resolve, and its sequence
    // space starts over when it returns.
    public List<Entry> Forget(byte simulator, Action<Entry> release)
    {
        var removed = new List<Entry>();
        // Walking backwards keeps the indices still to be visited valid as entries are removed.
        for (var i = _pending.Count - 1; i >= 0; i--)
        {
            if (_pending[i].Hit.SimulatorPeerId != simulator)
                continue;
            var e = _pending[i];
            _pending.RemoveAt(i);
            removed.Add(e);
            release?.Invoke(e);
        }
        _seen.Forget(simulator);
        return removed;
    }

    public string Diagnostics
    {
        get
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("pending=").Append(_pending.Count).Append(" onTime=").Append(OnTime)
              .Append(" late=").Append(Late).Append(" fallback=").Append(FallbackTotal);
            // These loops start at 1, taking index 0 to be the None value, which is not listed.
            for (var i = 1; i < Fallbacks.Length; i++)
                if (Fallbacks[i] > 0)
                    sb.Append(' ').Append((FallbackReason)i).Append('=').Append(Fallbacks[i]);
            sb.Append(" cancelled=").Append(CancelTotal);
            for (var i = 1; i < Cancels.Length; i++)
                if (Cancels[i] > 0)
                    sb.Append(' ').Append((CancelReason)i).Append('=').Append(Cancels[i]);
            sb.Append(" duplicates=").Append(Duplicates).Append(" maxHeld=")
              .Append(MaxHeld.ToString("F3")).Append(" maxLateFrames=").Append(MaxLateFrames)
              .Append(" worstLeadAtReceipt=").Append(WorstLeadAtReceipt.ToString("F3"))
              .Append(" worstLeadAtResolution=").Append(WorstLeadAtResolution.ToString("F3"));
            return sb.ToString();
        }
    }
}
