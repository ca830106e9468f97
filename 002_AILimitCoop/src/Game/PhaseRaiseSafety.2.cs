using Il2CppInterop.Runtime;
using UnityEngine;
using AILimitCoop.Util;

namespace AILimitCoop.Game;

/// <summary>Stops a boss phase from being raised a second time in a shared fight.
///
/// This runs before the native phase raise. If the next phase's boss is driven by another player
/// and is already raised above the arena, it is moved down again. The native raise then does not
/// raise it a second time.</summary>
public static class PhaseRaiseSafety
{
    /// <summary>How many raisings were set back this session.</summary>
    public static int Corrections;

    public static void BeforeNativeRaise(MonsterActionGroupParent group)
    {
        try
        {
            if (group == null || CoopRuntime.Instance?.Session.IsConnected != true) return;
            var phase = group.NextStageDefineId;
            var root = GameState.CurrentLevelRoot;
            Monster boss;
            // A phase of 0 or below means there is no next stage to check.
            if (phase <= 0 || root == null || !root.TryGetMonsterByDefineId(phase, out boss) || !Il2CppUtil.Alive(boss)) return;

            var remote = RemoteMonsterRegistry.IsRemote(boss.Pointer);
            var t = GameState.SafeRoot(boss);
            if (t == null) return;
            var position = t.position;
            var arena = ArenaHeight(group);
            // When the arena is NaN, the answer depends on PhaseAlreadyRaised, which gets NaN as
            // it stands.
            var already = Net.BossCutscenePolicy.PhaseAlreadyRaised(position.y, arena);

            Log.Info($"[BossPhase] phase change to {phase}: next phase at height {position.y:F0}, arena {arena:F0}, {(remote ? "driven by another player" : "simulated here")}{(already ? ", already raised" : "")}");
            // Only a boss driven by another player is moved. A boss simulated here is left for the
            // native raise to handle normally.
            if (!remote || !already) return;

            // Moving the boss down 1000 units puts it back below the arena, so the native raise
            // that follows lifts it only once.
            t.position = new Vector3(position.x, position.y - 1000f, position.z);
            Corrections++;
            Log.Info(
                "[BossPhase] phase " + phase + " was already raised by the host; parked it again first so this game's " +
                "phase change does not raise it, and this player, a second time");
        }
        catch (Exception e)
        {
            // This is swallowed, so a failed check never blocks the native raise that comes next.
            Log.Warn("[BossPhase] phase raise check failed: " + e.Message);
        }
    }

    /// <summary>The arena height is the height of the group's owner. When the owner is not alive,
    /// the local player's height is used. It is NaN when neither is available.</summary>
    static float ArenaHeight(MonsterActionGroupParent group)
    {
        var owner = group._Owner;
        // For example, an owner at y=12 gives an arena height of 12 whatever the player's height
        // is.
        if (Il2CppUtil.Alive(owner)) return GameState.SafePosition(owner).y;

        var player = GameState.LocalPlayer;
        return player != null ? GameState.SafePosition(player).y : float.NaN;
    }
}
