using AILimitCoop.Net;
using AILimitCoop.Util;
using SenseGame;

namespace AILimitCoop.Game
{
    /// Scales a monster's break limit by the number of players in the session, on
    /// the client that owns the monster.
    public static class BreakScaling
    {
        public static int Scaled;
        public static int Breaks;

        /// <summary>
        /// Returns a multiplier where 1 leaves the limit unchanged. It also returns 1 offline, with
        /// sync off, with resist of zero or less, for a dead monster, an NPC, a helper, or one
        /// owned elsewhere, and on any exception.
        /// </summary>
        public static float Scale(Monster m)
        {
            try
            {
                var rt = CoopRuntime.Instance;
                if (rt == null || !rt.Session.IsConnected ||
                    !CoopConfig.SyncMonsters.Value) return 1f;

                float resist = rt.Session.BreakResistPerExtraPlayer;
                if (resist <= 0f || !Il2CppUtil.Alive(m) ||
                    GameState.IsNpc(m) || GameState.IsHelper(m)) return 1f;

                // Only the client that owns this monster changes its limit.
                if (!rt.Authority.IsMine(GameState.MonsterInstanceId(m))) return 1f;

                float k = CoopDifficulty.BreakScale(
                    EnemyHealthScaling.PlayersHere(rt.Session), resist);
                // Counts calls that reduced the limit, not distinct monsters.
                if (k < 1f) Scaled++;
                return k;
            }
            catch (System.Exception e)
            {
                Log.Debug("[Difficulty] break scale: " + e.Message);
                return 1f;
            }
        }

        public static string Describe() => $"breakScaling(scaled={Scaled} breaks={Breaks})";
    }
}
