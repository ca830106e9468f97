/*
 * Watches remote teammates against the scene's trigger volumes and replays each trigger's effect
 * on the monsters this game runs. Tick checks that the session and level allow it, then works only
 * on a 0.25 s poll. Each poll collects the teammates' feet, rescans the scene when the level
 * changes or the scan timer runs out, and updates each trigger's per-peer occupancy. A reported
 * entry goes to Entered, which fires at once or queues the trigger in _delayed for a later poll. A
 * rescan keys triggers by native pointer, so a trigger that is still present keeps its Watched
 * object, with its occupancy and reveal timer. The patrol and set-target paths hold the behaviour
 * trees of monsters not run here while they send an event, then restore them in a finally block.
 */
using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using BehaviorDesigner.Runtime;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// What the scene triggers do when a TEAMMATE walks into one instead of the
/// host.
///
/// The game's own triggers react to this game's player only. A TouchTrigger
/// that summons a group when its volume is entered, or a PatrolTrigger waiting
/// for a player to come and call its monsters out, never fires for a
/// teammate's ghost.
///
/// So when a teammate is standing in one of those volumes, this game's
/// monsters are made to do what the game does:
///
///  * a touch trigger summons its monster groups and fires the AIEvent
///    effects it carries;
///  * a patrol or group trigger gets its SendPatrolEvent, so every waiting
///    monster this game runs wakes;
///  * a set-target trigger starts its waiting monsters, aimed at the ghost
///    when the trigger names no target of its own;
///  * on the first run level (11002) the first boss's line is watched, and
///    the boss is woken once a teammate crosses it.
///
/// Monsters this game does not run have their behaviour tree held while an
/// event is sent, so only the monsters owned here react.
///
/// Cost is paid per scene, not per frame: the scan that enumerates every
/// trigger runs on level change and on a slow timer, and the per-tick work is
/// a few box tests against the teammates' feet.
/// </summary>
public sealed class TeammateTriggers
{
    /// <summary>
    /// Everything in Tick waits for this clock, so a touch delay lands on the first poll at or
    /// after its due time: a 0.3 s delay queued at 10.0 fires on the poll at 10.25 + 0.25 = 10.5 or
    /// later.
    /// </summary>
    private const float PollInterval = 0.25f;            // occupancy + delayed-event clock
    private const float ScanInterval = 15f;               // how often the scene is re-read
    private const int FirstRunLevel = 11002;
    /// <summary>
    /// Slack passed to InBounds for the first boss's volumes; other volumes use 0.35.
    /// </summary>
    private const float FirstBossMargin = 1.5f;
    /// <summary>
    /// Gap between the touch event pushed in FireFirstBoss and the queued set-target wake that
    /// follows it.
    /// </summary>
    private const float FirstBossWake = 0.1f;           // seconds
    // ScanInterval catches triggers that appear without a level change.

    private const TriggerEventType SummonGroupEvent = (TriggerEventType)6;
    private const TriggerEventType AiEventEvent = (TriggerEventType)18;
    private const TriggerEventType TutorialRoomEvent = (TriggerEventType)36;
    /// <summary>
    /// Read only by IsBoss, so monsters of either type are skipped when AI events are sent.
    /// </summary>
    private const GameDef.ActorType BossActorType = (GameDef.ActorType)2;
    private const GameDef.ActorType GreatBossActorType = (GameDef.ActorType)6;

    private readonly CoopRuntime _rt;
    private float _nextPoll;
    private float _nextScan;

    /// <summary>
    /// Counters shown by Describe; several catch blocks also use Failures to stop warning after the
    /// fifth failure.
    /// </summary>
    public int Scans, Entries, PatrolEvents, GroupsSummoned, AiEventsSent, SetTargets, Failures;

    /// <summary>
    /// Rebuilt on every Scan, reusing the entries of triggers that are still alive.
    /// </summary>
    private readonly List<Watched> _watched = new();
    /// <summary>
    /// Trigger, peer and due time. Scan clears the queue only when the level changes, so same-level
    /// rescans keep pending entries.
    /// </summary>
    private readonly List<(Watched, byte, float)> _delayed = new();
    /// <summary>
    /// Refilled on every poll by CollectTeammates.
    /// </summary>
    private readonly List<(byte Id, Vector3 Feet)> _teammates = new();
    /// <summary>
    /// Same peers as _teammates, as a set, so Retain can drop occupancy for anyone no longer
    /// collected.
    /// </summary>
    private readonly HashSet<byte> _present = new();
    /// <summary>
    /// Scratch list of each held monster and its previous _ForceDisableBT value, shared by
    /// FirePatrol and FireSetTarget and emptied in their finally blocks.
    /// </summary>
    private readonly List<(Monster, bool)> _held = new();
    /// <summary>
    /// -1 means no scene has been read; any other level then differs and forces a scan, and Tick's
    /// inactive branch clears only while this is not -1.
    /// </summary>
    private int _level = -1;
    /// <summary>
    /// Filled by SimulatedMembers and read by FireTouch straight after that group's summon.
    /// </summary>
    private readonly List<RemoteMonster> _replicaMembers = new();

    public TeammateTriggers(CoopRuntime rt)
    {
        _rt = rt;
        // Ending a session forgets the scene, so the next connected poll scans again from scratch.
        rt.Session.OnSessionEnded += _ => Clear();
    }

    public string Describe() =>
        $"teammateTriggers(watched={_watched.Count} scans={Scans} entries={Entries} patrol={PatrolEvents} " +
        $"groups={GroupsSummoned} aiEvents={AiEventsSent} setTargets={SetTargets} failures={Failures})";

    public void Clear()
    {
        // Occupancy lives inside each Watched, so this also forgets who was standing in which
        // volume.
        _watched.Clear();
        _delayed.Clear();
        _level = -1;
        // A zero scan time makes the next active poll with teammates rescan even on the same
        // level.
        _nextScan = 0;
    }

    public void Tick(float now)
    {
        int level = GameState.CurrentLevelId;
        // The first run level passes the gate even when LocalOnlyApplies is false for it.
        bool active = _rt.Session.IsConnected && _rt.GameActive && !_rt.Loading &&
                      !GameState.IsLoadingLevel && CoopConfig.SyncMonsters.Value &&
                      (MonsterSyncClient.LocalOnlyApplies(level) || level == FirstRunLevel);
        if (!active)
        {
            // Clear sets _level to -1, so an inactive stretch clears only once.
            if (_level != -1) Clear();
            return;
        }
        if (now < _nextPoll) return;
        _nextPoll = now + PollInterval;

        // Teammates are collected before any scan, so with nobody eligible the costly scene read
        // is put off.
        CollectTeammates();
        if (_teammates.Count == 0)
        {
            // With no teammate present, every trigger's occupancy is emptied rather than carried
            // into the next poll.
            foreach (Watched w in _watched) w.Occupancy.Clear();
            return;
        }

        // A new level scans at once; otherwise the 15 s timer picks up triggers that appeared
        // later.
        if (level != _level || now >= _nextScan)
        {
            _nextScan = now + ScanInterval;
            // A failed scan still leaves _nextScan pushed forward, so it is not retried before the
            // interval.
            try { Scan(level); } catch (Exception ex) { Failures++; Log.Warn("[Triggers] looking for scene triggers failed: " + ex.Message); }
        }

        foreach (Watched w in _watched)
        {
            // The reveal check runs every poll whether or not anyone is inside.
            if (w.Kind == Kind.FirstBoss) RevealFirstBoss(w, now);

            // Occupancy is recomputed per trigger from the teammates inside
            // it; a teammate whose level changes simply stops matching the
            // volumes of the scene they left.
            foreach ((byte peer, Vector3 feet) in _teammates)
            {
                bool inside;
                // An exception from a destroyed collider or component counts as outside.
                try { inside = Inside(w, feet); } catch { inside = false; }
                // Entered is called only when Update returns true for this peer.
                if (w.Occupancy.Update(peer, inside)) Entered(w, peer, now);
            }
            // Peers that are no longer collected (dead, hidden, stale or on another level) are
            // dropped from this trigger.
            w.Occupancy.Retain(_present);
        }

        // Entries whose time has come are removed before firing; the i-- keeps the index on the
        // entry that moved into the freed slot. Fire itself never queues, so the list does not
        // grow while this loop runs.
        for (int i = 0; i < _delayed.Count; i++)
        {
            if (_delayed[i].Item3 > now) continue;
            (Watched w, byte peer, _) = _delayed[i];
            _delayed.RemoveAt(i--);
            Fire(w, peer);
        }
    }

    // --- collection -------------------------------------------------------

    private void CollectTeammates()
    {
        _teammates.Clear();
        _present.Clear();
        foreach (RemotePlayer g in _rt.Ghosts.All)
        {
            // A teammate counts only if it has a peer, is visible and alive, is on this game's
            // level, and has sent state within the last 5 seconds.
            if (g?.Peer == null) continue;
            if (!g.IsVisible || g.IsDead || g.Hp <= 0f) continue;
            if (g.LevelId != _rt.LevelId) continue;
            if (_rt.Session.Now - g.Peer.LastStateReceivedAt >= 5f) continue;
            _teammates.Add((g.Peer.Id, g.Position));
            _present.Add(g.Peer.Id);
        }
    }

    // --- scene scan -------------------------------------------------------

    private void Scan(int level)
    {
        // Only live components are kept in the map, so triggers destroyed since the last scan lose
        // their Watched, occupancy included.
        var previous = new Dictionary<nint, Watched>();
        foreach (Watched w in _watched)
            if (Il2CppUtil.Alive(w.Comp)) previous[w.Comp.Pointer] = w;
        _watched.Clear();
        // Pending entries from the same level survive; Fire checks that their component is still
        // alive.
        if (level != _level) _delayed.Clear();
        _level = level;
        Scans++;
        // Read once per scan and used only for the touch-trigger layer filter.
        int playerLayer = PlayerLayer();

        // On the first run level only the first boss's touch trigger is watched; patrol, group and
        // set-target triggers are not scanned there.
        if (level == FirstRunLevel)
        {
            ScanFirstBoss(previous);
            return;
        }

        // The true argument includes inactive objects; Inside checks activity at test time, so a
        // trigger that is switched on later starts matching without a rescan.
        foreach (UnityEngine.Object o in Il2CppUtil.Each<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<PatrolTrigger>(), true)))
        {
            PatrolTrigger patrol = o?.TryCast<PatrolTrigger>();
            if (patrol == null) continue;
            if (previous.TryGetValue(patrol.Pointer, out Watched known))
            {
                _watched.Add(known);
                continue;
            }
            var monsters = new List<int>();
            try
            {
                // If reading the list throws, the list stays empty and the trigger is skipped.
                foreach (int id in Il2CppUtil.Each<int>(patrol.actorSettingIDList)) monsters.Add(id);
            }
            catch { }
            if (monsters.Count > 0)
                Add(new Watched
                {
                    Kind = Kind.Patrol, Comp = patrol, Patrol = patrol,
                    UseDistance = patrol.UseDisCheck, Radius = patrol.Radius, Monsters = monsters.ToArray()
                });
        }

        foreach (UnityEngine.Object o in Il2CppUtil.Each<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<GroupTrigger>(), true)))
        {
            GroupTrigger group = o?.TryCast<GroupTrigger>();
            if (group == null) continue;
            if (previous.TryGetValue(group.Pointer, out Watched known))
            {
                _watched.Add(known);
                continue;
            }
            var monsters = new List<int>();
            try
            {
                // A null MonstersID list leaves the group unwatched, like an empty one.
                var ids = group.MonstersID;
                if (ids is not null)
                    foreach (int id in Il2CppUtil.Each<int>(ids)) monsters.Add(id);
            }
            catch { }
            if (monsters.Count > 0)
                Add(new Watched
                {
                    Kind = Kind.Group, Comp = group, Group = group,
                    UseDistance = group.UseDisCheck, Radius = group.Radius, Monsters = monsters.ToArray()
                });
        }

        foreach (UnityEngine.Object o in Il2CppUtil.Each<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<TouchTrigger>(), true)))
        {
            TouchTrigger touch = o?.TryCast<TouchTrigger>();
            if (touch == null) continue;
            if (previous.TryGetValue(touch.Pointer, out Watched known))
            {
                _watched.Add(known);
                continue;
            }
            // Only triggers that would react to the player's layer.
            try
            {
                // The trigger is kept only if its mask has the player's layer bit, e.g. layer 8
                // needs bit 1 << 8 = 256. A layer of -1 skips the filter, and a mask that cannot
                // be read skips the trigger.
                if (playerLayer >= 0 && (touch.LayerMask.value & 1 << playerLayer) == 0) continue;
            }
            catch { continue; }

            var groups = new List<int>();
            var aiEvents = new List<(int, string)>();
            // Depth starts at 0, so nested sub-event lists are followed down to depth 3.
            CollectEvents(touch.EventList, groups, aiEvents, 0);
            // A touch trigger that neither summons a group nor sends an AI event has nothing to
            // replay and is not watched.
            if (groups.Count == 0 && aiEvents.Count == 0) continue;

            float delay = 0f;
            // The delay is held to 0–10 s, so 12 becomes 10 and -1 becomes 0; if it cannot be read
            // it stays 0 and the trigger fires on entry.
            try { delay = Math.Clamp(touch.EnterDelayTime, 0f, 10f); } catch { }
            Add(new Watched
            {
                Kind = Kind.Touch, Comp = touch, Touch = touch, Delay = delay,
                Groups = groups.ToArray(), AiEvents = aiEvents.ToArray()
            });
        }

        // Has its own try block, so a failure here keeps the patrol, group and touch triggers
        // already added.
        try { ScanSetTargets(previous); }
        catch (Exception ex)
        {
            if (++Failures <= 5) Log.Warn("[Triggers] looking for set-target triggers failed: " + ex.Message);
        }
    }

    private void ScanFirstBoss(Dictionary<nint, Watched> previous)
    {
        foreach (UnityEngine.Object o in Il2CppUtil.Each<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<TouchTrigger>(), true)))
        {
            TouchTrigger touch = o?.TryCast<TouchTrigger>();
            if (touch == null) continue;
            if (previous.TryGetValue(touch.Pointer, out Watched known))
            {
                _watched.Add(known);
                continue;
            }
            // A touch trigger with no event list is not considered for the first boss.
            var events = touch.EventList?.List;
            if (events is null) continue;
            foreach (TriggerEvent e in Il2CppUtil.Each<TriggerEvent>(events))
            {
                // Only the first tutorial-room event of a touch trigger is used: the break below
                // ends the loop whether or not it yielded monsters.
                if (e is null || e.EventType != TutorialRoomEvent) continue;
                // The waker may be null, which leaves the monster list empty and the trigger
                // unwatched.
                SetTargetTrigger waker = FirstBossWaker(e);
                var monsters = new List<int>();
                if (waker?.ActorSettingIDList is not null)
                {
                    foreach (MonsterNode node in Il2CppUtil.Each<MonsterNode>(waker.ActorSettingIDList))
                        if (node != null && !monsters.Contains(node.InstanceID)) monsters.Add(node.InstanceID);
                }
                if (monsters.Count > 0)
                    Add(new Watched
                    {
                        Kind = Kind.FirstBoss, Comp = touch, Touch = touch, SetTarget = waker,
                        Monsters = monsters.ToArray()
                    });
                break;
            }
        }
    }

    /// <summary>
    /// Follows the event's Room to its TutorialPreset and returns the first SetTargetTrigger under
    /// it, inactive ones included; a dead room or preset gives null.
    /// </summary>
    private static SetTargetTrigger FirstBossWaker(TriggerEvent e)
    {
        SenseGame.MonsterPreset_Rogue preset = Il2CppUtil.Alive(e.Room) ? e.Room.TutorialPreset : null;
        if (!Il2CppUtil.Alive(preset)) return null;
        return preset.GetComponentInChildren<SetTargetTrigger>(true);
    }

    /// <summary>
    /// The monster list merges both node lists by InstanceID, skipping duplicates; a list that
    /// fails to read adds nothing but does not stop the other.
    /// </summary>
    private void ScanSetTargets(Dictionary<nint, Watched> previous)
    {
        foreach (UnityEngine.Object o in Il2CppUtil.Each<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<SetTargetTrigger>(), true)))
        {
            SetTargetTrigger trigger = o?.TryCast<SetTargetTrigger>();
            if (trigger == null) continue;
            if (previous.TryGetValue(trigger.Pointer, out Watched known))
            {
                _watched.Add(known);
                continue;
            }
            var monsters = new List<int>();
            try
            {
                var nodes = trigger.ActorSettingIDList;
                if (nodes is not null)
                {
                    foreach (MonsterNode node in Il2CppUtil.Each<MonsterNode>(nodes))
                        if (node != null && !monsters.Contains(node.InstanceID)) monsters.Add(node.InstanceID);
                }
            }
            catch { }
            try
            {
                var custom = trigger.CustomActorSettingIDList;
                if (custom is not null)
                {
                    foreach (SetTargetTrigger.CustomSetTarget entry in Il2CppUtil.Each<SetTargetTrigger.CustomSetTarget>(custom))
                        if (entry?.Node != null && !monsters.Contains(entry.Node.InstanceID)) monsters.Add(entry.Node.InstanceID);
                }
            }
            catch { }
            if (monsters.Count > 0)
                Add(new Watched { Kind = Kind.SetTarget, Comp = trigger, SetTarget = trigger, Monsters = monsters.ToArray() });
        }
    }

    /// <summary>
    /// Caches the name, position and each collider's world bounds at scan time; a reused Watched
    /// keeps these cached values for as long as its component lives.
    /// </summary>
    private void Add(Watched w)
    {
        w.Name = w.Comp.name;
        w.Origin = w.Comp.transform.position;
        foreach (Collider c in Il2CppUtil.Each<Collider>(w.Comp.GetComponents<Collider>()))
        {
            if (c == null) continue;
            MeshCollider mesh = c.TryCast<MeshCollider>();
            // Any collider that is not a mesh collider counts as convex and can be asked for
            // ClosestPoint.
            bool convex = mesh == null || mesh.convex;
            Bounds bounds = c.bounds;
            w.Volumes.Add((c, convex, bounds.center, bounds.extents));
        }
        // Only patrol and group triggers can set UseDistance, so every other kind needs at least
        // one collider to be watched.
        if (w.Volumes.Count == 0 && !w.UseDistance) return;
        _watched.Add(w);
    }

    /// <summary>
    /// Walks an event list and its sub-lists, at most four levels deep. Group IDs are deduplicated;
    /// AI events are not, so the same pair can be sent twice.
    /// </summary>
    private static void CollectEvents(TriggerEventList list, List<int> groups, List<(int, string)> events, int depth)
    {
        if (list is null || depth > 3) return;
        var entries = list.List;
        if (entries is null) return;
        foreach (TriggerEvent e in Il2CppUtil.Each<TriggerEvent>(entries))
        {
            if (e is null) continue;
            TriggerEventType type = e.EventType;
            if (type == SummonGroupEvent)
            {
                if (!groups.Contains(e.ID)) groups.Add(e.ID);
            }
            else if (type == AiEventEvent && !string.IsNullOrEmpty(e.AIEventString))
            {
                events.Add((e.ID, e.AIEventString));
            }
            CollectEvents(e.SubEventList, groups, events, depth + 1);
        }
    }

    /// <summary>
    /// Prefers the character controller's layer, falls back to the safe root's layer, and returns
    /// -1 when neither can be read.
    /// </summary>
    private static int PlayerLayer()
    {
        try
        {
            Player player = GameState.LocalPlayer;
            CharacterController controller = player?.GetCharacterController();
            if (Il2CppUtil.Alive(controller)) return controller.gameObject.layer;
            Transform root = GameState.SafeRoot(player);
            return root != null ? root.gameObject.layer : -1;
        }
        catch
        {
            return -1;
        }
    }

    // --- occupancy --------------------------------------------------------

    private static bool Inside(Watched w, Vector3 feet)
    {
        // The first boss's volumes use one point 1 unit above the feet, tested against bounds with
        // the wider margin, and never ask the collider itself.
        if (w.Kind == Kind.FirstBoss)
        {
            foreach (var v in w.Volumes)
            {
                if (TeammateTriggerRules.InBounds(feet.x, feet.y + 1f, feet.z,
                        v.Center.x, v.Center.y, v.Center.z, v.Extents.x, v.Extents.y, v.Extents.z, FirstBossMargin))
                    return w.Comp.gameObject.activeInHierarchy;
            }
            return false;
        }

        // The radius test runs first and, on a hit, also needs the component to be enabled; the
        // volume path below checks only that the object is active.
        bool inside = w.UseDistance &&
                      TeammateTriggerRules.InRadius(feet.x - w.Origin.x, feet.y - w.Origin.y, feet.z - w.Origin.z, w.Radius);
        if (inside) return w.Comp.isActiveAndEnabled;

        foreach (var v in w.Volumes)
        {
            // Each sample height is first tested against the cached bounds, which is cheap, and
            // only a point inside them is checked against the collider.
            foreach (float h in TeammateTriggerRules.SampleHeights)
            {
                float y = feet.y + h;
                if (!TeammateTriggerRules.InBounds(feet.x, y, feet.z,
                        v.Center.x, v.Center.y, v.Center.z, v.Extents.x, v.Extents.y, v.Extents.z, 0.35f))
                    continue;
                // A dead or disabled collider stops the checks for this volume, and the test moves
                // on to the next one.
                if (!Il2CppUtil.Alive(v.Collider) || !v.Collider.enabled) break;
                // A non-convex mesh cannot answer ClosestPoint; its bounds decide.
                if (!v.Convex)
                {
                    inside = true;
                    break;
                }
                Vector3 probe = Il2CppUtil.MakeVec3(feet.x, y, feet.z);
                Vector3 closest = v.Collider.ClosestPoint(probe);
                // For a convex collider ClosestPoint returns the probe itself when the probe is
                // inside, so Touches judges the offset between the two.
                if (TeammateTriggerRules.Touches(closest.x - probe.x, closest.y - probe.y, closest.z - probe.z))
                {
                    inside = true;
                    break;
                }
            }
            if (inside) break;
        }
        return inside && w.Comp.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// First-boss entries take their own path, delayed touches are queued, and everything else
    /// fires at once. A queued touch fires even if the teammate has left by then.
    /// </summary>
    private void Entered(Watched w, byte peer, float now)
    {
        if (w.Kind == Kind.FirstBoss)
        {
            FireFirstBoss(w, peer, now);
            return;
        }
        if (w.Kind == Kind.Touch && w.Delay > 0f)
        {
            _delayed.Add((w, peer, now + w.Delay));
            return;
        }
        Fire(w, peer);
    }

    // --- effects ----------------------------------------------------------

    private void Fire(Watched w, byte peer)
    {
        // Triggers destroyed since the scan are skipped and do not count as entries.
        if (!Il2CppUtil.Alive(w.Comp)) return;
        Entries++;
        try
        {
            // A FirstBoss entry reaches Fire only from the delayed queue filled in FireFirstBoss,
            // and it wakes the boss through the set-target path.
            if (w.Kind == Kind.Touch) FireTouch(w, peer);
            else if (w.Kind is Kind.SetTarget or Kind.FirstBoss) FireSetTarget(w, peer);
            else FirePatrol(w, peer);
        }
        catch (Exception ex)
        {
            if (++Failures <= 5)
                Log.Warn($"[Triggers] {w.Kind} trigger '{w.Name}' for peer {peer} failed: {ex.Message}");
        }
    }

    private void FirePatrol(Watched w, byte peer)
    {
        // Sends the trigger's patrol event only when at least one sleeping monster this game runs
        // is listed. Every other listed monster has its tree held while the event goes out.
        ActorManager actors = ActorManager.Instance;
        if (actors is null) return;
        int waiting = 0;
        _held.Clear();
        try
        {
            foreach (int id in w.Monsters)
            {
                Monster m = null;
                try { m = actors.GetActorBySettingID(id); } catch { }
                if (!Il2CppUtil.Alive(m)) continue;
                int instance = GameState.MonsterInstanceId(m);
                bool ours = !RemoteMonsterRegistry.IsRemote(m.Pointer) && _rt.Authority.IsMine(instance) &&
                            !GameState.IsNpc(m) && !GameState.IsHelper(m);
                if (!ours)
                {
                    // Monsters this game does not run sit the event out.
                    _held.Add((m, m._ForceDisableBT));
                    // Holds the monster's tree so the broadcast SendPatrolEvent does not wake a
                    // monster another game runs.
                    m._ForceDisableBT = true;
                }
                else if (m.IsSleep())
                {
                    waiting++;
                }
            }
            // With no sleeping owned monster no event is sent; the finally block still releases
            // the held trees.
            if (waiting == 0) return;
            if (w.Patrol != null) w.Patrol.SendPatrolEvent();
            else w.Group?.SendPatrolEvent();
        }
        finally
        {
            // Each flag goes back to its previous value, not to false, so monsters that were
            // already held stay held.
            foreach ((Monster m, bool wasDisabled) in _held)
                if (Il2CppUtil.Alive(m)) m._ForceDisableBT = wasDisabled;
            _held.Clear();
        }

        // PatrolEvents counts monsters, not events. Logging runs while the count is 20 or less,
        // then only when it lands exactly on a multiple of 50.
        PatrolEvents += waiting;
        if (PatrolEvents <= 20 || PatrolEvents % 50 == 0)
            Log.Info($"[Triggers] peer {peer} walked into {w.Kind} trigger '{w.Name}': {waiting} waiting monster(s) this game runs were sent " +
                     $"its event ({PatrolEvents} so far)");
    }

    private void FireSetTarget(Watched w, byte peer)
    {
        // Starts listed monsters this game runs that are alive and have no target, holding the
        // others' trees as FirePatrol does.
        ActorManager actors = ActorManager.Instance;
        if (actors is null) return;
        var started = new List<Monster>();
        _held.Clear();
        try
        {
            foreach (int id in w.Monsters)
            {
                Monster m = null;
                try { m = actors.GetActorBySettingID(id); } catch { }
                if (!Il2CppUtil.Alive(m)) continue;
                int instance = GameState.MonsterInstanceId(m);
                bool ours = !RemoteMonsterRegistry.IsRemote(m.Pointer) && _rt.Authority.IsMine(instance) &&
                            !GameState.IsNpc(m) && !GameState.IsHelper(m);
                if (!ours)
                {
                    _held.Add((m, m._ForceDisableBT));
                    m._ForceDisableBT = true;
                    continue;
                }
                bool idle = false;
                // If the HP or target read throws, the monster counts as not idle.
                try { idle = m.GetHp() > 0f && !m.IsTarget(); } catch { }
                if (idle) started.Add(m);
            }
            if (started.Count == 0) return;
            // One event covers the whole trigger, however many monsters are idle.
            w.SetTarget.SendSetTargetEvent();
        }
        finally
        {
            foreach ((Monster m, bool wasDisabled) in _held)
                if (Il2CppUtil.Alive(m)) m._ForceDisableBT = wasDisabled;
            _held.Clear();
        }

        // A TargetSettingID of 0 or less, or one that cannot be read, counts as no named target.
        int targetId = 0;
        try { targetId = w.SetTarget.TargetSettingID; } catch { }
        RemotePlayer ghost = _rt.Ghosts.Get(peer);
        // A trigger without a named target aims its monsters at the player
        // who walked in.
        if (targetId <= 0 && ghost?.PlayerComp != null && CoopConfig.GhostTargeting.Value)
        {
            foreach (Monster m in started) Aim(m, ghost);
        }

        SetTargets += started.Count;
        if (SetTargets <= 20 || SetTargets % 50 == 0)
            Log.Info($"[Triggers] peer {peer} walked into set-target trigger '{w.Name}': {started.Count} waiting monster(s) this game runs were started " +
                     $"(target actor {targetId}; {SetTargets} so far)");
    }

    private static void Aim(Monster m, RemotePlayer ghost)
    {
        try
        {
            // Sets both the monster's target and its behaviour tree's Target variable; a failure
            // is only debug-logged.
            m.SetTarget(ghost.PlayerComp.Cast<IActor>(), 0);
            SharedGameObject target = m.GetBehaviourTree()?.GetVariable("Target")?.TryCast<SharedGameObject>();
            if (target is not null) target.Value = ghost.PlayerComp.gameObject;
        }
        catch (Exception ex)
        {
            Log.Debug("[Triggers] set-target aim: " + ex.Message);
        }
    }

    /// <summary>
    /// While this game's player is down, a first boss that was woken but is
    /// still hidden is shown after a second and aimed at a teammate.
    /// </summary>
    private void RevealFirstBoss(Watched w, float now)
    {
        // While the local player is alive the timer is disarmed, so a later death starts a fresh
        // one-second wait.
        if (GameState.SafeHp(GameState.LocalPlayer) > 0f)
        {
            w.RevealAt = 0f;
            return;
        }
        foreach (int id in w.Monsters)
        {
            Monster m = null;
            try { m = ActorManager.Instance?.GetActorBySettingID(id); } catch { }
            // Only a living monster this game runs that is hidden, awake and already has a target
            // qualifies.
            if (!Il2CppUtil.Alive(m) || RemoteMonsterRegistry.IsRemote(m.Pointer) ||
                !_rt.Authority.IsMine(GameState.MonsterInstanceId(m)) || GameState.SafeHp(m) <= 0f ||
                !m.IsHide() || m.IsSleep() || !m.IsTarget())
                continue;
            // The first qualifying poll arms the timer and returns: at now = 20 RevealAt becomes
            // 21, the polls up to 20.75 return early, and the poll at 21 shows the boss.
            if (w.RevealAt <= 0f)
            {
                w.RevealAt = now + 1f;
                return;
            }
            if (now < w.RevealAt) return;
            m.Show();
            // _teammates has at least one entry here because Tick returns before this loop when it
            // is empty; the first collected teammate is the one aimed at.
            RemotePlayer ghost = _rt.Ghosts.Get(_teammates[0].Id);
            if (ghost?.PlayerComp != null) Aim(m, ghost);
            Log.Info($"[Triggers] the first boss ({GameState.MonsterInstanceId(m)}) is shown: it came while this game's player was down");
        }
    }

    private void FireFirstBoss(Watched w, byte peer, float now)
    {
        try
        {
            // _Triggered stops a second wake and is set before the event is pushed.
            if (w.Touch._Triggered) return;
            Monster boss = null;
            // When several listed monsters qualify, the last one in the list becomes the boss.
            foreach (int id in w.Monsters)
            {
                Monster m = ActorManager.Instance?.GetActorBySettingID(id);
                if (Il2CppUtil.Alive(m) && !RemoteMonsterRegistry.IsRemote(m.Pointer) &&
                    _rt.Authority.IsMine(GameState.MonsterInstanceId(m)) && m.GetHp() > 0f)
                    boss = m;
            }
            // A boss that already has a target is left alone and the trigger stays unset.
            if (boss == null || boss.IsTarget()) return;

            w.Touch._Triggered = true;
            // Replays the touch trigger's own event list with the local player as the actor.
            w.Touch.PushEvent(GameState.LocalPlayer?.Cast<IActor>(), w.Touch.EventList);
            // The set-target wake follows shortly after the touch event.
            _delayed.Add((w, peer, now + FirstBossWake));
            Log.Info($"[Triggers] peer {peer} crossed the first boss's line: boss {GameState.MonsterInstanceId(boss)} is coming");
        }
        catch (Exception ex)
        {
            if (++Failures <= 5) Log.Warn("[Triggers] waking the first boss failed: " + ex.Message);
        }
    }

    private void FireTouch(Watched w, byte peer)
    {
        TouchTrigger touch = w.Touch;
        // A one-shot trigger that has already fired is skipped; looping triggers fire again.
        if (touch._Triggered && !touch.IsLoop) return;
        LevelRoot root = GameState.CurrentLevelRoot;
        ActorManager actors = ActorManager.Instance;
        InteractiveManager interactive = InteractiveManager.Instance;
        if (root == null || actors is null) return;

        foreach (int group in w.Groups)
        {
            // Groups the interactive manager reports as already summoned are skipped.
            if (interactive is not null && interactive.IsSummonActorSummoned(group)) continue;
            int ours = SimulatedMembers(root, actors, group, out int members);
            // A group with no member run by this game is not summoned here.
            if (ours == 0) continue;
            root.SummonMonsterGroup(group);
            // Replica members were gathered by SimulatedMembers for this group and are told to
            // reassert straight after the summon.
            foreach (RemoteMonster replica in _replicaMembers) replica.ReassertNow();
            GroupsSummoned++;
            Log.Info($"[Triggers] peer {peer} walked into trigger '{w.Name}': summoned group {group} ({members} monster(s), {ours} run by this game) " +
                     $"({GroupsSummoned} so far)");
        }

        foreach ((int id, string aiEvent) in w.AiEvents)
        {
            Monster m = null;
            try { m = actors.GetActorBySettingID(id); } catch { }
            // NPCs, helpers, bosses, guardians, replicas and monsters run by another game do not
            // get the AI event.
            if (!Il2CppUtil.Alive(m) || GameState.IsNpc(m) || GameState.IsHelper(m) || IsBoss(m) ||
                GameState.IsGuardian(m) || RemoteMonsterRegistry.IsRemote(m.Pointer) ||
                !_rt.Authority.IsMine(GameState.MonsterInstanceId(m)))
                continue;
            m.SendEventToBehaviorTree(aiEvent);
            if (++AiEventsSent <= 20 || AiEventsSent % 50 == 0)
                Log.Info($"[Triggers] peer {peer} walked into trigger '{w.Name}': monster {GameState.MonsterInstanceId(m)} sent its event ({AiEventsSent} so far)");
        }
    }

    /// <summary>
    /// Counts the living members of a summon group and how many of them this
    /// game runs; replica members are collected into _replicaMembers.
    /// </summary>
    private int SimulatedMembers(LevelRoot root, ActorManager actors, int group, out int members)
    {
        // Example: four living members, one a replica and one an NPC, give members 4 and a return
        // of 2; only the replica goes into _replicaMembers.
        members = 0;
        int ours = 0;
        _replicaMembers.Clear();
        var settings = root.AllActorSettings;
        if (settings is null) return 0;
        foreach (SceneSettingDef.ActorSetting setting in settings)
        {
            if (setting is null || setting._SummonGroupID != group) continue;
            Monster m = null;
            try { m = actors.GetActorBySettingID(setting._ActorInstanceID); } catch { }
            if (!Il2CppUtil.Alive(m)) continue;
            members++;
            RemoteMonster replica = RemoteMonsterRegistry.ByMonster(m.Pointer);
            if (replica != null) _replicaMembers.Add(replica);
            else if (!GameState.IsNpc(m) && _rt.Authority.IsMine(GameState.MonsterInstanceId(m))) ours++;
        }
        return ours;
    }

    private static bool IsBoss(Monster m)
    {
        try
        {
            // A missing _Define gives a null type, which matches neither boss type and returns
            // false.
            GameDef.ActorType? type = m._Define?.MyActorType;
            return type == BossActorType || type == GreatBossActorType;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// One entry per trigger component. Kind decides which of the typed trigger fields are set and
    /// which effect Fire runs.
    /// </summary>
    private sealed class Watched
    {
        public Kind Kind;
        public Behaviour Comp;
        public PatrolTrigger Patrol;
        public GroupTrigger Group;
        public TouchTrigger Touch;
        public SetTargetTrigger SetTarget;
        public string Name;
        public Vector3 Origin;
        public bool UseDistance;
        public float Radius;
        public float Delay;
        /// <summary>
        /// Zero or less means the reveal timer is not armed.
        /// </summary>
        public float RevealAt;
        public readonly List<(Collider Collider, bool Convex, Vector3 Center, Vector3 Extents)> Volumes = new();
        public int[] Monsters = Array.Empty<int>();
        public int[] Groups = Array.Empty<int>();
        public (int, string)[] AiEvents = Array.Empty<(int, string)>();
        /// <summary>
        /// Per-peer inside state for this trigger, updated each poll and kept across rescans along
        /// with the rest of the entry.
        /// </summary>
        public readonly TriggerOccupancy Occupancy = new();
    }

    private enum Kind : byte
    {
        Patrol = 0,
        Group = 1,
        Touch = 2,
        SetTarget = 3,
        FirstBoss = 4,
    }
}
