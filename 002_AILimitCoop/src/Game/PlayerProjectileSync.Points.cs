using System;
using System.Collections.Generic;
using AILimitCoop.Util;

namespace AILimitCoop.Game
{
    public sealed partial class PlayerProjectileSync
    {
        /// <summary>
        /// Adds where the local player's live outgoing shots are now. The list is not cleared:
        /// callers gather other points into the same list.
        /// </summary>
        public void CollectShotPoints(List<(float X, float Y, float Z)> into, float now)
        {
            foreach (var o in _outgoing)
            {
                try
                {
                    // A shot past its life or no longer shown is about to be ended by TickOutgoing.
                    if (!Il2CppUtil.Alive(o.Object) || !o.Object.activeInHierarchy || now - o.StartedAt >= MaxLife) continue;
                    var p = o.Object.transform.position;
                    into.Add((p.x, p.y, p.z));
                }
                catch { }
            }
        }
    }
}
