// Stand-in for the game's player body parts the co-op reads: its buff controller and action group, its sync (drained
// by hits: at none the body is weak for a while) and the headwear it wears (the head's model under the body, in the
// head's avatar info).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

public partial class Player
{
    /// <summary>The characters' toon shader, with its texture maps.</summary>
    static Shader _toon;

    static Shader Toon()
    {
        if (_toon) return _toon;
        _toon = new Shader { name = "Toon" };
        foreach (var map in new[] { "_BaseColorMap", "_NormalMap", "_MaskMap", "_ShadowColorTexture" })
            _toon.Properties.Add((map, ShaderPropertyType.Texture));
        return _toon;
    }

    /// <summary>A full sync, and how long a body with none stays weak.</summary>
    public const float SyncMax = 100f, WeakSeconds = 4.6f;

    static readonly List<Player> Weak = new();
    float _weakUntil;

    public Player()
    {
        _MyBuffController = new BuffController(this);
        CurrentActionGroup = new PlayerActionGroupParent { _Owner = this };
        _ActorModel.Confidence.Value = SyncMax;
    }

    /// <summary>A copy of a body has health, buffs, actions and a sync of its own and wears what it is given.</summary>
    protected override void OnCloned()
    {
        base.OnCloned();
        _MyBuffController = new BuffController(this);
        CurrentActionGroup = new PlayerActionGroupParent { _Owner = this };
        var hp = Hp;
        _ActorModel = SenseGame.Logic.CommonModel.Full(HpMax);
        Hp = hp;
        _ActorModel.Confidence.Value = SyncMax;
        EquipmentHeadInfo = null;
    }

    /// <summary>A hit drains the sync; with none left the body goes weak for WeakSeconds, then stands with a full sync.</summary>
    public void DrainSync(float by)
    {
        if (!(by > 0f) || Weak.Contains(this)) return;
        var sync = _ActorModel.Confidence;
        sync.Value = Mathf.Max(0f, sync.Value - by);
        if (sync.Value > 0f || !Machine) return;
        (Machine.CurrentState, Machine.CurrentStateName) = (new PlayerWeakState(), nameof(PlayerWeakState));
        _weakUntil = Time.time + WeakSeconds;
        if (Weak.Count == 0) EngineLoop.BeforeUpdate.Add(Recover);
        Weak.Add(this);
    }

    static void Recover()
    {
        foreach (var p in Weak.ToArray())
        {
            if (p && Time.time < p._weakUntil) continue;
            Weak.Remove(p);
            if (!p) continue;
            p._ActorModel.Confidence.Value = SyncMax;
            if (p.Machine && p.Machine.CurrentStateName == nameof(PlayerWeakState)) (p.Machine.CurrentState, p.Machine.CurrentStateName) = (null, "PlayerMoveState");
        }
        if (Weak.Count == 0) EngineLoop.BeforeUpdate.Remove(Recover);
    }

    /// <summary>Wears headwear <paramref name="id"/>, its model drawn under the body; an id with no headwear leaves the head bare (define id 0).</summary>
    void WearHead(int id)
    {
        if (EquipmentHeadInfo?.Root) Object.Destroy(EquipmentHeadInfo.Root);
        EquipmentHeadInfo = new EquipmentAvatarInfo();
        var table = GlobalConfig.ConfigData?._HeadwearByID;
        if (table == null || !table.TryGetValue(id, out var define)) return;
        var root = new GameObject("Head_" + id);
        root.transform.SetParent(transform, false);
        var model = new GameObject(define.Model).AddComponent<SkinnedMeshRenderer>();
        model.transform.SetParent(root.transform, false);
        model.sharedMaterial = new Material(Toon()) { name = define.Model };
        EquipmentHeadInfo = new EquipmentAvatarInfo
        {
            EquipmentDefineId = id,
            Root = root,
            SkinnedMeshRenderer = new() { model },
            ExtendRenderer = new(),
        };
    }
}
