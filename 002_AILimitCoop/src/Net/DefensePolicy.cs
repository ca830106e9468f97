using System; using System.Collections.Generic;
namespace AILimitCoop.Net;
// Core attack result types are reused for host-relayed player bullets, so receiver-only
// defensive aliases must never be interpreted as ordinary enemy text. Private 4-6 are
// wire classifications: explicit bounce, explicit shield bypass, and shield-parried bullet.
public static class FightTypes {
 public const byte Normal=0;public const byte ParrySuccess=1;
 public const byte ShieldSuccess=2;public const byte Magic=3;
 /// <summary>
 /// Normal and Magic are the only non-defensive types.
 /// </summary>
 public const byte BounceOff=4,ThroughShield=5,ShieldParryBullet=6; public static bool IsDefensive(byte t)=>t is ParrySuccess or ShieldSuccess or BounceOff or ThroughShield or ShieldParryBullet;}
public struct AttackDefense {
 /// <summary>
 /// Flags are bit values. Without HasParams, the other bits are ignored and the hit is not
 /// reclassified.
 /// </summary>
 public const byte HasParams=1,SkipShield=2,CanParry=4; public byte Flags; public int ParryCheckLevel,AttackLevel;
 public bool Known=>(Flags&HasParams)!=0; public bool SkipsShield=>(Flags&SkipShield)!=0; public bool Parryable=>(Flags&CanParry)!=0;}
// A host-resolved stage is current-frame guard state.
public static class DefensePolicy {
 public const byte StageNone=0,StageShield=1,StageParry=2,StageShieldGetHit=3;
 public const float BounceOffTime=.9f;
 /// <summary>
 /// A shield that is being hit still counts as a shield stage.
 /// </summary>
 public static bool ShieldStage(byte stage)=>stage==StageShield||stage==StageShieldGetHit;
 public static bool ParryStage(byte stage)=>stage==StageParry;
 public static bool Guarding(byte stage)=>ShieldStage(stage)||ParryStage(stage);
 // Only these paths may be re-evaluated against local guard checks; all other verdicts
 // are kept as relayed.
 public static bool Reevaluates(AttackPath path)=>path is AttackPath.Melee or AttackPath.BulletFactory;
 /// <summary>
 /// Only a relayed Normal is reconsidered, so a relayed defensive verdict is never overturned
 /// locally.
 /// </summary>
 public static bool Reclassifiable(byte relayed,in AttackDefense attack,AttackPath path)=>relayed==FightTypes.Normal&&attack.Known&&Reevaluates(path);
 // A parryable attack against a parry check wins; otherwise a shield check decides between
 // bounce and shield bypass unless the attack skips shields.
 public static byte Classify(byte relayed,in AttackDefense attack,AttackPath path,in DefenseChecks checks)=>
  !Reclassifiable(relayed,attack,path)?relayed:attack.Parryable && checks.Parry?FightTypes.ParrySuccess:attack.SkipsShield||!checks.Shield?FightTypes.Normal:checks.Bounce?FightTypes.BounceOff:FightTypes.ThroughShield;
 // The attacker needs a reaction only when the corrected result differs from the relayed one.
 public static bool NeedsAttackerReaction(byte relayed,byte corrected,AttackPath path)=>corrected!=relayed&&GhostHitResultMsg.IsReaction(corrected,path);}
// Hit ids are per shooter and can be reused after both sides evict their bounded
// result maps.
public sealed class HitOutcomeBook { readonly int _capacity;readonly HashSet<(byte Peer,uint HitId)> _seen=new();readonly Queue<(byte Peer,uint HitId)> _order=new();
 public HitOutcomeBook(int capacity=4096){_capacity=Math.Max(16,capacity);}
 public int Count=>_seen.Count;
 /// <summary>
 /// Hit id 0 is never accepted, and a repeat returns false. The oldest keys are evicted first once
 /// the count exceeds capacity, which is at least 16.
 /// </summary>
 public bool Accept(byte peer,uint hitId){if(hitId==0)return false;var key=(peer,hitId);if(!_seen.Add(key))return false;_order.Enqueue(key);while(_order.Count>_capacity)_seen.Remove(_order.Dequeue());return true;}
 /// <summary>
 /// Forget rebuilds the queue so the other peers' keys keep their eviction order.
 /// </summary>
 public bool Contains(byte peer,uint hitId)=>_seen.Contains((peer,hitId)); public void Forget(byte peer){if(_seen.Count==0)return;var keep=new Queue<(byte,uint)>();while(_order.Count>0){var key=_order.Dequeue();if(key.Peer==peer)_seen.Remove(key);else keep.Enqueue(key);}while(keep.Count>0)_order.Enqueue(keep.Dequeue());} public void Clear(){_seen.Clear();_order.Clear();}}
// Per-frame guard stage/origin history, independent of the attacker and looked up by the
// relayed hit frame.
public sealed class DefenseTimeline {
 /// <summary>
 /// Frames and candidates are separate rings. A frame's candidates are the contiguous sequence
 /// numbers from First to First+Count.
 /// </summary>
 public const int FrameCapacity=512,CandidateCapacity=4096,MaxCandidatesPerFrame=8;
 /// <summary>
 /// The ParryHurtbox of a candidate no hurtbox of which parried.
 /// </summary>
 public const byte NoParryHurtbox=255;
 readonly FrameRecord[] _frames=new FrameRecord[FrameCapacity];readonly Candidate[] _candidates=new Candidate[CandidateCapacity];
 int _frameNext,_frameCount,_current=-1;long _candidateSeq;
 public int FramesRecorded=>_frameCount; public int GuardedFrames{get;private set;} public int CandidateEvaluations{get;private set;}
 /// <summary>
 /// Diagnostic counters survive Clear. Old records become unreachable because the counts and
 /// sequence reset.
 /// </summary>
 public void Clear(){_frameNext=_frameCount=0;_candidateSeq=0;_current=-1;}
 public void BeginFrame(int frame,float time,byte stage)=>BeginFrame(frame,time,stage,false,0,0,0);
 /// <summary>
 /// A repeat of the latest frame replaces it, which abandons its candidates and does not recount it
 /// as guarded. A lower frame number wipes the history. A non-finite position is stored as absent.
 /// </summary>
 public void BeginFrame(int frame,float time,byte stage,bool hasPos,float x,float y,float z){hasPos=hasPos&&ReachRule.Finite(x,y,z);var record=new FrameRecord{Frame=frame,Time=time,Stage=stage,First=_candidateSeq,HasPos=hasPos,X=hasPos?x:0,Y=hasPos?y:0,Z=hasPos?z:0};if(_frameCount>0){int latest=(_frameNext-1+FrameCapacity)%FrameCapacity;if(_frames[latest].Frame==frame){_frames[latest]=record;_current=latest;return;}if(frame<_frames[latest].Frame)Clear();}_current=_frameNext;_frames[_frameNext]=record;_frameNext=(_frameNext+1)%FrameCapacity;if(_frameCount<FrameCapacity)_frameCount++;if(DefensePolicy.Guarding(stage))GuardedFrames++;}
 /// <summary>
 /// Returns false before any frame has begun, and past 8 candidates per frame.
 /// </summary>
 public bool AddCandidate(int instanceId,bool shield,byte parryHurtbox){if(_current<0||_frames[_current].Count>=MaxCandidatesPerFrame)return false;_candidates[_candidateSeq%CandidateCapacity]=new Candidate{InstanceId=instanceId,Shield=shield,ParryHurtbox=parryHurtbox};_candidateSeq++;_frames[_current].Count++;CandidateEvaluations++;return true;}
 public bool TryStage(int frame,out byte stage){stage=0;if(!Find(frame,out int i))return false;stage=_frames[i].Stage;return true;}
 public bool TryPosition(int frame,out float x,out float y,out float z){x=y=z=0;if(!Find(frame,out int i)||!_frames[i].HasPos)return false;x=_frames[i].X;y=_frames[i].Y;z=_frames[i].Z;return true;}
 /// <summary>
 /// Needs a recorded predecessor and a gap of (0, 0.1] s. Speed is horizontal only. Example: dx
 /// 0.3, dz 0.4 over 0.05 s gives 10.
 /// </summary>
 public bool TrySpeed(int frame,out float speed,out float dt){speed=float.NaN;dt=float.NaN;if(!Find(frame,out int i))return false;int oldest=(_frameNext-_frameCount+FrameCapacity)%FrameCapacity;if(i==oldest)return false;var cur=_frames[i];var prev=_frames[(i-1+FrameCapacity)%FrameCapacity];if(!cur.HasPos||!prev.HasPos||prev.Frame>=cur.Frame)return false;float elapsed=cur.Time-prev.Time;if(!(elapsed>0)||elapsed>.1f)return false;float dx=cur.X-prev.X,dz=cur.Z-prev.Z;dt=elapsed;speed=MathF.Sqrt(dx*dx+dz*dz)/elapsed;return float.IsFinite(speed);}
 public enum Lookup:byte{FrameMissing,NoGuard,Recorded,AttackerMissing}
 /// <summary>
 /// ParryHurtbox 255 means no parry. A non-guarding stage returns NoGuard before any lookup. A
 /// guarded frame whose candidates were overwritten in the ring reports FrameMissing.
 /// </summary>
 public Lookup Get(int frame,int instanceId,out DefenseChecks checks,out byte stage){checks=new DefenseChecks{ParryHurtbox=255};stage=0;if(!Find(frame,out int i))return Lookup.FrameMissing;var record=_frames[i];stage=record.Stage;if(!DefensePolicy.Guarding(stage))return Lookup.NoGuard;if(record.First<_candidateSeq-CandidateCapacity)return Lookup.FrameMissing;for(int j=0;j<record.Count;j++){var c=_candidates[(record.First+j)%CandidateCapacity];if(c.InstanceId==instanceId){checks.Shield=c.Shield;checks.Parry=c.ParryHurtbox!=255;checks.ParryHurtbox=c.ParryHurtbox;return Lookup.Recorded;}}return Lookup.AttackerMissing;}
 // Newest guarded witnesses since the given time, merged over all retained frames back to it.
 public bool BestSince(float since,int instanceId,out DefenseChecks checks){checks=new DefenseChecks{ParryHurtbox=255};bool seen=false;for(int n=1;n<=_frameCount;n++){var record=_frames[(_frameNext-n+FrameCapacity)%FrameCapacity];if(record.Time<since)break;if(!DefensePolicy.Guarding(record.Stage)||record.First<_candidateSeq-CandidateCapacity)continue;for(int j=0;j<record.Count;j++){var c=_candidates[(record.First+j)%CandidateCapacity];if(c.InstanceId!=instanceId)continue;seen=true;if(c.ParryHurtbox!=255&&!checks.Parry){checks.Parry=true;checks.ParryHurtbox=c.ParryHurtbox;}if(c.Shield)checks.Shield=true;}}return seen;}
 /// <summary>
 /// Relies on frame numbers rising toward the newest record, so the search stops once it passes an
 /// older frame.
 /// </summary>
 bool Find(int frame,out int index){index=-1;for(int n=1;n<=_frameCount;n++){int i=(_frameNext-n+FrameCapacity)%FrameCapacity;int f=_frames[i].Frame;if(f==frame){index=i;return true;}if(f<frame)return false;}return false;}
 struct Candidate{public int InstanceId;public bool Shield;public byte ParryHurtbox;}struct FrameRecord{public int Frame,Count;public float Time;public byte Stage;public long First;public bool HasPos;public float X,Y,Z;}public string Diagnostics=>$"frames={_frameCount} guarded={GuardedFrames} evaluations={CandidateEvaluations}";}
