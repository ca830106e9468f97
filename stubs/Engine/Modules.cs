// Stand-in for the engine modules the co-op names beside the core: scenes (one level scene plus the
// scene that survives loads), Addressables (prefabs the host registers, instantiated for real), the
// ResourceManagement handle, Playables' director state, the NavMesh agent, the EventSystem (its Update is
// the game's UI input step), UnityEngine.UI and the seeded random generator.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        internal const int LevelHandle = 1, DontDestroyHandle = -1;
        public int handle { get; }
        internal Scene(int handle) => this.handle = handle;
        public string name => handle == DontDestroyHandle ? "DontDestroyOnLoad" : handle == LevelHandle ? "Level" : "";
        public bool isLoaded => handle != 0;
        public bool IsValid() => handle != 0;
        /// <summary>The live root objects in this scene.</summary>
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject> GetRootGameObjects()
        {
            var h = handle;
            return Object.Live.OfType<GameObject>().Where(g => g && g.transform.parent == null && g.SceneHandle == h).ToArray();
        }
    }

    /// <summary>One loaded scene, the level's; objects kept with DontDestroyOnLoad are in their own, as in Unity.</summary>
    public static class SceneManager
    {
        public static int sceneCount => 1;
        public static Scene GetSceneAt(int index) => index == 0 ? new Scene(Scene.LevelHandle) : throw new ArgumentException("Invalid scene index");
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go && go.transform.parent == null && scene.IsValid()) go.SceneHandle = scene.handle;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    /// <summary>The handle of a load or instantiation; the stand-in's operations finish at once.</summary>
    public struct AsyncOperationHandle<T>
    {
        public bool IsDone { get; internal set; }
        public AsyncOperationStatus Status { get; internal set; }
        public T Result { get; internal set; }
        public Exception OperationException { get; internal set; }
        public bool IsValid() => IsDone;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly HashSet<GameObject> Instances = new();

        /// <summary>Copies the prefab registered under the key (UnityEngine.StandIn.Assets) under the parent;
        /// fails, as for an unknown key, when none is.</summary>
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true)
        {
            var name = key?.ToString() ?? "";
            if (!StandIn.Assets.Prefabs.TryGetValue(name, out var prefab) || !prefab)
                return new AsyncOperationHandle<GameObject> { IsDone = true, Status = AsyncOperationStatus.Failed, OperationException = new InvalidOperationException($"Invalid key '{name}'") };
            var go = Object.Instantiate(prefab, parent, instantiateInWorldSpace);
            Instances.Add(go);
            return new AsyncOperationHandle<GameObject> { IsDone = true, Status = AsyncOperationStatus.Succeeded, Result = go };
        }

        /// <summary>Destroys an object InstantiateAsync made; false for any other object.</summary>
        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance is null || !Instances.Remove(instance)) return false;
            Object.Destroy(instance);
            return true;
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>The game's addressable content: prefabs by key, which the host (the game's part) registers.</summary>
    public static class Assets
    {
        public static readonly Dictionary<string, GameObject> Prefabs = new();
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused = 0, Playing = 1 }

    public sealed class PlayableDirector : Behaviour
    {
        public PlayState state { get; set; }
        public double duration { get; set; }
    }
}

namespace UnityEngine
{
    public sealed class OcclusionPortal : Component
    {
        public bool open { get; set; }
    }
}

namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Routes input to the game's uGUI; its Update is the per-frame input step.</summary>
    public class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Update() { }
    }
}

namespace UnityEngine.UI
{
    /// <summary>The base of uGUI's visual elements.</summary>
    public class Graphic : Behaviour { }
}

namespace UnityEngine
{
    /// <summary>Unity's seeded generator: its state, which can be seeded, saved and restored.</summary>
    public static class Random
    {
        [Serializable]
        public struct State
        {
            public int s0, s1, s2, s3;
        }

        public static State state { get; set; } = Seeded(Environment.TickCount);

        static State Seeded(int seed)
        {
            var s = new State { s0 = seed };
            s.s1 = (int)(1812433253u * (uint)s.s0 + 1);
            s.s2 = (int)(1812433253u * (uint)s.s1 + 1);
            s.s3 = (int)(1812433253u * (uint)s.s2 + 1);
            return s;
        }

        public static void InitState(int seed) => state = Seeded(seed);

        /// <summary>The next number of the generator's xorshift128 sequence, moving its state on.</summary>
        static uint Next()
        {
            var s = state;
            uint t = (uint)s.s0 ^ ((uint)s.s0 << 11);
            uint w = (uint)s.s3;
            w = w ^ (w >> 19) ^ t ^ (t >> 8);
            state = new State { s0 = s.s1, s1 = s.s2, s2 = s.s3, s3 = (int)w };
            return w;
        }

        /// <summary>An int from min (inclusive) to max (exclusive); min when the range is empty.</summary>
        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));

        /// <summary>A float from 0 to 1.</summary>
        public static float value => (Next() & 0xFFFFFF) / (float)0xFFFFFF;
    }
}
