/*
 * Keeps a threat table for each monster this peer has authority over, and steers each monster's
 * native target from it. Tick runs at most every 0.2 s. Players refreshes the snapshot of eligible
 * players and ghost speeds, then DropParkedHelperTarget, PerceiveGhosts and Evaluate run in turn
 * for each owned monster. Evaluate hands its chosen candidate to CommitPending. Damage and
 * InheritPhase add threat between ticks, and native hooks query AllowNativeTarget, KeepAwake and
 * ReleaseSleepForGhost against the same tables and snapshot. The _committing flag brackets each
 * SetTarget issued here, so the veto lets those calls through.
 */
using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;
using static AILimitCoop.Util.UnityMath;

namespace AILimitCoop.Game;

/// <summary>
/// Monster combat uses its native target. This layer only corrects that
/// target from host-side threat tables kept for the monsters this peer owns.
/// </summary>
public sealed partial class MonsterThreat
{
    private readonly CoopRuntime _rt;
    /// <summary>
    /// Entries are keyed by monster instance id. An entry is dropped when the monster dies or its
    /// ownership changes, or when the session, scene or level resets.
    /// </summary>
    private readonly Dictionary<int, Entry> _tables = new();
    /// <summary>
    /// Snapshot rebuilt by Players, holding the peer id, player component and position at refresh
    /// time. Every query between ticks reads these positions, not live ones.
    /// </summary>
    private readonly List<(byte, Player, Vector3)> _players = new();
    /// <summary>
    /// Reused buffer of the peers Evaluate lets ThreatTable.Choose pick from, so no list is
    /// allocated per monster.
    /// </summary>
    private readonly List<byte> _eligible = new();
    /// <summary>
    /// Maps peer id to player component for the same snapshot. A peer missing here can never be
    /// committed as a target.
    /// </summary>
    private readonly Dictionary<byte, Player> _actors = new();
    /// <summary>
    /// Starts at -1, so the first tick normally sees a level change, clears everything and records
    /// the level.
    /// </summary>
    private int _level = -1;
    /// <summary>
    /// _next is the earliest time Tick runs again. _last is the Time.time of the previous
    /// evaluation pass, where 0 means none, which makes the first pass use a 0.2 s step.
    /// </summary>
    private float _next, _last;
    /// <summary>
    /// Raised only while this class calls SetTarget itself, so that AllowNativeTarget approves
    /// those calls instead of vetoing them.
    /// </summary>
    private bool _committing;

    /// <summary>
    /// Static flag for the native sleep poll. It is true after a tick that armed at least one
    /// monster, and otherwise lets ReleaseSleepForGhost return at once.
    /// </summary>
    public static bool SleepArmed;
    /// <summary>
    /// Native pointers of sleeping monsters with a teammate inside their awake circle. The set is
    /// rebuilt each tick and is static, so every instance shares it.
    /// </summary>
    private static readonly HashSet<nint> _sleepRelease = new();

    /// <summary>
    /// Both throttles are asked by monster id, so hear events and behaviour-tree opens are
    /// rate-limited per monster.
    /// </summary>
    private readonly PerceptionThrottle _hearing = new(1.0f);
    private readonly PerceptionThrottle _treeChecks = new(1.0f);
    /// <summary>
    /// Last motion sample per ghost peer: its position, the time it was taken, and the horizontal
    /// speed computed when it was taken. The hearing check reads that speed.
    /// </summary>
    private readonly Dictionary<byte, (Vector3 P, float When, float AppliedSpeed)> _motion = new();
    /// <summary>
    /// Number of ghosts in the latest snapshot. PerceiveGhosts does nothing when it is zero.
    /// </summary>
    private int _ghostCount;

    /// <summary>
    /// Diagnostic counters. The perception counters also limit logging to the first five events and
    /// every fiftieth one after that.
    /// </summary>
    public int TargetChanges { get; private set; }
    public int GhostTreeOpens { get; private set; }
    public int GhostWakes { get; private set; }
    public int GhostHears { get; private set; }
    public int GhostSleepReleases { get; private set; }

    public string DescribePerception() =>
        $"ghostPerception(trees={GhostTreeOpens} wakes={GhostWakes} hears={GhostHears} " +
        $"sleepReleases={GhostSleepReleases} armed={_sleepRelease.Count})";

    /// <summary>
    /// Scores are shown only for peers in the latest snapshot, so a peer who dropped out of it is
    /// not listed even if the table still scores them.
    /// </summary>
    public string Describe(int id)
    {
        if (!_tables.TryGetValue(id, out var e))
            return "no local threat table";

        // The full local table: the current target, the pending candidate and
        // every player's score.
        string o = $"target={e.Table.Current} pending={e.Candidate}";
        foreach (var p in _players)
            o += $" peer{p.Item1}={e.Table.Score(p.Item1):F1}";
        return o;
    }

    /// <summary>
    /// A change of ownership drops the monster's table, so threat built under one owner never
    /// drives targeting after a handover.
    /// </summary>
    public MonsterThreat(CoopRuntime rt)
    {
        _rt = rt;
        rt.Authority.OwnershipChanged += (id, _) => _tables.Remove(id);
        rt.Session.OnSessionEnded += _ => Clear();
        rt.Session.OnSceneReset += _ => Clear();
    }

    /// <summary>
    /// Leaves _level and _next untouched, so Tick's level comparison and cadence survive a clear.
    /// It also wipes the static sleep-release set shared across instances.
    /// </summary>
    public void Clear()
    {
        _tables.Clear();
        _players.Clear();
        _actors.Clear();
        _eligible.Clear();
        _last = 0;
        _sleepRelease.Clear();
        SleepArmed = false;
        _hearing.Clear();
        _treeChecks.Clear();
        _motion.Clear();
        _ghostCount = 0;
    }

    /// <summary>
    /// Damage dealt to a monster this peer owns adds threat for the attacker.
    /// </summary>
    public void Damage(Monster m, byte attacker, float applied)
    {
        // Threat is recorded only for positive damage to a hostile monster this peer owns. NPCs
        // and helpers never get a table here.
        if (m == null || applied <= 0f || !_rt.Session.IsConnected ||
            !CoopConfig.SyncMonsters.Value || !CoopConfig.GhostTargeting.Value ||
            !_rt.Authority.IsMine(GameState.MonsterInstanceId(m)) ||
            GameState.IsNpc(m) || GameState.IsHelper(m))
            return;
        var e = For(m);
        e.Table.Add(attacker, applied);
        // Refreshing LastContact holds off Evaluate's 8 s expiry of the table.
        e.LastContact = Time.time;
        // A strike proves the fight is active.
        _rt.Authority.ObserveCombat(
            GameState.MonsterInstanceId(m), true, false);
    }

    /// <summary>
    /// Prefers the pending candidate while that player is alive. Otherwise it picks the snapshot
    /// player nearest the monster by squared distance, and returns null only when the snapshot is
    /// empty.
    /// </summary>
    public Player RecoveryTarget(Monster m)
    {
        int id = GameState.MonsterInstanceId(m);
        if (_tables.TryGetValue(id, out var e) && _actors.TryGetValue(e.Candidate, out var p2) &&
            p2 != null && GameState.SafeHp(p2) > 0f)
            return p2;
        Player best = null;
        float bd = float.MaxValue;
        foreach (var p in _players)
        {
            float d = (p.Item3 - GameState.SafePosition(m)).sqrMagnitude;
            if (d < bd) { bd = d; best = p.Item2; }
        }
        return best;
    }

    /// <summary>
    /// Carry a battle across a monster phase swap. The new monster starts with
    /// an empty threat table, so every living player within its pursuit range
    /// keeps at least a base threat, or the score carried from the previous
    /// phase, and the fight does not reset.
    /// </summary>
    public void InheritPhase(Monster previous, Monster next)
    {
        if (previous == null || next == null || !_rt.Session.IsConnected ||
            !CoopConfig.SyncMonsters.Value || !CoopConfig.GhostTargeting.Value ||
            !_rt.Authority.IsMine(GameState.MonsterInstanceId(next)))
            return;
        // A next phase already at zero HP gets no seeded threat.
        if (GameState.SafeHp(next) <= 0f)
            return;

        var e = For(next);
        var here = GameState.SafePosition(next);
        float range = PursuitRange(next);

        // Only players within the new phase's pursuit range are carried. Each gains the larger of
        // its old score and 10: a carried 35 adds 35, while a peer absent from the old table adds
        // 10, which clears Evaluate's engaged threshold of 1.
        void Seed(byte peer, Vector3 pos)
        {
            if ((pos - here).sqrMagnitude > range * range)
                return;
            float carried = _tables.TryGetValue(
                GameState.MonsterInstanceId(previous), out var old)
                ? old.Table.Score(peer) : 0f;
            e.Table.Add(peer, UnityMath.Max(10f, carried));
            Log.Info($"[Threat] phase {GameState.MonsterInstanceId(next)} retains combatant {peer}");
        }

        var local = GameState.LocalPlayer;
        if (local != null && !_rt.Life.IsSpectating && GameState.SafeHp(local) > 0f)
            Seed(_rt.Session.LocalPeerId, GameState.SafePosition(local));
        // A ghost counts only if it is alive, on this level and heard from within the last 5 s,
        // the same staleness rule Players uses.
        foreach (var ghost in _rt.Ghosts.All)
        {
            if (!ghost.IsDead && ghost.Hp > 0f && ghost.LevelId == _rt.LevelId &&
                _rt.Session.Now - ghost.Peer.LastStateReceivedAt < 5f)
                Seed(ghost.Peer.Id, ghost.Position);
        }

        // Setting LastContact 20 s ahead means an empty choice cannot wipe the seeded table until
        // about 28 s from now, given Evaluate's 8 s expiry.
        e.LastContact = Time.time + 20f;
        Players();
        // Evaluating with a zero step applies no decay and no sighting threat, so only the seeded
        // scores decide the first candidate.
        Evaluate(next, GameState.MonsterInstanceId(next), 0f, Time.time);
    }

    private void Players()
    {
        _players.Clear();
        _actors.Clear();

        var local = GameState.LocalPlayer;
        if (local != null && !_rt.Life.IsSpectating &&
            GameState.SafeHp(local) > 0f && !local.IsHide())
            _players.Add((_rt.Session.LocalPeerId, local,
                          GameState.SafePosition(local)));

        foreach (var ghost in _rt.Ghosts.All)
        {
            // A ghost is skipped when it is not visible, is dead, has no player component, is on
            // another level, or has been silent for 5 s or more.
            if (!ghost.IsVisible || ghost.IsDead || ghost.Hp <= 0f ||
                ghost.PlayerComp == null || ghost.LevelId != _rt.LevelId ||
                _rt.Session.Now - ghost.Peer.LastStateReceivedAt >= 5f)
                continue;

            _players.Add((ghost.Peer.Id, ghost.PlayerComp, ghost.Position));
        }

        // _actors is filled from the finished list, so both hold the same peers.
        foreach (var player in _players)
            _actors[player.Item1] = player.Item2;

        _ghostCount = 0;
        float now = Time.time;
        foreach (var player in _players)
        {
            var (peer, _, position) = player;
            if (peer == _rt.Session.LocalPeerId)
                continue;
            _ghostCount++;

            // A peer seen for the first time gets speed 0 until a second sample exists.
            float speed = 0f;
            if (_motion.TryGetValue(peer, out var old))
            {
                // An old sample is replaced only after at least 0.15 s, so the speed always spans
                // a measurable interval. A closer sample is skipped, and the stored speed stays as
                // it was.
                float dt = now - old.When;
                if (dt < 0.15f)
                    continue;
                speed = GhostPerception.HorizontalSpeed(
                    position.x - old.P.x, position.z - old.P.z, dt);
            }
            _motion[peer] = (position, now, speed);
        }
    }

    /// <summary>
    /// A peer with no motion sample reads as stationary.
    /// </summary>
    private float SpeedOf(byte peer) =>
        _motion.TryGetValue(peer, out var o) ? o.AppliedSpeed : 0f;

    /// <summary>
    /// Boss and elite boss types are excluded from teammate perception and from the sleep release.
    /// </summary>
    private static bool IsBossType(Monster m)
    {
        var type = m._Define?.MyActorType;
        return type == GameDef.ActorType.Boss || type == GameDef.ActorType.EliteBoss;
    }

    /// <summary>
    /// Let a non-boss monster perceive teammates: a teammate inside its awake
    /// circle wakes a sleeping monster (and arms the sleep-poll release), and a
    /// running teammate within hearing range raises a native hear event.
    /// </summary>
    private void PerceiveGhosts(Monster m, int id, float now)
    {
        // Requires at least one ghost in the snapshot. Bosses and hidden monsters are left to
        // their native perception.
        if (_ghostCount == 0 || IsBossType(m) || m.IsHide())
            return;
        var from = GameState.SafePosition(m);
        if (m.IsSleep())
        {
            bool inCircle = false;
            foreach (var p in _players)
            {
                if (p.Item1 != _rt.Session.LocalPeerId &&
                    BossEncounterSync.InsideAwakeCircle(m, p.Item3, 0f))
                {
                    inCircle = true;
                    break;
                }
            }
            // A sleeping monster with no ghost in its circle stays asleep and gets no hearing
            // check.
            if (!inCircle)
                return;
            // The monster is armed before any wake attempt, so the native sleep poll can still be
            // released this tick even if Sleep(false) below does not take.
            _sleepRelease.Add(m.Pointer);
            // The behaviour tree is opened only as often as the per-monster throttle allows, and
            // only when it is not already running.
            if (_treeChecks.TryTake(id, now) && !BossWakeAssist.TreeRunning(m))
            {
                m.EnableBehaviorTree();
                if (++GhostTreeOpens <= 5 || GhostTreeOpens % 50 == 0)
                    Log.Info($"[Threat] monster {id}: a teammate stands in its awake circle; opened its behaviour tree ({GhostTreeOpens} so far)");
            }
            m.Sleep(false);
            // If the monster is still asleep after the request, the wake did not take, so it is
            // not counted and no hearing runs.
            if (m.IsSleep())
                return;
            GhostWakes++;
        }
        // Hearing applies only to idle monsters. One that already has a native target, cannot see
        // and hear, or is in combat is left alone.
        if (m._Target != null || !m._CanSeeAndHear || m.IsInCombat())
            return;
        float hearing = m.GetAuditoryDistance();
        foreach (var p in _players)
        {
            if (p.Item1 == _rt.Session.LocalPeerId ||
                !GhostPerception.Hears(p.Item3.x - from.x, p.Item3.y - from.y, p.Item3.z - from.z,
                                       hearing, SpeedOf(p.Item1)))
                continue;
            // At most one hear event per call. A throttled monster returns without trying other
            // ghosts, and the loop ends after the first event.
            if (!_hearing.TryTake(id, now))
                return;
            m.CheckHearEvent(p.Item3);
            if (++GhostHears <= 5 || GhostHears % 50 == 0)
                Log.Info($"[Threat] monster {id} heard a running teammate (peer {p.Item1}) ({GhostHears} so far)");
            return;
        }
    }

    /// <summary>
    /// Release a native sleep poll for a monster armed by a teammate standing
    /// in its awake circle.
    /// </summary>
    public bool ReleaseSleepForGhost(BehaviorDesigner.Runtime.Tasks.AISleep task)
    {
        // Returns true only after it has woken the task's owner; false lets the native poll run.
        // Reading OwnerActor or waking can throw on a stale wrapper, and that counts as not
        // released.
        if (!SleepArmed || task == null)
            return false;
        Monster m;
        try { m = task.OwnerActor?.Value; }
        catch { return false; }
        // The monster must have been armed in the latest tick and pass the same boss, NPC and HP
        // exclusions, and it must also be owned here.
        if (m == null || !_sleepRelease.Contains(m.Pointer) || IsBossType(m) ||
            GameState.IsNpc(m) || GameState.SafeHp(m) <= 0f)
            return false;
        if (!_rt.Authority.IsMine(GameState.MonsterInstanceId(m)))
            return false;
        try { m.Sleep(false); }
        catch { return false; }
        if (++GhostSleepReleases <= 5 || GhostSleepReleases % 50 == 0)
            Log.Info($"[Threat] monster {GameState.MonsterInstanceId(m)}: sleep poll released for a teammate in its circle ({GhostSleepReleases} so far)");
        return true;
    }

    /// <summary>
    /// Keep a monster awake while its current threat target stands within its
    /// pursuit range.
    /// </summary>
    public bool KeepAwake(Monster m)
    {
        // A Current of 255 means no committed target. The committed peer's snapshot position is
        // compared with the clamped pursuit range, so a peer missing from the snapshot never keeps
        // the monster awake.
        if (!_rt.Session.IsConnected || !CoopConfig.SyncMonsters.Value ||
            !CoopConfig.GhostTargeting.Value || m == null || !_rt.Authority.IsMine(GameState.MonsterInstanceId(m)) ||
            GameState.SafeHp(m) <= 0f)
            return false;
        if (!_tables.TryGetValue(GameState.MonsterInstanceId(m), out var e) ||
            e.Table.Current == 255)
            return false;
        foreach (var player in _players)
        {
            if (player.Item1 != e.Table.Current)
                continue;
            if ((player.Item3 - GameState.SafePosition(m)).sqrMagnitude <
                PursuitRange(m) * PursuitRange(m))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Veto a native target outside the host's authoritative pursuit table.
    /// Search/wander AI remains native.
    /// </summary>
    public bool AllowNativeTarget(Monster m, IActor actor)
    {
        // Returning true lets the native target stand. Everything passes while this class is
        // committing, while targeting is off, or when the monster is not owned here.
        if (_committing || !_rt.Session.IsConnected || !CoopConfig.SyncMonsters.Value ||
            !CoopConfig.GhostTargeting.Value || m == null || !_rt.Authority.IsMine(GameState.MonsterInstanceId(m)))
            return true;
        if (GameState.HelpersPresent)
        {
            // A helper monster keeps its native choice; a parked helper is
            // never a valid target.
            if (HelperRules.IsKnown(m.Pointer))
                return true;
            if (actor != null && HelperRules.IsKnown(actor.Pointer))
                return !HelperRules.IsParked(actor.Pointer);
        }
        if (GameState.SafeHp(m) <= 0f)
        {
            // Pursuit intent must not outlive the monster.
            _tables.Remove(GameState.MonsterInstanceId(m));
            return true;
        }
        // Without a table, or when the committed peer is not in the snapshot, there is nothing to
        // enforce.
        if (!_tables.TryGetValue(GameState.MonsterInstanceId(m), out var e) ||
            !_actors.TryGetValue(e.Table.Current, out var actorPlayer))
            return true;
        // No pending candidate: leave the native choice alone.
        if (e.Candidate == 255)
            return true;
        // While a candidate is pending, only the player committed as Current is accepted. This
        // compares with Current, not the candidate, so the native AI cannot switch until
        // CommitPending changes it.
        return actor != null && actorPlayer != null &&
               actor.Pointer == actorPlayer.Pointer;
    }

    /// <summary>
    /// The body runs at most every 0.2 s of the supplied clock, but steps are measured and monsters
    /// evaluated with Time.time.
    /// </summary>
    public void Tick(float now)
    {
        // Armed sleep releases must not outlive the session or the scene.
        if (SleepArmed && (!_rt.Session.IsConnected || !_rt.GameActive || _rt.Loading))
        {
            _sleepRelease.Clear();
            SleepArmed = false;
        }
        if (now < _next || !_rt.Session.IsConnected || !_rt.GameActive || _rt.Loading ||
            !CoopConfig.SyncMonsters.Value || !CoopConfig.GhostTargeting.Value)
            return;
        _next = now + 0.2f;
        if (_level != _rt.LevelId)
        {
            Clear();
            _level = _rt.LevelId;
        }
        Players();
        // The step is clamped to 0–0.5 s, so a 2 s gap between passes decays threat as if only 0.5
        // s had passed.
        float dt = _last == 0 ? 0.2f : Clamp(Time.time - _last, 0f, 0.5f);
        _last = Time.time;
        // The sleep set is rebuilt from scratch by PerceiveGhosts each pass, so a monster stays
        // armed only while a ghost remains in its circle.
        _sleepRelease.Clear();

        foreach (var m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
        {
            int id = GameState.MonsterInstanceId(m);
            if (m == null || GameState.IsNpc(m) || GameState.IsHelper(m) || !_rt.Authority.IsMine(id)) continue;
            if (GameState.SafeHp(m) <= 0f) { _tables.Remove(id); continue; }
            // Helper cleanup runs first, so perception and evaluation see any parked-helper target
            // already replaced.
            if (GameState.HelpersPresent)
            {
                try { DropParkedHelperTarget(m, id); }
                catch (Exception ex) { Log.Debug($"[Threat] helper target {id}: {ex.Message}"); }
            }
            // Each step is isolated, so a failure in one never skips the next.
            try { PerceiveGhosts(m, id, Time.time); }
            catch (Exception ex) { Log.Debug($"[Threat] teammate perception {id}: {ex.Message}"); }
            try { Evaluate(m, id, dt, Time.time); }
            catch (Exception ex) { Log.Debug($"[Threat] monster {id}: {ex.Message}"); }
        }
        SleepArmed = _sleepRelease.Count > 0;
    }

    /// <summary>
    /// A monster still aimed at a parked helper is turned to a player, or its
    /// target is cleared when no player is available.
    /// </summary>
    private void DropParkedHelperTarget(Monster m, int id)
    {
        // RecoveryTarget supplies the replacement. _committing brackets SetTarget so
        // AllowNativeTarget does not veto it, and finally resets the flag even if a native call
        // throws.
        var actor = m._Target;
        if (actor == null || !HelperRules.IsKnown(actor.Pointer) || !HelperRules.IsParked(actor.Pointer))
            return;
        var player = RecoveryTarget(m);
        _committing = true;
        try
        {
            if (player != null)
            {
                m.SetTarget(player.Cast<IActor>(), 0);
                RestoreTreeTarget(m, player);
            }
            else
                m.SetTarget(null, 0);
        }
        finally
        {
            _committing = false;
        }
        if (++HelperRules.ParkedTargetsDropped <= 5 || HelperRules.ParkedTargetsDropped % 50 == 0)
            Log.Info($"[Helper] monster {id} was aimed at a helper that left the fight; {(player == null ? "target cleared" : "turned to a player")} " +
                     $"({HelperRules.ParkedTargetsDropped} so far)");
    }

    /// <summary>
    /// True when the native target is a known helper still in the fight. CommitPending then leaves
    /// that target alone.
    /// </summary>
    private static bool FightsHelper(Monster m)
    {
        if (!GameState.HelpersPresent)
            return false;
        var actor = m._Target;
        return actor != null && HelperRules.IsKnown(actor.Pointer) && !HelperRules.IsParked(actor.Pointer);
    }

    /// <summary>
    /// Decays the table by dt, then builds the eligible list. broad is the AI-active distance
    /// clamped to 1–90, proximity is the sight distance clamped to 1–broad, and pursuit is the
    /// clamped battle range.
    /// </summary>
    private void Evaluate(Monster m, int id, float dt, float now)
    {
        var e = For(m);
        e.Table.Decay(dt);
        _eligible.Clear();
        var from = GameState.SafePosition(m);
        float broad = Clamp(m.GetAIActiveDistance(), 1f, 90f);
        float proximity = Clamp(m.GetSightDistance(), 1f, broad);
        float pursuit = PursuitRange(m);
        foreach (var p in _players)
        {
            float d2 = (p.Item3 - from).sqrMagnitude;
            // A score of at least 1 counts as engaged, which keeps a player eligible anywhere
            // within pursuit range without being seen.
            bool engaged = e.Table.Score(p.Item1) >= 1f;
            var vision = p.Item2.GetFirstLockPoint() ?? p.Item2.GetRootTransform();
            bool sees = d2 <= proximity * proximity && m.TargetInSight(vision, m.ViewAngle);
            // A player the monster already fights natively but who has no threat gets 10, so the
            // table agrees with native combat.
            if (m._Target != null && m._Target.Pointer == p.Item2.Pointer && m.IsInCombat() && !engaged)
            { e.Table.Add(p.Item1, 10f); engaged = true; }
            if ((engaged && d2 < pursuit * pursuit) || sees)
            {
                _eligible.Add(p.Item1);
                // Sighting adds (1 + 8/(1 + distance)) per second, favouring close players. At 3 m
                // that is 3 per second, or 0.6 over a 0.2 s step; far away it approaches 1 per
                // second.
                if (sees) e.Table.Add(p.Item1, (1f + 8f / (1f + Sqrt(d2))) * dt);
            }
        }
        byte choice = e.Table.Choose(_eligible, now);
        e.Candidate = choice;
        // With no eligible choice, the table is kept until more than 8 s pass without contact,
        // then cleared.
        if (choice == 255)
        { if (now - e.LastContact > 8f) e.Table.Clear(); return; }
        // A sleeping monster wakes only when the encounter allows it.
        if (m.IsSleep() && !_rt.Encounters.AllowThreatWake(m))
            return;
        // Contact is refreshed only after the wake check, so a monster held asleep by its
        // encounter can still expire its table.
        e.LastContact = now;
        _rt.Authority.ObserveCombat(id, true, false);
        if (m.IsSleep()) m.Sleep(false);
        // A hidden monster keeps its candidate without committing it.
        if (m.IsHide())
            return;
        CommitPending(m);
    }

    /// <summary>
    /// The monster's battle range, clamped, used as its pursuit range.
    /// </summary>
    private static float PursuitRange(Monster m) =>
        Clamp(m.BattleRange, 1f, 90f);

    /// <summary>
    /// Commit the pending candidate as the native target, only while the
    /// monster is idle or moving.
    /// </summary>
    public void CommitPending(Monster m)
    {
        // Public, so it repeats the connection, config and ownership checks itself. It needs the
        // candidate to be present in the current snapshot.
        if (_committing || m == null || !_rt.Session.IsConnected ||
            !CoopConfig.SyncMonsters.Value || !CoopConfig.GhostTargeting.Value)
            return;
        int id = GameState.MonsterInstanceId(m);
        if (!_rt.Authority.IsMine(id) || !_tables.TryGetValue(id, out var e) ||
            !_actors.ContainsKey(e.Candidate))
            return;
        string state = GameState.SafeStateName(m);
        // Commits only in the idle or move states, so no other state is interrupted by a target
        // swap.
        if (state != "MonsterMoveState" && state != "MonsterIdleState") return;
        byte peer = e.Candidate;
        float now = Time.time;
        var actor = _actors[peer];
        if (actor == null || GameState.SafeHp(actor) <= 0f || GameState.SafeHp(m) <= 0f || m.IsHide())
            return;
        if (FightsHelper(m))
            return;
        var current = m._Target;
        // Already committed to this peer with a matching native target: only the behaviour-tree
        // target is refreshed, and nothing is counted.
        if (e.Table.Current == peer && current != null && current.Pointer == actor.Pointer)
        { RestoreTreeTarget(m, actor); return; }
        // The native calls run under _committing so AllowNativeTarget approves them. Commit is
        // recorded in the table only if they return without throwing.
        _committing = true;
        try
        {
            m.SetTarget(actor.Cast<IActor>(), 0);
            RestoreTreeTarget(m, actor);
            if (!m.IsInCombat()) m.CombatState();
            e.Table.Commit(peer, now);
            TargetChanges++;
            Log.Info($"[Threat] monster {id} targets peer {peer}; simulator remains {_rt.Session.LocalPeerId}");
        }
        finally { _committing = false; }
    }

    /// <summary>
    /// Per-monster state. Candidate holds the peer the last evaluation chose, with 255 meaning
    /// none, and LastContact drives the 8 s table expiry.
    /// </summary>
    private sealed class Entry
    {
        public nint Monster;
        public float LastContact;
        public ThreatTable Table = new();
        public byte Candidate = 255;
    }
}
