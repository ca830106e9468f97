/*
 * Builds a per-frame record of whether the local player's shield and parry would succeed against
 * each candidate remote monster, and answers later hit decisions from it. On each call, Record
 * stores the shield stage for the frame. While the player is guarding, it picks candidates in
 * order: pending attackers, then duelists, then the nearest live controlled replicas within range,
 * with the nearby pass stopping at eight in total. It asks the native CheckShield and CheckParry
 * on the local hurtboxes. EvaluateAt answers from that record, falls back to EvaluateLive when
 * only the attacker is absent, and feeds the counters in Diagnostics.
 */
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Records the local player's native defense state per frame: shield and parry checks against
/// pending, dueling and nearby remote attackers. It contains no hit detection and no damage formula.
/// </summary>
public sealed class DefenseWatch {
    public readonly DefenseTimeline Timeline = new();
    public const float CandidateRange = 25f;
    /// <summary>
    /// _nearby holds squared distances and is reused each frame. _added removes duplicates across
    /// all three candidate sources within one frame.
    /// </summary>
    private readonly List<(float Distance, RemoteMonster Replica)> _nearby = new();
    private readonly HashSet<int> _added = new();
    /// <summary>
    /// Built lazily by ParryParam. Once a build has failed, _paramFailed stays set and parry checks
    /// are skipped from then on.
    /// </summary>
    private GameDef.DamageParamDefine? _param;
    private bool _paramFailed;
    public int BulletParryFromRecord;
    public int LiveEvaluations, RecordedDecisions, NoGuardDecisions, HistoryMissing;
    public int StageOnlyDecisions, ParamUnavailable, CheckErrors;

    public void Clear() => Timeline.Clear();

    public void Record(
        int frame, float now, MonsterSyncClient? replicas, IReadOnlyList<int>? pendingAttackers,
        IReadOnlyList<(int Instance, IActor Actor)>? duelists = null) {
        var player = GameState.LocalPlayer;
        byte stage = Stage(player);
        // The frame is opened with its stage before any early return, so even a non-guarding frame
        // records its stage.
        Timeline.BeginFrame(frame, now, stage);
        if (!DefensePolicy.Guarding(stage) || replicas == null) return;
        var hurtboxes = HitRelay.LocalHurtboxes(player);
        if (hurtboxes.Length == 0) return;
        // An instance already added from an earlier source is skipped, so a pending attacker that
        // is also a duelist is checked only once.
        _added.Clear();
        if (pendingAttackers != null)
            foreach (var instance in pendingAttackers)
                if (_added.Add(instance)) AddCandidate(replicas.GetControlled(instance), stage, hurtboxes);
        if (duelists != null)
            foreach (var duelist in duelists)
                if (_added.Add(duelist.Instance)) AddCandidate(duelist.Instance, duelist.Actor, stage, hurtboxes);
        _nearby.Clear();
        var localPosition = GameState.SafePosition(player);
        foreach (var replica in replicas.Controlled) {
            if (_added.Contains(replica.InstanceId) || !Util.Il2CppUtil.Alive(replica.Monster) ||
                replica.IsDeadOnHost) continue;
            // Squared distances are compared against the squared range, 25 × 25 = 625, which
            // avoids a square root per replica.
            var distance = (GameState.SafePosition(replica.Monster) - localPosition).sqrMagnitude;
            if (distance <= CandidateRange * CandidateRange)
                _nearby.Add((distance, replica));
        }
        _nearby.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        foreach (var item in _nearby) {
            // The cap of eight counts every candidate already added. For example, 3 pending
            // attackers and 1 duelist leave room for at most 4 nearby replicas, and 8 or more
            // pending attackers leave no room.
            if (_added.Count >= 8) break;
            if (_added.Add(item.Replica.InstanceId)) AddCandidate(item.Replica, stage, hurtboxes);
        }
    }

    /// <summary>
    /// A replica whose monster cannot be cast to IActor is skipped.
    /// </summary>
    private void AddCandidate(RemoteMonster? replica, byte stage, BaseGetHit[] hurtboxes) {
        if (replica == null || !Util.Il2CppUtil.Alive(replica.Monster)) return;
        IActor attacker;
        try { attacker = replica.Monster.Cast<IActor>(); }
        catch (System.Exception e) {
            // The post-increment logs only the first three errors, but CheckErrors keeps counting
            // every one of them.
            if (CheckErrors++ < 3) Log.Debug($"[Hit] defence record: {e.Message}");
            return;
        }
        AddCandidate(replica.InstanceId, attacker, stage, hurtboxes);
    }

    private void AddCandidate(int id, IActor? attacker, byte stage, BaseGetHit[] hurtboxes) {
        if (attacker == null) return;
        try {
            // During recording, the shield is checked only against the first hurtbox.
            bool shield = DefensePolicy.ShieldStage(stage) && hurtboxes[0].CheckShield(attacker);
            // byte.MaxValue is the sentinel for a parry that no hurtbox accepted.
            byte parry = byte.MaxValue;
            if (DefensePolicy.ParryStage(stage)) {
                var param = ParryParam();
                if (param != null)
                    parry = ParryHurtbox(hurtboxes, null, attacker, param,
                        new Il2CppSystem.Nullable<UnityEngine.Vector3>());
            }
            Timeline.AddCandidate(id, shield, parry);
        } catch (System.Exception e) {
            if (CheckErrors++ < 3) Log.Debug($"[Hit] defence record: {e.Message}");
        }
    }

    /// <summary>Use the struck local hurtbox first, then every other active hurtbox.</summary>
    private static byte ParryHurtbox(
        BaseGetHit[] hurtboxes, BaseGetHit? struck, IActor attacker,
        GameDef.DamageParamDefine param, Il2CppSystem.Nullable<UnityEngine.Vector3> dir) {
        // The index is bounded below 255 so that a returned index can never equal the
        // byte.MaxValue sentinel.
        int preferred = -1;
        for (int i = 0; i < hurtboxes.Length && i < byte.MaxValue; i++)
            if (struck != null && hurtboxes[i].Pointer == struck.Pointer) preferred = i;
        if (preferred >= 0 && Struckable(hurtboxes[preferred])
            && hurtboxes[preferred].CheckParry(attacker, param, dir))
            return (byte)preferred;
        // The second pass skips the preferred hurtbox, which has already been tried.
        for (int i = 0; i < hurtboxes.Length && i < byte.MaxValue; i++)
            if (i != preferred && Struckable(hurtboxes[i])
                && hurtboxes[i].CheckParry(attacker, param, dir))
                return (byte)i;
        return byte.MaxValue;
    }

    /// <summary>
    /// Any exception while reading the object counts as not struckable.
    /// </summary>
    private static bool Struckable(BaseGetHit? hurtbox) {
        try { return Util.Il2CppUtil.Alive(hurtbox) && hurtbox!.gameObject.activeInHierarchy; }
        catch { return false; }
    }

    /// <summary>
    /// A null player, zero or negative HP, or any exception all give stage 0.
    /// </summary>
    public static byte Stage(Player? player) {
        try {
            return player != null && GameState.SafeHp(player) > 0f
                ? (byte)player.GetShieldStage() : (byte)0;
        } catch { return 0; }
    }

    public DefenseChecks EvaluateLive(
        BaseGetHit? hurtbox, IActor? attacker, in AttackDefense attack, AttackPath path,
        Vector3 parryDir) {
        // The default result means that nothing succeeded.
        var checks = new DefenseChecks { ParryHurtbox = byte.MaxValue };
        if (hurtbox == null || attacker == null) return checks;
        LiveEvaluations++;
        var player = GameState.LocalPlayer;
        byte stage = Stage(player);
        try {
            if (DefensePolicy.ParryStage(stage) && attack.Parryable) {
                var param = ParryParam();
                // Only bullet hits pass a parry direction. Other paths leave the direction empty
                // for the native check.
                var dir = path == AttackPath.BulletFactory
                    ? new Il2CppSystem.Nullable<UnityEngine.Vector3>(parryDir)
                    : new Il2CppSystem.Nullable<UnityEngine.Vector3>();
                if (param != null)
                    checks.ParryHurtbox = ParryHurtbox(
                        HitRelay.LocalHurtboxes(player), hurtbox, attacker, param, dir);
                // The parry holds only if some hurtbox accepted it. A failed check is logged only
                // when the parameter exists.
                checks.Parry = checks.ParryHurtbox != byte.MaxValue;
                if (param != null && !checks.Parry)
                    ExplainParryRefusal(hurtbox, attacker, param, dir, path, parryDir);
            }
            if (DefensePolicy.ShieldStage(stage) && !attack.SkipsShield) {
                checks.Shield = hurtbox.CheckShield(attacker);
                // Bounce is checked only once the shield has succeeded.
                if (checks.Shield) checks.Bounce = hurtbox.CheckBounceOff(attack.ParryCheckLevel);
            }
        } catch (System.Exception e) {
            if (CheckErrors++ < 3) Log.Debug($"[Hit] defence evaluation: {e.Message}");
            // A fresh all-failed result is returned, so checks that were partly filled before the
            // exception are dropped.
            return new DefenseChecks { ParryHurtbox = byte.MaxValue };
        }
        return checks;
    }

    public DefenseChecks EvaluateAt(
        int frame, int instanceId, BaseGetHit? hurtbox, IActor? attacker, in AttackDefense attack,
        AttackPath path, Vector3 parryDir, out DefenseTimeline.Lookup lookup) {
        // The timeline returns the kind of lookup, plus the checks and stage recorded for that
        // frame and instance.
        lookup = Timeline.Get(frame, instanceId, out var recorded, out var stage);
        switch (lookup) {
            case DefenseTimeline.Lookup.NoGuard:
                NoGuardDecisions++;
                return new DefenseChecks { ParryHurtbox = byte.MaxValue };
            case DefenseTimeline.Lookup.Recorded: {
                RecordedDecisions++;
                // The recorded checks are narrowed by this attack: a non-parryable attack loses
                // the parry, and a shield-skipping attack loses the shield. Bounce is recomputed
                // against the current hurtbox.
                if (!attack.Parryable) { recorded.Parry = false; recorded.ParryHurtbox = byte.MaxValue; }
                if (recorded.Parry && path == AttackPath.BulletFactory) BulletParryFromRecord++;
                if (attack.SkipsShield) recorded.Shield = false;
                try {
                    recorded.Bounce = recorded.Shield && hurtbox != null
                        && hurtbox.CheckBounceOff(attack.ParryCheckLevel);
                } catch { recorded.Bounce = false; }
                return recorded;
            }
            case DefenseTimeline.Lookup.AttackerMissing: {
                StageOnlyDecisions++;
                // Only the stage is known for the frame. The live checks are masked by the
                // recorded stage, so a guard that has a stage now but had none on that frame does
                // not count.
                var live = EvaluateLive(hurtbox, attacker, attack, path, parryDir);
                if (!DefensePolicy.ParryStage(stage)) { live.Parry = false; live.ParryHurtbox = byte.MaxValue; }
                if (!DefensePolicy.ShieldStage(stage)) { live.Shield = false; live.Bounce = false; }
                return live;
            }
            default:
                // The frame is not in the history, so nothing succeeds.
                HistoryMissing++;
                return new DefenseChecks { ParryHurtbox = byte.MaxValue };
        }
    }

    private int _refusalLogs;
    public int ParryRefusals;

    private void ExplainParryRefusal(
        BaseGetHit hurtbox, IActor attacker, GameDef.DamageParamDefine param,
        Il2CppSystem.Nullable<UnityEngine.Vector3> dir, AttackPath path, Vector3 parryDir) {
        ParryRefusals++;
        // After 40 logged refusals, logging stops unless every resolution is logged. ParryRefusals
        // still counts each refusal.
        if (_refusalLogs >= 40 && !HitRelay.LogEveryResolution) return;
        _refusalLogs++;
        try {
            var player = GameState.LocalPlayer;
            var hurtboxes = HitRelay.LocalHurtboxes(player);
            var sb = new System.Text.StringBuilder("[Hit] parry refused in Parry stage: struck=");
            int struck = -1;
            // struck stays -1 when the hurtbox is not among the local hurtboxes.
            for (int i = 0; i < hurtboxes.Length; i++)
                if (hurtboxes[i].Pointer == hurtbox.Pointer) struck = i;
            sb.Append(struck).Append(" hurtboxes=[");
            // At most 12 hurtboxes are listed. Each shows its name and tag, whether it is
            // inactive, and whether CheckParry accepts it now.
            for (int i = 0; i < hurtboxes.Length && i < 12; i++) {
                var h = hurtboxes[i];
                string tag = "?";
                bool active = false, accepted = false;
                try { tag = h.gameObject.tag; active = h.gameObject.activeInHierarchy; } catch { }
                try { accepted = h.CheckParry(attacker, param, dir); } catch { }
                sb.Append(i == 0 ? "" : " ").Append(i).Append(':')
                  .Append(h.gameObject.name).Append('/').Append(tag)
                  .Append(active ? "" : "(inactive)").Append(accepted ? "=parry" : "");
            }
            sb.Append(']');
            var root = GameState.SafeRoot(player);
            var monster = attacker.TryCast<Monster>();
            if (root != null && monster != null) {
                // The incoming direction is flattened onto the ground plane before it is compared
                // with the root's forward vector. An attacker straight ahead gives 0 degrees, and
                // one directly behind gives 180.
                var incoming = path == AttackPath.BulletFactory
                    ? -parryDir
                    : GameState.SafePosition(monster) - root.position;
                incoming.y = 0f;
                var forward = root.forward; forward.y = 0f;
                sb.Append(" facingAngle=").Append(Vector3.Angle(forward, incoming).ToString("F1"));
            }
            sb.Append(" path=").Append(path);
            // Keep the measurement but do not make ordinary normal gameplay into a warning.
            if (HitRelay.LogEveryResolution || _refusalLogs <= 10)
                Log.Info(sb.ToString());
            else Log.Debug(sb.ToString());
        } catch (System.Exception e) {
            Log.Debug($"[Hit] parry refusal diagnostics: {e.Message}");
        }
    }

    /// <summary>
    /// A reusable damage parameter that only enables parrying, used for the native parry checks.
    /// </summary>
    private GameDef.DamageParamDefine? ParryParam() {
        // After one failed build, null is returned permanently.
        if (_paramFailed) return null;
        try {
            // A new parameter is built when none exists yet or its native pointer is zero.
            // CanParry is set again on every call.
            if (_param == null || _param.Pointer == System.IntPtr.Zero)
                _param = new GameDef.DamageParamDefine();
            _param.CanParry = true;
            return _param;
        } catch (System.Exception e) {
            _paramFailed = true;
            ParamUnavailable++;
            Log.Warn($"[Hit] cannot build defence parameters for parry checks; parries against remote enemies are unavailable: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Joins the timeline diagnostics and all the decision counters into one line.
    /// </summary>
    public string Diagnostics =>
        $"{Timeline.Diagnostics} live={LiveEvaluations} recorded={RecordedDecisions} " +
        $"noGuard={NoGuardDecisions} stageOnly={StageOnlyDecisions} historyMissing={HistoryMissing} " +
        $"bulletParryFromRecord={BulletParryFromRecord} paramUnavailable={ParamUnavailable} " +
        $"parryRefusals={ParryRefusals} errors={CheckErrors}";
}
