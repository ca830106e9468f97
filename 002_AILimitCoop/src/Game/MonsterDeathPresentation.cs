using AILimitCoop.Net;

namespace AILimitCoop.Game;

/// <summary>Separates a corpse's frozen animation from its still-streaming
/// disable/loot/restore lifecycle, with no Unity object in the decision path.</summary>
internal sealed class MonsterDeathPresentation
{
    public readonly MonsterState Animation = new MonsterState();
    /// <summary>
    /// Up to six layers are kept. A state carrying more than six would overrun this array.
    /// </summary>
    private readonly AnimLayerState[] _living = new AnimLayerState[6];
    private int _livingCount;

    public void Observe(MonsterState state)
    {
        bool dead = (state.Flags & MonsterFlags.Dead) != 0 || state.Hp <= 0f;
        if (!dead)
        {
            // The last living layers are snapshotted so that a death frame can be compared against
            // them.
            _livingCount = state.LayerCount;
            for (int i = 0; i < _livingCount; i++) _living[i] = state.Layers[i];
            return;
        }
        // The dead state is copied into Animation, which then serves as the frozen pose.
        RemoteMonster.CopyState(state, Animation);
        // Only layers present in both the dead state and the living snapshot are compared.
        for (int i = 0; i < state.LayerCount && i < _livingCount; i++)
        {
            // A layer unchanged since life, with the same hash and generation, has its hash zeroed
            // so that it does not replay that state.
            if (state.Layers[i].Hash == _living[i].Hash
                && state.Layers[i].Generation == _living[i].Generation)
                Animation.Layers[i].Hash = 0;   // retain the previous death Any State transition
        }
    }
}
