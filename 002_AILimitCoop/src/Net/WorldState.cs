/*
 * Wire messages for shared world objects (doors, levers and lifts), plus a book of their latest
 * states. WorldSubscribeMsg (type 40) and WorldRequestMsg (41) carry a level, generation and
 * subscription. WorldStateMsg (42) carries one object's state, with extra motion fields only for
 * lifts. Read methods expect the type byte to be consumed already and throw FormatException on any
 * invalid field or leftover bytes. WorldStateBook is reset by Begin for one level and
 * subscription, then keeps the newest accepted state per object id, ordered by epoch, sequence and
 * revision with wraparound-aware comparison.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.Net
{
    public struct WorldSubscribeMsg
    {
        public int Level;
        public uint Generation;
        public uint Subscription;
        public void Write(NetWriter w)
        {
            w.Byte(40);
            w.Int(Level);
            w.UInt(Generation);
            w.UInt(Subscription);
        }
        public static WorldSubscribeMsg Read(NetReader r)
        {
            var m = new WorldSubscribeMsg { Level = r.Int(), Generation = r.UInt(), Subscription = r.UInt() };
            // Level may be 0 but not negative; Generation and Subscription must be nonzero.
            if (m.Level < 0 || m.Generation == 0 || m.Subscription == 0 || r.Remaining != 0)
                throw new FormatException("Invalid world subscription");
            return m;
        }
    }

    public struct WorldRequestMsg
    {
        public int Level, ObjectId, Value;
        public WorldKind Kind;
        public uint Generation, Subscription, Epoch, Revision, Request;

        public void Write(NetWriter w)
        {
            w.Byte(41);
            w.Int(Level); w.Int(ObjectId); w.Byte((byte)Kind); w.Int(Value);
            w.UInt(Generation); w.UInt(Subscription); w.UInt(Epoch); w.UInt(Revision); w.UInt(Request);
        }

        public static WorldRequestMsg Read(NetReader r)
        {
            var m = new WorldRequestMsg
            {
                Level = r.Int(), ObjectId = r.Int(), Kind = (WorldKind)r.Byte(), Value = r.Int(),
                Generation = r.UInt(), Subscription = r.UInt(), Epoch = r.UInt(), Revision = r.UInt(), Request = r.UInt()
            };
            // Every counter must be nonzero, and the id, kind and value must pass the same check
            // used for states.
            if (!WorldStateMsg.ValidObject(m.Level, m.ObjectId, m.Kind, m.Value) ||
                m.Generation == 0 || m.Subscription == 0 || m.Epoch == 0 || m.Revision == 0 || m.Request == 0 || r.Remaining != 0)
                throw new FormatException("Invalid world request");
            return m;
        }
    }

    public struct WorldStateMsg
    {
        public int Level, ObjectId, Value, LastFloor, StoredState;
        public WorldKind Kind;
        public uint Generation, Subscription, Epoch, Revision, Sequence, Motion, AckRequest;
        public bool Working, Up;
        public float X, Y, Z, StartX, StartY, StartZ, Timer, Duration, StartDelay, EndDelay;

        /// <summary>
        /// a is newer when a - b, taken as a signed 32-bit value, is positive. Newer(1, 0xFFFFFFFF)
        /// is true because 1 - 0xFFFFFFFF wraps to 2; equal values are never newer.
        /// </summary>
        public static bool Newer(uint a, uint b) => unchecked((int)(a - b)) > 0;

        public static bool ValidObject(int level, int id, WorldKind kind, int value)
        {
            if (level < 0 || id < 0) return false;
            switch (kind)
            {
                // Doors and levers carry 0 or 1, lifts carry a floor from 1 to 256, and any other
                // kind is invalid.
                case WorldKind.Door: case WorldKind.Lever: return value >= 0 && value <= 1;
                case WorldKind.Lift: return value >= 1 && value <= 256;
                default: return false;
            }
        }

        /// <summary>
        /// Lift fields are checked only for lifts. Generation and Subscription are not part of
        /// Valid: Read checks both, and WorldStateBook.Accept checks Subscription.
        /// </summary>
        public bool Valid =>
            ValidObject(Level, ObjectId, Kind, Value) && Epoch != 0 && Revision != 0 && Sequence != 0 &&
            (Kind != WorldKind.Lift ||
             (LastFloor >= 1 && LastFloor <= 256 && StoredState >= 0 && StoredState <= 256 && Motion != 0 &&
              FinitePosition(X, Y, Z) && FinitePosition(StartX, StartY, StartZ) &&
              float.IsFinite(Timer) && Timer >= 0 && Timer <= 86400 &&
              float.IsFinite(Duration) && Duration > 0 && Duration <= 86400 &&
              float.IsFinite(StartDelay) && Math.Abs(StartDelay) <= 3600 &&
              float.IsFinite(EndDelay) && Math.Abs(EndDelay) <= 3600));

        private static bool FinitePosition(float x, float y, float z) =>
            float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z) &&
            Math.Abs(x) < 1e6f && Math.Abs(y) < 1e6f && Math.Abs(z) < 1e6f;

        public void Write(NetWriter w)
        {
            if (!Valid) throw new FormatException("Invalid world state");
            w.Byte(42);
            w.Int(Level); w.Int(ObjectId); w.Byte((byte)Kind); w.Int(Value);
            w.UInt(Generation); w.UInt(Subscription); w.UInt(Epoch); w.UInt(Revision); w.UInt(Sequence); w.UInt(AckRequest);
            // Doors and levers end here; lifts append 53 more bytes (Motion, two ints, a flags
            // byte and ten floats).
            if (Kind != WorldKind.Lift) return;
            w.UInt(Motion);
            w.Int(LastFloor); w.Int(StoredState);
            // Bit 0 is Working and bit 1 is Up; Read rejects any flags value above 3.
            w.Byte((byte)((Working ? 1 : 0) | (Up ? 2 : 0)));
            w.Float(X); w.Float(Y); w.Float(Z);
            w.Float(StartX); w.Float(StartY); w.Float(StartZ);
            w.Float(Timer); w.Float(Duration); w.Float(StartDelay); w.Float(EndDelay);
        }

        public static WorldStateMsg Read(NetReader r)
        {
            var m = new WorldStateMsg
            {
                Level = r.Int(), ObjectId = r.Int(), Kind = (WorldKind)r.Byte(), Value = r.Int(),
                Generation = r.UInt(), Subscription = r.UInt(), Epoch = r.UInt(), Revision = r.UInt(),
                Sequence = r.UInt(), AckRequest = r.UInt()
            };
            if (m.Kind == WorldKind.Lift)
            {
                m.Motion = r.UInt();
                m.LastFloor = r.Int(); m.StoredState = r.Int();
                var flags = r.Byte();
                if (flags > 3) throw new FormatException("Invalid lift flags");
                m.Working = (flags & 1) != 0; m.Up = (flags & 2) != 0;
                m.X = r.Float(); m.Y = r.Float(); m.Z = r.Float();
                m.StartX = r.Float(); m.StartY = r.Float(); m.StartZ = r.Float();
                m.Timer = r.Float(); m.Duration = r.Float(); m.StartDelay = r.Float(); m.EndDelay = r.Float();
            }
            if (!m.Valid || m.Generation == 0 || m.Subscription == 0 || r.Remaining != 0)
                throw new FormatException("Invalid world state");
            return m;
        }
    }

    public sealed class WorldStateBook
    {
        private readonly Dictionary<int, WorldStateMsg> _states = new Dictionary<int, WorldStateMsg>();
        public int Level { get; private set; } = -1;
        public uint Subscription { get; private set; }
        public uint Epoch { get; private set; }
        public int Count => _states.Count;
        public IEnumerable<WorldStateMsg> States => _states.Values;
        public void Begin(int level, uint subscription)
        {
            // Epoch 0 means no epoch has been seen yet, so the next valid state sets it.
            Level = level; Subscription = subscription; Epoch = 0; _states.Clear();
        }
        public bool TryGet(int id, out WorldStateMsg state) => _states.TryGetValue(id, out state);
        public bool Accept(WorldStateMsg m)
        {
            // States for another level or subscription are dropped, and so is every state while
            // the subscription is 0.
            if (!m.Valid || m.Level != Level || m.Subscription != Subscription || Subscription == 0)
                return false;
            if (Epoch != m.Epoch)
            {
                // An older epoch is ignored; a newer one replaces the whole set, so all stored
                // objects are cleared before this one is stored.
                if (Epoch != 0 && !WorldStateMsg.Newer(m.Epoch, Epoch)) return false;
                Epoch = m.Epoch; _states.Clear();
            }
            if (_states.TryGetValue(m.ObjectId, out var old))
            {
                // For a known object the kind must not change and the sequence must be strictly
                // newer; the revision may stay equal or advance but never go back. Stored seq 5
                // rev 3 accepts seq 6 with rev 3 or 4, and rejects seq 5 or rev 2.
                if (old.Kind != m.Kind || !WorldStateMsg.Newer(m.Sequence, old.Sequence) ||
                    (old.Revision != m.Revision && !WorldStateMsg.Newer(m.Revision, old.Revision)))
                    return false;
            }
            else if (_states.Count >= 8192) return false;
            // New objects beyond 8192 stored entries are refused by the check above, while updates
            // to stored ones still pass.
            _states[m.ObjectId] = m; return true;
        }
    }
}
