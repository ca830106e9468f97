/*
 * Keeps one ghost per remote peer in step with the session. The constructor subscribes to join,
 * leave, state, equip and end events, which create, feed or despawn ghosts held in both a
 * dictionary keyed by peer id and a list for ordered iteration. State or equip arriving before a
 * join creates the ghost on demand. Update runs every ghost against the lazily created holder and
 * logs each ghost's exception, so one failure does not stop the rest.
 */
using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Owns one RemotePlayer (ghost) per remote peer. Subscribes to session events, manages
/// the ghost GameObjects under a DontDestroyOnLoad holder, and updates them each frame.
/// </summary>
public sealed class RemotePlayerManager
{
    private readonly Session _session;
    /// <summary>
    /// The dictionary and the list must hold the same ghosts, so every add or remove touches both.
    /// </summary>
    private readonly Dictionary<byte, RemotePlayer> _ghosts = new();
    private readonly List<RemotePlayer> _list = new();
    private GameObject? _holder;

    public IReadOnlyList<RemotePlayer> All => _list;
    public int Count => _list.Count;

    /// <summary>Shared parent for all ghost GameObjects (DontDestroyOnLoad). Created lazily.</summary>
    public Transform? HolderTransform => EnsureHolder();

    public RemotePlayerManager(Session session)
    {
        _session = session;
        _session.OnPeerJoined += OnPeerJoined;
        _session.OnPeerLeft += OnPeerLeft;
        _session.OnPlayerState += OnPlayerState;
        _session.OnPlayerEquip += OnPlayerEquip;
        _session.OnSessionEnded += OnSessionEnded;
    }

    public RemotePlayer? Get(byte peerId) => _ghosts.TryGetValue(peerId, out var g) ? g : null;

    #region Event handlers

    private void OnPeerJoined(Peer peer)
    {
        // A repeated join keeps the first ghost, which lets the state and equip handlers call this
        // without creating duplicates.
        if (_ghosts.ContainsKey(peer.Id)) return;
        var g = new RemotePlayer(peer);
        _ghosts[peer.Id] = g;
        _list.Add(g);
        // Replays the equipment and last state cached on the peer, so a ghost created late starts
        // from what the peer already sent.
        if (peer.HasEquip) g.OnEquip(peer.Equip!);
        if (peer.LastState != null) g.OnState(peer.LastState, Time.realtimeSinceStartup);
    }

    private void OnPeerLeft(Peer peer)
    {
        if (!_ghosts.TryGetValue(peer.Id, out var g)) return;
        // The ghost is untracked before despawning, so a throwing Despawn still leaves it out of
        // both collections.
        _ghosts.Remove(peer.Id);
        _list.Remove(g);
        SafeDespawn(g);
    }

    private void OnPlayerState(Peer peer, PlayerStateMsg state)
    {
        if (!_ghosts.TryGetValue(peer.Id, out var g))
        {               // no ghost yet - create on demand
            OnPeerJoined(peer);
            if (!_ghosts.TryGetValue(peer.Id, out g)) return;
        }
        g.OnState(state, Time.realtimeSinceStartup);
    }

    private void OnPlayerEquip(Peer peer, PlayerEquipMsg equip)
    {
        if (!_ghosts.TryGetValue(peer.Id, out var g))
        {
            OnPeerJoined(peer);
            if (!_ghosts.TryGetValue(peer.Id, out g)) return;
        }
        g.OnEquip(equip);
    }

    private void OnSessionEnded(string reason) => DespawnAll();

    #endregion

    /// <summary>Lazily create the DontDestroyOnLoad holder GameObject (returns null if not available).</summary>
    private Transform? EnsureHolder()
    {
        // Reuses the holder while it is alive; otherwise a new one is built.
        if (Il2CppUtil.Alive(_holder)) return _holder!.transform;
        try
        {
            _holder = new GameObject("AILimitCoop_GhostHolder");
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            // Children parented here are inactive in the hierarchy as well.
            _holder.SetActive(false);      // the holder itself stays inactive
            return _holder.transform;
        }
        catch (Exception ex) { Log.Error("[Ghost] holder", ex); return null; }
    }

    /// <summary>Per-frame ghost update.</summary>
    public void Update(float now, int localLevelId, bool localLoading)
    {
        // With no ghosts, returning early also avoids creating the holder.
        if (_list.Count == 0) return;
        // Parent is null if holder creation failed, and ghosts are still updated with it.
        var parent = EnsureHolder();
        for (int i = 0; i < _list.Count; i++)
        {
            var g = _list[i];
            try { g.Update(now, localLevelId, localLoading, parent); }
            catch (Exception ex) { Log.Error($"[Ghost] update {g.Peer}", ex); }
        }
    }

    /// <summary>Nearest visible, alive ghost that has a player component.</summary>
    public RemotePlayer? Nearest(Vector3 pos, out float sqrDist)
    {
        RemotePlayer? best = null;
        // Starting at float.MaxValue lets any qualifying ghost win; with none, the result is null.
        // Ghosts at squared distances 9 and 4 give 4.
        sqrDist = float.MaxValue;
        foreach (var g in _list)
        {
            if (!g.IsVisible || g.IsDead || g.PlayerComp == null) continue;
            float d = (g.Position - pos).sqrMagnitude;
            if (d < sqrDist) { sqrDist = d; best = g; }
        }
        return best;
    }

    /// <summary>Destroy all ghosts (also used when the session ends).</summary>
    public void DespawnAll()
    {
        // SafeDespawn logs failures, so the clears below always run.
        foreach (var g in _list) SafeDespawn(g);
        _list.Clear();
        _ghosts.Clear();
        // GhostRegistry is emptied here but not in OnPeerLeft.
        GhostRegistry.Clear();
    }

    private static void SafeDespawn(RemotePlayer g)
    {
        try { g.Despawn(); }
        catch (Exception ex) { Log.Error($"[Ghost] despawn {g.Peer}", ex); }
    }
}
