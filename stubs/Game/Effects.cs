// Stand-in for the game's effects and bullets: an effect is taken from the address pool, placed at its anchor
// (on it, or left in the world), plays and goes back to the pool when done; a bullet starts where its stage puts
// it and flies on until its life ends.
using UnityEngine;

public partial class Player
{
    /// <summary>Seconds an effect plays before it goes back to the pool.</summary>
    const float EffectSeconds = 1.5f;

    void Effect(string address, Transform anchor, Vector3 position, Vector3 rotation, Vector3 scale, bool world)
    {
        var pool = AddressGameObjectPool.Instance;
        if (!pool || string.IsNullOrEmpty(address) || !anchor) return;
        var rot = new Il2CppSystem.Nullable<Quaternion> { value = anchor.rotation * Quaternion.Euler(rotation), hasValue = true };
        var size = new Il2CppSystem.Nullable<Vector3> { value = scale == Vector3.zero ? Vector3.one : scale, hasValue = true };
        pool.GetGameObject(address, anchor.TransformPoint(position), rot, size, new System.Action<GameObject, Il2CppSystem.Object>((go, _) =>
        {
            if (!world) go.transform.SetParent(anchor, true);
            (go.GetComponent<ParticleSystem>() ?? go.AddComponent<ParticleSystem>()).Play();
            (go.GetComponent<PooledLife>() ?? go.AddComponent<PooledLife>()).Until = Time.time + EffectSeconds;
        }), null);
    }
}

/// <summary>A pooled object that goes back to its pool when its time is up.</summary>
internal sealed class PooledLife : MonoBehaviour
{
    public float Until;

    void Update()
    {
        if (Time.time < Until) return;
        transform.SetParent(null, true);
        if (AddressGameObjectPool.Instance) AddressGameObjectPool.Instance.ReleaseGameObject(gameObject);
        else gameObject.SetActive(false);
    }
}

/// <summary>A flying bullet moves along its forward.</summary>
public partial class Bullet
{
    public float Speed = 20f;

    void Update() => transform.position += transform.forward * (Speed * Time.deltaTime);
}

namespace Bullets
{
    public partial class BulletFactory
    {
        /// <summary>Seconds a bullet flies.</summary>
        const float Life = 2f;

        /// <summary>The bullet starts on its owner and moves with it until it flies.</summary>
        void Follow()
        {
            var owner = __Owner_k__BackingField;
            if (_BulletObject_k__BackingField && owner) _BulletObject_k__BackingField.transform.SetParent(owner.transform, true);
        }

        /// <summary>The bullet starts where it is, in the world.</summary>
        void World()
        {
            if (_BulletObject_k__BackingField) _BulletObject_k__BackingField.transform.SetParent(null, true);
        }

        /// <summary>The bullet leaves its start and flies until its life is over.</summary>
        void Fly()
        {
            var go = _BulletObject_k__BackingField;
            if (!go) return;
            go.transform.SetParent(null, true);
            transform = go.transform;
            (go.GetComponent<Bullet>() ?? go.AddComponent<Bullet>()).enabled = true;
            (go.GetComponent<PooledLife>() ?? go.AddComponent<PooledLife>()).Until = Time.time + Life;
        }
    }
}
