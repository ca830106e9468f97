using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// The host arbitrates which peer simulates each monster's brain. Every peer
/// still runs RegisterMonster for every spawn (scenes construct monsters
/// themselves), but only the owning peer's logic runs; everyone else keeps it
/// disabled and applies streamed state. Ownership follows whoever is nearest,
/// with hysteresis so boundary monsters do not ping-pong.
///
/// Peer 0 is the host, so single-player and peer-to-peer-less sessions give the
/// host everything automatically. A monster whose assigned peer leaves the
/// session is reclaimed by the host, so a vanished player never strands an enemy.
/// </summary>
public sealed class MonsterAuthority
{
    public const float HandoffMargin = 8f;
    public const float MinSwitchInterval = 3f;
    public const float ClaimRange = 90f;

    private readonly Session _session;
    // Host-owned overrides decide cutscene and boss-brain ownership.
    public Func<int, bool> PinToHost;
    public Func<int, byte> PinToOwner;

    public event Action<int, bool> OwnershipChanged;

    private readonly Dictionary<int, byte> _owner = new Dictionary<int, byte>();
    private readonly Dictionary<int, float> _lastChange = new Dictionary<int, float>();
    private readonly HashSet<int> _combatLocked = new HashSet<int>();   // never re-balanced while engaged
    // Per-instance epoch: visibility moves inside one owner-table revision, so
    // level+revision alone would let a stale hider resurrect on the next frame.
    // Ids without an entry use the default epoch.
    private readonly Dictionary<int, int> _ownerSince = new Dictionary<int, int>();
    private int _defaultEpoch;
    private float _now;
    private bool _dirty;
    private float _nextPublish;
    private const float RepublishInterval = 5f;   // keep the table flowing past the snapshot window
    private readonly List<KeyValuePair<int, byte>> _publish = new List<KeyValuePair<int, byte>>();
    private readonly List<int> _scratchIds = new List<int>();
    private readonly Dictionary<int, byte> _incoming = new Dictionary<int, byte>();
    private readonly List<PlayerSpot> _players = new List<PlayerSpot>();
    private int _levelId = -1;

    // States from a peer that simulates a monster the table gives to someone
    // else wait here until they are drained. Capped so a peer cannot flood memory.
    private const int MaxUnclaimed = 64;
    private readonly Dictionary<int, byte> _unclaimed = new Dictionary<int, byte>();
    private readonly List<KeyValuePair<int, byte>> _unclaimedScratch = new List<KeyValuePair<int, byte>>();

    // Monsters THIS peer wants but does not yet own.
    private readonly HashSet<int> _localClaims = new HashSet<int>();

    public MonsterAuthority(Session session)
    {
        _session = session;
        session.OnMonsterOwner += OnOwnerTable;
        // Session end leaves every assignment to forget; a departed peer's
        // monsters go back to the host.
        session.OnSessionEnded += _ => Clear();
        session.OnPeerLeft += peer => ReclaimFrom(peer.Id);
        session.CanAcceptMonsterState = AcceptsState;
        // Stale owner states must not overwrite fragments streamed after the
        // NEW table revision, even when every state timestamp is genuinely new.
        session.MonsterAuthorityEpoch = (level, id) => EpochOf(id);
        session.OnPeerJoined += _ => _dirty = true;
    }

    public int EpochOf(int id) => _ownerSince.TryGetValue(id, out var since) ? since : _defaultEpoch;

    public bool IsCombatLocked(int id) => _combatLocked.Contains(id);

    public void ObserveCombat(int id, bool engaged, bool dead, bool awakePeer = false)
    {
        if (engaged || dead) _combatLocked.Add(id);
        // Back asleep with no target: the fight is over, so a player in its awake circle may take it.
        else if (awakePeer) _combatLocked.Remove(id);
    }

    // Gates incoming monster state by level, epoch, revision and owner. On the
    // host, a state from a peer that is not the monster's owner is remembered
    // as a claim for DrainUnclaimed.
    private bool AcceptsState(int level, int revision, byte owner, int id)
    {
        // A state is accepted only on the current level, from the current owner, with a revision
        // between this monster's epoch and the newest table revision. For example, with epoch 7
        // and Revision 9, revisions 7 to 9 pass, while 6 and 10 are rejected.
        bool accepted = level == _levelId && revision >= EpochOf(id) && revision <= Revision && owner == OwnerOf(id);
        // Only the host records claims. Peer 0 is the host itself and 255 is the no-owner
        // sentinel, so neither can be a claimant. The cap drops new claims once 64 are pending,
        // but a known id can still overwrite its entry.
        if (!accepted && _session.IsHost && level == _levelId && owner != 0 && owner != 255
            && owner != OwnerOf(id) && _unclaimed.Count < MaxUnclaimed)
            _unclaimed[id] = owner;
        return accepted;
    }

    /// <summary>
    /// A peer watching a monster that nobody owns says so.
    /// </summary>
    public void ClaimLocal(int id)
    {
        if (_session.IsClient) _localClaims.Add(id);
    }

    /// <summary>
    /// The check is only meaningful on a client; the host never adds local claims.
    /// </summary>
    public bool IsLocalClaim(int id) => _localClaims.Count > 0 && _localClaims.Contains(id) && _session.IsClient;
    public int LocalClaimCount => _localClaims.Count;

    /// <summary>
    /// Claims drained so far. A claim is handed on only when the claiming peer
    /// does not already own the monster.
    /// </summary>
    public int UnclaimedSeen { get; private set; }

    public void DrainUnclaimed(Action<int, byte> each)
    {
        if (_unclaimed.Count == 0) return;
        _unclaimedScratch.Clear();
        // Copying before clearing lets the callback touch the authority without disturbing the set
        // being walked.
        _unclaimedScratch.AddRange(_unclaimed);
        _unclaimed.Clear();
        foreach (var kv in _unclaimedScratch)
        {
            UnclaimedSeen++;
            // The owner may have changed since the state arrived, so a claim already satisfied is
            // counted but not handed on.
            if (OwnerOf(kv.Key) != kv.Value) each(kv.Key, kv.Value);
        }
    }

    /// <summary>
    /// The host's implicit entries are not stored, so this counts only monsters delegated away from
    /// the host.
    /// </summary>
    public int DelegatedCount => _owner.Count;
    /// <summary>Monsters THIS peer owns — what it simulates and publishes.</summary>
    public int MineCount { get; private set; }

    /// <summary>Monotonic generation of the ownership table. Travels with every
    /// monster state as the epoch, so a state built against an older assignment
    /// cannot be accepted once the new table has landed.</summary>
    public int Revision { get; private set; }

    public byte OwnerOf(int instanceId)
    {
        if (PinToOwner != null)
        {
            var pinned = PinToOwner(instanceId);
            // The value 255 means no pin, so the table decides.
            if (pinned != 255) return pinned;
        }
        // A missing entry means the host, peer 0.
        return _owner.TryGetValue(instanceId, out var o) ? o : (byte)0;
    }

    public bool IsMine(int instanceId)
    {
        // Outside a session, every monster is simulated locally.
        if (!_session.IsActive) return true;   // single player: everything is ours
        // While the host is on another level, nobody arbitrates this one.
        if (_session.IsClient)
        {
            var mine = _session.GetPeer(0)?.LastState;
            // With the host on another level, the client simulates everything on its own level
            // rather than leaving brains disabled.
            if (mine != null && mine.LevelId != GameState.CurrentLevelId) return true;
        }
        return OwnerOf(instanceId) == _session.LocalPeerId;
    }

    // ------------------------------------------------------------- lifecycle

    public void Clear()
    {
        // Ownership must not outlive the scene that knew those monsters.
        Revision++;                    // strand states built against the old table
        _ownerSince.Clear();
        // Monsters registered after the clear get the new revision as their epoch, so states from
        // the old table fail the epoch check.
        _defaultEpoch = Revision;      // fresh registrations past that old-owner window
        _dirty = true;                 // force an immediate publish from next arbitration
        _nextPublish = 0f;
        if (_owner.Count > 0)
        {
            _scratchIds.Clear();
            foreach (var kv in _owner) _scratchIds.Add(kv.Key);
            _owner.Clear();
            foreach (var id in _scratchIds)
                OwnershipChanged?.Invoke(id, !_session.IsActive || _session.IsHost);
        }
        _lastChange.Clear();
        _combatLocked.Clear();
        _localClaims.Clear();
        _unclaimed.Clear();
        MineCount = 0;
        _levelId = -1;
    }

    /// <summary>A level change wipes every monster, so every assignment goes with it.</summary>
    public void OnLevelChanged() => Clear();

    // Host-side: everything a departed peer held would otherwise freeze —
    // remote monsters disable their brain and wait for authority forever.
    // Hand each one back to the host at once, mid-level.
    private void ReclaimFrom(byte peerId)
    {
        if (!_session.IsHost) return;
        _scratchIds.Clear();
        foreach (var kv in _owner) if (kv.Value == peerId) _scratchIds.Add(kv.Key);
        if (_scratchIds.Count == 0) return;
        Revision++;                                   // strand states built against the old table
        foreach (var id in _scratchIds)
        {
            // The id is removed rather than set to 0, because absence already reads as the host.
            _owner.Remove(id);                        // absence IS the host's (OwnerOf default)
            _combatLocked.Remove(id);
            // A per-id epoch is set so that the departed owner's in-flight states are refused.
            _ownerSince[id] = Revision;
            // After the removal the host owns the monster, so it is local exactly when this peer
            // is the host.
            OwnershipChanged?.Invoke(id, _session.LocalPeerId == 0);
        }
        _dirty = true;                                 // tell the survivors now, not next level
        Log.Info($"[Authority] took back {_scratchIds.Count} monster(s) from a player who left");
    }

    /// <summary>
    /// A phase change may hand control to a different monster instance. On the
    /// host, a host-pinned successor goes to the host; otherwise a combat-locked
    /// predecessor passes its owner and lock on to the successor.
    /// </summary>
    public void InheritPhase(int previous, int next)
    {
        // A host pin overrides inheritance, even when the predecessor was not combat-locked.
        if (_session.IsHost && (PinToHost?.Invoke(next) ?? false))
        {
            SetOwner(next, 0);
            _combatLocked.Add(next);
            return;
        }
        // Inheritance happens only on the host, for a real successor of a locked fight, and never
        // overrides a lock the successor already holds.
        if (!_session.IsHost || previous == next || !IsCombatLocked(previous) || IsCombatLocked(next))
            return;
        SetOwner(next, OwnerOf(previous));
        _combatLocked.Add(next);
    }

    // ----------------------------------------------------------- arbitration

    public void BeginArbitration(float now, int levelId)
    {
        _now = now;
        _levelId = levelId;
        _players.Clear();
        // Clients keep an empty player list, because only the host arbitrates.
        if (!_session.IsHost) return;

        var local = GameState.SafeRoot(GameState.LocalPlayer);
        // Dead players are left out, so they never draw ownership.
        if (local != null && GameState.SafeHp(GameState.LocalPlayer) > 0f)
            _players.Add(new PlayerSpot { Peer = _session.LocalPeerId, Pos = local.position });

        var runtime = CoopRuntime.Instance;
        if (runtime != null)
        {
            // Peers must be on this level AND have reported recently.
            const float FreshnessWindow = 5f;
            foreach (var ghost in runtime.Ghosts.All)
            {
                if (!ghost.IsVisible || ghost.IsDead) continue;
                if (ghost.LevelId != levelId) continue;
                // This is the same 5-second staleness window that Consider uses for the current
                // owner.
                if (_session.Now - ghost.Peer.LastStateReceivedAt >= FreshnessWindow) continue;
                _players.Add(new PlayerSpot { Peer = ghost.Peer.Id, Pos = ghost.Position });
            }
        }
    }

    // The monster's own awake circle (radius + height band). 0 distance = unknown.
    public struct AwakeCircle
    {
        public float Distance, Up, Down;
        /// <summary>
        /// A distance of 0 means unknown, and radii above 200 are also treated as unknown.
        /// </summary>
        public bool Known => Distance > 0f && Distance <= 200f;
        // Same radius-plus-height-band test the monster applies to its own
        // awake position (BossCutscenePolicy.InsideAwakeCircle).
        public bool Contains(Vector3 player, Vector3 monster) => Known &&
            BossCutscenePolicy.InsideAwakeCircle(
                player.x - monster.x, player.y - monster.y, player.z - monster.z, Distance, Up, Down, 0f);
    }

    public int CircleHandoffs { get; private set; }

    public void Consider(int instanceId, Vector3 pos, AwakeCircle circle = default)
    {
        if (!_session.IsHost) return;
        // A monster pinned to a specific owner is never rebalanced here.
        if (PinToOwner != null && PinToOwner(instanceId) != 255) return;
        // Host-pinned monsters always run on the host and stay locked there.
        if (PinToHost?.Invoke(instanceId) ?? false)
        {
            SetOwner(instanceId, 0);
            _combatLocked.Add(instanceId);
            return;
        }

        // Nearest player to drive this one, with a preference for whoever already owns it.
        byte best = 0;
        float bestSq = float.MaxValue;
        var current = OwnerOf(instanceId);

        // Is the CURRENT owner still playing this level? A combat-locked
        // monster stays with an owner who is.
        bool currentActive;
        if (current == _session.LocalPeerId)
        {
            currentActive = GameState.LocalPlayer != null && !GameState.IsLoadingLevel
                            && GameState.CurrentLevelId == _levelId;
        }
        else
        {
            var curPeer = _session.GetPeer(current);
            currentActive = curPeer?.LastState != null && curPeer.LastState.LevelId == _levelId
                            && (curPeer.LastState.Flags & PlayerFlags.Loading) == 0
                            && _session.Now - curPeer.LastStateReceivedAt < 5f;
        }
        // The combat lock holds only while the owner is still loaded into this level and
        // reporting. Otherwise the monster is rebalanced like any other.
        if (IsCombatLocked(instanceId) && currentActive) return;

        float curSq = float.MaxValue;
        bool currentInCircle = false;
        byte circlePeer = 255;
        float circleSq = float.MaxValue;
        int playerCount = _players.Count;
        for (var i = 0; i < playerCount; i++)
        {
            var dx = _players[i].Pos.x - pos.x;
            var dy = _players[i].Pos.y - pos.y;
            var dz = _players[i].Pos.z - pos.z;
            float dSq = dx * dx + dy * dy + dz * dz;

            if (dSq < bestSq)
            {
                bestSq = dSq;
                best = _players[i].Peer;
            }
            // If the current owner is not among the eligible players, curSq stays at MaxValue,
            // which later forces a take.
            if (_players[i].Peer == current) curSq = dSq;

            // Nearest player inside the monster's own awake circle.
            if (circle.Known && circle.Contains(_players[i].Pos, pos))
            {
                if (_players[i].Peer == current) currentInCircle = true;
                if (dSq < circleSq)
                {
                    circleSq = dSq;
                    circlePeer = _players[i].Peer;
                }
            }
        }

        if (circle.Known)
        {
            // The value 255 means no player is inside the circle.
            bool otherInCircle = circlePeer != 255 && circlePeer != current;
            if (GhostPerception.CircleHandoff(currentInCircle, otherInCircle))
            {
                // Cap the owner rate so a handoff cannot become a ping-pong.
                if (_lastChange.TryGetValue(instanceId, out var last) && _now - last < MinSwitchInterval)
                    return;
                // A circle handoff is rate-capped but skips the distance margin.
                SetOwner(instanceId, circlePeer);
                CircleHandoffs++;
                return;
            }
            // Keep the fight with an owner who is still inside the circle.
            if (currentInCircle && best != current &&
                GhostPerception.KeepForCircle(
                    currentInCircle, circle.Contains(PositionOf(best), pos)))
                return;
        }

        // Nobody within claim range, or the current owner is not among the
        // players: skip hysteresis and the rate cap. Out of range falls to the host.
        bool take = bestSq > 8100f || curSq == float.MaxValue;
        // The value 8100 is ClaimRange squared (90 × 90). Past it, the host takes over regardless
        // of who is nearest.
        if (bestSq > 8100f) best = 0;
        if (best == current) return;

        float bestDist = UnityMath.Sqrt(bestSq);
        float curDist = curSq == float.MaxValue ? float.MaxValue : UnityMath.Sqrt(curSq);

        // Keep the owner if the other player is not meaningfully closer.
        if (!take)
        {
            // For example, with the owner at 20 and the challenger at 13, the sum 13 + 8 = 21 is
            // not below 20, so the owner stays. A challenger at 11 gives 19, so ownership moves.
            if (bestDist + HandoffMargin > curDist) return;

            if (_lastChange.TryGetValue(instanceId, out var last) && _now - last < MinSwitchInterval)
                return;
        }

        SetOwner(instanceId, best);
    }

    private Vector3 PositionOf(byte peer)
    {
        for (var i = 0; i < _players.Count; i++)
            if (_players[i].Peer == peer) return _players[i].Pos;
        // A missing peer yields a NaN position rather than a real point.
        return new Vector3(float.NaN, float.NaN, float.NaN);
    }

    /// <summary>Explicit ownership (design pins), decided on the host only.</summary>
    public void Assign(int instanceId, byte peerId)
    {
        if (!_session.IsHost) return;
        SetOwner(instanceId, peerId);
        _combatLocked.Add(instanceId);   // a real commitment, never re-balanced to the host
    }

    private void SetOwner(int instanceId, byte peerId)
    {
        var previous = OwnerOf(instanceId);
        // A no-op assignment does not bump the revision or reset the rate cap.
        if (previous == peerId) return;

        // Host is implicit; storing it would just be clutter.
        if (peerId == 0) _owner.Remove(instanceId);
        else _owner[instanceId] = peerId;

        // Recording the time feeds MinSwitchInterval, and the new epoch invalidates states from
        // the previous owner.
        _lastChange[instanceId] = _now;
        Revision++;
        _ownerSince[instanceId] = Revision;
        _dirty = true;

        bool wasMine = previous == _session.LocalPeerId;
        bool isMine = peerId == _session.LocalPeerId;
        // The event fires only when local simulation starts or stops, not on every transfer
        // between two remote peers.
        if (wasMine != isMine) OwnershipChanged?.Invoke(instanceId, isMine);

        Log.Debug($"[Authority] monster {instanceId} now simulated by peer {peerId}");
    }

    public void EndArbitration()
    {
        if (!_session.IsHost) return;
        RecountMine();
        // The table is published immediately after a change, and otherwise every 5 seconds so that
        // late joiners still receive it.
        if (!_dirty && _now < _nextPublish) return;
        _dirty = false;
        _nextPublish = _now + RepublishInterval;
        // The timer is still reset with no peers present, so an empty session does not retry every
        // frame.
        if (_session.Peers.Count == 0) return;

        _publish.Clear();
        foreach (var kv in _owner) _publish.Add(kv);
        _session.SendMonsterOwners(_levelId, _publish, Revision);
    }

    /// <summary>
    /// Client side: replaces the local ownership table with the host's.
    /// </summary>
    private void OnOwnerTable(int levelId, int count, int revision, NetReader r)
    {
        _incoming.Clear();
        for (int i = 0; i < count; i++)
        {
            // Every entry is read even on the host, so the reader is fully consumed.
            MonsterOwnerMsg.ReadEntry(r, out var id, out var o);
            _incoming[id] = o;
        }

        if (_session.IsHost) return;

        // Equal/higher revisions inside one level may legitimately arrive out
        // of order. Only a lower revision is stale.
        if (CoopRuntime.Instance?.GameActive != true || levelId != GameState.CurrentLevelId) return;
        // A new level starts its own revision sequence.
        if (revision < 0 || (_levelId == levelId && revision < Revision)) return;
        if (_levelId != levelId)
        {
            // Per-id epochs from another level would misgate this level's ids.
            _ownerSince.Clear();
            _defaultEpoch = revision;   // this level's own fresh registrations
        }

        // Replacing the dictionary whole means a monster the host reclaimed simply
        // is not in the incoming table — absence falls back to "host".
        _scratchIds.Clear();
        // Changes are collected before replacing the table, covering both reassigned ids and ids
        // that dropped back to the host.
        foreach (var kv in _incoming)
            if (OwnerOf(kv.Key) != kv.Value) _scratchIds.Add(kv.Key);
        foreach (var kv in _owner)
            if (!_incoming.ContainsKey(kv.Key)) _scratchIds.Add(kv.Key);

        _owner.Clear();
        foreach (var kv in _incoming) _owner[kv.Key] = kv.Value;
        _levelId = levelId;
        Revision = revision;
        RecountMine();

        foreach (var id in _scratchIds)
        {
            // States built before this transfer must mean nothing.
            _ownerSince[id] = revision;
            _combatLocked.Remove(id);
            bool mine = OwnerOf(id) == _session.LocalPeerId;
            OwnershipChanged?.Invoke(id, mine);
        }
    }

    private void RecountMine()
    {
        // Outside a session, nothing is counted as delegated to this peer.
        if (!_session.IsActive) { MineCount = 0; return; }
        int mine = 0;
        foreach (var kv in _owner) if (kv.Value == _session.LocalPeerId) mine++;
        MineCount = mine;
    }

    private struct PlayerSpot
    {
        public byte Peer;
        public Vector3 Pos;
    }
}
