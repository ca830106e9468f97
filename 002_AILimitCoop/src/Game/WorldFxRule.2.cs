using System;
using System.Collections.Generic;
using AILimitCoop.Util;

namespace AILimitCoop.Game
{
    /// The decisions behind remote visual copies kept small enough to test plainly.
    public static class WorldFxRule
    {
        public const float OwnRadius = 22f;      // an effect near my own body counts as mine
        public const float EnemyRadius = 30f;    // and near an enemy I am fighting
        public const float ProjectileRadius = 6f;
        /// <summary>
        /// Fifteen updates per second, about 0.067 s between moves.
        /// </summary>
        public const float MoveInterval = 1f / 15f;
        /// <summary>
        /// Compared squared, so a move needs a length of at least 0.1, that is 0.01 squared.
        /// </summary>
        public const float MinMove = 0.1f;
        public const float MinTurnDegrees = 5f;

        /// Why an effect belongs on this client. The reasons are ordered by
        /// how directly the effect touches what this player can see.
        public static WorldFxReason Why(bool localAlive, float px, float py, float pz, float ex, float ey, float ez,
                                        IReadOnlyList<(float x, float y, float z)> fightingSimulated,
                                        IReadOnlyList<(float x, float y, float z)> projectiles = null)
        {
            // Checked first and only while the local player is alive, so a dead player's position
            // never claims effects; closeness to me outranks the other reasons.
            if (localAlive && Sq(ex - px, ey - py, ez - pz) <= OwnRadius * OwnRadius)
            {
                return WorldFxReason.NearMe;
            }
            if (Near(fightingSimulated, ex, ey, ez, EnemyRadius))
            {
                return WorldFxReason.NearMyEnemy;
            }
            if (Near(projectiles, ex, ey, ez, ProjectileRadius))
            {
                return WorldFxReason.NearMyProjectile;
            }
            return WorldFxReason.None;
        }

        private static bool Near(IReadOnlyList<(float x, float y, float z)> points, float x, float y, float z, float radius)
        {
            // A null list, such as omitted projectiles, means nothing is near.
            if (points == null) return false;
            for (int i = 0; i < points.Count; i++)
            {
                (float px, float py, float pz) = points[i];
                // Squared distance against squared radius; a point exactly on the radius counts as
                // near.
                if (Sq(x - px, y - py, z - pz) <= radius * radius) return true;
            }
            return false;
        }

        private static float Sq(float x, float y, float z) => x * x + y * y + z * z;

        /// Whether a copy moved enough to be worth putting on the wire.
        public static bool ShouldSendMove(float dx, float dy, float dz, float turnDegrees)
            => Sq(dx, dy, dz) >= MinMove * MinMove || turnDegrees >= MinTurnDegrees;

        /// The velocity of a move as it is sent. Zero when the time between two
        /// updates is too short or too long to mean anything, or the speed exceeds MaxSpeed.
        public static (float vx, float vy, float vz) Velocity(float dx, float dy, float dz, float seconds)
        {
            // The negated comparison also rejects NaN. Gaps at or under 0.01 s or over 0.5 s give
            // zero, so a first update after a stall sends no velocity.
            if (!(seconds > 0.01f) || seconds > 0.5f) return (0f, 0f, 0f);
            float vx = dx / seconds, vy = dy / seconds, vz = dz / seconds;
            // Compares squared lengths to avoid a square root. Example: moving 5 units in 0.05 s
            // is 100 per second, above MaxSpeed of 80, so zero is sent.
            if (Sq(vx, vy, vz) > MaxSpeed * MaxSpeed) return (0f, 0f, 0f);
            return (vx, vy, vz);
        }

        public const float TravelledFar = 1f;
        public const float MaxLead = 0.15f;
        public const float MaxSpeed = 80f;

        /// How long ahead of the last update an effect should be extrapolated,
        /// capped at MaxLead. Zero when no time has passed.
        public static float Lead(float sinceUpdate)
            => sinceUpdate <= 0f ? 0f : (sinceUpdate >= MaxLead ? MaxLead : sinceUpdate);

        /// Whether a copy can be ended now. It must have settled and been seen playing,
        /// with no particles still playing and nothing else of it still visible.
        public static bool CopyFinished(bool settled, bool sawPlaying, bool particlesPlaying, bool otherVisible)
            => settled && sawPlaying && !particlesPlaying && !otherVisible;
    }

    /// Something that can be walked over and taken belongs on the machine that
    /// dropped it. Two clients keeping their own copy of a dropped item would let
    /// both players pick up the same thing.
    public static class WorldPickupGuard
    {
        public static int Kept;
        public static int Refused;
        public static int RefusedUnspawned;

        /// A target that declares itself interactive stays with the game that
        /// spawned it. Spawning our own copy would give two pickups of one item.
        public static bool KeepLocal(string address, UnityEngine.GameObject go)
        {
            if (!IsInteractive(go)) return false;
            // Counters are plain static fields with no locking, so concurrent callers could lose
            // counts.
            Kept++;
            Remember(address);
            return true;
        }

        /// Called before anything is decoded: an address refused earlier is
        /// refused again without looking at any object.
        public static bool RefuseAddress(string address)
        {
            // An empty or null address is never refused here, because Remember never stores one.
            if (string.IsNullOrEmpty(address) || !Addresses.Contains(address)) return false;
            RefusedUnspawned++;
            return true;
        }

        public static bool RefuseCopy(string address, UnityEngine.GameObject go)
        {
            if (!IsInteractive(go)) return false;
            Refused++;
            Remember(address);
            return true;
        }

        /// Whether the object or any of its children is a kickable dropped item
        /// or an interactive object.
        public static bool IsInteractive(UnityEngine.GameObject go)
        {
            // A destroyed or missing object is not interactive.
            if (!Il2CppUtil.Alive(go)) return false;
            try
            {
                // Includes inactive children, so a pooled object that is currently disabled is
                // still recognised.
                if (go.GetComponentInChildren<DropItemKick>(true) != null) return true;
                if (go.GetComponentInChildren<InteractiveObject>(true) != null) return true;
            }
            catch (Exception e)
            {
                // A failed inspection is logged and treated as not interactive, so the copy goes
                // ahead.
                Log.Debug($"[PlayerWorldFx] inspecting a pooled object failed: {e.Message}");
            }
            return false;
        }

        private const int MaxAddresses = 64;
        private static readonly HashSet<string> Addresses = new HashSet<string>();
        private static void Remember(string address)
        {
            // At most 64 addresses are kept; past that, new ones are not remembered and are never
            // refused by address alone.
            if (string.IsNullOrEmpty(address) || Addresses.Count >= MaxAddresses) return;
            // Logs once per address, since Add is false for a duplicate.
            if (Addresses.Add(address))
            {
                Log.Info($"[PlayerWorldFx] '{address}' is a pickup or interactable; it stays with the game that spawned it");
            }
        }

        /// The pickup counters, for appending to a summary line.
        public static string Describe() => $"worldPickups(kept={Kept} refused={Refused} refusedUnspawned={RefusedUnspawned})";
    }
}
