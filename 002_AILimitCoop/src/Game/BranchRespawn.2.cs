/*
 * Starts the game's AfterDead show state on a player's state machine and tracks one running
 * presentation by player, start time, token and level. Active is derived from _startedAt, and
 * Cancel resets all tracking; Played, Refused and Recovered are counters that only feed
 * Diagnostics.
 */
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

// Plays the game's after-death stand-up presentation for a respawning player.
public sealed class BranchRespawn
{
    /// <summary>
    /// Passed as FloatParam1 of the show parameters, and ShowSentinel as FloatParam2.
    /// </summary>
    private const float ShowSeconds = 0.5f;
    private const float ShowSentinel = -1f;
    public const float WatchdogSeconds = 8.0f;

    private Player? _player;
    /// <summary>
    /// A value of -1 means nothing is playing; Active tests for a non-negative start time.
    /// </summary>
    private float _startedAt = -1f;
    private uint _token;
    private int _level = -1;

    public int Played;
    public int Refused;
    public int Recovered;

    public bool Active { get => _startedAt >= 0f; }
    public uint Token { get => _token; }

    // Play the presentation for this player at the given position. Returns whether it started.

    public bool Play(Player? player, Vector3 position, uint token)
    {
        // Token 0 is refused because Cancel uses 0 as the cleared token.
        if (player == null || token == UInt32.MinValue) return false;
        // A different token while active starts a new presentation over the current one.
        if (Active && _token == token) return false;   // already being shown: let it finish
        try
        {
            var machine = player.Machine;
            if (machine == null) { Refused++; Log.Debug("[Party life] no player machine for the branch wake-up"); return false; }

            var rot = Vector3.zero;
            // If the root transform cannot be read, the rotation stays zero.
            try { var tf = player.GetRootTransform(); if (tf != null) rot = tf.rotation.eulerAngles; } catch { }

            var param = new PlayerShowState.Param
            {
                Position = position, Rotation = rot,
                ShowType = PlayerShowState.ShowType.AfterDead,
                FloatParam1 = ShowSeconds,
                FloatParam2 = ShowSentinel,
                StringParam = "", StringParam2 = "",
            };
            machine.ShowEventCallBack(param);

            _player = player;
            // Uses realtimeSinceStartup, which Unity does not slow or pause with timeScale.
            _startedAt = UnityEngine.Time.realtimeSinceStartup;
            _token = token;
            _level = GameState.CurrentLevelId;
            Played++;
            Log.Info($"[Party life] playing the branch wake-up for respawn {token}");
            return true;
        }
        catch (Exception e)
        {
            Refused++;
            Log.Warn($"[Party life] branch wake-up could not start: {e.Message}");
            // Cancel is a no-op here unless an earlier presentation was active, in which case its
            // tracking is dropped too.
            Cancel("start failed");
            return false;
        }
    }

    // Stop tracking the current presentation.

    public void Cancel(string why)
    {
        // When nothing is active, the player reference is dropped without logging.
        if (!Active) { _player = null; return; }
        Log.Debug($"[Party life] branch wake-up ended: {why}");
        _player = null;
        _startedAt = -1f;
        _token = 0u;
        _level = -1;
    }

    public string Diagnostics
    {
        get => $"branchWake active={Active} played={Played} refused={Refused} recovered={Recovered}";
    }
}
