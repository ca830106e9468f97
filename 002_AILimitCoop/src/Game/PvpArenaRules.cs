/*
 * Describes the PvP fog arena as static data and answers questions about it. FogStructures lays
 * out the dais, terraces, diagonal walls and gate as boxes and props from the Standing, Platform
 * and Stairs helpers. The result is stored once in FogBuilt, which the Fog initializer then reads.
 * Static initializers run in textual order, so FogBuilt must stay above Fog, and Fog above All.
 * The lookups, position tests and text resolution all search All. TopCap is independent of the
 * arena: it builds a lid mesh over the open top rim of any triangle mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AILimitCoop.Game
{
    // The arena's layout, lookups and texts. They need no runtime, so they build and test anywhere.
    public static class PvpArenaRules
    {
        // Each tread rises 0.2 m over a 0.4 m run.
        public const float StepRise = 0.2f;
        public const float StepRun = 0.4f;
        /// <summary>
        /// Lifts the Platform top slab so its upper face sits 0.01 above the platform's own top.
        /// </summary>
        public const float TopLift = 0.01f;
        // How far a standing box reaches below its floor.
        public const float Sink = 0.15f;
        public const float PropSink = 0.03f;
        public const string HlodContainer = "HLOD";
        public const string HlodStandIn = "HLODRoot";

        public const float FallDepth = 6f;

        public const int AreaTextId = 900090101;
        public const string AreaText = "PvP";

        private const float FogFloor = -286.10f;
        /// <summary>
        /// Sits 0.05 below FogFloor, so floor boxes start just under that level while props use
        /// FogFloor - 0.08.
        /// </summary>
        public const float FogSurface = FogFloor - 0.05f;

        private const string Rubble = "Level_General_RubbleDebris_01";
        private const string Block = "Scene_General_DebrisRock_01";
        private const string Fence01B = "Scene_Garden_Fence_01B";
        private const string GardenLamp = "Scene_Garden_StreetLight_02";
        // The arena's centre on the fog level.
        public const float FogMiddleX = 92f;
        /// <summary>
        /// Every box, prop and lamp of the fog arena is placed relative to this point.
        /// </summary>
        public const float FogMiddleZ = -154f;

        // The dais: a low square with a flight of treads on each side.
        public const float DaisSize = 14f;
        public const float DaisHeight = 0.8f;
        public const float TerraceOffset = 22f;
        public const float TerraceWidth = 6f;
        public const float TerraceLength = 18f;
        public const float TerraceHeight = 2.4f;

        // The ring: a wall on each diagonal, broken toward its outer end.
        public const float WallRing = 15f;
        public const float WallLength = 7f;
        public const float WallThick = 0.9f;
        public const float WallHeight = 3f;
        public const float BrokenLength = 2.5f;
        public const float BrokenHeight = 1.4f;

        public const float GateZ = FogMiddleZ + 26f;
        public const float GateHalfGap = 4f;
        public const float GatePost = 1.4f;
        public const float GatePostHeight = 4f;

        public const int GroundLayer = 17;
        public const int FallbackTransferId = 1503;
        public const int LitState = 1;

        /// <summary>
        /// Unit signs for the four quadrants, used both for the dais corners and for the ring
        /// walls.
        /// </summary>
        private static readonly (float, float)[] Diagonals =
        {
            (1f, 1f), (-1f, 1f), (1f, -1f), (-1f, -1f)
        };

        /// <summary>
        /// Y is the box centre. The box extends Sink below the floor and reaches exactly height
        /// above it. For height 0.8, the box is 0.95 tall and centred at floor + 0.325, so it spans
        /// floor - 0.15 to floor + 0.8.
        /// </summary>
        public static Box Standing(
            string name, Piece kind, float x, float floor, float z,
            float width, float height, float depth, float turn = 0f) =>
            new Box(name, kind, x, floor + (height - Sink) / 2f, z, width, height + Sink, depth, turn);

        public static void Platform(
            List<Box> boxes, string name, float x, float floor, float z,
            float width, float depth, float height)
        {
            // The body and its top are separate boxes so they can take Piece.Platform and
            // Piece.Top respectively.
            boxes.Add(Standing(name, Piece.Platform, x, floor, z, width, height, depth));
            // The 0.1 slab is centred at floor + height - 0.04, spanning height - 0.09 to height +
            // 0.01, and overhangs the body by 0.05 on each side.
            boxes.Add(new Box(name + "Top", Piece.Top,
                x, floor + height - 0.05f + TopLift, z, width + 0.1f, 0.1f, depth + 0.1f));
        }

        // A flight from the floor up to a platform, its foot at (footX, footZ) climbing along (dirX, dirZ).
        public static void Stairs(
            List<Box> boxes, string name, float footX, float floor, float footZ,
            float dirX, float dirZ, float width, float rise)
        {
            // Rise is rounded to whole 0.2 treads. A 0.8 dais gives 4 steps and a run of 1.6, and
            // a 2.4 terrace gives 12 steps and a run of 4.8. The callers place each foot exactly
            // one run out, so the last tread meets the platform edge.
            int steps = (int)Math.Round(rise / StepRise);
            float run = steps * StepRun;
            // True when the flight climbs along Z, in which case the tread width lies along X.
            bool alongX = dirX == 0f;

            for (int i = 0; i < steps; i++)
            {
                // Tread i is centred half a run into its slot and is (i + 1) * 0.2 tall. With a
                // 0.4 run, the dais treads sit at 0.2, 0.6, 1.0 and 1.4 from the foot.
                float lead = (i + 0.5f) * StepRun;
                float top = (i + 1) * StepRise;
                boxes.Add(Standing(
                    $"{name}Step{i}", Piece.Step,
                    footX + dirX * lead, floor, footZ + dirZ * lead,
                    alongX ? width : StepRun, top, alongX ? StepRun : width));
            }

            // One ramp over the hypotenuse, lifted so its surface is the hypotenuse itself
            // rather than a chord across it.
            double surface = Math.Atan2(rise, run);
            // The extra StepRun lengthens the ramp by 0.2 past each end of the slope. For the
            // dais, atan2(0.8, 1.6) is about 26.6 degrees and the length is 1.789 + 0.4 = 2.189.
            float hypotenuse = (float)Math.Sqrt(run * run + rise * rise) + StepRun;
            // The ramp is centred on the slope midpoint, then shifted by Sink (0.15, half its 0.3
            // thickness) along the downward normal. For the dais this puts it at 0.867 along and
            // 0.266 up.
            float ride = run / 2f + Sink * (float)Math.Sin(surface);
            float lift = rise / 2f - Sink * (float)Math.Cos(surface);
            // Yaw 0, 180, 90 or 270 faces the +Z, -Z, +X or -X climb direction. Any non-axis
            // direction falls to 270.
            float rampYaw = dirZ > 0f ? 0f : dirZ < 0f ? 180f
                : dirX > 0f ? 90f : 270f;
            // The pitch is the negative slope angle in degrees, carried in Box.Tilt.
            float rampPitch = -(float)(surface * 180.0 / Math.PI);

            boxes.Add(new Box(name + "Ramp", Piece.Ramp,
                footX + dirX * ride, floor + lift, footZ + dirZ * ride,
                width, 0.3f, hypotenuse, rampYaw, rampPitch));

            // Cheeks along both sides of the flight.
            float side = rise / (float)Math.Cos(surface) + 0.3f;
            // Each cheek is moved down its own half-height along the slope normal, just as the
            // ramp is, so its top edge lies on the slope. For the dais, side = 0.8 / 0.894 + 0.3 =
            // 1.194.
            float inward = run / 2f + side / 2f * (float)Math.Sin(surface);
            float risen = rise / 2f - side / 2f * (float)Math.Cos(surface);
            foreach (float s in new[] { 1f, -1f })
            {
                // The 0.1-thick cheeks sit just outside the flight's width, one on each side.
                float across = s * (width / 2f + 0.05f);
                boxes.Add(new Box(name + "Cheek", Piece.Ramp,
                    footX + dirX * inward + (alongX ? across : 0f), floor + risen,
                    footZ + dirZ * inward + (alongX ? 0f : across),
                    0.1f, side, hypotenuse, rampYaw, rampPitch));
            }
        }

        // A triangle fan over the top rim of a mesh (interleaved XYZ, Y up): vertices are welded
        // at millimetre precision, boundary edges within tolerance of the highest point are
        // chained into closed loops, and each loop is fanned from its centroid.
        public static float[] TopCap(float[] xyz, int[] tris, float tolerance)
        {
            int count = xyz.Length / 3;
            // Empty vertex data, or fewer than three indices, yields an empty cap.
            if (count == 0 || tris.Length < 3) return Array.Empty<float>();

            int[] map = new int[count];
            var index = new Dictionary<(long, long, long), int>();
            float top = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                // Coordinates are rounded to whole millimetres, so vertices closer than about 0.5
                // mm share one key. Every later step works on the first vertex index stored for
                // each key.
                var key = ((long)Math.Round(xyz[3 * i] * 1e3f),
                           (long)Math.Round(xyz[3 * i + 1] * 1e3f),
                           (long)Math.Round(xyz[3 * i + 2] * 1e3f));
                if (!index.TryGetValue(key, out int keeper)) { index[key] = keeper = i; }
                map[i] = keeper;
                top = Math.Max(top, xyz[3 * i + 1]);
            }
            // The rim is everything within tolerance below the highest Y of any vertex.
            bool High(int v) => xyz[3 * v + 1] >= top - tolerance;

            var edge = new Dictionary<(int, int), int>();
            for (int t = 0; t + 2 < tris.Length; t += 3)
                for (int j = 0; j < 3; j++)
                {
                    int a = map[tris[t + j]];
                    int b = map[tris[t + (j + 1) % 3]];
                    // Edges that collapse after welding are skipped. The key is ordered, so each
                    // undirected edge is counted once per triangle that uses it.
                    if (a == b) continue;
                    var key = a < b ? (a, b) : (b, a);
                    edge[key] = edge.TryGetValue(key, out int n) ? n + 1 : 1;
                }

            // The boundary at the top: one outgoing arc per rim vertex, chained into loops.
            var next = new Dictionary<int, int>();
            var ring = new Dictionary<int, List<int>>();
            foreach (var kv in edge)
                if (kv.Value == 1 && High(kv.Key.Item1) && High(kv.Key.Item2))
                {
                    // Rim edges are gathered per vertex, then walked so each arc follows the last.
                    if (!ring.ContainsKey(kv.Key.Item1)) ring[kv.Key.Item1] = new List<int>();
                    if (!ring.ContainsKey(kv.Key.Item2)) ring[kv.Key.Item2] = new List<int>();
                    ring[kv.Key.Item1].Add(kv.Key.Item2);
                    ring[kv.Key.Item2].Add(kv.Key.Item1);
                }
            foreach (int s in ring.Keys)
            {
                // Each vertex takes at most one outgoing arc, never back along the edge it was
                // entered by.
                int prev = -1, v = s;
                while (!next.ContainsKey(v))
                {
                    // The neighbour must not be the vertex just left, and must not already point
                    // back here. This stops a walk from bouncing along a single edge.
                    int w = ring[v].FindIndex(u => u != prev && (!next.ContainsKey(u) || next[u] != v));
                    // A dead end leaves the chain open, and the next start key continues from
                    // there.
                    if (w < 0) break;
                    next[v] = ring[v][w];
                    prev = v;
                    v = next[v];
                }
            }

            var cap = new List<float>();
            var walked = new HashSet<int>();
            // Following next from an unwalked vertex collects one loop. Vertices on an open chain
            // are marked as walked too, so they are never reused.
            foreach (int start in new List<int>(next.Keys))
            {
                if (walked.Contains(start)) continue;
                var loop = new List<int>();
                int v = start;
                while (!walked.Contains(v) && next.TryGetValue(v, out int step))
                {
                    walked.Add(v);
                    loop.Add(v);
                    v = step;
                }
                // Only walks that return to their start with at least three vertices are capped.
                // Open chains and stray arcs add nothing.
                if (v != start || loop.Count < 3) continue;

                // The fan centre is the plain average of the loop's vertices, including their Y,
                // so a tilted rim gets a centre inside its height range.
                float cx = 0f, cy = 0f, cz = 0f;
                foreach (int u in loop) { cx += xyz[3 * u]; cy += xyz[3 * u + 1]; cz += xyz[3 * u + 2]; }
                cx /= loop.Count; cy /= loop.Count; cz /= loop.Count;

                for (int j = 0; j < loop.Count; j++)
                {
                    int a = loop[j], b = loop[(j + 1) % loop.Count];
                    float ax = xyz[3 * a], az = xyz[3 * a + 2];
                    float bx = xyz[3 * b], bz = xyz[3 * b + 2];
                    // This is the XZ cross product of a and b around the centre. With centre
                    // (0,0), a = (1,0) and b = (0,1), it is -1, so a and b swap. After the swap,
                    // every triangle has the same sign.
                    float cross = (az - cz) * (bx - cx) - (ax - cx) * (bz - cz);
                    if (cross < 0f) { var t = a; a = b; b = t; }
                    // Each fan triangle adds nine floats: centre, a, b.
                    cap.Add(cx); cap.Add(cy); cap.Add(cz);
                    cap.Add(xyz[3 * a]); cap.Add(xyz[3 * a + 1]); cap.Add(xyz[3 * a + 2]);
                    cap.Add(xyz[3 * b]); cap.Add(xyz[3 * b + 1]); cap.Add(xyz[3 * b + 2]);
                }
            }
            return cap.ToArray();
        }

        /// <summary>
        /// The lamp height is given relative to FogFloor, and the light is a pale blue (0.55, 0.82,
        /// 1).
        /// </summary>
        private static Lamp Blue(float x, float lift, float z, float lumen, float range) =>
            new Lamp(x, FogFloor + lift, z, lumen, range, 0.55f, 0.82f, 1f);

        private static (Box[] boxes, Prop[] props) FogStructures()
        {
            Prop Fence(float x, float y, float z, float turn) =>
                new Prop(Fence01B, x, y, z, turn, 1.2f, 1f);

            float mx = FogMiddleX, mz = FogMiddleZ;
            // Boxes start on FogSurface, while props are set 0.08 below FogFloor.
            float floor = FogSurface, sunk = FogFloor - 0.08f;
            var boxes = new List<Box>();
            var props = new List<Prop>();

            float run = DaisSize / 2f, overrun = 1.6f;
            Platform(boxes, "Dais", mx, floor, mz, DaisSize, DaisSize, DaisHeight);
            // The feet are 7 + 1.6 = 8.6 from the middle, and each flight climbs toward the dais.
            // The 1.6 overrun equals the run of the four-step flight.
            Stairs(boxes, "DaisStairsNorth", mx, floor, mz + run + overrun, 0f, -1f, DaisSize, DaisHeight);
            Stairs(boxes, "DaisStairsSouth", mx, floor, mz - run - overrun, 0f, 1f, DaisSize, DaisHeight);
            Stairs(boxes, "DaisStairsEast", mx + run + overrun, floor, mz, -1f, 0f, DaisSize, DaisHeight);
            Stairs(boxes, "DaisStairsWest", mx - run - overrun, floor, mz, 1f, 0f, DaisSize, DaisHeight);

            // The corners the four stairs leave exposed.
            foreach (var (qx, qz) in Diagonals)
                boxes.Add(Standing("DaisCorner", Piece.Block,
                    mx + qx * (run + overrun / 2f), floor, mz + qz * (run + overrun / 2f),
                    overrun, DaisHeight, overrun));

            props.Add(new Prop(GardenLamp, mx, floor + DaisHeight, mz, 0f, 0.45f, 0.4f));

            // Two terraces, each with a flight on both ends.
            float tz = 4.8f, climb = TerraceLength / 2f + tz;
            foreach (float s in new[] { 1f, -1f })
            {
                float tx = mx + s * TerraceOffset;
                Platform(boxes, "Terrace", tx, floor, mz, TerraceWidth, TerraceLength, TerraceHeight);
                Stairs(boxes, "TerraceStairsNorth", tx, floor, mz + climb, 0f, -1f, TerraceWidth, TerraceHeight);
                Stairs(boxes, "TerraceStairsSouth", tx, floor, mz - climb, 0f, 1f, TerraceWidth, TerraceHeight);
                for (int i = 0; i < 4; i++)
                    props.Add(Fence(tx + s * (TerraceWidth / 2f - 0.2f), floor + TerraceHeight,
                        mz - 6.3f + 4.2f * i, 90f));
            }

            // The ring: a wall on each diagonal, whole up to the break, then a low broken piece.
            float apothem = WallRing / (float)Math.Sqrt(2d), broken = 4.5f;
            foreach (var (sx, sz) in Diagonals)
            {
                float cx = mx + sx * apothem, cz = mz + sz * apothem;
                float tilt = 45f * sx * sz;
                double heel = tilt * Math.PI / 180d;
                float alongX = (float)Math.Cos(heel), alongZ = -(float)Math.Sin(heel);
                // The wall runs at ±45 degrees, across its diagonal. Its direction is flipped so
                // its Z part has the sign of sz, making the broken piece the end farther out in Z.
                if (alongZ * sz < 0f) { alongX = -alongX; alongZ = -alongZ; }
                // The whole part is 4.5 long, centred 1.25 back from the wall centre, spanning
                // -3.5 to 1.0. The broken part, centred at 2.25, spans 1.0 to 3.5. Together they
                // fill the 7 m WallLength.
                float ahead = broken / 2f - WallLength / 2f;
                float rest = broken + BrokenLength / 2f - WallLength / 2f;
                boxes.Add(Standing("Wall", Piece.Wall,
                    cx + alongX * ahead, floor, cz + alongZ * ahead,
                    broken, WallHeight, WallThick, turn: tilt));
                boxes.Add(Standing("WallBroken", Piece.Wall,
                    cx + alongX * rest, floor, cz + alongZ * rest,
                    BrokenLength, BrokenHeight, WallThick, turn: tilt));

                // At 4.9 along, the block sits 1.4 past the end of the broken piece. Its turn adds
                // 25 degrees mirrored by quadrant.
                float mount = broken + 0.4f;
                props.Add(new Prop(Block, cx + alongX * mount, sunk, cz + alongZ * mount,
                    turn: tilt + 25f * sx, 0.3f, WallThick, cap: true));

                // The rubble sits 2.8 farther out along the diagonal than the wall centre.
                float near = 2.8f / (float)Math.Sqrt(2d);
                props.Add(new Prop(Rubble, cx + sx * near, sunk, cz + sz * near, tilt, 0.7f, DaisHeight));
            }

            // The gate: two capped posts with fences running outward from them.
            foreach (float s in new[] { 1f, -1f })
            {
                float gx = mx + s * GateHalfGap;
                boxes.Add(Standing("GatePost", Piece.Block, gx, floor, GateZ, GatePost, GatePostHeight, GatePost));
                // The cap is 0.3 thick, centred at floor + 4.15, so it spans the post top at floor
                // + 4.0 to floor + 4.3 and overhangs it by 0.2 on each side.
                boxes.Add(new Box("GatePostCap", Piece.Block,
                    gx, floor + GatePostHeight + Sink, GateZ, GatePost + 0.4f, 0.3f, GatePost + 0.4f));
                for (int i = 0; i < 2; i++)
                    props.Add(Fence(mx + s * (6.7999997f + 4.2f * i), sunk, GateZ, 0f));
            }

            return (boxes.ToArray(), props.ToArray());
        }

        /// <summary>
        /// This is built once. Fog's initializer below reads this field, so the two must keep this
        /// order.
        /// </summary>
        private static readonly (Box[] boxes, Prop[] props) FogBuilt = FogStructures();

        public static readonly Arena Fog = new Arena
        {
            Key = "fog",
            TransferId = 1598,
            InteractiveId = 1598001,
            LevelId = 10801,
            SourceTransferId = 8505,
            MinX = 57f,
            MinY = -288f,
            MinZ = -192f,
            MaxX = 127f,
            MaxY = -240f,
            MaxZ = -66f,
            Margin = 35f,
            Lift = -400f,
            RestX = FogMiddleX,
            RestY = FogFloor,
            RestZ = -120f,
            RestTurn = 0f,
            Sources = new[]
            {
                "020_Environment", "025_Props", "010_Lighting", "060_AirWall",
                "LevelRoot/AirWall", "030_Effects/Ef_Environment_Smoke_Ring"
            },
            Skip = new[] { HlodStandIn },
            NameTextId = 900090105,
            LevelTextId = 900090106,
            DescriptionTextId = 900090107,
            NameText = "The Abyssal Dial",
            DescriptionText = "A ring of spires on a stone platform, deep in the fog.",
            NameTextZh = "深渊日晷",
            DescriptionTextZh = "深雾之中，尖塔环绕的石台。",
            MenuPicture = "AILT_PvpFog",
            PictureResource = "fog.jpg",
            Air = new Air
            {
                ProfileFrom = "Alpha_Sky and Fog_Local_01",
                MeanFreePath = 45f,
                R = 0.47f,
                G = 0.57f,
                B = 1f,
                HeightFog = 0.6f,
                HeightR = 0.45f,
                HeightG = 0.55f,
                HeightB = 0.75f,
                MistFrom = "030_Effects/Ef_Environment_Smoke_Ring",
                MistScale = 0.3f,
                MistHeights = new[] { 0.5f, 4f },
            },
            Boxes = FogBuilt.boxes,
            Props = FogBuilt.props,
            Lamps = new[] { Blue(FogMiddleX, 8.15f, FogMiddleZ, 14000f, 34f) },
            TopMaterials = new[] { "Level_8_Garden_Floor_01" },
            SideMaterials = new[] { "Level_8_Garden_Floor_01" },
            WallMaterials = new[] { "Level_General_Concrete_13_Height", "Level_8_Garden_Floor_01" },
            SideTile = 4f,
        };

        public static readonly Arena[] All = { Fog };

        public static Arena ByTransfer(int transferId) =>
            All.FirstOrDefault(a => a.TransferId == transferId);

        public static Arena ByLevel(int levelId) =>
            All.FirstOrDefault(a => a.LevelId == levelId);

        public static Arena ByPicture(string name) =>
            All.FirstOrDefault(a => a.MenuPicture == name);

        public static Arena ByKey(string key) => All.FirstOrDefault(a => a.Key == key);

        public static bool IsArenaTransfer(int transferId) => ByTransfer(transferId) != null;

        // The arena on this level, if the position lies inside its footprint.
        public static Arena At(int level, float x, float y, float z)
        {
            var arena = ByLevel(level);
            // The level picks the arena, then the position must fall inside its box.
            return arena != null && arena.Inside(x, y, z) ? arena : null;
        }

        public static bool Inside(int level, float x, float y, float z) => At(level, x, y, z) != null;

        public static string Text(int id, bool chinese)
        {
            // The shared area text is checked before any arena's ids.
            if (id == AreaTextId) return AreaText;
            foreach (var a in All)
            {
                if (id == a.NameTextId) return chinese ? a.NameTextZh : a.NameText;
                // An arena's level title resolves to the shared "PvP" text rather than to the
                // arena name.
                if (id == a.LevelTextId) return AreaText;
                if (id == a.DescriptionTextId) return chinese ? a.DescriptionTextZh : a.DescriptionText;
            }
            // Null for any id the arenas don't own, so callers can fall back to other texts.
            return null;
        }

        public static string Text(int id) => Text(id, chinese: false);

        // Large enough pieces need a floor, unless they are a lower level of detail than LOD0.
        public static bool NeedsFloor(string name, float sizeX, float sizeZ)
        {
            // Both horizontal sizes must be at least 4, so a 3.9 by 10 piece gets no floor.
            if (sizeX < 4f || sizeZ < 4f || string.IsNullOrEmpty(name)) return false;
            int lod = name.LastIndexOf("_LOD", StringComparison.Ordinal);
            // "Rock" and "Rock_LOD0" need a floor, while "Rock_LOD1" does not. A name ending right
            // after "_LOD" counts as needing one.
            return lod < 0 || lod + 4 >= name.Length || name[lod + 4] == '0';
        }

        // A name made of digits, optionally followed by " (n)".
        public static bool IsStreamingGroup(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            int i = 0;
            while (i < name.Length && char.IsDigit(name[i])) i++;
            // At least one leading digit is required, so "(1)" fails.
            if (i == 0) return false;
            string rest = name.Substring(i);
            // "12" and "12 (3)" pass, while "12a" fails.
            return rest.Length == 0 || (rest.StartsWith(" (") && rest.EndsWith(")"));
        }

        public static bool KeepsCurrency(int level, float x, float y, float z) =>
            Inside(level, x, y, z);

        // Leaving an arena returns to where the player came from, or to the fallback point.
        public static int ResumeTransfer(int current, int cameFrom)
        {
            // A transfer outside every arena passes through unchanged.
            if (!IsArenaTransfer(current)) return current;
            // From 1598, a cameFrom of 200 gives 200, while 0 or another arena transfer gives
            // 1503.
            return cameFrom > 0 && !IsArenaTransfer(cameFrom) ? cameFrom : FallbackTransferId;
        }

        public readonly struct Box
        {
            public readonly string Name;
            public readonly Piece Kind;
            /// <summary>
            /// Y is the box centre, as Standing and Platform compute it. Tilt carries the ramp
            /// pitch, and Turn the yaw.
            /// </summary>
            public readonly float X, Y, Z, Width, Height, Depth, Turn, Tilt;

            public Box(string name, Piece kind, float x, float y, float z,
                float width, float height, float depth, float turn = 0f, float tilt = 0f)
            {
                Name = name; Kind = kind; X = x; Y = y; Z = z;
                Width = width; Height = height; Depth = depth; Turn = turn; Tilt = tilt;
            }
        }

        // A mesh the streamed world already renders, placed here by name.
        public sealed class Prop
        {
            public string Mesh;
            public float X, Y, Z, Turn;
            public float Scale;          // uniform, so the solid still matches the drawn bounds
            public float Solid;
            public bool Cap;

            public Prop(string mesh, float x, float y, float z, float turn, float scale, float solid, bool cap = false)
            {
                Mesh = mesh; X = x; Y = y; Z = z; Turn = turn;
                Scale = scale; Solid = solid; Cap = cap;
            }
        }

        public sealed class Lamp
        {
            public float X, Y, Z, Lumen, Range, R, G, B;

            public Lamp(float x, float y, float z, float lumen, float range, float r, float g, float b)
            {
                X = x; Y = y; Z = z; Lumen = lumen; Range = range; R = r; G = g; B = b;
            }
        }

        // The fog settings, taken over from named objects in the source level.
        public sealed class Air
        {
            public float MeanFreePath, R, G, B;
            public float HeightFog, HeightR, HeightG, HeightB;
            public float MistScale;
            public string ProfileFrom = "";
            public string MistFrom = "";
            public float[] MistHeights = Array.Empty<float>();
        }

        public sealed class Arena
        {
            public string Key;
            public int TransferId;       // the entry this level's title belongs to (fog: 1598)
            public int InteractiveId;
            public int LevelId;
            public int SourceTransferId;
            public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;  // source-level footprint
            public float Margin;
            public float Lift;           // where the footprint sits relative to the source level
            public float RestX, RestY, RestZ, RestTurn;
            public string[] Sources;
            public string[] Skip;
            public int NameTextId, LevelTextId, DescriptionTextId;
            public string NameText;
            public string DescriptionText;
            public string NameTextZh;
            public string DescriptionTextZh;
            public string MenuPicture;
            public string PictureResource;
            public Air Air;

            public bool Inside(float x, float y, float z) =>
                x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ
                && y >= MinY + Lift - 6f && y <= MaxY + Lift;

            public bool FellOff(float x, float y, float z) =>
                x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ
                && y < MinY + Lift - 6f && y > MinY + Lift - 6f - 150f;

            /// <summary>
            /// These default to empty arrays rather than null, so an arena that sets none can still
            /// be iterated.
            /// </summary>
            public Prop[] Props = Array.Empty<Prop>();

            public Lamp[] Lamps = Array.Empty<Lamp>();

            public Box[] Boxes = Array.Empty<Box>();

            public string[] TopMaterials = Array.Empty<string>();
            public string[] SideMaterials = Array.Empty<string>();
            public string[] WallMaterials = Array.Empty<string>();
            public float TopTile = 4f;
            /// <summary>
            /// Arenas may override this. Fog sets 4, while TopTile keeps its default of 4.
            /// </summary>
            public float SideTile = 3f;

            public Arena() { }
        }

        /// <summary>
        /// The values are explicit. Stair cheeks use Ramp, and the dais corners and gate posts use
        /// Block.
        /// </summary>
        public enum Piece
        {
            Platform = 0,
            Top = 1,
            Step = 2,
            Ramp = 3,
            Block = 4,
            Wall = 5,
        }
    }
}
