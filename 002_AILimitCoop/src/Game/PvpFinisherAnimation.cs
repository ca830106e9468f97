using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Plays the stock execution animation for the local player when it starts a
/// finisher, and holds the player still for it. The hit itself is applied on
/// the victim's client.
/// </summary>
public static class PvpFinisherAnimation
{
    /// <summary>
    /// Seconds the attacker counts as busy after starting. PvpFinishers sets its busy window from
    /// this and offers nothing during it.
    /// </summary>
    public const float OwnDuration = 3.4f;

    private const float ShowTime = 3f;

    /// <summary>
    /// One empty array, made on first use and reused for every SetCannotControl call.
    /// </summary>
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<GameDef.InputSettingType> _noExceptions;

    public static int Played;
    public static int Failures;

    // The game's own clip names, with the stock names as a fallback.
    private static string Clip(PvpFinisherKind kind)
    {
        // If reading the game's names throws or gives an empty name, the stock names are used
        // instead.
        try
        {
            var name = kind == PvpFinisherKind.Backstab ? AnimatorDefine.Animation.BackStab.Name : AnimatorDefine.Animation.Decapitate.Name;
            if (!string.IsNullOrEmpty(name)) return name;
        }
        catch
        {
        }
        return kind == PvpFinisherKind.Backstab ? "BackStab" : "Decapitate";
    }

    /// <summary>The player who did it begins. Only this player's finisher; the victim's is played where it is seen.</summary>
    public static bool PlayOwn(Player local, PvpFinisherKind kind, Vector3 at, float yaw)
    {
        var m = local?.Machine;
        // Without a state machine nothing is played, and the caller then sends no hit.
        if (m == null) return false;
        var controlLost = false;
        try
        {
            // Face the target first.
            var forward = Il2CppUtil.Yaw(yaw) * Vector3.forward;
            // A failed turn is ignored, because the root rotation is still set to the same yaw
            // below.
            try
            {
                local.Rotate(forward, 1f);
            }
            catch
            {
            }
            var root = GameState.SafeRoot(local);
            if (root != null) root.rotation = Il2CppUtil.Yaw(yaw);

            var rot = Vector3.zero;
            rot.y = yaw;
            m.ShowEventCallBack(new Param
            {
                Position = at,
                Rotation = rot,
                ShowType = PlayerShowState.ShowType.Exexcuted,
                FloatParam1 = ShowTime,
                FloatParam2 = -1f,
                StringParam = Clip(kind),
                StringParam2 = "",
            });
            // From here the clip has started. A later failure still reports it as played, so the
            // caller keeps the busy window and sends the hit.
            controlLost = true;
            // Held still for the duration, as in the stock execution.
            local.SetMoveByRootMotion(null);
            _noExceptions ??= new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<GameDef.InputSettingType>(0);
            local.SetCannotControl(_noExceptions);
            Played++;
            return true;
        }
        catch (Exception ex)
        {
            Failures++;
            Log.Warn("[PvP] playing this player's finisher: " + ex.Message);
            // Control is handed back only if the clip never started.
            if (!controlLost)
            {
                try
                {
                    local.SetCanControl(null);
                }
                catch
                {
                }
            }
            return controlLost;
        }
    }
}
