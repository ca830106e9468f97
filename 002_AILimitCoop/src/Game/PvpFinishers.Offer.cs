using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;

namespace AILimitCoop.Game;

public static partial class PvpFinishers
{
    /// <summary>
    /// Shows the opening on the aiming button (R1): our handler goes on the local player's
    /// current action group. An offer already on that group for the same finisher is left as is;
    /// a new action group gets the registration again.
    /// </summary>
    private static void OfferOn(Player local, PvpFinisherKind kind, byte peer)
    {
        try
        {
            var g = local.CurrentActionGroup;
            if (g == null)
            {
                Unoffer();
                return;
            }
            if (_offer is { } o && o.Kind == kind && o.Peer == peer && o.Group == g.Pointer
                && g.R1Action != null && _press != null && g.R1Action.Pointer == _press.Pointer)
                return;

            Unoffer();
            // The converted delegate is kept in the field so it stays referenced while registered.
            _press ??= DelegateSupport.ConvertDelegate<Il2CppSystem.Action>((Action)Press);
            g.RegisterInputSpecialAction(GameDef.InputSettingType.RightButton, _press);
            _offer = new Offer { Kind = kind, Peer = peer, Group = g.Pointer };
            Offered++;
            Log.Info($"[PvP] {kind} on peer {peer} offered");
        }
        catch (Exception ex)
        {
            Failures++;
            Log.Debug("[PvP] offering a finisher: " + ex.Message);
        }
    }
}
