namespace AILimitCoop.Game;

public sealed partial class SummonSync
{
    /// <summary>
    /// What one of this game's story allies does this tick. While it fights at this player's
    /// side it is shared, unless another player's ally of the same define from a lower
    /// simulator already is: then this one follows that one. An ally that leaves the fight,
    /// or a game that stops sharing, makes it this game's own again.
    /// </summary>
    private void TickAlly(Ally ally, float now)
    {
        var m = ally.Actor;
        bool recruited = Recruited(m, out var tree);
        if (!recruited || !Enabled)
        {
            string why = recruited ? "sharing is off" : "it left the fight";
            Unfollow(ally, why);
            EndSharing(ally, why);
            return;
        }

        bool fighting = false;
        try { fighting = m.IsInCombat(); } catch { }
        if (fighting) ally.LastCombat = now;

        // Another game drives it until that game's ally is gone (ForgetRemoteAlly).
        if (ally.FollowsId != 0) return;

        int other = OthersAlly(ally.Define, _rt.Session.LocalPeerId);
        if (other != 0)
        {
            EndSharing(ally, "another player's ally of the same kind leads");
            Follow(ally, other);
            return;
        }

        if (ally.SharedId == 0 && fighting && _rt.Session.IsConnected) Share(ally);

        // A shared ally, or one just given back its own mind, is given enemies of its own.
        if (ally.SharedId != 0 || now < ally.SeekUntil) GiveTarget(ally, tree, now);
    }
}
