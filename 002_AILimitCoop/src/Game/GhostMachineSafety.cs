using AILimitCoop.Net;
using AILimitCoop.Util;

namespace AILimitCoop.Game;

/// <summary>
/// Recognizes players and state machines that belong to ghosts. A machine created after its
/// ghost owner was registered is registered on first sight.
/// </summary>
internal static class GhostMachineSafety
{
    /// <summary>
    /// Counts machines registered late through their owner.
    /// </summary>
    public static long LateMachines { get; private set; }

    /// <summary>True when the player is a registered ghost.</summary>
    public static bool IsGhostPlayer(Player? player)
    {
        if (player is null) return false;
        try { return GhostRegistry.IsGhostPlayer(player.Pointer); }
        catch { return false; }
    }

    public static bool IsGhost(PlayerMachine? machine)
    {
        if (machine is null) return false;
        if (GhostRegistry.IsGhostMachine(machine.Pointer)) return true;
        // With no ghosts registered there is no owner to look up.
        if (GhostRegistry.Count == 0 && GhostRegistry.ZombieCount == 0) return false;
        try
        {
            var owner = machine.Owner;
            if (owner == null || !GhostRegistry.IsGhostPlayer(owner.Pointer)) return false;
            // Registering the machine means the next check hits the direct lookup.
            GhostRegistry.RegisterMachineForOwner(machine.Pointer, owner.Pointer);
            LateMachines++;
            Log.Info("[Ghost] protected a controller created after equipment loading");
            return true;
        }
        catch { return false; }
    }

}
