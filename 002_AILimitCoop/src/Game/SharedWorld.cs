/*
 * Keeps doors, levers and elevators in step across a co-op session, with the host's copy as the
 * authority. Tick rescans the level's interactive objects once per second. On the host it samples
 * each object and broadcasts it; on a client it applies whatever the state book holds that differs
 * from what was last applied. Client actions become requests, resent every 0.75 s until answered,
 * and the host reapplies them, republishes, and replies with an acknowledged snapshot. The
 * _applying flag is set while this code drives game objects, so the hook entry points ignore the
 * changes it causes itself.
 */
using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using LevelEdit;
using UnityEngine;

namespace AILimitCoop.Game;

public sealed partial class SharedWorld
{
    /// <summary>
    /// Per-object record. Door, Lever and Lift are filled by casts, and Sample and Apply test Door
    /// first, then Lever, and otherwise treat the object as a lift.
    /// </summary>
    private sealed class Entry
    {
        public InteractiveObject Object;
        public Door Door;
        public PushTrigger Lever;
        public Elevator Lift;
        /// <summary>
        /// On the host this is the last sampled and sent state; on a client it is the last applied
        /// state. It is only meaningful while HasState is true.
        /// </summary>
        public WorldStateMsg State;
        public bool HasState;
        /// <summary>
        /// Set on a client after it acts on a door or lever locally and is waiting for the host to
        /// confirm the request.
        /// </summary>
        public bool Optimistic;
        public float NextSend;
        public float NextSample;
        /// <summary>
        /// Rate-limits the per-object warning in Tick to one every 10 s.
        /// </summary>
        public float SuppressUntil;
        /// <summary>
        /// -1 means the lift's own stored state has not been read yet; ApplyLift reads it lazily
        /// once.
        /// </summary>
        public int OwnStored = -1;
    }

    private readonly CoopRuntime _runtime;
    private readonly Session _session;
    private readonly Dictionary<int, Entry> _objects = new();
    private readonly WorldStateBook _book = new();
    /// <summary>
    /// At most one outstanding client request per object id, with its next retry time; a newer
    /// request for the same object replaces the older one.
    /// </summary>
    private readonly Dictionary<int, (WorldRequestMsg Request, float Retry)> _pending = new();
    private readonly List<int> _scratch = new();
    /// <summary>
    /// Host-side, per peer id: the peer generation, subscription and highest request number
    /// handled, so resent requests get a reply without being reapplied.
    /// </summary>
    private readonly Dictionary<byte, (uint Generation, uint Subscription, uint Request, float LastSeen)> _requests = new();
    private int _level = -1;
    private uint _epoch;
    private uint _subscription;
    private uint _request;
    private float _nextScan;
    private float _nextSubscribe;
    private bool _applying;
    private bool _hostPresent;

    public int Count => _objects.Count;
    public bool Applying => _applying;
    /// <summary>
    /// The host reports its own counter and a client reports the state book's epoch.
    /// </summary>
    public uint Epoch => _session.IsHost ? _epoch : _book.Epoch;

    public SharedWorld(CoopRuntime runtime)
    {
        _runtime = runtime;
        _session = runtime.Session;
        _session.OnWorldState += Receive;
        _session.OnWorldRequest += Request;
        // A peer that subscribes from the host's current level immediately gets every state the
        // host has sampled, sent to that peer alone.
        _session.OnWorldSubscribe += peer =>
        {
            if (!Active || !_session.IsHost || peer.LastState?.LevelId != _level) return;
            foreach (var entry in _objects.Values)
                if (entry.HasState) _session.SendWorldState(entry.State, true, peer.Id);
        };
        _session.OnSessionEnded += _ => Clear();
    }

    public void Clear()
    {
        _level = -1;
        _objects.Clear();
        _pending.Clear();
        _requests.Clear();
        // Resets the book to no level and subscription 0.
        _book.Begin(-1, 0);
        _nextScan = _nextSubscribe = 0f;
        _hostPresent = false;
    }

    /// <summary>
    /// Requires the tracked level to match the game's current level. Between a level change and the
    /// next Tick it is false, so incoming messages are dropped.
    /// </summary>
    private bool Active => _runtime.GameActive && !_runtime.Loading && _session.IsConnected &&
                           _level == _runtime.LevelId && _level >= 0;

    private bool HostHere
    {
        get
        {
            // Peer 0 is taken as the host. It counts as present only if it is on the same level,
            // not loading, and its last state arrived less than 5 s ago.
            var host = _session.GetPeer(0);
            return host?.LastState?.LevelId == _level &&
                   (host.LastState!.Flags & PlayerFlags.Loading) == 0 &&
                   _session.Now - host.LastStateReceivedAt < 5f;
        }
    }

    /// <summary>
    /// Pre-increments and skips 0, so 0 keeps meaning unset. For example, uint.MaxValue wraps to 0
    /// and becomes 1.
    /// </summary>
    private static uint Next(ref uint value) => ++value == 0 ? ++value : value;

    public void Tick(float now)
    {
        // Same conditions as Active except the level match, because this method is what adopts the
        // new level.
        if (!_runtime.GameActive || _runtime.Loading || !_session.IsConnected || _runtime.LevelId < 0) return;
        // On a level change everything is cleared, and the epoch and subscription advance so that
        // messages tied to the old level no longer match.
        if (_level != _runtime.LevelId)
        {
            Clear();
            _level = _runtime.LevelId;
            Next(ref _epoch);
            Next(ref _subscription);
            _book.Begin(_level, _subscription);
        }

        if (now >= _nextScan)
        {
            _nextScan = now + 1f;
            Scan();
        }

        // When the host's presence flips, a client starts a fresh subscription and drops pending
        // requests. It subscribes at once and marks every entry unapplied, so the next state is
        // applied as a first state: snapped, not animated.
        if (_session.IsClient && HostHere != _hostPresent)
        {
            _hostPresent = HostHere;
            _book.Begin(_level, Next(ref _subscription));
            _pending.Clear();
            _nextSubscribe = 0f;
            foreach (var entry in _objects.Values)
            {
                entry.HasState = false;
                entry.Optimistic = false;
            }
        }
        if (_session.IsClient && now >= _nextSubscribe)
        {
            _session.SubscribeWorld(_level, _subscription);
            // Resubscribes every 10 s once the book holds states, and every 2 s while it is still
            // empty.
            _nextSubscribe = now + (_book.Count > 0 ? 10f : 2f);
        }

        foreach (var entry in _objects.Values)
        {
            if (!entry.Object.Alive()) continue;
            try
            {
                // A client applies a book state only if it differs by sequence or epoch from the
                // last applied one, so each state is applied once.
                if (_session.IsHost) Publish(entry, now);
                else if (_book.TryGet(entry.Object.InteractiveID, out var state) &&
                         (!entry.HasState || entry.State.Sequence != state.Sequence || entry.State.Epoch != state.Epoch))
                    Apply(entry, state, false);
            }
            catch (Exception e)
            {
                if (now >= entry.SuppressUntil)
                {
                    entry.SuppressUntil = now + 10f;
                    Log.Warn($"[World] object {entry.Object.InteractiveID}: {e.Message}");
                }
            }
        }

        // Due ids are collected first because the second loop rewrites _pending. Requests from an
        // older book epoch are dropped; the rest are resent with a new 0.75 s deadline.
        _scratch.Clear();
        foreach (var item in _pending)
            if (now >= item.Value.Retry) _scratch.Add(item.Key);
        foreach (int id in _scratch)
        {
            if (!_pending.TryGetValue(id, out var pending)) continue;
            if (pending.Request.Epoch != _book.Epoch) _pending.Remove(id);
            else
            {
                _session.RequestWorld(pending.Request);
                _pending[id] = (pending.Request, now + 0.75f);
            }
        }
    }

    /// <summary>
    /// Registers objects that are new or have been replaced by a different instance under the same
    /// id, skipping dead ones and ids of 0 or less. Doors and elevators are always kept; other
    /// objects only if they are push triggers that PhysicalLever accepts. Entries whose object has
    /// died are then removed.
    /// </summary>
    private void Scan()
    {
        var objects = InteractiveManager.Instance?.InteractiveList;
        if (objects == null) return;
        foreach (var kv in objects)
        {
            var o = kv.Value;
            if (!o.Alive() || o.InteractiveID <= 0) continue;
            if (_objects.TryGetValue(o.InteractiveID, out var old) && old.Object == o) continue;
            var e = new Entry { Object = o, Door = o.TryCast<Door>(), Lift = o.TryCast<Elevator>() };
            if (e.Door == null && e.Lift == null)
            {
                e.Lever = o.TryCast<PushTrigger>();
                if (!PhysicalLever(e.Lever)) continue;
            }
            _objects[o.InteractiveID] = e;
        }
        _scratch.Clear();
        foreach (var kv in _objects) if (!kv.Value.Object.Alive()) _scratch.Add(kv.Key);
        foreach (int id in _scratch) _objects.Remove(id);
    }

    /// <summary>
    /// Accepts a lever only if it has 1 to 64 events and each event is an animation, an
    /// enable/disable, or a state change aimed at a door or elevator in the manager's list. A null
    /// event, a missing sub-event list, or any other event type rejects the whole lever.
    /// </summary>
    private static bool PhysicalLever(PushTrigger lever)
    {
        var list = lever?.EventList?.List;
        if (list == null || list.Count == 0 || list.Count > 64) return false;
        bool physical = false;
        foreach (TriggerEvent e in list)
        {
            if (e == null || e.SubEventList == null || e.SubEventList.List?.Count <= 0) return false;
            switch (e.EventType)
            {
                case TriggerEventType.PlayAnimationByName:
                case TriggerEventType.DisableObject:
                case TriggerEventType.EnableObject:
                    physical = true;
                    break;
                case TriggerEventType.StateChange:
                    var target = InteractiveManager.Instance?.InteractiveList;
                    if (target == null || !target.TryGetValue(e.ID, out var door) ||
                        door.TryCast<Door>() == null && door.TryCast<Elevator>() == null) return false;
                    physical = true;
                    break;
                default:
                    return false;
            }
        }
        return physical;
    }

    /// <summary>
    /// Starts from the last state so that Revision, Sequence and Motion carry forward, and raises
    /// any of them that is 0 to 1.
    /// </summary>
    private WorldStateMsg Sample(Entry e)
    {
        var m = e.State;
        m.Level = _level;
        m.ObjectId = e.Object.InteractiveID;
        m.Epoch = _epoch;
        m.Revision = m.Revision == 0 ? 1u : m.Revision;
        m.Sequence = m.Sequence == 0 ? 1u : m.Sequence;
        if (e.Door != null)
        {
            m.Kind = WorldKind.Door;
            m.Value = e.Door.IsOpen ? 1 : 0;
        }
        else if (e.Lever != null)
        {
            m.Kind = WorldKind.Lever;
            // A looping lever keeps its last published value once it has one, because ApplyLever
            // never leaves a looping lever triggered.
            m.Value = e.Lever.IsLoop && e.HasState ? e.State.Value : e.Lever.Triggered ? 1 : 0;
        }
        else
        {
            var lift = e.Lift;
            m.Kind = WorldKind.Lift;
            m.Value = lift._Floor;
            m.LastFloor = Math.Max(1, lift._LastFloor);
            m.StoredState = InteractiveManager.Instance.GetInteractiveStateModelByID(lift.InteractiveID)?.State ?? 0;
            m.Working = lift.IsWorking;
            m.Up = lift._IsUp;
            m.Motion = m.Motion == 0 ? 1u : m.Motion;
            // A lift without a car or target list, or whose floor is outside 1..Count, yields
            // default, which Publish then checks with Valid.
            if (lift.Elevator_Car == null || lift.TargetPositionList == null || m.Value < 1 ||
                m.Value > lift.TargetPositionList.Count) return default;
            var car = lift.Elevator_Car.position;
            var start = lift._StartPos;
            m.X = car.x; m.Y = car.y; m.Z = car.z;
            m.StartX = start.x; m.StartY = start.y; m.StartZ = start.z;
            m.Timer = Math.Max(0f, lift._Timer);
            m.Duration = Math.Max(0.01f, lift._MoveTime);
            m.StartDelay = lift._StartDelayTimer;
            m.EndDelay = lift._EndDelayTimer;
        }
        return m;
    }

    /// <summary>
    /// Returns early until either NextSample or NextSend is due, unless forced, and samples at most
    /// every 0.1 s. A change means the value, Working or StoredState differs, or the call was
    /// forced. Unchanged states are still resent when NextSend passes: every 0.1 s while a lift
    /// works and every 2 s otherwise. Sequence advances on every send.
    /// </summary>
    private void Publish(Entry e, float now, bool force = false)
    {
        if (!force && now < e.NextSample && now < e.NextSend) return;
        e.NextSample = now + 0.1f;
        var sample = Sample(e);
        if (!sample.Valid) return;
        // A forced looping lever is published as 1 with a new revision, so clients replay it even
        // if the previous value was already 1.
        if (force && e.Lever?.IsLoop == true) sample.Value = 1;
        bool changed = (!e.HasState || sample.Value != e.State.Value || sample.Working != e.State.Working ||
                        sample.StoredState != e.State.StoredState) || force;
        // Revision advances only on a change after the first state. Motion advances when a lift
        // changes while working, which makes clients restart the car's motion.
        if (changed && e.HasState)
        {
            Next(ref sample.Revision);
            if (sample.Kind == WorldKind.Lift && sample.Working) Next(ref sample.Motion);
        }
        if (!changed && now < e.NextSend) return;
        Next(ref sample.Sequence);
        e.State = sample;
        e.HasState = true;
        e.NextSend = now + (sample.Working ? 0.1f : 2.0f);
        // The flag is false only for unchanged heartbeats of a working lift.
        _session.SendWorldState(sample, changed || !sample.Working);
    }

    private void Receive(WorldStateMsg m)
    {
        // Client only, and only for messages the book accepts. An object not yet scanned is
        // skipped here; Tick applies the book's state once the object is registered.
        if (!Active || !_session.IsClient || !_book.Accept(m)) return;
        if (!_objects.TryGetValue(m.ObjectId, out var e)) return;
        Apply(e, m, false);
    }

    private void Apply(Entry e, WorldStateMsg m, bool hostAction)
    {
        // The message kind byte must match the entry's role: 1 for a door, 2 for a lever, 3 for a
        // lift.
        if (!e.Object.Alive() || (byte)m.Kind != (e.Door != null ? 1 : e.Lever != null ? 2 : 3)) return;
        // first means nothing has been applied yet in this epoch; first states snap into place,
        // and later ones animate.
        bool first = !e.HasState || e.State.Epoch != m.Epoch;
        bool changed = first || e.State.Revision != m.Revision;
        // True when an optimistic local request already shows this value and the message either
        // acknowledges it or carries a newer revision than the request was based on, so the
        // animation is not replayed.
        bool pendingValue = e.Optimistic && _pending.TryGetValue(m.ObjectId, out var pendingLocal) &&
                            pendingLocal.Request.Value == m.Value &&
                            (m.AckRequest == pendingLocal.Request.Request ||
                             WorldStateMsg.Newer(m.Revision, pendingLocal.Request.Revision));
        // An unacknowledged message still at the exact revision the request was built on predates
        // the host handling it. It is ignored so the optimistic local change does not snap back.
        if (!hostAction && e.Optimistic && _pending.TryGetValue(m.ObjectId, out var pendingSnapshot) &&
            m.Epoch == pendingSnapshot.Request.Epoch && m.Revision == pendingSnapshot.Request.Revision &&
            m.AckRequest != pendingSnapshot.Request.Request) return;
        _applying = true;
        try
        {
            if (e.Door != null)
            {
                bool current = e.Door.IsOpen == (m.Value != 0);
                // The door is updated when the revision changed or its open state disagrees with
                // the message.
                if ((changed || !current) && !pendingValue) ApplyDoor(e.Door, m.Value != 0, !first || hostAction);
            }
            else if (e.Lever != null)
            {
                // A looping lever's Triggered flag is always false, so only a revision change
                // replays it.
                if ((changed || (!e.Lever.IsLoop && e.Lever.Triggered != (m.Value != 0))) && !pendingValue)
                    ApplyLever(e.Lever, m.Value != 0, !first || hostAction);
            }
            else ApplyLift(e, m, first);
            e.State = m;
            e.HasState = true;
            // The pending request ends when it is acknowledged, when the epoch moved on, or when
            // the host's revision is newer than the one the request was based on.
            if (!_pending.TryGetValue(m.ObjectId, out var pending) || m.AckRequest == pending.Request.Request ||
                m.Epoch != pending.Request.Epoch || WorldStateMsg.Newer(m.Revision, pending.Request.Revision))
            {
                e.Optimistic = false;
                _pending.Remove(m.ObjectId);
            }
        }
        finally { _applying = false; }
    }

    /// <summary>
    /// Writes the open flag, the interactive state (without saving the archive), occlusion and
    /// navigation obstacles. It plays the open or close animation only when animate is set and the
    /// state actually flips; otherwise it plays the hold animation. For example, an already open
    /// door told to open with animate set plays OpenHoldAnim.
    /// </summary>
    private static void ApplyDoor(Door door, bool open, bool animate)
    {
        bool change = door.IsOpen != open;
        door._IsOpen = open;
        InteractiveManager.Instance.ChangeInteractiveStateAndDontSaveArchive(door.InteractiveID, open ? 1 : 0);
        if (door.Occlusions != null) foreach (var item in door.Occlusions) if (item != null) item.open = open;
        if (door.NavObstacles != null) foreach (var item in door.NavObstacles) if (item != null) item.enabled = !open;
        string anim = animate && change ? open ? door.OpenAnim : door.CloseAnim : open ? door.OpenHoldAnim : door.CloseHoldAnim;
        if (door.MyAnimator != null && !string.IsNullOrEmpty(anim)) door.MyAnimator.Play(anim);
    }

    /// <summary>
    /// Looping levers are never left triggered.
    /// </summary>
    private void ApplyLever(PushTrigger lever, bool triggered, bool animate)
    {
        lever._Triggered = triggered && !lever.IsLoop;
        InteractiveManager.Instance.ChangeInteractiveStateAndDontSaveArchive(lever.InteractiveID, triggered ? 1 : 0);
        foreach (TriggerEvent e in lever.EventList.List)
        {
            switch (e.EventType)
            {
                case TriggerEventType.PlayAnimationByName:
                    if (e.TargetAnimator == null) break;
                    // An untriggered lever resets its target animator to its default pose by
                    // rebinding it and evaluating it at time 0.
                    if (!triggered)
                    {
                        e.TargetAnimator.Rebind();
                        e.TargetAnimator.Update(0f);
                        break;
                    }
                    string anim = animate ? e.AnimName : e.AnimName_Hold;
                    if (!string.IsNullOrEmpty(anim)) e.TargetAnimator.Play(anim);
                    break;
                case TriggerEventType.DisableObject:
                case TriggerEventType.EnableObject:
                    // An EnableObject target is active exactly when the lever is triggered; a
                    // DisableObject target is the reverse.
                    if (e.MyTransform != null) e.MyTransform.gameObject.SetActive(e.EventType == TriggerEventType.EnableObject == triggered);
                    break;
                case TriggerEventType.StateChange:
                    // Only the host drives state-change targets. Clients receive those doors' and
                    // lifts' own states instead.
                    if (_session.IsHost && triggered && _objects.TryGetValue(e.ID, out var target))
                    {
                        if (target.Door != null) ApplyDoor(target.Door, e.State != 0, animate);
                        else if (target.Lift != null) target.Lift.SetElevatorState(e.State);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// newMotion is true on a first state or when the host's motion counter changed.
    /// </summary>
    private static void ApplyLift(Entry e, WorldStateMsg m, bool first)
    {
        var lift = e.Lift;
        var targets = lift.TargetPositionList;
        if (targets == null || m.Value < 1 || m.Value > targets.Count || lift.Elevator_Car == null || lift.Elevator_CarScript == null) return;
        bool newMotion = first || e.State.Motion != m.Motion;
        lift._Floor = m.Value;
        lift._LastFloor = m.LastFloor;
        lift._IsUp = m.Up;
        lift.TargetPoint = targets[m.Value - 1];
        if (lift.TargetPoint == null) return;

        if (e.OwnStored < 0)
        {
            try { e.OwnStored = InteractiveManager.Instance.GetInteractiveStateModelByID(lift.InteractiveID)?.State ?? 0; }
            catch { e.OwnStored = 0; }
        }
        // If the host reports a stored state of 0 while this lift's own stored state is positive,
        // the lift keeps its own.
        int stored = m.StoredState == 0 && e.OwnStored > 0 ? e.OwnStored : m.StoredState;
        InteractiveManager.Instance.ChangeInteractiveStateAndDontSaveArchive(lift.InteractiveID, stored);

        if (m.Working)
        {
            // For a new motion the car is stopped, placed at the host's car position and
            // restarted, and then the host's timers overwrite those StartMove set.
            if (newMotion)
            {
                if (lift.IsWorking) lift.StopMove();
                lift.Elevator_Car.position = new Vector3(m.X, m.Y, m.Z);
                lift.StartMove();
                lift._Timer = m.Timer;
                lift._StartDelayTimer = m.StartDelay;
                lift._EndDelayTimer = m.EndDelay;
            }
            // During an ongoing move it adopts the host's path and duration. It keeps the later
            // timer and the smaller delays, so the car never steps backward.
            if (lift.IsWorking)
            {
                lift._StartPos = new Vector3(m.StartX, m.StartY, m.StartZ);
                lift._MoveTime = m.Duration;
                lift._Timer = Math.Max(lift._Timer, m.Timer);
                lift._StartDelayTimer = Math.Min(lift._StartDelayTimer, m.StartDelay);
                lift._EndDelayTimer = Math.Min(lift._EndDelayTimer, m.EndDelay);
            }
        }
        else if (first || e.State.Working || e.State.Value != m.Value || lift.IsWorking)
        {
            if (lift.IsWorking) lift.StopMove();
            else
            {
                lift.Elevator_Car.position = lift.TargetPoint.position;
                lift.CarStopAnimControl();
            }
            lift._IsWorking = false;
        }
    }

    /// <summary>
    /// Needs a state from the book's current epoch. The request carries that state's revision so
    /// the host and Apply can tell stale messages from acknowledgements. Only doors and levers are
    /// applied optimistically; lifts wait for the host.
    /// </summary>
    private void Queue(Entry e, int value)
    {
        if (!e.HasState || e.State.Epoch != _book.Epoch) return;
        var request = new WorldRequestMsg
        {
            Level = _level, ObjectId = e.Object.InteractiveID, Kind = e.State.Kind, Value = value,
            Epoch = e.State.Epoch, Revision = e.State.Revision,
            Subscription = _subscription, Request = Next(ref _request)
        };
        _pending[request.ObjectId] = (request, Time.realtimeSinceStartup + 0.75f);
        e.Optimistic = e.Lift == null;
        _session.RequestWorld(request);
    }

    /// <summary>
    /// Handles door hooks with values 0 or 1 only. A client queues a request, while the host zeroes
    /// NextSend so its next Tick publishes.
    /// </summary>
    public void StateChanged(int id, int value)
    {
        if (_applying || !Active || !_objects.TryGetValue(id, out var e) || e.Door == null || value is not (0 or 1)) return;
        if (_session.IsClient) Queue(e, value);
        else e.NextSend = 0f;
    }

    /// <summary>
    /// Runs after a lever reports it has been triggered. The host forces a publish, so even looping
    /// levers get a new revision.
    /// </summary>
    public void LeverUsed(PushTrigger lever)
    {
        if (_applying || !Active || lever == null || !lever.Triggered || !_objects.TryGetValue(lever.InteractiveID, out var e) || e.Lever == null) return;
        if (_session.IsClient) Queue(e, 1);
        else Publish(e, Time.realtimeSinceStartup, true);
    }

    /// <summary>
    /// Returning true lets the lift start locally. That happens on the host, for unknown lifts, or
    /// while the host is absent.
    /// </summary>
    public bool BeforeLiftStart(Elevator lift)
    {
        if (_applying || !Active || lift == null || !_objects.TryGetValue(lift.InteractiveID, out var e)) return true;
        if (_session.IsHost) return true;
        if (!HostHere) return true;
        // A client requests the floor the lift currently reports, then restores the last host
        // state and returns false, so the car only moves once the host's state arrives.
        int originalFloor = lift._Floor;
        Queue(e, originalFloor);
        if (e.HasState)
        {
            lift._Floor = e.State.Value;
            lift._LastFloor = e.State.LastFloor;
            lift._IsUp = e.State.Up;
            if (lift.TargetPositionList != null && e.State.Value <= lift.TargetPositionList.Count)
                lift.TargetPoint = lift.TargetPositionList[e.State.Value - 1];
            InteractiveManager.Instance.ChangeInteractiveStateAndDontSaveArchive(lift.InteractiveID,
                e.State.StoredState == 0 && e.OwnStored > 0 ? e.OwnStored : e.State.StoredState);
        }
        return false;
    }

    /// <summary>
    /// Compares squared distances to a 12-unit radius around the object, a door's or lever's move
    /// target, the lift car and each call bar. A position that is not finite never counts as near.
    /// </summary>
    private bool Near(Peer peer, Entry e)
    {
        var p = peer.LastState;
        if (p == null || !float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z)) return false;
        var at = new Vector3(p.X, p.Y, p.Z);
        if ((at - e.Object.transform.position).sqrMagnitude <= 12f * 12f) return true;
        if (e.Door?.MoveTarget != null && (at - e.Door.MoveTarget.position).sqrMagnitude <= 12f * 12f) return true;
        if (e.Lever?.MoveTarget != null && (at - e.Lever.MoveTarget.position).sqrMagnitude <= 12f * 12f) return true;
        if (e.Lift != null)
        {
            if (e.Lift.Elevator_Car != null && (at - e.Lift.Elevator_Car.position).sqrMagnitude <= 12f * 12f) return true;
            if (e.Lift.TargetBarList != null)
            {
                foreach (var bar in e.Lift.TargetBarList)
                    if (bar != null && (at - bar.transform.position).sqrMagnitude <= 12f * 12f) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Uses a 3-unit radius. A NaN position fails every comparison, and exceptions while reading
    /// bars count as not near.
    /// </summary>
    private static bool NearCallBar(Peer peer, Elevator lift)
    {
        var p = peer.LastState;
        if (p == null || lift.TargetBarList == null) return false;
        var at = new Vector3(p.X, p.Y, p.Z);
        try
        {
            foreach (var bar in lift.TargetBarList)
                if (bar != null && (at - bar.transform.position).sqrMagnitude <= 3f * 3f) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Host only, for the current level and epoch and a known object that already has a state. It
    /// publishes first so that the revision it compares against is fresh.
    /// </summary>
    private void Request(Peer peer, WorldRequestMsg m)
    {
        if (!Active || !_session.IsHost || m.Level != _level || m.Epoch != _epoch ||
            !_objects.TryGetValue(m.ObjectId, out var e) || !e.HasState) return;
        e.NextSample = 0f;
        Publish(e, Time.realtimeSinceStartup);
        // A request number that is not newer than the last one handled for the same peer
        // generation and subscription is a resend. It is answered but not reapplied.
        bool cached = _requests.TryGetValue(peer.Id, out var last) && last.Generation == peer.Generation &&
                      last.Subscription == m.Subscription && !WorldStateMsg.Newer(m.Request, last.Request);
        // Reapplies only when the request was built on the current revision and the peer is near
        // the object.
        bool reapply = !cached && m.Kind == e.State.Kind && m.Revision == e.State.Revision && Near(peer, e);
        _requests[peer.Id] = (peer.Generation, m.Subscription, cached ? last.Request : m.Request, Time.realtimeSinceStartup);
        bool forcePublish = false;
        if (reapply)
        {
            _applying = true;
            try
            {
                if (e.Lift != null)
                {
                    bool carActive = e.Lift.CheckElevatorActive();
                    bool localBar = !carActive && NearCallBar(peer, e.Lift);
                    // Whether the lift may move is decided by the policy, with the car's activity
                    // or the peer standing at a call bar as input.
                    if (LiftRequestPolicy.CanMove(e.Lift.IsWorking, e.Lift._Floor, m.Value,
                        e.Lift.TargetPositionList?.Count ?? 0, carActive || localBar,
                        !carActive && NearCarButton(peer, e.Lift), e.Lift._IsUp))
                        e.Lift.OnElevaror_BarPush(m.Value);
                }
                else if (e.Door != null)
                {
                    // Opening is always allowed, but closing only when the door allows repeated
                    // interaction.
                    if (m.Value != e.State.Value && (m.Value == 1 || e.Door.RepeatInteractive))
                        ApplyDoor(e.Door, m.Value == 1, true);
                }
                else if (m.Value == 1 && (e.State.Value == 0 || e.Lever.IsLoop))
                {
                    ApplyLever(e.Lever, true, true);
                    forcePublish = true;
                }
            }
            finally { _applying = false; }
        }
        e.NextSample = 0f;
        Publish(e, Time.realtimeSinceStartup, forcePublish);
        // The snapshot's sequence is advanced and stored so the next send is newer. The
        // acknowledgement is set only on the copy sent to the requesting peer.
        var snapshot = e.State;
        Next(ref snapshot.Sequence); e.State = snapshot;
        snapshot.AckRequest = m.Request;
        _session.SendWorldState(snapshot, true, peer.Id);
    }

    public void LogObjects()
    {
        // Dumps every tracked object, with lift bars, to the log.
        Log.Info($"[World] level={_level} epoch={Epoch} objects={Count} pending={_pending.Count}");
        foreach (var e in _objects.Values)
        {
            Log.Info($"[World] id={e.Object.InteractiveID} kind={(e.Door != null ? "Door" : e.Lift != null ? "Lift" : "Lever")} state={e.State.Value} stored={e.State.StoredState} revision={e.State.Revision} motion={e.State.Motion} working={e.Lift?.IsWorking} timer={e.Lift?._Timer:F2} open={e.Door?.IsOpen} triggered={e.Lever?.Triggered} position={e.Object.transform.position} car={e.Lift?.Elevator_Car?.position}");
            if (e.Lift?.TargetBarList != null)
                foreach (var bar in e.Lift.TargetBarList)
                    if (bar != null) Log.Info($"[World bar] lift={e.Object.InteractiveID} target={bar.TargetFloor} position={bar.transform.position} move={bar.MoveTarget?.position}");
        }
    }

    /// <summary>
    /// Works only under the read-only saves profile. It drives the game's own handlers so the
    /// normal hooks run; a lift only moves to an in-range floor while idle.
    /// </summary>
    public void TestUse(int id, int value)
    {
        if (!InstanceProfile.ReadOnlySaves || !Active || !_objects.TryGetValue(id, out var e)) return;
        if (e.Door != null) e.Door.OnOpenChest();
        else if (e.Lever != null) e.Lever.PushEvent();
        else if (value >= 1 && value <= e.Lift.TargetPositionList.Count && !e.Lift.IsWorking) e.Lift.OnElevaror_BarPush(value);
    }

    public void TestBar(int id, int floor)
    {
        // Pushes the first call bar that targets the given floor.
        if (!InstanceProfile.ReadOnlySaves || !Active || !_objects.TryGetValue(id, out var e) || e.Lift?.TargetBarList == null) return;
        foreach (var bar in e.Lift.TargetBarList)
            if (bar != null && bar.TargetFloor == floor)
            {
                bar.Push();
                return;
            }
    }
}
