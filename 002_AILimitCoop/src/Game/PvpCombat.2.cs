using AILimitCoop.Net;
using AILimitCoop.UI;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>PvP combat over the game's own hit path. When the local player's
/// attack reaches a remote player's hurtbox and both sides fight, the hit is
/// sent to that player. The victim's client holds it briefly and checks again
/// whether it may land. It then reclassifies the hit against its own parry,
/// block and bounce state and applies it through the game's own hurt code,
/// scaled by the session's PvP damage. Melee hits that were parried or
/// bounced off are reported back so the attacker reacts, and a PvP death is
/// reported to the attacker as a defeat.</summary>
public static class PvpCombat
{
    public static int FiltersOpened, FiltersKept;
    public static int HitsSent, HitsReceived, HitsApplied, HitsRefused;
    public static int Parries, Blocks, Bounces, Reactions, Defeats, Victories;
    public static int RecordedGuards;
    public static int Failures;
    public static int StatusHits, StatusEffects;

    private static bool _hooked;
    private const int MaxPending = 32;

    /// <summary>Fight types of a hit as the defense classification yields them.</summary>
    private const byte FightParry = 1, FightBlock = 2, FightBounce = 4, FightGuard = 5;

    /// <summary>The damage-source name for a message's native ParamType,
    /// cached per value; null when the value has no name.</summary>
    public static string DamageSourceName(int type)
    {
        // Names are cached, including null for values without a name, so each type is looked up
        // only once.
        if (_sourceNames.TryGetValue(type, out var name)) return name;
        try { name = System.Enum.GetName(typeof(GameDef.DamageSourceType), type); }
        catch { name = null; }
        _sourceNames[type] = name;
        return name;
    }
    private static readonly System.Collections.Generic.Dictionary<int, string> _sourceNames = new();

    /// <summary>Hits sent, counted by attack path.</summary>
    public static readonly int[] SentByPath = new int[5];

    /// <summary>Hits still waiting for their victim's answer.</summary>
    private static readonly System.Collections.Generic.Dictionary<(byte Victim, uint HitId), SentHit> _sent = new();
    /// <summary>
    /// Keys to drop are gathered first because entries cannot be removed from _sent while it is
    /// being enumerated.
    /// </summary>
    private static readonly System.Collections.Generic.List<(byte, uint)> _expired = new();
    /// <summary>Hit ids start at a random value so an id left over from a
    /// reconnect is unlikely to match a new hit.</summary>
    private static uint _nextHitId = (uint)System.Guid.NewGuid().GetHashCode();

    /// <summary>The last announced value of each peer's PvpOptIn bit — so
    /// a lobby row flipping to on is noticed as a switch, not reported on
    /// every state re-send.</summary>
    private static readonly System.Collections.Generic.Dictionary<byte, bool> _peerOptIn = new();

    /// <summary>PvP poison, by buff (local client).</summary>
    private static readonly System.Collections.Generic.HashSet<nint> _pvpPoison = new();
    public static void PoisonEnded(nint buff) { _pvpPoison.Remove(buff); }
    public static bool IsPvpPoison(nint buff) => _pvpPoison.Contains(buff);
    private static float _lastStatusHitAt = -100f;
    /// <summary>Set while PvP status damage is applied; damage taken then
    /// counts as PvP damage.</summary>
    public static bool InPvpStatusDamage;
    /// <summary>The PvP damage scale in effect while a received hit is
    /// applied; 1 otherwise.</summary>
    public static float ActiveDamageRatio = 1f;
    /// <summary>True while a received PvP hit is being applied.</summary>
    public static bool ApplyingPvpHit;

    /// <summary>Whether a status effect now comes from PvP: during a hit, or
    /// within half a second of a hit that carried status build-up.</summary>
    public static bool StatusFromPvp()
        => ApplyingPvpHit || Time.realtimeSinceStartup - _lastStatusHitAt < 0.5f;

    /// <summary>A PvP death handled as such: in the arena, or when no boss
    /// bar is shown.</summary>
    public static bool NativePvpDeath;

    /// <summary>PvP deaths this session.</summary>
    public static int PvpDeaths;
    /// <summary>Whether the last local death came from a PvP attack.</summary>
    public static bool InPvpDeath;

    /// <summary>Counters for the debug overlay.</summary>
    public static string Describe()
    {
        return $"pvp(opened={FiltersOpened} kept={FiltersKept} sent={HitsSent} received={HitsReceived} " +
            $"applied={HitsApplied} refused={HitsRefused} " +
            $"parries={Parries} blocks={Blocks} bounces={Bounces} recordedGuards={RecordedGuards} " +
            $"reactions={Reactions} defeats={Defeats} " +
            $"victories={Victories} pending={_pending.Count} failures={Failures} " +
            $"status(hits={StatusHits} effects={StatusEffects}) deaths(pvp={PvpDeaths} arenaKept={PvpArena.CurrencyKept}) " +
            $"paths=melee:{SentByPath[1]}/bullet:{SentByPath[2]}/flying:{SentByPath[3]}/other:{SentByPath[4]})";
    }

    /// <summary>Records whether damage the local player just took came from PvP.</summary>
    public static void NoteDamage(float damage)
    {
        // Written this way, a NaN damage value is also ignored.
        if (!(damage > 0f)) return;
        _lastDamagePvp = ApplyingPvpHit || InPvpStatusDamage;
        _lastDamageAt = Time.realtimeSinceStartup;
    }

    /// <summary>Decides whether this player's death came from a PvP attack
    /// and reports it to the attacker.</summary>
    public static bool OnLocalDeath()
    {
        var rt = HitRelay.Runtime;
        InPvpDeath = ApplyingPvpHit || InPvpStatusDamage
            || PvpRules.IsPvpDeath(_lastDamagePvp, _lastDamageAt, Time.realtimeSinceStartup);
        bool usesCrutch = false;
        try { usesCrutch = rt?.Presentation?.AnyBarShownExcept(-1) == true; } catch { }
        // In the arena the death is always handled as PvP; elsewhere only when no boss bar is
        // shown, so a boss fight is not ended by a PvP kill.
        NativePvpDeath = InPvpDeath && (PvpArena.KeepCurrencyOnRespawn || !usesCrutch);
        if (InPvpDeath && !NativePvpDeath)
            Log.Info("[PvP] PvP death during a boss fight: held as a co-op down, so the fight goes on");
        if (!InPvpDeath || rt == null) return InPvpDeath;
        PvpDeaths++;
        // Cleared so the death check cannot treat the same hit as the cause of a later death.
        _lastDamagePvp = false;   // one report per kill — a later natural death must not repeat it
        try
        {
            // The defeat is reported only while the attacker is still connected and this player is
            // still in the level the hit came from; a report for another level would be dropped by
            // the attacker anyway.
            if (rt.Session.GetPeer(_lastAttacker) != null && _lastHitLevel == GameState.CurrentLevelId)
                rt.Session.SendPvpResult(new PvpResultMsg
                {
                    HitId = _lastHitId, AttackerPeerId = _lastAttacker,
                    LevelId = _lastHitLevel, Outcome = PvpOutcome.Defeated,
                });
            Log.Info("[PvP] this player died to a PvP attack"
                + (PvpArena.KeepCurrencyOnRespawn ? " in the arena" : ""));
        }
        catch (System.Exception ex) { Log.Warn("[PvP] reporting a PvP death failed: " + ex.Message); }
        // Reaching this line means the death was judged PvP, so the return matches InPvpDeath.
        return true;
    }
    /// <summary>Which remote characters in this level fight right now, paired
    /// with the actor the game's own player hurtboxes carry. Empty when the
    /// local player has PvP off. Only visible, living characters within 25 m
    /// that may fight the local player count.</summary>
    public static System.Collections.Generic.IReadOnlyList<(int Id, IActor Actor)> Duelists(
        RemotePlayerManager ghosts)
    {
        _duelists.Clear();
        var rt = HitRelay.Runtime;
        if (rt == null || ghosts == null || !rt.Session.LocalPvp)
            return _duelists;
        var local = GameState.LocalPlayer;
        if (local == null) return _duelists;
        var localPos = GameState.SafePosition(local);
        foreach (var g in ghosts.All)
        {
            if (g?.PlayerComp == null || !g.IsVisible || g.IsDead || g.Tf == null) continue;
            if (!rt.Session.CanFight(g.Peer, GameState.CurrentLevelId)) continue;
            // 25 m is compared squared to avoid a square root: 625.
            if ((g.Tf.position - localPos).sqrMagnitude > 25f * 25f) continue;
            var ptr = g.PlayerComp.Pointer;
            if (!_actors.TryGetValue(ptr, out var a))
            {
                // A character whose cast fails is skipped and not cached, so the cast is tried
                // again next call.
                try { a = g.PlayerComp.Cast<IActor>(); }
                catch { continue; }
                _actors[ptr] = a;
            }
            _duelists.Add((PvpRules.CandidateId(g.Peer.Id), a));
        }
        return _duelists;
    }

    /// <summary>Actor wrappers cached per native pointer, so a hit frame does
    /// not allocate a new wrapper for every remote player.</summary>
    private static readonly System.Collections.Generic.Dictionary<nint, IActor> _actors = new();
    /// <summary>The list Duelists returns, reused across calls.</summary>
    private static readonly System.Collections.Generic.List<(int, IActor)> _duelists = new();

    /// <summary>Resolves held hits whose delay has passed: each is checked
    /// again and, when nothing refuses it, applied.</summary>
    public static void Tick(float now)
    {
        if (_pending.Count == 0) return;
        var rt = HitRelay.Runtime;
        for (int i = 0; i < _pending.Count; i++)
        {
            var pending = _pending[i];
            if (now < pending.ResolveAt) continue;
            // The index steps back after removal so the next held hit, now moved into this slot,
            // is not skipped.
            _pending.RemoveAt(i--);
            if (rt == null) continue;
            // Checked again at resolve time: the victim may have died, left the level, turned PvP
            // off or become invincible during the delay.
            var why = Refusal(rt, in pending.Msg, out var local, out var ghost);
            if (why != null)
            {
                HitsRefused++;
                Log.Debug($"[PvP] hit {pending.Msg.HitId} from peer {pending.Msg.AttackerPeerId} refused: {why}");
                continue;
            }
            try { Apply(rt, in pending.Msg, local, ghost, now); }
            catch (System.Exception ex) { Failures++; Log.Warn("[PvP] applying a hit failed: " + ex.Message); }
        }
    }

    /// <summary>Announces a peer turning PvP on or off, noticed from their
    /// player-state messages.</summary>
    private static void NoticeOptIn(CoopRuntime rt, Peer peer, PlayerStateMsg state)
    {
        if (peer == null || state == null) return;
        if (!rt.Session.PvpAllowed) return;
        bool opted = (state.Flags & PlayerFlags.PvpOptIn) != 0;
        bool had = _peerOptIn.TryGetValue(peer.Id, out var was);
        _peerOptIn[peer.Id] = opted;
        // On the first message from a peer, announce only when PvP is on, since off is the
        // default; after that, announce only a change of the bit.
        if (!had ? !opted : was == opted) return;
        var who = PartyPresentation.Clean(peer.Name, 48);
        if (opted) rt.UI.Notify(who + ": PvP on", "[PvP] a player turned PvP on");
        else rt.UI.Notify(who + ": PvP off", "[PvP] a player turned PvP off");
    }

    /// <summary>Whether the local player's attack on this actor opens as a
    /// PvP hit: the actor must be a shown, living remote player who may fight.</summary>
    public static bool OpensAttack(Player attacker, IActor other)
    {
        if (GhostRegistry.Count == 0 || attacker == null || other == null) return false;
        var rt = HitRelay.Runtime;
        if (rt == null || !rt.Session.LocalPvp) return false;
        var ghost = GhostRegistry.ByPlayer(other.Pointer);
        if (ghost == null || !GameState.IsLocalPlayer(attacker)) return false;
        string why = !ghost.IsVisible ? "not shown"
            : ghost.IsDead ? "down"
            : rt.Life.IsSpectating ? "spectating"
            : !rt.Session.CanFight(ghost.Peer, GameState.CurrentLevelId) ? "no mutual PvP"
            : null;
        if (why != null)
        {
            // The counter still rises past 20, but only the first 20 refusals are logged.
            if (FiltersKept++ < 20)
                Log.Debug($"[PvP] attack on peer {ghost.Peer?.Id}'s character not opened: {why}");
            return false;
        }
        FiltersOpened++;
        return true;
    }

    /// <summary>Sends a hit of the local player on a remote player's hurtbox
    /// to that player, with its geometry, final attack values and, when
    /// captured, the attack's defense rules and native inputs.</summary>
    public static void Forward(RemotePlayer ghost, BaseGetHit hb, ActorDefine.FightType fightType,
        Vector3 acd, Vector3 gbd, Vector3 pos, FinalAttackInfo info)
    {
        var rt = HitRelay.Runtime;
        if (rt == null || ghost?.Peer == null || !ghost.IsVisible || ghost.IsDead) return;
        if (!rt.Session.CanFight(ghost.Peer, GameState.CurrentLevelId)) return;
        bool captured = AttackDefenseCapture.For(hb, out var capture);
        var path = AttackDefenseCapture.CurrentPath(out var parryDir);
        // When the capture gives no path, a captured defense means a projectile and otherwise the
        // hit is treated as melee.
        if (path == 0)
            path = captured ? AttackPath.OtherProjectile : AttackPath.Melee;
        // Zero is skipped when the counter wraps, so a hit id is never 0.
        if (++_nextHitId == 0) _nextHitId++;
        var msg = new PvpHitMsg
        {
            HitId = _nextHitId, LevelId = GameState.CurrentLevelId,
            HurtboxIndex = (byte)Mathf.Clamp(ghost.HurtboxIndexOf(hb.Pointer), 0, 255),
            FightType = (byte)fightType,
            AdX = acd.x, AdY = acd.y, AdZ = acd.z,
            BdX = gbd.x, BdY = gbd.y, BdZ = gbd.z,
            PX = pos.x, PY = pos.y, PZ = pos.z,
            HasFinal = info != null, Final = HitRelay.ToData(info),
            DefenseFlags = captured ? capture.Defense.Flags : (byte)0,
            ParryCheckLevel = captured ? capture.Defense.ParryCheckLevel : 0,
            AttackLevel = captured ? capture.Defense.AttackLevel : 0,
            Path = path,
            ParryDirX = path == AttackPath.BulletFactory ? parryDir.x : 0f,
            ParryDirY = path == AttackPath.BulletFactory ? parryDir.y : 0f,
            ParryDirZ = path == AttackPath.BulletFactory ? parryDir.z : 0f,
        };
        if (captured && capture.HasInfo && HitRelay.IsTableRow(capture.Param))
        {
            msg.HasNative = true;
            msg.Native = capture.Native;
        }
        // A hit with neither final values nor native inputs gives the victim nothing to apply, so
        // it is not sent.
        if (!msg.HasFinal && !msg.HasNative) return;
        rt.Session.SendPvpHit(ghost.Peer, msg);
        // Pruned before the new record is added, so the table only shrinks once it holds
        // MaxPending entries; entries younger than 5 s are kept even past that size.
        Prune(Time.realtimeSinceStartup);
        _sent[(ghost.Peer.Id, msg.HitId)] = new SentHit
        {
            Victim = ghost.Peer.Id, At = Time.realtimeSinceStartup,
            Point = pos, Acd = acd, Hurtbox = msg.HurtboxIndex,
        };
        HitsSent++;
        SentByPath[(int)path]++;
        if (path != AttackPath.Melee && SentByPath[(int)path] <= 3)
            Log.Info($"[PvP] {path} hit sent to peer {ghost.Peer.Id} " +
                $"(native inputs {(msg.HasNative ? "yes" : "no")})");
        Log.Debug($"[PvP] hit {msg.HitId} -> peer {ghost.Peer.Id}: {path} {fightType} native={msg.HasNative}");
    }

    /// <summary>Drops sent hits older than 5 s once the table is full.</summary>
    private static void Prune(float now)
    {
        // Below the limit nothing is dropped; stale entries wait until the table fills or a result
        // removes them.
        if (_sent.Count < MaxPending) return;
        _expired.Clear();
        foreach (var pair in _sent)
            if (now - pair.Value.At > 5f) _expired.Add(pair.Key);
        foreach (var key in _expired) _sent.Remove(key);
    }

    /// <summary>Hooks the session's PvP events once.</summary>
    public static void Attach(CoopRuntime rt)
    {
        // Handlers are added once only; a second Attach would deliver every hit and result twice.
        if (_hooked) return;
        _hooked = true;
        rt.Session.OnPvpHit += Receive;
        rt.Session.OnPvpResult += ReceiveResult;
        rt.Session.OnLocalPvpChanged += on =>
        {
            Log.Info("[PvP] this player's PvP is " + (on ? "on" : "off"));
            // Answers to hits sent before the switch off would find no record and be ignored.
            if (!on) _sent.Clear();   // nothing is expected over a switch off
        };
        rt.Session.OnPlayerState += (peer, state) => NoticeOptIn(rt, peer, state);
        rt.Session.OnPeerLeft += peer =>
        {
            if (peer != null) _peerOptIn.Remove(peer.Id);
        };
        rt.Session.OnSessionEnded += _ =>
        {
            _peerOptIn.Clear();
            _sent.Clear();
            _pending.Clear();
        };
    }

    /// <summary>Drops all pending and tracked PvP state.</summary>
    public static void Clear()
    {
        _sent.Clear();
        _pending.Clear();
        _actors.Clear();
        _pvpPoison.Clear();
        ApplyingPvpHit = false;
        InPvpStatusDamage = false;
        InPvpDeath = false;
        NativePvpDeath = false;
        PvpLock.Clear();
    }

    /// <summary>Whether the last damage taken came from PvP, and from which hit.</summary>
    private static bool _lastDamagePvp;
    private static byte _lastAttacker;
    private static uint _lastHitId;
    private static int _lastHitLevel;
    private static float _lastDamageAt = -100f;

    private struct PendingHit { public PvpHitMsg Msg; public float ResolveAt; }
    private static readonly System.Collections.Generic.List<PendingHit> _pending = new();

    private struct SentHit
    {
        public byte Victim;
        public float At;
        public Vector3 Point;
        public Vector3 Acd;
        public byte Hurtbox;
    }

    private static void ReceiveResult(PvpResultMsg m)
    {
        var rt = HitRelay.Runtime;
        if (rt == null || !rt.GameActive || GameState.IsLoadingLevel
            || m.LevelId != GameState.CurrentLevelId) return;
        if (m.Outcome == PvpOutcome.Defeated)
        {
            // A defeat ends the hit's record whatever its age; unlike a parry or bounce it is not
            // checked against the 5 s limit.
            _sent.Remove((m.VictimPeerId, m.HitId));   // the victim resolved it
            Victories++;
            rt.Session.GetPeer(m.VictimPeerId);
            Log.Info("[PvP] this player defeated another player");
            return;
        }
        // A missing or stale record gets no reaction.
        if (!_sent.TryGetValue((m.VictimPeerId, m.HitId), out var sent)
            || Time.realtimeSinceStartup - sent.At > 5f)
        {
            Log.Info($"[PvP] result {m.Outcome} for unknown hit {m.HitId} " +
                $"from peer {m.VictimPeerId} ignored");
            return;
        }
        _sent.Remove((m.VictimPeerId, m.HitId));
        var pagp = GameState.LocalPlayer?.CurrentActionGroup;
        if (pagp == null) { Failures++; return; }
        // Set while the attacker's own reaction runs so the local hit hooks treat it as a relayed
        // hit and do not send it on again.
        HitRelay.ApplyingRemoteHit = true;
        try
        {
            if (m.Outcome == PvpOutcome.BouncedOff)
                pagp.BounceOffHurtHandle(sent.Point, 0.9f);
            else
            {
                var victim = rt.Ghosts.Get(m.VictimPeerId);
                // The victim's reported hurtbox is tried first, then the one recorded when
                // sending, then hurtbox 0.
                var handle = victim?.HurtboxAt(m.HurtboxIndex)
                    ?? victim?.HurtboxAt(sent.Hurtbox) ?? victim?.HurtboxAt(0);
                if (handle == null) { Failures++; return; }
                pagp.BeParried(handle, sent.Point, sent.Acd);
            }
            Reactions++;
            Log.Info($"[PvP] this player's attack was " +
                $"{(m.Outcome == PvpOutcome.BouncedOff ? "bounced off" : "parried")} " +
                $"by peer {m.VictimPeerId}");
        }
        catch (System.Exception ex) { Failures++; Log.Warn("[PvP] attacker reaction failed: " + ex.Message); }
        finally { HitRelay.ApplyingRemoteHit = false; }
    }

    /// <summary>Queues a received hit after the refusal checks. The checks
    /// run again when each held hit finally resolves: a defender who raises,
    /// drops or finishes a dodge during the short delay is judged by the
    /// game at the moment the hit lands.</summary>
    private static void Receive(PvpHitMsg m)
    {
        var rt = HitRelay.Runtime;
        if (rt == null) return;
        HitsReceived++;
        var why = Refusal(rt, in m, out _, out _);
        // At most MaxPending (32) hits wait at once; further hits are refused, not queued.
        if (why != null || _pending.Count >= MaxPending)
        {
            HitsRefused++;
            Log.Debug($"[PvP] hit {m.HitId} from peer {m.AttackerPeerId} refused: " +
                $"{why ?? "too many waiting"}");
            return;
        }
        _pending.Add(new PendingHit
        {
            Msg = m,
            ResolveAt = Time.realtimeSinceStartup +
                PvpRules.ResolveDelay(CoopConfig.InterpolationDelay.Value),
        });
    }

    private static string Refusal(CoopRuntime rt, in PvpHitMsg m, out Player local,
        out RemotePlayer ghost)
    {
        local = null; ghost = null;
        if (!rt.Session.IsConnected || !rt.GameActive || GameState.IsLoadingLevel)
            return "not in the game";
        if (m.VictimPeerId != rt.Session.LocalPeerId || m.LevelId != GameState.CurrentLevelId)
            return "another area";
        if (rt.Life.IsSpectating || !rt.Session.CanFight(rt.Session.GetPeer(m.AttackerPeerId),
            GameState.CurrentLevelId)) return "PvP not on for both";
        local = GameState.LocalPlayer;
        if (local == null || GameState.SafeHp(local) <= 0f) return "player down";
        // A failure to read invincibility counts as not invincible, so the hit is not refused for
        // that reason.
        if (IsInvincible(local)) return "invincible (resting, dodging or in a cutscene)";
        if (InMenu()) return "in a game menu";
        ghost = rt.Ghosts.Get(m.AttackerPeerId);
        return ghost?.PlayerComp == null || !ghost.IsVisible ? "attacker not shown here" : null;
    }

    private static bool IsInvincible(Player local)
    {
        try { return local.IsInvincible() || local.IsRealInvincible(); }
        catch { return false; }
    }

    /// <summary>Whether an active input context blocks player movement, as a
    /// game menu does.</summary>
    private static bool InMenu()
    {
        try
        {
            var defines = InputManager.Instance?._NowInputControlDefines;
            if (defines == null) return false;
            foreach (var define in defines)
                if (define != null && !define.PlayerMove) return true;
        }
        catch { }
        return false;
    }

    /// <summary>Applies a received hit to the local player: the attack's
    /// defense rules are checked against the local guard (live and as
    /// recently recorded), the damage is scaled for PvP, and a parried or
    /// bounced melee hit is reported back to the attacker.</summary>
    private static void Apply(CoopRuntime rt, in PvpHitMsg m, Player local, RemotePlayer ghost, float now)
    {
        var hurtboxes = HitRelay.LocalHurtboxes(local);
        if (hurtboxes.Length == 0) { Failures++; return; }
        // An index the local player lacks falls back to hurtbox 0.
        int index = m.HurtboxIndex >= hurtboxes.Length ? 0 : m.HurtboxIndex;
        var attacker = ghost.PlayerComp.Cast<IActor>();
        var acd = new Vector3(m.AdX, m.AdY, m.AdZ);
        var gbd = new Vector3(m.BdX, m.BdY, m.BdZ);
        var point = new Vector3(m.PX, m.PY, m.PZ);
        var parryDir = new Vector3(m.ParryDirX, m.ParryDirY, m.ParryDirZ);
        byte sentType = m.FightType;
        byte fightType = sentType;
        int hitIndex = index;
        var defense = m.Defense;
        // The sent fight type is kept unless the defense rules allow it to be judged again on this
        // side.
        if (DefensePolicy.Reclassifiable(sentType, in defense, m.Path))
        {
            var checks = rt.Defense.EvaluateLive(hurtboxes[index], attacker, in defense, m.Path, parryDir);
            // A guard recorded in the last 0.2 s against this attacker also counts, so a parry or
            // block raised just before the held hit resolved is honored.
            if (rt.Defense.Timeline.BestSince(now - 0.2f, PvpRules.CandidateId(m.AttackerPeerId),
                out var recorded))
            {
                RecordedGuards++;
                // A recorded parry is used only when the attack may be parried and its hurtbox
                // exists on this player.
                if (!checks.Parry && recorded.Parry && defense.Parryable
                    && recorded.ParryHurtbox < hurtboxes.Length)
                {
                    checks.Parry = true;
                    checks.ParryHurtbox = recorded.ParryHurtbox;
                }
                if (!checks.Shield && recorded.Shield && !defense.SkipsShield)
                {
                    checks.Shield = true;
                    // A recorded shield is judged for bounce against the current hurtbox; a
                    // failing check means no bounce.
                    try { checks.Bounce = hurtboxes[index].CheckBounceOff(defense.ParryCheckLevel); }
                    catch { checks.Bounce = false; }
                }
            }
            fightType = DefensePolicy.Classify(sentType, in defense, m.Path, in checks);
            // A parry lands on the hurtbox that parried, when it exists here.
            if (fightType == FightParry && checks.ParryHurtbox < hurtboxes.Length)
                hitIndex = checks.ParryHurtbox;
        }

        var param = m.HasNative ? HitRelay.FindParam(in m.Native) : null;
        bool hasInfo = param != null;
        bool spellOrItem = PvpRules.IsSpellOrItem(
            m.HasNative ? DamageSourceName(m.Native.ParamType) : null, m.Path == AttackPath.Melee);
        var pvpDamage = rt.Session.PvpDamage;
        // Spells and items may use their own damage scale, separate from weapons.
        float scale = PvpRules.DamageScale(in pvpDamage, spellOrItem);
        AttackInfo info = hasInfo ? ToAttackInfo(in m.Native) : default;
        float hpBefore = GameState.SafeHp(local);
        float estimate = fightType == FightParry
            ? 0f : Estimate(local, hasInfo, info, param, fightType, in m) * scale;

        _lastAttacker = m.AttackerPeerId;
        _lastHitId = m.HitId;
        _lastHitLevel = m.LevelId;
        // Flags are set just before the game's hurt code runs and always reset in finally, so
        // damage from anything else is never scaled or counted as PvP.
        ActiveDamageRatio = scale;
        ApplyingPvpHit = true;
        HitRelay.ApplyingRemoteHit = true;
        string via;
        try
        {
            if (fightType == FightParry)
            {
                // A parry passes no attack values and the attack direction twice, so the game
                // plays only the parry reaction.
                hurtboxes[hitIndex].GetHit(attacker, (ActorDefine.FightType)FightParry, acd, acd, point,
                    new Il2CppSystem.Nullable<FinalAttackInfo>());
                Parries++;
                via = "parried";
            }
            else if (!hasInfo)
            {
                var final = FinalFor(local, hasInfo, info, param, fightType, in m);
                KeepStatus(final);
                var finalValue = new Il2CppSystem.Nullable<FinalAttackInfo> { value = final, hasValue = true };
                hurtboxes[index].GetHit(attacker, (ActorDefine.FightType)fightType, acd, gbd, point, finalValue);
                via = "forwarded";
            }
            else
            {
                HurtUtility.HurtActorPostProcessor(attacker, hurtboxes[index], info, param,
                    (ActorDefine.FightType)fightType, point, acd, gbd, m.Native.PauseTime, false, true, false);
                via = "native";
            }
            if (fightType == FightBounce) Bounces++;
            else if (fightType == FightGuard || fightType == FightBlock) Blocks++;
        }
        finally
        {
            HitRelay.ApplyingRemoteHit = false;
            ApplyingPvpHit = false;
            ActiveDamageRatio = 1f;
        }

        HitsApplied++;
        // A parried hit carries no status build-up, so it does not mark later status effects as
        // PvP.
        if (fightType != FightParry && CarriesStatus(in m, hasInfo))
        {
            StatusHits++;
            _lastStatusHitAt = Time.realtimeSinceStartup;
        }
        float hpAfter = GameState.SafeHp(local);
        // Only an actual HP drop marks the last damage as PvP; a blocked hit without damage does
        // not.
        if (hpAfter < hpBefore)
        {
            _lastDamagePvp = true;
            _lastDamageAt = Time.realtimeSinceStartup;
        }
        Log.Info($"[PvP] hit {m.HitId} from peer {m.AttackerPeerId}: {m.Path} " +
            $"{(ActorDefine.FightType)fightType} via {via}, " +
            $"hp {hpBefore:F0}->{hpAfter:F0} ({(spellOrItem ? "spell/item" : "weapon")} x{scale:0.##}, " +
            $"estimate {estimate:F0}) " +
            $"rules(known={defense.Known} parryable={defense.Parryable} " +
            $"skipShield={defense.SkipsShield} parryLevel={defense.ParryCheckLevel}) " +
            $"stage={DefenseWatch.Stage(local)}" + StatusText(in m, hasInfo, info));

        var result = new PvpResultMsg
        {
            HitId = m.HitId, AttackerPeerId = m.AttackerPeerId,
            LevelId = m.LevelId, HurtboxIndex = (byte)hitIndex,
        };
        // Only melee results are reported; a parried or bounced projectile needs no reaction from
        // the attacker.
        if (m.Path == AttackPath.Melee && (fightType == FightParry || fightType == FightBounce))
        {
            result.Outcome = fightType == FightParry ? PvpOutcome.Parried : PvpOutcome.BouncedOff;
            rt.Session.SendPvpResult(result);
        }
    }

    private static AttackInfo ToAttackInfo(in NativeAttackData n)
    {
        return new AttackInfo
        {
            PhysicsDamage = n.PhysicsDamage,
            ElectricDamage = n.ElectricDamage,
            PsychoDamage = n.PsychoDamage,
            FireDamage = n.FireDamage,
            ConfidenceDamage = n.ConfidenceDamage,
            PlayerFinalDamageFix = n.PlayerFinalDamageFix,
            ConfidenceDamageFix = n.ConfidenceDamageFix,
            ConfidenceAcquisitionForce = n.ConfidenceAcquisitionForce,
            SpecialSkillDamageFix = n.SpecialSkillDamageFix,
            FallAttackDamageFix = n.FallAttackDamageFix,
            AttackInfoType = (ActorDefine.AttackInfoType)n.AttackInfoType,
            PoisonChangeValue = PvpRules.StatusBuildUp(n.PoisonChangeValue),
            PunctureChangeValue = PvpRules.StatusBuildUp(n.PunctureChangeValue),
            InfectChangeValue = PvpRules.StatusBuildUp(n.InfectChangeValue),
        };
    }

    private static string StatusText(in PvpHitMsg m, bool hasInfo, AttackInfo info)
    {
        float poison = hasInfo ? m.Native.PoisonChangeValue : m.HasFinal ? m.Final.PoisonChangeValue : 0f;
        float bleed = hasInfo ? m.Native.PunctureChangeValue : m.HasFinal ? m.Final.PunctureChangeValue : 0f;
        float infect = hasInfo ? m.Native.InfectChangeValue : m.HasFinal ? m.Final.InfectChangeValue : 0f;
        if (poison <= 0f && bleed <= 0f && infect <= 0f) return "";
        return $" status sent poison/bleed/infect {poison:0.#}/{bleed:0.#}/{infect:0.#}"
            + (hasInfo
                ? $", applied {info.PoisonChangeValue:0.#}/{info.PunctureChangeValue:0.#}/{info.InfectChangeValue:0.#}"
                : "");
    }

    private static bool CarriesStatus(in PvpHitMsg m, bool hasInfo)
    {
        if (!hasInfo)
            return m.HasFinal && (m.Final.PoisonChangeValue > 0f || m.Final.PunctureChangeValue > 0f
                || m.Final.InfectChangeValue > 0f);
        return m.Native.PoisonChangeValue > 0f || m.Native.PunctureChangeValue > 0f
            || m.Native.InfectChangeValue > 0f;
    }

    private static void KeepStatus(FinalAttackInfo f)
    {
        f.PoisonChangeValue = PvpRules.StatusBuildUp(f.PoisonChangeValue);
        f.PunctureChangeValue = PvpRules.StatusBuildUp(f.PunctureChangeValue);
        f.InfectChangeValue = PvpRules.StatusBuildUp(f.InfectChangeValue);
    }

    private static FinalAttackInfo FinalFor(Player local, bool hasInfo, AttackInfo info,
        GameDef.DamageParamDefine param, byte fightType, in PvpHitMsg m)
    {
        // When the game's own calculation fails, the sender's final values are used instead.
        if (hasInfo && param != null)
        {
            try
            {
                return HurtUtility.GetFinalAttackInfo(local.Cast<IActor>(), info, param,
                    fightType == FightGuard, m.Native.PauseTime);
            }
            catch (System.Exception ex) { Log.Debug("[PvP] damage estimate: " + ex.Message); }
        }
        return HitRelay.FromData(in m.Final);
    }

    private static float Estimate(Player local, bool hasInfo, AttackInfo info,
        GameDef.DamageParamDefine param, byte fightType, in PvpHitMsg m)
    {
        try
        {
            float total = FinalFor(local, hasInfo, info, param, fightType, in m).TotalHurt;
            // The larger of the local result and the sender's total is taken, so the estimate does
            // not fall below what was sent.
            return m.HasFinal ? System.Math.Max(total, m.Final.TotalHurt) : total;
        }
        catch { return m.HasFinal ? m.Final.TotalHurt : float.PositiveInfinity; }
    }
}
