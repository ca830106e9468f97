using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace AILimitCoop.Net
{
    public static class JoinCode
    {
        /// <summary>
        /// I, L, O, S, 0, 1 and 5 are absent, so input containing them normalizes to null. 29
        /// symbols over 5 places gives 20,511,149 codes.
        /// </summary>
        public const string Alphabet = "ABCDEFGHJKMNPQRTUVWXYZ2346789";
        public const int Length = 5;

        /// <summary>
        /// Spaces and hyphens are dropped and case is folded. Example: "ab-cd e" gives "ABCDE". Any
        /// other character, fewer than 5 kept, or more than 5 kept gives null.
        /// </summary>
        public static string Normalize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var sb = new StringBuilder(Length);
            foreach (var raw in text)
            {
                if (raw == ' ' || raw == '-') continue;
                var upper = char.ToUpperInvariant(raw);
                if (Alphabet.IndexOf(upper) < 0 || sb.Length >= Length) return null;
                sb.Append(upper);
            }
            return sb.Length == Length ? sb.ToString() : null;
        }

        public static string New()
        {
            var c = new char[Length];
            for (var i = 0; i < c.Length; i++)
                c[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
            return new string(c);
        }
    }
    // This file's copies of classes that are built from their own files (HitTimeline, IncrementalRefresh,
    // InvincibilityRule, LiftRequestPolicy, FinalAttackInfoData, AnimWire) or from Messages.cs (HelloMsg,
    // PeerInfo, WelcomeMsg) stay out of the build: GRAB_BAG_COPIES is never defined.
#if GRAB_BAG_COPIES

    public sealed class HitTimeline<T>
    {
        public const int Capacity = 256;
        public const float MaxLeadSeconds = 0.600f;
        public const float GraceSeconds = 0.250f;
        public const float NoClockWaitSeconds = 0.25f;

        public int OnTime, Late, Duplicates;
        public readonly int[] Fallbacks = new int[Enum.GetValues(typeof(FallbackReason)).Length];
        public readonly int[] Cancels = new int[Enum.GetValues(typeof(CancelReason)).Length];
        readonly List<Entry> _pending = new List<Entry>();
        readonly HitOutcomeBook _seen = new HitOutcomeBook(4096);
        public int Count => _pending.Count;
        public float MaxHeld, MaxLateFrames, WorstLeadAtReceipt, WorstLeadAtResolution;
        public IReadOnlyList<Entry> Entries => _pending;
        public bool Contains(byte simulator, uint hitId) => _seen.Contains(simulator, hitId);

        /// <summary>
        /// Example: received 10.0, impact 10.5, replica clock 10.2 gives a lead of 0.3 and a
        /// deadline of 10.55. Clock 9.0 clamps to 0.6, giving 10.85. A clock past impact clamps to
        /// 0, giving 10.25. No clock also gives 10.25.
        /// </summary>
        public static float DeadlineFor(float receivedAt, float impactTime, float clock)
        {
            if (!float.IsFinite(clock)) return receivedAt + NoClockWaitSeconds;
            // A future sender timestamp proves nothing about this receiver. Hold from arrival alone.
            return receivedAt + Math.Clamp(impactTime - clock, 0f, MaxLeadSeconds) + GraceSeconds;
        }

        /// <summary>
        /// Returns null for a repeated (simulator, hitId) pair. A hit without an impact time gets a
        /// deadline equal to now, so the first Tick that reaches it times out. LeadAtReceipt is
        /// positive when the clock has already passed the impact.
        /// </summary>
        public Entry Enqueue(GhostHitMsg hit, T context, float now, int frame, float clock, out bool overflow)
        {
            overflow = false;
            if (!_seen.Accept(hit.SimulatorPeerId, hit.HitId))
            {
                Duplicates++;
                return null;
            }
            var entry = new Entry
            {
                Hit = hit, Context = context, ReceivedAt = now, ReceivedFrame = frame,
                Deadline = hit.HasImpactTime ? DeadlineFor(now, hit.ImpactTime, clock) : now,
                LeadAtReceipt = hit.HasImpactTime && float.IsFinite(clock) ? clock - hit.ImpactTime : float.NaN,
            };
            // At capacity the entry comes back with overflow set but is not held. Its id was
            // already accepted above, so a resend of the same hit counts as a duplicate rather
            // than being queued.
            if (_pending.Count >= Capacity) { overflow = true; return entry; }
            _pending.Add(entry);
            return entry;
        }

        public HitResolution Immediate(Entry entry, int frame, float now, FallbackReason reason)
        {
            var r = new HitResolution
            {
                Outcome = HitOutcome.Fallback,
                Fallback = reason,
                DecidingFrame = frame,
                CurrentFrame = frame,
                Held = Math.Max(0f, now - entry.ReceivedAt),
                LeadAtReceipt = entry.LeadAtReceipt,
                LeadAtResolution = float.NaN,
            };
            Tally(r);
            return r;
        }

        public void Tick(int frame, float now, Func<Entry, CancelReason> validate,
            Func<Entry, PresentationView> view, Action<Entry, HitResolution> resolve, Action<Entry> release)
        {
            // The index advances only when an entry stays, because RemoveAt shifts the next entry
            // into slot i.
            for (var i = 0; i < _pending.Count;)
            {
                var entry = _pending[i];
                if (!Decide(entry, frame, now, validate, view, out var r)) { i++; continue; }
                // The entry is removed and tallied before resolve runs, so an exception from
                // resolve cannot leave it queued. The finally block still releases it.
                _pending.RemoveAt(i);
                Tally(r);
                try { if (r.Outcome != HitOutcome.Cancelled) resolve(entry, r); }
                finally { if (release != null) release(entry); }
            }
        }

        /// <summary>
        /// Validation runs first, so a cancel always outranks any fallback. The result is false
        /// only when the hit should keep waiting.
        /// </summary>
        static bool Decide(Entry entry, int frame, float now, Func<Entry, CancelReason> validate,
            Func<Entry, PresentationView> view, out HitResolution r)
        {
            r = new HitResolution
            {
                CurrentFrame = frame,
                DecidingFrame = frame,
                Held = Math.Max(0f, now - entry.ReceivedAt),
                LeadAtReceipt = entry.LeadAtReceipt,
                LeadAtResolution = float.NaN
            };

            var cancel = validate(entry);
            if (cancel != CancelReason.None)
            {
                r.Outcome = HitOutcome.Cancelled;
                r.Cancel = cancel;
                return true;
            }
            // None of the four exceptions can deliberately delay correctness: these facts are
            // absent or already false, not merely late.
            if (!entry.Hit.HasImpactTime) return Fall(ref r, FallbackReason.NoImpactTime);
            var v = view(entry);
            if (!v.HasReplica) return Fall(ref r, FallbackReason.NoReplica);
            if (!v.TimelineMatches) return Fall(ref r, FallbackReason.TimelineChanged);
            if (float.IsFinite(v.Clock))
                r.LeadAtResolution = v.Clock - entry.Hit.ImpactTime;
            if (v.Crossing == PresentationHistory.Crossing.TooOld)
                return Fall(ref r, FallbackReason.HistoryExpired);
            if (v.Crossing == PresentationHistory.Crossing.Found)
            {
                // Wait only until that frame has actually been rendered. Interpolated times may lie
                // between frames, so presenting the outer side of a crossing is never later.
                var deciding = v.PresentedFrame + 1;
                if (frame < deciding) return false;
                r.DecidingFrame = deciding;
                r.Outcome = entry.ReceivedFrame > deciding ? HitOutcome.Late : HitOutcome.OnTime;
                return true;
            }
            // “Not yet” is valid only while its answer could still appear. With no replica clock the
            // absence proves nothing; use the same ceiling as an absent time rather than stranding it.
            return now >= entry.Deadline && Fall(ref r, FallbackReason.Timeout);
        }

        /// <summary>
        /// Always true, so a fallback can end a decision either through return or through the
        /// &amp;&amp; below.
        /// </summary>
        static bool Fall(ref HitResolution r, FallbackReason reason)
        {
            r.Outcome = HitOutcome.Fallback;
            r.Fallback = reason;
            r.DecidingFrame = r.CurrentFrame;
            return true;
        }

        /// <summary>
        /// Cancelled outcomes return before the maxima, so they never affect MaxHeld or the lead
        /// figures. WorstLeadAtReceipt starts at zero and keeps the minimum, so it only moves for
        /// negative leads. WorstLeadAtResolution keeps the signed value with the largest magnitude.
        /// </summary>
        void Tally(in HitResolution r)
        {
            switch (r.Outcome)
            {
                case HitOutcome.OnTime: OnTime++; break;
                case HitOutcome.Late: Late++; break;
                // Fallbacks and Cancels are sized by the enum's value count and indexed by the
                // value itself. Both enums must stay contiguous from zero.
                case HitOutcome.Fallback: Fallbacks[(int)r.Fallback]++; break;
                case HitOutcome.Cancelled: Cancels[(int)r.Cancel]++; return;
            }
            MaxHeld = Math.Max(MaxHeld, r.Held);
            if (r.UsesHistory) MaxLateFrames = Math.Max(MaxLateFrames, r.CurrentFrame - r.DecidingFrame);
            if (float.IsFinite(r.LeadAtReceipt)) WorstLeadAtReceipt = Math.Min(WorstLeadAtReceipt, r.LeadAtReceipt);
            if (float.IsFinite(r.LeadAtResolution) && Math.Abs(r.LeadAtResolution) > Math.Abs(WorstLeadAtResolution))
                WorstLeadAtResolution = r.LeadAtResolution;
        }

        public int FallbackTotal { get { var n = 0; foreach (var v in Fallbacks) n += v; return n; } }
        public int CancelTotal { get { var n = 0; foreach (var v in Cancels) n += v; return n; } }

        /// <summary>
        /// Forgets every seen id as well, so hits received earlier are accepted again afterwards.
        /// </summary>
        public void Clear(Action<Entry> release)
        {
            foreach (var e in _pending) if (release != null) release(e);
            _pending.Clear();
            _seen.Clear();
        }

        /// <summary>
        /// The walk runs backwards so RemoveAt never skips an entry. The returned list is therefore
        /// newest first, and each entry is already released when the caller gets it.
        /// </summary>
        public List<Entry> Forget(byte simulator, Action<Entry> release)
        {
            var drained = new List<Entry>();
            for (var i = _pending.Count - 1; i >= 0; i--)
            {
                if (_pending[i].Hit.SimulatorPeerId != simulator) continue;
                var e = _pending[i]; _pending.RemoveAt(i); drained.Add(e);
                if (release != null) release(e);
            }
            // A peer may rejoin with its sequence counter reset.
            _seen.Forget(simulator);
            return drained;
        }

        public string Diagnostics
        {
            get
            {
                var s = new StringBuilder();
                s.Append("pending=").Append(_pending.Count)
                    .Append(" onTime=").Append(OnTime)
                    .Append(" late=").Append(Late)
                    .Append(" fallback=").Append(FallbackTotal);
                for (var i = 1; i < Fallbacks.Length; i++)
                    if (Fallbacks[i] > 0) s.Append(' ').Append((FallbackReason)i).Append('=').Append(Fallbacks[i]);
                s.Append(" cancelled=").Append(CancelTotal);
                for (var i = 1; i < Cancels.Length; i++)
                    if (Cancels[i] > 0) s.Append(' ').Append((CancelReason)i).Append('=').Append(Cancels[i]);
                s.Append(" duplicates=").Append(Duplicates)
                    .Append(" maxHeld=").Append(MaxHeld.ToString("F3"))
                    .Append(" maxLateFrames=").Append(MaxLateFrames)
                    .Append(" worstLeadAtReceipt=").Append(WorstLeadAtReceipt.ToString("F3"))
                    .Append(" worstLeadAtResolution=").Append(WorstLeadAtResolution.ToString("F3"));
                return s.ToString();
            }
        }

        public sealed class Entry
        {
            public GhostHitMsg Hit;
            public T Context;
            public float ReceivedAt, Deadline, LeadAtReceipt;
            public int ReceivedFrame;
        }
    }

    // Scene discovery often sweeps a large registry that must not re-run every networked frame.
    public sealed class IncrementalRefresh<T> where T : class
    {
        /// <summary>
        /// Items keeps the last complete scan while the next one fills _pending. The two lists swap
        /// at the end, so a reference to Items held across that swap becomes the buffer that gets
        /// cleared.
        /// </summary>
        List<T> _items = new List<T>();
        List<T> _pending = new List<T>();
        int _index, _count;
        bool _scanning;
        float _nextScan;
        public IReadOnlyList<T> Items => _items;

        /// <summary>
        /// Each call reads at most 8 slots and stops once 2 ms have passed. A new scan starts 5 s
        /// after the previous one completes. Example: 4096 slots take at least 512 calls.
        /// </summary>
        public void Tick(float now, Func<int> count, Func<int, T> read)
        {
            if (!_scanning)
            {
                if (now < _nextScan) return;
                _nextScan = now + 5f;
                // The count is fixed for the whole scan, so slots added later wait for the next
                // scan. Null reads are skipped.
                _count = Math.Clamp(count(), 0, 4096);
                _index = 0; _pending.Clear(); _scanning = true;
            }
            var start = Stopwatch.GetTimestamp();
            for (var n = 0; _index < _count && n < 8; n++)
            {
                var v = read(_index++);
                if (v != null) _pending.Add(v);
                // Time is checked only after a read, so a single slow read can run past 2 ms.
                if ((Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency >= 0.002) break;
            }
            if (_index < _count) return;
            (_items, _pending) = (_pending, _items);
            _pending.Clear();
            _scanning = false;
            _nextScan = now + 5f;
        }

        public void Cancel(float now)
        {
            _scanning = false; _pending.Clear(); _nextScan = now + 5f;
        }

        public void Clear()
        {
            // Cancel(-5) sets the next scan time to 0, so the next Tick with a non-negative time
            // starts scanning at once.
            Cancel(-5); _items.Clear();
        }
    }

    // Auxiliary invincibility may suppress ordinary hurt, but never a machine's own real grace.
    public static class InvincibilityRule
    {
        /// <summary>
        /// True real invincibility always refuses. The auxiliary flag refuses only when
        /// skipInvincible is false.
        /// </summary>
        public static bool Refuses(bool realInvincible, bool invincible, bool skipInvincible)
            => realInvincible || (invincible && !skipInvincible);
    }
#endif
    // A bounded sequence per carrier hands the local base one kinematic height, not two different
    // horizontal centers forced through one platform height.
    public sealed class CarTrack
    {
        public const int Size = 96;
        public const float Step = 1f / 60f;
        public const float StillRange = .01f;
        readonly float[] _time = new float[Size];
        readonly float[] _y = new float[Size];
        int _start, _count;
        public int Count => _count;
        public float Newest => _count == 0 ? 0f : _y[At(_count - 1)];
        int At(int i) => (_start + i) % Size;

        /// <summary>
        /// A sample arriving less than Step after the one before the newest replaces the newest.
        /// Kept samples are therefore at least one step apart, and the 96 slots span about 1.6 s or
        /// more.
        /// </summary>
        public void Push(float now, float y)
        {
            if (!float.IsFinite(now) || !float.IsFinite(y)) return;
            if (_count > 0)
            {
                var last = At(_count - 1);
                // Time running backwards discards the whole history.
                if (now < _time[last]) _count = _start = 0;
                else if (_count > 1 && now - _time[At(_count - 2)] < Step)
                { _time[last] = now; _y[last] = y; return; }
            }
            if (_count == Size) { _start = (_start + 1) % Size; _count--; }
            var i = At(_count++);
            _time[i] = now;
            _y[i] = y;
        }

        /// <summary>Ordinary descent is not proof that the carrier has stopped.</summary>
        public bool Moving
        {
            get
            {
                if (_count < 2) return false;
                float lo = float.MaxValue, hi = float.MinValue;
                for (var i = 0; i < _count; i++)
                {
                    var v = _y[At(i)];
                    if (v < lo) lo = v;
                    if (v > hi) hi = v;
                }
                return hi - lo > StillRange;
            }
        }

        /// <summary>Use at least a tenth of a second to smooth per-frame host noise, otherwise the oldest sample.</summary>
        public float Speed
        {
            get
            {
                if (_count < 2) return 0f;
                var last = At(_count - 1);
                for (var i = _count - 2; i >= 0; i--)
                {
                    var old = At(i);
                    var dt = _time[last] - _time[old];
                    if (dt >= .1f || i == 0)
                        return dt > .0001f ? (_y[last] - _y[old]) / dt : 0f;
                }
                return 0f;
            }
        }

        /// <summary>
        /// Clamps at both ends: the newest height after the last sample, the oldest before the
        /// first, and 0 when empty. Example: (1.0, 2) and (1.1, 1) at t 1.05 give 1.5.
        /// </summary>
        public float HeightAt(float time)
        {
            if (_count == 0) return 0f;
            var last = At(_count - 1);
            if (time >= _time[last]) return _y[last];
            for (var i = _count - 2; i >= 0; i--)
            {
                var a = At(i);
                var b = At(i + 1);
                if (time < _time[a]) continue;
                var dt = _time[b] - _time[a];
                if (dt <= 1e-6f) return _y[b];
                return _y[a] + (_y[b] - _y[a]) * ((time - _time[a]) / dt);
            }
            return _y[At(0)];
        }

        /// <summary>How long ago the newest segment spanning that height passed it.</summary>
        public bool AgeAt(float y, float now, out float age)
        {
            age = 0f;
            for (var i = _count - 2; i >= 0; i--)
            {
                var a = At(i);
                var b = At(i + 1);
                var lo = Math.Min(_y[a], _y[b]);
                var hi = Math.Max(_y[a], _y[b]);
                if (hi - lo < 1e-5f || y < lo || y > hi) continue;
                // Example: y from 3 at t 2.0 to 1 at t 2.2, asked for 2, crosses at 2.1. With now
                // at 2.5 the age is 0.4.
                var time = _time[a] + (_time[b] - _time[a]) * ((y - _y[a]) / (_y[b] - _y[a]));
                age = now - time;
                return age >= 0f;
            }
            return false;
        }
    }

    // The actor owns its height; the driver and link may only retain a smoothed parent velocity and
    // its horizontal arrangement.  Once this follower leaves, it is ordinary vertical motion.
    public sealed class RideFollower
    {
        public const float MinExtra = -.05f, MaxExtra = .45f, MinSpeed = 1f, MeasureSeconds = .8f;
        public const float MeasureSettle = .25f, CreepPerSecond = .1f;
        public const float CreepWhenFalling = .01f;
        float _offset, _delay, _extra = .03f, _last, _measured;
        public bool Aboard { get; private set; }
        public float Behind => Math.Max(0f, _delay + _extra);

        public void Leave() => Aboard = false;
        /// <summary>
        /// Records the rider's height relative to the car and restarts the measuring window.
        /// </summary>
        public void Rest(float y, float carY, float delay)
        {
            _offset = y - carY;
            _delay = Math.Max(0f, delay);
            _measured = 0f;
            Aboard = true;
        }

        /// <summary>
        /// Shifts y by how far the car has moved since Behind seconds ago. Example: newest car
        /// height 10, height at that time 10.3, rider 12 gives 11.7. A rider not aboard, or fewer
        /// than two car samples, leaves y unchanged.
        /// </summary>
        public float Draw(float y, CarTrack car, float delay, float now)
        {
            if (!Aboard || car == null || car.Count < 2) return y;
            // The elapsed time is capped so a stall cannot move the estimate in one large jump.
            var used = Math.Clamp(now - _last, 0f, CreepPerSecond);
            _last = now;
            _delay = Math.Max(0f, delay);
            var v = car.Speed;
            if (Math.Abs(v) >= MinSpeed && car.AgeAt(y - _offset, now, out var lag))
            {
                var target = Math.Clamp(lag - _delay, MinExtra, MaxExtra);
                if (_measured < MeasureSeconds)
                {
                    // Only a fresh, vertical descent is evidence. Never adopt a speed measured while
                    // already grounded or still settling after contact; that would sink the rider.
                    _measured += used;
                    // During the first 0.8 s of measured time the estimate moves a fraction
                    // used/0.25 toward the target. Example: a 0.05 s frame closes 20% of the gap.
                    _extra += (target - _extra) * Math.Min(1f, used / MeasureSettle);
                }
                else
                {
                    // Learned contact is sticky: a noisy micro-upswing must not be rewarded with a
                    // faster convergence toward the longer downward-road estimate.
                    var converge = v < 0f ? CreepWhenFalling : CreepPerSecond;
                    // Afterwards the estimate falls by at most 0.1 per second and rises by 0.01
                    // per second while falling, or 0.1 otherwise. Example: over 0.05 s it rises at
                    // most 0.0005 while falling.
                    _extra += Math.Clamp(target - _extra, -.1f * used, converge * used);
                }
            }
            return y + car.Newest - car.HeightAt(now - Behind);
        }
    }
#if GRAB_BAG_COPIES
    // The local pose already stood where the controlled cabin was drawn. On release, its first
    // touch may therefore select and give velocity only; only a later “enter” starts a ride.
    static class LiftRequestPolicy
    {
        /// <summary>
        /// Rejects a busy lift, floors outside 1..floorCount, and the current floor as destination.
        /// Example: with 3 floors, floor 3 and up, the only allowed destination is floor 2.
        /// </summary>
        public static bool CanMove(
            bool working, int floor, int destination, int floorCount, bool activated,
            bool nearCarButton, bool up)
        {
            if (working || floor < 1 || floor > floorCount ||
                destination < 1 || destination > floorCount || destination == floor) return false;
            if (activated) return true;
            // Only confirms the next press on the supplied board. Any jump uses the hall panel.
            var adjacent = up ? (floor < floorCount ? floor + 1 : floor - 1) : (floor > 1 ? floor - 1 : floor + 1);
            return nearCarButton && destination == adjacent;
        }
    }

#endif

    // Shared world markers.
    public sealed class MarkerMsg
    {
        public int LevelId, InstanceId = -1;
        public MarkerKind Kind;
        public float X, Y, Z;
        public byte Sender;   // 0 shared host room; 1-15 that player's
        /// <summary>
        /// Spot markers may keep InstanceId -1, while enemy markers need an instance. Sender 0 to
        /// 15 fits the validation.
        /// </summary>
        public bool IsValid => LevelId > 0 && (Kind == MarkerKind.Spot ||
            (Kind == MarkerKind.Enemy && InstanceId >= 0)) && float.IsFinite(X) &&
            float.IsFinite(Y) && float.IsFinite(Z) && Sender < 16;

        public void Write(NetWriter w)
        {
            // Invalid markers are never written. Read does not consume the leading byte, so
            // everything after it must match Read field for field.
            if (!IsValid) throw new FormatException("Invalid marker");
            w.Byte(73); w.Int(LevelId); w.Byte((byte)Kind); w.Int(InstanceId);
            w.Float(X); w.Float(Y); w.Float(Z); w.Byte(Sender);
        }
        public static MarkerMsg Read(NetReader r)
        {
            var m = new MarkerMsg
            {
                LevelId = r.Int(), Kind = (MarkerKind)r.Byte(), InstanceId = r.Int(),
                X = r.Float(), Y = r.Float(), Z = r.Float(), Sender = r.Byte()
            };
            // Trailing bytes are rejected as well as invalid fields.
            if (!m.IsValid || r.Remaining != 0) throw new FormatException("Invalid marker");
            return m;
        }
    }
#if GRAB_BAG_COPIES

    // The attack data a hit needs so another machine can reproduce its effect.
    public struct FinalAttackInfoData
    {
        public float EnemyConfidenceValue, AttackerConfidenceFix, AttackOnShieldEnemyConfidenceValue;
        public int TotalHurt, AttackLevel;
        public float HitBackDistance, HitBackTime;
        public float IncreaseTenacityBreakValue, TenacityBreakTick;
        public float PoisonChangeValue, PunctureChangeValue, InfectChangeValue;
        public int AttackMaterial;
        public string SpecialAttackMaterial;
        public bool SpecialDamageConfidenceTip;
        public float PlayerAnimPauseTime, DmgPhysics, DmgElectric, DmgPsycho, DmgFire;
        public bool SpecialLightingTip;
        public int AttackInfoType;
        public bool IsNoCameraShake;
        public int SpecialEffectType;

        /// <summary>
        /// Covers only the float fields. Read does not call this, so a caller must.
        /// </summary>
        public bool IsFinite =>
            float.IsFinite(EnemyConfidenceValue) && float.IsFinite(AttackerConfidenceFix) &&
            float.IsFinite(AttackOnShieldEnemyConfidenceValue) &&
            float.IsFinite(HitBackDistance) && float.IsFinite(HitBackTime) &&
            float.IsFinite(IncreaseTenacityBreakValue) && float.IsFinite(TenacityBreakTick) &&
            float.IsFinite(PoisonChangeValue) && float.IsFinite(PunctureChangeValue) &&
            float.IsFinite(InfectChangeValue) && float.IsFinite(PlayerAnimPauseTime) &&
            float.IsFinite(DmgPhysics) && float.IsFinite(DmgElectric) &&
            float.IsFinite(DmgPsycho) && float.IsFinite(DmgFire);

        /// <summary>
        /// Field order must match Read exactly.
        /// </summary>
        public void Write(NetWriter w)
        {
            w.Float(EnemyConfidenceValue); w.Float(AttackerConfidenceFix);
            w.Float(AttackOnShieldEnemyConfidenceValue);
            w.Int(TotalHurt); w.Int(AttackLevel);
            w.Float(HitBackDistance); w.Float(HitBackTime);
            w.Float(IncreaseTenacityBreakValue); w.Float(TenacityBreakTick);
            w.Float(PoisonChangeValue); w.Float(PunctureChangeValue); w.Float(InfectChangeValue);
            w.Int(AttackMaterial); w.String(SpecialAttackMaterial);
            w.Bool(SpecialDamageConfidenceTip);
            w.Float(PlayerAnimPauseTime);
            w.Float(DmgPhysics); w.Float(DmgElectric); w.Float(DmgPsycho); w.Float(DmgFire);
            w.Bool(SpecialLightingTip); w.Int(AttackInfoType);
            w.Bool(IsNoCameraShake); w.Int(SpecialEffectType);
        }

        public static FinalAttackInfoData Read(NetReader r) => new FinalAttackInfoData
        {
            EnemyConfidenceValue = r.Float(), AttackerConfidenceFix = r.Float(),
            AttackOnShieldEnemyConfidenceValue = r.Float(),
            TotalHurt = r.Int(), AttackLevel = r.Int(),
            HitBackDistance = r.Float(), HitBackTime = r.Float(),
            IncreaseTenacityBreakValue = r.Float(), TenacityBreakTick = r.Float(),
            PoisonChangeValue = r.Float(), PunctureChangeValue = r.Float(),
            InfectChangeValue = r.Float(),
            AttackMaterial = r.Int(), SpecialAttackMaterial = r.String(),
            SpecialDamageConfidenceTip = r.Bool(),
            PlayerAnimPauseTime = r.Float(),
            DmgPhysics = r.Float(), DmgElectric = r.Float(), DmgPsycho = r.Float(), DmgFire = r.Float(),
            SpecialLightingTip = r.Bool(), AttackInfoType = r.Int(),
            IsNoCameraShake = r.Bool(), SpecialEffectType = r.Int()
        };
    }

    // Animator snapshots: layer states and animator parameters.
    public static class AnimWire
    {
        public const int MaxLayers = 6, MaxParams = 12;

        /// <summary>
        /// More than 6 layers are truncated silently. The reader must use the same withWeight.
        /// </summary>
        public static void WriteLayers(NetWriter w, AnimLayerState[] layers, int count, bool withWeight)
        {
            if (count > MaxLayers) count = MaxLayers;
            w.Byte((byte)count);
            for (var i = 0; i < count; i++)
            {
                w.Int(layers[i].Hash); w.Float(layers[i].NormalizedTime); w.Byte(layers[i].Generation);
                if (withWeight) w.Norm16(layers[i].Weight, 0f, 1f);
            }
        }

        /// <summary>
        /// The array must hold at least the count read, up to 6. Without weights every layer reads
        /// as weight 1.
        /// </summary>
        public static int ReadLayers(NetReader r, AnimLayerState[] layers, bool withWeight)
        {
            var n = r.Byte();
            if (n > MaxLayers) throw new FormatException("too many anim layers");
            for (var i = 0; i < n; i++)
            {
                layers[i].Hash = r.Int();
                layers[i].NormalizedTime = r.Float();
                layers[i].Generation = r.Byte();
                layers[i].Weight = withWeight ? r.Norm16(0f, 1f) : 1f;
            }
            return n;
        }

        public static void WriteParams(NetWriter w, AnimParam[] ps, int count)
        {
            if (count > MaxParams) count = MaxParams;
            w.Byte((byte)count);
            for (var i = 0; i < count; i++) { w.Int(ps[i].Hash); w.Float(ps[i].Value); }
        }

        const byte ParamsIndexed = 0, ParamsHashed = 1;
        public static int[] PlayerParamTable = Array.Empty<int>();

        /// <summary>
        /// Indexed layout: form byte, 16-bit mask, one half-precision value per set bit in table
        /// order, a count byte, then hash plus half value for the rest. Example: table [A,B,C] with
        /// params [C,A,X] gives mask 0b101, values A then C, and one hashed X. Unlike the hashed
        /// form, every value here loses float precision.
        /// </summary>
        public static void WritePlayerParams(NetWriter w, AnimParam[] ps, int count)
        {
            // Parameters missing from the shared table, or repeated, are sent with their full hash.
            if (count > MaxParams) count = MaxParams;
            var table = PlayerParamTable;
            // A table that is empty or does not fit the 16-bit mask keeps the always-valid hashed form.
            if (table.Length == 0 || table.Length > 16) { w.Byte(ParamsHashed); WriteParams(w, ps, count); return; }
            ushort mask = 0;
            var hashed = 0;
            var hashedCount = 0;
            for (var i = 0; i < count; i++)
            {
                var idx = Array.IndexOf(table, ps[i].Hash);
                // A repeated table hash falls through to the hashed list, so each mask bit carries
                // one value.
                if (idx >= 0 && (mask & (1 << idx)) == 0) mask |= (ushort)(1 << idx);
                else { hashed |= 1 << i; hashedCount++; }
            }
            w.Byte(ParamsIndexed); w.UShort(mask);
            for (var i = 0; i < table.Length; i++)
                if ((mask & (1 << i)) != 0)
                {
                    for (var j = 0; j < count; j++)
                        if ((hashed & (1 << j)) == 0 && ps[j].Hash == table[i]) { w.UShort(HalfBits(ps[j].Value)); break; }
                }
            w.Byte((byte)hashedCount);
            for (var i = 0; i < count; i++)
                if ((hashed & (1 << i)) != 0) { w.Int(ps[i].Hash); w.UShort(HalfBits(ps[i].Value)); }
        }

        public static int ReadPlayerParams(NetReader r, AnimParam[] ps)
        {
            var form = r.Byte();
            if (form == ParamsHashed) return ReadParams(r, ps);
            if (form != ParamsIndexed) throw new FormatException("unknown anim param form");
            var mask = r.UShort();
            var table = PlayerParamTable;
            var n = 0;
            // Bits are read in ascending order, as the writer emits them. Each index means the
            // same hash only if both sides hold the same table in the same order.
            for (var i = 0; i < 16; i++)
            {
                if ((mask & (1 << i)) == 0) continue;
                var v = FromHalfBits(r.UShort());
                // The value is read before the skip so the stream stays aligned for the following
                // fields.
                if (i >= table.Length) continue;   // sender had more floats: unknowable, drop
                if (n >= MaxParams) throw new FormatException("too many anim params");
                ps[n].Hash = table[i]; ps[n].Value = v; n++;
            }
            var h = r.Byte();
            for (var i = 0; i < h; i++)
            {
                var hash = r.Int(); var v = FromHalfBits(r.UShort());
                if (n >= MaxParams) throw new FormatException("too many anim params");
                ps[n].Hash = hash; ps[n].Value = v; n++;
            }
            return n;
        }

        /// <summary>
        /// NaN and infinities are sent as 0. A finite value beyond the half range becomes infinity
        /// bits, which FromHalfBits also turns into 0.
        /// </summary>
        public static ushort HalfBits(float v) => !float.IsFinite(v) ? (ushort)0
            : (ushort)BitConverter.HalfToInt16Bits((Half)v);
        public static float FromHalfBits(ushort bits)
        {
            var v = (float)BitConverter.Int16BitsToHalf((short)bits);
            return float.IsFinite(v) ? v : 0f;
        }

        public static int ReadParams(NetReader r, AnimParam[] ps)
        {
            var n = r.Byte();
            if (n > MaxParams) throw new FormatException("too many anim params");
            for (var i = 0; i < n; i++) { ps[i].Hash = r.Int(); ps[i].Value = r.Float(); }
            return n;
        }
    }

    public struct HelloMsg
    {
        public ushort Version;
        public string Name;
        public ulong SteamId;
        public string GameBuild;   // appended; empty from older clients

        public void Write(NetWriter w)
        {
            w.Byte(1);
            w.UShort(Version);
            w.String(Name);
            w.ULong(SteamId);
            w.String(GameBuild ?? "");
        }

        public static HelloMsg Read(NetReader r)
        {
            var m = new HelloMsg { Version = r.UShort(), Name = r.String(), SteamId = r.ULong() };
            // GameBuild is an optional trailing field, so a hello without it reads as empty.
            m.GameBuild = r.Remaining > 0 ? r.String() : "";   // tolerate hello-1
            return m;
        }
    }

    public struct PeerInfo
    {
        public byte PeerId;
        public string Name;
        public ulong SteamId;
        public uint Generation;

        /// <summary>
        /// Runs for new PeerInfo() only. default(PeerInfo) and array slots still carry generation
        /// 0, which the welcome reader rejects.
        /// </summary>
        public PeerInfo()
        {
            this = default;
            Generation = 1;
        }
    }

    public struct WelcomeMsg
    {
        public byte YourPeerId;
        public uint YourGeneration;
        public string HostName;
        public float EnemyHpPerExtraPlayer;
        public float BossHpPerExtraPlayer;
        public float BreakResistPerExtraPlayer;
        public bool PvpAllowed;
        public float PvpWeaponDamage, PvpSpellDamage;
        public List<PeerInfo> Peers;
        public string GameBuild;   // empty from older hosts

        /// <summary>
        /// As with PeerInfo, default(WelcomeMsg) skips this constructor, leaving generation 0 and
        /// zero PvP damage.
        /// </summary>
        public WelcomeMsg()
        {
            this = default;
            YourGeneration = 1;
            var damage = PvpRules.DamageFor(PvpDamagePreset.Standard);
            PvpWeaponDamage = damage.Weapons;
            PvpSpellDamage = damage.Spells;
        }

        public void Write(NetWriter w)
        {
            w.Byte(2);
            w.Byte(YourPeerId);
            w.UInt(YourGeneration);
            w.String(HostName);
            w.Float(EnemyHpPerExtraPlayer);
            w.Float(BossHpPerExtraPlayer);
            w.Float(BreakResistPerExtraPlayer);
            w.Bool(PvpAllowed);
            w.Float(PvpWeaponDamage); w.Float(PvpSpellDamage);
            // The byte count must match the loop below, and Read accepts only 1 to 15 entries.
            w.Byte((byte)(Peers?.Count ?? 0));
            if (Peers != null)
                foreach (var peer in Peers) { w.Byte(peer.PeerId); w.String(peer.Name); w.ULong(peer.SteamId); w.UInt(peer.Generation); }
            w.String(GameBuild ?? "");
            w.Bool(SyncWeakPoints);
        }

        public static WelcomeMsg Read(NetReader r)
        {
            var m = new WelcomeMsg
            {
                YourPeerId = r.Byte(),
                YourGeneration = r.UInt(),
                HostName = r.String(),
                EnemyHpPerExtraPlayer = r.Float(),
                BossHpPerExtraPlayer = r.Float(),
                BreakResistPerExtraPlayer = r.Float(),
                PvpAllowed = r.Bool(),
                PvpWeaponDamage = r.Float(),
                PvpSpellDamage = r.Float(),
                Peers = new List<PeerInfo>()
            };
            if (!CoopDifficulty.ValidHp(m.EnemyHpPerExtraPlayer) ||
                !CoopDifficulty.ValidHp(m.BossHpPerExtraPlayer) ||
                !CoopDifficulty.ValidBreak(m.BreakResistPerExtraPlayer)) throw new FormatException("Invalid difficulty setting");
            if (!PvpRules.ValidDamageScale(m.PvpWeaponDamage) || !PvpRules.ValidDamageScale(m.PvpSpellDamage)) throw new FormatException("Invalid PvP damage setting");
            var count = r.Byte();
            // The receiver's own id must be 1 to 15, and the roster must hold 1 to 15 entries.
            if (m.YourPeerId == 0 || m.YourPeerId >= 16 || m.YourGeneration == 0 || count < 1 || count >= 16) throw new FormatException("Invalid welcome membership");
            var seen = new HashSet<byte>();
            for (var i = 0; i < count; i++)
            {
                var peer = new PeerInfo { PeerId = r.Byte(), Name = r.String(), SteamId = r.ULong(), Generation = r.UInt() };
                // Roster ids must be unique, below 16, not the receiver's own, and have a nonzero
                // generation.
                if (peer.PeerId >= 16 || peer.PeerId == m.YourPeerId || peer.Generation == 0 || !seen.Add(peer.PeerId)) throw new FormatException("Invalid welcome peer");
                m.Peers.Add(peer);
            }
            // Id 0 must be in the roster.
            if (!seen.Contains(0)) throw new FormatException("Incomplete welcome roster");
            m.GameBuild = r.Remaining > 0 ? r.String() : "";
            // GameBuild and the flag are optional trailing fields in this order, so messages from
            // older hosts still parse.
            m.SyncWeakPoints = r.Remaining > 0 && r.Bool();
            // Any field appended after the flag makes this reader reject the message.
            if (r.Remaining != 0)
                throw new FormatException("Trailing bytes after the welcome");
            return m;
        }
        public bool SyncWeakPoints;
    }

#endif
}
