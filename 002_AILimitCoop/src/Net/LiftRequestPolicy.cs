/*
 * Decides whether a lift request may move the car: invalid or same floors refuse, activation
 * allows any valid move, otherwise only the car button's one-floor step.
 */
namespace AILimitCoop.Net;

/// <summary>Pure lift-input policy, kept dependency-free so tests can check
/// it without Unity.</summary>
internal static class LiftRequestPolicy
{
    public static bool CanMove(
        bool working, int floor, int destination, int floorCount,
        bool activated, bool nearCarButton, bool up)
    {
        if (working || floor is < 1 || floor > floorCount ||
            destination is < 1 || destination > floorCount || destination == floor)
            return false;
        if (activated) return true;
        // At an end the step reverses: with 4 floors, floor 4 going up expects 3.
        var expected = up
            ? (floor < floorCount ? floor + 1 : floor - 1)
            : (floor > 1 ? floor - 1 : floor + 1);
        return nearCarButton && destination == expected;
    }
}
