/*
 * Carries the host's run seed, random-portal option and two boss lists. Write sends the type byte,
 * the seed, the portal flag as 0 or 1, then each list as a byte count and ints. Read mirrors that
 * order and throws on a portal byte above 1, an overlong list, a zero seed or trailing bytes.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>
/// Host's Swift Hunting fight rolls: the stage-2/3 boss lists and the portal
/// option, with one run-wide seed.
/// </summary>
public sealed class RogueRunMsg
{
    public const int MaxBosses = 16;
    
    public int RunSeed;
    public bool RandomPortal;
    public readonly List<int> Stage2Bosses = new List<int>();
    public readonly List<int> Stage3Bosses = new List<int>();

    /// <summary>
    /// A zero seed marks a run as invalid, and Read throws on any run that fails this check.
    /// </summary>
    public bool IsValid => RunSeed != 0 && Stage2Bosses.Count <= MaxBosses && Stage3Bosses.Count <= MaxBosses;

    public void Write(NetWriter w)
    {
        w.Byte((byte)PacketType.RogueRun);
        w.Int(RunSeed);
        w.Byte((byte)(RandomPortal ? 1 : 0));
        WriteList(w, Stage2Bosses);
        WriteList(w, Stage3Bosses);
    }

    private static void WriteList(NetWriter w, System.Collections.Generic.List<int> list)
    {
        // Write keeps only the first sixteen entries, so a 20-boss list sends 16 and always passes
        // Read's limit.
        int n = Math.Min(list.Count, MaxBosses);
        w.Byte((byte)n);
        for (int i = 0; i < n; i++) w.Int(list[i]);
    }

    public static RogueRunMsg Read(NetReader r)
    {
        var m = new RogueRunMsg { RunSeed = r.Int() };
        // A non-boolean portal flag is a malformed run.
        var portal = r.Byte();
        if (portal > 1) throw new System.FormatException("Invalid rogue run portal flag");
        m.RandomPortal = portal == 1;
        ReadList(r, m.Stage2Bosses);
        ReadList(r, m.Stage3Bosses);
        if (!m.IsValid || r.Remaining != 0) throw new System.FormatException("Invalid rogue run");
        return m;
    }

    private static void ReadList(NetReader r, System.Collections.Generic.List<int> into)
    {
        var n = r.Byte();
        // The count is checked before any id is read, so an oversized list fails without consuming
        // its ints.
        if (n > MaxBosses) throw new System.FormatException("Too many rogue run bosses");
        for (int i = 0; i < n; i++) into.Add(r.Int());
    }
}
