/*
 * Keeps a rolling history of the last 512 frames, each with a guard stage and the shield/parry
 * results of up to eight attackers, so a hit that arrives late can be judged against the frame it
 * happened on. The caller opens each frame with BeginFrame and then files candidates with
 * AddCandidate, which attach to the most recently begun frame. Frame records point into a separate
 * candidate ring through a running sequence number. Get, TryStage and BestSince walk back from the
 * newest frame and treat overwritten candidates as missing. Frame numbers must rise; a lower one
 * wipes the history.
 */
namespace AILimitCoop.Net
{
    /// <summary>
    /// Ring buffer of recent frames with their guard stage and the shield/parry
    /// candidates evaluated on each, so a late hit can be judged at its own frame.
    /// </summary>
    public sealed class DefenseTimeline
    {
        public const int FrameCapacity = 512;
        public const int CandidateCapacity = 4096;
        /// <summary>
        /// 512 frames times 8 candidates is 4096, so at the per-frame limit the candidate ring
        /// holds exactly one frame ring's worth.
        /// </summary>
        public const int MaxCandidatesPerFrame = 8;

        public enum Lookup : byte { FrameMissing, NoGuard, Recorded, AttackerMissing }

        struct Candidate { public int InstanceId; public bool Shield; public byte ParryHurtbox; }
        /// <summary>
        /// First is the candidate sequence number when the frame began, and Count is how many
        /// candidates follow it; they sit at (First + i) % CandidateCapacity.
        /// </summary>
        struct FrameRecord { public int Frame; public float Time; public byte Stage; public long First; public int Count; }

        readonly FrameRecord[] _frames = new FrameRecord[FrameCapacity];
        readonly Candidate[] _candidates = new Candidate[CandidateCapacity];
        /// <summary>
        /// _current is the slot AddCandidate writes to, and it stays -1 until a frame is begun.
        /// </summary>
        int _frameNext, _frameCount, _current = -1;
        long _candidateSeq;

        public int FramesRecorded { get { return _frameCount; } }
        public int GuardedFrames { get; private set; }
        public int CandidateEvaluations { get; private set; }

        /// <summary>
        /// Only positions are reset; GuardedFrames and CandidateEvaluations keep counting, and old
        /// slots become unreachable because _frameCount is 0.
        /// </summary>
        public void Clear() { _frameNext = _frameCount = 0; _candidateSeq = 0; _current = -1; }

        public void BeginFrame(int frame, float time, byte stage)
        {
            if (_frameCount > 0)
            {
                int last = (_frameNext - 1 + FrameCapacity) % FrameCapacity;
                // Beginning the same frame again rewrites its record with Count 0 and a fresh
                // First, orphaning candidates filed earlier for it, and GuardedFrames is not
                // counted twice.
                if (_frames[last].Frame == frame)
                {
                    _frames[last] = new FrameRecord { Frame = frame, Time = time, Stage = stage, First = _candidateSeq };
                    _current = last;
                    return;
                }
                // Find stops at the first older frame number, so frames must stay ascending; a
                // step backwards discards the history instead.
                if (frame < _frames[last].Frame) Clear();
            }
            _current = _frameNext;
            _frames[_frameNext] = new FrameRecord { Frame = frame, Time = time, Stage = stage, First = _candidateSeq };
            _frameNext = (_frameNext + 1) % FrameCapacity;
            if (_frameCount < FrameCapacity) _frameCount++;
            if (DefensePolicy.Guarding(stage)) GuardedFrames++;
        }

        public bool AddCandidate(int instanceId, bool shield, byte parryHurtbox)
        {
            // Returns false before any frame is begun or once the frame holds 8 candidates;
            // further attackers on that frame are not recorded.
            if (_current < 0 || _frames[_current].Count >= MaxCandidatesPerFrame) return false;
            _candidates[_candidateSeq % CandidateCapacity] = new Candidate { InstanceId = instanceId, Shield = shield, ParryHurtbox = parryHurtbox };
            _candidateSeq++;
            _frames[_current].Count++;
            CandidateEvaluations++;
            return true;
        }

        public bool TryStage(int frame, out byte stage)
        {
            stage = 0;
            int index;
            if (!Find(frame, out index)) return false;
            stage = _frames[index].Stage;
            return true;
        }

        public Lookup Get(int frame, int instanceId, out DefenseChecks checks, out byte stage)
        {
            checks = new DefenseChecks { ParryHurtbox = 255 };
            stage = 0;
            int index;
            if (!Find(frame, out index)) return Lookup.FrameMissing;
            var record = _frames[index];
            stage = record.Stage;
            if (!DefensePolicy.Guarding(stage)) return Lookup.NoGuard;
            // Slot First is overwritten once the sequence passes First + 4096, which orphaned
            // candidates from re-begun frames can hasten. Example: First 100 and _candidateSeq
            // 4197 give 100 < 101, so the frame counts as missing.
            if (record.First < _candidateSeq - CandidateCapacity) return Lookup.FrameMissing;
            // The first candidate for this attacker wins; AddCandidate does not deduplicate ids.
            for (int i = 0; i < record.Count; i++)
            {
                var c = _candidates[(record.First + i) % CandidateCapacity];
                if (c.InstanceId != instanceId) continue;
                checks.Shield = c.Shield;
                // A ParryHurtbox of 255 marks a candidate without a parry.
                checks.Parry = c.ParryHurtbox != 255;
                checks.ParryHurtbox = c.ParryHurtbox;
                return Lookup.Recorded;
            }
            return Lookup.AttackerMissing;
        }

        /// <summary>
        /// Merges guarded frames from newest back to the first one older than since: Shield is set
        /// if any match had it, and Parry takes the newest matching parry's hurtbox. Returns true
        /// if the attacker appears at all, even with neither check set.
        /// </summary>
        public bool BestSince(float since, int instanceId, out DefenseChecks checks)
        {
            checks = new DefenseChecks { ParryHurtbox = 255 };
            bool found = false;
            for (int back = 1; back <= _frameCount; back++)
            {
                var record = _frames[(_frameNext - back + FrameCapacity) % FrameCapacity];
                if (record.Time < since) break;
                if (!DefensePolicy.Guarding(record.Stage) || record.First < _candidateSeq - CandidateCapacity) continue;
                for (int i = 0; i < record.Count; i++)
                {
                    var c = _candidates[(record.First + i) % CandidateCapacity];
                    if (c.InstanceId != instanceId) continue;
                    found = true;
                    if (c.ParryHurtbox != 255 && !checks.Parry) { checks.Parry = true; checks.ParryHurtbox = c.ParryHurtbox; }
                    if (c.Shield) checks.Shield = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Ascending frame numbers let the walk stop once it passes below the target, so a skipped
        /// frame number is reported missing early.
        /// </summary>
        bool Find(int frame, out int index)
        {
            index = -1;
            for (int back = 1; back <= _frameCount; back++)
            {
                int i = (_frameNext - back + FrameCapacity) % FrameCapacity;
                int f = _frames[i].Frame;
                if (f == frame) { index = i; return true; }
                if (f < frame) return false;
            }
            return false;
        }

        public string Diagnostics
        {
            get { return $"frames={_frameCount} guarded={GuardedFrames} evaluations={CandidateEvaluations}"; }
        }
    }
}
