using BehaviorDesigner.Runtime;
using HarmonyLib;
using SenseGame;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Wasteland Wanderer back swat must never cross a teammate (they knock each other
/// over from behind).
/// </summary>
public static partial class WandererBackFall {
    // Offset of backFallCoolDown in Monster1213NormalActionGroup.
    private const int CooldownOffset = 648;
    // Extra slack around the box for foot-sample rounding vs. stage-rotated volumes.
    private const float Margin = 0.5f;

    private static bool _running;
    public static int Runs, TeammatesThrown, HostSpared;

    // Hips are 0.95 and roots sit at the feet; the sample line spans head to hips so
    // whatever the check is fed lands inside the box however its y is measured.
    private static bool Inside(System.Collections.Generic.List<(UnityEngine.Vector3 center,
                                                               UnityEngine.Vector3 size,
                                                               Quaternion rotation)> boxes,
                               Vector3 feet) {
        // With no boxes, nobody is inside.
        foreach (var safe in boxes) {
            // Undo the box rotation so the test runs along the box's own axes.
            var inv = Quaternion.Inverse(safe.rotation);
            // Three heights above the feet; any one landing inside counts.
            foreach (float h in new float[] { 0.2f, 0.9f, 1.6f }) {
                var local = inv * (new Vector3(feet.x, feet.y + h, feet.z) - safe.center);
                // Each local axis is compared straight to size plus 0.5 slack, and Abs keeps
                // negative sizes working; for example, size.x 2 passes local.x 2.4 but fails 2.6.
                if (System.Math.Abs(local.x) <= System.Math.Abs(safe.size.x) + Margin
                    && System.Math.Abs(local.y) <= System.Math.Abs(safe.size.y) + Margin
                    && System.Math.Abs(local.z) <= System.Math.Abs(safe.size.z) + Margin)
                    return true;
            }
        }
        return false;
    }

    // Captured state for running the real back fall later.
    private sealed class BackFallClosure {
        public Monster1213NormalActionGroup group = null!;
        public System.Action callback = null!;

        internal void Invoke() {
            // group is used unguarded, so it must be set before Invoke runs.
            group.PlayerOnBackFall();
        }
    }
}
