/*
 * Encodes the host's rolled layout as a packet and decodes it back. Write emits the packet type
 * byte, the level, the seed, a byte count of picks (each a clipped name and an index), then a byte
 * count of scene ids. Read takes the fields in the same order and throws FormatException on a bad
 * level, count, entry or scene, or on leftover bytes, so a message is either fully decoded or
 * rejected.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>
/// Host's rolled Swift Hunting layout: the seed, the picked areas with their scenes,
/// and the stage scene ids.
/// </summary>
public sealed class RogueLayoutMsg
{
    public const int MaxAreas = 64;
    public const int MaxName = 64;
    public const int MaxScenes = 4;
    public const int MaxSceneId = 999999;
    
    public int LevelId;
    public int Seed;
    public readonly List<(string AreaKey, int Index)> Picks = new List<(string, int)>();
    
    /// <summary>
    /// LevelId plays no part here, so a layout with only its level set still counts as empty.
    /// </summary>
    public bool IsEmpty => Picks.Count == 0 && Seed == 0 && Scenes.Count == 0;

    public readonly List<int> Scenes = new List<int>();

    public void Write(NetWriter w)
    {
        // Both limits are checked before anything is written, so an oversized layout throws
        // without emitting a partial packet, and each count fits the single byte it is written as.
        if (Picks.Count > MaxAreas || Scenes.Count > MaxScenes)
            throw new System.FormatException("Invalid rogue layout size");
        w.Byte((byte)PacketType.RogueLayout);
        w.Int(LevelId);
        w.Int(Seed);
        w.Byte((byte)Picks.Count);
        foreach (var (name, scene) in Picks)
        {
            // A null name is sent as an empty string, which Read rejects as an entry.
            w.String(Clip(name));
            w.Int(scene);
        }
        w.Byte((byte)Scenes.Count);
        foreach (var scene in Scenes) w.Int(scene);
    }

    public static RogueLayoutMsg Read(NetReader r)
    {
        var m = new RogueLayoutMsg { LevelId = r.Int(), Seed = r.Int() };
        var n = r.Byte();
        // The level is checked only after the level, seed and pick count have all been read.
        if (m.LevelId <= 0 || n > MaxAreas)
            throw new System.FormatException("Invalid rogue layout level or size");
        for (int i = 0; i < n; i++)
        {
            var name = r.String();
            var scene = r.Int();
            // Pick indexes are capped at 1024 here, separately from the scene id range checked
            // below.
            if (string.IsNullOrEmpty(name) || name.Length > MaxName || scene < 0 || scene > 1024)
                throw new System.FormatException("Invalid rogue layout entry");
            m.Picks.Add((name, scene));
        }
        var sc = r.Byte();
        if (sc > MaxScenes)
            throw new System.FormatException("Invalid rogue layout scene count");
        for (int i = 0; i < sc; i++)
        {
            var scene = r.Int();
            if (scene <= 0 || scene > MaxSceneId)
                throw new System.FormatException("Invalid rogue layout scene");
            m.Scenes.Add(scene);
        }
        // Any bytes after the last scene id mean the packet does not match this layout.
        if (r.Remaining != 0) throw new System.FormatException("Trailing rogue layout data");
        return m;
    }

    /// <summary>
    /// For example, a 70-character name keeps its first 64 characters, and null becomes an empty
    /// string.
    /// </summary>
    private static string Clip(string s) => s != null && s.Length > MaxName ? s.Substring(0, MaxName) : s ?? "";
}
