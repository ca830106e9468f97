/*
 * Stores the local player's guard stage each frame in a DefenseTimeline. While guarding, it also
 * stores, for each attacker it can find, whether the game's shield and parry checks would accept
 * that attacker, so a hit that arrives later can be judged against the frame it was aimed at.
 * Record fills the timeline once per frame, and EvaluateAt reads it back for a given frame and
 * attacker. When only the stage of that frame is known, EvaluateAt falls back to EvaluateLive.
 * Both paths call CheckShield and CheckParry on the local hurtboxes, and one reused
 * DamageParamDefine serves every parry check.
 */
using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using GameDef;

namespace AILimitCoop.Game;

/// <summary>
/// Records, per frame, the local player's guard stage and, per attacker
/// candidate, whether a shield or parry would succeed, so hits against the
/// local player can be resolved against the guard state of that frame.
/// </summary>
public sealed class DefenseWatch
{
    /// <summary>
    /// Written by Record and read by EvaluateAt; Clear empties it.
    /// </summary>
    public readonly DefenseTimeline Timeline = new();

    /// <summary>Range within which nearby replicas are recorded as
    /// candidates besides the pending attackers.</summary>
    public const float CandidateRange = 25f;

    /// <summary>
    /// Counts parries taken from the timeline record on the bullet path rather than evaluated live.
    /// </summary>
    public int BulletParryFromRecord;

    // Diagnostics deliberately keep these reasons separate. A timeline miss
    // before a complete history has been received is not a proven stage hit.
    public int LiveEvaluations;
    public int RecordedDecisions;
    public int NoGuardDecisions;
    /// <summary>
    /// HistoryMissing counts lookups that reach the default branch of EvaluateAt;
    /// StageOnlyDecisions counts frames that kept a stage but had no entry for the attacker.
    /// </summary>
    public int HistoryMissing;
    public int StageOnlyDecisions;
    public int ParamUnavailable;
    public int CheckErrors;
    /// <summary>Parries attempted in the parry stage against a parryable
    /// attack that no hurtbox accepted.</summary>
    public int ParryRefusals;
    /// <summary>
    /// Refusal lines written so far; past 40, refusals are only counted unless every resolution is
    /// logged.
    /// </summary>
    private int _refusalLogs;
    /// <summary>
    /// Reused on every Record call to sort nearby replicas by squared distance without allocating a
    /// list per frame.
    /// </summary>
    private readonly System.Collections.Generic.List<(float, RemoteMonster)> _nearby = new();
    /// <summary>
    /// Ids recorded this frame, shared by all three candidate sources, so an attacker listed twice
    /// gets one entry; its size also caps the nearby pass.
    /// </summary>
    private readonly HashSet<int> _added = new();
    private GameDef.DamageParamDefine? _param;

    public void Clear() => Timeline.Clear();

    public void Record(int frame, float now, MonsterSyncClient? replicas,
        IReadOnlyList<int> pendingAttackers,
        IReadOnlyList<(int Id, IActor Actor)>? duelists = null)
    {
        var player = GameState.LocalPlayer;
        var stage = Stage(player);
        bool alive = false;
        UnityEngine.Vector3 position = default;
        // Any exception while reading hp or position marks the frame not alive, with the position
        // left at zero.
        try
        {
            alive = player != null && GameState.SafeHp(player) > 0f &&
                    GameState.TryPosition(player, out position);
        }
        catch { alive = false; }
        // The frame is opened before any early return, so a frame without guarding or replicas
        // still keeps its stage, alive flag and position.
        Timeline.BeginFrame(frame, now, stage, alive,
            position.x, position.y, position.z);
        // Outside a guarding stage the frame holds only the stage; no candidate checks run.
        if (!DefensePolicy.Guarding(stage) || replicas == null) return;

        var hurtboxes = HitRelay.LocalHurtboxes(player);
        // Without local hurtboxes neither check can run, and AddCandidate indexes hurtboxes[0].
        if (hurtboxes.Length == 0) return;
        _added.Clear();
        // Pending attackers are added first, so they are never crowded out by the cap below.
        if (pendingAttackers != null)
            foreach (var attacker in pendingAttackers)
                if (_added.Add(attacker))
                    AddCandidate(replicas.GetControlled(attacker),
                        stage, hurtboxes);
        // Duelists bring their own actor and skip the replica cast; here actor is the int id and
        // body the IActor.
        if (duelists != null)
            foreach (var (actor, body) in duelists)
                if (_added.Add(actor))
                    AddCandidate(actor, body, stage, hurtboxes);

        _nearby.Clear();
        var center = GameState.SafePosition(player);
        foreach (var replica in replicas.Controlled)
        {
            if (_added.Contains(replica.InstanceId)
                || !Il2CppUtil.Alive(replica.Monster)
                || replica.IsDeadOnHost) continue;
            float d2 = (GameState.SafePosition(replica.Monster) - center).sqrMagnitude;
            if (d2 <= CandidateRange * CandidateRange)
                _nearby.Add((d2, replica));
        }
        // Nearest first, so when the cap is reached the closest replicas are the ones kept.
        _nearby.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        foreach (var (_, replica) in _nearby)
        {
            // The cap of eight counts every id added this frame, including pending attackers and
            // duelists, which are themselves uncapped; with six pending attackers only two nearby
            // replicas are added.
            if (_added.Count >= 8) return;
            if (_added.Add(replica.InstanceId))
                AddCandidate(replica, stage, hurtboxes);
        }
    }

    private void AddCandidate(RemoteMonster? replica, byte stage,
        BaseGetHit[] hurtboxes)
    {
        if (replica == null || !Il2CppUtil.Alive(replica.Monster)) return;
        IActor actor;
        try { actor = replica.Monster.Cast<IActor>(); }
        catch (Exception e)
        {
            // Logs only while the counter was 0, 1 or 2, so the first three failures are logged
            // and later ones only counted.
            if (CheckErrors++ < 3)
                Log.Debug("[Hit] defence record: " + e.Message);
            return;
        }
        AddCandidate(replica.InstanceId, actor, stage, hurtboxes);
    }

    private void AddCandidate(int id, IActor? attacker, byte stage,
        BaseGetHit[] hurtboxes)
    {
        if (attacker == null) return;
        try
        {
            // Shield is checked against the first hurtbox only, since no struck hurtbox is known
            // at record time.
            bool shield = DefensePolicy.ShieldStage(stage)
                && hurtboxes[0].CheckShield(attacker);
            byte parryHurtbox = DefenseTimeline.NoParryHurtbox;
            if (DefensePolicy.ParryStage(stage))
            {
                var param = ParryParam();
                // With no struck hurtbox and an empty direction, every hurtbox is tried in order.
                if (param != null)
                    parryHurtbox = ParryHurtbox(hurtboxes, null, attacker,
                        param, new Il2CppSystem.Nullable<UnityEngine.Vector3>());
            }
            Timeline.AddCandidate(id, shield, parryHurtbox);
        }
        catch (Exception e)
        {
            if (CheckErrors++ < 3)
                Log.Debug("[Hit] defence record: " + e.Message);
        }
    }

    /// <summary>
    /// Returns the hurtbox whose CheckParry accepts the attack, trying the
    /// struck one first, or DefenseTimeline.NoParryHurtbox when none do.
    /// </summary>
    private static byte ParryHurtbox(BaseGetHit[] hurtboxes, BaseGetHit? struck,
        IActor attacker, GameDef.DamageParamDefine param,
        Il2CppSystem.Nullable<UnityEngine.Vector3> dir)
    {
        int indexOfStruck = -1;
        // Indices stop below NoParryHurtbox, so any returned index fits in a byte and never equals
        // that sentinel.
        for (int i = 0; i < hurtboxes.Length && i < DefenseTimeline.NoParryHurtbox; i++)
            if (struck != null && hurtboxes[i].Pointer == struck.Pointer) indexOfStruck = i;
        // The struck hurtbox gets the first chance: with hurtboxes A, B, C, B struck and refusing,
        // and A accepting, the result is 0.
        if (indexOfStruck >= 0 && Struckable(hurtboxes[indexOfStruck])
            && hurtboxes[indexOfStruck].CheckParry(attacker, param, dir))
            return (byte)indexOfStruck;
        // Skips the struck hurtbox, which was already tried.
        for (int i = 0; i < hurtboxes.Length && i < DefenseTimeline.NoParryHurtbox; i++)
            if (i != indexOfStruck && Struckable(hurtboxes[i])
                && hurtboxes[i].CheckParry(attacker, param, dir))
                return (byte)i;
        return DefenseTimeline.NoParryHurtbox;
    }

    private static bool Struckable(BaseGetHit hurtbox)
    {
        // An inactive hurtbox, or one that throws, cannot accept a parry.
        try { return Il2CppUtil.Alive(hurtbox) && hurtbox.gameObject.activeInHierarchy; }
        catch { return false; }
    }

    /// <summary>The stage both clients must use for the same timeline frame.</summary>
    public static byte Stage(Player? player)
    {
        try
        {
            // A null or dead player, or any exception, gives stage 0.
            return player != null && GameState.SafeHp(player) > 0f
                ? (byte)player.GetShieldStage()
                : (byte)0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Evaluates the shield and parry checks against the current local
    /// guard state. Used when the timeline has no complete record for this
    /// frame.
    /// </summary>
    public DefenseChecks EvaluateLive(BaseGetHit hurtbox, IActor attacker,
        in AttackDefense attack, AttackPath path, UnityEngine.Vector3 parryDir)
    {
        var checks = new DefenseChecks { ParryHurtbox = DefenseTimeline.NoParryHurtbox };
        if (hurtbox == null || attacker == null) return checks;
        LiveEvaluations++;
        var player = GameState.LocalPlayer;
        byte stage = Stage(player);
        try
        {
            // A parry needs both a parry stage and a parryable attack.
            if (DefensePolicy.ParryStage(stage) && attack.Parryable)
            {
                var param = ParryParam();
                // Only the bullet path gives CheckParry a direction, built with hasValue set; the
                // other paths pass an empty Nullable.
                var dir = path == AttackPath.BulletFactory
                    ? new Il2CppSystem.Nullable<UnityEngine.Vector3>
                        { value = parryDir, hasValue = true }
                    : new Il2CppSystem.Nullable<UnityEngine.Vector3>();
                if (param != null)
                    checks.ParryHurtbox = ParryHurtbox(
                        HitRelay.LocalHurtboxes(player), hurtbox, attacker, param, dir);
                // Parry is true exactly when some hurtbox accepted the attack.
                checks.Parry = checks.ParryHurtbox
                    != DefenseTimeline.NoParryHurtbox;
                // A refusal is explained only when the parameter exists, so a failed parameter
                // build is not logged as a refusal on every hit.
                if (param != null && !checks.Parry)
                    ExplainParryRefusal(hurtbox, attacker, param, dir,
                        path, parryDir);
            }
            if (DefensePolicy.ShieldStage(stage) && !attack.SkipsShield)
            {
                checks.Shield = hurtbox.CheckShield(attacker);
                // Bounce is only checked once the shield has held.
                if (checks.Shield)
                    checks.Bounce = hurtbox.CheckBounceOff(
                        attack.ParryCheckLevel);
            }
        }
        catch (Exception e)
        {
            if (CheckErrors++ < 3)
                Log.Debug("[Hit] defence evaluation: " + e.Message);
            // On exception any partial result is dropped and every check comes back false.
            return new DefenseChecks { ParryHurtbox = DefenseTimeline.NoParryHurtbox };
        }
        return checks;
    }

    public DefenseChecks EvaluateAt(int frame, int instanceId,
        BaseGetHit hurtbox, IActor attacker, in AttackDefense attack,
        AttackPath path, UnityEngine.Vector3 parryDir,
        out DefenseTimeline.Lookup lookup)
    {
        lookup = Timeline.Get(frame, instanceId, out var checks, out var stage);
        switch (lookup)
        {
            // The frame was recorded without a guard, so the hit gets no defence.
            case DefenseTimeline.Lookup.NoGuard:
                NoGuardDecisions++;
                return new DefenseChecks { ParryHurtbox = DefenseTimeline.NoParryHurtbox };
            case DefenseTimeline.Lookup.Recorded:
                RecordedDecisions++;
                if (!attack.Parryable)
                {
                    // A parry-capable stage does not make an unparryable
                    // cast parryable.
                    checks.Parry = false;
                    checks.ParryHurtbox = DefenseTimeline.NoParryHurtbox;
                }
                // The record was made without knowing this attack, so the attack's own flags are
                // applied now.
                if (checks.Parry && path == AttackPath.BulletFactory)
                    BulletParryFromRecord++;
                if (attack.SkipsShield)
                    checks.Shield = false;
                try
                {
                    // Bounce is not taken from the record; it is worked out now from the struck
                    // hurtbox and the attack's ParryCheckLevel, and only when the shield held.
                    checks.Bounce = checks.Shield && hurtbox != null &&
                        hurtbox.CheckBounceOff(attack.ParryCheckLevel);
                }
                catch { checks.Bounce = false; }
                return checks;
            case DefenseTimeline.Lookup.AttackerMissing:
                StageOnlyDecisions++;
                var live = EvaluateLive(hurtbox, attacker, in attack,
                    path, parryDir);
                // The live check uses the current stage, so its results are cut back to what the
                // recorded stage allowed; a guard raised after that frame cannot defend a hit
                // aimed at it.
                if (!DefensePolicy.ParryStage(stage))
                {
                    live.Parry = false;
                    live.ParryHurtbox = DefenseTimeline.NoParryHurtbox;
                }
                if (!DefensePolicy.ShieldStage(stage))
                {
                    live.Shield = false;
                    live.Bounce = false;
                }
                return live;
            default:
                // Any other lookup result gives no defence and counts as HistoryMissing.
                HistoryMissing++;
                return new DefenseChecks { ParryHurtbox = DefenseTimeline.NoParryHurtbox };
        }
    }

    private void ExplainParryRefusal(BaseGetHit hurtbox, IActor attacker,
        GameDef.DamageParamDefine param,
        Il2CppSystem.Nullable<UnityEngine.Vector3> dir,
        AttackPath path, UnityEngine.Vector3 parryDir)
    {
        ParryRefusals++;
        // Ordinary play can produce many refused candidates while the game's
        // own final line still damages the player. Sample the first few only.
        if (_refusalLogs >= 40 && !HitRelay.LogEveryResolution) return;
        _refusalLogs++;
        try
        {
            var player = GameState.LocalPlayer;
            var all = HitRelay.LocalHurtboxes(player);
            var text = new System.Text.StringBuilder(256);
            text.Append("[Hit] parry refused in Parry stage: struck=");
            int struck = -1;
            // Stays -1 when the struck hurtbox is not among the local ones.
            for (int i = 0; i < all.Length; i++)
                if (all[i].Pointer == hurtbox.Pointer) struck = i;
            text.Append(struck).Append(" hurtboxes=[");
            for (int i = 0; i < all.Length && i < 12; i++)
            {
                var box = all[i];
                string tag = "?";
                bool active = false;
                bool accepts = false;
                try { tag = box.gameObject.tag; active = box.gameObject.activeInHierarchy; }
                catch { }
                // Each box is asked again, so the line shows which hurtboxes, if any, accept the
                // parry.
                try { accepts = box.CheckParry(attacker, param, dir); } catch { }
                text.Append(i == 0 ? "" : " ")
                    .Append(i).Append(':')
                    .Append(box.gameObject.name).Append('/').Append(tag)
                    .Append(active ? "" : "(inactive)")
                    .Append(accepts ? "=parry" : "");
            }
            text.Append(']');
            var root = GameState.SafeRoot(player);
            var monster = attacker.TryCast<Monster>();
            if (root != null && monster != null)
            {
                // For bullets the attacker lies opposite the parry direction; otherwise the vector
                // runs from the player's root to the monster. Both are flattened, so the angle is
                // horizontal.
                var toAttacker = path == AttackPath.BulletFactory
                    ? -parryDir : GameState.SafePosition(monster) - root.position;
                toAttacker.y = 0f;
                var facing = root.forward;
                facing.y = 0f;
                text.Append(" facingAngle=")
                    .Append(UnityEngine.Vector3.Angle(facing, toAttacker).ToString("F1"));
            }
            text.Append(" path=").Append(path);
            // The first ten lines go to Info and later sampled ones to Debug.
            if (HitRelay.LogEveryResolution || _refusalLogs <= 10)
                Log.Info(text.ToString());
            else Log.Debug(text.ToString());
        }
        catch (Exception e)
        {
            Log.Debug("[Hit] parry refusal diagnostics: " + e.Message);
        }
    }

    private bool _paramFailed;
    private GameDef.DamageParamDefine? ParryParam()
    {
        // After one failure the parameter is never built again and parry checks get null.
        if (_paramFailed) return null;
        try
        {
            // Reused across hit frames instead of building a new native
            // object for every check. CheckParry only reads CanParry.
            if (_param == null || _param.Pointer == System.IntPtr.Zero)
                _param = new GameDef.DamageParamDefine();
            // CanParry is set again on every call, so the shared object is ready for each check.
            _param.CanParry = true;
            return _param;
        }
        catch (Exception e)
        {
            // Setting the latch here means the warning is written only once for this instance.
            _paramFailed = true;
            ParamUnavailable++;
            Log.Warn("[Hit] cannot build defence parameters for parry checks; " +
                     "parries against remote enemies are unavailable: " + e.Message);
            return null;
        }
    }

    public string Diagnostics =>
        $"{Timeline.Diagnostics} live={LiveEvaluations} " +
        $"recorded={RecordedDecisions} noGuard={NoGuardDecisions} " +
        $"stageOnly={StageOnlyDecisions} historyMissing={HistoryMissing} " +
        $"bulletParryFromRecord={BulletParryFromRecord} " +
        $"paramUnavailable={ParamUnavailable} parryRefusals={ParryRefusals} errors={CheckErrors}";
}
