using System;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game {
    public static partial class HitRelay {
        /// <summary>How many applied monster hits are remembered, so a spare or returned copy is
        /// applied once.</summary>
        private const int AppliedHitMemory = 4096;

        /// <summary>
        /// BaseGetHit.CommomGethit prefix: decides on which machine a hit that landed here is applied.
        /// A teammate's character never takes a hit here: the attack goes to that player's game (a
        /// monster's hit, or this player's PvP hit). A monster another game simulates takes this
        /// player's hit through its simulator. False: the game's own hit does not run.
        /// </summary>
        public static bool OnCommonGetHit(BaseGetHit hb, Transform attackerTf, ActorDefine.FightType fightType,
                                          Vector3 attackCheckDir, Vector3 gethitBackDir,
                                          Vector3 gethitPosition, FinalAttackInfo info) {
            // The mod's own relayed hits, and every hit outside a session, run as the game has them.
            if (ApplyingRemoteHit || hb == null || Runtime == null || !Runtime.Session.IsConnected) return true;
            try {
                var ghost = GhostRegistry.ByHurtbox(hb.Pointer);
                if (ghost != null) {
                    if (ByLocalPlayer(hb, attackerTf))
                        PvpCombat.Forward(ghost, hb, fightType, attackCheckDir, gethitBackDir, gethitPosition, info);
                    else
                        ForwardGhostHit(ghost, hb, attackerTf, fightType, attackCheckDir, gethitBackDir,
                                        gethitPosition, info);
                    return false;
                }
                // Each game runs its own monsters when they are not shared.
                if (!CoopConfig.SyncMonsters.Value) return true;

                Monster victim = null;
                try { victim = hb.GetOwner()?.TryCast<Monster>(); } catch { }
                if (victim == null) return LocalPlayerHit(hb, attackerTf);
                return MonsterHit(hb, victim, attackerTf, fightType, attackCheckDir, gethitBackDir,
                                  gethitPosition, info);
            }
            catch (Exception e) {
                // A failed decision leaves the hit to the game.
                Log.Debug("[Hit] common hit: " + e.Message);
                return true;
            }
        }

        /// <summary>Whether the attack is the local player's: its own hitbox, or a captured attack
        /// (a shot) whose attacker is the local player.</summary>
        private static bool ByLocalPlayer(BaseGetHit hb, Transform attackerTf) {
            if (IsUnderLocalPlayer(attackerTf)) return true;
            try { return AttackDefenseCapture.For(hb, out var captured) && GameState.IsLocalActor(captured.Attacker); }
            catch { return false; }
        }

        /// <summary>Whether the transform belongs to a teammate's character.</summary>
        private static bool IsUnderGhost(Transform t) {
            if (t == null || GhostRegistry.Count == 0) return false;
            try {
                var player = t.GetComponentInParent<Player>();
                return player != null && GhostRegistry.IsGhostPlayer(player.Pointer);
            } catch { return false; }
        }

        /// <summary>
        /// A hit on something that is not a monster. On the local player, the copy of a monster another
        /// game simulates lands only where each game decides its own player's hits; otherwise that
        /// monster's simulator sends the hit. A teammate's character never hits here: PvP hits arrive
        /// as their own messages.
        /// </summary>
        private static bool LocalPlayerHit(BaseGetHit hb, Transform attackerTf) {
            if (!IsUnderLocalPlayer(hb.transform)) return true;
            if (IsUnderGhost(attackerTf)) return false;
            var monster = AttackingMonster(hb, attackerTf);
            if (monster == null || SimulatedHere(monster)) return true;
            return CoopConfig.HitDetection.Value == HitDetectionMode.ClientSide;
        }

        /// <summary>A hit on a monster: the local player's or a helper's hit on a monster another game
        /// simulates is sent to that game; the copy here still shows the strike, its hp stays the
        /// simulator's.</summary>
        private static bool MonsterHit(BaseGetHit hb, Monster victim, Transform attackerTf,
                                       ActorDefine.FightType fightType, Vector3 acd, Vector3 gbd,
                                       Vector3 pos, FinalAttackInfo info) {
            bool local = ByLocalPlayer(hb, attackerTf);
            Monster attacker = local ? null : AttackingMonster(hb, attackerTf);
            if (!local && attacker == null) {
                // A teammate's character hits nothing here: its own game sends the hit.
                return !IsUnderGhost(attackerTf);
            }
            bool helper = attacker != null && GameState.IsHelper(attacker);
            // Monsters among themselves are the game's own business.
            if (attacker != null && !helper) return true;
            if (helper && !SimulatedHere(attacker)) {
                // The helper's copy: its simulator sends the hit.
                HelperReplicaHitsRefused++;
                return false;
            }

            if (SimulatedHere(victim)) {
                if (local) Runtime.Abilities?.NoteHit(victim, Runtime.Session.LocalPeerId);
                return true;
            }
            // This player's own execution or backstab already sent its damage.
            if (local && IsOwnExecution(victim, info)) {
                ExecutionStrikesKept++;
                return true;
            }
            ForwardMonsterHit(hb, victim, attacker, fightType, acd, gbd, pos, info);
            return true;
        }

        /// <summary>Sends a hit on a monster another game simulates to that game.</summary>
        private static void ForwardMonsterHit(BaseGetHit hb, Monster victim, Monster helper,
                                              ActorDefine.FightType fightType, Vector3 acd, Vector3 gbd,
                                              Vector3 pos, FinalAttackInfo info) {
            int id = GameState.MonsterInstanceId(victim);
            if (id < 0) {
                HitsDropped++;
                return;
            }
            var session = Runtime.Session;
            var msg = new MonsterHitMsg {
                HitId = NextHitId(),
                LevelId = GameState.CurrentLevelId,
                InstanceId = id,
                AttackerPeerId = session.LocalPeerId,
                // The index in the monster's own hurtbox order, the same on every machine.
                HurtboxIndex = (byte)Mathf.Clamp(IndexOf(Hurtboxes(victim), hb.Pointer), 0, 255),
                FightType = (byte)fightType,
                AdX = acd.x, AdY = acd.y, AdZ = acd.z,
                BdX = gbd.x, BdY = gbd.y, BdZ = gbd.z,
                PX = pos.x, PY = pos.y, PZ = pos.z,
                Final = ToData(info),
                AttackerInstanceId = helper == null ? -1 : GameState.MonsterInstanceId(helper),
            };
            (msg.EncounterEpoch, msg.EncounterAttempt) = Runtime.Encounters.Stamp(id);
            SendHitToOwner(session, msg);
            if (session.IsHost) ForwardedToClients++;
            else ForwardedToHost++;
            if (helper != null) HelperHitsForwarded++;
            Log.Debug($"[Hit] -> simulator of monster {id}: hurtbox {msg.HurtboxIndex} {fightType} dmg {msg.Final.TotalHurt}" +
                      (helper != null ? $" by helper {msg.AttackerInstanceId}" : ""));
        }

        /// <summary>
        /// Session.OnMonsterHit: a player's hit on a monster. Its simulator applies it; the host passes
        /// a hit for another simulator on, and a client that no longer simulates the monster hands it
        /// back to the host to route again.
        /// </summary>
        public static void ApplyMonsterHit(Peer from, MonsterHitMsg m) {
            var rt = Runtime;
            if (rt == null || from == null || !rt.Session.IsConnected) return;
            if (!rt.GameActive || GameState.IsLoadingLevel || m.LevelId != GameState.CurrentLevelId) {
                HitsDropped++;
                return;
            }
            var key = (m.InstanceId, m.AttackerPeerId, m.HitId);
            // The spare copy of a hit already applied.
            if (_appliedHits.Contains(key)) return;

            if (!rt.Authority.IsMine(m.InstanceId)) {
                if (rt.Session.IsHost) {
                    var owner = rt.Session.GetPeer(rt.Authority.OwnerOf(m.InstanceId));
                    if (owner == null) { HitsDropped++; return; }
                    rt.Session.SendMonsterHitTo(owner, m);
                    ForwardedToClients++;
                }
                else rt.Session.ReturnMonsterHit(m);
                return;
            }

            Monster monster = rt.MonsterIndex.Find(m.InstanceId);
            if (!Il2CppUtil.Alive(monster) || GameState.SafeHp(monster) <= 0f
                || !rt.Encounters.AcceptHit(monster, m.EncounterEpoch, m.EncounterAttempt)) {
                HitsDropped++;
                return;
            }
            Remember(key);

            // Who dealt the hit, for the abilities the monster's events raise here.
            rt.Abilities?.NoteHit(monster, from.Id);
            RogueAbilitySync.BeginRemoteHit(monster, from.Id);
            try {
                if (m.IsExecution) ApplyExecution(from, in m, monster);
                else if (m.IsBackStab) ApplyBackStab(from, in m, monster);
                else ApplyHit(from, in m, monster);
            }
            finally { RogueAbilitySync.EndRemoteHit(); }
        }

        private static void Remember((int, byte, uint) key) {
            _appliedHits.Add(key);
            _appliedOrder.Enqueue(key);
            while (_appliedOrder.Count > AppliedHitMemory) _appliedHits.Remove(_appliedOrder.Dequeue());
        }

        /// <summary>Runs a relayed ordinary hit through the game on the monster's hurtbox.</summary>
        private static void ApplyHit(Peer from, in MonsterHitMsg m, Monster monster) {
            var rt = Runtime;
            IActor attacker = AttackerOf(from, in m, out bool helper);
            var hbs = Hurtboxes(monster);
            if (attacker == null || hbs.Length == 0) {
                HitsDropped++;
                Log.Debug($"[Hit] peer {from.Id}'s hit on monster {m.InstanceId} dropped: " +
                          (attacker == null ? "no attacker here" : "no hurtbox"));
                return;
            }
            // An index past this monster's hurtboxes falls back to hurtbox 0.
            int idx = m.HurtboxIndex < hbs.Length ? m.HurtboxIndex : 0;
            float before = GameState.SafeHp(monster);
            bool applied = false;
            ApplyingRemoteHit = true;
            try {
                var fin = new Il2CppSystem.Nullable<FinalAttackInfo> { value = FromData(in m.Final), hasValue = true };
                hbs[idx].GetHit(attacker, (ActorDefine.FightType)m.FightType, new Vector3(m.AdX, m.AdY, m.AdZ),
                                new Vector3(m.BdX, m.BdY, m.BdZ), new Vector3(m.PX, m.PY, m.PZ), fin);
                applied = true;
            }
            catch (Exception e) {
                ApplyFailures++;
                Log.Warn($"[Hit] applying peer {from.Id}'s hit on monster {m.InstanceId} failed: {e.Message}");
            }
            finally { ApplyingRemoteHit = false; }
            if (!applied) return;

            if (rt.Session.IsHost) AppliedFromClients++;
            else AppliedFromHost++;
            if (helper) HelperHitsApplied++;
            float taken = before - GameState.SafeHp(monster);
            rt.Threat.Damage(monster, from.Id, taken);
            Log.Debug($"[Hit] <- peer {from.Id}: monster {m.InstanceId} hurtbox {idx} {(ActorDefine.FightType)m.FightType} " +
                      $"took {taken:F0}{(helper ? $" from helper {m.AttackerInstanceId}" : "")}");
        }

        /// <summary>The hit's attacker here: the helper named in the message, else the sending
        /// player's character (the local player's own for a returned hit).</summary>
        private static IActor AttackerOf(Peer from, in MonsterHitMsg m, out bool helper) {
            helper = false;
            try {
                if (m.AttackerInstanceId >= 0) {
                    var h = Runtime.MonsterIndex.Find(m.AttackerInstanceId);
                    if (Il2CppUtil.Alive(h) && GameState.IsHelper(h)) {
                        helper = true;
                        return h.Cast<IActor>();
                    }
                }
                Player player = from.Id == Runtime.Session.LocalPeerId
                    ? GameState.LocalPlayer
                    : Runtime.Ghosts.Get(from.Id)?.PlayerComp;
                return player == null ? null : player.Cast<IActor>();
            }
            catch { return null; }
        }

        /// <summary>
        /// A monster's action group entered its backstabbed state here. When it is the local player's
        /// backstab of a monster another game simulates, the backstab's damage is sent to that game.
        /// </summary>
        public static void OnBeBackStabbed(MonsterActionGroupParent group, GameDef.GethitMaterialType material, float time) {
            if (ApplyingRemoteHit || Runtime == null || !Runtime.Session.IsActive ||
                !CoopConfig.SyncMonsters.Value || !CoopConfig.SyncExecutions.Value) return;
            Monster monster = null;
            try { monster = group?._Owner; } catch { }
            // Only the monster this player's backstab connected with, within its window.
            if (monster == null || _backStabbing == IntPtr.Zero || monster.Pointer != _backStabbing
                || Time.realtimeSinceStartup > _backStabbingUntil) return;
            _backStabbing = IntPtr.Zero;
            if (!RemoteMonsterRegistry.IsRemote(monster.Pointer)) return;
            int instanceId = GameState.MonsterInstanceId(monster);
            if (instanceId < 0 || Runtime.Authority.IsMine(instanceId)) return;

            int damage;
            try {
                var player = GameState.LocalPlayer.Cast<IActor>();
                var target = monster.Cast<IActor>();
                // Asked as for an execution, and the answers kept for the backstab's own queries.
                damage = _ownExecutions.AskInGameOrder(monster.Pointer.ToInt64(),
                    (int)ExecutionRefillSource, (int)ExecutionDamageSource,
                    source => HurtUtility.GetDeductHpValueByExecutedWeapon(player, target,
                        (GameDef.DamageSourceType)source),
                    Time.realtimeSinceStartup);
            }
            catch (Exception e) {
                Log.Warn($"[Backstab] damage for monster {instanceId}: {e.Message}");
                return;
            }

            // In this message HurtboxIndex carries the gethit material and AdX the time, as
            // ApplyBackStab reads them.
            var stab = new MonsterHitMsg {
                HitId = NextHitId(),
                LevelId = GameState.CurrentLevelId,
                InstanceId = instanceId,
                AttackerPeerId = Runtime.Session.LocalPeerId,
                FightType = MonsterHitMsg.BackStabFightType,
                HurtboxIndex = (byte)(int)material,
                AdX = float.IsFinite(time) ? time : 0f,
                Final = new FinalAttackInfoData { TotalHurt = damage },
                AttackerInstanceId = -1,
            };
            (stab.EncounterEpoch, stab.EncounterAttempt) = Runtime.Encounters.Stamp(instanceId);
            SendHitToOwner(Runtime.Session, stab);
            BackStabsSent++;
            Log.Info($"[Backstab] this player backstabbed monster {instanceId}, which peer " +
                $"{Runtime.Authority.OwnerOf(instanceId)} simulates; sent its damage {damage}");
        }

        /// <summary>The relayed backstab's effect plays at the backstabbing player's character, not
        /// where the game would put it on this machine.</summary>
        public static void MoveBackStabEffect(MonsterActionGroupParent group, ref Transform at) {
            if (_relayedBackStab == IntPtr.Zero || Runtime == null) return;
            Monster monster = null;
            try { monster = group?._Owner; } catch { }
            if (monster == null || monster.Pointer != _relayedBackStab) return;
            if (Time.realtimeSinceStartup > _relayedBackStabUntil) {
                _relayedBackStab = IntPtr.Zero;
                return;
            }
            var tf = Runtime.Ghosts.Get(_relayedBackStabPeer)?.Tf;
            if (!Il2CppUtil.Alive(tf)) return;
            at = tf;
            BackStabEffectsMoved++;
        }

        /// <summary>Monster.DecreaseHp on a monster simulated here: the watchdog logs what a relayed
        /// finisher's monster takes, for a few lines.</summary>
        public static void NoteExecutionDamage(Monster m, float damage, ActorDefine.DeadType deadType) {
            if (_watchedExecution == IntPtr.Zero || m == null || m.Pointer != _watchedExecution) return;
            if (Time.realtimeSinceStartup > _watchedUntil) {
                _watchedExecution = IntPtr.Zero;
                return;
            }
            if (damage <= 0f || _watchedLines >= 6) return;
            _watchedLines++;
            Log.Info($"[Execution] monster {GameState.MonsterInstanceId(m)} took {damage:F0} of {GameState.SafeHp(m):F0} hp " +
                     $"during the relayed finisher ({deadType})");
        }

        /// <summary>
        /// Whether a forwarded hit waiting for its impact may still land: the same level, the same
        /// local player in the same life, and the same monster. A change of simulator is no cancel:
        /// the timeline's view falls back to applying it at once.
        /// </summary>
        private static CancelReason ValidatePending(HitTimeline<Pending>.Entry entry) {
            var rt = Runtime;
            var m = entry.Hit;
            var context = entry.Context;
            if (rt == null || GameState.IsLoadingLevel || m.LevelId != GameState.CurrentLevelId)
                return CancelReason.LevelChanged;
            Player local = GameState.LocalPlayer;
            if (local == null || local.Pointer != context.Victim) return CancelReason.VictimChanged;
            if (rt.Life.DeathId != context.DeathId || GameState.SafeHp(local) <= 0f) return CancelReason.VictimDied;
            Monster monster = rt.MonsterIndex.Find(m.InstanceId);
            if (!Il2CppUtil.Alive(monster) || monster.Pointer != context.Monster) return CancelReason.MonsterGone;
            return CancelReason.None;
        }
    }
}
