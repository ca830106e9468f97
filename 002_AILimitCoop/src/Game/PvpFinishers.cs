using System.Runtime.CompilerServices;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Offers an execution against another player, and starts it when the button is
/// pressed. Three openings: parrying one of their strokes (the riposte), a
/// broken sync (the other player's weak state), and stepping behind them
/// (the backstab).
///
/// The animation plays through PvpFinisherAnimation, and the hit is applied on
/// the victim's client through PvpCombat. This is the deciding: which opening
/// is open, that it was offered, and that the button starts one while it is shown.
/// </summary>
public static partial class PvpFinishers
{
    public static int Offered, Started, Sent, Received, Refused, Struck, Missed, Failures;
    public static int Breaks; // sync-break openings seen from the other player
    public static int Spaced; // times the local player was moved to the finisher's spot

    /// <summary>
    /// Whether backstabs are offered. With it off the opening never appears and
    /// an incoming backstab is refused.
    /// </summary>
    public static bool Backstabs;

    /// <summary>
    /// Seconds from the start of the swing to the hit, sent as StrikeDelay. The sync break uses the
    /// riposte timing too.
    /// </summary>
    public const float RiposteStrike = 1.3f;
    public const float BackstabStrike = 1f;
    /// <summary>
    /// The victim is held for StrikeDelay plus this. For example, a riposte holds for 1.3 + 0.15 =
    /// 1.45 s.
    /// </summary>
    private const float HoldPastStrike = 0.15f;

    /// <summary>
    /// Starts from a random value, so two clients are unlikely to number their finishers the same
    /// way.
    /// </summary>
    private static uint _nextId = (uint)Guid.NewGuid().GetHashCode();

    private static CoopRuntime _rt;
    private static bool _attached;

    // What the local player just parried. Consumed when a finisher is accepted.
    private static byte _parriedPeer = byte.MaxValue;
    private static uint _parriedHit;
    private static float _parriedAt = -100f;

    // Finishers that may be done to the local player, with their windows.
    private static readonly Dictionary<byte, (uint HitId, float At)> _parriedBy = [];

    private struct Offer
    {
        public PvpFinisherKind Kind;
        public byte Peer;
        public nint Group; // the action group the button was taken from
    }

    private static Offer? _offer;
    /// <summary>
    /// Compared by pointer in Unoffer, so only our own handler is ever unregistered from the
    /// button.
    /// </summary>
    private static Il2CppSystem.Action _press; // our R1 handler on that group
    private static float _busyUntil;            // while ours is playing

    public static string Describe() =>
        $"finishers(offered={Offered} started={Started} sent={Sent} received={Received} refused={Refused} struck={Struck} missed={Missed} wakeRefusals={WakeRefusals} breaks={Breaks} spaced={Spaced} hints={Hints} failures={Failures})";

    public static bool Performing => _rt != null && Time.realtimeSinceStartup < _busyUntil;

    private static float _struckAt = -100f;

    // When the local player was last struck by a finisher, and when it got up
    // again (NaN until then). An incoming finisher is refused while
    // PvpFinisherRules still counts the player as protected.
    private static float _upAt = float.NaN;

    /// <summary>
    /// Each true result counts as a wake refusal, so this is only asked on the refusal path.
    /// </summary>
    public static bool Protected(float now)
    {
        var blocked = now < PvpFinisherRules.ProtectedUntil(_struckAt, _upAt);
        if (blocked) WakeRefusals++;
        return blocked;
    }

    /// <summary>Notes when the local player has left the hit states after a finisher.</summary>
    private static void TickProtection(float now)
    {
        // Stops once the getting-up time is known, or after 4.5 s. With _struckAt at -100 it never
        // runs before the first hit.
        if (!float.IsNaN(_upAt) || now - _struckAt > 4.5f) return;
        if (now - _struckAt < 0.3f) return; // the hit itself is still there for a few frames
        var state = GameState.SafeStateName(GameState.LocalPlayer);
        if (state == "PlayerGetHitState" || state == "PlayerBounceOffState") return;
        _upAt = now;
        Log.Info($"[PvP] up from a finisher after {now - _struckAt:0.00} s ({state})");
    }

    /// <summary>
    /// Peer id mapped to the realtime at which that peer's sync break ends.
    /// </summary>
    private static readonly Dictionary<byte, float> _broken = [];
    private static float _weakEndAt = -100f;

    private static bool _weak;

    public static void Attach(CoopRuntime rt)
    {
        _rt = rt;
        // Handlers are subscribed only once. Later calls only replace the runtime.
        if (_attached) return;
        _attached = true;
        rt.Session.OnPvpFinisher += Receive;
        rt.Session.OnPvpBroken += m =>
        {
            // A zero or negative duration means the break is over, so the entry is dropped.
            if (m.Seconds > 0f) _broken[m.VictimPeerId] = Time.realtimeSinceStartup + m.Seconds;
            else _broken.Remove(m.VictimPeerId);
            // Every break is counted, but only the first 40 are logged.
            if (Breaks++ < 40) Log.Info($"[PvP] peer {m.VictimPeerId} sync {(m.Seconds > 0f ? "broken for " + m.Seconds.ToString("0.0") + " s" : "break over")}");
        };
        rt.Session.OnSessionEnded += _ => Clear();
        rt.Session.OnLocalPvpChanged += on => { if (!on) Clear(); };
    }

    public static void Clear()
    {
        Unoffer();
        _parriedPeer = byte.MaxValue;
        _parriedHit = 0;
        _parriedAt = -100f;
        _parriedBy.Clear();
        _strikes.Clear();
        _busyUntil = 0f;
        _struckAt = -100f;
        _upAt = float.NaN;
        _broken.Clear();
        _weak = false;
        _weakEndAt = -100f;
        HideHint();
    }

    /// <summary>The local player just parried a stroke. Called from the counted
    /// hit, which says who made it and which hit it was.</summary>
    public static void NoteParry(byte peer, uint hitId, float now)
    {
        _parriedPeer = peer;
        _parriedHit = hitId;
        _parriedAt = now;
    }

    /// <summary>The local player was parried. The matching incoming finisher is
    /// allowed only while it still is, and only for that same strike.</summary>
    public static void NoteParriedBy(byte peer, uint hitId, float now) => _parriedBy[peer] = (hitId, now);

    /// <summary>
    /// Called every frame. Decides which finisher, if any, is open and offers it.
    /// </summary>
    public static void Tick(float now)
    {
        var rt = _rt;
        if (rt == null) return;
        // Queued strikes and protection run before the PvP check. With PvP off or a level loading,
        // strikes are drained as misses instead of waiting.
        TickStrikes(rt, now);
        TickProtection(now);
        if (!rt.Session.LocalPvp || !rt.GameActive || GameState.IsLoadingLevel)
        {
            Unoffer();
            return;
        }
        TickWeak(rt, now);
        var local = GameState.LocalPlayer;
        if (local == null || now < _busyUntil || GameState.SafeHp(local) <= 0f || rt.Life.IsSpectating || !CanOffer(local, now))
        {
            Unoffer();
            return;
        }
        var open = Pick(rt, local, now, out var ghost);
        if (open == null)
        {
            Unoffer();
            return;
        }
        OfferOn(local, open.Value, ghost.Peer.Id);
    }

    /// <summary>
    /// The local player is in a state where a button makes sense: standing and
    /// free, or in the instant after parrying another player's stroke.
    /// </summary>
    private static bool CanOffer(Player local, float now)
    {
        var state = GameState.SafeStateName(local);
        // Free movement always allows an offer. An attack state allows one only mid-parry, inside
        // the riposte window.
        if (state == "PlayerMoveState") return true;
        if (state != "PlayerAttackState" || _parriedPeer == byte.MaxValue
            || !PvpFinisherRules.RiposteOpen(now - _parriedAt))
            return false;
        try
        {
            return local.CurrentActionGroup?.GetCurrentActionTypeInst().ToString() == "P_Magic_DefenseParry";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Announces this player's weak state (a drained sync) so the other client
    /// offers the break. Cleared when the state ends.
    /// </summary>
    private static void TickWeak(CoopRuntime rt, float now)
    {
        var weak = GameState.SafeStateName(GameState.LocalPlayer) == "PlayerWeakState";
        // Sends only on a change. Entering the weak state announces 4.6 s, and leaving it sends 0
        // so the other client drops the opening.
        if (weak == _weak) return;
        _weak = weak;
        // Refusal keeps accepting a sync-break finisher for 0.6 s after this, for messages sent
        // just before the state ended.
        if (!weak) _weakEndAt = now;
        try
        {
            rt.Session.SendPvpBroken(GameState.CurrentLevelId, weak ? WeakSeconds : 0f);
        }
        catch (Exception ex)
        {
            Failures++;
            Log.Debug("[PvP] sending a sync break: " + ex.Message);
        }
        Log.Info(weak ? "[PvP] this player's sync broke (weak state)" : "[PvP] this player's weak state ended");
    }

    /// <summary>
    /// Priority is riposte, then a sync break, then a backstab. Within a kind, the first match in
    /// iteration order wins.
    /// </summary>
    private static PvpFinisherKind? Pick(CoopRuntime rt, Player local, float now, out RemotePlayer ghost)
    {
        ghost = null;
        var at = GameState.SafePosition(local);
        var yaw = YawOf(GameState.SafeRoot(local));

        if (_parriedPeer != byte.MaxValue && PvpFinisherRules.RiposteOpen(now - _parriedAt))
        {
            var g = Fightable(rt, _parriedPeer);
            if (g != null && Reach(PvpFinisherKind.Riposte, at, yaw, g))
            {
                ghost = g;
                return PvpFinisherKind.Riposte;
            }
        }

        foreach (var kv in _broken)
        {
            // The value stored is an end time, so this is the time left.
            if (!PvpFinisherRules.BrokenOpen(kv.Value - now)) continue;
            var g = Fightable(rt, kv.Key);
            if (g != null && Reach(PvpFinisherKind.SyncBreak, at, yaw, g))
            {
                ghost = g;
                return PvpFinisherKind.SyncBreak;
            }
        }

        if (!Backstabs) return null;
        foreach (var g in rt.Ghosts.All)
            if (g?.Peer != null && Fightable(rt, g.Peer.Id) != null && Reach(PvpFinisherKind.Backstab, at, yaw, g))
            {
                ghost = g;
                return PvpFinisherKind.Backstab;
            }
        return null;
    }

    private static bool Reach(PvpFinisherKind kind, Vector3 at, float yaw, RemotePlayer g)
    {
        var t = g.Tf.position;
        // Offers need a strict reach (no miss allowance). The victim's check in Refusal allows a
        // miss.
        return PvpFinisherRules.InReach(kind, at.x, at.y, at.z, yaw, t.x, t.y, t.z, YawOf(g.Tf), false);
    }

    private static RemotePlayer Fightable(CoopRuntime rt, byte peer)
    {
        var g = rt.Ghosts.Get(peer);
        if (g?.PlayerComp == null || g.Tf == null || !g.IsVisible || g.IsDead || g.Peer == null) return null;
        return rt.Session.CanFight(g.Peer, GameState.CurrentLevelId) ? g : null;
    }

    /// <summary>Heading of a transform, with Y flat. atan2 because this is an angle, not a direction.</summary>
    internal static float YawOf(Transform t)
    {
        if (t == null) return 0f;
        try
        {
            var f = t.forward;
            return MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        }
        catch
        {
            return 0f;
        }
    }

    // ---- the button ----------------------------------------------------

    private static void Unoffer()
    {
        if (_offer == null) return;
        _offer = null;
        try
        {
            var g = GameState.LocalPlayer?.CurrentActionGroup;
            // The button is released only if it still holds our handler, so a handler set by the
            // game is left alone.
            if (g?.R1Action != null && _press != null && g.R1Action.Pointer == _press.Pointer)
                g.UnRegisterInputSpecialAction(GameDef.InputSettingType.RightButton);
        }
        catch
        {
        }
    }

    /// <summary>Dev command: act on the open opening now, as the aiming button would.</summary>
    public static string DevPress()
    {
        if (_offer == null) return "nothing offered";
        Press();
        return "pressed";
    }

    /// <summary>Dev command: mark one of the other player's syncs as broken.</summary>
    public static void DevBroken(byte peer, float seconds) =>
        _broken[peer] = Time.realtimeSinceStartup + seconds;

    private static IEnumerable<string> BrokenList(float now)
    {
        foreach (var kv in _broken) yield return $"{kv.Key}:{kv.Value - now:0.0}s";
    }

    /// <summary>Dev command: what the eligibility tick can see right now.</summary>
    public static string DevState()
    {
        var now = Time.realtimeSinceStartup;
        return $"offer={(_offer.HasValue ? _offer.Value.Kind + "@" + _offer.Value.Peer : "none")} parried={(_parriedPeer == byte.MaxValue ? "-" : _parriedPeer + " " + (now - _parriedAt).ToString("0.00") + "s ago")} " +
               $"parriedBy={_parriedBy.Count} strikes={_strikes.Count} busy={Math.Max(0f, _busyUntil - now):0.00}s " +
               $"state={GameState.SafeStateName(GameState.LocalPlayer)} " +
               $"backstabs={(Backstabs ? "on" : "off")} broken=[{string.Join(",", BrokenList(now))}] weak={_weak} hint={_hintShown}";
    }

    private static void Press()
    {
        // The offer is taken and the button released first. The offer is then gone even if Perform
        // returns early or throws.
        var o = _offer;
        Unoffer();
        var rt = _rt;
        if (o == null || rt == null) return;
        try
        {
            Perform(rt, o.Value.Kind, o.Value.Peer);
        }
        catch (Exception ex)
        {
            Failures++;
            Log.Warn("[PvP] starting a finisher failed: " + ex.Message);
        }
    }

    private static void Perform(CoopRuntime rt, PvpFinisherKind kind, byte peer)
    {
        var now = Time.realtimeSinceStartup;
        var local = GameState.LocalPlayer;
        // Everything is checked again, because the target, reach or opening may have changed since
        // the offer was made.
        var ghost = Fightable(rt, peer);
        if (local == null || ghost == null) return;
        var at = GameState.SafePosition(local);
        if (!Reach(kind, at, YawOf(GameState.SafeRoot(local)), ghost)) return;
        if (kind == PvpFinisherKind.Riposte && (_parriedPeer != peer || !PvpFinisherRules.RiposteOpen(now - _parriedAt))) return;
        if (kind == PvpFinisherKind.SyncBreak && (!_broken.TryGetValue(peer, out var until) || !PvpFinisherRules.BrokenOpen(until - now))) return;

        // Real damage is computed here, at the start, so a weapon or trait
        // change during the animation does not change the hit that was shown.
        var damage = FinisherDamage(local, ghost);
        var tp = ghost.Tf.position;
        // Heading from the attacker toward the victim. A victim straight along +X gives 90°.
        var yaw = MathF.Atan2(tp.x - at.x, tp.z - at.z) * Mathf.Rad2Deg;
        // If the animation did not start, nothing is sent.
        if (!PvpFinisherAnimation.PlayOwn(local, kind, at, yaw)) { Failures++; return; }

        Started++;
        _busyUntil = now + PvpFinisherAnimation.OwnDuration;
        // Zero is skipped on wrap-around, so no finisher carries id 0.
        if (++_nextId == 0) _nextId++;
        var msg = new PvpFinisherMsg
        {
            FinisherId = _nextId,
            LevelId = GameState.CurrentLevelId,
            Kind = kind,
            ParriedHitId = kind == PvpFinisherKind.Riposte ? _parriedHit : 0u,
            Damage = Math.Max(0, damage),
            StrikeDelay = kind == PvpFinisherKind.Backstab ? BackstabStrike : RiposteStrike,
            PX = at.x, PY = at.y, PZ = at.z, Yaw = yaw,
        };
        // The opening is used up, so the same parry or break cannot start a second finisher.
        if (kind == PvpFinisherKind.Riposte) { _parriedPeer = byte.MaxValue; _parriedHit = 0; }
        if (kind == PvpFinisherKind.SyncBreak) _broken.Remove(peer);
        rt.Session.SendPvpFinisher(ghost.Peer, msg);
        Sent++;
        Log.Info($"[PvP] {kind} on peer {peer}: native damage {damage}");
    }

    /// <summary>The game's own damage for an execution by this weapon, rolled on this client.</summary>
    private static int FinisherDamage(Player local, RemotePlayer ghost)
    {
        try
        {
            var att = local.Cast<IActor>();
            var v = ghost.PlayerComp.Cast<IActor>();
            HurtUtility.GetDeductHpValueByExecutedWeapon(att, v, GameDef.DamageSourceType.ExecutedWeapon);
            return HurtUtility.GetDeductHpValueByExecutedWeapon(att, v, GameDef.DamageSourceType.SpecialWeaponExecuted);
        }
        catch (Exception ex)
        {
            Failures++;
            Log.Warn("[PvP] finisher damage: " + ex.Message);
            return 0;
        }
    }

    /// <summary>An incoming finisher: checked, then queued for its strike.</summary>
    private static void Receive(PvpFinisherMsg m)
    {
        var rt = _rt;
        if (rt == null) return;
        Received++;
        var now = Time.realtimeSinceStartup;
        // First check, on receipt. It is asked again at the strike with strikeTime set.
        var why = Refusal(rt, m, now, out var local, out var ghost, false);
        if (why != null) { Refused++; Log.Info($"[PvP] {m.Kind} from peer {m.AttackerPeerId} refused: {why}"); return; }

        // Removing the parry means the same parry cannot be answered twice.
        if (m.Kind == PvpFinisherKind.Riposte) _parriedBy.Remove(m.AttackerPeerId);

        // The player is moved to the spot the swing is aimed at. The backstab
        // is struck where the attacker stepped, so it does not move the player.
        if (m.Kind != PvpFinisherKind.Backstab) StandForFinisher(local, m);

        // Queued until its moment in the swing (StrikeDelay from the start).
        if (_strikes.Count >= 8) _strikes.RemoveAt(0);
        _strikes.Add(new PendingStrike { Msg = m, At = now + m.StrikeDelay, Until = now + m.StrikeDelay + 6f });

        // Standing still for the attacker's animation, until just past the strike.
        try
        {
            PvpCombat.HoldForFinisher(local, ghost, m.StrikeDelay + HoldPastStrike);
        }
        catch (Exception ex)
        {
            Failures++;
            Log.Debug("[PvP] holding for a finisher: " + ex.Message);
        }
        Log.Info($"[PvP] {m.Kind} from peer {m.AttackerPeerId} accepted; strike in {m.StrikeDelay:0.##} s");
    }

    /// <summary>
    /// Moves the player to the spot the swing was aimed at, so the strike lands
    /// on its target rather than on wherever the pair had drifted to.
    /// </summary>
    private static void StandForFinisher(Player local, PvpFinisherMsg m)
    {
        try
        {
            var at = GameState.SafePosition(local);
            var spot = PvpFinisherRules.SpacingSpot(m.PX, m.PZ, at.x, at.z);
            if (spot == null) return; // already standing where the strike is aimed
            var dest = new Vector3(spot.Value.Item1, at.y, spot.Value.Item2);
            // Under 0.1 m away (0.01 squared), the move is skipped.
            if ((dest - at).sqrMagnitude < 0.01f) return;

            // Never move through a wall to a good spot.
            if (PathBlocked(local, at + Vector3.up * 0.9f, dest + Vector3.up * 0.9f)) return;

            var fwd = Il2CppUtil.Yaw(spot.Value.Item3) * Vector3.forward;
            local.SetPosition(dest, true, new Il2CppSystem.Nullable<Vector3> { value = fwd, hasValue = true }, true);
            Spaced++;
        }
        catch (Exception ex)
        {
            Failures++;
            Log.Debug("[PvP] standing for a finisher: " + ex.Message);
        }
    }

    /// <summary>
    /// Whether geometry sits between the two points. A hit on the way means
    /// the spot is not one to move to.
    /// </summary>
    private static bool PathBlocked(Player local, Vector3 from, Vector3 to)
    {
        var d = to - from;
        var len = d.magnitude;
        if (len < 0.05f) return false;
        // Level geometry only: the player itself, monsters and players are skipped.
        var hits = Physics.RaycastAll(from, d / len, len + 0.3f, -5, QueryTriggerInteraction.Ignore);
        if (hits == null) return false;
        Transform self = null;
        try { self = local.transform; } catch { }
        for (var i = 0; i < hits.Length; i++)
        {
            var c = hits[i].collider;
            if (c == null) continue;
            // The player's own colliders never block its own move.
            if (self != null && c.transform.IsChildOf(self)) continue;
            if (c.GetComponentInParent<Monster>() != null) continue;
            if (c.GetComponentInParent<Player>() != null) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The native execution banner, moved onto the offered player. Called after
    /// Global.AfterExcuteHint.
    /// </summary>
    internal static void AfterExcuteHint(Global global)
    {
        try
        {
            var o = _offer;
            var rt = _rt;
            var ghost = o != null && rt != null ? rt.Ghosts.Get(o.Value.Peer) : null;
            // With no offer, no visible target or no active banner, the banner is hidden.
            if (ghost?.Tf == null || global == null || !global.ExcuteHintActive)
            {
                HideHint(global);
                return;
            }

            var t = global._ExcuteHint;
            var cam = PvpLock.GameCamera();
            if (!Il2CppUtil.Alive(t) || cam == null) return;

            var lp = PvpLock.LockPointOf(ghost);
            // Without a lock point, 1.2 m above the target's feet is used.
            var world = lp != null ? lp.transform.position : ghost.Tf.position + Vector3.up * 1.2f;
            var screen = cam.WorldToScreenPoint(world);
            // A depth of 0.1 or less is behind or at the camera, so there is nothing to place.
            if (screen.z <= 0.1f) { HideHint(global); return; }

            t.position = screen;
            if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
            global._IsExcuteHintShow = true;
            // Counts each time the banner appears, not each frame it is shown.
            if (!_hintShown) { _hintShown = true; Hints++; }
        }
        catch (Exception ex)
        {
            Failures++;
            Log.Debug("[PvP] execution prompt: " + ex.Message);
        }
    }

    public static int Hints;
    private static bool _hintShown;

    private static void HideHint(Global @global = null)
    {
        // Does nothing unless we showed the banner, so the game's own execution banner is left
        // alone.
        if (!_hintShown) return;
        _hintShown = false;
        try
        {
            // When called from Clear there is no Global to hand, so the singleton is used.
            @global ??= ProcedureMonoSingleton<Global>.Instance;
            var t = @global?._ExcuteHint;
            if (Il2CppUtil.Alive(t)) t.gameObject.SetActive(false);
            if (@global != null) @global._IsExcuteHintShow = false;
        }
        catch
        {
        }
    }

    private static void TickStrikes(CoopRuntime rt, float now)
    {
        for (var i = 0; i < _strikes.Count; i++)
        {
            var s = _strikes[i];
            if (now < s.At) continue;
            // The strike leaves the queue before it is checked. A refused or failing strike is
            // never retried. The i-- keeps the loop on the next entry.
            _strikes.RemoveAt(i--);
            var why = Refusal(rt, s.Msg, now, out var local, out var ghost, true);
            if (why != null) { Missed++; Log.Info($"[PvP] {s.Msg.Kind} from peer {s.Msg.AttackerPeerId} missed: {why}"); continue; }
            try
            {
                var ef = rt.Session.PvpDamage.Weapons;
                // The attacker's rolled damage is scaled by the session's weapon factor.
                var dmg = PvpFinisherRules.Damage(s.Msg.Damage, ef);
                var before = GameState.SafeHp(local);
                PvpCombat.ApplyFinisher(s.Msg, local, ghost, dmg);
                Struck++;
                // A new protection window starts. The getting-up time is reset so TickProtection
                // watches for it.
                _struckAt = now;
                _upAt = float.NaN;
                Log.Info($"[PvP] {s.Msg.Kind} from peer {s.Msg.AttackerPeerId} landed: hp {before:F0}->{GameState.SafeHp(local):F0} " +
                         $"(native {s.Msg.Damage:F0} x{ef:0.##})");
            }
            catch (Exception ex)
            {
                Failures++;
                Log.Warn("[PvP] applying a finisher failed: " + ex.Message);
            }
        }
    }

    private struct PendingStrike { public PvpFinisherMsg Msg; public float At, Until; }

    private static readonly List<PendingStrike> _strikes = [];

    public static int WakeRefusals;

    private const float WeakSeconds = 4.6f;

    /// <summary>
    /// The conditions, asked on receipt and again at the moment of the strike.
    /// The reason for a refusal is returned for the log.
    /// </summary>
    private static string Refusal(CoopRuntime rt, PvpFinisherMsg m, float now, out Player local, out RemotePlayer ghost, bool strikeTime)
    {
        local = null;
        ghost = null;
        if (!rt.Session.IsConnected || !rt.GameActive || GameState.IsLoadingLevel) return "not in the game";
        if (m.VictimPeerId != rt.Session.LocalPeerId || m.LevelId != GameState.CurrentLevelId) return "another area";
        if (rt.Life.IsSpectating || !rt.Session.CanFight(rt.Session.GetPeer(m.AttackerPeerId), GameState.CurrentLevelId)) return "PvP not on for both";
        local = GameState.LocalPlayer;
        if (local == null || GameState.SafeHp(local) <= 0f) return "player down";
        ghost = rt.Ghosts.Get(m.AttackerPeerId);
        if (ghost?.PlayerComp == null || !ghost.IsVisible) return "attacker not shown here";
        // Protection, backstab, weak-state and parry checks apply only on receipt. The strike only
        // checks what can change during the swing.
        if (!strikeTime && Protected(now)) return "still getting up from the last finisher";
        if (!strikeTime && m.Kind == PvpFinisherKind.Backstab && !Backstabs) return "backstabs are off";
        if (!strikeTime && m.Kind == PvpFinisherKind.SyncBreak && !_weak && now - _weakEndAt > 0.6f) return "sync not broken";
        if (!strikeTime && m.Kind == PvpFinisherKind.Riposte)
        {
            if (!_parriedBy.TryGetValue(m.AttackerPeerId, out var p) || p.HitId != m.ParriedHitId)
                return "no parry by that player";
            // This victim-side window is separate from the attacker's RiposteOpen window.
            if (!PvpFinisherRules.VictimAcceptsRiposte(now - p.At)) return "the parry was too long ago";
        }
        if (strikeTime)
        {
            try
            {
                // Invincibility is checked only at the strike. Failures reading it are ignored,
                // and the strike goes ahead.
                if (local.IsInvincible() || local.IsRealInvincible()) return "invincible (dodging, resting or in a cutscene)";
            }
            catch
            {
            }
        }
        var at = GameState.SafePosition(local);
        // At the strike every kind uses the riposte reach with the miss allowance. The attacker's
        // position is the one sent at the start.
        if (!PvpFinisherRules.InReach(strikeTime ? PvpFinisherKind.Riposte : m.Kind,
                m.PX, m.PY, m.PZ, m.Yaw, at.x, at.y, at.z, YawOf(GameState.SafeRoot(local)), true))
            return strikeTime ? "out of reach at the strike" : "out of reach";
        return null;
    }
}
