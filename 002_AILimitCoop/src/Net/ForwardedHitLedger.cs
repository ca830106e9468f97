/*
 * Remembers hits forwarded to victim peers, keyed by victim and hit id, and checks the reaction
 * results that come back against them. Only the newest 1024 entries are kept, evicted in insertion
 * order. Validate judges a result against the stored hit and the attacker's current facts, and
 * counts each verdict for Diagnostics. Forget and Clear drop entries for one victim or for all of
 * them.
 */
namespace AILimitCoop.Net;

public sealed class ForwardedHitLedger
{
    public const int Capacity = 1024;
    public const float MaxReactionAgeSeconds = 1.5f;

    private readonly Dictionary<(byte Victim, uint Hit), ForwardedHit> _hits = new();
    private readonly Queue<(byte Victim, uint Hit)> _order = new();
    private readonly HitOutcomeBook _reacted = new(4096);
    /// <summary>
    /// One counter per ReactionVerdict value, indexed by its byte value.
    /// </summary>
    public readonly int[] Verdicts = new int[Enum.GetValues(typeof(ReactionVerdict)).Length];

    public int Count => _hits.Count;

    public void Record(in ForwardedHit hit)
    {
        (byte, uint) key = (hit.VictimPeer, hit.HitId);
        // Overwriting an existing key keeps its original position in the eviction queue.
        if (!_hits.ContainsKey(key)) _order.Enqueue(key);
        _hits[key] = hit;
        while (_order.Count > Capacity) _hits.Remove(_order.Dequeue());
    }

    public ReactionVerdict Validate(in GhostHitResultMsg result,
        Func<int, AttackerFacts> facts, float now, out ForwardedHit hit)
    {
        ReactionVerdict verdict = Judge(result, facts, now, out hit);
        Verdicts[(byte)verdict]++;
        return verdict;
    }

    private ReactionVerdict Judge(in GhostHitResultMsg result,
        Func<int, AttackerFacts> facts, float now, out ForwardedHit hit)
    {
        // Checks run cheapest first, against the stored hit and then against the attacker's live
        // facts. The first mismatch decides the verdict.
        if (!_hits.TryGetValue((result.VictimPeerId, result.HitId), out hit))
            return ReactionVerdict.UnknownHit;
        if (result.InstanceId != hit.InstanceId) return ReactionVerdict.WrongInstance;
        if (result.LevelId != hit.LevelId) return ReactionVerdict.WrongLevel;
        if (result.Path != hit.Path || !GhostHitResultMsg.IsReaction(result.FightType, hit.Path))
            return ReactionVerdict.WrongPath;
        if (result.EncounterEpoch != hit.EncounterEpoch || result.EncounterAttempt != hit.EncounterAttempt)
            return ReactionVerdict.EncounterChanged;
        // A hit forwarded at 10.0 is Expired for a result at 11.6, and also for any time before
        // 10.0.
        if (now - hit.ForwardedAt > MaxReactionAgeSeconds || now < hit.ForwardedAt) return ReactionVerdict.Expired;

        AttackerFacts current = facts(hit.InstanceId);
        if (current.LevelId != hit.LevelId) return ReactionVerdict.WrongLevel;
        if (!current.Mine || current.OwnerEpoch != hit.OwnerEpoch) return ReactionVerdict.OwnershipChanged;
        if (current.EncounterEpoch != hit.EncounterEpoch || current.EncounterAttempt != hit.EncounterAttempt)
            return ReactionVerdict.EncounterChanged;
        if (current.Actor != hit.Actor) return ReactionVerdict.ActorReplaced;
        if (!current.Alive) return ReactionVerdict.ActorDead;
        // The duplicate check comes last, so a result rejected for another reason does not use up
        // its hit id.
        if (!_reacted.Accept(result.VictimPeerId, result.HitId)) return ReactionVerdict.Duplicate;
        return ReactionVerdict.Accept;
    }

    public void Forget(byte victim)
    {
        if (_hits.Count > 0)
        {
            // Rebuilds the queue without this victim's keys, keeping the others in their order.
            Queue<(byte, uint)> remaining = new();
            while (_order.Count > 0)
            {
                (byte, uint) key = _order.Dequeue();
                if (key.Item1 == victim) _hits.Remove(key);
                else remaining.Enqueue(key);
            }
            while (remaining.Count > 0) _order.Enqueue(remaining.Dequeue());
        }
        _reacted.Forget(victim);
    }

    public void Clear()
    {
        _hits.Clear();
        _order.Clear();
        _reacted.Clear();
    }

    public string Diagnostics
    {
        get
        {
            System.Text.StringBuilder text = new("reactions");
            for (int i = 0; i < Verdicts.Length; i++)
                if (Verdicts[i] > 0) text.Append(' ').Append((ReactionVerdict)i).Append('=').Append(Verdicts[i]);
            // With no nonzero counters the text reads "reactions none".
            if (text.Length == "reactions".Length) text.Append(" none");
            return text.ToString();
        }
    }
}
