/*
 * Defines the rogue-mode and room-clear network messages. Each message's Write emits its NetMsg
 * type byte and then its fields through NetWriter. Each Read rebuilds the message from a NetReader
 * positioned just after that type byte. Writers mostly clip oversized strings and lists to fit
 * their limits. Readers throw FormatException on any out-of-range field or leftover byte, so each
 * Read must be given exactly one message body.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net
{
    // Rogue room layout: every rogue area's picked room with its desire, the run seed, and the per-scene targets.
    public sealed class RogueLayoutMsg
    {
        public const int MaxAreas = 64;
        public const int MaxName = 64;
        public const int MaxScenes = 4;
        public const int MaxSceneId = 999999;

        public int LevelId;
        public int Seed;
        public readonly List<(string Path, int Desire)> Picks = new();
        public readonly List<int> Scenes = new();

        /// <summary>
        /// True only when nothing is picked, the seed is zero and no scenes are listed; LevelId is
        /// ignored.
        /// </summary>
        public bool IsEmpty => Picks.Count == 0 && Seed == 0 && Scenes.Count == 0;

        public void Write(NetWriter w)
        {
            // Unlike names, oversized lists throw instead of being clipped; the same caps are
            // enforced again by Read.
            if (Picks.Count > MaxAreas || Scenes.Count > MaxScenes)
                throw new FormatException("Invalid rogue layout size");
            w.Byte((byte)NetMsg.RogueLayout);
            w.Int(LevelId);
            w.Int(Seed);
            w.Byte((byte)Picks.Count);
            foreach (var (path, desire) in Picks) { w.String(Clip(path)); w.Int(desire); }
            w.Byte((byte)Scenes.Count);
            foreach (var s in Scenes) w.Int(s);
        }

        public static RogueLayoutMsg Read(NetReader r)
        {
            // LevelId must be positive on read, which Write never checks, so a layout left at the
            // default level serializes but fails here.
            var msg = new RogueLayoutMsg { LevelId = r.Int(), Seed = r.Int() };
            int n = r.Byte();
            if (msg.LevelId <= 0 || n > MaxAreas)
                throw new FormatException("Invalid rogue layout level or size");
            for (int i = 0; i < n; i++)
            {
                var path = r.String(); int desire = r.Int();
                // Desire is limited to 0..1024 only on read, so a pick with desire 2000 writes
                // fine but makes the receiver throw; a null name clipped to "" is rejected the
                // same way.
                if (string.IsNullOrEmpty(path) || path.Length > MaxName || desire < 0 || desire > 1024)
                    throw new FormatException("Invalid rogue layout entry");
                msg.Picks.Add((path, desire));
            }
            int scenes = r.Byte();
            if (scenes > MaxScenes)
                throw new FormatException("Invalid rogue layout scene count");
            for (int i = 0; i < scenes; i++)
            {
                int scene = r.Int();
                if (scene <= 0 || scene > MaxSceneId)
                    throw new FormatException("Invalid rogue layout scene");
                msg.Scenes.Add(scene);
            }
            // Any trailing bytes reject the whole message, so no partly read layout is returned.
            if (r.Remaining != 0)
                throw new FormatException("Trailing rogue layout data");
            return msg;
        }

        /// <summary>
        /// A 70-character name is cut to its first 64; null becomes an empty string.
        /// </summary>
        static string Clip(string s) => s == null ? "" : s.Length > MaxName ? s.Substring(0, MaxName) : s;
    }

    // Rogue-mode run identity: the run seed, the random portal flag, and the boss lists of stages 2 and 3.
    public sealed class RogueRunMsg
    {
        public const int MaxBosses = 16;

        public int RunSeed;
        public bool RandomPortal;
        public readonly List<int> Stage2Bosses = new();
        public readonly List<int> Stage3Bosses = new();

        /// <summary>
        /// Read applies this after filling both lists, so an incoming zero seed is rejected; Write
        /// never consults it.
        /// </summary>
        public bool IsValid => RunSeed != 0 && Stage2Bosses.Count <= MaxBosses && Stage3Bosses.Count <= MaxBosses;

        public void Write(NetWriter w)
        {
            w.Byte((byte)NetMsg.RogueRun);
            w.Int(RunSeed);
            w.Byte(RandomPortal ? (byte)1 : (byte)0);
            WriteList(w, Stage2Bosses);
            WriteList(w, Stage3Bosses);
        }

        static void WriteList(NetWriter w, List<int> list)
        {
            // Longer lists are truncated silently: 20 bosses go out as a count of 16 followed by
            // the first 16 ids.
            int n = Math.Min(list.Count, MaxBosses);
            w.Byte((byte)n);
            for (int i = 0; i < n; i++) w.Int(list[i]);
        }

        public static RogueRunMsg Read(NetReader r)
        {
            var msg = new RogueRunMsg { RunSeed = r.Int() };
            byte portal = r.Byte();
            // Only 0 and 1 are accepted, matching the two values Write emits.
            if (portal > 1)
                throw new FormatException("Invalid rogue run portal flag");
            msg.RandomPortal = portal == 1;
            ReadList(r, msg.Stage2Bosses);
            ReadList(r, msg.Stage3Bosses);
            if (!msg.IsValid || r.Remaining != 0)
                throw new FormatException("Invalid rogue run");
            return msg;
        }

        static void ReadList(NetReader r, List<int> into)
        {
            int n = r.Byte();
            if (n > MaxBosses)
                throw new FormatException("Too many rogue run bosses");
            // Only the count is checked; boss ids themselves may be any int.
            for (int i = 0; i < n; i++) into.Add(r.Int());
        }
    }

    // Rogue stage exit.
    public sealed class RogueStageMsg
    {
        public const int MaxPath = 200;

        public int LevelId;
        public int TransferId;
        public int Stage;
        public string Path = "";
        public float X;
        public float Y;
        public float Z;

        /// <summary>
        /// Stage must fit the single byte Write sends, Path must be non-empty and every coordinate
        /// finite (no NaN or infinity).
        /// </summary>
        public bool IsValid =>
            LevelId > 0 && TransferId > 0 && Stage >= 0 && Stage < 256 &&
            !string.IsNullOrEmpty(Path) && float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);

        public void Write(NetWriter w)
        {
            w.Byte((byte)NetMsg.RogueStage);
            w.Int(LevelId);
            w.Int(TransferId);
            // Clamping sends an out-of-range Stage such as 300 as 255 instead of letting the cast
            // wrap it to 44.
            w.Byte((byte)Math.Clamp(Stage, 0, 255));
            w.String(Path == null ? "" : Path.Length <= MaxPath ? Path : Path.Substring(0, MaxPath));
            w.Vec3(X, Y, Z);
        }

        public static RogueStageMsg Read(NetReader r)
        {
            var msg = new RogueStageMsg { LevelId = r.Int(), TransferId = r.Int(), Stage = r.Byte(), Path = r.String() };
            r.Vec3(out msg.X, out msg.Y, out msg.Z);
            // Path length is checked here as well because IsValid only requires a non-empty path.
            if (!msg.IsValid || msg.Path.Length > MaxPath || r.Remaining != 0)
                throw new FormatException("Invalid rogue stage exit");
            return msg;
        }
    }

    // Taken trial portal: its path and position.
    public sealed class RogueTrialMsg
    {
        public const int MaxPath = 200;
        public int LevelId;
        public string Path = "";
        public float X;
        public float Y;
        public float Z;

        /// <summary>
        /// Empty when the level is not positive or no path is set; position is not considered.
        /// </summary>
        public bool IsEmpty => LevelId <= 0 || string.IsNullOrEmpty(Path);

        public void Write(NetWriter w)
        {
            w.Byte((byte)NetMsg.RogueTrial);
            w.Int(LevelId);
            w.String(Path == null ? "" : Path.Length <= MaxPath ? Path : Path.Substring(0, MaxPath));
            w.Vec3(X, Y, Z);
        }

        public static RogueTrialMsg Read(NetReader r)
        {
            var msg = new RogueTrialMsg { LevelId = r.Int(), Path = r.String() };
            r.Vec3(out msg.X, out msg.Y, out msg.Z);
            // Beyond the IsEmpty conditions, Read also requires the path to fit MaxPath, finite
            // coordinates and no trailing bytes.
            if (msg.LevelId <= 0 || string.IsNullOrEmpty(msg.Path) || msg.Path.Length > MaxPath || r.Remaining != 0 ||
                !float.IsFinite(msg.X) || !float.IsFinite(msg.Y) || !float.IsFinite(msg.Z))
                throw new FormatException("Invalid rogue trial");
            return msg;
        }
    }

    // A cleared rogue room or boss-rush room.
    public sealed class RoomClearMsg
    {
        public const int MaxPath = 200;
        public int LevelId;
        public RoomClearKind Kind;
        public string Path = "";
        public int RushBoss;
        /// Boss-rush room scorekeeping key (can't collide with a rogue room path).
        public string Key => Kind == RoomClearKind.BossRushRoom ? "rush:" + RushBoss : "rogue:" + Path;
        /// <summary>
        /// A boss-rush room only needs a non-negative RushBoss and ignores Path. A rogue room needs
        /// a path of 1..MaxPath characters. Any other Kind value, including an unknown byte, is
        /// invalid.
        /// </summary>
        public bool IsValid => LevelId > 0 && (Kind == RoomClearKind.BossRushRoom ? RushBoss >= 0
            : Kind == RoomClearKind.RogueRoom && !string.IsNullOrEmpty(Path) && Path.Length <= MaxPath);
        public void Write(NetWriter w)
        {
            w.Byte((byte)NetMsg.RoomClear);
            w.Int(LevelId);
            w.Byte((byte)Kind);
            // RushBoss and Path are both written whatever the Kind, so the byte layout is fixed
            // and Read needs no branching.
            w.Int(RushBoss);
            w.String(Path == null ? "" : Path.Length <= MaxPath ? Path : Path.Substring(0, MaxPath));
        }
        public static RoomClearMsg Read(NetReader r)
        {
            // Kind is cast from the raw byte without a range check; IsValid then rejects anything
            // but the two known kinds.
            var msg = new RoomClearMsg { LevelId = r.Int(), Kind = (RoomClearKind)r.Byte(), RushBoss = r.Int(), Path = r.String() };
            if (!msg.IsValid || r.Remaining != 0)
                throw new FormatException("Invalid room clear");
            return msg;
        }
    }
}
