/*
 * Carries one boss presentation event: ids, a kind, target, sender and show-type bytes, two
 * scalars, two strings, a position, a rotation and a bone name. Write and Read both run IsValid,
 * so a message that fails it is neither sent nor returned.
 */
using System; using System.Collections.Generic;
namespace AILimitCoop.Net;
// Normal phase/cutscene presentation relayed from the p0 host. It is idempotent and carries
// only bounded scalar fields.
public sealed class BossShowMsg { public const int MaxString=96,MaxBone=200;public int LevelId,InstanceId,DefineId;public BossShowKind Kind;public byte Target,Sender,ShowType;public float F1,F2;public string S1="",S2=""; public float X,Y,Z,Pitch,Yaw,Roll;public string Bone="";
 /// <summary>
 /// Null strings count as length 0. Kind must lie from WarningSound to EventString in enum order,
 /// and Target must be below 16. Every float must be finite, so NaN or infinity fails. Sender,
 /// ShowType, InstanceId and DefineId are not checked.
 /// </summary>
 public bool IsValid=>LevelId>0&&Kind>=BossShowKind.WarningSound&&Kind<=BossShowKind.EventString&&Target<16&&float.IsFinite(F1)&&float.IsFinite(F2)&&(S1?.Length??0)<=MaxString&&(S2?.Length??0)<=MaxString&&(Bone?.Length??0)<=MaxBone&&float.IsFinite(X)&&float.IsFinite(Y)&&float.IsFinite(Z)&&float.IsFinite(Pitch)&&float.IsFinite(Yaw)&&float.IsFinite(Roll);
 public void Write(NetWriter w){if(!IsValid)throw new FormatException("Invalid boss show");w.Byte(72);w.Int(LevelId);w.Int(InstanceId);w.Int(DefineId);w.Byte((byte)Kind);w.Byte(Target);w.Byte(Sender);w.Byte(ShowType);w.Float(F1);w.Float(F2);w.String(S1);w.String(S2);w.Float(X);w.Float(Y);w.Float(Z);w.Float(Pitch);w.Float(Yaw);w.Float(Roll);w.String(Bone);}
 /// <summary>
 /// Fields are read in Write's order starting at LevelId, so the 72 tag that Write emits is not
 /// read here.
 /// </summary>
 public static BossShowMsg Read(NetReader r){var m=new BossShowMsg{LevelId=r.Int(),InstanceId=r.Int(),DefineId=r.Int(),Kind=(BossShowKind)r.Byte(),Target=r.Byte(),Sender=r.Byte(),ShowType=r.Byte(),F1=r.Float(),F2=r.Float(),S1=r.String(),S2=r.String(),X=r.Float(),Y=r.Float(),Z=r.Float(),Pitch=r.Float(),Yaw=r.Float(),Roll=r.Float(),Bone=r.String()};if(!m.IsValid)throw new FormatException("Invalid boss show");if(r.Remaining!=0)throw new FormatException("Trailing boss show data");return m;}}
