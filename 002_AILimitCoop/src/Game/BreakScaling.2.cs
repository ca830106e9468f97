using AILimitCoop.Net;
using AILimitCoop.Util;

namespace AILimitCoop.Game;

// Scales a boss's break window by the number of players present, on the machine that owns
// the boss.

public static class BreakScaling
{
    /// <summary>
    /// Counts calls that returned a scale below 1, meaning the boss resists breaking more.
    /// </summary>
    public static int Scaled;     // scale results below 1
    public static int Breaks;
    public static float Scale(Monster m)
    {
        try
        {
            var rt = CoopRuntime.Instance;
            // Returns 1 (no change) whenever co-op is off, monsters are not synced, or anything
            // throws, so a single player keeps the native break window.
            if (rt is null || !rt.Session.IsConnected || !CoopConfig.SyncMonsters.Value) return 1f;

            float perPlayer = rt.Session.BreakResistPerExtraPlayer;
            // A non-positive per-player value turns scaling off, and NPCs and helpers are never
            // scaled.
            if (perPlayer <= 0f || !Il2CppUtil.Alive(m) || GameState.IsNpc(m) || GameState.IsHelper(m)) return 1f;

            int id = GameState.MonsterInstanceId(m);
            // Only the machine that owns the monster scales it.
            if (!rt.Authority.IsMine(id)) return 1f;

            // The scale depends on players present and the per-extra-player resistance, so more
            // players than one leads to a smaller window.
            float scale = Net.CoopDifficulty.BreakScale(
                EnemyHealthScaling.PlayersHere(rt.Session), perPlayer);
            if (scale < 1f) Scaled++;
            return scale;
        }
        catch (Exception e) { Log.Debug("[Difficulty] break scale: " + e.Message); return 1f; }
    }

    public static string Describe() => $"breakScaling(scaled={Scaled} breaks={Breaks})";
}
