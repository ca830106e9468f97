/*
 * Supplies fixed data for a walled PvP arena: level and transfer ids, display strings looked up by
 * text id, collision boxes, decorative props, lamps and atmosphere values. Layout and Props both
 * use coordinates centred on the origin, and Props reuses the same pillar and wall offsets so each
 * look-only pillar mesh lands on the box it names in Replaces. KeepsCurrency and Inside test a
 * world position against a box around CenterX/CenterY/CenterZ, while ResumeTransfer chooses where
 * a player resumes. Nothing is stored between calls; every array-returning method builds a new
 * array each time.
 */
namespace AILimitCoop.Game;

public static class PvpArenaRules
{
    public const int LevelId = 10101;
    public const int TransferId = 1599;
    /// <summary>
    /// Derived from the transfer id: 1599 * 1000 + 1 = 1599001.
    /// </summary>
    public const int InteractiveId = TransferId * 1000 + 1;
    public const int SourceTransferId = 1503;
    public const int LitState = 1;
    public const int AreaTextId = 900090101;
    public const int NameTextId = 900090102;
    public const int LevelTextId = 900090103;
    public const int DescriptionTextId = 900090104;
    public const string AreaText = "PvP";
    public const string NameText = "PvP Arena";
    public const string LevelText = "PvP";
    public const string DescriptionText = "A walled arena above the Southwest. Players who both have PvP on can fight here. Dying here costs no crystals, and you respawn in the arena.";

    public const float CenterX = 82f;
    public const float CenterY = 60f;
    public const float CenterZ = 96f;

    public const float Size = 36f;
    public const float WallHeight = 3f;
    public const float BarrierHeight = 24f;
    public const float PillarSize = 2f;
    public const float PillarHeight = 8f;
    public const float RestOffsetZ = 12.6f;
    public const float FloorTiles = 6f;
    public const float WallTileMetres = 4f;

    public const string PillarMesh = "Scene_General_Pillar_01";
    public const string FenceMesh = "Fence2_01_LOD0";
    public const string CoverMesh = "Level_General_CementBag_01";
    public const string CabinetMesh = "Level_General_ElectricBox_02";
    public const string CrateMesh = "Level_General_Decoration_Woodenbox_01";

    public static readonly string[] FloorMaterials =
    {
        "Level_General_Concrete_Mix_02",
        "Level_1_Sewer_Floor_01",
        "Level_General_Concrete_05"
    };

    public static readonly string[] WallMaterials =
    {
        "Level_1_Sewer_Cement_Broken_01",
        "Level_1_Sewer_Wall_01",
        "Level_General_Concrete_05"
    };

    public static readonly string[] PillarMaterials =
    {
        "Level_1_Sewer_Pillar_01",
        "Level_ConcreteColumn_Pillar_03",
        "Level_1_Sewer_Wall_01"
    };

    public const float AtmosphereSize = 70f;
    public const float AtmosphereHeight = 50f;
    public const float AtmosphereY = 12f;
    public const float ExposureCompensation = -1f;
    public const float HeightFogFade = 8f;

    public readonly struct Lamp
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float Lumen;
        public readonly float Range;
        public readonly float R;
        public readonly float G;
        public readonly float B;
        public Lamp(float x, float y, float z, float lumen, float range, float r, float g, float b)
        {
            X = x;
            Y = y;
            Z = z;
            Lumen = lumen;
            Range = range;
            R = r;
            G = g;
            B = b;
        }
    }

    public enum Piece { Floor, Wall, Pillar, Barrier }

    public readonly struct Box
    {
        public readonly string Name;
        public readonly Piece Kind;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float Width;
        public readonly float Height;
        public readonly float Depth;
        public Box(string name, Piece kind, float x, float y, float z, float width, float height, float depth)
        {
            Name = name;
            Kind = kind;
            X = x;
            Y = y;
            Z = z;
            Width = width;
            Height = height;
            Depth = depth;
        }
    }

    public readonly struct Prop
    {
        public readonly string Name;
        public readonly string Mesh;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float Turn;
        public readonly float Scale;
        public readonly bool Solid;
        public readonly string Replaces;
        /// <summary>
        /// By default a prop is unrotated, at scale 1, solid, and stands in for no Layout box.
        /// </summary>
        public Prop(string name, string mesh, float x, float y, float z, float turn = 0f, float scale = 1f, bool solid = true, string replaces = null)
        {
            Name = name;
            Mesh = mesh;
            X = x;
            Y = y;
            Z = z;
            Turn = turn;
            Scale = scale;
            Solid = solid;
            Replaces = replaces;
        }
    }

    /// <summary>
    /// Returns null for any id other than the four arena text ids, so a caller can tell arena
    /// strings apart from all other ids.
    /// </summary>
    public static string Text(int id) => id switch
    {
        AreaTextId => AreaText,
        NameTextId => NameText,
        LevelTextId => LevelText,
        DescriptionTextId => DescriptionText,
        _ => null,
    };

    /// <summary>
    /// The floor is 1 unit thick and centred at y = -0.5, so its top sits at y = 0. With Size 36,
    /// half is 18, and each wall is 1 thick and centred at 18.5, so it spans 18 to 19 just outside
    /// the floor edge. The north and south walls are s + 2 = 38 wide and cover the corners. The
    /// east and west walls span only the 36 between them.
    /// </summary>
    public static Box[] Layout()
    {
        var s = Size;
        var half = s / 2f;
        var wh = WallHeight;
        var bh = BarrierHeight;
        // 36 / 4 = 9 puts each pillar halfway between the centre and a wall. Props uses the same
        // value as pillarAt.
        var pillarOffset = s / 4f;
        return new[]
        {
            new Box("Floor", Piece.Floor, 0f, -0.5f, 0f, s, 1f, s),
            new Box("WallNorth", Piece.Wall, 0f, wh / 2f, half + 0.5f, s + 2f, wh, 1f),
            new Box("WallSouth", Piece.Wall, 0f, wh / 2f, -half - 0.5f, s + 2f, wh, 1f),
            new Box("WallEast", Piece.Wall, half + 0.5f, wh / 2f, 0f, 1f, wh, s),
            new Box("WallWest", Piece.Wall, -half - 0.5f, wh / 2f, 0f, 1f, wh, s),
            new Box("PillarNorthEast", Piece.Pillar, pillarOffset, PillarSize * 2f, pillarOffset, PillarSize, PillarHeight, PillarSize),
            new Box("PillarNorthWest", Piece.Pillar, -pillarOffset, PillarSize * 2f, pillarOffset, PillarSize, PillarHeight, PillarSize),
            new Box("PillarSouthEast", Piece.Pillar, pillarOffset, PillarSize * 2f, -pillarOffset, PillarSize, PillarHeight, PillarSize),
            new Box("PillarSouthWest", Piece.Pillar, -pillarOffset, PillarSize * 2f, -pillarOffset, PillarSize, PillarHeight, PillarSize),
            new Box("BarrierNorth", Piece.Barrier, 0f, bh / 2f, half + 0.5f, s + 2f, bh, 1f),
            new Box("BarrierSouth", Piece.Barrier, 0f, bh / 2f, -half - 0.5f, s + 2f, bh, 1f),
            new Box("BarrierEast", Piece.Barrier, half + 0.5f, bh / 2f, 0f, 1f, bh, s),
            new Box("BarrierWest", Piece.Barrier, -half - 0.5f, bh / 2f, 0f, 1f, bh, s),
        };
    }

    public static Prop[] Props()
    {
        // Must equal Layout's pillarOffset (Size / 4 = 9), because these props name pillar boxes
        // in replaces and must sit at the same spot.
        const float pillarAt = 9f;
        const float innerWall = PvpArenaRules.Size / 2f;
        // 18 + 0.5 = 18.5 matches the centre line of the walls in Layout.
        const float wallAt = innerWall + 0.5f;
        const int fences = 15;
        const float rest = RestOffsetZ;

        var props = new System.Collections.Generic.List<Prop>
        {
            new Prop("LookPillarNorthEast", PillarMesh, pillarAt, 0f, pillarAt, solid: false, replaces: "PillarNorthEast"),
            new Prop("LookPillarNorthWest", PillarMesh, -pillarAt, 0f, pillarAt, solid: false, replaces: "PillarNorthWest"),
            new Prop("LookPillarSouthEast", PillarMesh, pillarAt, 0f, -pillarAt, solid: false, replaces: "PillarSouthEast"),
            new Prop("LookPillarSouthWest", PillarMesh, -pillarAt, 0f, -pillarAt, solid: false, replaces: "PillarSouthWest"),
            new Prop("CoverSouth", CoverMesh, 0f, 0f, -rest),
            new Prop("CoverEast", CoverMesh, rest, 0f, 0f, 90f),
            new Prop("CoverWest", CoverMesh, -rest, 0f, 0f, 90f),
            new Prop("CrateSouthEast", CrateMesh, 1.6f, 0f, -rest - 0.2f, 15f, 1.2f),
            new Prop("CrateSouthWest", CrateMesh, -1.7f, 0f, -rest + 0.1f, -20f, 1.2f),
            new Prop("CabinetSouthEast", CabinetMesh, innerWall - 2.5f, 0f, -innerWall + 2.5f, 45f),
            new Prop("CabinetSouthWest", CabinetMesh, -innerWall + 2.5f, 0f, -innerWall + 2.5f, -45f),
        };

        // Each pass places one fence on each of the four walls, which adds 60 fences to the 11
        // listed props. The fences are spaced 2.5 apart starting at -18 + 1.25 = -16.75, so the
        // last one sits at -16.75 + 2.5 * 14 = 18.25. Each side faces the arena with a turn of 0,
        // 180, 90 or 270.
        for (var i = 0; i < fences; i++)
        {
            var along = -innerWall + 1.25f + 2.5f * i;
            props.Add(new Prop("FenceNorth" + i, FenceMesh, along, 3f, wallAt, 0f, solid: false));
            props.Add(new Prop("FenceSouth" + i, FenceMesh, along, 3f, -wallAt, 180f, solid: false));
            props.Add(new Prop("FenceEast" + i, FenceMesh, wallAt, 3f, along, 90f, solid: false));
            props.Add(new Prop("FenceWest" + i, FenceMesh, -wallAt, 3f, along, 270f, solid: false));
        }
        return props.ToArray();
    }

    /// <summary>
    /// Four warm lamps hang at y = PillarHeight - 1 = 7, each 15.5 out along one axis, just inside
    /// the walls at 18. A brighter, cooler fifth lamp sits 14 above the centre.
    /// </summary>
    public static Lamp[] Lamps()
    {
        const float reach = 15.5f;
        return new[]
        {
            new Lamp(0f, PillarHeight - 1f, reach, 3500f, 22f, 1f, 0.82f, 0.6f),
            new Lamp(0f, PillarHeight - 1f, -reach, 3500f, 22f, 1f, 0.82f, 0.6f),
            new Lamp(reach, PillarHeight - 1f, 0f, 3500f, 22f, 1f, 0.82f, 0.6f),
            new Lamp(-reach, PillarHeight - 1f, 0f, 3500f, 22f, 1f, 0.82f, 0.6f),
            new Lamp(0f, 14f, 0f, 6000f, 30f, 0.85f, 0.9f, 1f),
        };
    }

    /// <summary>
    /// Both conditions are needed: a matching position on any other level returns false.
    /// </summary>
    public static bool KeepsCurrency(int level, float x, float y, float z) =>
        level == LevelId && Inside(x, y, z);

    /// <summary>
    /// The horizontal test allows 2 units beyond the half size, so 18 + 2 = 20 on each axis. For
    /// example, x = 101 gives |101 - 82| = 19 and is inside, while x = 103 gives 21 and is outside.
    /// The vertical range runs from 54 to 90. All bounds are inclusive.
    /// </summary>
    public static bool Inside(float x, float y, float z) =>
        System.Math.Abs(x - CenterX) <= Size / 2f + 2f &&
        System.Math.Abs(z - CenterZ) <= Size / 2f + 2f &&
        y >= CenterY - 6f &&
        y <= CenterY + 30f;

    /// <summary>
    /// Any current transfer other than the arena's passes through unchanged. From the arena
    /// transfer, the result is the recorded cameFrom, unless cameFrom is zero or below or is the
    /// arena itself, in which case the result is SourceTransferId. For example, (1599, 1200) gives
    /// 1200, (1599, 0) gives 1503, and (1599, 1599) gives 1503.
    /// </summary>
    public static int ResumeTransfer(int current, int cameFrom) =>
        current == TransferId
            ? (cameFrom > 0 && cameFrom != TransferId ? cameFrom : SourceTransferId)
            : current;
}
