using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AILimitCoop.Game;

// Lets teammates set off the level triggers the host's game reacts to.
//
// Every poll, the positions of the teammates in the same level are tested against the
// scene's patrol, group and touch triggers. A patrol or group trigger that is entered
// sends its patrol event, with only this machine's own sleeping monsters left to react
// to it. A touch trigger that is entered summons its monster groups when this machine
// runs members of them. It also sends its behaviour tree events to the monsters this
// machine owns. Touch triggers wait out their own enter delay first.
public sealed class TeammateTriggers
{
    private readonly CoopRuntime _rt;
    private const float PollInterval = 0.25f;
    // A level change rescans at once; this catches triggers that appear mid run.
    private const float ScanInterval = 15f;
    private enum Kind : byte { Patrol, Group, Touch }

    private sealed class Watched
    {
        public Kind Kind;
        public Behaviour Comp;
        public PatrolTrigger Patrol;
        public GroupTrigger Group;
        public TouchTrigger Touch;
        public string Name;
        public Vector3 Origin;
        // One entry per collider on the trigger's object, with its bounds taken once at
        // scan time. Anything but a non-convex mesh collider counts as convex.
        public readonly List<(Collider C, bool Convex, Vector3 Center, Vector3 Extents)> Volumes = new();
        public bool UseDistance;
        public float Radius;
        public float Delay;
        public int[] Monsters = Array.Empty<int>();
        // Groups and AI events are only filled for touch triggers.
        public int[] Groups = Array.Empty<int>();
        public (int Setting, string Event)[] AiEvents = Array.Empty<(int, string)>();
        public readonly TriggerOccupancy Occupancy = new();
    }

    private readonly List<Watched> _watched = new();
    // Touch trigger entries waiting out their own enter delay.
    private readonly List<(Watched W, byte Peer, float At)> _delayed = new();
    private readonly List<(byte Peer, Vector3 Pos)> _teammates = new();
    private readonly HashSet<byte> _present = new();
    private readonly List<(Monster M, bool Was)> _held = new();
    private int _level = -1;
    private float _nextPoll;
    private float _nextScan;

    public int Scans;
    public int Entries;
    public int PatrolEvents;
    public int GroupsSummoned;
    public int AiEventsSent;
    public int Failures;
    private readonly List<RemoteMonster> _replicaMembers = new();

    public TeammateTriggers(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnSessionEnded += _ => Clear();
    }

    public string Describe() =>
        $"teammateTriggers(watched={_watched.Count} scans={Scans} entries={Entries} patrol={PatrolEvents} groups={GroupsSummoned} " +
        $"aiEvents={AiEventsSent} failures={Failures})";

    public void Clear()
    {
        _watched.Clear();
        _delayed.Clear();
        _level = -1;
        _nextScan = 0;
    }

    public void Tick(float now)
    {
        int lvl = GameState.CurrentLevelId;
        // Any gate that fails drops every watched trigger and pending delay, so the next pass that
        // gets through rescans from scratch.
        if (!_rt.Session.IsConnected || !_rt.GameActive || _rt.Loading || GameState.IsLoadingLevel ||
            !CoopConfig.SyncMonsters.Value || !MonsterSyncClient.LocalOnlyApplies(lvl))
        {
            if (_level != -1) Clear();
            return;
        }
        // Polling runs at most every PollInterval seconds; calls in between only do the gate
        // checks above.
        if (now < _nextPoll) return;
        _nextPoll = now + PollInterval;

        CollectTeammates();
        if (_teammates.Count == 0)
        {
            // Nobody to guide, so nothing should read as entered when they next arrive.
            foreach (var w in _watched) w.Occupancy.Clear();
            return;
        }

        // The scan comes after collecting teammates, so a level with nobody in it is never
        // scanned.
        if (lvl != _level || now >= _nextScan)
        {
            _nextScan = now + ScanInterval;
            try { Scan(lvl); }
            catch (Exception e)
            {
                Failures++;
                Log.Warn("[Triggers] looking for scene triggers failed: " + e.Message);
            }
        }

        foreach (var w in _watched)
        {
            foreach (var (peer, pos) in _teammates)
            {
                bool inside;
                // A collider that throws while being tested counts as not inside rather than
                // stopping the poll.
                try { inside = Inside(w, pos); }
                catch { inside = false; }
                // Only the change from outside to inside fires; a teammate who stays inside does
                // not fire again each poll.
                if (w.Occupancy.Update(peer, inside))
                    Entered(w, peer, now);
            }
            // Occupancy of peers who are no longer present is dropped, so they count as new
            // entries when they come back.
            w.Occupancy.Retain(_present);
        }
        // The index steps back after each removal so the entry moved into its slot is not skipped.
        for (int i = 0; i < _delayed.Count; i++)
        {
            if (_delayed[i].At > now) continue;
            var due = _delayed[i];
            _delayed.RemoveAt(i--);
            // A delayed entry fires even if the teammate has left the trigger by then.
            Fire(due.W, due.Peer);
        }
    }

    private void CollectTeammates()
    {
        _teammates.Clear();
        _present.Clear();
        foreach (var r in _rt.Ghosts.All)
        {
            // Dead, hidden or zero health teammates do not set off triggers.
            if (r?.Peer == null || !r.IsVisible || r.IsDead || r.Hp <= 0) continue;
            if (r.LevelId != _rt.LevelId) continue;
            // A teammate whose state is five seconds old or more is left out, so a stalled peer
            // does not keep setting off triggers.
            if (_rt.Session.Now - r.Peer.LastStateReceivedAt >= 5f) continue;
            _teammates.Add((r.Peer.Id, r.Position));
            _present.Add(r.Peer.Id);
        }
    }

    // Finds every patrol, group and touch trigger in the loaded scenes, inactive ones
    // included, and keeps the entries of components that are already watched.
    private void Scan(int lvl)
    {
        // Entries are keyed by the native object pointer, so a rescan keeps their occupancy and
        // collider list.
        var prior = new Dictionary<nint, Watched>();
        foreach (var w in _watched)
            if (Il2CppUtil.Alive(w.Comp)) prior[w.Comp.Pointer] = w;
        _watched.Clear();
        // Pending delays are only dropped on a level change; a periodic rescan keeps them.
        if (lvl != _level) _delayed.Clear();
        _level = lvl;
        Scans++;
        // Touch triggers whose layer mask leaves out the local player's layer are skipped.
        int playerLayer = PlayerLayer();

        foreach (var o in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<PatrolTrigger>(), true)))
        {
            var t = o?.TryCast<PatrolTrigger>();
            if (t == null) continue;
            if (prior.TryGetValue(t.Pointer, out var keep)) { _watched.Add(keep); continue; }
            var ids = new List<int>();
            try { foreach (var id in Il2CppUtil.Each(t.actorSettingIDList)) ids.Add(id); } catch { }
            // A patrol trigger with no monsters to wake is not watched.
            if (ids.Count == 0) continue;
            Add(new Watched { Kind = Kind.Patrol, Comp = t, Patrol = t,
                UseDistance = t.UseDisCheck, Radius = t.Radius, Monsters = ids.ToArray() });
        }
        foreach (var o in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<GroupTrigger>(), true)))
        {
            var t = o?.TryCast<GroupTrigger>();
            if (t == null) continue;
            if (prior.TryGetValue(t.Pointer, out var keep)) { _watched.Add(keep); continue; }
            var ids = new List<int>();
            try
            {
                var arr = t.MonstersID;
                if (arr != null)
                    foreach (var id in Il2CppUtil.Each(arr)) ids.Add(id);
            }
            catch { }
            if (ids.Count == 0) continue;
            Add(new Watched { Kind = Kind.Group, Comp = t, Group = t,
                UseDistance = t.UseDisCheck, Radius = t.Radius, Monsters = ids.ToArray() });
        }
        foreach (var o in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<TouchTrigger>(), true)))
        {
            var t = o?.TryCast<TouchTrigger>();
            if (t == null) continue;
            if (prior.TryGetValue(t.Pointer, out var keep)) { _watched.Add(keep); continue; }
            try
            {
                // A layer of -1 means the local player's layer could not be found, and then no
                // touch trigger is skipped.
                if (playerLayer >= 0 && (t.LayerMask.value & (1 << playerLayer)) == 0) continue;
            }
            catch { continue; }
            var groups = new List<int>();
            var events = new List<(int, string)>();
            CollectEvents(t.EventList, groups, events, 0);
            // A touch trigger with neither a group to summon nor an event to send is not watched.
            if (groups.Count == 0 && events.Count == 0) continue;
            float delay = 0;
            // The enter delay is held to 0 to 10 seconds, and stays 0 if it cannot be read.
            try { delay = Math.Clamp(t.EnterDelayTime, 0f, 10f); } catch { }
            Add(new Watched { Kind = Kind.Touch, Comp = t, Touch = t, Delay = delay,
                Groups = groups.ToArray(), AiEvents = events.ToArray() });
        }
    }

    private void Add(Watched w)
    {
        w.Name = w.Comp.name;
        w.Origin = w.Comp.transform.position;
        foreach (var c in Il2CppUtil.Each(w.Comp.GetComponents<Collider>()))
        {
            if (c == null) continue;
            var mc = c.TryCast<MeshCollider>();
            // Only a mesh collider with convex turned off is non-convex; every other collider type
            // counts as convex.
            bool convex = mc == null || mc.convex;
            // Bounds are taken once here; a collider that moves afterwards keeps the bounds it had
            // at scan time.
            var b = c.bounds;
            w.Volumes.Add((c, convex, b.center, b.extents));
        }
        // No colliders and no radius is nothing to test, so it is not kept.
        if (w.Volumes.Count == 0 && !w.UseDistance) return;
        _watched.Add(w);
    }

    // Collects group summons and AI events, following sub event lists only to a shallow
    // depth so a malformed loop cannot stall the poll.
    private static void CollectEvents(TriggerEventList list, List<int> groups, List<(int, string)> events, int depth)
    {
        // Depth starts at 0, so at most four levels of lists are read: the top list and three
        // nested below it.
        if (list == null || depth > 3) return;
        var items = (Il2CppSystem.Collections.Generic.List<TriggerEvent>)list.List;
        if (items == null) return;
        foreach (var ev in Il2CppUtil.Each(items))
        {
            if (ev == null) continue;
            switch (ev.EventType)
            {
                case TriggerEventType.SummonGroup:
                    // A group named more than once, in the same list or in sub lists, is kept only
                    // once.
                    if (!groups.Contains(ev.ID)) groups.Add(ev.ID);
                    break;
                case TriggerEventType.SendAIEvent:
                    if (!string.IsNullOrEmpty(ev.AIEventString)) events.Add((ev.ID, ev.AIEventString));
                    break;
            }
            CollectEvents(ev.SubEventList, groups, events, depth + 1);
        }
    }

    private static int PlayerLayer()
    {
        try
        {
            var p = GameState.LocalPlayer;
            var cc = p?.GetCharacterController();
            // The character controller's layer is used first, and the safe root's layer when there
            // is no live controller.
            if (Il2CppUtil.Alive(cc)) return cc!.gameObject.layer;
            var root = GameState.SafeRoot(p);
            return root != null ? root.gameObject.layer : -1;
        }
        catch { return -1; }
    }

    // The teammate is tested at several heights above the feet, not only at the feet point.
    private static bool Inside(Watched w, Vector3 feet)
    {
        bool dist = w.UseDistance &&
                    TeammateTriggerRules.InRadius(feet.x - w.Origin.x, feet.y - w.Origin.y, feet.z - w.Origin.z, w.Radius);
        // Collider volumes are tested only when there is no radius test or the point falls outside
        // the radius.
        if (!dist)
        {
            foreach (var v in w.Volumes)
            {
                var (c, convex, center, extents) = v;
                foreach (float off in TeammateTriggerRules.SampleHeights)
                {
                    float y = feet.y + off;
                    // A sample height outside the stored bounds, with the 0.35 margin, is skipped
                    // without any native call.
                    if (!TeammateTriggerRules.InBounds(
                            feet.x, y, feet.z,
                            center.x, center.y, center.z,
                            extents.x, extents.y, extents.z,
                            0.35f))
                        continue;
                    // A collider that is gone or disabled gives no answer.
                    if (!Il2CppUtil.Alive(c) || !c.enabled) break;
                    // A non-convex mesh collider cannot answer ClosestPoint, so being inside its
                    // bounds is enough.
                    if (!convex)
                    {
                        dist = true;
                        break;
                    }
                    Vector3 from = Il2CppUtil.MakeVec3(feet.x, y, feet.z);
                    var closest = c.ClosestPoint(from);
                    // ClosestPoint gives back the point itself when it is inside, so a tiny gap
                    // counts as touching.
                    if (TeammateTriggerRules.Touches(closest.x - from.x, closest.y - from.y, closest.z - from.z))
                    {
                        dist = true;
                        break;
                    }
                }
                if (dist) break;
            }
            if (!dist) return false;
            // A collider hit needs the object to be active in the hierarchy; a radius hit further
            // down also needs the component enabled.
            return w.Comp.gameObject.activeInHierarchy;
        }
        return w.Comp.isActiveAndEnabled;
    }

    private void Entered(Watched w, byte peer, float now)
    {
        if (w.Kind == Kind.Touch && w.Delay > 0)
        {
            _delayed.Add((w, peer, now + w.Delay));
            return;
        }
        Fire(w, peer);
    }

    private void Fire(Watched w, byte peer)
    {
        // A component destroyed since the scan is skipped without counting an entry.
        if (!Il2CppUtil.Alive(w.Comp)) return;
        Entries++;
        try
        {
            if (w.Kind == Kind.Touch) FireTouch(w, peer);
            else FirePatrol(w, peer);
        }
        catch (Exception e)
        {
            // Every failure is counted, but only the first five are logged.
            if (++Failures <= 5)
                Log.Warn($"[Triggers] {w.Kind} trigger '{w.Name}' for peer {peer} failed: {e.Message}");
        }
    }

    // Sends the trigger's patrol event when at least one of this machine's own monsters
    // in it is asleep. Every other monster in it has its behaviour tree held off while
    // the event goes out, and put back afterwards.
    private void FirePatrol(Watched w, byte peer)
    {
        var actors = ActorManager.Instance;
        if (actors == null) return;
        int fired = 0;
        _held.Clear();
        try
        {
            foreach (int id in w.Monsters)
            {
                Monster m = null;
                try { m = actors.GetActorBySettingID(id); }
                catch { }
                if (!Il2CppUtil.Alive(m)) continue;
                int mid = GameState.MonsterInstanceId(m);
                // Remote replicas, monsters another machine owns, NPCs and helpers have their
                // behaviour tree forced off, so that the event only wakes this machine's own
                // monsters.
                if (RemoteMonsterRegistry.IsRemote(m.Pointer) || !_rt.Authority.IsMine(mid) || GameState.IsNpc(m) || GameState.IsHelper(m))
                {
                    // The earlier flag is kept so the finally block can put back exactly what was
                    // there.
                    _held.Add((m, m._ForceDisableBT));
                    m._ForceDisableBT = true;
                    continue;
                }
                if (!m.IsSleep()) continue;
                fired++;
            }
            // Returning here still runs the finally block, so held monsters are always put back.
            if (fired == 0) return;
            if (w.Patrol != null) w.Patrol.SendPatrolEvent();
            else w.Group?.SendPatrolEvent();
        }
        finally
        {
            foreach (var (m, was) in _held)
                if (Il2CppUtil.Alive(m)) m._ForceDisableBT = was;
            _held.Clear();
        }
        // The count grows by the number of sleeping monsters, not by one per event.
        PatrolEvents += fired;
        // The first 20 are logged, then every 50th, so busy levels do not flood the log.
        if (PatrolEvents <= 20 || PatrolEvents % 50 == 0)
            Log.Info($"[Triggers] peer {peer} walked into {w.Kind} trigger '{w.Name}': {fired} waiting monster(s) this " +
                     $"game runs were sent its event ({PatrolEvents} so far)");
    }

    private void FireTouch(Watched w, byte peer)
    {
        var t = w.Touch;
        // A one-shot trigger that has already fired stays done.
        if (t._Triggered && !t.IsLoop) return;
        var root = GameState.CurrentLevelRoot;
        var actors = ActorManager.Instance;
        var interactive = InteractiveManager.Instance;
        if (root == null || actors == null) return;

        foreach (int group in w.Groups)
        {
            // A group the game already reports as summoned is not summoned again.
            if (interactive != null && interactive.IsSummonActorSummoned(group)) continue;
            int total = SimulatedMembers(root, actors, group, out int members);
            // The group is summoned only when this machine runs at least one live member.
            if (total == 0) continue;
            root.SummonMonsterGroup(group);
            // Summoning can reset the replicated members of the group, so their state is reasserted.
            foreach (var gr in _replicaMembers) gr.ReassertNow();
            GroupsSummoned++;
            Log.Info($"[Triggers] peer {peer} walked into trigger '{w.Name}': summoned group {group} ({members} monster(s), " +
                     $"{total} run by this game) ({GroupsSummoned} so far)");
        }

        foreach (var (setting, ev) in w.AiEvents)
        {
            Monster m = null;
            try { m = actors.GetActorBySettingID(setting); }
            catch { }
            if (!Il2CppUtil.Alive(m)) continue;
            // NPCs, helpers and bosses never get touch trigger events.
            if (GameState.IsNpc(m) || GameState.IsHelper(m) || IsBoss(m)) continue;
            // Only the monsters this machine runs itself get the event.
            if (RemoteMonsterRegistry.IsRemote(m.Pointer)) continue;
            if (!_rt.Authority.IsMine(GameState.MonsterInstanceId(m))) continue;
            m.SendEventToBehaviorTree(ev);
            AiEventsSent++;
            if (AiEventsSent <= 20 || AiEventsSent % 50 == 0)
                Log.Info($"[Triggers] peer {peer} walked into trigger '{w.Name}': monster {GameState.MonsterInstanceId(m)} sent its event " +
                         $"({AiEventsSent} so far)");
        }
    }

    // Returns how many of the group's live members this machine runs itself, gives the
    // number of live members in total through members, and collects the group's replicas.
    private int SimulatedMembers(LevelRoot root, ActorManager actors, int group, out int members)
    {
        members = 0;
        int local = 0;
        // The list is shared and rebuilt on each call, so it only holds the replicas of the group
        // last counted.
        _replicaMembers.Clear();
        var settings = root.AllActorSettings;
        if (settings == null) return 0;
        foreach (var s in settings)
        {
            if (s == null || s._SummonGroupID != group) continue;
            Monster m = null;
            try { m = actors.GetActorBySettingID(s._ActorInstanceID); }
            catch { }
            if (!Il2CppUtil.Alive(m)) continue;
            members++;
            var replica = RemoteMonsterRegistry.ByMonster(m.Pointer);
            if (replica != null) _replicaMembers.Add(replica);
            else if (!GameState.IsNpc(m) && _rt.Authority.IsMine(GameState.MonsterInstanceId(m))) local++;
        }
        return local;
    }

    private static bool IsBoss(Monster m)
    {
        try
        {
            var t = m._Define?.MyActorType;
            return t == GameDef.ActorType.BOSS || t == GameDef.ActorType.HARD_BOSS;
        }
        catch { return false; }
    }
}
