using System.Collections.Generic;

namespace AILimitCoop.Game;

/// Maps the character IL2CPP object pointers to the remote player behind them, and lists the remote players.
public static class GhostRegistry
{
    static readonly Dictionary<nint, RemotePlayer> _byPlayer = new();
    static readonly Dictionary<nint, RemotePlayer> _byMachine = new();
    static readonly Dictionary<nint, RemotePlayer> _byHurtbox = new();
    static readonly Dictionary<nint, RemotePlayer> _byObject = new();

    public static int Count => _byPlayer.Count;

    /// Index a machine pointer for a player when its owner player pointer is already known.
    /// A machine whose owner is a zombie is marked as a zombie too.
    internal static void RegisterMachineForOwner(nint machinePtr, nint ownerPtr)
    {
        // A zero machine pointer is never indexed.
        if (machinePtr == nint.Zero)
        {
            return;
        }

        if (_byPlayer.TryGetValue(ownerPtr, out var ghost))
        {
            _byMachine[machinePtr] = ghost;
            return;
        }

        // An unknown owner is checked against the zombies, and int.MaxValue means no frame expiry.
        if (_zombiePlayers.ContainsKey(ownerPtr))
        {
            _zombieMachines[machinePtr] = int.MaxValue;
            // Listed with its owner's zombie, so it is kept exactly as long as that zombie lives.
            foreach (var z in _zombies)
            {
                if (z.Players.Contains(ownerPtr)) z.Machines.Add(machinePtr);
            }
        }
    }

    /// Index a ghost's Player, together with its root objects for the lookup by GameObject.
    public static void RegisterPlayer(nint player, RemotePlayer g)
    {
        if (player == nint.Zero || g == null) return;
        _byPlayer[player] = g;
        // A pointer registered again belongs to a live ghost, no longer to a zombie.
        _zombiePlayers.Remove(player);
        try
        {
            if (g.Root != null) _byObject[g.Root.Pointer] = g;
            if (g.PlayerComp != null) _byObject[g.PlayerComp.gameObject.Pointer] = g;
        }
        catch { }
    }

    public static void RegisterMachine(nint machine, RemotePlayer g)
    {
        if (machine == nint.Zero || g == null) return;
        _byMachine[machine] = g;
        _zombieMachines.Remove(machine);
    }

    /// Index a ghost's hurtbox, and the GameObject it sits on for the lookup by GameObject.
    public static void RegisterHurtbox(nint hurtbox, RemotePlayer g)
    {
        if (hurtbox == nint.Zero || g == null) return;
        _byHurtbox[hurtbox] = g;
        try
        {
            var hb = g.HurtboxAt(g.HurtboxIndexOf(hurtbox));
            if (hb != null) _byObject[hb.gameObject.Pointer] = g;
        }
        catch { }
    }

    /// A registered ghost's Player, or the pointer of one that is still a zombie.
    public static bool IsGhostPlayer(nint player) =>
        player != nint.Zero && (_byPlayer.ContainsKey(player) || StillZombie(_zombiePlayers, player));

    public static bool IsGhostMachine(nint machine) =>
        machine != nint.Zero && (_byMachine.ContainsKey(machine) || StillZombie(_zombieMachines, machine));

    /// A zombie pointer counts until its due frame, or, at int.MaxValue, while a zombie listing it
    /// lives. An expired entry is dropped.
    static bool StillZombie(Dictionary<nint, int> zombies, nint p)
    {
        if (!zombies.TryGetValue(p, out int due)) return false;
        if (due == int.MaxValue ? ListedByZombie(p) : _frame < due) return true;
        zombies.Remove(p);
        return false;
    }

    static bool ListedByZombie(nint p)
    {
        foreach (var z in _zombies)
        {
            if (z.Players.Contains(p) || z.Machines.Contains(p)) return true;
        }
        return false;
    }

    /// Remove a destroyed remote player's entries, keeping its pointers as zombies while it is still alive.
    public static void Unregister(RemotePlayer ghost)
    {
        // Prune measures the force-destroy timeout from SinceTime.
        var zombie = new Zombie { Ghost = ghost, SinceFrame = _frame, SinceTime = _time };
        zombie.Players.AddRange(Remove(_byPlayer, ghost));
        zombie.Machines.AddRange(Remove(_byMachine, ghost));
        // Hurtbox and object entries are dropped without being kept as zombies.
        Remove(_byHurtbox, ghost);
        Remove(_byObject, ghost);
        foreach (var p in zombie.Players)
        {
            _zombiePlayers[p] = int.MaxValue;
        }
        foreach (var p in zombie.Machines)
        {
            _zombieMachines[p] = int.MaxValue;
        }
        _zombies.Add(zombie);
    }

    /// Release zombies whose ghost is gone, and force-destroy one that is still alive at the watchdog timeout.
    public static void Prune(int frame, float time)
    {
        _frame = frame;
        _time = time;
        for (int i = _zombies.Count - 1; i >= 0; i--)
        {
            var z = _zombies[i];
            if (z.Ghost == null || !z.Ghost.IsZombieAlive)
            {
                _zombies.RemoveAt(i);
            }
            else if (!z.Forced && time - z.SinceTime > ZombieForceDestroySeconds)
            {
                z.Forced = true;
                z.Ghost.ForceDestroyZombie();
            }
        }
    }

    public static int ZombieCount => _zombiePlayers.Count + _zombieMachines.Count;

    static List<nint> Remove(Dictionary<nint, RemotePlayer> dict, RemotePlayer ghost)
    {
        var removed = new List<nint>();
        // Keys are collected first because a Dictionary cannot be modified while it is being
        // enumerated.
        foreach (var kv in dict)
        {
            if (kv.Value == ghost)
            {
                removed.Add(kv.Key);
            }
        }
        foreach (var p in removed)
        {
            dict.Remove(p);
        }
        return removed;
    }

    public static RemotePlayer ByPlayer(nint p) => _byPlayer.TryGetValue(p, out var g) ? g : null;
    public static RemotePlayer ByHurtbox(nint p) => _byHurtbox.TryGetValue(p, out var g) ? g : null;
    public static RemotePlayer ByObject(nint p) => _byObject.TryGetValue(p, out var g) ? g : null;
    /// <summary>
    /// This enumerates the live dictionary, so registering or unregistering during the loop throws.
    /// </summary>
    public static IEnumerable<RemotePlayer> All => _byPlayer.Values;

    /// Drop every entry, keeping the player and machine pointers as zombies for a few more frames.
    public static void Clear()
    {
        // At frame 100, these pointers stay zombies until frame 110.
        int until = _frame + ZombieFrames;
        foreach (var p in _byPlayer.Keys)
        {
            _zombiePlayers[p] = until;
        }
        foreach (var p in _byMachine.Keys)
        {
            _zombieMachines[p] = until;
        }

        _byPlayer.Clear();
        _byMachine.Clear();
        _byHurtbox.Clear();
        _byObject.Clear();
    }

    const int ZombieFrames = 10;
    /// Seconds a zombie may stay alive before it is destroyed outright.
    const float ZombieForceDestroySeconds = 3f;

    sealed class Zombie
    {
        public RemotePlayer Ghost;
        public int SinceFrame;
        public float SinceTime;
        public bool Forced;
        public List<nint> Players = new();
        public List<nint> Machines = new();
    }

    static readonly List<Zombie> _zombies = new();
    static int _frame;
    static float _time;
    static readonly Dictionary<nint, int> _zombiePlayers = new();
    static readonly Dictionary<nint, int> _zombieMachines = new();
}
