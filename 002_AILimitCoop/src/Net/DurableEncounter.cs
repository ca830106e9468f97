/*
 * Holds the host's lasting per-boss encounter records, the messages that carry them, and the rules
 * for changing them. EncounterState is one boss's record: stage, attempt, cycle and revision
 * counters, and 16-bit peer masks (one bit per peer 0 to 15) for participants, watchers, ready,
 * votes and eligible, plus each participant's generation. EncounterBook keys states by level and
 * boss: Begin starts a cycle, Report applies a participant's EncounterReport, Admit and Remove
 * change membership, and Phase, SetVariant, Complete and Abort move the stage, each bumping
 * Revision through Touch. A receiver takes a snapshot only if Accept allows it, which refuses
 * regressions.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Durable host record for one authored boss encounter. It is separate from
    /// lifecycle so restart, eligibility, and reconnects never own boss state.
    /// </summary>
    public sealed class EncounterState
    {
        public int Level, Boss, Phase, Timeline;
        public ulong Epoch;
        /// <summary>
        /// Attempt and Revision start at 1 and skip 0 when they wrap, since Valid rejects 0.
        /// </summary>
        public uint Attempt = 1, Revision = 1, Cycle, Generation, Subscription;
        public EncounterStage Stage;
        public byte Variant;
        public ushort Participants, Watching, Ready, Votes, Eligible;
        /// <summary>
        /// Generation of each participant, indexed by peer 0 to 15; Begin and Remove set it to 0
        /// for peers that are not members.
        /// </summary>
        public readonly uint[] Generations = new uint[16];
        public bool Skip;

        public bool Terminal { get { return Stage == EncounterStage.Defeated || Stage == EncounterStage.Aborted; } }
        /// <summary>
        /// A monster report counts only for the current epoch and attempt; after an abort nothing
        /// is taken, and after defeat only the finishing death.
        /// </summary>
        public bool AcceptsMonster(ulong epoch, uint attempt, bool dead, bool finishingDeath)
        {
            return epoch == Epoch &&
                attempt == Attempt &&
                Stage != EncounterStage.Aborted &&
                (Stage != EncounterStage.Defeated || (dead && finishingDeath));
        }
        /// <summary>
        /// A new intro may start from None or Aborted; while in Intro it is accepted again only for
        /// the same timeline.
        /// </summary>
        public bool AcceptsIntro(int timeline) { return Stage == EncounterStage.None || Stage == EncounterStage.Aborted || (Stage == EncounterStage.Intro && Timeline == timeline); }
        /// <summary>
        /// Peers 16 and up map to no bit, so Contains fails on the mask before indexing
        /// Generations, which has only 16 slots.
        /// </summary>
        public static ushort Bit(byte peer) { return peer < 16 ? (ushort)(1 << peer) : (ushort)0; }
        /// <summary>
        /// Membership also needs the matching generation, so a report under an earlier generation
        /// of the same peer is refused.
        /// </summary>
        public bool Contains(byte peer, uint generation)
        {
            return (Participants & Bit(peer)) != 0 && Generations[peer] == generation;
        }

        public bool Valid
        {
            get
            {
                // Masks must nest: Watching, Ready and Eligible within Participants, Votes within
                // Watching, and no peer both Watching and Ready.
                return Level > 0 && Boss > 0 && Phase > 0 && Timeline >= 0 && Epoch != 0 &&
                    Attempt != 0 && Revision != 0 && (byte)Stage <= (byte)EncounterStage.Aborted &&
                    (Watching & ~Participants) == 0 && (Ready & ~Participants) == 0 &&
                    (Votes & ~Watching) == 0 && (Eligible & ~Participants) == 0 &&
                    (Watching & Ready) == 0;
            }
        }
        public EncounterState Copy()
        {
            var r = new EncounterState { Level = Level, Boss = Boss, Phase = Phase, Timeline = Timeline, Epoch = Epoch, Attempt = Attempt, Revision = Revision, Cycle = Cycle, Generation = Generation, Subscription = Subscription, Stage = Stage, Variant = Variant, Participants = Participants, Watching = Watching, Ready = Ready, Votes = Votes, Eligible = Eligible, Skip = Skip };
            // Generations is a readonly array created per instance, so its contents are copied
            // into the copy's own array rather than shared.
            Array.Copy(Generations, r.Generations, Generations.Length);
            return r;
        }
        public void Write(NetWriter w)
        {
            // Field order must match Read exactly; Read does not consume this leading type byte,
            // so the reader must already be past it.
            w.Byte((byte)NetMessageType.DurableEncounter); w.Int(Level); w.Int(Boss); w.Int(Phase); w.Int(Timeline);
            w.ULong(Epoch); w.UInt(Attempt); w.UInt(Revision); w.UInt(Cycle); w.UInt(Generation); w.UInt(Subscription);
            w.Byte((byte)Stage); w.Byte(Variant); w.UShort(Participants); w.UShort(Watching); w.UShort(Ready);
            w.UShort(Votes); w.UShort(Eligible); w.Bool(Skip);
            for (int i = 0; i < Generations.Length; i++) w.UInt(Generations[i]);
        }
        public static EncounterState Read(NetReader r)
        {
            var s = new EncounterState
            {
                Level = r.Int(), Boss = r.Int(), Phase = r.Int(), Timeline = r.Int(), Epoch = r.ULong(),
                Attempt = r.UInt(), Revision = r.UInt(), Cycle = r.UInt(), Generation = r.UInt(), Subscription = r.UInt(),
                Stage = (EncounterStage)r.Byte(), Variant = r.Byte(), Participants = r.UShort(), Watching = r.UShort(),
                Ready = r.UShort(), Votes = r.UShort(), Eligible = r.UShort(), Skip = r.Bool()
            };
            for (int i = 0; i < s.Generations.Length; i++) s.Generations[i] = r.UInt();
            // Trailing bytes or a broken invariant reject the whole snapshot.
            if (!s.Valid || r.Remaining != 0) throw new FormatException("Invalid encounter snapshot");
            return s;
        }
    }
    /// <summary>
    /// Remote participants report facts; the host owns all lifecycle advancement.
    /// </summary>
    public sealed class EncounterReport
    {
        public EncounterReportKind Kind;
        public int Level, Boss, Timeline;
        public ulong Epoch;
        public uint Attempt, Cycle, Generation, Subscription;
        /// <summary>
        /// Epoch, Attempt and Cycle are not checked here; EncounterBook.Report compares them with
        /// the stored state.
        /// </summary>
        public bool Valid { get { return (byte)Kind <= 4 && Level > 0 && Boss >= 0 && Timeline >= 0 && Generation != 0 && Subscription != 0; } }
        public void Write(NetWriter w)
        {
            w.Byte((byte)NetMessageType.EncounterReport); w.Byte((byte)Kind); w.Int(Level); w.Int(Boss);
            w.Int(Timeline); w.ULong(Epoch); w.UInt(Attempt); w.UInt(Cycle); w.UInt(Generation); w.UInt(Subscription);
        }
        public static EncounterReport Read(NetReader r)
        {
            var m = new EncounterReport { Kind = (EncounterReportKind)r.Byte(), Level = r.Int(), Boss = r.Int(), Timeline = r.Int(), Epoch = r.ULong(), Attempt = r.UInt(), Cycle = r.UInt(), Generation = r.UInt(), Subscription = r.UInt() };
            if (!m.Valid || r.Remaining != 0) throw new FormatException("Invalid encounter report");
            return m;
        }
    }
    /// <summary>
    /// Encounter states survive lifecycle resets.
    /// </summary>
    public sealed class EncounterBook
    {
        public ulong Epoch { get; private set; }
        readonly Dictionary<KeyValuePair<int, int>, EncounterState> _states = new Dictionary<KeyValuePair<int, int>, EncounterState>();

        public EncounterBook(ulong epoch) {
            if (epoch == 0) throw new ArgumentOutOfRangeException("epoch");
            Epoch = epoch;
        }
        public IEnumerable<EncounterState> States { get { return _states.Values; } }
        public EncounterState Get(int level, int boss)
        {
            EncounterState s;
            return _states.TryGetValue(new KeyValuePair<int, int>(level, boss), out s) ? s : null;
        }
        /// <summary>
        /// A new state gets the book's epoch with Attempt and Revision at 1; an existing one is
        /// returned unchanged even if phase differs.
        /// </summary>
        public EncounterState Ensure(int level, int boss, int phase)
        {
            EncounterState s;
            if (!_states.TryGetValue(new KeyValuePair<int, int>(level, boss), out s))
                _states[new KeyValuePair<int, int>(level, boss)] = s = new EncounterState { Level = level, Boss = boss, Phase = phase, Epoch = Epoch };
            return s;
        }
        public bool Begin(EncounterState s, int phase, int timeline, IReadOnlyDictionary<byte, uint> participants)
        {
            // A cycle cannot restart while Intro or Preparing is under way or after defeat; None,
            // Aborted, Combat and Transition allow a new one.
            if (s.Stage == EncounterStage.Defeated || s.Stage == EncounterStage.Intro || s.Stage == EncounterStage.Preparing) return false;
            // Restarting after an abort makes a new attempt, so reports tagged with the old
            // attempt stop matching; the increment skips 0.
            if (s.Stage == EncounterStage.Aborted) { if (++s.Attempt == 0) s.Attempt++; }
            // Cycle changes on every Begin, so reports from the previous cycle of the same attempt
            // are rejected by Report.
            s.Phase = phase; s.Timeline = timeline; s.Cycle++; s.Skip = false; s.Variant = 0;
            s.Stage = timeline > 0 ? EncounterStage.Intro : EncounterStage.Preparing;
            s.Participants = s.Watching = s.Ready = s.Votes = s.Eligible = 0;
            Array.Clear(s.Generations, 0, s.Generations.Length);
            foreach (var e in participants)
                if (e.Key < 16 && e.Value != 0) { s.Participants |= EncounterState.Bit(e.Key); s.Generations[e.Key] = e.Value; }
            Touch(s);
            return true;
        }
        public bool Report(EncounterState s, byte peer, EncounterReport m)
        {
            if (s == null || s.Terminal || m.Epoch != s.Epoch || m.Attempt != s.Attempt || m.Cycle != s.Cycle ||
                m.Level != s.Level || m.Boss != s.Boss || !s.Contains(peer, m.Generation)) return false;
            var bit = EncounterState.Bit(peer); bool changed = false;
            switch (m.Kind)
            {
                case EncounterReportKind.Watching:
                    // Watching is refused for a peer already ready or once Skip is set, which
                    // keeps Watching and Ready disjoint.
                    if (s.Stage != EncounterStage.Intro || m.Timeline != s.Timeline || (s.Ready & bit) != 0 || s.Skip) return false;
                    changed = (s.Watching & bit) == 0; s.Watching |= bit; break;
                case EncounterReportKind.Vote:
                    // Only a watching peer can vote, which keeps Votes within Watching.
                    if (s.Stage != EncounterStage.Intro || m.Timeline != s.Timeline || (s.Watching & bit) == 0) return false;
                    changed = (s.Votes & bit) == 0; s.Votes |= bit; break;
                case EncounterReportKind.Ready:
                    if (s.Stage != EncounterStage.Intro && s.Stage != EncounterStage.Preparing && s.Stage != EncounterStage.Combat) return false;
                    // Ready also marks the peer Eligible and withdraws its watching and vote.
                    changed = (s.Ready & bit) == 0; s.Ready |= bit; s.Eligible |= bit; s.Watching &= (ushort)~bit; s.Votes &= (ushort)~bit; break;
                case EncounterReportKind.Failed:
                    return Remove(s, peer, m.Generation);
                default: return false;
            }
            // A repeated report changes nothing and returns false without bumping Revision.
            if (changed) { Evaluate(s); Touch(s); }
            return changed;
        }
        /// <summary>
        /// Adds a late joiner during Combat as not yet ready or eligible; a peer present under a
        /// different generation is re-admitted under the new one.
        /// </summary>
        public bool Admit(EncounterState s, byte peer, uint generation)
        {
            if (s.Stage != EncounterStage.Combat || peer >= 16 || generation == 0 || s.Contains(peer, generation)) return false;
            var bit = EncounterState.Bit(peer);
            s.Participants |= bit; s.Ready &= (ushort)~bit; s.Eligible &= (ushort)~bit; s.Generations[peer] = generation; Touch(s);
            return true;
        }
        public bool Remove(EncounterState s, byte peer, uint generation)
        {
            if (s.Terminal || !s.Contains(peer, generation)) return false;
            var remove = (ushort)~EncounterState.Bit(peer);
            // Evaluate then aborts a staging encounter left empty, or starts Combat if the rest
            // are all ready. Example: Participants 0b011 and Ready 0b010; removing peer 0 leaves
            // both 0b010, so Combat.
            s.Participants &= remove; s.Watching &= remove; s.Ready &= remove; s.Votes &= remove; s.Eligible &= remove; s.Generations[peer] = 0;
            Evaluate(s); Touch(s); return true;
        }
        /// <summary>
        /// Skip needs at least one watcher, every participant watching or ready, and every watcher
        /// voted. Example: Participants 0b11, peer 0 watching and voted, peer 1 ready:
        /// Watching|Ready is 0b11 and Votes equals Watching, so Skip.
        /// </summary>
        static void Evaluate(EncounterState s)
        {
            bool staging = s.Stage == EncounterStage.Intro || s.Stage == EncounterStage.Preparing;
            if (!staging) return;
            if (s.Stage == EncounterStage.Intro && s.Watching != 0 && (s.Watching | s.Ready) == s.Participants && s.Votes == s.Watching) s.Skip = true;
            if (s.Participants != 0 && s.Ready == s.Participants) { s.Stage = EncounterStage.Combat; s.Watching = s.Votes = 0; s.Skip = false; }
            else if (s.Participants == 0) { s.Stage = EncounterStage.Aborted; s.Skip = false; }
        }

        public bool Phase(EncounterState s, int next)
        {
            if (s.Terminal || next <= 0 || next == s.Phase) return false;
            // Participants and Eligible are kept, and Begin is allowed again from Transition.
            s.Phase = next; s.Stage = EncounterStage.Transition; s.Watching = s.Ready = s.Votes = 0; s.Skip = false; Touch(s); return true;
        }

        public bool SetVariant(EncounterState s, byte variant)
        {
            if (s.Terminal || s.Variant == variant) return false;
            s.Variant = variant; Touch(s); return true;
        }

        public bool Complete(EncounterState s)
        {
            // Defeat is taken from any other stage, including Aborted.
            if (s.Stage == EncounterStage.Defeated) return false;
            s.Stage = EncounterStage.Defeated; s.Watching = s.Votes = 0; s.Skip = false; Touch(s); return true;
        }

        public bool Abort(EncounterState s)
        {
            // All peer masks are cleared but Generations are left; with no Participants bits,
            // Contains fails for everyone.
            if (s.Terminal || s.Stage == EncounterStage.None) return false;
            s.Stage = EncounterStage.Aborted; s.Participants = s.Watching = s.Ready = s.Votes = s.Eligible = 0; s.Skip = false; Touch(s); return true;
        }

        /// <summary>
        /// Revision skips 0 on wrap because Valid requires it nonzero.
        /// </summary>
        static void Touch(EncounterState s) { if (++s.Revision == 0) s.Revision = 1; }
        public static bool Accept(EncounterState current, EncounterState incoming, uint subscription, uint generation)
        {
            // Subscription and Generation must equal the receiver's current ones; with no current
            // state any valid snapshot is taken.
            if (!incoming.Valid || incoming.Subscription != subscription || incoming.Generation != generation) return false;
            if (current == null) return true;
            // Durable monotonicity: an old host or delayed packet can never
            // resurrect a lower stage/attempt/revision under the client's
            // stronger generation number.
            if (current.Epoch != incoming.Epoch || current.Level != incoming.Level || current.Boss != incoming.Boss) return false;
            if (current.Stage == EncounterStage.Defeated && incoming.Stage != EncounterStage.Defeated) return false;
            // A lower attempt is refused, and WorldStateMsg.Newer must rank the incoming revision
            // above the current one.
            return incoming.Attempt >= current.Attempt && WorldStateMsg.Newer(incoming.Revision, current.Revision);
        }
    }
}
