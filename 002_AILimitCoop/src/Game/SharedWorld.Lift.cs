using AILimitCoop.Net;
using LevelEdit;
using UnityEngine;

namespace AILimitCoop.Game;

public sealed partial class SharedWorld
{
    /// <summary>
    /// Whether the peer stands at the car's own button: within 3 units of the car, which
    /// carries it.
    /// </summary>
    private static bool NearCarButton(Peer peer, Elevator lift)
    {
        var p = peer.LastState;
        if (p == null || lift.Elevator_Car == null) return false;
        var at = new Vector3(p.X, p.Y, p.Z);
        try
        {
            return (at - lift.Elevator_Car.position).sqrMagnitude <= 3f * 3f;
        }
        catch { }
        return false;
    }
}
