// Stand-in for the game's rest points: the transfer table's rows, the rest points and scenery of the levels that
// have them (plain data, placed when the level loads, as its scene holds them), and the transfer to a rest point.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Transfers
{
    /// <summary>The transfer table: each rest point's id and level.</summary>
    public static readonly GameDef.TransferDefine[] Rows =
    {
        new() { ID = 1503, LevelID = 10101, AreaID = 1501, NameID = 5103, LevelNameID = 5101, SortID = 1, Name = "Rest point 1503" },
        new() { ID = 8505, LevelID = 10801, AreaID = 8501, NameID = 5805, LevelNameID = 5801, SortID = 85, Name = "Rest point 8505" },
    };

    /// <summary>Each level's rest points: id and where they stand.</summary>
    static readonly Dictionary<int, (int Id, Vector3 At)[]> RestPoints = new()
    {
        [10101] = new[] { (1503, new Vector3(0f, 0f, 6f)) },
        [10801] = new[] { (8505, new Vector3(92f, -264f, -120f)) },
    };

    /// <summary>Each level's scenery: the scene root it is under, its name, centre and size.</summary>
    static readonly Dictionary<int, (string Root, string Name, Vector3 At, Vector3 Size)[]> Scenery = new()
    {
        [10801] = new[]
        {
            ("020_Environment", "Fog_Platform_01", new Vector3(92f, -266f, -129f), new Vector3(60f, 4f, 110f)),
            ("020_Environment", "Fog_Spire_01", new Vector3(70f, -249f, -100f), new Vector3(3f, 30f, 3f)),
            ("020_Environment", "Fog_Spire_02", new Vector3(114f, -249f, -158f), new Vector3(3f, 30f, 3f)),
            ("025_Props", "Fog_Lantern_01", new Vector3(100f, -263f, -140f), new Vector3(1f, 2f, 1f)),
            ("060_AirWall", "Fog_AirWall_01", new Vector3(92f, -250f, -192f), new Vector3(70f, 40f, 1f)),
            // The garden by the level's entrance.
            ("025_Props", "Scene_Garden_StreetLight_02", new Vector3(12f, -240f, -20f), new Vector3(0.4f, 5f, 0.4f)),
            ("025_Props", "Scene_Garden_Fence_01B", new Vector3(16f, -242f, -20f), new Vector3(3f, 1.2f, 0.2f)),
            ("025_Props", "Scene_General_DebrisRock_01", new Vector3(20f, -242f, -24f), new Vector3(1.5f, 1f, 1.2f)),
            ("025_Props", "Level_General_RubbleDebris_01", new Vector3(24f, -242f, -24f), new Vector3(2f, 0.5f, 2f)),
        },
    };

    static readonly List<GameObject> Placed = new();

    /// <summary>A level's rest points (under its root) and scenery (scene roots) as it loads; the last level's go.</summary>
    public static void Place(LevelRoot root)
    {
        foreach (var go in Placed) if (go) Object.Destroy(go);
        Placed.Clear();
        Transfer.ActiveTransfers = new();
        int level = root.LevelModel.ID;
        if (Scenery.TryGetValue(level, out var pieces))
            foreach (var (rootName, name, at, size) in pieces)
            {
                var parent = Placed.FirstOrDefault(go => go.name == rootName);
                if (!parent) Placed.Add(parent = new GameObject(rootName));
                var piece = new GameObject(name);
                piece.transform.SetParent(parent.transform, false);
                piece.transform.position = at;
                piece.transform.localScale = size;
                piece.AddComponent<MeshFilter>().sharedMesh = Cube(name);
                piece.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "Level_8_Garden_Floor_01" };
                piece.AddComponent<BoxCollider>().size = Vector3.one;
            }
        if (!RestPoints.TryGetValue(level, out var rests)) return;
        foreach (var (id, at) in rests)
        {
            var tree = new GameObject("Branch_" + id);
            tree.transform.SetParent(root.transform, false);
            tree.transform.position = at;
            var rest = new GameObject("Transfer_" + id).AddComponent<Transfer>();
            rest.transform.SetParent(tree.transform, false);
            rest.TransferID = id;
            rest.InteractiveID = id * 1000 + 1;
            var spawn = new GameObject("TransferPoint").transform;
            spawn.SetParent(rest.transform, false);
            spawn.localPosition = new Vector3(0f, 0f, 1.5f);
            new GameObject("Brabch_Pedestal").transform.SetParent(tree.transform, false);
            Transfer.ActiveTransfers.Add(rest);
        }
    }

    /// <summary>A piece's model: a unit cube around its centre.</summary>
    static Mesh Cube(string name)
    {
        var v = new Vector3[8];
        for (var i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
        var cube = new Mesh { name = name };
        cube.vertices = v;
        cube.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        cube.RecalculateBounds();
        return cube;
    }

    /// <summary>The game's transfer to a rest point: on its level (loading it when another is loaded), its rest point
    /// takes the player; onDone once there, onFail when the level or a rest point is not there.</summary>
    public static void Go(GameDef.TransferDefine model, Il2CppSystem.Action onDone, Il2CppSystem.Action onFail)
    {
        var loads = LevelLoadManager.Instance;
        if (loads.CurLevelRoot?.LevelModel?.ID != model.LevelID) loads.Load(model.LevelID);
        var rests = Transfer.ActiveTransfers;
        var rest = rests?.FirstOrDefault(t => t && t.TransferID == model.ID) ?? rests?.FirstOrDefault(t => t);
        if (loads.CurLevelRoot?.LevelModel?.ID != model.LevelID || !rest) { onFail?.Invoke(); return; }
        rest.TransferPlayer(model);
        onDone?.Invoke();
    }
}

public partial class Transfer
{
    /// <summary>The player stands at the transfer point of the rest point the define names (or this one's).</summary>
    void Arrive(GameDef.TransferDefine model)
    {
        var rest = Object.FindObjectsOfType<Transfer>().FirstOrDefault(t => t.TransferID == model.ID) ?? this;
        var point = rest.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "TransferPoint") ?? rest.transform;
        var player = LocalPlayerController._Instance_k__BackingField?.MainActor;
        if (player) player.transform.SetPositionAndRotation(point.position, point.rotation);
        var archive = PlayerSys.Instance?.Archive;
        if (archive != null) archive._CurrentTransferID = model.ID;
    }
}
