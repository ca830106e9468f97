using System; using System.Collections.Generic;
namespace AILimitCoop.Net;
// Complete, ordered host snapshot for one authoritative level. The subscription token
// prevents an old generation or duplicate delayed packet from disabling receiver-owned
// state. Multiple flags per instance are one coherent snapshot, not separate entries.
public sealed class BossPresentationMsg { public const int MaxEntries = 32; public int Level; public ulong Epoch; public uint Revision; public uint Generation; public uint Subscription; public readonly List<(int Instance, BossPresentationFlags Flags)> Entries = new();
 /// <summary>
 /// Valid needs a positive level and nonzero epoch and revision, and at most 32 entries. Each entry
 /// needs a non-negative, unique instance and nonzero flags using only Invincible and Unbreakable.
 /// Generation and subscription are checked in Accept instead.
 /// </summary>
 public bool Valid { get { if(Level<=0||Epoch==0||Revision==0||Entries.Count>MaxEntries)return false; var seen=new HashSet<int>(); foreach(var entry in Entries){ if(entry.Instance<0||entry.Flags==0||(entry.Flags&~(BossPresentationFlags.Invincible|BossPresentationFlags.Unbreakable))!=0||!seen.Add(entry.Instance))return false; } return true; } }
 public void Write(NetWriter w){w.Byte(52);w.Int(Level);w.ULong(Epoch);w.UInt(Revision);w.UInt(Generation);w.UInt(Subscription);w.Byte((byte)Entries.Count);foreach(var entry in Entries){w.Int(entry.Instance);w.Byte((byte)entry.Flags);}}
 /// <summary>
 /// The count is checked before the loop, so a bad prefix adds at most 32 entries. Trailing bytes
 /// reject the whole snapshot.
 /// </summary>
 public static BossPresentationMsg Read(NetReader r){var m=new BossPresentationMsg{Level=r.Int(),Epoch=r.ULong(),Revision=r.UInt(),Generation=r.UInt(),Subscription=r.UInt()};int n=r.Byte();if(n>MaxEntries)throw new FormatException("Too many boss presentation entries");for(int i=0;i<n;i++)m.Entries.Add((r.Int(),(BossPresentationFlags)r.Byte()));if(!m.Valid||r.Remaining!=0)throw new FormatException("Invalid boss presentation snapshot");return m;}
 // A transport datagram from another subscription/generation cannot advance this receiver's
 // presentation state. Within one stream, only a newer wrapping revision is accepted.
 public static bool Accept(BossPresentationMsg current,BossPresentationMsg incoming,uint subscription,uint generation)=>incoming!=null&&incoming.Valid&&subscription!=0&&incoming.Subscription==subscription&&incoming.Generation==generation&&(current==null||current.Level!=incoming.Level||current.Epoch!=incoming.Epoch||current.Subscription!=incoming.Subscription||current.Generation!=incoming.Generation||WorldStateMsg.Newer(incoming.Revision,current.Revision));
}
