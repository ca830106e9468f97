// Stand-in for the RootMotion (PuppetMaster) ragdoll component the game's characters carry: its state,
// mode and weights, as plain state.
using UnityEngine;

namespace RootMotion.Dynamics
{
    public sealed class PuppetMaster : Behaviour
    {
        public enum State { Alive = 0, Dead = 1, Frozen = 2 }
        public enum Mode { Active = 0, Kinematic = 1, Disabled = 2 }
        public State state { get; set; }
        public Mode mode { get; set; } = Mode.Active;
        public float pinWeight { get; set; } = 1f;
        public float muscleWeight { get; set; } = 1f;
    }
}
