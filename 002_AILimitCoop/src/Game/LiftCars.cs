using LevelEdit;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// The level's lift cars. While a car moves, a remote player standing on it is drawn
/// at the height the car's recorded track gives; while it stands still, the player
/// is drawn at their own height and the rider is told where the car rests.
/// </summary>
public static class LiftCars
{
    /// <summary>
    /// Position is re-read every tick. Centre is the collider bounds' offset from Position, taken
    /// at scan time, and Extents are half-sizes. Gone tells riders that hold the car to let go of
    /// it.
    /// </summary>
    public sealed class Car
    {
        internal Elevator Lift;
        internal Transform Tf;
        internal Vector3 Position;
        internal Vector3 Centre;
        internal Vector3 Extents;
        internal bool Gone;
        internal readonly CarTrack Track = new();
    }

    public static bool Enabled = true;
    private static readonly List<Car> _cars = new();
    private static int _level = -1;
    private static float _nextScan;

    public static int Count => _cars.Count;

    public static void Clear()
    {
        // Mark each car Gone before dropping it, so that a rider still holding it leaves on its
        // next DrawHeight.
        foreach (var c in _cars) c.Gone = true;
        _cars.Clear();
        _level = -1;
        _nextScan = 0;
    }

    /// <summary>
    /// Forgets all cars when the level changes, rescans every five seconds, drops
    /// cars whose lift is gone and records each remaining car's height.
    /// </summary>
    public static void Tick(float now, int levelId)
    {
        if (levelId != _level) { Clear(); _level = levelId; }
        // Clear sets _nextScan to 0, so the first tick on a new level scans at once.
        if (now >= _nextScan) { _nextScan = now + 5f; Scan(); }

        // Walk backwards so that RemoveAt does not skip the next car.
        for (var i = _cars.Count - 1; i >= 0; i--)
        {
            var c = _cars[i];
            try
            {
                if (!Il2CppUtil.Alive(c.Lift) || c.Tf == null)
                {
                    c.Gone = true;
                    _cars.RemoveAt(i);
                    continue;
                }
                c.Position = c.Tf.position;
                c.Track.Push(now, c.Position.y);
            }
            catch
            {
                c.Gone = true;
                _cars.RemoveAt(i);
            }
        }
    }

    private static void Scan()
    {
        try
        {
            foreach (var lift in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType<Elevator>()))
            {
                if (lift == null || lift.Elevator_Car == null) continue;
                var known = false;
                foreach (var c in _cars)
                    if (c.Lift.Pointer == lift.Pointer) { known = true; break; }
                if (known) continue;

                var car = new Car { Lift = lift, Tf = lift.Elevator_Car, Position = lift.Elevator_Car.position };

                // The car's extent is the union of its solid, enabled colliders; a car
                // without any is not tracked.
                var seen = false;
                var bounds = new Bounds();
                foreach (var col in Il2CppUtil.Each(car.Tf.GetComponentsInChildren<Collider>(true)))
                {
                    if (col == null || col.isTrigger || !col.enabled) continue;
                    // Start from the first collider's bounds, not the default Bounds, which would
                    // pull the origin into the union.
                    if (!seen) { bounds = col.bounds; seen = true; }
                    else bounds.Encapsulate(col.bounds);
                }
                if (!seen) continue;
                // Stored relative to the car, so the extent follows the car as Position updates.
                car.Centre = bounds.center - car.Position;
                car.Extents = bounds.extents;
                _cars.Add(car);
            }
        }
        catch (System.Exception e) { Log.Debug("[Lift] car scan: " + e.Message); }
    }

    /// <summary>
    /// Horizontal footprint test. A rider mounts with a margin of 0 and stays with a margin of 0.5.
    /// For example, with Extents.x 1.5, staying allows up to 2 m from the centre on x.
    /// </summary>
    private static bool Over(Car c, float x, float z, float margin) =>
        Mathf.Abs(x - (c.Position.x + c.Centre.x)) <= c.Extents.x + margin &&
        Mathf.Abs(z - (c.Position.z + c.Centre.z)) <= c.Extents.z + margin;

    /// <summary>
    /// Whether a height lies within the car's vertical extent, allowing half a metre
    /// below it and two and a half metres above it.
    /// </summary>
    private static bool Inside(Car c, float y)
    {
        var top = c.Position.y + c.Centre.y;
        // For example, with a centre at y 10 and Extents.y 1, heights from 8.5 to 13.5 count as
        // inside.
        return y >= top - c.Extents.y - 0.5f && y <= top + c.Extents.y + 2.5f;
    }

    /// <summary>
    /// The height to draw a remote player at. <paramref name="car"/> is held by the
    /// caller, one per rider. A player only mounts a car that is not moving and that
    /// they stand over and within; they leave it when it goes, when they step off it
    /// or when it stops with them outside its height.
    /// </summary>
    public static float DrawHeight(RideFollower rider, ref Car car, float x, float y, float z, float delay, float now)
    {
        if (!Enabled || _cars.Count == 0)
        {
            if (car != null) { car = null; rider.Leave(); }
            return y;
        }
        if (car != null && (car.Gone || !rider.Aboard || !Over(car, x, z, 0.5f)))
        { car = null; rider.Leave(); }

        if (car == null)
        {
            foreach (var c in _cars)
                if (!c.Track.Moving && Over(c, x, z, 0) && Inside(c, y)) { car = c; break; }
            if (car == null) return y;
        }

        if (!car.Track.Moving)
        {
            if (!Inside(car, y)) { car = null; rider.Leave(); return y; }
            // At rest, the player is drawn at their own height, and the rider only learns where
            // the car stands.
            rider.Rest(y, car.Position.y, delay);
            return y;
        }

        var drawn = rider.Draw(y, car.Track, delay, now);
        var shift = Mathf.Abs(drawn - y);
        // Only shifts above 1 mm count. These totals are never reset here.
        if (shift > 0.001f)
        {
            Corrected++;
            if (shift > LargestShift) LargestShift = shift;
        }
        return drawn;
    }

    public static int Corrected;
    public static float LargestShift;
}
