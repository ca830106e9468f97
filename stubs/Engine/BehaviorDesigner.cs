// Stand-in for the Behavior Designer runtime the game's AI is built on: behaviour trees with their
// shared variables and enabled/paused state, the manager's list of running trees, and the task base
// types with their status. The game's own task classes live with the game's stand-ins. Nothing ticks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BehaviorDesigner.Runtime
{
    public class SharedVariable : Il2CppSystem.Object
    {
        public string Name { get; set; } = "";
        public virtual object GetValue() => null;
        public virtual void SetValue(object value) { }
    }

    public class SharedVariable<T> : SharedVariable
    {
        public T Value { get; set; }
        public override object GetValue() => Value;
        public override void SetValue(object value) => Value = (T)value;
    }

    public class SharedBool : SharedVariable<bool> { }
    public class SharedGameObject : SharedVariable<GameObject> { }

    /// <summary>A tree on a game object; started when enabled, paused or stopped when disabled.</summary>
    public class Behavior : Behaviour
    {
        public Behavior() { }
        public Behavior(IntPtr pointer) : base(pointer) { }
        public readonly List<SharedVariable> Variables = new();
        public bool isPaused { get; private set; }
        public Tasks.TaskStatus ExecutionStatus { get; private set; } = Tasks.TaskStatus.Inactive;

        public SharedVariable GetVariable(string name) => Variables.FirstOrDefault(v => v.Name == name);

        public void EnableBehavior()
        {
            isPaused = false;
            ExecutionStatus = Tasks.TaskStatus.Running;
            var running = BehaviorManager.instance.BehaviorTrees;
            if (!running.Any(t => t.behavior == this)) running.Add(new BehaviorManager.BehaviorTree { behavior = this });
        }

        public void DisableBehavior(bool pause = false, bool disableExternallyControlledBranches = true)
        {
            isPaused = pause;
            if (pause) return;
            ExecutionStatus = Tasks.TaskStatus.Inactive;
            BehaviorManager.instance.BehaviorTrees.RemoveAll(t => t.behavior == this);
        }
    }

    public class BehaviorTree : Behavior
    {
        public BehaviorTree() { }
        public BehaviorTree(IntPtr pointer) : base(pointer) { }
    }

    public sealed class BehaviorManager : Behaviour
    {
        static BehaviorManager _instance;
        public static BehaviorManager instance => _instance ? _instance : _instance = new GameObject("Behavior Manager").AddComponent<BehaviorManager>();
        /// <summary>A running tree as the manager holds it.</summary>
        public sealed class BehaviorTree : Il2CppSystem.Object
        {
            public Behavior behavior;
        }

        /// <summary>The trees running now.</summary>
        public readonly List<BehaviorTree> BehaviorTrees = new();
    }
}

namespace BehaviorDesigner.Runtime.Tasks
{
    public enum TaskStatus { Inactive = 0, Failure = 1, Success = 2, Running = 3 }

    public abstract class Task : Il2CppSystem.Object
    {
        protected Task() { }
        protected Task(IntPtr pointer) : base(pointer) { }
        /// <summary>The tree that runs the task, and the object it is on.</summary>
        public Behavior Owner { get; set; }
        public GameObject gameObject => Owner ? Owner.gameObject : null;
        public Transform transform => Owner ? Owner.transform : null;
        public virtual TaskStatus OnUpdate() => TaskStatus.Success;
    }

    public abstract class Action : Task
    {
        protected Action() { }
        protected Action(IntPtr pointer) : base(pointer) { }
    }
}
