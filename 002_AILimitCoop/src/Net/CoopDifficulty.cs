/*
 * Turns a difficulty preset or custom values into HP-per-extra-player and break-resistance
 * settings, and scales them by a player count clamped to 1..16. DifficultySettings clamps its
 * inputs on construction, so stored values are always in range.
 */
using System; using System.Collections.Generic;
namespace AILimitCoop.Net;
public readonly struct DifficultySettings { public readonly float EnemyHp,BossHp,BreakResist;
 public DifficultySettings(float enemyHp,float bossHp,float breakResist){EnemyHp=CoopDifficulty.ClampHp(enemyHp);BossHp=CoopDifficulty.ClampHp(bossHp);BreakResist=CoopDifficulty.ClampBreak(breakResist);}
 public override string ToString()=>$"enemies +{EnemyHp*100:0}%, bosses +{BossHp*100:0}% HP per extra player, break resistance {BreakResist:0.##}"; }
public static class CoopDifficulty { public const float MaxHpPerPlayer=2f,MaxBreakResist=2f,CustomStep=0.25f;
 /// <summary>
 /// A non-finite HP value falls back to 0.5, and a non-finite break value falls back to 0.
 /// </summary>
 public static float ClampHp(float value)=>float.IsNaN(value)||float.IsInfinity(value)?.5f:Math.Clamp(value,0f,MaxHpPerPlayer);
 public static float ClampBreak(float value)=>float.IsNaN(value)||float.IsInfinity(value)?0f:Math.Clamp(value,0f,MaxBreakResist);
 /// <summary>
 /// Snaps to the 0.25 grid, then moves one step unless snapping already moved in that direction.
 /// For 0.6 up, q=0.5, which is not above 0.601, so the result is 0.75. For 0.6 down the result is
 /// 0.5. Results are clamped to 0..2.
 /// </summary>
 public static float StepCustom(float value,bool up){if(float.IsNaN(value)||float.IsInfinity(value))value=0f;float q=(float)Math.Round(value/CustomStep)*CustomStep;return Math.Clamp(up? (q>value+.001f?q:q+CustomStep) : (q<value-.001f?q:q-CustomStep),0f,MaxHpPerPlayer);}
 public static readonly DifficultyPreset[] MenuOrder={DifficultyPreset.Balanced,DifficultyPreset.Hard,DifficultyPreset.Challenge,DifficultyPreset.Custom};
 public static bool ValidHp(float value)=>float.IsFinite(value)&&value>=0f&&value<=MaxHpPerPlayer;
 public static bool ValidBreak(float value)=>float.IsFinite(value)&&value>=0f&&value<=MaxBreakResist;
 /// <summary>
 /// Balanced and any unlisted preset use (0.75, 1, 0.5).
 /// </summary>
 public static DifficultySettings For(DifficultyPreset preset,float customEnemyHp,float customBossHp,float customBreak)=>preset switch{DifficultyPreset.Hard=>new(1.0f,1.5f,1.0f),DifficultyPreset.Challenge=>new(1.5f,2.0f,1.5f),DifficultyPreset.Custom=>new(customEnemyHp,customBossHp,customBreak),_=>new(.75f,1f,.5f)};
 /// <summary>
 /// Three players at 0.75 per extra player give 1+2·0.75 = 2.5.
 /// </summary>
 public static float HpMultiplier(int players,float perExtra)=>1+(Math.Clamp(players,1,16)-1)*ClampHp(float.IsFinite(perExtra)?perExtra:0);
 /// <summary>
 /// Three players at resist 0.5 give 1/(1+0.5·2) = 0.5; one player always gives 1.
 /// </summary>
 public static float BreakScale(int players,float resist){int p=Math.Clamp(players,1,16);float r=float.IsFinite(resist)?Math.Clamp(resist,0,MaxBreakResist):0;return 1f/(1+r*(p-1));}
 // Boss/object hit frames carry no level, so the host needs the synced level of every
 // other teammate. Null = unknown (menu, lost sync) — it counts as sharing and falls back
 // to the world total, the pre-level-gate behaviour.
 public static int PlayersInLevel(int level,IEnumerable<int?> otherPlayersLevels){int n=1;if(otherPlayersLevels!=null)foreach(int? l in otherPlayersLevels)if(l==null||l<=0||level<=0||l==level)n++;return Math.Min(n,16);} }
