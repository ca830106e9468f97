/*
 * Carries one peer's cutscene state for a level and timeline, with vote and watcher counts. Read
 * checks only for trailing bytes, so IsValid has to be checked separately.
 */
using System;
namespace AILimitCoop.Net;
public sealed class CutsceneVoteMsg {
 public byte PeerId; public int LevelId,Timeline; public CutsceneVoteKind Kind; public byte Votes,Watching;
 public void Write(NetWriter w){w.Byte(63);w.Byte(PeerId);w.Int(LevelId);w.Int(Timeline);w.Byte((byte)Kind);w.Byte(Votes);w.Byte(Watching);}
 public static CutsceneVoteMsg Read(NetReader r){var m=new CutsceneVoteMsg{PeerId=r.Byte(),LevelId=r.Int(),Timeline=r.Int(),Kind=(CutsceneVoteKind)r.Byte(),Votes=r.Byte(),Watching=r.Byte()};if(r.Remaining!=0)throw new FormatException("Trailing cutscene vote data");return m;}
 public bool IsValid=>LevelId>0&&Timeline>0&&Kind>=CutsceneVoteKind.Watching&&Kind<=CutsceneVoteKind.Skipped&&Votes<=16&&Watching<=16;
 /// <summary>
 /// Only Watching, Vote and Ended count as client-sent kinds.
 /// </summary>
 public static bool FromClient(CutsceneVoteKind kind)=>kind is CutsceneVoteKind.Watching or CutsceneVoteKind.Vote or CutsceneVoteKind.Ended;
}
