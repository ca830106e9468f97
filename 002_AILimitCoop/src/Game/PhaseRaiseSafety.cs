using AILimitCoop.Net;
using AILimitCoop.UI;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Keeps the game's own end-of-phase raise from lifting a boss's next phase more than once.
///
/// The next phase of a boss is parked far below the arena until the game's end-of-phase routine
/// raises it to the arena height. When another player's game drives the boss, the next phase may
/// already be raised when this game's routine runs. In that case it is parked again first, so the
/// raise happens only once.
/// </summary>
public static class PhaseRaiseSafety
{
    /// <summary>How many raises were corrected, shown in the status line.</summary>
    public static int Corrections;

    public static void BeforeNativeRaise(MonsterActionGroupParent group)
    {
        try
        {
            // Nothing is corrected outside a connected session.
            if (group == null || CoopRuntime.Instance is not { Session.IsConnected: true })
                return;

            int nextStage = group.NextStageDefineId;
            var level = GameState.CurrentLevelRoot;
            if (nextStage <= 0 || level == null || !level.TryGetMonsterByDefineId(nextStage, out var boss) || !Il2CppUtil.Alive(boss))
                return;

            bool remote = RemoteMonsterRegistry.IsRemote(boss.Pointer);
            var bossRoot = GameState.SafeRoot(boss);
            if (bossRoot == null)
                return;

            var pos = bossRoot.position;
            float height = ArenaHeight(group);
            bool alreadyRaised = BossCutscenePolicy.PhaseAlreadyRaised(pos.y, height);

            Log.Info($"[BossPhase] phase change to {nextStage}: next phase at height {pos.y:F0}, arena {height:F0}, {(remote ? "driven by another player" : "simulated here")}{(alreadyRaised ? ", already raised" : "")}");

            // A phase simulated here is raised only by this game's own routine and is left alone.
            // So is a remote phase still parked below. The remote phase is then lowered 1000 units
            // below its current height.
            if (!remote || !alreadyRaised)
                return;

            // Already raised by the game of the player who drives it. Park it again so this game's
            // end-of-phase routine raises it only once.
            bossRoot.position = new Vector3(pos.x, pos.y - 1000f, pos.z);
            Corrections++;
            Log.Info($"[BossPhase] phase {nextStage} was already raised by the host; parked it again first so this game's phase change does not raise it, and this player, a second time");
        }
        catch (Exception ex)
        {
            // Failures are only logged and never leave this method.
            Log.Warn($"[BossPhase] phase raise check failed: {ex.Message}");
        }
    }

    public static void AfterNativeRaise(MonsterActionGroupParent group)
    {
        try
        {
            var coop = CoopRuntime.Instance;
            if (group == null || coop is not { Session.IsConnected: true })
                return;

            int nextStage = group.NextStageDefineId;
            var level = GameState.CurrentLevelRoot;
            if (nextStage <= 0 || level == null || !level.TryGetMonsterByDefineId(nextStage, out var boss) || !Il2CppUtil.Alive(boss))
                return;
            // The threat hand-over only happens on the machine that simulates the new phase.
            if (RemoteMonsterRegistry.IsRemote(boss.Pointer))
                return;

            // The group's owner is the phase that is ending. Its threat passes to the next phase.
            var previous = group._Owner;
            if (!Il2CppUtil.Alive(previous))
                return;

            coop.Threat.InheritPhase(previous!, boss);
        }
        catch (Exception ex)
        {
            Log.Warn($"[BossPhase] phase hand-over failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The height of the arena floor, judged from the local player's and the current boss's
    /// positions.
    /// </summary>
    private static float ArenaHeight(MonsterActionGroupParent group)
    {
        var player = GameState.LocalPlayer;
        var boss = group._Owner;
        // A dead or missing player or boss gives NaN as its height and false as alive, so
        // ArenaFloor can ignore it.
        bool bossAlive = Il2CppUtil.Alive(boss) && GameState.SafeHp(boss) > 0f;
        var policy = BossCutscenePolicy.ArenaFloor(
            player != null ? GameState.SafePosition(player).y : float.NaN,
            player != null && GameState.SafeHp(player) > 0f,
            bossAlive ? GameState.SafePosition(boss!).y : float.NaN,
            bossAlive);
        return policy;
    }
}
