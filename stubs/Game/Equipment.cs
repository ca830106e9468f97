// Stand-in for the game's player body parts the co-op reads: its buff controller, its state machine's state name and
// the headwear it wears (the head's model under the body, in the head's avatar info).
using UnityEngine;
using UnityEngine.Rendering;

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

    public Player() => _MyBuffController = new BuffController(this);

    /// <summary>A copy of a body has buffs of its own and wears what it is given.</summary>
    protected override void OnCloned()
    {
        base.OnCloned();
        _MyBuffController = new BuffController(this);
        EquipmentHeadInfo = null;
    }

    /// <summary>Wears headwear <paramref name="id"/>, its model drawn under the body; an id with no headwear leaves the head bare.</summary>
    void WearHead(int id)
    {
        if (EquipmentHeadInfo?.Root) Object.Destroy(EquipmentHeadInfo.Root);
        EquipmentHeadInfo = null;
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
