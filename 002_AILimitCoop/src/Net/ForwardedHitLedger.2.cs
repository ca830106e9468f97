/*
 * Remembers each hit forwarded to a victim peer, keyed by victim and hit id, so the reaction that
 * peer sends back can be checked against what was forwarded. Record stores hits in arrival order
 * and drops the oldest past 1024. Validate runs Judge, which checks the message against the stored
 * hit and then against live attacker facts supplied by the caller, and tallies each verdict in
 * Verdicts. Accepted reactions are remembered in a HitOutcomeBook so the same one is taken only
 * once; Forget drops a peer from both.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Hits forwarded to their victims, kept so the reactions sent back can be validated.
    /// Holds at most Capacity entries; the oldest are dropped first.
    /// </summary>
    public sealed class ForwardedHitLedger
    {
        public const int Capacity = 1024;
        public const float MaxReactionAgeSeconds = 1.5f;

        readonly Dictionary<KeyValuePair<byte, uint>, ForwardedHit> _hits = new Dictionary<KeyValuePair<byte, uint>, ForwardedHit>();
        readonly Queue<KeyValuePair<byte, uint>> _order = new Queue<KeyValuePair<byte, uint>>();
        readonly HitOutcomeBook _reacted = new HitOutcomeBook();
        /// <summary>
        /// One counter per verdict, indexed by the verdict's byte value; Clear does not reset them.
        /// </summary>
        public readonly int[] Verdicts = new int[Enum.GetValues(typeof(ReactionVerdict)).Length];
        public int Count { get { return _hits.Count; } }

        public void Record(in ForwardedHit hit)
        {
            var k = new KeyValuePair<byte, uint>(hit.VictimPeer, hit.HitId);
            // Re-recording a key replaces the hit but keeps its original queue position, so it is
            // evicted as early as the first record was.
            if (!_hits.ContainsKey(k)) _order.Enqueue(k);
            _hits[k] = hit;
            while (_order.Count > Capacity) _hits.Remove(_order.Dequeue());
        }
        public ReactionVerdict Validate(in GhostHitResultMsg result, Func<int, AttackerFacts> facts, float now, out ForwardedHit hit)
        {
            var verdict = Judge(result, facts, now, out hit);
            Verdicts[(byte)verdict]++;
            return verdict;
        }
        ReactionVerdict Judge(in GhostHitResultMsg result, Func<int, AttackerFacts> facts, float now, out ForwardedHit hit)
        {
            // Checks run against the stored hit first, then the age window, then the live facts
            // from the callback.
            if (!_hits.TryGetValue(new KeyValuePair<byte, uint>(result.VictimPeerId, result.HitId), out hit)) return ReactionVerdict.UnknownHit;
            if (result.InstanceId != hit.InstanceId) return ReactionVerdict.WrongInstance;
            if (result.LevelId != hit.LevelId) return ReactionVerdict.WrongLevel;
            if (result.Path != hit.Path || !GhostHitResultMsg.IsReaction(result.FightType, hit.Path)) return ReactionVerdict.WrongPath;
            if (result.EncounterEpoch != hit.EncounterEpoch || result.EncounterAttempt != hit.EncounterAttempt) return ReactionVerdict.EncounterChanged;
            // Reactions older than 1.5 s, or with now earlier than the forward time, are expired.
            // Example: forwarded at 10.0 and judged at 11.6 gives 1.6 > 1.5, so Expired.
            if (now - hit.ForwardedAt > MaxReactionAgeSeconds || now < hit.ForwardedAt) return ReactionVerdict.Expired;
            var current = facts(hit.InstanceId);
            if (current.LevelId != hit.LevelId) return ReactionVerdict.WrongLevel;
            if (!current.Mine || current.OwnerEpoch != hit.OwnerEpoch) return ReactionVerdict.OwnershipChanged;
            if (current.EncounterEpoch != hit.EncounterEpoch || current.EncounterAttempt != hit.EncounterAttempt) return ReactionVerdict.EncounterChanged;
            if (current.Actor != hit.Actor) return ReactionVerdict.ActorReplaced;
            if (!current.Alive) return ReactionVerdict.ActorDead;
            // Placed last so only a reaction passing every other check marks the hit as answered;
            // a second one is Duplicate, as is hit id 0, which HitOutcomeBook never accepts.
            if (!_reacted.Accept(result.VictimPeerId, result.HitId)) return ReactionVerdict.Duplicate;
            return ReactionVerdict.Accept;
        }
        /// <summary>
        /// Rebuilds the order queue without this victim's keys in one pass over every entry.
        /// </summary>
        public void Forget(byte victim)
        {
            if (_hits.Count > 0)
            {
                var keep = new Queue<KeyValuePair<byte, uint>>();
                while (_order.Count > 0)
                {
                    var k = _order.Dequeue();
                    if (k.Key == victim) _hits.Remove(k); else keep.Enqueue(k);
                }
                while (keep.Count > 0) _order.Enqueue(keep.Dequeue());
            }
            _reacted.Forget(victim);
        }
        public void Clear() { _hits.Clear(); _order.Clear(); _reacted.Clear(); }
        public string Diagnostics
        {
            get
            {
                var b = new System.Text.StringBuilder("reactions");
                for (int i = 0; i < Verdicts.Length; i++)
                    if (Verdicts[i] > 0) b.Append(' ').Append((ReactionVerdict)i).Append('=').Append(Verdicts[i]);
                // With no counts the text is "reactions none"; otherwise it reads like "reactions
                // Accept=3 Duplicate=1".
                if (b.Length == "reactions".Length) b.Append(" none");
                return b.ToString();
            }
        }
    }
}
