using System;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AILimitCoop.Game
{
    public sealed partial class WeakPointSync
    {
        /// <summary>
        /// A float field of a native object at a fixed offset. An object the runtime does not
        /// know (no class behind the pointer) reads as 0, so no reach or window ever opens on it.
        /// </summary>
        private static unsafe float F(nint ptr, int offset)
        {
            if (ptr == nint.Zero || IL2CPP.il2cpp_object_get_class(ptr) == nint.Zero)
            {
                return 0f;
            }

            return *(float*)(ptr + offset);
        }

        /// <summary>A bool (byte) field of a native object at a fixed offset; false when unreadable.</summary>
        private static unsafe bool Flag(nint ptr, int offset)
        {
            if (ptr == nint.Zero || IL2CPP.il2cpp_object_get_class(ptr) == nint.Zero)
            {
                return false;
            }

            return *(byte*)(ptr + offset) != 0;
        }

        /// <summary>
        /// Whether Eirene's execution is open: the action group's flag is up, and the window it
        /// started is under way (EireneDelay in) and not over.
        /// </summary>
        private static bool EireneOpen(Monster121501NormalActionGroup g)
        {
            var ptr = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)g).Pointer;
            if (!Flag(ptr, EireneOpenFlag))
            {
                return false;
            }

            var since = Time.time - F(ptr, EireneStart);
            return since >= EireneDelay && since <= F(ptr, EireneWindow);
        }

        /// <summary>Within WandererReach of the Wanderer's root, measured on the horizontal plane.</summary>
        private static bool InWandererReach(Player player, Monster m)
        {
            try
            {
                var feet = m.GetSkeleton(ActorDefine.SkeletonType.RootTransform);
                var at = Il2CppUtil.Alive(feet) ? feet.position : GameState.SafePosition(m);
                var to = at - GameState.SafePosition(player);
                to.y = 0f;
                return to.sqrMagnitude <= WandererReach * WandererReach;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The simulator side of a teammate's execution: runs it on this game's boss with the
        /// teammate standing in, if the execution is still open here. Returns false when refused.
        /// </summary>
        private bool RunExecution(Boss boss, byte sender)
        {
            if (!Il2CppUtil.Alive(boss.Monster))
            {
                return false;
            }

            var ag = Group1209(boss);
            if (ag != null)
            {
                return ag.m_CanExcute && RunTargetExecution(boss, sender, () => ag.PlayerExcuteAction(), "crystal boss");
            }

            var wag = Group1213(boss.Monster);
            if (wag != null)
            {
                return wag.m_CanExcute && RunTargetExecution(boss, sender, () => wag.PlayerExcuteAction(), "Wanderer");
            }

            var eag = Group121501(boss.Monster);
            if (eag != null)
            {
                return EireneOpen(eag) && RunTargetExecution(boss, sender, () => eag.PlayerExcuteAction(), "Eirene");
            }

            if (!IsPersephone(boss.Monster))
            {
                return false;
            }

            // The ball must still be offering its execution here. _runningBall keeps BallExecuting
            // from sending this execution back out.
            var ball = ActiveBall(boss.Monster);
            if (ball == null || !Flag(ball.Pointer, BallOffered))
            {
                return false;
            }

            _runningBall = true;
            try
            {
                return RunTargetExecution(boss, sender, () => ball.PlayerExcuteAction(), "Persephone's ball");
            }
            finally
            {
                _runningBall = false;
            }
        }
    }
}
