using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>Sends the effects the local player plays under its own body, and plays the effects
/// that arrive on the matching companion's body.
///
/// What travels is the effect's name, the path of its parent under the player, and its placement.
/// If the path is found on the companion, the effect is parented there. If it is not found, the
/// effect goes on the companion's root.
///
/// Every effect is rate-limited, because a loop that releases one is a loop.</summary>
public sealed class PlayerFxSync
{
    private const int MaxPerSecond = 40;

    private readonly CoopRuntime _rt;
    private readonly Queue<PlayerFxMsg> _pending = new();
    private readonly Dictionary<(byte Peer, string Path), Transform> _parents = new();
    private float _windowStart;
    private int _windowCount;
    private bool _failed;

    public int Sent, Played, Dropped, OutsideCaster;

    public PlayerFxSync(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnPlayerFx += m =>
        {
            // The queue is capped at 64 between ticks, and the overflow is counted as dropped
            // instead of growing without limit.
            if (_pending.Count < 64) _pending.Enqueue(m); else Dropped++;
        };
    }

    private bool Enabled => CoopConfig.SyncPlayerEffects.Value && _rt.GameActive && _rt.Session.IsConnected;

    /// <summary>The player caster's native call.</summary>
    public void OnEffect(Player player, Param param)
    {
        try
        {
            if (!Enabled || player == null || param == null) return;
            // Only the local player's own effects are sent. Effects played on ghost companions
            // would otherwise be echoed back.
            if (GhostRegistry.IsGhostPlayer(player.Pointer) || !GameState.IsLocalPlayer(player)) return;
            string effect = param.StringParam;
            var transform = param.TransformInst;
            if (string.IsNullOrEmpty(effect) || !Il2CppUtil.Alive(transform)) return;
            string path = MonsterFxSync.PathUnder(transform, player.transform);
            // An effect whose transform is not under the player's body has no path to send, so it
            // is counted and skipped.
            if (path == null) { OutsideCaster++; return; }

            float now = Time.realtimeSinceStartup;
            // This is a fixed one-second window, not a sliding one. Up to 40 effects pass in each
            // window, and the 41st and later are dropped until the window resets.
            if (now - _windowStart >= 1f) { _windowStart = now; _windowCount = 0; }
            if (++_windowCount > MaxPerSecond) { Dropped++; return; }

            var msg = new PlayerFxMsg { LevelId = GameState.CurrentLevelId, Effect = effect, Parent = path };
            var pos = param.Position;
            var rot = param.Rotation;
            var scale = param.Scale;
            // The placement order is position, then rotation, then scale, three floats each.
            // Present reads the same indices.
            msg.Placement[0] = pos.x; msg.Placement[1] = pos.y; msg.Placement[2] = pos.z;
            msg.Placement[3] = rot.x; msg.Placement[4] = rot.y; msg.Placement[5] = rot.z;
            msg.Placement[6] = scale.x; msg.Placement[7] = scale.y; msg.Placement[8] = scale.z;
            msg.World = param.BoolParam2;
            msg.WorldDelay = param.FloatParam1;
            _rt.Session.SendPlayerFx(msg);
            Sent++;
        }
        catch (Exception e) { Fail("capture", e); }
    }

    /// <summary>Plays the effects that arrived since the last tick. They are dropped while the sync
    /// is disabled or a level is loading.</summary>
    public void Tick()
    {
        if (_pending.Count == 0) return;
        // Queued effects are discarded instead of kept, so a backlog is never played late after a
        // load or a re-enable.
        if (!Enabled || GameState.IsLoadingLevel) { _pending.Clear(); return; }
        while (_pending.Count > 0)
        {
            var m = _pending.Dequeue();
            try { Present(m); }
            catch (Exception e) { Fail("present", e); }
        }
    }

    private void Present(PlayerFxMsg msg)
    {
        if (msg.LevelId != GameState.CurrentLevelId) return;
        var ghost = _rt.Ghosts.Get(msg.PeerId);
        // A ghost whose LevelId is -2 is skipped.
        if (ghost is { LevelId: -2 }) return;
        var player = ghost?.PlayerComp;
        // After this check ghost is non-null, because Alive(player) failing covers the case where
        // ghost is null.
        if (!Il2CppUtil.Alive(player) || !Il2CppUtil.Alive(ghost!.Tf)) return;
        var parent = FindParent(ghost, msg.Parent);
        if (parent == null) return;

        var p = msg.Placement;
        player.PlayEffect(0f, msg.Effect, parent,
            new Vector3(p[0], p[1], p[2]), new Vector3(p[3], p[4], p[5]), new Vector3(p[6], p[7], p[8]),
            false, msg.World, msg.WorldDelay);
        Played++;
    }

    /// <summary>Finds the parent transform on that companion's body. When the path is not found,
    /// the companion's root transform is used.</summary>
    private Transform? FindParent(RemotePlayer ghost, string path)
    {
        var hips = ghost.Tf;
        if (string.IsNullOrEmpty(path)) return hips;
        var key = (ghost.Peer.Id, path);
        // Cached transforms are checked for liveness, because a companion body that is rebuilt
        // destroys the old ones.
        if (_parents.TryGetValue(key, out var cached) && Il2CppUtil.Alive(cached)) return cached;
        var found = hips.Find(path);
        // A path that is not found falls back to the root and is not cached, so it is looked up
        // again next time.
        if (!Il2CppUtil.Alive(found)) return hips;
        _parents[key] = found;
        return found;
    }

    public void Clear()
    {
        _pending.Clear();
        _parents.Clear();
    }

    private void Fail(string what, Exception ex)
    {
        // Only the first failure is logged, so a fault that repeats every frame does not flood the
        // log. Counting continues.
        if (_failed) return;
        _failed = true;
        Log.Warn($"[PlayerFx] {what} failed; player effects continue without it: {ex.Message}");
    }

    public string Describe() =>
        $"playerFx(sent={Sent} played={Played} dropped={Dropped} outsideCaster={OutsideCaster} pending={_pending.Count})";
}
