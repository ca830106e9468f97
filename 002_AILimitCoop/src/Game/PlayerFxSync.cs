/*
 * Carries the local player's PlayEffect calls to the other peers and replays them on that player's
 * ghost body there. OnEffect, the game's hook, keeps only effects of the local player whose anchor
 * sits under the player's transform, rate-limits them, and sends the effect name, the anchor's
 * path under the caster and nine placement floats. Incoming messages are queued by the session
 * event and drained by Tick each frame. Present resolves the path on the sender's ghost and plays
 * the effect there. Clear drops both the queued messages and the cached anchor lookups.
 */
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AILimitCoop.Game;

// Your player's own effects on other peers. Player.PlayEffect is captured as
// (name, anchor, placement) and replayed on your ghost body on every other peer.
// A lost message is a missing effect, not a divergence.
public sealed class PlayerFxSync
{
    private readonly CoopRuntime _rt;
    /// <summary>
    /// Filled by the network callback and emptied by Tick. It holds at most 64 messages; anything
    /// arriving beyond that counts as Dropped until Tick drains the queue.
    /// </summary>
    private readonly Queue<PlayerFxMsg> _pending = new();
    /// <summary>
    /// Resolved anchor transforms keyed by sender peer id and path, so Find runs once per path
    /// until the cached transform is no longer alive.
    /// </summary>
    private readonly Dictionary<(byte, string), Transform> _parents = new();
    /// <summary>
    /// _windowStart and _windowCount form a fixed one-second window for MaxPerSecond. With 40 sends
    /// already in a window, the 41st and later are dropped until a full second has passed since the
    /// window began.
    /// </summary>
    private float _windowStart;
    private int _windowCount;
    /// <summary>
    /// Set by the first exception so that only that one is logged as a warning.
    /// </summary>
    private bool _failed;

    // Cap on effects sent per second.
    private const int MaxPerSecond = 40;

    public int Sent, Played, Dropped, OutsideCaster;

    public PlayerFxSync(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnPlayerFx += m =>
        {
            if (_pending.Count < 64) _pending.Enqueue(m);
            else Dropped++;
        };
    }

    private bool Enabled => CoopConfig.SyncPlayerEffects.Value && _rt.GameActive && _rt.Session.IsConnected;

    // ── Send (the game's PlayEffect hook) ───────────────────────────────

    public void OnEffect(Player player, Param param)
    {
        try
        {
            if (!Enabled || player == null || param == null) return;
            // Present calls PlayEffect on ghost bodies, which reaches this hook as well. Skipping
            // ghosts and any non-local player keeps replayed effects from being sent on again.
            if (GhostRegistry.IsGhostPlayer(player.Pointer) || !GameState.IsLocalPlayer(player)) return;

            string name = param.StringParam;
            Transform anchor = param.TransformInst;
            if (string.IsNullOrEmpty(name) || !Il2CppUtil.Alive(anchor)) return;

            // Relative to the caster. An anchor that is not under the caster has
            // nothing stable to follow on the other side, so it is not sent;
            // counted, not guessed.
            string parent = MonsterFxSync.PathUnder(anchor, player.transform);
            if (parent == null) { OutsideCaster++; return; }

            float now = Time.realtimeSinceStartup;
            if (now - _windowStart >= 1f) { _windowStart = now; _windowCount = 0; }
            if (++_windowCount > MaxPerSecond) { Dropped++; return; }

            var msg = new PlayerFxMsg
            {
                LevelId = GameState.CurrentLevelId,
                Effect = name,
                Parent = parent,
            };
            // Position fills slots 0–2, rotation 3–5 and scale 6–8; Present unpacks them in the
            // same order.
            Vector3 p = param.Position, r = param.Rotation, s = param.Scale;
            msg.Placement[0] = p.x; msg.Placement[1] = p.y; msg.Placement[2] = p.z;
            msg.Placement[3] = r.x; msg.Placement[4] = r.y; msg.Placement[5] = r.z;
            msg.Placement[6] = s.x; msg.Placement[7] = s.y; msg.Placement[8] = s.z;
            msg.World = param.BoolParam2; msg.WorldDelay = param.FloatParam1;
            _rt.Session.SendPlayerFx(msg);
            Sent++;
        }
        catch (Exception ex) { Fail("capture", ex); }
    }

    // ── Receive ─────────────────────────────────────────────────────────

    public void Tick()
    {
        if (_pending.Count == 0) return;
        // Messages queued while syncing is off or a level is loading are discarded rather than
        // played late.
        if (!Enabled || GameState.IsLoadingLevel) { _pending.Clear(); return; }
        while (_pending.Count > 0)
        {
            PlayerFxMsg msg = _pending.Dequeue();
            try { Present(msg); }
            catch (Exception ex) { Fail("present", ex); }
        }
    }

    private void Present(PlayerFxMsg msg)
    {
        if (msg.LevelId != GameState.CurrentLevelId) return;
        RemotePlayer ghost = _rt.Ghosts.Get(msg.PeerId);
        if (ghost != null && ghost.LevelId == -2) return; // not on this level
        Player body = ghost?.PlayerComp;
        if (!Il2CppUtil.Alive(body) || !Il2CppUtil.Alive(ghost.Tf)) return;
        Transform anchor = FindParent(ghost, msg.Parent);
        if (anchor == null) return;

        float[] pl = msg.Placement;
        body.PlayEffect(0f, msg.Effect, anchor,
            new Vector3(pl[0], pl[1], pl[2]),
            new Vector3(pl[3], pl[4], pl[5]),
            new Vector3(pl[6], pl[7], pl[8]),
            false, msg.World, msg.WorldDelay);
        Played++;
    }

    private Transform FindParent(RemotePlayer ghost, string path)
    {
        Transform root = ghost.Tf;
        if (string.IsNullOrEmpty(path)) return root;
        var key = (ghost.Peer.Id, path);
        if (_parents.TryGetValue(key, out Transform cached) && Il2CppUtil.Alive(cached)) return cached;
        // A miss is not cached, so the same path is searched again for each later message from
        // that peer.
        Transform found = root.Find(path);
        if (!Il2CppUtil.Alive(found)) return root;    // hierarchy differs on this peer
        _parents[key] = found;
        return found;
    }

    public void Clear()
    {
        _pending.Clear(); _parents.Clear();
    }

    private void Fail(string what, Exception ex)
    {
        if (_failed) return;
        _failed = true;
        Log.Warn($"[PlayerFx] {what} failed; player effects continue without it: {ex.Message}");
    }

    public string Describe() =>
        $"playerFx(sent={Sent} played={Played} dropped={Dropped} outsideCaster={OutsideCaster} pending={_pending.Count})";
}
