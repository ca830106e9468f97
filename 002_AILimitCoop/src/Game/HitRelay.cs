using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using BehaviorDesigner.Runtime;
using UnityEngine;

namespace AILimitCoop.Game {
    public static partial class HitRelay {
        public static CoopRuntime Runtime;

        /// <summary>True only while this mod applies a relayed hit. The combat gate hooks look at this so
        /// the mod's own work always goes through.</summary>
        public static bool ApplyingRemoteHit;

        /// <summary>True once this client proves it runs monster combat itself: a replicated monster's
        /// attack hitbox was switched on here.</summary>
        public static bool ClientSideHitsObserved;

        /// <summary>When a replicated monster's attack hitbox was last seen switching on here.</summary>
        public static float LastClientSideHitObservedAt = -100f;
        public static int ForwardedToHost, ForwardedToClients;
        public static int AppliedFromClients, AppliedFromHost;
        public static int DefendedBlocks, DefendedBounces, DefendedParries;
        public static int DefenseReactionsSent;
        public static int AttacksWithRules;
        public static int AttacksParryable;
        public static int AttacksUnblockable;
        public static int AttacksWithoutRules;
        public static int ReactionsApplied, ReactionsFailed;
        public static int NativeDamage, ForwardedDamage, NativeParries;
        public static int ParamRowMissing, ParamNotTableRow, ImpactPoses;
        public static int ApplyFailures; // a relayed application threw; the hit was dropped
        public static int HitsDropped;   // attacks that left no trace at all
        public static int InvincibleRefused, DodgeRewards, Countered;
        public static int ReachShapes, ReachMismatch, ReachNoSweep;
        /// <summary>Swings the reach check could not judge because the weapon hit volume had no
        /// usable swing path to rebuild a shape from.</summary>
        public static int ReachNoPath;
        public static int ReachChecked, ReachRefused, ReachWouldRefuse;
        /// <summary>Why a melee hit was not judged, indexed by <see cref="ReachSkip"/>.</summary>
        public static readonly int[] ReachSkipped = new int[Enum.GetValues(typeof(ReachSkip)).Length];

        /// <summary>Replicated-monster hits applied locally and withheld from the network, as one line.</summary>
        public static string SuppressionDiagnostics =>
            $"localReplicaDamageRefused(child={SuppressedReplicaHits} owner={SuppressedReplicaOwnedHits})";
        /// <summary>Replicated-monster hits applied locally and withheld from the network: hits on a
        /// replica's child collider, and hits whose target is the local player's own.</summary>
        public static int SuppressedReplicaHits, SuppressedReplicaOwnedHits;

        public static int NpcHitsNotForwarded, DivergedHitsDropped;
        public static int HelperHitsForwarded, HelperHitsApplied, HelperReplicaHitsRefused;
        public static int HelperHitsOnPlayersRefused, HelperGhostHitsDropped;
        public static int ExecutionsSent, ExecutionsApplied, ExecutionsRefused;
        public static int ExecutionStrikesKept, ExecutionQueriesAnswered;

        private const GameDef.DamageSourceType ExecutionDamageSource = (GameDef.DamageSourceType)1259;

        /// <summary>The source whose damage query refills the executing player's parry value.</summary>
        private const GameDef.DamageSourceType ExecutionRefillSource = (GameDef.DamageSourceType)27;

        /// <summary>The attack info type a finisher's final attack info carries.</summary>
        private const int FinisherAttackInfoType = 2;

        // Defence arms as DefensePolicy.Classify reports them.
        private const byte ParryArm = 1, BounceArm = 4, BlockArm = 5;

        public static bool LogEveryResolution;
        /// <summary>Reach-shape mismatches logged so far: a logging session cannot afford one line
        /// per hit forever.</summary>
        private static int _reachMismatchLogs;

        // Victim-side execution state: the relayed damage the staged execution's damage queries
        // are answered with.
        private static readonly ExecutionLedger _executions = new ExecutionLedger();

        /// <summary>This player's own executions: their damage queries are answered with the number
        /// that was relayed, so the parry refill does not run twice.</summary>
        private static readonly ExecutionAnswers _ownExecutions = new ExecutionAnswers();

        // Watchdog for the state guard: who is being executed, and for how much.
        private static IntPtr _watchedExecution = IntPtr.Zero;
        private static float _watchedUntil;
        private static int _watchedLines;

        // The monster this client started an execution on, and for how long that counts.
        private static IntPtr _executing = IntPtr.Zero;
        private static float _executingUntil;

        private static int _resolutionLogs;

        private static readonly AILimitCoop.Net.ForwardedHitLedger _ledger =
            new AILimitCoop.Net.ForwardedHitLedger();

        /// <summary>Forwarded hits waiting for their presentation instant.</summary>
        private static readonly AILimitCoop.Net.HitTimeline<Pending> _timeline =
            new AILimitCoop.Net.HitTimeline<Pending>();

        /// <summary>Source-scoped outcome memory, so a hit is applied once whichever path sees it.</summary>
        private static readonly AILimitCoop.Net.HitOutcomeBook _appliedGhostHits =
            new AILimitCoop.Net.HitOutcomeBook(4096);

        private static readonly List<int> _pendingAttackers = new List<int>();

        /// <summary>Attackers with a forwarded hit still waiting for its visible impact frame.</summary>
        public static IReadOnlyList<int> PendingAttackers {
            get {
                // The same list is refilled on every read, so a caller holding the previous result
                // sees it overwritten.
                _pendingAttackers.Clear();
                foreach (var entry in _timeline.Entries)
                    _pendingAttackers.Add(entry.Hit.InstanceId);
                return _pendingAttackers;
            }
        }

        /// <summary>Forwarded hits queued for presentation resolution.</summary>
        public static int PendingHits => _timeline.Count;

        /// <summary>Before the local player's hit on a monster this client simulates: remember its hp
        /// so the damage dealt can be credited to this player's threat afterwards.</summary>
        public static ThreatHit CaptureThreat(BaseGetHit hb, Transform attacker) {
            try {
                // Only the local player's own hits count, and only while connected. A relayed hit
                // being applied here is never credited to this player.
                if (ApplyingRemoteHit || Runtime?.Session.IsConnected != true || !IsUnderLocalPlayer(attacker))
                    return default;
                var monster = hb.GetOwner()?.TryCast<Monster>();
                if (monster == null || !Runtime.Authority.IsMine(GameState.MonsterInstanceId(monster)))
                    return default;
                // A default ThreatHit has no monster, so FinishThreat does nothing with it.
                return new ThreatHit { Monster = monster, BeforeHp = GameState.SafeHp(monster) };
            } catch { return default; }
        }

        /// <summary>After the hit: credit the hp it took to the local player's threat.</summary>
        public static void FinishThreat(ThreatHit hit) {
            if (hit.Monster != null && Runtime != null)
                Runtime.Threat.Damage(hit.Monster, Runtime.Session.LocalPeerId,
                    hit.BeforeHp - GameState.SafeHp(hit.Monster));
        }

        /// <summary>
        /// The counter starts from a fresh Guid's hash instead of a fixed value, so a restarted
        /// process does not begin by reusing the ids it sent before.
        /// </summary>
        private static uint _nextHitId = (uint)Guid.NewGuid().GetHashCode();

        private static uint NextHitId() {
            // Zero is the "no id yet" sentinel on the wire. Skip it once per wrap.
            if (++_nextHitId == 0u) _nextHitId = 1u;
            return _nextHitId;
        }

        private static readonly HashSet<(int, byte, uint)> _appliedHits = new HashSet<(int, byte, uint)>();
        private static readonly Queue<(int, byte, uint)> _appliedOrder = new Queue<(int, byte, uint)>();

        /// <summary>Drops every cached and pending piece of hit state, e.g. on a level change.</summary>
        public static void ClearCaches() {
            // Passing ReleasePending lets every waiting hit withdraw its pending impact from the
            // replica before the queue is emptied.
            _timeline.Clear(ReleasePending);
            _hurtboxCache.Clear();
            _appliedHits.Clear();
            _appliedOrder.Clear();
            _ledger.Clear();
            _executions.Clear();
            _ownExecutions.Clear();
            _backStabbing = IntPtr.Zero;
            _relayedBackStab = IntPtr.Zero;
            _appliedGhostHits.Clear();
            Runtime?.Defense.Clear();
            PvpCombat.Clear();
            PvpFinishers.Clear();
        }

        /// <summary>A leaving simulator must not own any timeline entries or books.</summary>
        public static void ForgetPeer(byte peer) {
            float now = Time.realtimeSinceStartup;
            int frame = Time.frameCount;
            // The timeline's session wipe: resolve what it can, release every waiting hit.
            foreach (var entry in _timeline.Forget(peer, null)) {
                try {
                    // A departed simulator's hit that still validates is applied at once instead
                    // of being dropped. One that fails validation or throws is only released.
                    if (ValidatePending(entry) == CancelReason.None) {
                        Resolve(entry, _timeline.Immediate(entry, frame, now, FallbackReason.TimelineChanged));
                        continue;
                    }
                } catch (Exception e) { Log.Warn("[Hit] resolving a departed simulator's hit: " + e.Message); }
                finally { ReleasePending(entry); }
            }
            // The forwarded-hit ledger, the outcome book and the snapshot clocks also drop the
            // peer, so none of them keeps state for a departed simulator.
            _ledger.Forget(peer);
            _appliedGhostHits.Forget(peer);
            Runtime?.MonsterClient.SnapshotClocks.Forget(peer);
        }

        // The hitboxes of one actor tree, kept across swings. A dead cached entry fails the alive
        // gate and is collected again.
        private static readonly Dictionary<nint, BaseGetHit[]> _hurtboxCache = new Dictionary<nint, BaseGetHit[]>();

        private static BaseGetHit[] Hurtboxes(Component actorRoot) {
            if (actorRoot == null) return Array.Empty<BaseGetHit>();
            BaseGetHit[] cached;
            // A cached array counts as valid while its first hurtbox is alive. An empty array
            // never counts, so an actor with no hurtboxes is searched again on every call.
            if (_hurtboxCache.TryGetValue(actorRoot.Pointer, out cached)
                && cached.Length > 0 && Il2CppUtil.Alive(cached[0])) return cached;
            var list = new List<BaseGetHit>();
            try {
                foreach (var h in Il2CppUtil.Each(actorRoot.GetComponentsInChildren<BaseGetHit>(true)))
                    if (h != null) list.Add(h);
            } catch (Exception e) { Log.Debug("[Hit] hurtboxes: " + e.Message); }
            var array = list.ToArray();
            // The cache is keyed by the actor root's native pointer, so each actor tree is
            // searched once until its cached entry dies.
            _hurtboxCache[actorRoot.Pointer] = array;
            return array;
        }

        /// <summary>The local player's own hit boxes.</summary>
        public static BaseGetHit[] LocalHurtboxes(Player player) {
            return player == null ? Array.Empty<BaseGetHit>() : Hurtboxes(player);
        }

        private static int IndexOf(BaseGetHit[] hbs, IntPtr ptr) {
            for (int i = 0; i < hbs.Length; i++) if (hbs[i].Pointer == ptr) return i;
            return -1;
        }

        /// <summary>The Monster behind an attack: the attacker transform's monster, else the captured
        /// attacker.</summary>
        private static Monster AttackingMonster(BaseGetHit hb, Transform attackerTf) {
            Monster monster = null;
            // Guard the attacker transform itself: a dying monster can leave a dead Transform.
            try { if (attackerTf != null) monster = attackerTf.GetComponentInParent<Monster>(); } catch { }
            if (monster != null) return monster;
            // The captured attacker IActor may already be a dying wrapper: guard the cast too.
            try {
                AttackDefenseCapture.Capture captured;
                if (AttackDefenseCapture.For(hb, out captured) && captured.Attacker != null)
                    monster = captured.Attacker.TryCast<Monster>();
            } catch { }
            return monster;
        }

        /// <summary>A monster this client simulates itself: an NPC, a private helper, one whose
        /// authority is ours, or one the monster sync marked diverged (each game keeps its own).</summary>
        private static bool SimulatedHere(Monster m) {
            return GameState.IsNpc(m)
                   || GameState.IsPrivateHelper(m)
                   || Runtime.Authority.IsMine(GameState.MonsterInstanceId(m))
                   || (Runtime.MonsterClient?.IsDiverged(GameState.MonsterInstanceId(m)) ?? false);
        }

        /// <summary>Is this transform under the local player's actor root (its own hitbox)?</summary>
        private static bool IsUnderLocalPlayer(Transform t) {
            var player = GameState.LocalPlayer;
            if (player == null || t == null) return false;
            var root = GameState.SafeRoot(player);
            if (root == null) return false;
            try { return t.Pointer == root.Pointer || t.IsChildOf(root); }
            catch { return false; }
        }

        private static void ForwardGhostHit(RemotePlayer ghost, BaseGetHit hb, Transform attackerTf,
                                            ActorDefine.FightType fightType,
                                            Vector3 attackCheckDir, Vector3 gethitBackDir,
                                            Vector3 gethitPosition, FinalAttackInfo info) {
            // A monster this client simulates hit another player's ghost: forward the hit to that player.
            var det = CoopConfig.HitDetection.Value;
            // Only the HostForward and Auto detection modes forward hits to another player.
            if (det != HitDetectionMode.HostForward && det != HitDetectionMode.Auto) return;
            // Sync off means no co-op hits at all
            if (!CoopConfig.SyncMonsters.Value) return;
            if (!ghost.IsVisible || ghost.IsDead) return;   // phantoms are not reachable

            // Whatever was captured earlier on this very hitbox: the attack's defence rules and row.
            AttackDefenseCapture.Capture defense;
            bool haveCapture = AttackDefenseCapture.For(hb, out defense);
            // Which kind of attack this was: a melee swing, a projectile, or an area effect.
            var path = AttackDefenseCapture.CurrentPath(out var parryDir);

            // Who is swinging: the attacker transform's monster, else the captured attacker.
            Monster monster = null;
            try {
                if (attackerTf != null)
                    monster = attackerTf.GetComponentInParent<Monster>();
                if (monster == null && haveCapture && defense.Attacker != null)
                    monster = defense.Attacker.TryCast<Monster>();
            } catch { }
            if (monster == null) {
                Log.Debug("[Hit] ghost hit by a non-monster attacker; not forwarded");
                return;
            }

            // Helpers never hurt players.
            if (GameState.IsHelper(monster)) {
                // Post-increment makes this log only on the first refusal; later ones only count.
                if (HelperHitsOnPlayersRefused++ == 0)
                    Log.Info($"[Hit] helper {GameState.MonsterInstanceId(monster)} (define {monster._Define?.ID}) " +
                        $"hit a teammate's character; not forwarded: helpers never hurt players");
                return;
            }

            // NPCs are not shared, so the other machine could not see the hit.
            if (GameState.IsNpc(monster)) {
                if (NpcHitsNotForwarded++ == 0)
                    Log.Info($"[Hit] NPC {GameState.MonsterInstanceId(monster)} (define {monster._Define?.ID}) " +
                        $"hit a teammate's character; not forwarded: NPCs are not shared, so they could not see it");
                return;
            }

            // A captured attack with no known path is treated as a projectile.
            if (path == AttackPath.Unknown && haveCapture)
                path = AttackPath.OtherProjectile;

            // Only a monster this client simulates may hit another player.
            int id = GameState.MonsterInstanceId(monster);
            // A negative id means the monster has no instance id; such a hit is not sent.
            if (id < 0 || !Runtime.Authority.IsMine(id)) return;

            var msg = new GhostHitMsg();
            msg.HitId = NextHitId();
            msg.AuthorityRevision = Runtime.Authority.Revision;
            msg.LevelId = GameState.CurrentLevelId;
            msg.InstanceId = id;
            // HurtboxIndexOf can return -1; the clamp turns that into 0, and any index above 255
            // into 255, so the value fits the byte field.
            msg.HurtboxIndex = (byte)Mathf.Clamp(ghost.HurtboxIndexOf(hb.Pointer), 0, 255);
            msg.FightType = (byte)fightType;
            msg.AdX = attackCheckDir.x; msg.AdY = attackCheckDir.y; msg.AdZ = attackCheckDir.z;
            msg.BdX = gethitBackDir.x;  msg.BdY = gethitBackDir.y;  msg.BdZ = gethitBackDir.z;
            msg.PX = gethitPosition.x;  msg.PY = gethitPosition.y;  msg.PZ = gethitPosition.z;
            msg.HasFinal = info != null;
            msg.Final = ToData(info);
            // Without a capture, the defence fields go out as zeros.
            msg.DefenseFlags = haveCapture ? defense.Defense.Flags : (byte)0;
            msg.ParryCheckLevel = haveCapture ? defense.Defense.ParryCheckLevel : 0;
            msg.AttackLevel = haveCapture ? defense.Defense.AttackLevel : 0;
            msg.Path = path;

            // The local clock when this attack hit; the receiver maps it onto its presentation.
            msg.ImpactTime = Time.realtimeSinceStartup;

            // Aim point of a shot.
            msg.ParryDirX = path == AttackPath.BulletFactory ? parryDir.x : 0f;
            msg.ParryDirY = path == AttackPath.BulletFactory ? parryDir.y : 0f;
            msg.ParryDirZ = path == AttackPath.BulletFactory ? parryDir.z : 0f;

            // The attack's own native values ride along only when its parameter block is a live row
            // of the common parameter table.
            if (haveCapture && defense.HasInfo) {
                // The parameter block must be the table's own object, so the receiver can find the
                // same row by type and id.
                if (IsTableRow(defense.Param)) {
                    msg.HasNative = true;
                    msg.Native = defense.Native;
                } else ParamNotTableRow++;
            }

            // Monster attack rules belong to one encounter.
            (msg.EncounterEpoch, msg.EncounterAttempt) = Runtime.Encounters.Stamp(id);

            // The monster's animation state at impact, so the receiving client can show it actually
            // hitting: see the forwarded-hit alignment in RemoteMonster.
            if (path == AttackPath.Melee) {
                try { msg.ImpactState = Runtime.MonsterHost.CaptureImpact(id); }
                catch (Exception e) { Log.Debug($"[Hit] impact pose unavailable: {e.Message}"); }
                if (msg.ImpactState != null) ImpactPoses++;

                // The weapon's swept reach travels with the hit.
                if (msg.ImpactState != null) AttachReach(id, ref msg);
            }

            CaptureAttackAnimation(monster, ref msg);

            // The hit is recorded after sending, so a later reaction from the victim can be
            // checked against what actually left.
            Runtime.Session.SendGhostHit(ghost.Peer, msg);

            // So the victim's reaction answer can be validated against what was actually sent.
            _ledger.Record(new ForwardedHit {
                VictimPeer = ghost.Peer.Id,
                HitId = msg.HitId, LevelId = msg.LevelId,
                InstanceId = id,
                Actor = (long)monster.Pointer,
                OwnerEpoch = Runtime.Authority.EpochOf(id),
                EncounterEpoch = msg.EncounterEpoch,
                EncounterAttempt = msg.EncounterAttempt,
                Path = path,
                // When it left, for the reaction's delay measurement
                ForwardedAt = msg.ImpactTime,
                // The hit's location, where the monster's reaction is applied
                HurtboxIndex = msg.HurtboxIndex,
                PX = msg.PX, PY = msg.PY, PZ = msg.PZ, AdX = msg.AdX, AdY = msg.AdY, AdZ = msg.AdZ,
            });
            ForwardedToClients++;
            Log.Debug($"[Hit] -> {ghost.Peer}: monster {id} hit ghost hurtbox {msg.HurtboxIndex} dmg {msg.Final.TotalHurt} " +
                $"path {path} native={msg.HasNative} pose={msg.ImpactState != null}");
        }

        /// <summary>
        /// The monster's weapon capsule as a swept reach shape on the message. A capsule that is
        /// unusable, inconsistent with the hit point, or has no swing path is sent without a shape.
        /// </summary>
        private static readonly List<ReachPoint> _reachPath = new List<ReachPoint>();
        private static readonly List<ReachPoint> _reachStartPath = new List<ReachPoint>();

        private static void AttachReach(int instanceId, ref GhostHitMsg msg) {
            try {
                if (!AttackDefenseCapture.CurrentReach(out var scope)) return;

                HitBoxRaw h;
                if (!ReachEnvelope.Read(scope.HitBox, out h)) return;
                bool infer;
                if (!ReachRule.Envelope(in h, out var reach, out var sweep, out infer)) {
                    ReachMismatch++;
                    // One counter caps the reach debug lines at 10 across all three failure
                    // branches.
                    if (_reachMismatchLogs++ < 10)
                        Log.Debug($"[Hit] monster {instanceId} hit {msg.HitId}: weapon capsule " +
                            $"unusable for reach (current {h.CurrentHasValue}, last {h.LastHasValue}, " +
                            $"half height {h.HalfHeight:F2}, radius {h.Radius:F2}); sent without a shape");
                    return;
                }

                // The capsule has to agree with where the hit landed and with the hurt centre.
                var center = scope.CenterArg;
                if (!ReachRule.SenderConsistent(h.CX, h.CY, h.CZ,
                                                h.CX, h.CY, h.CZ, reach, sweep,
                                                msg.PX, msg.PY, msg.PZ, center.x,
                                                center.y, center.z)) {
                    ReachMismatch++;
                    if (_reachMismatchLogs++ < 10) {
                        var nearHit =
                            ReachRule.Dist3(h.CX, h.CY, h.CZ, msg.PX, msg.PY, msg.PZ);
                        var nearCenter = ReachRule.Dist3(h.CX, h.CY, h.CZ,
                            center.x, center.y, center.z);
                        Log.Debug($"[Hit] monster {instanceId} hit {msg.HitId}: weapon capsule " +
                            $"inconsistent (hit point {nearHit:F2} m and hurt centre {nearCenter:F2} m " +
                            $"from the capsule, reach {reach:F2} m, sweep {sweep:F2} m); sent without " +
                            $"a shape");
                    }
                    return;
                }

                // The sweep: rebuilt from the weapon volume's keyframes.
                _reachPath.Clear();
                _reachStartPath.Clear();
                // The shared path lists are cleared before each read, so a failed read cannot
                // leave keys from an earlier swing.
                if (!ReachEnvelope.ReadPath(scope.HitBox, _reachPath, _reachStartPath)
                    || !ReachRule.SwingShape(in h, _reachPath, _reachStartPath,
                                             out var ax, out var ay, out var az,
                                             out var bx, out var by, out var bz, out var radius,
                                             out _)) {
                    ReachNoPath++;
                    if (_reachMismatchLogs++ < 10)
                        Log.Debug($"[Hit] monster {instanceId} hit {msg.HitId}: weapon capsule has no " +
                            $"usable swing path ({_reachPath.Count} keys, {_reachStartPath.Count} start " +
                            $"keys); sent without a shape");
                    return;
                }

                msg.ReachR = radius;
                msg.ReachAX = ax;
                msg.ReachAY = ay;
                msg.ReachAZ = az;
                msg.ReachBX = bx;
                msg.ReachBY = by;
                msg.ReachBZ = bz;
                ReachShapes++;
                // A shape built without a sweep is still sent; it is only counted apart.
                if (infer) ReachNoSweep++;
            }
            catch (Exception e) {
                // An exception counts as a mismatch, and the message leaves without a shape.
                ReachMismatch++;
                Log.Debug("[Hit] reach shape: " + e.Message);
            }
        }

        /// <summary>Whether an attack's parameter block is the live row of the common parameter table
        /// for its type.</summary>
        internal static bool IsTableRow(GameDef.DamageParamDefine param) {
            try {
                if (param == null) return false;
                var row = GlobalConfig.ConfigData?.GetDamageParamByType(param.Type, null);
                // Equal contents are not enough; the row must be the same object as the table
                // entry for that type.
                return row != null && row.Pointer == param.Pointer;
            } catch { return false; }
        }

        internal static GameDef.DamageParamDefine FindParam(in NativeAttackData native) {
            try {
                var p = GlobalConfig.ConfigData?.GetDamageParamByType((GameDef.DamageSourceType)native.ParamType, null);
                // The row for the type must also carry the relayed id; otherwise no row is used.
                return p != null && p.ID == native.ParamId ? p : null;
            } catch { return null; }
        }

        private static void CaptureAttackAnimation(Monster monster, ref GhostHitMsg msg) {
            // The impact pose already holds the attack animation; else read the animator now.
            try {
                if (msg.ImpactState != null && msg.ImpactState.LayerCount > 0) {
                    msg.AttackAnimHash = msg.ImpactState.Layers[0].Hash;
                    // Normalized time counts loops, so 3.25 means a quarter into the fourth loop.
                    // The clamp keeps the wire value between 0 and 1000.
                    msg.AttackAnimTime = Mathf.Clamp(msg.ImpactState.Layers[0].NormalizedTime, 0f, 1000f);
                    return;
                }
                var anim = monster.GetAnimator();
                if (!Il2CppUtil.Alive(anim) || anim.layerCount <= 0) return;
                // During a transition the state being entered is reported, because that is the
                // attack about to play.
                var info = anim.IsInTransition(0) ? anim.GetNextAnimatorStateInfo(0) : anim.GetCurrentAnimatorStateInfo(0);
                msg.AttackAnimHash = info.fullPathHash;
                // Never put a non-finite phase on the wire.
                var attackTime = info.normalizedTime;
                msg.AttackAnimTime = float.IsFinite(attackTime)
                    ? Mathf.Clamp(attackTime, 0f, 1000f)
                    : 0f;
            } catch (Exception e) { Log.Debug("[Hit] attack animation snapshot: " + e.Message); }
        }

        // --------------------------------------------------------------------------------------
        // Execution mediation
        // --------------------------------------------------------------------------------------

        /// <summary>How long this client's own execution or backstab start counts as its own.</summary>
        public const float ExecutionStrikeSeconds = 4f;

        /// <summary>The backstab mirror of the execution relay.</summary>
        public static int BackStabsSent, BackStabsApplied, BackStabsRefused, BackStabEffectsMoved;
        private static IntPtr _backStabbing;     // the monster THIS client started a finisher on
        private static float _backStabbingUntil; // bounded window

        // The relayed backstab running here: which monster, for which peer, until when.
        private static IntPtr _relayedBackStab = IntPtr.Zero;
        private static byte _relayedBackStabPeer;
        private static float _relayedBackStabUntil;

        /// <summary>A monster's action group entered its executed state here. When the local player
        /// executes a replicated monster, the execution's damage is sent to its simulator.</summary>
        public static void OnBeExecuted(MonsterActionGroupParent group, Transform executor, float time) {
            if (ApplyingRemoteHit || Runtime == null || !Runtime.Session.IsActive ||
                !CoopConfig.SyncMonsters.Value || !CoopConfig.SyncExecutions.Value) return;
            Monster monster = null;
            try { monster = group?._Owner; } catch { }
            if (monster == null || !RemoteMonsterRegistry.IsRemote(monster.Pointer)
                || !IsUnderLocalPlayer(executor)) return;
            int instanceId = GameState.MonsterInstanceId(monster);
            // Only a monster another peer simulates is relayed. The local simulator's own
            // executions run without it.
            if (instanceId < 0 || Runtime.Authority.IsMine(instanceId)) return;

            int damage;
            try {
                var player = GameState.LocalPlayer.Cast<IActor>();
                var target = monster.Cast<IActor>();
                // The refill source and the damage source are asked in the game's order. The
                // answers are kept so the real execution's queries get the same numbers back.
                damage = _ownExecutions.AskInGameOrder(monster.Pointer.ToInt64(),
                    (int)ExecutionRefillSource, (int)ExecutionDamageSource,
                    source => HurtUtility.GetDeductHpValueByExecutedWeapon(player, target,
                        (GameDef.DamageSourceType)source),
                    Time.realtimeSinceStartup);
            }
            catch (Exception e) {
                Log.Warn($"[Execution] damage for monster {instanceId}: {e.Message}");
                return;
            }

            // In this message AdX carries the executed-state time, not a direction. ApplyExecution
            // passes it back into BeExecuted, and a non-finite time is sent as 0.
            var finisher = new MonsterHitMsg {
                HitId = NextHitId(),
                LevelId = GameState.CurrentLevelId,
                InstanceId = instanceId,
                AttackerPeerId = Runtime.Session.LocalPeerId,
                // Marks the message as an execution rather than an ordinary hit.
                FightType = 254,
                AdX = float.IsFinite(time) ? time : 0f,
                Final = new FinalAttackInfoData { TotalHurt = damage }
            };
            (finisher.EncounterEpoch, finisher.EncounterAttempt) = Runtime.Encounters.Stamp(instanceId);
            SendHitToOwner(Runtime.Session, finisher);
            ExecutionsSent++;
            Log.Info($"[Execution] this player executed monster {instanceId}, which peer " +
                $"{Runtime.Authority.OwnerOf(instanceId)} simulates; sent its damage {damage}");
        }

        private static void ApplyExecution(Peer from, in MonsterHitMsg m, Monster monster) {
            float damage = m.Final.TotalHurt;
            // The executing player's replica on this machine.
            var executing = Runtime.Ghosts.Get(from.Id)?.Tf;
            MonsterActionGroupParent group = null;
            try { group = monster.CurrentActionGroup; } catch { }
            bool hidden = false;
            try { hidden = monster.IsHide(); } catch { }
            bool enabled = CoopConfig.SyncExecutions.Value;
            // Damage is accepted only from 0 to 1e7. A dead or hidden monster, a missing executor
            // replica or no current action group also refuses the execution.
            if (!enabled || damage < 0f || damage > 1e7f || GameState.SafeHp(monster) <= 0f || hidden
                || executing == null || group == null) {
                ExecutionsRefused++;
                Log.Info($"[Execution] peer {from.Id}'s execution of monster {m.InstanceId} not applied " +
                    $"(enabled {enabled}, hp {GameState.SafeHp(monster):F0}, hidden {hidden}, " +
                    $"executor {executing != null}, damage {damage})");
                return;
            }

            // Relay the damage BEFORE the execution runs for real, so its damage queries can be
            // answered as soon as it starts.
            _executions.Add(monster.Pointer.ToInt64(), damage, Time.realtimeSinceStartup);
            // The watchdog lasts 6 seconds and logs at most 6 answered damage queries for this
            // monster.
            _watchedExecution = monster.Pointer;
            _watchedUntil = Time.realtimeSinceStartup + 6f;
            _watchedLines = 0;
            // The flag stays raised for the whole BeExecuted call, so the combat gate hooks let
            // this mod's own execution through. The finally below always lowers it, even when the
            // call throws.
            ApplyingRemoteHit = true;
            try {
                group.BeExecuted(executing, m.AdX);
                ExecutionsApplied++;
                Runtime.Threat.Damage(monster, from.Id, damage);
                Log.Info($"[Execution] peer {from.Id} executed monster {m.InstanceId} on their screen; " +
                    $"running it here for damage {damage}");
            }
            catch (Exception e) {
                // Drop the staging now rather than leaving it for the damage hook.
                _executions.Remove(monster.Pointer.ToInt64());
                ExecutionsRefused++;
                Log.Warn($"[Execution] running peer {from.Id}'s execution of monster {m.InstanceId} failed: {e.Message}");
            }
            finally { ApplyingRemoteHit = false; }
        }

        /// <summary>
        /// The damage query of an execution: a relayed execution is answered with the executing
        /// peer's damage, this player's own execution with the number that was relayed.
        /// True: the original method never runs.
        /// </summary>
        public static bool TakeExecutionDamage(IActor victim, GameDef.DamageSourceType source, ref int result) {
            // Hot prefix: the two empty queues settle the common case for one branch apiece.
            if (victim == null || _executions.Count == 0 && _ownExecutions.Count == 0) return false;
            Monster monster = null;
            try { monster = victim.TryCast<Monster>(); } catch { }
            if (monster == null) return false;
            long key = monster.Pointer.ToInt64();
            float now = Time.realtimeSinceStartup;
            // A relayed execution's damage takes precedence over this player's own pending answers
            // for the same monster.
            if (_executions.TryGet(key, now, out float relayed)) {
                // Math.Round uses banker's rounding by default, so a relayed 12.5 answers 12 and
                // 13.5 answers 14; the fraction is never carried further.
                result = (int)Math.Round(relayed);
                ExecutionDamageTaken++;
                if (monster.Pointer == _watchedExecution && _watchedLines < 6) {
                    _watchedLines++;
                    Log.Info($"[Execution] the execution's damage query for monster {GameState.MonsterInstanceId(monster)} " +
                        $"answered with the executing player's damage {result}");
                }
                return true;
            }

            // TryTake answers each source once, so a repeated query for the same source falls
            // through to the game.
            if (!_ownExecutions.TryTake(key, (int)source, now, out int answer)) return false;
            result = answer;
            // Only the first 20 own-execution answers are logged.
            if (ExecutionQueriesAnswered++ < 20)
                Log.Info($"[Execution] this player's execution query ({source}) for monster " +
                    $"{GameState.MonsterInstanceId(monster)} answered with the relay's {answer}; " +
                    $"nothing refilled twice");
            return true;
        }

        /// <summary>How many execution damage queries were answered with the executing player's
        /// relayed number.</summary>
        public static int ExecutionDamageTaken;

        public static void OnPlayerExecute(Monster monster, bool started) {
            if (!started || monster == null) return;
            _executing = monster.Pointer;
            _executingUntil = Time.realtimeSinceStartup + ExecutionStrikeSeconds;
        }

        /// <summary>Whether a hit on this monster is this player's own execution: one started here
        /// recently, or a finisher's attack info.</summary>
        private static bool IsOwnExecution(Monster monster, FinalAttackInfo info) {
            // The window includes its end: an execution started at t = 100 still counts as this
            // player's own at t = 104.
            if (_executing == monster.Pointer && Time.realtimeSinceStartup <= _executingUntil) return true;
            try { return info != null && (int)info.AttackInfoType == FinisherAttackInfoType; }
            catch { return false; }
        }

        /// <summary>Local, this client's own backstab connected.</summary>
        public static void OnPlayerBackStab(Monster monster, bool started) {
            if (!started || monster == null) return;
            float until = Time.realtimeSinceStartup + ExecutionStrikeSeconds;
            // One detection arms both mirrors.
            _backStabbing = monster.Pointer;
            _backStabbingUntil = until;
            _executing = monster.Pointer;
            _executingUntil = until;
        }

        /// <summary>Simulator: a peer's backstab happened on their screen; run it here too so the
        /// monster dies once, on its own machine.</summary>
        private static void ApplyBackStab(Peer from, in MonsterHitMsg m, Monster monster) {
            float damage = m.Final.TotalHurt;
            MonsterActionGroupParent group = null;
            try { group = monster.CurrentActionGroup; } catch { }
            bool hidden = false;
            try { hidden = monster.IsHide(); } catch { }
            bool enabled = CoopConfig.SyncExecutions.Value;
            // Unlike an execution, a backstab needs no executor replica. It refuses only on
            // setting, damage range, hp, hidden state or a missing action group.
            if (!enabled || damage < 0f || damage > 1E7f || GameState.SafeHp(monster) <= 0f || hidden
                || group == null) {
                BackStabsRefused++;
                Log.Info($"[Backstab] peer {from.Id}'s backstab of monster {m.InstanceId} not applied (enabled {enabled}, hp {GameState.SafeHp(monster):F0}, hidden {hidden}, damage {damage})");
                return;
            }
            float now = Time.realtimeSinceStartup;
            _executions.Add(monster.Pointer.ToInt64(), damage, now);
            _watchedExecution = monster.Pointer;
            _watchedUntil = now + 6f;
            _watchedLines = 0;
            _relayedBackStab = monster.Pointer;
            _relayedBackStabPeer = from.Id;
            // The relayed backstab is remembered for 6 seconds together with the peer that caused
            // it.
            _relayedBackStabUntil = now + 6f;
            ApplyingRemoteHit = true;
            try {
                // In a backstab message HurtboxIndex carries the gethit material type and AdX a
                // time; neither is a hurtbox or a direction.
                group.BeBackStabbed((GameDef.GethitMaterialType)(int)m.HurtboxIndex, m.AdX);
                BackStabsApplied++;
                Runtime.Threat.Damage(monster, from.Id, damage);
                Log.Info($"[Backstab] peer {from.Id} backstabbed monster {m.InstanceId} on their screen; running it here for damage {damage}");
            }
            catch (Exception e) {
                _executions.Remove(monster.Pointer.ToInt64());
                // On failure the relayed-backstab marker is cleared together with the staged
                // damage.
                _relayedBackStab = IntPtr.Zero;
                BackStabsRefused++;
                Log.Warn($"[Backstab] running peer {from.Id}'s backstab of monster {m.InstanceId} failed: {e.Message}");
            }
            finally { ApplyingRemoteHit = false; }
        }

        /// <summary>The name path from <paramref name="root"/> down to <paramref name="t"/>, or null
        /// when t is not below root.</summary>
        private static string PathBelow(Transform t, Transform root) {
            if (root == null) return null;
            var names = new List<string>();
            // The 64-level cap ends the walk. A transform more than 64 levels below root yields
            // null, as if it were not below root.
            for (int depth = 0; t != null && depth < 64; depth++, t = t.parent) {
                if (t.Pointer == root.Pointer) {
                    names.Reverse();
                    return string.Join("/", names);
                }
                names.Add(t.name);
            }
            return null;
        }

        /// <summary>The round trip to a peer, via the host when this machine is a client.</summary>
        private static float RoundTripTo(Session session, byte peer) {
            // On a client the host leg is the larger of the two host round-trip readings; on the
            // host it is 0. Example: host 0.08 s plus a peer at 60 ms gives 0.14 s.
            float hostRtt = session.IsHost ? 0f : UnityMath.Max(session.HostRttSeconds, session.HostRttMs / 1000f);
            if (peer == 0) return hostRtt;
            int peerRttMs = session.GetPeer(peer)?.RttMs ?? -1;
            // An unknown peer reports -1 ms, which is clamped to 0, so only the host leg remains.
            return UnityMath.Max(0f, hostRtt) + UnityMath.Max(0f, peerRttMs) / 1000f;
        }

        /// <summary>Sends a monster hit to the peer that simulates the monster.</summary>
        private static void SendHitToOwner(Session session, MonsterHitMsg msg) {
            byte owner = Runtime.Authority.OwnerOf(msg.InstanceId);
            // The host sends straight to the simulating peer; if that peer is not connected the
            // hit is dropped. A client always sends to the host.
            if (session.IsHost) {
                var peer = session.GetPeer(owner);
                if (peer != null) session.SendMonsterHitTo(peer, msg);
                return;
            }
            session.SendMonsterHit(msg);
        }

        /// <summary>A monster simulated elsewhere hit this player's ghost there: queue the hit for
        /// the instant its impact shows here.</summary>
        public static void ReceiveGhostHit(GhostHitMsg m) {
            if (Runtime == null || !Runtime.Session.IsConnected || Runtime.Life.IsSpectating) return;
            if (!Runtime.GameActive || GameState.IsLoadingLevel || !CoopConfig.SyncMonsters.Value) return;
            if (m.LevelId != GameState.CurrentLevelId || m.VictimPeerId != Runtime.Session.LocalPeerId) return;
            Player local = GameState.LocalPlayer;
            if (local == null || GameState.SafeHp(local) <= 0f) return;
            Monster monster = Runtime.MonsterIndex.Find(m.InstanceId);
            if (monster == null) {
                Log.Debug($"[Hit] ghost hit from unknown monster {m.InstanceId}");
                return;
            }
            if (GameState.IsHelper(monster) || GameState.IsNpc(monster)) {
                if (HelperGhostHitsDropped++ == 0)
                    Log.Info($"[Hit] a hit from the other game's monster {m.InstanceId} was not applied: that id is a helper or NPC here");
                return;
            }
            if (Runtime.MonsterClient?.IsDiverged(m.InstanceId) ?? false) {
                if (DivergedHitsDropped++ == 0)
                    Log.Info($"[Hit] a hit from the other game's monster {m.InstanceId} was not applied: that enemy is a different one here");
                return;
            }
            if (!Runtime.Encounters.AcceptHit(monster, m.EncounterEpoch, m.EncounterAttempt)) return;
            // This is only a lookup; the id is recorded when the hit resolves. A copy that arrives
            // while the first one still waits is queued too and then turned away by Accept.
            if (_appliedGhostHits.Contains(m.SimulatorPeerId, m.HitId)) return;

            float now = Time.realtimeSinceStartup;
            int frame = Time.frameCount;
            var context = new Pending {
                Victim = local.Pointer,
                Monster = monster.Pointer,
                DeathId = Runtime.Life.DeathId,
                Timeline = new TimelineId(m.SimulatorPeerId, Runtime.Authority.EpochOf(m.InstanceId))
            };
            var replica = Runtime.MonsterClient.GetControlled(m.InstanceId);
            // The simulator's presentation clock is used only when the replica plays the same
            // timeline the hit came from. Otherwise NaN tells the timeline there is no clock to
            // wait on.
            bool sameTimeline = replica != null && replica.History.HasTimeline
                                && replica.History.Timeline.Equals(context.Timeline);
            var entry = _timeline.Enqueue(m, context, now, frame,
                sameTimeline ? replica.PresentationClock : float.NaN, out bool queueFull);
            // A null entry means nothing was queued, so nothing is counted and nothing needs
            // releasing.
            if (entry == null) return;
            CountRules(in m);
            // A full queue still takes the entry, but it is resolved at once. The finally releases
            // its pending impact even when Resolve throws.
            if (queueFull) {
                Log.Warn("[Hit] forwarded hit queue full; resolving without waiting for presentation");
                try { Resolve(entry, _timeline.Immediate(entry, frame, now, FallbackReason.QueueFull)); }
                finally { ReleasePending(entry); }
                return;
            }
            // The pending impact is registered only for a hit that stays queued on a matching
            // timeline, so the replica waits on it.
            if (m.HasImpactTime && sameTimeline)
                replica.AddPendingImpact(m.ImpactTime, m.ImpactState, now);
        }

        private static void CountRules(in GhostHitMsg m) {
            AttackDefense defense = m.Defense;
            if (!defense.Known) {
                AttacksWithoutRules++;
                return;
            }
            AttacksWithRules++;
            if (defense.Parryable) AttacksParryable++;
            if (defense.SkipsShield) AttacksUnblockable++;
            // Only the first five attacks that carry rules are logged.
            if (AttacksWithRules <= 5)
                Log.Info($"[Hit] attack rules from monster {m.InstanceId}: path={m.Path} parryable={defense.Parryable} " +
                    $"skipShield={defense.SkipsShield} parryLevel={defense.ParryCheckLevel} attackLevel={defense.AttackLevel} " +
                    $"native={m.HasNative} impactPose={m.ImpactState != null}");
        }

        /// <summary>Every pending forwarded hit as (monster, hit id, impact time).</summary>
        public static void CopyPendingImpacts(List<(int, uint, float)> into) {
            into.Clear();
            foreach (var entry in _timeline.Entries)
                into.Add((entry.Hit.InstanceId, entry.Hit.HitId, entry.Hit.ImpactTime));
        }

        public static void TickTimeline(int frame, float now) {
            if (_timeline.Count == 0) return;
            _timeline.Tick(frame, now, ValidatePending, ViewPending, Resolve, ReleasePending);
        }

        /// <summary>What the monster's replica currently presents, for the hit waiting on it.</summary>
        private static PresentationView ViewPending(AILimitCoop.Net.HitTimeline<Pending>.Entry entry) {
            var view = new PresentationView { Clock = float.NaN, PresentedFrame = -1 };
            var replica = Runtime?.MonsterClient.GetControlled(entry.Hit.InstanceId);
            // With no controlled replica the view has a NaN clock and frame -1.
            if (replica == null || !replica.IsControlled) return view;
            view.HasReplica = true;
            // A replica without a timeline counts as matching, with an empty crossing.
            if (!replica.History.HasTimeline) {
                view.TimelineMatches = true;
                view.Crossing = PresentationHistory.Crossing.Empty;
                return view;
            }
            view.TimelineMatches = replica.History.Timeline.Equals(entry.Context.Timeline);
            if (!view.TimelineMatches) return view;
            view.Clock = replica.PresentationClock;
            view.Crossing = replica.History.FirstFrameReaching(entry.Hit.ImpactTime, out view.PresentedFrame);
            return view;
        }

        public struct ThreatHit {
            public Monster Monster;
            public float BeforeHp;
        }

        private sealed class Pending {
            // The victim, the monster and the victim's life, resolved once on arrival.
            public IntPtr Victim;
            public IntPtr Monster;
            public uint DeathId;
            public TimelineId Timeline; // the simulator's timeline, for ownership changes while waiting
        }

        /// <summary>Releases a timeline entry's pending impact on the monster's replica. Called
        /// exactly once per entry, wherever the pipeline completes it.</summary>
        private static void ReleasePending(AILimitCoop.Net.HitTimeline<Pending>.Entry entry) {
            // A hit without an impact time never registered a pending impact, so there is nothing
            // to remove.
            if (entry == null || !entry.Hit.HasImpactTime) return;
            Runtime?.MonsterClient.GetControlled(entry.Hit.InstanceId)
                ?.RemovePendingImpact(entry.Hit.ImpactTime);
        }

        private static void Resolve(AILimitCoop.Net.HitTimeline<Pending>.Entry entry,
                                    AILimitCoop.Net.HitResolution resolution) {
            var rt = Runtime;
            var m = entry.Hit;
            Player local = GameState.LocalPlayer;
            Monster monster = rt == null ? null : rt.MonsterIndex.Find(m.InstanceId);
            if (rt == null || local == null || !Il2CppUtil.Alive(monster)) return;
            if (!m.HasFinal && !m.HasNative) return;
            // Accept records the id only after the monster, the local player and a payload are
            // confirmed. From here on the hit counts as taken even if nothing below applies it, so
            // a failed application is not retried.
            if (!_appliedGhostHits.Accept(m.SimulatorPeerId, m.HitId)) return;

            var hbs = Hurtboxes(local);
            if (hbs.Length == 0) return;
            // A relayed index past this player's hurtbox count falls back to hurtbox 0. This also
            // catches the 0 and 255 values the sender clamps to.
            int idx = m.HurtboxIndex < hbs.Length ? m.HurtboxIndex : 0;

            IActor raw;
            try { raw = monster.Cast<IActor>(); }
            catch { return; }
            // Reach is judged before invincibility, so a swing that could not have touched the
            // player is refused without a dodge reward.
            if (RefusedByReach(rt, in m, in resolution)) return;

            // Invincibility: a relayed hit respects this player's dodge and invincibility windows.
            var param = m.HasNative ? FindParam(in m.Native) : null;
            bool dodged;
            if (RefusedByInvincibility(local, param, out dodged)) {
                InvincibleRefused++;
                string extra = "";
                // The perfect-dodge reward runs only here, on the victim, because only this client
                // knows it was dodging at that moment.
                if (dodged) {
                    // The one reaction that presupposes THIS client was dodging.
                    try {
                        local.CurrentActionGroup?.OnDodgeSuccess();
                        DodgeRewards++;
                        extra = "; perfect dodge";
                    }
                    catch (Exception e) { Log.Debug("[Hit] perfect dodge reaction: " + e.Message); }
                }
                if (LogEveryResolution || InvincibleRefused <= 20)
                    Log.Info($"[Hit] monster {m.InstanceId} hit {m.HitId} {m.Path} not applied: this player is invincible " +
                             $"({GameState.SafeStateName(local)}){extra}");
                return;
            }

            // A counter state of this player's action group can take a swing or a shot instead of
            // the damage.
            if (m.Path == AttackPath.Melee || m.Path == AttackPath.BulletFactory) {
                if (TakenByActionGroup(local, monster, param)) {
                    Countered++;
                    Log.Info($"[Hit] monster {m.InstanceId} hit {m.HitId} {m.Path} taken by this player's counter " +
                             $"({GameState.SafeStateName(local)}); no damage");
                    return;
                }
            }

            var acd = new Vector3(m.AdX, m.AdY, m.AdZ);
            var gbd = new Vector3(m.BdX, m.BdY, m.BdZ);
            var pos = new Vector3(m.PX, m.PY, m.PZ);
            var parryDir = new Vector3(m.ParryDirX, m.ParryDirY, m.ParryDirZ);

            // The relayed fight type may be reclassified by this player's own defence at the
            // deciding frame: a parry, a projectile bounce or a block.
            byte ftm = m.FightType;
            byte arm = ftm;
            AttackDefense defense = m.Defense;
            string evidence = "relayed";
            int hitIdx = idx;

            // Only relayed fight types that DefensePolicy allows to change are re-judged.
            // Otherwise the relayed type is applied as it came.
            if (DefensePolicy.Reclassifiable(ftm, in defense, m.Path)) {
                DefenseChecks guard;
                // A hit resolved from recorded history is judged against the defence state at the
                // deciding frame; a hit with no history is judged against the live state now.
                if (resolution.UsesHistory) {
                    guard = rt.Defense.EvaluateAt(resolution.DecidingFrame, m.InstanceId,
                        hbs[idx], raw, in defense, m.Path, parryDir,
                        out var look);
                    evidence = $"record:{look}";
                }
                else {
                    guard = rt.Defense.EvaluateLive(hbs[idx], raw, in defense, m.Path, parryDir);
                    evidence = "live";
                }

                arm = DefensePolicy.Classify(ftm, in defense, m.Path, in guard);
                // A parry may land on a different hurtbox than the one hit. That index is used
                // only when it exists on this player; otherwise the relayed index stays.
                if (arm == ParryArm && guard.ParryHurtbox < hbs.Length)
                    hitIdx = guard.ParryHurtbox;
                if (arm == BounceArm) DefendedBounces++;
                else if (arm == ParryArm) DefendedParries++;
                else if (arm == BlockArm) DefendedBlocks++;
            }

            float hpBefore = GameState.SafeHp(local);
            string native = null;
            ApplyingRemoteHit = true;
            try {
                if (arm == ParryArm) {
                    // Native parry answer on the parrying hurtbox.
                    hbs[hitIdx].GetHit(raw, (ActorDefine.FightType)arm, acd, acd,
                                       pos, new Il2CppSystem.Nullable<FinalAttackInfo>());
                    NativeParries++;
                    native = "native parry on hurtbox " + hitIdx;
                }
                else if (m.HasNative && ApplyNative(in m, raw, hbs[idx], local, arm, acd, gbd, pos)) {
                    NativeDamage++;
                    native = "native";
                }
                else if (m.HasFinal) {
                    var fin = new Il2CppSystem.Nullable<FinalAttackInfo>
                        { value = FromData(in m.Final), hasValue = true };
                    hbs[idx].GetHit(raw, (ActorDefine.FightType)arm, acd, gbd, pos, fin);
                    ForwardedDamage++;
                    native = "forwarded";
                }
            }
            catch (Exception e) {
                ApplyFailures++;
                Log.Warn("[Hit] applying host hit failed: " + e.Message);
            }
            finally { ApplyingRemoteHit = false; }
            // No branch applied the hit, or it threw. The hit is not counted as applied, no timing
            // is recorded and no reaction goes back to the simulator.
            if (native == null) return; // nothing could apply the hit

            AppliedFromHost++;
            float hpAfter = GameState.SafeHp(local);
            RecordTiming(entry, in resolution, monster, out var timing);
            string line = $"[Hit] monster {m.InstanceId} hit {m.HitId} {m.Path} {resolution.Outcome}" +
                          $"{(resolution.Outcome == HitOutcome.Fallback ? "(" + resolution.Fallback + ")" : "")}" +
                          $" frame {resolution.DecidingFrame}/{resolution.CurrentFrame} decided={evidence} {(ActorDefine.FightType)arm} via {native}" +
                          $" hp {hpBefore:F0}->{hpAfter:F0} {timing}";
            // Every hit whose fight type the defence changed is logged at Info. Other hits are
            // logged at Info only for the first 20, then at Debug.
            if (LogEveryResolution || arm != ftm || _resolutionLogs++ < 20) Log.Info(line);
            else Log.Debug(line);

            // A defence that changed the attack owes the attacking monster its reaction on the
            // simulator.
            if (DefensePolicy.NeedsAttackerReaction(ftm, arm, m.Path)) {
                rt.Session.SendGhostHitResult(new GhostHitResultMsg {
                    HitId = m.HitId,
                    SimulatorPeerId = m.SimulatorPeerId,
                    VictimPeerId = rt.Session.LocalPeerId,
                    LevelId = m.LevelId,
                    InstanceId = m.InstanceId,
                    AuthorityRevision = m.AuthorityRevision,
                    EncounterEpoch = m.EncounterEpoch,
                    EncounterAttempt = m.EncounterAttempt,
                    FightType = arm,
                    Path = m.Path,
                    HurtboxIndex = (byte)hitIdx
                });
                DefenseReactionsSent++;
            }
        }

        /// <summary>Resolution-time geometry refusal for melee: whether the swing's relayed reach
        /// shape could have touched this player where the player stood at the deciding frame.</summary>
        internal static bool RefusedByReach(CoopRuntime rt, in GhostHitMsg m, in HitResolution res) {
            if (m.Path != AttackPath.Melee) return false;
            ReachCheckMode mode = CoopConfig.ReachCheck.Value;
            // Geometry is gathered only for Immediate or Late outcomes; other outcomes reach Gate
            // with immediate false and are skipped.
            bool immediate = res.Outcome is HitOutcome.Immediate or HitOutcome.Late;
            int frame = res.DecidingFrame;
            var tl = rt.Defense.Timeline;
            float playerX = 0f, playerY = 0f, playerZ = 0f, replicaX = 0f, replicaY = 0f, replicaZ = 0f;
            float replicaYaw = float.NaN;
            bool havePlayer = false, guarding = false, haveReplica = false;
            if (m.HasReach && mode != ReachCheckMode.Off && immediate) {
                havePlayer = tl.TryPosition(frame, out playerX, out playerY, out playerZ);
                guarding = tl.TryStage(frame, out byte stage) && DefensePolicy.Guarding(stage);
                var replica = rt.MonsterClient?.GetControlled(m.InstanceId);
                // The replica's position is read one frame before the deciding frame. Its drift
                // from the impact pose (dsx, dsz) and its turn (yawDelta) are passed on to
                // ReachRule with the swing.
                haveReplica = m.ImpactState != null && replica != null
                    && replica.History.TryPosition(frame - 1, out replicaX, out replicaY, out replicaZ);
                if (haveReplica) replica.History.TryYaw(frame - 1, out replicaYaw);
            }
            // Without a replica, drift and turn are zero, and Gate decides whether the swing can
            // still be judged.
            float dsx = haveReplica ? replicaX - m.ImpactState.X : 0f;
            float dsz = haveReplica ? replicaZ - m.ImpactState.Z : 0f;
            float yawDelta = haveReplica ? ReachRule.YawDelta(replicaYaw, m.ImpactState.Yaw) : 0f;
            var skip = ReachRule.Gate(mode, m.ReachR, immediate, havePlayer, guarding,
                                      haveReplica, dsx, dsz, yawDelta);
            if (skip != ReachSkip.None) {
                ReachSkipped[(int)skip]++;
                if (LogEveryResolution && skip != ReachSkip.NoShape)
                    Log.Info($"[Hit] monster {m.InstanceId} hit {m.HitId} Melee reach not judged: {skip} " +
                             $"({res.Outcome}, frame {res.DecidingFrame}/{res.CurrentFrame})");
                return false;
            }
            ReachChecked++;
            // The player's speed and motion age widen the tolerance.
            tl.TrySpeed(frame, out float speed, out float motionAge);
            float tol = ReachRule.Tolerance(m.ReachR, speed, motionAge, CoopConfig.ReachTolerance.Value);
            float sx = haveReplica ? m.ImpactState.X : 0f, sz = haveReplica ? m.ImpactState.Z : 0f;
            bool outOfReach = ReachRule.OutOfReach(m.ReachAX, m.ReachAZ, m.ReachBX, m.ReachBZ, m.ReachR,
                playerX, playerZ, dsx, dsz, sx, sz, yawDelta, CoopConfig.ReachBodyRadius.Value, tol,
                out float nearWeapon, out float activeLimit);
            var ctx = $"({res.Outcome}, frame {res.DecidingFrame}/{res.CurrentFrame}, speed {(float.IsFinite(speed) ? speed : -1f):F1} m/s, " +
                      $"yaw {yawDelta:F0})";
            if (!outOfReach) {
                if (LogEveryResolution)
                    Log.Info($"[Hit] monster {m.InstanceId} hit {m.HitId} Melee in reach: {nearWeapon:F2} m " +
                             $"from the swing, limit {activeLimit:F2} m, margin {activeLimit - nearWeapon:F2} m {ctx}");
                return false;
            }
            // Only mode On refuses. Any other mode that reaches this point counts a would-refuse
            // and lets the hit land.
            bool refuse = mode == ReachCheckMode.On;
            if (refuse) ReachRefused++; else ReachWouldRefuse++;
            if (LogEveryResolution || ReachRefused + ReachWouldRefuse <= 20)
                Log.Info($"[Hit] monster {m.InstanceId} hit {m.HitId} Melee {(refuse ? "missed" : "would miss (log only)")}: " +
                         $"{nearWeapon:F2} m from the swing, limit {activeLimit:F2} m {ctx}");
            return refuse;
        }

        /// <summary>One line for the match summary: how the reach check was exercised.</summary>
        public static string ReachDiagnostics {
            get {
                var sb = new System.Text.StringBuilder();
                sb.Append($"reach(mode={CoopConfig.ReachCheck.Value} sent={ReachShapes} " +
                          $"mismatch={ReachMismatch} noSweep={ReachNoSweep} noPath={ReachNoPath} " +
                          $"hurtScopes={AttackDefenseCapture.HitBoxHurtScopes} " +
                          $"checked={ReachChecked} refused={ReachRefused} wouldRefuse={ReachWouldRefuse} skipped(");
                // The loop starts at 1 because index 0 is ReachSkip.None, which is never counted
                // as a skip.
                for (int i = 1; i < ReachSkipped.Length; i++)
                    sb.Append($"{(i > 1 ? " " : "")}{(ReachSkip)i}={ReachSkipped[i]}");
                return sb.Append("))").ToString();
            }
        }

        /// <summary>Whether the receiving player's invincibility refuses this relayed hit. A perfect
        /// dodge is reported while the dodge flag is still present.</summary>
        internal static bool RefusedByInvincibility(Player local, GameDef.DamageParamDefine param, out bool dodged) {
            dodged = false;
            bool real = false, ordinary = false, skipsInvincibility = false;
            try { real = local.IsRealInvincible(); } catch { }
            try { ordinary = local.IsInvincible(); } catch { }
            try { skipsInvincibility = param != null && param.SkipInvincible; } catch { }
            if (!Net.InvincibilityRule.Refuses(real, ordinary, skipsInvincibility)) return false;
            // The dodge flag is read only after invincibility has refused the hit.
            try { dodged = local.DodgeTip; } catch { }
            return true;
        }

        /// <summary>
        /// Whether the receiving player's current action group takes this relayed monster contact
        /// as a counter rather than a real hit. Attacks that skip invincibility bypass the ask.
        /// </summary>
        private static bool TakenByActionGroup(Player local, Monster attacker, GameDef.DamageParamDefine param) {
            try {
                // An attack that skips invincibility is never offered to a counter.
                if (param != null && param.SkipInvincible) return false;
                var ag = local.CurrentActionGroup;
                return ag != null && ag.BeforeHurtCallBack(GameState.SafeRoot(attacker));
            }
            catch (Exception e) {
                Log.Debug("[Hit] counter check: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Applies the attack's own native values through the game's hurt post-processor, with the
        /// attack's parameter row re-read from the common table.
        /// </summary>
        private static bool ApplyNative(in GhostHitMsg m, IActor attacker, BaseGetHit hurtbox,
                                        Player local, byte fightType,
                                        Vector3 acd, Vector3 gbd, Vector3 pos) {
            var param = FindParam(in m.Native);
            if (param == null) { ParamRowMissing++; return false; }

            var nat = m.Native;
            var dmg = new AttackInfo();
            dmg.PhysicsDamage = nat.PhysicsDamage;
            dmg.ElectricDamage = nat.ElectricDamage;
            dmg.PsychoDamage = nat.PsychoDamage;
            dmg.FireDamage = nat.FireDamage;
            dmg.ConfidenceDamage = nat.ConfidenceDamage;
            dmg.PlayerFinalDamageFix = nat.PlayerFinalDamageFix;
            dmg.ConfidenceDamageFix = nat.ConfidenceDamageFix;
            dmg.ConfidenceAcquisitionForce = nat.ConfidenceAcquisitionForce;
            dmg.PoisonChangeValue = nat.PoisonChangeValue;
            dmg.PunctureChangeValue = nat.PunctureChangeValue;
            dmg.InfectChangeValue = nat.InfectChangeValue;
            dmg.SpecialSkillDamageFix = nat.SpecialSkillDamageFix;
            dmg.FallAttackDamageFix = nat.FallAttackDamageFix;
            dmg.AttackInfoType = (ActorDefine.AttackInfoType)nat.AttackInfoType;
            // Bullets add their buffs to the player first.
            if (m.Path == AttackPath.BulletFactory)
                ActorUtility.DamageAddBuffHandle(param, local.Cast<IActor>());
            HurtUtility.HurtActorPostProcessor(
                attacker, hurtbox, dmg, param,
                (ActorDefine.FightType)fightType,
                pos, acd, gbd,
                nat.PauseTime, false, true, false);
            return true;
        }

        /// <summary>One hit's arrival timing: how long it was held, how far the monster's current
        /// pose is from its impact pose, and the extra transit on the wire.</summary>
        private static void RecordTiming(AILimitCoop.Net.HitTimeline<Pending>.Entry entry,
                                         in AILimitCoop.Net.HitResolution resolution,
                                         Monster monster,
                                         out string text) {
            var m = entry.Hit;
            bool hasState = false, samePose = false, sameOccurrence = false;
            float poseMismatch = float.NaN;
            try {
                var baseState = m.ImpactState;
                var presented = Runtime.MonsterClient.GetControlled(m.InstanceId);
                if (baseState != null && baseState.LayerCount > 0 && presented != null
                    && resolution.Outcome != HitOutcome.Fallback) {
                    var anim = monster.GetAnimator();
                    if (Il2CppUtil.Alive(anim) && anim.layerCount > 0) {
                        hasState = true;
                        var cur = anim.IsInTransition(0) ? anim.GetNextAnimatorStateInfo(0)
                                                         : anim.GetCurrentAnimatorStateInfo(0);
                        samePose = cur.fullPathHash == baseState.Layers[0].Hash;
                        // poseMismatch is in seconds: the normalized-time gap times the clip
                        // length. With 0.62 here, 0.50 at impact and a 2.0 s clip, it is 0.24 s.
                        if (samePose)
                            poseMismatch = (cur.normalizedTime - baseState.Layers[0].NormalizedTime)
                                           * cur.length;
                        var presentedLayer = presented.PresentedLayer;
                        // Hash and generation must both match, so a repeat of the same attack
                        // animation is not taken for the occurrence that hit.
                        sameOccurrence = presentedLayer.Hash == baseState.Layers[0].Hash
                                         && presentedLayer.Generation == baseState.Layers[0].Generation;
                    }
                }
            }
            catch (Exception e) { Log.Debug("[Hit] timing sample: " + e.Message); }

            float extraTransit = m.HasImpactTime
                ? Runtime.MonsterClient.SnapshotClocks.ExtraTransit(
                    m.SimulatorPeerId, entry.ReceivedAt, m.ImpactTime)
                : float.NaN;
            AttackTiming.Record(in resolution, m.Path, hasState, samePose,
                                sameOccurrence, poseMismatch, extraTransit);

            string m20 = $"held={resolution.Held:F3} leadAtReceipt={resolution.LeadAtReceipt:F3} leadAtResolution={resolution.LeadAtResolution:F3}";
            string mpose = !hasState ? "" : $" pose={(samePose ? poseMismatch.ToString("F3") : "otherState")}"
                                            + $" occurrence={sameOccurrence}";
            text = m20 + mpose + $" extraTransit={extraTransit:F3}";
        }

        /// <summary>
        /// On the simulator: the victim's defence answered one of this machine's forwarded hits.
        /// Apply the monster's reaction: a bounce for a projectile, else being parried.
        /// </summary>
        public static void ApplyGhostHitResult(GhostHitResultMsg m) {
            if (Runtime == null || !Runtime.Session.IsConnected) return;
            if (!Runtime.GameActive || GameState.IsLoadingLevel || m.SimulatorPeerId != Runtime.Session.LocalPeerId)
                return;
            AILimitCoop.Net.ReactionVerdict verdict = _ledger.Validate(in m, AttackerFactsFor,
                Time.realtimeSinceStartup, out var record);
            // A duplicate reaction is dropped without a log line; every other rejection is logged
            // with its verdict.
            if (verdict == AILimitCoop.Net.ReactionVerdict.Duplicate) return;
            if (verdict != AILimitCoop.Net.ReactionVerdict.Accepted) {
                Log.Info($"[Hit] reaction for monster {m.InstanceId} hit {m.HitId} from peer {m.VictimPeerId} rejected: {verdict}");
                return;
            }
            // A reaction for a monster that is gone here, or that has no action group, counts as
            // failed.
            var group = Runtime.MonsterIndex.Find(record.InstanceId)?.CurrentActionGroup;
            if (group == null) { ReactionsFailed++; return; }
            var hitPos = new Vector3(record.PX, record.PY, record.PZ);
            var hitDir = new Vector3(record.AdX, record.AdY, record.AdZ);
            ApplyingRemoteHit = true;
            try {
                if (m.FightType == BounceArm) {
                    group.BounceOffHurtHandle(hitPos, 0.9f);
                } else {
                    var ghost = Runtime.Ghosts.Get(record.VictimPeer);
                    // The hurtbox named in the reaction is tried first, then the one recorded when
                    // the hit left, then hurtbox 0.
                    var hurtbox = ghost?.HurtboxAt(m.HurtboxIndex) ?? ghost?.HurtboxAt(record.HurtboxIndex)
                                                                   ?? ghost?.HurtboxAt(0);
                    if (hurtbox == null) { ReactionsFailed++; return; }
                    group.BeParried(hurtbox, hitPos, hitDir);
                }
                ReactionsApplied++;
                Log.Info($"[Hit] monster {record.InstanceId} reacted to peer {record.VictimPeer} " +
                    $"{(ActorDefine.FightType)m.FightType} " +
                    $"{(Time.realtimeSinceStartup - record.ForwardedAt):F3}s after the hit");
            }
            catch (Exception e) {
                ReactionsFailed++;
                Log.Warn($"[Hit] enemy reaction for monster {record.InstanceId} failed: {e.Message}");
            }
            finally { ApplyingRemoteHit = false; }
        }

        private static AILimitCoop.Net.AttackerFacts AttackerFactsFor(int instanceId) {
            var monster = Runtime.MonsterIndex.Find(instanceId);
            bool alive = Il2CppUtil.Alive(monster);
            var (encounterEpoch, encounterAttempt) = Runtime.Encounters.Stamp(instanceId);
            return new AILimitCoop.Net.AttackerFacts {
                LevelId = GameState.CurrentLevelId,
                Mine = Runtime.Authority.IsMine(instanceId),
                OwnerEpoch = Runtime.Authority.EpochOf(instanceId),
                EncounterEpoch = encounterEpoch,
                EncounterAttempt = encounterAttempt,
                Actor = alive ? (long)monster.Pointer : 0,
                Alive = alive && GameState.SafeHp(monster) > 0f,
            };
        }

        public static string TimelineDiagnostics =>
            "hitTimeline " + _timeline.Diagnostics;

        /// <summary>Cancellations of one reason.</summary>
        public static int TimelineCancels(AILimitCoop.Net.CancelReason reason) =>
            _timeline.Cancels[(int)reason];

        /// <summary>Fallbacks of one reason.</summary>
        public static int TimelineFallbacks(AILimitCoop.Net.FallbackReason reason) =>
            _timeline.Fallbacks[(int)reason];

        public static string LedgerDiagnostics =>
            $"forwardedLedger={_ledger.Count} {_ledger.Diagnostics}";

        /// <summary>
        /// Make a monster aggro onto a ghost: its target is set through <c>Monster.SetTarget</c>,
        /// the behaviour tree's "Target" variable is pointed at the ghost's GameObject, and the
        /// monster enters combat.
        /// </summary>
        public static bool AggroOnto(Monster monster, RemotePlayer ghost) {
            if (monster == null || ghost == null || ghost.PlayerComp == null) return false;
            if (!CoopConfig.GhostTargeting.Value) return false;
            try {
                var actor = ghost.PlayerComp.Cast<IActor>();
                // A sleeping monster is woken first, so the new target is not set on a monster
                // that ignores it.
                try { if (monster.IsSleep()) monster.Sleep(false); } catch { }

                monster.SetTarget(actor, 0);

                // Make the behaviour tree consider it now, rather than on its next decision point.
                var tree = monster.GetBehaviourTree();
                // The tree's "Target" variable is written directly, so the next decision already
                // sees the ghost.
                var target = tree?.GetVariable("Target")?.TryCast<SharedGameObject>();
                if (target != null) target.Value = ghost.PlayerComp.gameObject;

                // Enter combat through the game's own monster CombatState().
                try {
                    // Combat is entered only when the monster is not already in it; a failure is
                    // ignored, since the target is set anyway.
                    if (!monster.IsInCombat()) monster.CombatState();
                }
                catch { }
                Log.Debug($"[Target] monster {GameState.MonsterInstanceId(monster)} aggroed onto {ghost.Peer} " +
                          $"(state '{GameState.SafeStateName(monster)}')");
                return true;
            }
            catch (Exception e) { Log.Debug("[Target] aggro failed: " + e.Message); return false; }
        }

        /// <summary>A monster this client simulates picks the local player as target: retarget it
        /// onto a ghost that stands nearer to it.</summary>
        public static void OnMonsterSetTarget(Monster m, ref IActor actor) {
            if (Runtime == null || !Runtime.Session.IsConnected
                || !Runtime.Authority.IsMine(GameState.MonsterInstanceId(m)) || !CoopConfig.GhostTargeting.Value) return;
            if (Runtime.Ghosts.Count == 0 || actor == null) return;
            Player player;
            try { player = actor.TryCast<Player>(); }
            catch { return; }
            if (player == null) return;
            // Only a real local player is swapped; a target that is already a ghost stays as it
            // is.
            if (GhostRegistry.IsGhostPlayer(player.Pointer)) return;
            if (!GameState.IsLocalPlayer(player)) return;
            Vector3 monsterPos = GameState.SafePosition(m);
            float localDistSq = (GameState.SafePosition(player) - monsterPos).sqrMagnitude;
            var nearest = Runtime.Ghosts.Nearest(monsterPos, out float ghostDistSq);
            if (nearest == null || nearest.PlayerComp == null) return;
            // Squared distances compare in the same order as distances. A tie keeps the local
            // player as target.
            if (ghostDistSq >= localDistSq) return;
            try { actor = nearest.PlayerComp.Cast<IActor>(); }
            catch (Exception e) { Log.Debug("[Target] cast failed: " + e.Message); }
        }

        /// <summary>Client: one of a replicated monster's attack hitboxes just activated here, which
        /// shows that this client detects monster hits itself.</summary>
        public static void OnAttackBoxStarted(IActor owner) {
            if (Runtime == null || !Runtime.Session.IsClient || owner == null) return;
            Monster m = null;
            try { m = owner.TryCast<Monster>(); } catch { }
            if (m == null || !RemoteMonsterRegistry.IsRemote(m.Pointer)) return;
            // The switch is logged only once; each later activation only refreshes the timestamp.
            if (!ClientSideHitsObserved)
                Log.Info("[Hit] replicated monsters generate attack hitboxes locally; using client-side hit detection");
            ClientSideHitsObserved = true;
            LastClientSideHitObservedAt = Time.realtimeSinceStartup;
        }

        // --------------------------------------------------------------------------------------
        // FinalAttackInfo <-> DTO
        // --------------------------------------------------------------------------------------

        public static FinalAttackInfoData ToData(FinalAttackInfo f) {
            var d = new FinalAttackInfoData();
            // A null FinalAttackInfo becomes an all-default DTO, and HasFinal tells the receiver
            // not to use it.
            if (f == null) return d;
            try {
                d.EnemyConfidenceValue = f.EnemyConfidenceValue;
                d.AttackerConfidenceFix = f.AttackerConfidenceFix;
                d.AttackOnShieldEnemyConfidenceValue = f.AttackOnShieldEnemyConfidenceValue;
                d.TotalHurt = f.TotalHurt;
                d.AttackLevel = f.AttackLevel;
                d.HitBackDistance = f.HitBackDistance;
                d.HitBackTime = f.HitBackTime;
                d.IncreaseTenacityBreakValue = f.IncreaseTenacityBreakValue;
                d.TenacityBreakTick = f.TenacityBreakTick;
                d.PoisonChangeValue = f.PoisonChangeValue;
                d.PunctureChangeValue = f.PunctureChangeValue;
                d.InfectChangeValue = f.InfectChangeValue;
                d.AttackMaterial = (int)f.AttackMaterial;
                d.SpecialAttackMaterial = f.SpecialAttackMterial;
                d.SpecialDamageConfidenceTip = f.SpecialDamageConfidenceTip;
                d.PlayerAnimPauseTime = f.PlayerAnimPauseTime;
                d.DmgPhysics = f.dmg_Physics;
                d.DmgElectric = f.dmg_Electric;
                d.DmgPsycho = f.dmg_Psycho;
                d.DmgFire = f.dmg_Fire;
                d.SpecialLightingTip = f.SpecialLightingTip;
                d.AttackInfoType = (int)f.AttackInfoType;
                d.IsNoCameraShake = f.IsNoCameraShake;
                d.SpecialEffectType = f.SpecialEffectType;
            } catch (Exception e) { Log.Debug("[Hit] ToData: " + e.Message); }
            return d;
        }

        public static FinalAttackInfo FromData(in FinalAttackInfoData d) {
            var f = new FinalAttackInfo();
            f.EnemyConfidenceValue = d.EnemyConfidenceValue;
            f.AttackerConfidenceFix = d.AttackerConfidenceFix;
            f.AttackOnShieldEnemyConfidenceValue = d.AttackOnShieldEnemyConfidenceValue;
            f.TotalHurt = d.TotalHurt;
            f.AttackLevel = d.AttackLevel;
            f.HitBackDistance = d.HitBackDistance;
            f.HitBackTime = d.HitBackTime;
            f.IncreaseTenacityBreakValue = d.IncreaseTenacityBreakValue;
            f.TenacityBreakTick = d.TenacityBreakTick;
            f.PoisonChangeValue = d.PoisonChangeValue;
            f.PunctureChangeValue = d.PunctureChangeValue;
            f.InfectChangeValue = d.InfectChangeValue;
            f.AttackMaterial = (GameDef.AttackMaterial)d.AttackMaterial;
            f.SpecialAttackMterial = d.SpecialAttackMaterial;
            f.SpecialDamageConfidenceTip = d.SpecialDamageConfidenceTip;
            f.PlayerAnimPauseTime = d.PlayerAnimPauseTime;
            f.dmg_Physics = d.DmgPhysics;
            f.dmg_Electric = d.DmgElectric;
            f.dmg_Psycho = d.DmgPsycho;
            f.dmg_Fire = d.DmgFire;
            f.SpecialLightingTip = d.SpecialLightingTip;
            f.AttackInfoType = (ActorDefine.AttackInfoType)d.AttackInfoType;
            f.IsNoCameraShake = d.IsNoCameraShake;
            f.SpecialEffectType = d.SpecialEffectType;
            return f;
        }
    }
}
