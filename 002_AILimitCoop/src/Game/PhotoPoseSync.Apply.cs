using AILimitCoop.Util;

namespace AILimitCoop.Game;

public sealed partial class PhotoPoseSync
{
    /// <summary>
    /// Holds a teammate's ghost in the pose they share: the clip is set again only when the clip,
    /// the moment or the ghost's animator changed; every tick keeps the weapons as they chose and
    /// samples the held pose.
    /// </summary>
    private void Apply(byte peer, Remote r, RemotePlayer ghost)
    {
        var anim = ghost.Anim;
        r.Hold ??= PhotoBridge.NewHold();
        if (r.Hold == null)
            return;

        if (r.HeldClip != r.Clip || r.HeldMoment != r.Moment || r.HeldAnim != anim.Pointer)
        {
            // The ghost's animator may not know the clip; the caller logs that once and releases.
            if (!PhotoBridge.HoldSet(r.Hold, anim, r.Clip, r.Moment))
                throw new InvalidOperationException($"the teammate's character has no clip '{r.Clip}'");
            if (r.HeldClip == null)
            {
                Held++;
                Log.Info($"[Photo] holding peer {peer}'s character in their photo pose {r.Clip}");
            }
            r.HeldClip = r.Clip;
            r.HeldMoment = r.Moment;
            r.HeldAnim = anim.Pointer;
            r.Failed = false;
        }

        PhotoBridge.HoldWeapons(r.Hold, r.Hidden, ghost.PlayerComp);
        PhotoBridge.HoldTick(r.Hold);
    }
}
