using AILimitCoop.Util;

namespace AILimitCoop.Game;

public sealed partial class EnemyHealthScaling
{
    /// <summary>
    /// Writes HP straight into the monster's model: no hurt, no death, and the DecreaseHp hook
    /// takes it as applied HP (like network HP), not as damage to rescale on.
    /// </summary>
    static void SetHpQuietly(Monster m, float hp)
    {
        var model = m?._ActorModel;
        if (model?.HP == null) return;
        bool applying = MonsterSyncClient.ApplyingNetHp;
        MonsterSyncClient.ApplyingNetHp = true;
        try { model.HP.Value = hp; }
        finally { MonsterSyncClient.ApplyingNetHp = applying; }
    }
}
