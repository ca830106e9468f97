// Stand-in for the game's hit on a player body: taken through the player's damage path, scaled by the game's hostile
// ratio, and draining the sync of a body it leaves standing (the attack check and the common hit that lead here are
// in Fights.cs).

public partial class BaseGetHit
{
    /// <summary>A hit on a player body: its total hurt, scaled by the game's hostile ratio, through the player's damage
    /// path; a body it puts down stays in its death state, its sync left as it was.</summary>
    void HurtPlayer(IActor attacker, FinalAttackInfo fin)
    {
        var player = GetComponentInParent<Player>();
        if (!player) return;
        player.DecreaseHp(fin.TotalHurt * new ActorUtility().GetHostileDamageRatio(attacker, player));
        if (player.Hp > 0f) player.DrainSync(fin.EnemyConfidenceValue);
    }
}
