/*
 * Serializes a host-resolved boss reward: encounter epoch and attempt, level, instance, boss and
 * drop ids, an empty-victory flag and up to 128 items. Write refuses to send a flag that disagrees
 * with the item count. Read rejects bad identity fields, bad items and trailing bytes. Key and
 * PendingKey give string identities for comparing rewards.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace AILimitCoop.Net;
// Host-resolved close of a co-op boss encounter: the drop bundle is rolled on the host,
// so every peer derives its progress from one authority. An empty item list marks an
// empty victory.
public sealed class BossRewardMsg { public const int MaxItems=128;public int LevelId,InstanceId,BossDefineId,DropDefineId;public ulong EncounterEpoch;public uint EncounterAttempt;public bool EmptyVictory;public readonly List<RewardItem> Items=new();
 public string PendingKey=>$"{EncounterEpoch}/{EncounterAttempt}/{Key}";
 /// <summary>
 /// Items are sorted by Type, Id, SkillId, then Count, so the same bundle in any order gives one
 /// key; items (1,5,2,0) and (0,3,1,0) both yield "0,3,1,0;1,5,2,0".
 /// </summary>
 public string Key=>$"{LevelId}/{InstanceId}/{BossDefineId}/{DropDefineId}/{EmptyVictory}:"+string.Join(";",Items.OrderBy(i=>i.Type).ThenBy(i=>i.Id).ThenBy(i=>i.SkillId).ThenBy(i=>i.Count).Select(i=>$"{i.Type},{i.Id},{i.Count},{i.SkillId}"));
 /// <summary>
 /// Parsed as (Items.Count==0)!=EmptyVictory, so it throws for an empty list without the flag or
 /// for items with it. The count is written as a ushort.
 /// </summary>
 public void Write(NetWriter w){if(Items.Count==0!=EmptyVictory||Items.Count>MaxItems)throw new FormatException("Invalid boss reward size");w.Byte(27);w.ULong(EncounterEpoch);w.UInt(EncounterAttempt);w.Int(LevelId);w.Int(InstanceId);w.Int(BossDefineId);w.Int(DropDefineId);w.Bool(EmptyVictory);w.UShort((ushort)Items.Count);foreach(var it in Items){w.Byte(it.Type);w.Int(it.Id);w.Int(it.Count);w.Int(it.SkillId);}}
 /// <summary>
 /// The flag byte must be 0 or 1. InstanceId and DropDefineId may be 0, but LevelId and
 /// BossDefineId may not. Each item needs Type ≤ 10, Id ≥ 0 and Count in 1..9999; SkillId is not
 /// checked.
 /// </summary>
 public static BossRewardMsg Read(NetReader r){var m=new BossRewardMsg{EncounterEpoch=r.ULong(),EncounterAttempt=r.UInt(),LevelId=r.Int(),InstanceId=r.Int(),BossDefineId=r.Int(),DropDefineId=r.Int()};byte empty=r.Byte();if(empty>1)throw new FormatException("Invalid boss completion flag");m.EmptyVictory=empty!=0;int n=r.UShort();if(n==0!=m.EmptyVictory||n>MaxItems||m.LevelId<=0||m.InstanceId<0||m.BossDefineId<=0||m.DropDefineId<0)throw new FormatException("Invalid boss reward size or identity");for(int i=0;i<n;i++){var it=new RewardItem{Type=r.Byte(),Id=r.Int(),Count=r.Int(),SkillId=r.Int()};if(it.Type>10||it.Id<0||it.Count<1||it.Count>9999)throw new FormatException("Invalid boss reward item");m.Items.Add(it);}if(r.Remaining!=0)throw new FormatException("Trailing boss reward data");return m;}}
