using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Damage by monsters is relayed peer-to-peer: the peer that simulates a monster forwards the hits
/// that monster lands on a ghost to the player the ghost stands for, and that player applies the
/// hit to its own character exactly once. Hits are identified by an id assigned by the simulator.
/// </summary>
public static partial class HitRelay
{
    public static CoopRuntime Runtime;

    /// <summary>True while we are applying a hit that arrived over the network, so we do not re-send it.</summary>
    public static bool ApplyingRemoteHit;

    /// <summary>
    /// Set once a monster we do NOT own raises its attack hitboxes on its own.
    /// </summary>
    public static bool ClientSideHitsObserved;

    // ---------- counters ----------
    public static int ForwardedToHost, ForwardedToClients, AppliedFromClients, AppliedFromHost;
    public static int DefendedBlocks, DefendedBounces, DefendedParries, DefenseReactionsSent;
    public static int AttacksWithRules, AttacksParryable, AttacksUnblockable, AttacksWithoutRules;
    public static int ReactionsApplied, ReactionsFailed;
    public static int NativeDamage, ForwardedDamage, NativeParries, ParamRowMissing, ParamNotTableRow,
        ImpactPoses, ApplyFailures, HitsDropped, InvincibleRefused, DodgeRewards;
    public static int SuppressedReplicaHits, SuppressedReplicaOwnedHits;
    /// <summary>
    /// A non-player character hit a ghost and the hit was not forwarded: NPCs are not shared.
    /// </summary>
    public static int NpcHitsNotForwarded;
    /// <summary>
    /// A ghost hit arrived from a monster id whose local identity had diverged, and was not applied.
    /// </summary>
    public static int DivergedHitsDropped;
    public static int HelperHitsForwarded, HelperHitsApplied, HelperReplicaHitsRefused;
    public static int HelperHitsOnPlayersRefused;
    /// <summary>
    /// A ghost hit arrived from a monster id that is a helper or an NPC in this game, and was not applied.
    /// </summary>
    public static int HelperGhostHitsDropped;
    public static int ExecutionsSent, ExecutionsApplied, ExecutionsRefused, ExecutionDamageTaken,
        ExecutionStrikesKept, ExecutionQueriesAnswered;

    /// <summary>
    /// Damage sources HurtUtility is asked with for an execution's damage and for its refill.
    /// </summary>
    const GameDef.DamageSourceType ExecutionDamageSource = (GameDef.DamageSourceType)1259;
    const GameDef.DamageSourceType ExecutionRefillSource = (GameDef.DamageSourceType)27;

    /// <summary>
    /// CoopConfig.LogEveryReaction: log each host-authored resolution instead of only the first twenty.
    /// </summary>
    public static bool LogEveryResolution;

    /// <summary>
    /// One monster whose relayed execution or back stab is watched in the log, until which clock,
    /// and how many lines were written for it.
    /// </summary>
    static System.IntPtr _watchedExecution;
    static float _watchedUntil;
    static int _watchedLines;

    /// <summary>
    /// The monster whose execution THIS player is playing, and until which clock that is believed.
    /// </summary>
    static System.IntPtr _executing;
    static float _executingUntil;
    public const float ExecutionStrikeSeconds = 4f;

    public static int BackStabsSent, BackStabsApplied, BackStabsRefused, BackStabEffectsMoved;

    /// <summary>
    /// The monster this player is running a back stab on, and until which clock that is believed.
    /// </summary>
    static System.IntPtr _backStabbing;
    static float _backStabbingUntil;

    /// <summary>
    /// The monster a peer's relayed back stab is running on here, that peer, and until which clock.
    /// </summary>
    static System.IntPtr _relayedBackStab;
    static byte _relayedBackStabPeer;
    static float _relayedBackStabUntil;

    static int _resolutionLogs;

    public static string SuppressionDiagnostics =>
        "localReplicaDamageRefused(child=" + SuppressedReplicaHits + " owner=" +
        SuppressedReplicaOwnedHits + ")";

    // =====================================================================
    //  Sender side
    // =====================================================================

    /// <summary>Hit id counter, seeded randomly per session.</summary>
    static uint _nextHitId = (uint)(System.Guid.NewGuid().GetHashCode());

    /// <summary>
    /// Record a monster's HP before this player's hit on a monster this peer simulates, so the
    /// damage dealt can be credited as threat afterwards (FinishThreat).
    /// </summary>
    public static HitRelay.ThreatHit CaptureThreat(BaseGetHit hb, Transform attacker)
    {
        try
        {
            // Threat is credited only for the local player's own live hits on monsters this peer
            // simulates. A relayed hit returns an empty ThreatHit, which FinishThreat ignores.
            if (ApplyingRemoteHit || Runtime?.Session.IsConnected != true || !IsUnderLocalPlayer(attacker))
                return default(HitRelay.ThreatHit);
            Monster m = hb.GetOwner()?.TryCast<Monster>();
            if (m == null || !Runtime.Authority.IsMine(GameState.MonsterInstanceId(m)))
                return default(HitRelay.ThreatHit);
            return new HitRelay.ThreatHit { Monster = m, BeforeHp = GameState.SafeHp(m) };
        }
        catch { return default(HitRelay.ThreatHit); }
    }

    public static void FinishThreat(HitRelay.ThreatHit hit)
    {
        // The credit is the HP lost between capture and finish, e.g. 500 before and 460 after
        // gives 40.
        if (hit.Monster != null && Runtime != null)
            Runtime.Threat.Damage(hit.Monster, Runtime.Session.LocalPeerId,
                                  hit.BeforeHp - GameState.SafeHp(hit.Monster));
    }

    static uint NextHitId()
    {
        // The id increments with wraparound and skips 0, so a wrapped counter never produces the
        // "no reference" value. Seeding from a Guid hash makes two sessions unlikely to start at
        // the same id.
        if (++_nextHitId == 0) _nextHitId++; // 0 is the "no reference" sentinel
        return _nextHitId;
    }

    /// <summary>
    /// Queued hits hold native hurtboxes, actors and on-screen snapshots. Release them when the
    /// local world unloads instead of letting a future level resolve the old session.
    /// </summary>
    public static void ClearCaches()
    {
        // Releasing each queued entry also removes its pending impact from the replica, before the
        // queue is dropped.
        _timeline.Clear(ReleasePending);
        _hurtboxCache.Clear();
        _appliedHits.Clear();
        _appliedOrder.Clear();
        _ledger.Clear();
        _executions.Clear();
        _ownExecutions.Clear();
        _backStabbing = System.IntPtr.Zero;
        _relayedBackStab = System.IntPtr.Zero;
        _appliedGhostHits.Clear();
        Runtime?.Defense.Clear();
        PvpCombat.Clear();
    }

    /// <summary>
    /// Settle queued hits from a peer that leaves.
    /// </summary>
    public static void ForgetPeer(byte peer)
    {
        float now = Time.realtimeSinceStartup;
        int frame = Time.frameCount;
        // Hits from a departed simulator will get no presentation, so each still-valid one
        // resolves now. Every entry is released in finally, even when resolving throws.
        foreach (var entry in _timeline.Forget(peer))
        {
            try
            {
                if (ValidatePending(entry) != CancelReason.None) continue;
                Resolve(entry, _timeline.Immediate(
                    entry, frame, now, FallbackReason.TimelineChanged));
            }
            catch (System.Exception ex)
            {
                Log.Warn("[Hit] resolving a departed simulator's hit: " + ex.Message);
            }
            finally
            {
                ReleasePending(entry);
            }
        }
        _ledger.Forget(peer);
        _appliedGhostHits.Forget(peer);
        Runtime?.MonsterClient.SnapshotClocks.Forget(peer);
    }

    // =====================================================================
    //  Hurt boxes
    // =====================================================================

    /// <summary>All hurt boxes under an actor, in a stable order both peers agree on.</summary>
    static BaseGetHit[] Hurtboxes(Component actorRoot)
    {
        if (actorRoot == null) return System.Array.Empty<BaseGetHit>();
        // The cache is trusted only while its first hurtbox is still alive. A destroyed actor
        // whose pointer was reused is rebuilt.
        if (_hurtboxCache.TryGetValue(actorRoot.Pointer, out var cached)
            && cached.Length > 0 && Il2CppUtil.Alive(cached[0]))
            return cached;

        var list = new System.Collections.Generic.List<BaseGetHit>();
        BaseGetHit[] arr;
        try
        {
            // Inactive children are included so that the index order does not change as parts
            // toggle; both peers depend on the same order.
            foreach (var h in Il2CppUtil.Each(actorRoot.GetComponentsInChildren<BaseGetHit>(true)))
                if (h != null) list.Add(h);
        }
        catch (System.Exception ex)
        {
            Log.Debug("[Hit] hurtboxes: " + ex.Message);
        }
        arr = list.ToArray();
        // An empty result is cached too, but with no first element the check above rebuilds it on
        // the next call.
        _hurtboxCache[actorRoot.Pointer] = arr;
        return arr;
    }

    /// <summary>
    /// All hurt boxes under a player, in the same order Hurtboxes gives.
    /// </summary>
    public static BaseGetHit[] LocalHurtboxes(Player player) =>
        player == null ? System.Array.Empty<BaseGetHit>() : Hurtboxes(player);

    static int IndexOf(BaseGetHit[] hbs, System.IntPtr ptr)
    {
        for (int i = 0; i < hbs.Length; i++) if (hbs[i].Pointer == ptr) return i;
        return -1;
    }

    /// <summary>
    /// The monster attacking through this hurt box: the attacker transform's monster first, the
    /// captured attack as a fallback.
    /// </summary>
    static Monster AttackingMonster(BaseGetHit hb, Transform attackerTf)
    {
        Monster m = null;
        try { if (attackerTf != null) m = attackerTf.GetComponentInParent<Monster>(); } catch { }
        if (m != null) return m;
        try
        {
            if (AttackDefenseCapture.For(hb, out var c) && c.Attacker != null)
                m = c.Attacker.TryCast<Monster>();
        }
        catch { }
        return m;
    }

    /// <summary>
    /// Whether something in the world belongs to this game: an NPC (never replicated, every game
    /// has its own), a private helper, or a monster this peer simulates.
    /// </summary>
    static bool SimulatedHere(Monster m) =>
        GameState.IsNpc(m) || GameState.IsPrivateHelper(m) || Runtime.Authority.IsMine(GameState.MonsterInstanceId(m));

    static bool IsUnderLocalPlayer(Transform t)
    {
        var player = GameState.LocalPlayer;
        if (player == null || t == null) return false;
        Transform root = GameState.SafeRoot(player);
        if (root == null) return false;
        try { return t.Pointer == root.Pointer || t.IsChildOf(root); }
        catch { return false; }
    }

    static void ForwardGhostHit(RemotePlayer ghost, BaseGetHit hb, Transform attackerTf,
                                ActorDefine.FightType fightType, Vector3 attackCheckDir,
                                Vector3 gethitBackDir, Vector3 gethitPosition, FinalAttackInfo info)
    {
        var mode = CoopConfig.HitDetection.Value;
        if (!(mode == HitDetectionMode.HostForward || mode == HitDetectionMode.Auto)) return;

        // Monsters on our screen follow the same switch as the ones on theirs.
        if (!CoopConfig.SyncMonsters.Value) return;
        if (!ghost.IsVisible || ghost.IsDead) return;

        // What this element generates, captured off the element that raised it, and the path.
        bool captured = AttackDefenseCapture.For(hb, out var cap);
        var path = AttackDefenseCapture.CurrentPath(out var parryDirInWorld);

        Monster attackerMonster = null;
        try
        {
            if (attackerTf != null) attackerMonster = attackerTf.GetComponentInParent<Monster>();
            if (attackerMonster == null && captured && cap.Attacker != null)
                attackerMonster = cap.Attacker.TryCast<Monster>();
        }
        catch { }
        if (attackerMonster == null)
        {
            Log.Debug("[Hit] ghost hit by a non-monster attacker; not forwarded");
            return;
        }

        // Helpers never hurt players, and NPCs are not shared.
        if (GameState.IsHelper(attackerMonster))
        {
            if (HelperHitsOnPlayersRefused++ == 0)
                Log.Info($"[Hit] helper {GameState.MonsterInstanceId(attackerMonster)} " +
                    $"(define {attackerMonster._Define?.ID}) hit a teammate's character; not " +
                    "forwarded: helpers never hurt players");
            return;
        }

        if (GameState.IsNpc(attackerMonster))
        {
            if (NpcHitsNotForwarded++ == 0)
                Log.Info($"[Hit] NPC {GameState.MonsterInstanceId(attackerMonster)} " +
                    $"(define {attackerMonster._Define?.ID}) hit a teammate's character; not " +
                    "forwarded: NPCs are not shared, so they could not see it");
            return;
        }

        // A captured attack whose path was not recognised is treated as a projectile rather than
        // as melee.
        if (path == AttackPath.Unknown && captured) path = AttackPath.OtherProjectile;
        int inst = GameState.MonsterInstanceId(attackerMonster);
        // A negative id means the monster is not indexed. Only the peer that simulates the monster
        // forwards its hits, so each hit is sent once.
        if (inst < 0 || !Runtime.Authority.IsMine(inst)) return;

        var msg = new GhostHitMsg
        {
            HitId = NextHitId(),
            AuthorityRevision = Runtime.Authority.Revision,
            LevelId = GameState.CurrentLevelId,
            InstanceId = inst,
            HurtboxIndex = (byte)Mathf.Clamp(ghost.HurtboxIndexOf(hb.Pointer), 0, 255),
            FightType = (byte)fightType,
            AdX = attackCheckDir.x, AdY = attackCheckDir.y, AdZ = attackCheckDir.z,
            BdX = gethitBackDir.x, BdY = gethitBackDir.y, BdZ = gethitBackDir.z,
            PX = gethitPosition.x, PY = gethitPosition.y, PZ = gethitPosition.z,
            HasFinal = info != null,
            Final = ToData(info),
            DefenseFlags = captured ? cap.Defense.Flags : (byte)0,
            ParryCheckLevel = captured ? cap.Defense.ParryCheckLevel : 0,
            AttackLevel = captured ? cap.Defense.AttackLevel : 0,
            Path = path,
            ImpactTime = Time.realtimeSinceStartup,
            ParryDirX = path == AttackPath.BulletFactory ? parryDirInWorld.x : 0f,
            ParryDirY = path == AttackPath.BulletFactory ? parryDirInWorld.y : 0f,
            ParryDirZ = path == AttackPath.BulletFactory ? parryDirInWorld.z : 0f,
        };

        // What the monster would itself apply: carried only when the table still holds this
        // value, so an id recycled across a patch or a mod has no way in.
        if (captured && cap.HasInfo)
        {
            if (IsTableRow(cap.Param)) { msg.HasNative = true; msg.Native = cap.Native; }
            else ParamNotTableRow++;
        }

        // One encounter identity for every attack this monster raises this run.
        (msg.EncounterEpoch, msg.EncounterAttempt) = Runtime.Encounters.Stamp(inst);
        if (path == AttackPath.Melee)
        {
            // The swing's own part poses, captured where the hitbox was raised.
            try { msg.ImpactState = Runtime.MonsterHost.CaptureImpact(inst); }
            catch (System.Exception ex) { Log.Debug("[Hit] impact pose unavailable: " + ex.Message); }
            if (msg.ImpactState != null) ImpactPoses++;
        }
        CaptureAttackAnimation(attackerMonster, ref msg);
        Runtime.Session.SendGhostHit(ghost.Peer, msg);
        // The ledger keeps what was forwarded so that a later reaction from the victim can be
        // checked against the same monster, epoch and encounter (ApplyGhostHitResult).
        _ledger.Record(new ForwardedHit
        {
            VictimPeer = ghost.Peer.Id,
            HitId = msg.HitId,
            LevelId = msg.LevelId,
            InstanceId = inst,
            Actor = attackerMonster.Pointer.ToInt64(),
            OwnerEpoch = Runtime.Authority.EpochOf(inst),
            EncounterEpoch = msg.EncounterEpoch,
            EncounterAttempt = msg.EncounterAttempt,
            Path = path,
            ForwardedAt = msg.ImpactTime,
            HurtboxIndex = msg.HurtboxIndex,
            PX = msg.PX, PY = msg.PY, PZ = msg.PZ,
            AdX = msg.AdX, AdY = msg.AdY, AdZ = msg.AdZ,
        });
        ForwardedToClients++;
        Log.Debug($"[Hit] -> {ghost.Peer}: monster {inst} hit ghost hurtbox {msg.HurtboxIndex} " +
            $"dmg {msg.Final.TotalHurt} path {path} native={msg.HasNative} pose={msg.ImpactState != null}");
    }

    /// <summary>
    /// Whether a damage-param value object is the table's own row and nothing else: an id that no
    /// longer names the same live value means a patch or a mod moved the row.
    /// </summary>
    internal static bool IsTableRow(GameDef.DamageParamDefine param)
    {
        try
        {
            if (param == null) return false;
            var table = GlobalConfig.ConfigData?.GetDamageParamByType(param.Type, null);
            return table != null && table.Pointer == param.Pointer;
        }
        catch { return false; }
    }

    internal static GameDef.DamageParamDefine FindParam(in NativeAttackData native)
    {
        try
        {
            var param = GlobalConfig.ConfigData?.GetDamageParamByType(
                (GameDef.DamageSourceType)native.ParamType, null);
            return param != null && param.ID == native.ParamId ? param : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The attacking animation itself: the first layer of the captured impact pose when there is
    /// one, otherwise the monster's own animator.
    /// </summary>
    static void CaptureAttackAnimation(Monster monster, ref GhostHitMsg msg)
    {
        try
        {
            if (msg.ImpactState != null && msg.ImpactState.LayerCount > 0)
            {
                msg.AttackAnimHash = msg.ImpactState.Layers[0].Hash;
                // Normalized time grows past 1 on looping states, so it is clamped to 0..1000
                // rather than to 1.
                msg.AttackAnimTime = Mathf.Clamp(msg.ImpactState.Layers[0].NormalizedTime, 0f, 1000f);
                return;
            }
            Animator animator = monster.GetAnimator();
            if (!Il2CppUtil.Alive(animator) || animator.layerCount <= 0) return;
            // During a transition the next state is read, since that is the attack being entered.
            AnimatorStateInfo info = animator.IsInTransition(0)
                ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            msg.AttackAnimHash = info.fullPathHash;
            float t = info.normalizedTime;
            msg.AttackAnimTime = float.IsFinite(t) ? Mathf.Clamp(t, 0f, 1000f) : 0f;
        }
        catch (System.Exception ex) { Log.Debug("[Hit] attack animation snapshot: " + ex.Message); }
    }

    /// <summary>
    /// Local player running an execution on a monster another peer simulates: the damage this
    /// player's weapon deals is computed here and sent to the monster's owner.
    /// </summary>
    public static void OnBeExecuted(MonsterActionGroupParent group, Transform executor, float time)
    {
        if (ApplyingRemoteHit || Runtime == null || !Runtime.Session.IsActive ||
            !CoopConfig.SyncMonsters.Value || !CoopConfig.SyncExecutions.Value) return;
        Monster monster = null;
        try { monster = group?._Owner; } catch { }
        if (monster == null || !RemoteMonsterRegistry.IsRemote(monster.Pointer) ||
            !IsUnderLocalPlayer(executor)) return;
        int inst = GameState.MonsterInstanceId(monster);
        if (inst < 0 || Runtime.Authority.IsMine(inst)) return;

        int total;
        try
        {
            IActor player = GameState.LocalPlayer.Cast<IActor>();
            var target = monster.Cast<IActor>();
            // The refill and damage sources are asked in this order, as the game would ask them,
            // and the answers are kept so that the later strike queries take them back instead of
            // recomputing (TakeExecutionDamage).
            total = _ownExecutions.AskInGameOrder(monster.Pointer.ToInt64(),
                (int)ExecutionRefillSource, (int)ExecutionDamageSource,
                source => HurtUtility.GetDeductHpValueByExecutedWeapon(player, target,
                    (GameDef.DamageSourceType)source),
                Time.realtimeSinceStartup);
        }
        catch (System.Exception ex)
        {
            Log.Warn($"[Execution] damage for monster {inst}: {ex.Message}");
            return;
        }
        var msg = new MonsterHitMsg
        {
            HitId = NextHitId(),
            LevelId = GameState.CurrentLevelId,
            InstanceId = inst,
            AttackerPeerId = Runtime.Session.LocalPeerId,
            FightType = 254,
            AdX = float.IsFinite(time) ? time : 0f,
            Final = new FinalAttackInfoData { TotalHurt = total },
        };
        (msg.EncounterEpoch, msg.EncounterAttempt) = Runtime.Encounters.Stamp(inst);
        SendHitToOwner(Runtime.Session, msg);
        ExecutionsSent++;
        Log.Info($"[Execution] this player executed monster {inst}, which peer " +
            $"{Runtime.Authority.OwnerOf(inst)} simulates; sent its damage {total}");
    }

    /// <summary>
    /// Owner side of a peer's execution: the execution runs on this client's copy of the monster,
    /// and its strikes read the relayed damage (TakeExecutionDamage). Refused when
    /// CoopConfig.SyncExecutions is off here.
    /// </summary>
    static void ApplyExecution(Peer from, in MonsterHitMsg m, Monster monster)
    {
        float damage = m.Final.TotalHurt;
        Transform executor = Runtime.Ghosts.Get(from.Id)?.Tf;
        MonsterActionGroupParent group = null;
        try { group = monster.CurrentActionGroup; } catch { }
        bool hidden = false;
        try { hidden = monster.IsHide(); } catch { }
        bool settled = CoopConfig.SyncExecutions.Value;
        // The damage is bounded to 0..1e7 before it can reach a native damage query. A dead,
        // hidden or group-less monster, or a missing executor ghost, is refused rather than
        // animated.
        if (!settled || damage < 0f || damage > 1e7f ||
            GameState.SafeHp(monster) <= 0f || hidden ||
            executor == null || group == null)
        {
            ExecutionsRefused++;
            Log.Info($"[Execution] peer {from.Id}'s execution of monster {m.InstanceId} not " +
                $"applied (enabled {settled}, hp {GameState.SafeHp(monster):F0}, hidden {hidden}, " +
                $"executor {executor != null}, damage {damage})");
            return;
        }

        // The damage is registered before BeExecuted starts, because the strikes it triggers query
        // TakeExecutionDamage and must find it already there.
        _executions.Add(monster.Pointer.ToInt64(), damage, UnityEngine.Time.realtimeSinceStartup);
        _watchedExecution = monster.Pointer;
        _watchedUntil = UnityEngine.Time.realtimeSinceStartup + 6f;
        _watchedLines = 0;
        // The local execution hooks must not relay this execution back to its sender, so the flag
        // stays up while BeExecuted runs.
        ApplyingRemoteHit = true;
        try
        {
            group.BeExecuted(executor, m.AdX);
            ExecutionsApplied++;
            Runtime.Threat.Damage(monster, from.Id, damage);
            Log.Info($"[Execution] peer {from.Id} executed monster {m.InstanceId} on their screen; " +
                $"running it here for damage {damage}");
        }
        catch (System.Exception ex)
        {
            // If the execution failed to start, its damage is removed so that a later strike on
            // this monster does not read a stale value.
            _executions.Remove(monster.Pointer.ToInt64());
            ExecutionsRefused++;
            Log.Warn($"[Execution] running peer {from.Id}'s execution of monster {m.InstanceId} " +
                $"failed: {ex.Message}");
        }
        finally { ApplyingRemoteHit = false; }
    }

    /// <summary>
    /// Answers an execution strike's damage query: with the relayed damage while a peer's
    /// execution runs here, or with the answer this player's own execution carried.
    /// </summary>
    public static bool TakeExecutionDamage(IActor victim, GameDef.DamageSourceType source, ref int result)
    {
        if (victim == null || (_executions.Count == 0 && _ownExecutions.Count == 0)) return false;
        Monster monster = null;
        try { monster = victim.TryCast<Monster>(); } catch { }
        if (monster == null) return false;
        long key = monster.Pointer.ToInt64();
        float now = Time.realtimeSinceStartup;
        // A peer's relayed execution on this monster is checked before this player's own answers.
        if (_executions.TryGet(key, now, out float damage))
        {
            // Rounded rather than truncated, so a relayed 99.6 answers 100, not 99.
            result = (int)System.Math.Round((double)damage);
            ExecutionDamageTaken++;
            if (monster.Pointer == _watchedExecution && _watchedLines < 6)
            {
                _watchedLines++;
                Log.Info($"[Execution] the execution's damage query for monster " +
                    $"{GameState.MonsterInstanceId(monster)} answered with the executing player's " +
                    $"damage {result}");
            }
            return true;
        }
        // This player's own execution: each (monster, source) is answered at most once.
        if (!_ownExecutions.TryTake(key, (int)source, now, out int carried)) return false;
        result = carried;
        if (ExecutionQueriesAnswered++ < 20)
            Log.Info($"[Execution] this player's execution query ({source}) for monster " +
                $"{GameState.MonsterInstanceId(monster)} answered with the relay's {carried}; " +
                "nothing refilled twice");
        return true;
    }

    /// <summary>
    /// Marks the monster this player is executing, for ExecutionStrikeSeconds.
    /// </summary>
    public static void OnPlayerExecute(Monster monster, bool started)
    {
        if (!started || monster == null) return;
        _executing = monster.Pointer;
        _executingUntil = UnityEngine.Time.realtimeSinceStartup + ExecutionStrikeSeconds;
    }

    static bool IsOwnExecution(Monster monster, FinalAttackInfo info)
    {
        // The marker expires after ExecutionStrikeSeconds (4 s). After that only the attack info's
        // own Execution type identifies an own execution.
        if (_executing == monster.Pointer && UnityEngine.Time.realtimeSinceStartup <= _executingUntil) return true;
        try { return info != null && info.AttackInfoType == ActorDefine.AttackInfoType.Execution; }
        catch { return false; }
    }

    /// <summary>
    /// Local player's back stab started on a monster: it is marked as back-stabbed and as being
    /// executed, for ExecutionStrikeSeconds.
    /// </summary>
    public static void OnPlayerBackStab(Monster monster, bool started)
    {
        if (!started || monster == null) return;
        float until = UnityEngine.Time.realtimeSinceStartup + ExecutionStrikeSeconds;
        _backStabbing = monster.Pointer;
        _backStabbingUntil = until;
        // A back stab also marks the monster as executed, because its strikes are answered through
        // the execution path.
        _executing = monster.Pointer;
        _executingUntil = until;
    }

    /// <summary>
    /// Owner side of a peer's back stab: the monster's action group runs the back stab on this
    /// client's copy, with ApplyExecution's gating, and the damage is registered as executions do.
    /// </summary>
    static void ApplyBackStab(Peer from, in MonsterHitMsg m, Monster monster)
    {
        float damage = m.Final.TotalHurt;
        MonsterActionGroupParent group = null;
        try { group = monster.CurrentActionGroup; } catch { }
        bool hidden = false;
        try { hidden = monster.IsHide(); } catch { }
        bool settled = CoopConfig.SyncExecutions.Value;
        // The same gating as ApplyExecution except for the executor check, since a back stab here
        // needs no executor transform.
        if (!settled || damage < 0f || damage > 1e7f ||
            GameState.SafeHp(monster) <= 0f || hidden || group == null)
        {
            BackStabsRefused++;
            Log.Info($"[Backstab] peer {from.Id}'s backstab of monster {m.InstanceId} not applied " +
                $"(enabled {settled}, hp {GameState.SafeHp(monster):F0}, hidden {hidden}, damage {damage})");
            return;
        }

        float now = UnityEngine.Time.realtimeSinceStartup;
        // As with executions, the damage must be in the ledger before BeBackStabbed, whose strikes
        // read it through TakeExecutionDamage.
        _executions.Add(monster.Pointer.ToInt64(), damage, now);
        _watchedExecution = monster.Pointer;
        _watchedUntil = now + 6f;
        _watchedLines = 0;
        _relayedBackStab = monster.Pointer;
        _relayedBackStabPeer = from.Id;
        _relayedBackStabUntil = now + 6f;
        ApplyingRemoteHit = true;
        try
        {
            ((ActionGroupParent<Monster>)group).BeBackStabbed(
                (GameDef.GethitMaterialType)m.HurtboxIndex, m.AdX);
            BackStabsApplied++;
            Runtime.Threat.Damage(monster, from.Id, damage);
            Log.Info($"[Backstab] peer {from.Id} backstabbed monster {m.InstanceId} on their screen; " +
                $"running it here for damage {damage}");
        }
        catch (System.Exception ex)
        {
            // On failure both the damage and the relayed-back-stab marker are cleared, so nothing
            // points at a back stab that never ran.
            _executions.Remove(monster.Pointer.ToInt64());
            _relayedBackStab = System.IntPtr.Zero;
            BackStabsRefused++;
            Log.Warn($"[Backstab] running peer {from.Id}'s backstab of monster {m.InstanceId} " +
                $"failed: {ex.Message}");
        }
        finally { ApplyingRemoteHit = false; }
    }

    static string PathBelow(Transform t, Transform root)
    {
        if (root == null) return null;
        var parts = new System.Collections.Generic.List<string>();
        // The walk is capped at 64 parents and returns null when root is not an ancestor.
        for (int i = 0; t != null && i < 64; i++, t = t.parent)
        {
            if (t.Pointer == root.Pointer) { parts.Reverse(); return string.Join("/", parts); }
            parts.Add(t.name);
        }
        return null;
    }

    /// <summary>A monster hit goes to the monster's owner; the host sends it to that peer directly.</summary>
    static void SendHitToOwner(Session session, MonsterHitMsg msg)
    {
        byte owner = Runtime.Authority.OwnerOf(msg.InstanceId);
        if (session.IsHost)
        {
            Peer p = session.GetPeer(owner);
            if (p != null) session.SendMonsterHitTo(p, msg);
        }
        else session.SendMonsterHit(msg);
    }

    // =====================================================================
    //  Receiver side
    // =====================================================================

    /// <summary>
    /// A monster simulated by another peer hit this player's ghost there: queue the hit until the
    /// replica's presentation reaches the impact, or resolve it at once when the queue is full.
    /// </summary>
    public static void ReceiveGhostHit(GhostHitMsg m)
    {
        if (Runtime == null || !Runtime.Session.IsConnected || Runtime.Life.IsSpectating) return;
        if (!Runtime.GameActive || GameState.IsLoadingLevel || !CoopConfig.SyncMonsters.Value) return;
        if (m.LevelId != GameState.CurrentLevelId || m.VictimPeerId != Runtime.Session.LocalPeerId) return;

        Player local = GameState.LocalPlayer;
        if (local == null || GameState.SafeHp(local) <= 0f) return;
        Monster monster = Runtime.MonsterIndex.Find(m.InstanceId);
        if (monster == null) { Log.Debug($"[Hit] ghost hit from unknown monster {m.InstanceId}"); return; }
        if (GameState.IsHelper(monster) || GameState.IsNpc(monster))
        {
            if (HelperGhostHitsDropped++ == 0)
                Log.Info($"[Hit] a hit from the other game's monster {m.InstanceId} was not applied: " +
                    "that id is a helper or NPC here");
            return;
        }
        if (Runtime.MonsterClient?.IsDiverged(m.InstanceId) ?? false)
        {
            if (DivergedHitsDropped++ == 0)
                Log.Info($"[Hit] a hit from the other game's monster {m.InstanceId} was not applied: " +
                    "that enemy is a different one here");
            return;
        }
        if (!Runtime.Encounters.AcceptHit(monster, m.EncounterEpoch, m.EncounterAttempt)) return;
        // This check only rejects a hit already applied. The id is recorded later, in Resolve, so
        // a duplicate that is still queued is caught there.
        if (_appliedGhostHits.Contains(m.SimulatorPeerId, m.HitId)) return;

        float now = Time.realtimeSinceStartup;
        int frame = Time.frameCount;
        var context = new Pending
        {
            Victim = local.Pointer,
            Monster = monster.Pointer,
            DeathId = Runtime.Life.DeathId,
            Timeline = new TimelineId(m.SimulatorPeerId, Runtime.Authority.EpochOf(m.InstanceId)),
        };
        RemoteMonster replica = Runtime.MonsterClient.GetControlled(m.InstanceId);
        // The presentation clock is used only when the replica runs the same simulator timeline as
        // the hit; otherwise NaN is queued.
        bool matches = replica != null && replica.History.HasTimeline
            && replica.History.Timeline.Equals(context.Timeline);
        var entry = _timeline.Enqueue(m, context, now, frame,
            matches ? replica.PresentationClock : float.NaN, out bool full);
        if (entry == null) return;
        CountRules(in m);
        if (full)
        {
            Log.Warn("[Hit] forwarded hit queue full; resolving without waiting for presentation");
            // A full queue resolves the new hit at once; its pending impact is never registered,
            // and releasing it still runs.
            try { Resolve(entry, _timeline.Immediate(entry, frame, now, FallbackReason.QueueFull)); }
            finally { ReleasePending(entry); }
            return;
        }
        // An impact marker is added only for a matching replica. ReleasePending removes it once
        // the entry settles.
        if (m.HasImpactTime && matches) replica.AddPendingImpact(m.ImpactTime, m.ImpactState, now);
    }

    /// <summary>
    /// Defense-rule counters: parryable and shield-skipping attacks among those that carry rules.
    /// </summary>
    static void CountRules(in GhostHitMsg m)
    {
        var d = m.Defense;
        if (!d.Known) { AttacksWithoutRules++; return; }
        AttacksWithRules++;
        if (d.Parryable) AttacksParryable++;
        if (d.SkipsShield) AttacksUnblockable++;
        if (AttacksWithRules <= 5)
            Log.Info("[Hit] attack rules from monster " + m.InstanceId + ": path=" + m.Path +
                " parryable=" + d.Parryable + " skipShield=" + d.SkipsShield +
                " parryLevel=" + d.ParryCheckLevel + " attackLevel=" + d.AttackLevel +
                " native=" + m.HasNative + " impactPose=" + (m.ImpactState != null));
    }

    /// <summary>
    /// Monsters whose hits on this player are still queued.
    /// </summary>
    static readonly System.Collections.Generic.List<int> _pendingAttackers =
        new System.Collections.Generic.List<int>();

    public static System.Collections.Generic.IReadOnlyList<int> PendingAttackers
    {
        get
        {
            // The same list is reused and refilled on every read, so a caller must copy it before
            // the next read.
            _pendingAttackers.Clear();
            foreach (var entry in _timeline.Entries)
                _pendingAttackers.Add(entry.Hit.InstanceId);
            return _pendingAttackers;
        }
    }

    /// <summary>
    /// Ghost hits queued for presentation.
    /// </summary>
    public static int PendingHits => _timeline.Count;

    public static void CopyPendingImpacts(System.Collections.Generic.List<(int, uint, float)> into)
    {
        into.Clear();
        foreach (var entry in _timeline.Entries)
            into.Add((entry.Hit.InstanceId, entry.Hit.HitId, entry.Hit.ImpactTime));
    }

    /// <summary>
    /// Advance all queued hits, one shared presentation tick.
    /// </summary>
    public static void TickTimeline(int frame, float now)
    {
        if (_timeline.Count == 0) return;
        _timeline.Tick(frame, now, ValidatePending, ViewPending, Resolve, ReleasePending);
    }

    static PresentationView ViewPending(HitTimeline<Pending>.Entry entry)
    {
        var view = new PresentationView { Clock = float.NaN, PresentedFrame = -1 };
        RemoteMonster replica = Runtime?.MonsterClient.GetControlled(entry.Hit.InstanceId);
        if (replica == null || !replica.IsControlled) return view;
        view.HasReplica = true;

        // A replica with no history yet counts as matching, with an empty crossing, so its hits
        // are not cancelled for a mismatch.
        if (!replica.History.HasTimeline)
        {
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

    static void ReleasePending(HitTimeline<Pending>.Entry entry)
    {
        // Only hits that carried an impact time registered a pending impact, so only they remove
        // one.
        if (entry == null || !entry.Hit.HasImpactTime) return;
        Runtime?.MonsterClient.GetControlled(entry.Hit.InstanceId)?.RemovePendingImpact(entry.Hit.ImpactTime);
    }

    static void Resolve(HitTimeline<Pending>.Entry entry, HitResolution resolution)
    {
        CoopRuntime rt = Runtime;
        GhostHitMsg m = entry.Hit;
        Player local = GameState.LocalPlayer;
        Monster monster = rt != null ? rt.MonsterIndex.Find(m.InstanceId) : null;
        if (rt == null || local == null || !Il2CppUtil.Alive(monster)) return;
        if (!m.HasFinal && !m.HasNative) return;
        // Accept runs before the hit is applied and records (simulator, hit id). A hit that
        // reaches Resolve twice, from the timeline and from ForgetPeer or a full queue, therefore
        // lands only once.
        if (!_appliedGhostHits.Accept(m.SimulatorPeerId, m.HitId)) return;
        BaseGetHit[] hbs = Hurtboxes(local);
        if (hbs.Length == 0) return;
        // An out-of-range index falls back to hurtbox 0 instead of failing, since the two peers'
        // hurtbox lists can differ in length.
        int idx = m.HurtboxIndex < hbs.Length ? m.HurtboxIndex : 0;
        IActor attacker;
        try { attacker = monster.Cast<IActor>(); }
        catch { return; }

        var param = m.HasNative ? FindParam(in m.Native) : null;
        // An invincible player is not hurt; a dodge that the native path would reward gets its
        // perfect-dodge reaction.
        if (RefusedByInvincibility(local, param, out bool dodged))
        {
            InvincibleRefused++;
            string reward = "";
            if (dodged)
            {
                try
                {
                    local.CurrentActionGroup?.OnDodgeSuccess();
                    DodgeRewards++;
                    reward = "; perfect dodge";
                }
                catch (System.Exception ex)
                {
                    Log.Debug("[Hit] perfect dodge reaction: " + ex.Message);
                }
            }
            if (LogEveryResolution || InvincibleRefused <= 20)
                Log.Info($"[Hit] monster {m.InstanceId} hit {m.HitId} {m.Path} not applied: this " +
                    $"player is invincible ({GameState.SafeStateName(local)}){reward}");
            return;
        }

        var adc = new Vector3(m.AdX, m.AdY, m.AdZ);
        var gbd = new Vector3(m.BdX, m.BdY, m.BdZ);
        var pos = new Vector3(m.PX, m.PY, m.PZ);
        var worldParryDir = new Vector3(m.ParryDirX, m.ParryDirY, m.ParryDirZ);

        byte orig = m.FightType;
        byte fl = orig;
        var d = m.Defense;
        string source = "relayed";
        int hurtbox = idx;
        if (DefensePolicy.Reclassifiable(orig, in d, m.Path))
        {
            DefenseChecks v;
            if (resolution.UsesHistory)
            {
                v = rt.Defense.EvaluateAt(
                    resolution.DecidingFrame, m.InstanceId, hbs[idx], attacker, in d, m.Path,
                    worldParryDir, out var lookup);
                source = "record:" + lookup;
            }
            else
            {
                v = rt.Defense.EvaluateLive(hbs[idx], attacker, in d, m.Path, worldParryDir);
                source = "live";
            }
            fl = DefensePolicy.Classify(orig, in d, m.Path, in v);
            // The parry goes to the hurtbox the defense check found, but only when that index
            // exists locally.
            if (fl == (byte)ActorDefine.FightType.Parry && v.ParryHurtbox < hbs.Length)
                hurtbox = v.ParryHurtbox;
            if (fl == (byte)ActorDefine.FightType.BounceOff) DefendedBounces++;
            else if (fl == (byte)ActorDefine.FightType.Parry) DefendedParries++;
            else if (fl == (byte)ActorDefine.FightType.Block) DefendedBlocks++;
        }

        // The HP before the application, so the log can carry what the hit took.
        float hpBefore = GameState.SafeHp(local);
        string outcome = null;
        // Set for the whole application so that the local hit hooks see a relayed hit and do not
        // forward or count it again. It is reset in finally even when GetHit throws.
        ApplyingRemoteHit = true;
        try
        {
            // A parry is applied first and without damage info: the native parry carries no
            // damage, so HasNative and HasFinal are ignored here.
            if (fl == (byte)ActorDefine.FightType.Parry)
            {
                hbs[hurtbox].GetHit(attacker, ActorDefine.FightType.Parry, adc, adc, pos,
                                    new Il2CppSystem.Nullable<FinalAttackInfo>());
                NativeParries++;
                outcome = $"native parry on hurtbox {hurtbox}";
            }
            else if (m.HasNative && ApplyNative(in m, attacker, hbs[idx], local, fl, adc, gbd, pos))
            {
                NativeDamage++;
                outcome = "native";
            }
            else if (m.HasFinal)
            {
                var fa = new Il2CppSystem.Nullable<FinalAttackInfo>
                {
                    value = FromData(in m.Final),
                    hasValue = true,
                };
                hbs[idx].GetHit(attacker, (ActorDefine.FightType)fl, adc, gbd, pos, fa);
                ForwardedDamage++;
                outcome = "forwarded";
            }
        }
        catch (System.Exception ex)
        {
            ApplyFailures++;
            Log.Warn("[Hit] applying host hit failed: " + ex.Message);
        }
        finally { ApplyingRemoteHit = false; }

        // Nothing was applied, so nothing is counted, logged or sent back to the simulator.
        if (outcome == null) return;
        AppliedFromHost++;
        float hpAfter = GameState.SafeHp(local);

        RecordTiming(entry, in resolution, monster, out string timing);

        string line = $"[Hit] monster {m.InstanceId} hit {m.HitId} {m.Path} {resolution.Outcome}" +
            (resolution.Outcome == HitOutcome.Fallback ? $"({resolution.Fallback})" : "") +
            $" frame {resolution.DecidingFrame}/{resolution.CurrentFrame} decided={source}" +
            $" {(ActorDefine.FightType)fl} via {outcome}" +
            $" hp {hpBefore:F0}->{hpAfter:F0} {timing}";
        // Every reclassified hit is logged at Info; other hits only for the first twenty, unless
        // LogEveryResolution is set.
        if (LogEveryResolution || fl != orig || _resolutionLogs++ < 20) Log.Info(line);
        else Log.Debug(line);

        // The attack met a defense: the attacker's simulator plays the monster's reaction too.
        if (DefensePolicy.NeedsAttackerReaction(orig, fl, m.Path))
        {
            rt.Session.SendGhostHitResult(new GhostHitResultMsg
            {
                HitId = m.HitId,
                SimulatorPeerId = m.SimulatorPeerId,
                VictimPeerId = rt.Session.LocalPeerId,
                LevelId = m.LevelId,
                InstanceId = m.InstanceId,
                AuthorityRevision = m.AuthorityRevision,
                EncounterEpoch = m.EncounterEpoch,
                EncounterAttempt = m.EncounterAttempt,
                FightType = fl,
                Path = m.Path,
                HurtboxIndex = (byte)hurtbox,
            });
            DefenseReactionsSent++;
        }
    }

    /// <summary>
    /// Whether the local player's own state refuses an incoming hit, and whether that refusal
    /// comes with the perfect-dodge reward.
    /// </summary>
    internal static bool RefusedByInvincibility(Player local, GameDef.DamageParamDefine param,
                                                out bool dodged)
    {
        dodged = false;
        bool realInvincible = false, invincible = false, skipsInvincible = false;
        try { realInvincible = local.IsRealInvincible(); } catch { }
        try { invincible = local.IsInvincible(); } catch { }
        try { skipsInvincible = param != null && param.SkipInvincible; } catch { }
        if (!InvincibilityRule.Refuses(realInvincible, invincible, skipsInvincible)) return false;
        // The dodge tip is read only after a refusal; otherwise dodged stays false.
        try { dodged = local.DodgeTip; } catch { }
        return true;
    }

    /// <summary>
    /// Apply a monster's own damage data through the native hurt post-processor, with the fight
    /// type the defense check decided.
    /// </summary>
    static bool ApplyNative(in GhostHitMsg m, IActor attacker, BaseGetHit hurtbox, Player local,
                            byte fightType, Vector3 acd, Vector3 gbd, Vector3 pos)
    {
        var param = FindParam(in m.Native);
        if (param == null) { ParamRowMissing++; return false; }

        var n = m.Native;
        var info = new AttackInfo
        {
            PhysicsDamage = n.PhysicsDamage,
            ElectricDamage = n.ElectricDamage,
            PsychoDamage = n.PsychoDamage,
            FireDamage = n.FireDamage,
            ConfidenceDamage = n.ConfidenceDamage,
            PlayerFinalDamageFix = n.PlayerFinalDamageFix,
            ConfidenceDamageFix = n.ConfidenceDamageFix,
            ConfidenceAcquisitionForce = n.ConfidenceAcquisitionForce,
            PoisonChangeValue = n.PoisonChangeValue,
            PunctureChangeValue = n.PunctureChangeValue,
            InfectChangeValue = n.InfectChangeValue,
            SpecialSkillDamageFix = n.SpecialSkillDamageFix,
            FallAttackDamageFix = n.FallAttackDamageFix,
            AttackInfoType = (ActorDefine.AttackInfoType)n.AttackInfoType,
        };

        // Projectile hits also carry the damage row's added buffs.
        if (m.Path == AttackPath.BulletFactory)
            ActorUtility.DamageAddBuffHandle(param, local.Cast<IActor>());

        HurtUtility.HurtActorPostProcessor(attacker, hurtbox, info, param,
            (ActorDefine.FightType)fightType, pos, acd, gbd,
            n.PauseTime, false, true, false);
        return true;
    }

    /// <summary>
    /// How long this attack was held for, and whether the replica's animation matched the
    /// captured impact pose when it was released.
    /// </summary>
    static void RecordTiming(HitTimeline<Pending>.Entry entry, in HitResolution resolution,
                             Monster monster, out string text)
    {
        GhostHitMsg m = entry.Hit;
        bool sampled = false, state = false, observed = false;
        float delta = float.NaN;
        try
        {
            MonsterState pose = m.ImpactState;
            RemoteMonster replica = Runtime.MonsterClient.GetControlled(m.InstanceId);
            if (pose != null && pose.LayerCount > 0 && replica != null
                && resolution.Outcome != HitOutcome.Fallback)
            {
                Animator animator = monster.GetAnimator();
                if (Il2CppUtil.Alive(animator) && animator.layerCount > 0)
                {
                    sampled = true;
                    AnimatorStateInfo info = animator.IsInTransition(0)
                        ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
                    state = info.fullPathHash == pose.Layers[0].Hash;
                    // Converts the normalized-time gap into seconds with the clip length; e.g.
                    // 0.05 on a 2 s clip gives 0.1 s.
                    if (state) delta = (info.normalizedTime - pose.Layers[0].NormalizedTime) * info.length;
                    AnimLayerState presented = replica.PresentedLayer;
                    // A matching generation, not only a matching hash, shows the replica presented
                    // the same occurrence of the swing, not a repeat.
                    observed = presented.Hash == pose.Layers[0].Hash
                        && presented.Generation == pose.Layers[0].Generation;
                }
            }
        }
        catch (System.Exception ex) { Log.Debug("[Hit] timing sample: " + ex.Message); }

        float extra = m.HasImpactTime
            ? Runtime.MonsterClient.SnapshotClocks.ExtraTransit(
                m.SimulatorPeerId, entry.ReceivedAt, m.ImpactTime)
            : float.NaN;
        AttackTiming.Record(in resolution, m.Path, sampled, state, observed, delta, extra);
        text = $"held={resolution.Held:F3} leadAtReceipt={resolution.LeadAtReceipt:F3} " +
            $"leadAtResolution={resolution.LeadAtResolution:F3}" +
            (sampled ? $" pose={(state ? $"{delta:F3}" : "otherState")} occurrence={observed}" : "") +
            $" extraTransit={extra:F3}";
    }

    /// <summary>
    /// Apply the victim's verdict on a defense: the bounce-off or parried reaction on the
    /// attacking monster this peer simulates.
    /// </summary>
    public static void ApplyGhostHitResult(GhostHitResultMsg m)
    {
        if (Runtime == null || !Runtime.Session.IsConnected) return;
        if (!Runtime.GameActive || GameState.IsLoadingLevel ||
            m.SimulatorPeerId != Runtime.Session.LocalPeerId) return;

        // The reaction is applied only when the ledger matches it to a hit this peer forwarded,
        // for the same monster, epoch and encounter.
        var verdict = _ledger.Validate(in m, AttackerFactsFor, UnityEngine.Time.realtimeSinceStartup,
            out var hit);
        if (verdict != ReactionVerdict.Apply)
        {
            Log.Info($"[Hit] reaction for monster {m.InstanceId} hit {m.HitId} from peer {m.VictimPeerId} rejected: {verdict}");
            return;
        }
        int inst = hit.InstanceId;

        MonsterActionGroupParent group = Runtime.MonsterIndex.Find(inst)?.CurrentActionGroup;
        if (group == null) { ReactionsFailed++; return; }
        var dir = new Vector3(hit.PX, hit.PY, hit.PZ);
        var hitDir = new Vector3(hit.AdX, hit.AdY, hit.AdZ);
        ApplyingRemoteHit = true;
        try
        {
            if (m.FightType == (byte)ActorDefine.FightType.BounceOff)
            {
                // The bounce direction comes from the recorded hit position, not from the victim's
                // message, so a reaction can only move a monster along a hit this peer forwarded.
                group.BounceOffHurtHandle(dir, 0.9f);
            }
            else
            {
                // The reported box first, then the recorded box, then 0.
                var ghost = Runtime.Ghosts.Get(hit.VictimPeer);
                // The box the victim reported first, then the box recorded when forwarding, then
                // 0.
                BaseGetHit hb = ghost?.HurtboxAt(m.HurtboxIndex)
                    ?? ghost?.HurtboxAt(hit.HurtboxIndex) ?? ghost?.HurtboxAt(0);
                if (hb == null) { ReactionsFailed++; return; }
                group.BeParried(hb, dir, hitDir);
            }
            ReactionsApplied++;
            Log.Info($"[Hit] monster {hit.InstanceId} reacted to peer {hit.VictimPeer} " +
                ((ActorDefine.FightType)m.FightType) +
                $" {Time.realtimeSinceStartup - hit.ForwardedAt:F3}s after the hit");
        }
        catch (System.Exception ex)
        {
            ReactionsFailed++;
            Log.Warn($"[Hit] enemy reaction for monster {hit.InstanceId} failed: {ex.Message}");
        }
        finally { ApplyingRemoteHit = false; }
    }

    static AttackerFacts AttackerFactsFor(int instanceId)
    {
        var actor = Runtime.MonsterIndex.Find(instanceId);
        bool alive = Il2CppUtil.Alive(actor);
        var encounter = Runtime.Encounters.Stamp(instanceId);
        return new AttackerFacts
        {
            LevelId = GameState.CurrentLevelId,
            Mine = Runtime.Authority.IsMine(instanceId),
            OwnerEpoch = Runtime.Authority.EpochOf(instanceId),
            EncounterEpoch = encounter.Epoch,
            EncounterAttempt = encounter.Attempt,
            Actor = alive ? actor.Pointer.ToInt64() : 0,
            Alive = alive && GameState.SafeHp(actor) > 0f,
        };
    }

    public static string TimelineDiagnostics => "hitTimeline " + _timeline.Diagnostics;
    public static int TimelineCancels(CancelReason reason) => _timeline.Cancels[(byte)reason];
    public static int TimelineFallbacks(FallbackReason reason) => _timeline.Fallbacks[(byte)reason];

    public static string LedgerDiagnostics =>
        $"forwardedLedger={_ledger.Count} {_ledger.Diagnostics}";

    /// <summary>
    /// Point a monster at a ghost: wake it, set its target and its behaviour tree's target, and
    /// put it in combat.
    /// </summary>
    public static bool AggroOnto(Monster monster, RemotePlayer ghost)
    {
        if (monster == null || ghost == null || ghost.PlayerComp == null) return false;
        if (!CoopConfig.GhostTargeting.Value) return false;
        try
        {
            IActor target = ghost.PlayerComp.Cast<IActor>();
            try { if (monster.IsSleep()) monster.Sleep(false); } catch { }
            monster.SetTarget(target, 0);
            var tv = monster.GetBehaviourTree()?.GetVariable("Target")?.TryCast<BehaviorDesigner.Runtime.SharedGameObject>();
            if (tv != null) tv.Value = ghost.PlayerComp.gameObject;
            try { if (!monster.IsInCombat()) monster.CombatState(); } catch { }
            Log.Debug($"[Target] monster {GameState.MonsterInstanceId(monster)} aggroed onto {ghost.Peer} " +
                $"(state '{GameState.SafeStateName(monster)}')");
            return true;
        }
        catch (System.Exception ex) { Log.Debug("[Target] aggro failed: " + ex.Message); return false; }
    }

    /// <summary>
    /// A monster this peer simulates chose the local player as its target: switch it to the
    /// nearest ghost when that ghost is closer.
    /// </summary>
    public static void OnMonsterSetTarget(Monster m, ref IActor actor)
    {
        if (Runtime == null || !Runtime.Session.IsConnected) return;
        if (!Runtime.Authority.IsMine(GameState.MonsterInstanceId(m))) return;
        if (!CoopConfig.GhostTargeting.Value) return;
        if (Runtime.Ghosts.Count == 0 || actor == null) return;
        Player chosen; try { chosen = actor.TryCast<Player>(); } catch { return; }
        if (chosen == null) return;
        // Ghost player components are players too, so they are skipped here; otherwise a target
        // already switched to a ghost would be re-examined.
        if (GhostRegistry.IsGhostPlayer(chosen.Pointer)) return;
        if (!GameState.IsLocalPlayer(chosen)) return;

        Vector3 mp = GameState.SafePosition(m);
        float chosenSq = (GameState.SafePosition(chosen) - mp).sqrMagnitude;
        var ghost = Runtime.Ghosts.Nearest(mp, out float ghostSq);
        if (ghost == null || ghost.PlayerComp == null) return;
        // Squared distances are compared; a tie keeps the local player.
        if (ghostSq >= chosenSq) return; // the local player is not farther away: keep it
        try
        {
            actor = ghost.PlayerComp.Cast<IActor>();
        }
        catch (System.Exception ex) { Log.Debug("[Target] cast failed: " + ex.Message); }
    }

    /// <summary>
    /// A replicated monster raised an attack box on this client.
    /// </summary>
    public static void OnAttackBoxStarted(IActor owner)
    {
        if (Runtime == null || !Runtime.Session.IsClient || owner == null) return;
        Monster monster = null;
        try { monster = owner.TryCast<Monster>(); } catch { }
        if (monster == null || !RemoteMonsterRegistry.IsRemote(monster.Pointer)) return;
        // Logged only on the first observation; the timestamp is updated on every one.
        if (!ClientSideHitsObserved)
            Log.Info("[Hit] replicated monsters generate attack hitboxes locally; using client-side hit detection");
        ClientSideHitsObserved = true;
        LastClientSideHitObservedAt = Time.realtimeSinceStartup;
    }

    public static FinalAttackInfoData ToData(FinalAttackInfo f)
    {
        var data = default(FinalAttackInfoData);
        // A null info gives all-zero data, which FromData turns into a hit with zero totals.
        if (f == null) return data;
        try
        {
            data.EnemyConfidenceValue = f.EnemyConfidenceValue;
            data.AttackerConfidenceFix = f.AttackerConfidenceFix;
            data.AttackOnShieldEnemyConfidenceValue = f.AttackOnShieldEnemyConfidenceValue;
            data.TotalHurt = f.TotalHurt;
            data.AttackLevel = f.AttackLevel;
            data.HitBackDistance = f.HitBackDistance;
            data.HitBackTime = f.HitBackTime;
            data.IncreaseTenacityBreakValue = f.IncreaseTenacityBreakValue;
            data.TenacityBreakTick = f.TenacityBreakTick;
            data.PoisonChangeValue = f.PoisonChangeValue;
            data.PunctureChangeValue = f.PunctureChangeValue;
            data.InfectChangeValue = f.InfectChangeValue;
            data.AttackMaterial = (int)f.AttackMaterial;
            data.SpecialAttackMaterial = f.SpecialAttackMterial;
            data.SpecialDamageConfidenceTip = f.SpecialDamageConfidenceTip;
            data.PlayerAnimPauseTime = f.PlayerAnimPauseTime;
            data.DmgPhysics = f.dmg_Physics;
            data.DmgElectric = f.dmg_Electric;
            data.DmgPsycho = f.dmg_Psycho;
            data.DmgFire = f.dmg_Fire;
            data.SpecialLightingTip = f.SpecialLightingTip;
            data.AttackInfoType = (int)f.AttackInfoType;
            data.IsNoCameraShake = f.IsNoCameraShake;
            data.SpecialEffectType = f.SpecialEffectType;
        }
        catch (System.Exception ex)
        {
            Log.Debug("[Hit] ToData: " + ex.Message);
        }
        return data;
    }

    public static FinalAttackInfo FromData(in FinalAttackInfoData d) => new FinalAttackInfo
    {
        EnemyConfidenceValue = d.EnemyConfidenceValue,
        AttackerConfidenceFix = d.AttackerConfidenceFix,
        AttackOnShieldEnemyConfidenceValue = d.AttackOnShieldEnemyConfidenceValue,
        TotalHurt = d.TotalHurt,
        AttackLevel = d.AttackLevel,
        HitBackDistance = d.HitBackDistance,
        HitBackTime = d.HitBackTime,
        IncreaseTenacityBreakValue = d.IncreaseTenacityBreakValue,
        TenacityBreakTick = d.TenacityBreakTick,
        PoisonChangeValue = d.PoisonChangeValue,
        PunctureChangeValue = d.PunctureChangeValue,
        InfectChangeValue = d.InfectChangeValue,
        AttackMaterial = (GameDef.AttackMaterial)d.AttackMaterial,
        SpecialAttackMterial = d.SpecialAttackMaterial,
        SpecialDamageConfidenceTip = d.SpecialDamageConfidenceTip,
        PlayerAnimPauseTime = d.PlayerAnimPauseTime,
        dmg_Physics = d.DmgPhysics,
        dmg_Electric = d.DmgElectric,
        dmg_Psycho = d.DmgPsycho,
        dmg_Fire = d.DmgFire,
        SpecialLightingTip = d.SpecialLightingTip,
        AttackInfoType = (ActorDefine.AttackInfoType)d.AttackInfoType,
        IsNoCameraShake = d.IsNoCameraShake,
        SpecialEffectType = d.SpecialEffectType,
    };

    /// <summary>When a replicated monster last raised its own attack box on this client.</summary>
    public static float LastClientSideHitObservedAt = -100f;

    static readonly ExecutionLedger _executions = new ExecutionLedger();
    static readonly ExecutionAnswers _ownExecutions = new ExecutionAnswers();
    static readonly ForwardedHitLedger _ledger = new ForwardedHitLedger();
    static readonly HitTimeline<Pending> _timeline = new HitTimeline<Pending>();
    static readonly HitOutcomeBook _appliedGhostHits = new HitOutcomeBook(4096);
    static readonly System.Collections.Generic.HashSet<(int, byte, uint)> _appliedHits =
        new System.Collections.Generic.HashSet<(int, byte, uint)>();
    static readonly System.Collections.Generic.Queue<(int, byte, uint)> _appliedOrder =
        new System.Collections.Generic.Queue<(int, byte, uint)>();
    static readonly System.Collections.Generic.Dictionary<System.IntPtr, BaseGetHit[]> _hurtboxCache =
        new System.Collections.Generic.Dictionary<System.IntPtr, BaseGetHit[]>();

    /// <summary>What a queued ghost hit was received against.</summary>
    sealed class Pending
    {
        public System.IntPtr Victim;
        public System.IntPtr Monster;
        public uint DeathId;
        public TimelineId Timeline;
    }

    public struct ThreatHit
    {
        public Monster Monster;
        public float BeforeHp;
    }
}
