using System; using System.Collections.Generic;
namespace AILimitCoop.Net;
// A complete authoritative close for one level. The range is small, but explicitly
// bounded so malformed length prefixes cannot allocate unbounded state.
public sealed class BossProgressMsg { public const int MaxEntries=32;public int LevelId;public readonly List<int> DeadActors=new();public readonly List<(int Instance,int State)> Interactive=new();
 // A staged-route loss is recognised only by this exact progress spelling: no dead actors
 // and nothing but the staged defeat flags of this level.
 public const int StagedDefeatLevel=10601,StagedDefeatBoss=50,StagedDefeatFlag=399991,StagedDefeatTransfer=2511;
 public bool IsEmpty=>DeadActors.Count==0&&Interactive.Count==0;
 /// <summary>
 /// Only level 10601 has staged flags: ids 399990 to 399999, plus 300603 and 300604.
 /// </summary>
 public static bool IsStagedDefeatFlag(int level,int id){ return level==StagedDefeatLevel&&((id>=399990&&id<=399999)||id==300603||id==300604); }
 /// <summary>
 /// An empty message is not a staged defeat: it needs at least one flag, and any dead actor
 /// disqualifies it.
 /// </summary>
 public bool IsStagedDefeat { get { if(DeadActors.Count!=0||Interactive.Count==0)return false;foreach(var part in Interactive)if(!IsStagedDefeatFlag(LevelId,part.Instance))return false;return true;} }
 /// <summary>
 /// Sizes are checked before the opcode is written, so an oversized message leaves the writer
 /// untouched.
 /// </summary>
 public void Write(NetWriter w){if(DeadActors.Count>MaxEntries||Interactive.Count>MaxEntries)throw new FormatException("Invalid boss progress size");w.Byte(54);w.Int(LevelId);w.Byte((byte)DeadActors.Count);foreach(int actor in DeadActors)w.Int(actor);w.Byte((byte)Interactive.Count);foreach(var part in Interactive){w.Int(part.Instance);w.Int(part.State);}}
 /// <summary>
 /// Actor id 0 is accepted, but interactive ids must be positive and states non-negative.
 /// </summary>
 public static BossProgressMsg Read(NetReader r){var m=new BossProgressMsg{LevelId=r.Int()};int dead=r.Byte();if(m.LevelId<=0||dead>MaxEntries)throw new FormatException("Invalid boss progress level or size");for(int i=0;i<dead;i++){int id=r.Int();if(id<0)throw new FormatException("Invalid boss progress actor");m.DeadActors.Add(id);}int state=r.Byte();if(state>MaxEntries)throw new FormatException("Invalid boss progress size");for(int i=0;i<state;i++){int id=r.Int(),value=r.Int();if(id<=0||value<0)throw new FormatException("Invalid boss progress state");m.Interactive.Add((id,value));}if(r.Remaining!=0)throw new FormatException("Trailing boss progress data");return m;}}
