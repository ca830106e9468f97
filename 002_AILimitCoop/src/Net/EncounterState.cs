/*
 * Keeps a per-peer record of boss encounters, keyed by level and boss, and keeps each peer's copy
 * in step with the others. EncounterBook moves an EncounterState through its stages: Pending,
 * Intro or Preparing, Combat, Transition, Defeated and Aborted. Every change raises Revision
 * through Touch. Peers are bits 0–15 in ushort masks, and each carries a generation so that
 * reports from an older session of that peer are refused. A peer's Watching, Vote, Ready or Failed
 * report arrives as an EncounterReport, which Report checks before applying. Accept decides
 * whether a received snapshot replaces the local one.
 */
namespace AILimitCoop.Net;

/// <summary>Peer-local copy of one boss encounter identified by level and boss id.</summary>
public sealed class EncounterState
{
    public int Level;
    public int Boss;
    public int Phase;
    public int Timeline;
    public ulong Epoch;
    /// <summary>
    /// Attempt and Revision start at 1 because Valid rejects zero in either; the increment code
    /// elsewhere skips zero when it wraps.
    /// </summary>
    public uint Attempt = 1;
    public uint Revision = 1;
    public uint Cycle;
    public uint Generation;
    public uint Subscription;
    public EncounterStage Stage;
    public byte Variant;
    /// <summary>
    /// Peer bitmasks that must stay nested. Watching, Ready and Eligible are subsets of
    /// Participants, Votes is a subset of Watching, and Watching and Ready never overlap, as Valid
    /// checks.
    /// </summary>
    public ushort Participants, Watching, Ready, Votes, Eligible;
    /// <summary>
    /// Generation of each peer slot, matched by Contains; zero marks an empty slot.
    /// </summary>
    public readonly uint[] Generations = new uint[16];
    public bool Skip;
    public bool Terminal => Stage is EncounterStage.Defeated or EncounterStage.Aborted;

    /// <summary>
    /// A Defeated encounter still takes a monster update, but only one reporting the finishing
    /// death. Epoch and attempt must match exactly.
    /// </summary>
    public bool AcceptsMonster(ulong epoch, uint attempt, bool dead, bool finishingDeath)
    {
        return epoch == Epoch && attempt == Attempt && Stage != EncounterStage.Aborted
            && (Stage != EncounterStage.Defeated || dead && finishingDeath);
    }

    /// <summary>
    /// An intro may start from Pending or Aborted, or repeat during Intro only for the same
    /// timeline.
    /// </summary>
    public bool AcceptsIntro(int timeline)
    {
        return Stage == EncounterStage.Pending || Stage == EncounterStage.Aborted
            || Stage == EncounterStage.Intro && Timeline == timeline;
    }

    /// <summary>
    /// Peer 3 maps to 0x0008. Peers 16 and above map to 0, so they never match any mask.
    /// </summary>
    public static ushort Bit(byte peer) => peer < 16 ? (ushort)(1 << peer) : (ushort)0;
    /// <summary>
    /// Because Bit yields 0 for peers of 16 and above, the &amp;&amp; short-circuits before
    /// Generations is indexed out of range.
    /// </summary>
    public bool Contains(byte peer, uint generation) => (Participants & Bit(peer)) != 0 && Generations[peer] == generation;
    public bool Valid => Level > 0 && Boss > 0 && Phase > 0 && Timeline >= 0 && Epoch != 0 && Attempt != 0 && Revision != 0
        && Stage <= EncounterStage.Aborted && (Watching & ~Participants) == 0 && (Ready & ~Participants) == 0
        && (Votes & ~Watching) == 0 && (Eligible & ~Participants) == 0 && (Watching & Ready) == 0;

    /// <summary>
    /// Generations is copied element by element, so the copy's array is independent of the
    /// original.
    /// </summary>
    public EncounterState Copy()
    {
        EncounterState c = new()
        {
            Level = Level, Boss = Boss, Phase = Phase, Timeline = Timeline, Epoch = Epoch,
            Attempt = Attempt, Revision = Revision, Cycle = Cycle, Generation = Generation,
            Subscription = Subscription, Stage = Stage, Variant = Variant, Participants = Participants,
            Watching = Watching, Ready = Ready, Votes = Votes, Eligible = Eligible, Skip = Skip
        };
        Array.Copy(Generations, c.Generations, Generations.Length);
        return c;
    }

    /// <summary>
    /// The field order here must match Read exactly. The leading 51 is a tag byte, which Read
    /// expects its caller to have consumed already.
    /// </summary>
    public void Write(NetWriter w)
    {
        w.Byte(51);
        w.Int(Level); w.Int(Boss); w.Int(Phase); w.Int(Timeline); w.ULong(Epoch);
        w.UInt(Attempt); w.UInt(Revision); w.UInt(Cycle); w.UInt(Generation); w.UInt(Subscription);
        w.Byte((byte)Stage); w.Byte(Variant);
        w.UShort(Participants); w.UShort(Watching); w.UShort(Ready); w.UShort(Votes); w.UShort(Eligible);
        w.Bool(Skip);
        for (int i = 0; i < Generations.Length; i++) w.UInt(Generations[i]);
    }

    public static EncounterState Read(NetReader r)
    {
        EncounterState s = new()
        {
            Level = r.Int(), Boss = r.Int(), Phase = r.Int(), Timeline = r.Int(), Epoch = r.ULong(),
            Attempt = r.UInt(), Revision = r.UInt(), Cycle = r.UInt(), Generation = r.UInt(), Subscription = r.UInt(),
            Stage = (EncounterStage)r.Byte(), Variant = r.Byte(),
            Participants = r.UShort(), Watching = r.UShort(), Ready = r.UShort(), Votes = r.UShort(), Eligible = r.UShort(),
            Skip = r.Bool()
        };
        for (int i = 0; i < s.Generations.Length; i++) s.Generations[i] = r.UInt();
        // Rejects a snapshot that breaks the Valid invariants or has trailing bytes.
        if (!s.Valid || r.Remaining != 0) throw new FormatException("Invalid encounter snapshot");
        return s;
    }
}

public sealed class EncounterReport
{
    public EncounterReportKind Kind;
    public int Level;
    public int Boss;
    public int Timeline;
    public ulong Epoch;
    public uint Attempt;
    public uint Cycle;
    public uint Generation;
    public uint Subscription;
    /// <summary>
    /// Kinds beyond Failed are rejected. Generation and Subscription must be nonzero.
    /// </summary>
    public bool Valid => (byte)Kind <= (byte)EncounterReportKind.Failed && Level > 0 && Boss >= 0 && Timeline >= 0
        && Generation != 0 && Subscription != 0;

    public void Write(NetWriter w)
    {
        w.Byte(50);
        w.Byte((byte)Kind); w.Int(Level); w.Int(Boss); w.Int(Timeline); w.ULong(Epoch);
        w.UInt(Attempt); w.UInt(Cycle); w.UInt(Generation); w.UInt(Subscription);
    }

    public static EncounterReport Read(NetReader r)
    {
        EncounterReport m = new()
        {
            Kind = (EncounterReportKind)r.Byte(), Level = r.Int(), Boss = r.Int(), Timeline = r.Int(),
            Epoch = r.ULong(), Attempt = r.UInt(), Cycle = r.UInt(), Generation = r.UInt(), Subscription = r.UInt()
        };
        if (!m.Valid || r.Remaining != 0) throw new FormatException("Invalid encounter report");
        return m;
    }
}

public sealed class EncounterBook
{
    /// <summary>
    /// At most one state per level and boss pair.
    /// </summary>
    private readonly Dictionary<(int Level, int Boss), EncounterState> _states = new();
    public IEnumerable<EncounterState> States => _states.Values;
    public ulong Epoch { get; }

    public EncounterBook(ulong epoch)
    {
        if (epoch == 0) throw new ArgumentOutOfRangeException(nameof(epoch));
        Epoch = epoch;
    }

    public EncounterState Get(int level, int boss) => _states.TryGetValue((level, boss), out EncounterState s) ? s : null;
    /// <summary>
    /// Creates the state on first use with this book's Epoch and the default Stage. A later call
    /// with a different phase does not change an existing entry.
    /// </summary>
    public EncounterState Ensure(int level, int boss, int phase)
    {
        if (!_states.TryGetValue((level, boss), out EncounterState s))
            _states[(level, boss)] = s = new EncounterState { Level = level, Boss = boss, Phase = phase, Epoch = Epoch };
        return s;
    }

    /// <summary>
    /// Refused while Defeated or while an intro or preparation is already running. Otherwise it
    /// starts a new round from the given participants.
    /// </summary>
    public bool Begin(EncounterState s, int phase, int timeline, IReadOnlyDictionary<byte, uint> participants)
    {
        if (s.Stage == EncounterStage.Defeated) return false;
        if (s.Stage == EncounterStage.Intro || s.Stage == EncounterStage.Preparing) return false;
        if (s.Stage == EncounterStage.Aborted)
        {
            // Restarting after an abort is a new attempt, so reports and monster updates tagged
            // with the old attempt stop matching.
            s.Attempt++;
            if (s.Attempt == 0) s.Attempt++;
        }
        s.Phase = phase;
        s.Timeline = timeline;
        // Cycle changes on every Begin, so a report from an earlier round fails the Cycle check in
        // Report.
        s.Cycle++;
        // A positive timeline means an intro plays first; otherwise players go straight to
        // preparing.
        s.Stage = timeline > 0 ? EncounterStage.Intro : EncounterStage.Preparing;
        s.Skip = false;
        s.Variant = 0;
        s.Participants = s.Watching = s.Ready = s.Votes = s.Eligible = 0;
        Array.Clear(s.Generations, 0, s.Generations.Length);
        // Peers of 16 or above, and zero generations, are skipped silently.
        foreach (KeyValuePair<byte, uint> p in participants)
            if (p.Key < 16 && p.Value != 0)
            {
                s.Participants |= EncounterState.Bit(p.Key);
                s.Generations[p.Key] = p.Value;
            }
        Touch(s);
        return true;
    }

    public bool Report(EncounterState s, byte peer, EncounterReport m)
    {
        // Every identity field, and the peer's current generation, must match before the report
        // counts.
        if (s == null || s.Terminal || m.Epoch != s.Epoch || m.Attempt != s.Attempt || m.Cycle != s.Cycle
            || m.Level != s.Level || m.Boss != s.Boss || !s.Contains(peer, m.Generation)) return false;
        ushort bit = EncounterState.Bit(peer);
        bool changed = false;
        switch (m.Kind)
        {
            case EncounterReportKind.Watching:
                // Watching only counts during the intro for the same timeline. It is refused once
                // the peer is ready or the intro is already being skipped.
                if (s.Stage != EncounterStage.Intro || m.Timeline != s.Timeline || (s.Ready & bit) != 0 || s.Skip) return false;
                changed = (s.Watching & bit) == 0;
                s.Watching |= bit;
                break;
            case EncounterReportKind.Vote:
                // Only a peer that is watching may vote.
                if (s.Stage != EncounterStage.Intro || m.Timeline != s.Timeline || (s.Watching & bit) == 0) return false;
                changed = (s.Votes & bit) == 0;
                s.Votes |= bit;
                break;
            case EncounterReportKind.Ready:
                // Going ready moves the peer out of Watching and Votes, which keeps Watching and
                // Ready disjoint, and marks it Eligible.
                if (s.Stage != EncounterStage.Intro && s.Stage != EncounterStage.Preparing
                    && s.Stage != EncounterStage.Combat) return false;
                changed = (s.Ready & bit) == 0;
                s.Ready |= bit;
                s.Eligible |= bit;
                s.Watching &= (ushort)~bit;
                s.Votes &= (ushort)~bit;
                break;
            case EncounterReportKind.Failed:
                // Failed takes the peer out of the encounter through Remove.
                return Remove(s, peer, m.Generation);
            default: return false;
        }
        // A repeated identical report changes nothing, so it neither re-evaluates nor bumps
        // Revision.
        if (changed) { Evaluate(s); Touch(s); }
        return changed;
    }

    /// <summary>
    /// Adds a late joiner during Combat only. A peer already present with a different generation is
    /// re-admitted under the new one, with Ready and Eligible cleared.
    /// </summary>
    public bool Admit(EncounterState s, byte peer, uint generation)
    {
        if (s.Stage != EncounterStage.Combat || peer >= 16
            || generation == 0 || s.Contains(peer, generation)) return false;
        ushort bit = EncounterState.Bit(peer);
        s.Participants |= bit;
        s.Ready &= (ushort)~bit;
        s.Eligible &= (ushort)~bit;
        s.Generations[peer] = generation;
        Touch(s);
        return true;
    }

    public bool Remove(EncounterState s, byte peer, uint generation)
    {
        // Terminal encounters keep their membership; the generation must match so that a stale
        // session cannot remove a newer one.
        if (s.Terminal || !s.Contains(peer, generation)) return false;
        ushort mask = (ushort)~EncounterState.Bit(peer);
        s.Participants &= mask; s.Watching &= mask; s.Ready &= mask; s.Votes &= mask; s.Eligible &= mask;
        s.Generations[peer] = 0;
        Evaluate(s);
        Touch(s);
        return true;
    }

    /// <summary>
    /// Checks the intro and preparing stages for progress. Skip is set when at least one peer is
    /// watching, every participant is watching or ready, and every watcher voted. For example,
    /// participants 0b0111 with watching 0b0011, ready 0b0100 and votes 0b0011 gives Skip.
    /// </summary>
    private static void Evaluate(EncounterState s)
    {
        if (s.Stage != EncounterStage.Intro && s.Stage != EncounterStage.Preparing) return;
        if (s.Stage == EncounterStage.Intro && s.Watching != 0 && (s.Watching | s.Ready) == s.Participants && s.Votes == s.Watching)
            s.Skip = true;
        // Combat starts once every participant is ready. An empty participant set aborts the
        // encounter instead.
        if (s.Participants != 0 && s.Ready == s.Participants) { s.Stage = EncounterStage.Combat; s.Watching = s.Votes = 0; s.Skip = false; }
        else if (s.Participants == 0) { s.Stage = EncounterStage.Aborted; s.Skip = false; }
    }

    /// <summary>
    /// Moves to a new positive phase and resets the watch, vote and ready state; asking for the
    /// current phase does nothing.
    /// </summary>
    public bool Phase(EncounterState s, int next)
    {
        if (s.Terminal || next <= 0 || next == s.Phase) return false;
        s.Phase = next; s.Stage = EncounterStage.Transition;
        s.Watching = s.Votes = s.Ready = 0; s.Skip = false; Touch(s);
        return true;
    }

    public bool SetVariant(EncounterState s, byte variant)
    {
        if (s.Terminal || s.Variant == variant) return false;
        s.Variant = variant;
        Touch(s);
        return true;
    }

    /// <summary>
    /// Completing works from any stage that is not already Defeated, Aborted included.
    /// </summary>
    public bool Complete(EncounterState s)
    {
        if (s.Stage == EncounterStage.Defeated) return false;
        s.Stage = EncounterStage.Defeated; s.Watching = s.Votes = 0; s.Skip = false;
        Touch(s);
        return true;
    }

    public bool Abort(EncounterState s)
    {
        // Pending has nothing to abort. Abort clears membership but keeps Generations.
        if (s.Terminal || s.Stage == EncounterStage.Pending) return false;
        s.Stage = EncounterStage.Aborted; s.Participants = s.Watching = s.Ready = s.Votes = s.Eligible = 0; s.Skip = false;
        Touch(s);
        return true;
    }

    private static void Touch(EncounterState s)
    {
        // Revision wraps without an overflow check and skips 0, so Valid still holds.
        s.Revision = unchecked(s.Revision + 1);
        if (s.Revision == 0) s.Revision = 1;
    }

    /// <summary>
    /// A snapshot must be valid and belong to this subscription and generation. With no local copy
    /// it is taken as is.
    /// </summary>
    public static bool Accept(EncounterState current, EncounterState incoming, uint subscription, uint generation)
    {
        if (!incoming.Valid || incoming.Subscription != subscription || incoming.Generation != generation) return false;
        if (current == null) return true;
        if (current.Epoch != incoming.Epoch || current.Level != incoming.Level || current.Boss != incoming.Boss) return false;
        // Defeated is sticky: nothing but another Defeated snapshot can replace it.
        if (current.Stage == EncounterStage.Defeated && incoming.Stage != EncounterStage.Defeated) return false;
        // Attempt may not go back, and Revision must be newer by WorldStateMsg.Newer.
        return incoming.Attempt >= current.Attempt
            && WorldStateMsg.Newer(incoming.Revision, current.Revision);
    }
}
