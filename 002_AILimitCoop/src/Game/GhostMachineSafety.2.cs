/*
 * Decides through GhostRegistry whether a player or state machine belongs to a ghost. A machine
 * that is not registered is resolved through its owner and then registered, and LateMachines
 * counts those registrations.
 */
using AILimitCoop.Util;

namespace AILimitCoop.Game;

/// <summary>Recognises ghost players and their state machines, including machines created after equipment loading.</summary>
internal static class GhostMachineSafety
{
    public static long LateMachines { get; private set; }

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
        // With no ghosts or zombies registered, the owner lookup is skipped.
        if (GhostRegistry.Count == 0 && GhostRegistry.ZombieCount == 0) return false;
        try
        {
            var owner = machine.Owner;
            if (owner is null || !GhostRegistry.IsGhostPlayer(owner.Pointer)) return false;
            // Registering the machine lets later calls for it pass the direct pointer check.
            GhostRegistry.RegisterMachineForOwner(machine.Pointer, owner.Pointer);
            LateMachines++;
            Log.Info("[Ghost] protected a controller created after equipment loading");
            return true;
        }
        catch { return false; }
    }
}
