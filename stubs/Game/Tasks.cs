// Stand-in for the game's own behaviour-tree tasks (built on the Behavior Designer runtime): the sleep, reward,
// effect and audio tasks the co-op patches and reads. Plain state; the patched methods do nothing here.
using System.Runtime.CompilerServices;
using BehaviorDesigner.Runtime;
using Logic;

namespace BehaviorDesigner.Runtime.Tasks
{
    public class AISleep : Action
    {
        public SharedVariable<Monster> OwnerActor;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BossActorActive() => OwnerActor?.Value?.BossActive();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override TaskStatus OnUpdate() => OwnerActor?.Value?.SleepUpdate() ?? TaskStatus.Running;
    }

    public class CalculateReward : Action
    {
        public SharedVariable<Monster> OwnerActor;
        public GameDef.MonsterDropDefine _MonsterDropDefine;
        public BackPackManager.PickUpInfo _MyPickUpInfo;
        public Il2CppSystem.Collections.Generic.List<DropKickItemManager.DropKickInfo> _DropKickInfoList;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropItem() { }
    }

    public class EventPlayerPlayEffect : Action
    {
        public string EffectType;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override TaskStatus OnUpdate() => TaskStatus.Success;
    }

    public class EventPlayAudio : Action
    {
        public string AudioType;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override TaskStatus OnUpdate() => TaskStatus.Success;
    }
}
