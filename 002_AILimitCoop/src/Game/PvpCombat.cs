using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.UI;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game
{
    /// <summary>
    /// The local end of the peer-to-peer PvP path. The attacker's client sends each hit it lands on another
    /// player's character, with the native attack details when the victim's client can re-create them.
    /// The victim's client queues the hit for the attacker's draw delay, decides parry, block or bounce
    /// from its own defense state, and applies the hit to its own body through the native hit path.
    /// Parries and bounces of melee attacks are reported back, and the attacker replays that native
    /// reaction on its own body.
    /// </summary>
    public static class PvpCombat
    {
        /// <summary>PvP hits seen, and how many put through and how many were turned away.</summary>
        public static int FiltersOpened, FiltersKept, HitsSent, HitsReceived, HitsApplied, HitsRefused;
        /// <summary>How incoming PvP hits were met on this player's body.</summary>
        public static int Parries, Blocks, Bounces;
        /// <summary>Reactions that came back to this player's attacker.</summary>
        public static int Reactions;
        /// <summary>Defeats caused and suffered this session.</summary>
        public static int Defeats, Victories;
        /// <summary>Incoming hits for which the guard timeline held a recorded defense.</summary>
        public static int RecordedGuards;
        /// <summary>Hits this client could not apply locally (body state, nothing up yet).</summary>
        public static int Failures;
        /// <summary>Poison, bleed, and infect carried across with PvP hits this session, and how many
        /// applied to this client.</summary>
        public static int StatusHits, StatusEffects;
        /// <summary>True while a status that rode a PvP hit damages the local body.</summary>
        public static bool InPvpStatusDamage;

        /// <summary>True while this client applies a remote PvP hit to the local body.</summary>
        public static bool ApplyingPvpHit;

        private static bool _hooked;
        /// <summary>
        /// This caps the pending queue and also sets the size at which sent hits start being
        /// pruned.
        /// </summary>
        private const int MaxPending = 32;
        private static bool _lastDamagePvp;
        private static byte _lastAttacker;
        private static uint _lastHitId;
        private static int _lastHitLevel;

        /// <summary>Deaths of the local player to PvP this session.</summary>
        public static int PvpDeaths;
        /// <summary>True when the latest local death came from PvP.</summary>
        public static bool InPvpDeath;
        /// <summary>True when the latest PvP death runs the game's own death flow.</summary>
        public static bool NativePvpDeath;

        public const int FinisherAttackLevel = 99;
        public const float FinisherKnockdownTime = 2.6f;
        public const float FinisherKnockdownDistance = 0.8f;

        /// <summary>Hits sent, by attack path.</summary>
        public static readonly int[] SentByPath = new int[5];

        /// <summary>
        /// Starting at -100 keeps the time windows closed until the first event.
        /// </summary>
        private static float _lastStatusHitAt = -100f;
        private static float _lastDamageAt = -100f;

        /// <summary>Damage multiplier for the PvP hit being applied; 1 otherwise.</summary>
        public static float ActiveDamageRatio = 1f;

        private static readonly Dictionary<int, string> _sourceNames = new Dictionary<int, string>();
        /// <summary>
        /// Keyed by victim and hit id, so results from different victims cannot overwrite each
        /// other.
        /// </summary>
        private static readonly Dictionary<(byte, uint), SentHit> _sent = new Dictionary<(byte, uint), SentHit>();
        private static readonly List<(byte, uint)> _expired = new List<(byte, uint)>();
        /// <summary>
        /// Seeded at random so hit ids do not start from the same value each session.
        /// </summary>
        private static uint _nextHitId = (uint)Guid.NewGuid().GetHashCode();
        private static readonly List<PendingHit> _pending = new List<PendingHit>();
        private static readonly List<(int, IActor)> _duelists = new List<(int, IActor)>();
        private static readonly Dictionary<nint, IActor> _actors = new Dictionary<nint, IActor>();

        /// <summary>The game's name for a damage source type, or null when it has none.</summary>
        public static string DamageSourceName(int type)
        {
            // Null names are cached as well, so an unknown type is looked up only once.
            if (_sourceNames.TryGetValue(type, out var name)) return name;
            try { name = Enum.GetName(typeof(GameDef.DamageSourceType), type); }
            catch { name = null; }
            _sourceNames[type] = name;
            return name;
        }

        public static string Describe()
        {
            return $"pvp(opened={FiltersOpened} kept={FiltersKept} sent={HitsSent} received={HitsReceived} applied={HitsApplied} refused={HitsRefused} "
                + $"parries={Parries} blocks={Blocks} bounces={Bounces} recordedGuards={RecordedGuards} reactions={Reactions} defeats={Defeats} "
                + $"victories={Victories} pending={_pending.Count} failures={Failures} "
                + $"status(hits={StatusHits} effects={StatusEffects}) deaths(pvp={PvpDeaths} arenaKept={PvpArena.CurrencyKept}) "
                + $"paths=melee:{SentByPath[1]}/bullet:{SentByPath[2]}/flying:{SentByPath[3]}/other:{SentByPath[4]})";
        }

        public static void Attach(CoopRuntime rt)
        {
            // Only the first runtime is hooked, and later calls do nothing.
            if (_hooked) return;
            _hooked = true;
            rt.Session.OnPvpHit += Receive;
            rt.Session.OnPvpResult += ReceiveResult;
            rt.Session.OnLocalPvpChanged += on =>
            {
                Log.Info("[PvP] this player's PvP is " + (on ? "on" : "off"));
                // Turning PvP off forgets sent hits, so results for them are ignored afterward.
                if (!on) _sent.Clear();
            };
            rt.Session.OnPlayerState += (peer, state) => NoticeOptIn(rt, peer, state);
            // A player who leaves is forgotten, so a rejoin reporting PvP on shows the notice
            // again.
            rt.Session.OnPeerLeft += peer => { if (peer != null) _peerOptIn.Remove(peer.Id); };
            rt.Session.OnSessionEnded += _ => { _peerOptIn.Clear(); _sent.Clear(); _pending.Clear(); };
        }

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

        /// <summary>
        /// True while a status tick is theirs: a PvP hit is being applied now, or the local body was hit by
        /// a PvP hit carrying a status a moment ago.
        /// </summary>
        public static bool StatusFromPvp() => ApplyingPvpHit
            || Time.realtimeSinceStartup - _lastStatusHitAt < 0.5f;

        // Poison buffs that came from PvP hits.
        private static readonly HashSet<nint> _pvpPoison = new HashSet<nint>();
        public static void PoisonStarted(nint buff)
        {
            if (!StatusFromPvp()) return;
            if (_pvpPoison.Add(buff)) StatusEffects++;
        }
        public static void PoisonEnded(nint buff) => _pvpPoison.Remove(buff);
        public static bool IsPvpPoison(nint buff) => _pvpPoison.Contains(buff);

        /// <summary>
        /// Records whether the latest damage to the local body came from PvP, for the death check.
        /// </summary>
        public static void NoteDamage(float damage)
        {
            // The negated test also rejects NaN.
            if (!(damage > 0f)) return;
            _lastDamagePvp = ApplyingPvpHit || InPvpStatusDamage;
            _lastDamageAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Called when the local body dies. Returns whether the death counts as a PvP death, and reports it
        /// to the attacker. Outside an economy arena, a PvP death during a boss fight is held as a co-op down.
        /// </summary>
        public static bool OnLocalDeath()
        {
            var rt = HitRelay.Runtime;
            // A death counts as PvP if it happens during a PvP hit or a PvP status tick, or if
            // PvpRules finds the last damage was recent PvP damage.
            InPvpDeath = ApplyingPvpHit || InPvpStatusDamage
                || PvpRules.IsPvpDeath(_lastDamagePvp, _lastDamageAt, Time.realtimeSinceStartup);
            bool inArena = false;
            // If the bar check throws, the player is taken as not being in a boss fight.
            try { inArena = rt?.Presentation?.AnyBarShownExcept(-1) == true; } catch { }
            // A PvP death runs the game's own death flow in an economy arena, or anywhere outside
            // a boss fight.
            NativePvpDeath = InPvpDeath && (PvpArena.KeepCurrencyOnRespawn || !inArena);
            if (InPvpDeath && !NativePvpDeath)
                Log.Info("[PvP] PvP death during a boss fight: held as a co-op down, so the fight goes on");
            // A death held as a co-op down still returns true. NativePvpDeath is what tells the
            // two cases apart.
            if (!InPvpDeath || rt == null) return InPvpDeath;
            PvpDeaths++;
            // Cleared so a later death from other damage is not counted as PvP.
            _lastDamagePvp = false;
            try
            {
                // The defeat is reported only while the attacker is still connected and the hit
                // came on the current level.
                if (rt.Session.GetPeer(_lastAttacker) != null && _lastHitLevel == GameState.CurrentLevelId)
                    rt.Session.SendPvpResult(new PvpResultMsg
                    {
                        HitId = _lastHitId, AttackerPeerId = _lastAttacker,
                        LevelId = _lastHitLevel, Outcome = PvpOutcome.Defeated,
                    });
                Log.Info("[PvP] this player died to a PvP attack" + (PvpArena.KeepCurrencyOnRespawn ? " in the arena" : ""));
            }
            catch (Exception ex) { Log.Warn("[PvP] reporting a PvP death failed: " + ex.Message); }
            return true;
        }

        /// <summary>Other players within reach whom the local player may fight, keyed by their candidate id.</summary>
        public static IReadOnlyList<(int, IActor)> Duelists(RemotePlayerManager ghosts)
        {
            var rt = HitRelay.Runtime;
            // The same list is reused on every call, so callers must not keep it across calls.
            _duelists.Clear();
            if (rt == null || ghosts == null || !rt.Session.LocalPvp) return _duelists;
            var local = GameState.LocalPlayer;
            if (local == null) return _duelists;
            Vector3 lp = GameState.SafePosition(local);
            foreach (var ghost in ghosts.All)
            {
                if (ghost?.PlayerComp == null || !ghost.IsVisible || ghost.IsDead) continue;
                // Squared distances are compared, which gives a reach of 25 units.
                if (ghost.Tf == null || (ghost.Tf.position - lp).sqrMagnitude > 25f * 25f) continue;
                if (!rt.Session.CanFight(ghost.Peer, GameState.CurrentLevelId)) continue;
                IntPtr ptr = ghost.PlayerComp.Pointer;
                // Casts are cached by pointer until Clear.
                if (!_actors.TryGetValue(ptr, out var actor))
                {
                    try { actor = ghost.PlayerComp.Cast<IActor>(); }
                    catch { continue; }
                    _actors[ptr] = actor;
                }
                _duelists.Add((PvpRules.CandidateId(ghost.Peer.Id), actor));
            }
            return _duelists;
        }

        public static void Tick(float now)
        {
            // Hits queued for their draw delay are checked again when they come due, since the
            // player may have died, started dodging or opened a menu in the meantime.
            if (_pending.Count == 0) return;
            var rt = HitRelay.Runtime;
            for (int i = 0; i < _pending.Count; i++)
            {
                var pending = _pending[i];
                if (now < pending.ResolveAt) continue;
                // Removing in place and stepping the index back keeps the loop on the entry that
                // slid into this slot.
                _pending.RemoveAt(i);
                i--;
                // Without a runtime, due hits are still taken off the queue but are never applied.
                if (rt == null) continue;

                string refusal = Refusal(rt, pending.Msg, out var local, out var ghost);
                if (refusal != null)
                {
                    HitsRefused++;
                    Log.Debug($"[PvP] hit {pending.Msg.HitId} from peer {pending.Msg.AttackerPeerId} refused: {refusal}");
                    continue;
                }
                try { Apply(rt, pending.Msg, local, ghost, now); }
                catch (Exception ex) { Failures++; Log.Warn("[PvP] applying a hit failed: " + ex.Message); }
            }
        }

        // Everyone's last-known opt-in flag, whether or not this player is taking part as well. PlayerFlags
        // already carries it in every player state, so this needs nothing new on the network.
        private static readonly Dictionary<byte, bool> _peerOptIn = new Dictionary<byte, bool>();

        private static void NoticeOptIn(CoopRuntime rt, Peer peer, PlayerStateMsg state)
        {
            // Opt-ins are tracked only while the session allows PvP.
            if (peer == null || state == null || !rt.Session.PvpAllowed) return;
            bool on = (state.Flags & PlayerFlags.PvpOptIn) != 0;
            bool had = _peerOptIn.TryGetValue(peer.Id, out bool was);
            _peerOptIn[peer.Id] = on;
            // The first report shows a notice only when it is on. Later reports show one only when
            // the flag changes.
            if (had ? was == on : !on) return;   // first report of off, or nothing changed

            string who = PartyPresentation.Clean(peer.Name, 48);
            if (on) rt.UI.Notify(who + ": PvP on", "[PvP] a player turned PvP on", 6f);
            else rt.UI.Notify(who + ": PvP off", "[PvP] a player turned PvP off", 6f);
        }

        // ---- sending ----

        /// <summary>
        /// Whether an attack by the local player on another player's character may go through: only when
        /// that character is shown and up, this player is not spectating, and both have PvP on.
        /// </summary>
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
                // The counter always advances, but only the first 20 refusals are logged.
                if (FiltersKept++ < 20) Log.Debug($"[PvP] attack on peer {ghost.Peer?.Id}'s character not opened: {why}");
                return false;
            }
            FiltersOpened++;
            return true;
        }

        /// <summary>
        /// Sends a hit the local player landed on another player's character to that player's client, with
        /// the captured native attack data when the game's param table can re-create it there.
        /// </summary>
        public static void Forward(RemotePlayer ghost, BaseGetHit hb, ActorDefine.FightType fightType,
            Vector3 acd, Vector3 gbd, Vector3 pos, FinalAttackInfo info)
        {
            var rt = HitRelay.Runtime;
            if (rt == null || ghost?.Peer == null || !ghost.IsVisible || ghost.IsDead) return;
            if (!rt.Session.CanFight(ghost.Peer, GameState.CurrentLevelId)) return;

            bool captured = AttackDefenseCapture.For(hb, out var fresh);
            var path = AttackDefenseCapture.CurrentPath(out var bulletDir);
            // An attack path that was not recorded is taken as melee, or as another projectile
            // when defense data was captured.
            if (path == default(AttackPath))
                path = captured ? AttackPath.OtherProjectile : AttackPath.Melee;

            // The id wraps around past the top of uint and skips 0, so a sent hit never carries id
            // 0.
            _nextHitId++;
            if (_nextHitId == 0) _nextHitId++;
            uint hitId = _nextHitId;

            var msg = new PvpHitMsg
            {
                HitId = hitId,
                LevelId = GameState.CurrentLevelId,
                HurtboxIndex = (byte)Mathf.Clamp(ghost.HurtboxIndexOf(hb.Pointer), 0, 255),
                FightType = (byte)fightType,
                AdX = acd.x, AdY = acd.y, AdZ = acd.z,
                BdX = gbd.x, BdY = gbd.y, BdZ = gbd.z,
                PX = pos.x, PY = pos.y, PZ = pos.z,
                HasFinal = info != null,
                Final = HitRelay.ToData(info),
                DefenseFlags = captured ? fresh.Defense.Flags : (byte)0,
                ParryCheckLevel = captured ? fresh.Defense.ParryCheckLevel : 0,
                AttackLevel = captured ? fresh.Defense.AttackLevel : 0,
                Path = path,
                ParryDirX = path == AttackPath.BulletFactory ? bulletDir.x : 0f,
                ParryDirY = path == AttackPath.BulletFactory ? bulletDir.y : 0f,
                ParryDirZ = path == AttackPath.BulletFactory ? bulletDir.z : 0f,
            };
            // The native inputs ride along only when the result is carried by the game's own param
            // table, so the victim's client can re-create the same attack.
            if (captured && fresh.HasInfo && HitRelay.IsTableRow(fresh.Param))
            {
                msg.HasNative = true;
                msg.Native = fresh.Native;
            }
            // A hit with neither final values nor native inputs gives the victim nothing to apply,
            // so it is not sent.
            if (!msg.HasFinal && !msg.HasNative) return;

            rt.Session.SendPvpHit(ghost.Peer, msg);
            // Pruned before the new hit is added, so the new entry is never dropped here.
            Prune(Time.realtimeSinceStartup);
            _sent[(ghost.Peer.Id, hitId)] = new SentHit
            {
                Victim = ghost.Peer.Id,
                At = Time.realtimeSinceStartup,
                Point = pos,
                Acd = acd,
                Hurtbox = msg.HurtboxIndex,
            };
            HitsSent++;
            // The default path is replaced above, so slot 0 is never counted.
            SentByPath[(int)path]++;
            // Only the first three hits of each non-melee path are logged at info level.
            if (path != AttackPath.Melee && SentByPath[(int)path] <= 3)
                Log.Info($"[PvP] {path} hit sent to peer {ghost.Peer.Id} (native inputs {(msg.HasNative ? "yes" : "no")})");
            Log.Debug($"[PvP] hit {hitId} -> peer {ghost.Peer.Id}: {path} {fightType} native={msg.HasNative}");
        }

        private static void Prune(float now)
        {
            // Pruning starts only once 32 hits are tracked. It then drops entries older than 5
            // seconds, and newer ones stay even above the cap.
            if (_sent.Count < MaxPending) return;
            _expired.Clear();
            foreach (var kv in _sent) if (now - kv.Value.At > 5f) _expired.Add(kv.Key);
            foreach (var key in _expired) _sent.Remove(key);
        }

        /// <summary>
        /// The victim's client parried or bounced off this player's attack: replay that native reaction once
        /// on the local body. A defeat report only counts the victory.
        /// </summary>
        private static void ReceiveResult(PvpResultMsg m)
        {
            var rt = HitRelay.Runtime;
            // Results that arrive while loading or from another level are dropped.
            if (rt == null || !rt.GameActive || GameState.IsLoadingLevel || m.LevelId != GameState.CurrentLevelId) return;

            // A defeat counts as a victory without looking up the sent hit.
            if (m.Outcome == PvpOutcome.Defeated)
            {
                _sent.Remove((m.VictimPeerId, m.HitId));
                Victories++;
                rt.Session.GetPeer(m.VictimPeerId);
                Log.Info("[PvP] this player defeated another player");
                return;
            }

            // Results arriving more than 5 seconds after the hit are ignored, the same age Prune
            // uses.
            if (!_sent.TryGetValue((m.VictimPeerId, m.HitId), out var sent)
                || Time.realtimeSinceStartup - sent.At > 5f)
            {
                Log.Info($"[PvP] result {m.Outcome} for unknown hit {m.HitId} from peer {m.VictimPeerId} ignored");
                return;
            }
            // Removed before the reaction runs, so a duplicate result cannot replay it.
            _sent.Remove((m.VictimPeerId, m.HitId));

            var group = GameState.LocalPlayer?.CurrentActionGroup;
            if (group == null) { Failures++; return; }

            HitRelay.ApplyingRemoteHit = true;
            try
            {
                if (m.Outcome == PvpOutcome.BouncedOff)
                {
                    group.BounceOffHurtHandle(sent.Point, 0.9f);
                }
                else
                {
                    var vg = rt.Ghosts.Get(m.VictimPeerId);
                    // The hurtbox the victim reported is tried first, then the one recorded when
                    // sending, then the first.
                    BaseGetHit hb = vg?.HurtboxAt(m.HurtboxIndex) ?? vg?.HurtboxAt(sent.Hurtbox) ?? vg?.HurtboxAt(0);
                    if (hb == null) { Failures++; return; }
                    group.BeParried(hb, sent.Point, sent.Acd);
                    PvpFinishers.NoteParriedBy(m.VictimPeerId, m.HitId, Time.realtimeSinceStartup);
                }
                Reactions++;
                Log.Info($"[PvP] this player's attack was {(m.Outcome == PvpOutcome.BouncedOff ? "bounced off" : "parried")} by peer {m.VictimPeerId}");
            }
            catch (Exception ex) { Failures++; Log.Warn("[PvP] attacker reaction failed: " + ex.Message); }
            finally { HitRelay.ApplyingRemoteHit = false; }
        }

        // ---- receiving ----

        private static void Receive(PvpHitMsg m)
        {
            var rt = HitRelay.Runtime;
            if (rt == null) return;
            HitsReceived++;

            string refusal = Refusal(rt, m, out var local, out var ghost);
            // The queue holds at most 32 waiting hits, and later arrivals are refused.
            if (refusal != null || _pending.Count >= MaxPending)
            {
                HitsRefused++;
                Log.Debug($"[PvP] hit {m.HitId} from peer {m.AttackerPeerId} refused: {refusal ?? "too many waiting"}");
                return;
            }

            _pending.Add(new PendingHit
            {
                Msg = m,
                ResolveAt = Time.realtimeSinceStartup
                    + PvpRules.ResolveDelay(ghost?.DrawDelay(Time.realtimeSinceStartup) ?? CoopConfig.InterpolationDelay.Value),
            });
        }

        private static string Refusal(CoopRuntime rt, in PvpHitMsg m, out Player local, out RemotePlayer ghost)
        {
            local = null; ghost = null;
            // Checks run in this order, and the first one that fails names the refusal.
            if (!rt.Session.IsConnected || !rt.GameActive || GameState.IsLoadingLevel) return "not in the game";
            if (m.VictimPeerId != rt.Session.LocalPeerId || m.LevelId != GameState.CurrentLevelId) return "another area";
            if (rt.Life.IsSpectating || !rt.Session.CanFight(rt.Session.GetPeer(m.AttackerPeerId), GameState.CurrentLevelId)) return "PvP not on for both";

            local = GameState.LocalPlayer;
            if (local == null || GameState.SafeHp(local) <= 0f) return "player down";
            if (IsInvincible(local)) return "invincible (resting, dodging or in a cutscene)";
            if (PvpFinishers.Protected(Time.realtimeSinceStartup)) return "getting up from a finisher";
            if (InMenu()) return "in a game menu";

            ghost = rt.Ghosts.Get(m.AttackerPeerId);
            if (ghost?.PlayerComp == null || !ghost.IsVisible) return "attacker not shown here";
            return null;
        }

        /// <summary>True while a game menu holds the input (an active input define that stops player movement).</summary>
        private static bool InMenu()
        {
            try
            {
                var list = InputManager.Instance?._NowInputControlDefines;
                if (list == null) return false;
                foreach (var d in list)
                    if (d != null && !d.PlayerMove) return true;
            }
            catch { }
            return false;
        }

        /// <summary>Resting, dodging and cutscenes make the body invincible. Their hits are refused.</summary>
        private static bool IsInvincible(Player local)
        {
            try { return local.IsInvincible() || local.IsRealInvincible(); }
            catch { return false; }
        }

        private static void Apply(CoopRuntime rt, in PvpHitMsg m, Player local, RemotePlayer ghost, float now)
        {
            BaseGetHit[] hurtboxes = HitRelay.LocalHurtboxes(local);
            if (hurtboxes.Length == 0) { Failures++; return; }
            // An index past the end of this body's hurtboxes falls back to the first one.
            int idx = m.HurtboxIndex < hurtboxes.Length ? m.HurtboxIndex : 0;

            IActor original = ghost.PlayerComp.Cast<IActor>();
            var acd = new Vector3(m.AdX, m.AdY, m.AdZ);
            var bd = new Vector3(m.BdX, m.BdY, m.BdZ);
            var pos = new Vector3(m.PX, m.PY, m.PZ);
            var parryDir = new Vector3(m.ParryDirX, m.ParryDirY, m.ParryDirZ);
            byte fightType = m.FightType;

            // A parry or block is decided from the recipient's own defense state, not from the attacker's.
            int hurtboxIndex = idx;
            byte effectiveType = fightType;
            AttackDefense d = m.Defense;
            // Only hits the policy marks as reclassifiable look at this player's defense. All
            // others keep the attacker's fight type.
            if (DefensePolicy.Reclassifiable(fightType, d, m.Path))
            {
                var evidence = rt.Defense.EvaluateLive(hurtboxes[idx], original, d, m.Path, parryDir);
                // A guard recorded just before arrival counts as well.
                if (rt.Defense.Timeline.BestSince(now - 0.2f,
                        PvpRules.CandidateId(m.AttackerPeerId), out var recorded))
                {
                    RecordedGuards++;
                    // A recorded parry counts only when the live check found none, the attack can
                    // be parried, and the recorded hurtbox exists on this body.
                    if (!evidence.Parry && recorded.Parry && d.Parryable
                        && recorded.ParryHurtbox < hurtboxes.Length)
                    {
                        evidence.Parry = true;
                        evidence.ParryHurtbox = recorded.ParryHurtbox;
                    }
                    // A recorded shield does not count against attacks that skip shields. The
                    // bounce is then rechecked on the struck hurtbox at the attack's parry level,
                    // and a throw there counts as no bounce.
                    if (!evidence.Shield && recorded.Shield && !d.SkipsShield)
                    {
                        evidence.Shield = true;
                        try { evidence.Bounce = hurtboxes[idx].CheckBounceOff(d.ParryCheckLevel); }
                        catch { evidence.Bounce = false; }
                    }
                }
                effectiveType = DefensePolicy.Classify(fightType, d, m.Path, evidence);
                // A parry lands on the hurtbox that parried, when that index is in range. Every
                // other result keeps the struck hurtbox.
                if (effectiveType == (byte)ActorDefine.FightType.BlockDeflect && evidence.ParryHurtbox < hurtboxes.Length)
                    hurtboxIndex = evidence.ParryHurtbox;
            }

            // The full attack data from the weapon's own parameter table, when the victim's client can
            // re-create it; otherwise the final values computed on the attacker's client.
            GameDef.DamageParamDefine param = m.HasNative ? HitRelay.FindParam(m.Native) : null;
            // The native path runs only when the local param table holds the attack's row.
            // Otherwise the attacker's final values are applied.
            bool hasInfo = param != null;
            // The scale from the host's PvP damage settings: spells and items use the spell setting,
            // everything else the weapon setting.
            bool eligible = PvpRules.IsSpellOrItem(m.HasNative ? DamageSourceName(m.Native.ParamType) : null,
                m.Path == AttackPath.Melee);
            var damageRules = rt.Session.PvpDamage;
            float ratio = PvpRules.DamageScale(damageRules, eligible);
            AttackInfo info = !hasInfo ? default : ToAttackInfo(m.Native);
            float before = GameState.SafeHp(local);
            // This is used only in the log line. A parry is estimated at zero damage.
            float expected = effectiveType == (byte)ActorDefine.FightType.BlockDeflect
                ? 0f
                : Estimate(local, hasInfo, info, param, effectiveType, m) * ratio;

            // Recorded before the hit lands, because the death it may cause is reported from
            // OnLocalDeath, which reads these fields.
            _lastAttacker = m.AttackerPeerId;
            _lastHitId = m.HitId;
            _lastHitLevel = m.LevelId;
            // These flags stay raised only for the native call. The finally clears them even when
            // the hit throws, and Tick then counts that as a failure.
            ActiveDamageRatio = ratio;
            ApplyingPvpHit = true;
            HitRelay.ApplyingRemoteHit = true;
            string via;
            try
            {
                if (effectiveType == (byte)ActorDefine.FightType.BlockDeflect)
                {
                    // The native parry on the local body.
                    hurtboxes[hurtboxIndex].GetHit(original, ActorDefine.FightType.BlockDeflect, acd, acd, pos,
                        new Il2CppSystem.Nullable<FinalAttackInfo>());
                    Parries++;
                    via = "parried";
                    // Only melee parries are noted for finishers.
                    if (m.Path == AttackPath.Melee) PvpFinishers.NoteParry(m.AttackerPeerId, m.HitId, now);
                }
                else if (!hasInfo)
                {
                    FinalAttackInfo f = FinalFor(local, hasInfo, info, param, effectiveType, m);
                    // Status buildup is decoded here just as ToAttackInfo decodes it on the native
                    // path.
                    KeepStatus(f);
                    // Reconstructed from the values computed on the attacker's client.
                    var final = new Il2CppSystem.Nullable<FinalAttackInfo>
                    {
                        value = f,
                        hasValue = true,
                    };
                    hurtboxes[idx].GetHit(original, (ActorDefine.FightType)effectiveType, acd, bd, pos, final);
                    via = "forwarded";
                }
                else
                {
                    HurtUtility.HurtActorPostProcessor(original, hurtboxes[idx], info, param,
                        (ActorDefine.FightType)effectiveType, pos, acd, bd, m.Native.PauseTime, false, true, false);
                    via = "native";
                }

                if (effectiveType == (byte)ActorDefine.FightType.Bounce) Bounces++;
                else if (effectiveType == (byte)ActorDefine.FightType.Block || effectiveType == (byte)ActorDefine.FightType.BlockBreak)
                    Blocks++;
            }
            finally { HitRelay.ApplyingRemoteHit = false; ApplyingPvpHit = false; ActiveDamageRatio = 1f; }
            // Reached only when the hit went through without throwing.
            HitsApplied++;
            // A parried hit carried no status, so it is not counted.
            if (effectiveType != (byte)ActorDefine.FightType.BlockDeflect && CarriesStatus(m, hasInfo))
            {
                StatusHits++;
                // Opens the 0.5 second window in which StatusFromPvp treats status ticks as PvP
                // damage.
                _lastStatusHitAt = Time.realtimeSinceStartup;
            }

            float after = GameState.SafeHp(local);
            // Any HP drop during the hit marks the latest damage as PvP, whatever NoteDamage saw.
            if (after < before) { _lastDamagePvp = true; _lastDamageAt = Time.realtimeSinceStartup; }
            Log.Info($"[PvP] hit {m.HitId} from peer {m.AttackerPeerId}: {m.Path} {(ActorDefine.FightType)effectiveType} via {via}, " +
                     $"hp {before:F0}->{after:F0} ({(eligible ? "spell/item" : "weapon")} x{ratio.ToString("0.##")}, estimate {expected:F0}) " +
                     $"rules(known={d.Known} parryable={d.Parryable} " +
                     $"skipShield={d.SkipsShield} parryLevel={d.ParryCheckLevel}) stage={DefenseWatch.Stage(local)}" +
                     StatusText(m, hasInfo, info));

            var outcome = new PvpResultMsg
            {
                HitId = m.HitId, AttackerPeerId = m.AttackerPeerId, LevelId = m.LevelId,
                HurtboxIndex = (byte)hurtboxIndex,
            };
            // Only melee parries and bounces are reported back to the attacker.
            if (m.Path == AttackPath.Melee)
            {
                // Plain hits, blocks and non-melee results send nothing back.
                if (effectiveType == (byte)ActorDefine.FightType.BlockDeflect || effectiveType == (byte)ActorDefine.FightType.Bounce)
                {
                    outcome.Outcome = effectiveType == (byte)ActorDefine.FightType.BlockDeflect ? PvpOutcome.Parried : PvpOutcome.BouncedOff;
                    rt.Session.SendPvpResult(outcome);
                }
            }
        }

        /// <summary>
        /// Stands the local body in its native parried hold, facing the attacker's character, for a
        /// finisher instead of damaging it. Skipped while the body is in its weak state.
        /// </summary>
        public static void HoldForFinisher(Player local, RemotePlayer ghost, float seconds)
        {
            var group = local?.CurrentActionGroup;
            if (group == null || ghost?.Tf == null) return;
            // The parried hold is not started while the body is in its weak state.
            if (GameState.SafeStateName(local) == nameof(PlayerWeakState)) return;
            HitRelay.ApplyingRemoteHit = true;
            // The hold length is clamped to between 0.2 and 5 seconds.
            try { group.BounceOffHurtHandle(ghost.Tf.position, Math.Clamp(seconds, 0.2f, 5f)); }
            finally { HitRelay.ApplyingRemoteHit = false; }
        }

        /// <summary>
        /// A finisher landing on the local body through the native hit path, with fixed knockdown values
        /// and the damage the finisher message carries.
        /// </summary>
        public static void ApplyFinisher(in PvpFinisherMsg m, Player local, RemotePlayer ghost, float damage)
        {
            BaseGetHit[] hurtboxes = HitRelay.LocalHurtboxes(local);
            if (hurtboxes.Length == 0) { Failures++; return; }

            IActor original = ghost.PlayerComp.Cast<IActor>();
            Vector3 pos = GameState.SafePosition(local);
            Vector3 gbd = ghost.Tf != null ? ghost.Tf.position : new Vector3(m.PX, m.PY, m.PZ);
            Vector3 acd = pos - gbd; acd.y = 0f;
            // The knockback runs flat from the attacker to the victim. Within 0.01 units it falls
            // back to the body's back-facing direction.
            acd = acd.sqrMagnitude > 0.0001f ? acd.normalized : -(GameState.SafeRoot(local)?.forward ?? Vector3.forward);

            var data = new FinalAttackInfoData
            {
                TotalHurt = (int)Math.Round(Math.Clamp(damage, 0f, 1000000f)),
                AttackLevel = FinisherAttackLevel, HitBackTime = FinisherKnockdownTime,
                HitBackDistance = FinisherKnockdownDistance, SpecialAttackMaterial = "",
            };
            FinalAttackInfo fa = HitRelay.FromData(data);
            var final = new Il2CppSystem.Nullable<FinalAttackInfo> { value = fa, hasValue = true };

            _lastAttacker = m.AttackerPeerId;
            _lastHitId = m.FinisherId;
            _lastHitLevel = m.LevelId;
            float before = GameState.SafeHp(local);
            ActiveDamageRatio = 1f;
            ApplyingPvpHit = true;
            HitRelay.ApplyingRemoteHit = true;
            try
            {
                // A finisher always strikes the first hurtbox, one unit above the body's position.
                hurtboxes[0].GetHit(original, ActorDefine.FightType.BossNormal, acd, acd, pos + Vector3.up, final);
            }
            finally { HitRelay.ApplyingRemoteHit = false; ApplyingPvpHit = false; ActiveDamageRatio = 1f; }
            HitsApplied++;
            if (GameState.SafeHp(local) < before) { _lastDamagePvp = true; _lastDamageAt = Time.realtimeSinceStartup; }
        }


        private static AttackInfo ToAttackInfo(in NativeAttackData n) => new AttackInfo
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

        /// <summary>Status text for the hit log: what the attack sent and what was applied here.</summary>
        private static string StatusText(in PvpHitMsg m, bool hasInfo, AttackInfo info)
        {
            // Native values are used when the row was found, then final values, then zero.
            float sp = hasInfo ? m.Native.PoisonChangeValue : (m.HasFinal ? m.Final.PoisonChangeValue : 0f);
            float sb = hasInfo ? m.Native.PunctureChangeValue : (m.HasFinal ? m.Final.PunctureChangeValue : 0f);
            float si = hasInfo ? m.Native.InfectChangeValue : (m.HasFinal ? m.Final.InfectChangeValue : 0f);
            if (sp <= 0f && sb <= 0f && si <= 0f) return "";
            return $" status sent poison/bleed/infect {sp:0.#}/{sb:0.#}/{si:0.#}"
                + (hasInfo ? $", applied {info.PoisonChangeValue:0.#}/{info.PunctureChangeValue:0.#}/{info.InfectChangeValue:0.#}" : "");
        }

        /// <summary>True when the attack carried poison, bleed or infect buildup.</summary>
        private static bool CarriesStatus(in PvpHitMsg m, bool hasInfo)
        {
            if (!hasInfo)
                return m.HasFinal && (m.Final.PoisonChangeValue > 0f || m.Final.PunctureChangeValue > 0f || m.Final.InfectChangeValue > 0f);
            return m.Native.PoisonChangeValue > 0f || m.Native.PunctureChangeValue > 0f || m.Native.InfectChangeValue > 0f;
        }

        // Same decode as the native path, for a hit that arrives with only its final values.
        private static void KeepStatus(FinalAttackInfo f)
        {
            f.PoisonChangeValue = PvpRules.StatusBuildUp(f.PoisonChangeValue);
            f.PunctureChangeValue = PvpRules.StatusBuildUp(f.PunctureChangeValue);
            f.InfectChangeValue = PvpRules.StatusBuildUp(f.InfectChangeValue);
        }

        private static FinalAttackInfo FinalFor(Player local, bool hasInfo, AttackInfo info, GameDef.DamageParamDefine param, byte fightType, in PvpHitMsg m)
        {
            if (hasInfo && param != null)
            {
                try
                {
                    // The last argument tells the native calculation whether the hit is being
                    // blocked.
                    return HurtUtility.GetFinalAttackInfo(local.Cast<IActor>(), info, param, fightType == (byte)ActorDefine.FightType.Block, m.Native.PauseTime);
                }
                catch (Exception ex) { Log.Debug("[PvP] damage estimate: " + ex.Message); }
            }
            return HitRelay.FromData(in m.Final);
        }

        /// <summary>
        /// Estimated total damage on the victim: the native calculation when this client can re-create the
        /// attack's data, otherwise what arrived as final values.
        /// </summary>
        private static float Estimate(Player local, bool hasInfo, AttackInfo info, GameDef.DamageParamDefine param, byte fightType, in PvpHitMsg m)
        {
            try
            {
                float computed = FinalFor(local, hasInfo, info, param, fightType, m).TotalHurt;
                // Takes the larger of the local and the attacker's figure, so computed 80 against
                // final 95 gives 95.
                return m.HasFinal ? Math.Max(computed, m.Final.TotalHurt) : computed;
            }
            catch { return m.HasFinal ? m.Final.TotalHurt : float.PositiveInfinity; }
        }

        private struct PendingHit
        {
            public PvpHitMsg Msg;
            public float ResolveAt;
        }

        private struct SentHit
        {
            public byte Victim;
            public float At;
            public Vector3 Point, Acd;
            public byte Hurtbox;
        }
    }

}
