using System;
using System.Collections.Generic;

namespace AILimitCoop.Game;

/// <summary>
/// The pure rules behind CutsceneSpacing: when two bodies overlap, who
/// yields, which slot a yielding peer takes and where that slot steps to.
/// </summary>
public static class CutsceneSpacingRule
{
    /// <summary>Horizontal radius within which two bodies overlap.</summary>
    public const float Overlap = 0.7f;
    /// <summary>Vertical distance within which two bodies overlap.</summary>
    public const float OverlapHeight = 1.8f;
    /// <summary>Distance between neighbouring slots.</summary>
    public const float Step = 1.2f;
    /// <summary>
    /// Seconds the window stays open after Arm.
    /// </summary>
    public const float ArmSeconds = 4f;
    public const float BossCutsceneSeconds = 8f;
    /// <summary>
    /// Metres moved in one tick that count as a placement.
    /// </summary>
    public const float PlacementJump = 4f;
    /// <summary>
    /// Seconds an overlap must last before a step.
    /// </summary>
    public const float Settle = 0.3f;
    public const float FloorBelow = 1.2f;
    public const float FloorAbove = 0.8f;

    /// <summary>
    /// A vertical cylinder. For example, dx = dz = 0.5 gives 0.5 squared metres, which is not below
    /// 0.49, so there is no overlap.
    /// </summary>
    public static bool Overlaps(float dx, float dy, float dz) =>
        dx * dx + dz * dz < Overlap * Overlap && Math.Abs(dy) < OverlapHeight;

    /// <summary>The peer with the higher id gives way.</summary>
    public static bool Yields(byte me, byte other) => other < me;

    /// <summary>The number of peers with a lower id than this one.</summary>
    public static int Slot(byte me, IEnumerable<byte> others)
    {
        int slot = 0;
        foreach (var other in others)
            if (other < me) slot++;
        return slot;
    }

    public static bool IsShowState(string stateName) =>
        stateName == "PlayerShowState" || stateName == "PlayerTimeLineShowState";

    /// <summary>Candidate offsets for a slot, in order: to the slot's side,
    /// the other side, back and forward, then the same at twice the
    /// distance.</summary>
    public static List<(float, float)> Offsets(int slot, float forwardX, float forwardZ)
    {
        // Slot 0 is treated as slot 1 so the step distance is never zero.
        if (slot < 1) slot = 1;
        float length = (float)Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
        float fx = 0f, fz = 1f;
        if (length > 0.001f)
        {
            fx = forwardX / length;
            fz = forwardZ / length;
        }
        // Right of forward in the XZ plane. Forward (0, 1) gives right (1, 0).
        float rightX = fz, rightZ = -fx;
        float side = slot % 2 == 1 ? 1f : -1f;
        // Integer division pairs slots. Slots 1 and 2 step 1.2 m, slots 3 and 4 step 2.4 m. Odd
        // slots go right first and even slots go left first, so a pair sharing a distance starts
        // on opposite sides.
        float distance = Step * ((slot + 1) / 2);
        var offsets = new List<(float, float)>(8);
        foreach (var d in new[] { distance, distance * 2f })
        {
            offsets.Add((side * rightX * d, side * rightZ * d));
            offsets.Add((-side * rightX * d, -side * rightZ * d));
            offsets.Add((-fx * d, -fz * d));
            offsets.Add((fx * d, fz * d));
        }
        return offsets;
    }

    /// <summary>
    /// Both ends of the band are inclusive.
    /// </summary>
    public static bool FloorUsable(float playerY, float floorY) =>
        floorY >= playerY - FloorBelow && floorY <= playerY + FloorAbove;
}
