/*
 * Keeps one RemotePlayer ghost per remote peer id, creating, feeding and removing them from
 * Session events. Ghosts are held both in a dictionary for lookup by id and in a list for ordered
 * iteration, and every add or remove changes both together. A state or equip message from a peer
 * without a ghost creates the ghost first. Update ticks each ghost with a shared, inactive holder
 * object kept across scene loads, and logs a failing ghost without stopping the rest.
 */
using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Owns the set of ghosts -- one per remote peer -- and keeps them in step with the
/// network. All ghosts are despawned when the session ends.
/// </summary>
public sealed class RemotePlayerManager
{
    private readonly Session _session;
    /// <summary>
    /// Lookup by peer id; _list holds the same ghosts in join order and backs All, Count, Update
    /// and Nearest.
    /// </summary>
    private readonly Dictionary<byte, RemotePlayer> _ghosts = new();
    private readonly List<RemotePlayer> _list = new();
    private GameObject? _holder;

    public RemotePlayerManager(Session session)
    {
        _session = session;
        _session.OnPeerJoined += OnPeerJoined;
        _session.OnPeerLeft += OnPeerLeft;
        _session.OnPlayerState += OnPlayerState;
        _session.OnPlayerEquip += OnPlayerEquip;
        _session.OnSessionEnded += OnSessionEnded;
    }

    public IReadOnlyList<RemotePlayer> All => _list;
    public int Count => _list.Count;

    /// <summary>
    /// The one parent every ghost hangs off (see <see cref="EnsureHolder"/>).
    /// </summary>
    public Transform? HolderTransform => EnsureHolder();

    public RemotePlayer? Get(byte peerId) => _ghosts.TryGetValue(peerId, out var g) ? g : null;

    // ---- network events ------------------------------------------------------

    private void OnPeerJoined(Peer peer)
    {
        // A repeated join is ignored, so a ghost already created by an early state or equip
        // message is kept.
        if (_ghosts.ContainsKey(peer.Id)) return;
        var g = new RemotePlayer(peer);
        _ghosts[peer.Id] = g;
        _list.Add(g);
        // Replays the equip and last state cached on the peer so a ghost created late starts up to
        // date.
        if (peer.HasEquip) g.OnEquip(peer.Equip);
        if (peer.LastState is not null) g.OnState(peer.LastState, Time.realtimeSinceStartup);
    }

    private void OnPeerLeft(Peer peer)
    {
        if (!_ghosts.TryGetValue(peer.Id, out var g)) return;
        _ghosts.Remove(peer.Id);
        _list.Remove(g);
        SafeDespawn(g);
    }

    private void OnPlayerState(Peer peer, PlayerStateMsg state)
    {
        // The out value from the first lookup is null when the ghost was missing, so the second
        // lookup fetches the ghost OnPeerJoined just added.
        if (!_ghosts.TryGetValue(peer.Id, out var g)) OnPeerJoined(peer);
        if (_ghosts.TryGetValue(peer.Id, out g)) g.OnState(state, Time.realtimeSinceStartup);
    }

    private void OnPlayerEquip(Peer peer, PlayerEquipMsg equip)
    {
        if (!_ghosts.TryGetValue(peer.Id, out var g)) OnPeerJoined(peer);
        if (_ghosts.TryGetValue(peer.Id, out g)) g.OnEquip(equip);
    }

    private void OnSessionEnded(string reason) => DespawnAll();

    // ---- ticking ---------------------------------------------------------------

    /// <summary>
    /// The one parent every ghost hangs off. It is a <see cref="GameObject"/> of our own,
    /// kept across scene loads with <c>DontDestroyOnLoad</c> and kept inactive.
    /// </summary>
    private Transform? EnsureHolder()
    {
        // Alive covers a holder destroyed by the engine, in which case a new one is built.
        if (Il2CppUtil.Alive(_holder)) return _holder!.transform;
        try
        {
            _holder = new GameObject("AILimitCoop_GhostHolder");
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            _holder.SetActive(false);
            return _holder.transform;
        }
        catch (Exception ex)
        {
            Log.Error("[Ghost] holder", ex);
            // Callers get null on failure; Update still passes that null on to each ghost.
            return null;
        }
    }

    public void Update(float now, int localLevelId, bool localLoading)
    {
        // With no ghosts the holder is not created at all.
        if (_list.Count == 0) return;
        var holder = EnsureHolder();
        for (int i = 0; i < _list.Count; i++)
        {
            var g = _list[i];
            try { g.Update(now, localLevelId, localLoading, holder); }
            catch (Exception ex) { Log.Error($"[Ghost] update {g.Peer}", ex); }
        }
    }

    /// <summary>Nearest visible, living ghost to a point.</summary>
    public RemotePlayer? Nearest(Vector3 pos, out float sqrDist)
    {
        RemotePlayer? best = null;
        sqrDist = float.MaxValue;
        foreach (var g in _list)
        {
            // If no ghost passes these checks, best stays null and sqrDist stays float.MaxValue.
            if (!g.IsVisible || g.IsDead || g.PlayerComp == null) continue;
            float d = (g.Position - pos).sqrMagnitude;
            if (d < sqrDist) { sqrDist = d; best = g; }
        }
        return best;
    }

    public void DespawnAll()
    {
        // Each ghost is despawned before the collections and GhostRegistry are emptied.
        foreach (var g in _list) SafeDespawn(g);
        _list.Clear();
        _ghosts.Clear();
        GhostRegistry.Clear();
    }

    private static void SafeDespawn(RemotePlayer g)
    {
        try { g.Despawn(); }
        catch (Exception ex) { Log.Error($"[Ghost] despawn {g.Peer}", ex); }
    }
}
