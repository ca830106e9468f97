/*
 * Starts the game's branch respawn-point show on a player by passing a show parameter to the
 * player's state machine, and tracks that single show by its token. Play fills in the player's
 * current root rotation, records the player, start time, token and level on success, and counts
 * refusals. Cancel clears the record.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using SenseGame;
using UnityEngine;

namespace AILimitCoop.Game
{
    /// Plays the game's own branch wake-up show on a player through its state machine.
    public sealed class BranchRespawn
    {
        private Player _player;
        private float _startedAt = -1f;
        private int _level = -1;
        private uint _token;

        public int Played;
        public int Refused;
        public int Recovered;

        /// <summary>
        /// Active as long as a start time is recorded; Cancel sets the start time back to -1.
        /// </summary>
        public bool Active => _startedAt >= 0f;
        public uint Token => _token;

        public const float WatchdogSeconds = 8f;

        private const float ShowSeconds = 0.5f;
        private const float ShowSentinel = -1f;

        public bool Play(Player player, Vector3 position, uint token)
        {
            if (player == null || token == 0u) return false;
            // A zero token is rejected, and the same token again while its show is active is
            // ignored; a different token replaces the recorded show.
            if (Active && _token == token) return false;

            try
            {
                var machine = player.Machine;
                if (machine == null)
                {
                    Refused++;
                    Log.Debug("[Party life] no player machine for the branch wake-up");
                    return false;
                }

                Vector3 rotation = Vector3.zero;
                // A missing or failing root transform leaves the rotation at zero instead of
                // refusing the show.
                try
                {
                    var root = player.GetRootTransform();
                    if (root != null) rotation = root.rotation.eulerAngles;
                }
                catch { }

                var show = new Param
                {
                    Position = position,
                    Rotation = rotation,
                    ShowType = PlayerShowState.ShowType.BranchRespawnPointShow,
                    FloatParam1 = ShowSeconds,
                    FloatParam2 = ShowSentinel,
                    StringParam = "",
                    StringParam2 = ""
                };

                machine.ShowEventCallBack(show);
                // State is recorded only after the machine has taken the show without throwing.
                _player = player;
                _startedAt = Time.realtimeSinceStartup;
                _token = token;
                _level = GameState.CurrentLevelId;
                Played++;
                Log.Info("[Party life] playing the branch wake-up for respawn " + token);
                return true;
            }
            catch (System.Exception e)
            {
                Refused++;
                Log.Warn("[Party life] branch wake-up could not start: " + e.Message);
                // This Cancel also clears any show already recorded under an earlier token.
                Cancel("start failed");
                return false;
            }
        }

        public void Cancel(string why)
        {
            // With no show active, only the player reference is cleared.
            if (!Active)
            {
                _player = null;
                return;
            }
            Log.Debug("[Party life] branch wake-up ended: " + why);
            _player = null;
            _startedAt = -1f;
            _token = 0u;
            _level = -1;
        }

        public string Diagnostics =>
            $"branchWake active={Active} played={Played} refused={Refused} recovered={Recovered}";
    }
}
