using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Keeps the other world's runtime pickups and interactables in that world.
///
/// PlayerWorldFx copies another world's visual objects so they can be seen here. A
/// copied reward (<c>DropItemKick</c>) or prompt (<c>InteractiveObject</c>) is refused
/// outright rather than copied, and its address is remembered so later copies by that
/// address are refused too.
/// </summary>
public static class WorldPickupGuard
{
    /// <summary>
    /// Once 64 addresses are stored, new ones are no longer remembered, but the counters keep
    /// rising.
    /// </summary>
    private const int MaxAddresses = 64;

    /// <summary>
    /// The set is static and nothing shown removes entries, so an address stays refused for the
    /// life of the process.
    /// </summary>
    private static readonly HashSet<string> Addresses = new();

    /// <summary>Owned runtime objects kept in their own world.</summary>
    public static int Kept;

    /// <summary>Copied runtime reward refused before it could join the PlayerWorldFx tree.</summary>
    public static int Refused;

    /// <summary>Copies refused by a remembered address.</summary>
    public static int RefusedUnspawned;

    /// <summary>True when the owned pickup or interactable may remain in this world.</summary>
    public static bool KeepLocal(string address, GameObject go)
    {
        if (!IsInteractive(go))
            return false;
        ++Kept;
        Remember(address);
        return true;
    }

    /// <summary>True when the address is a remembered card or prompt.</summary>
    public static bool RefuseAddress(string address)
    {
        // An empty address is never refused, since Remember never stores one.
        if (string.IsNullOrEmpty(address) || !Addresses.Contains(address))
            return false;
        ++RefusedUnspawned;
        return true;
    }

    /// <summary>True when a copied spawned object is a card or prompt and must stay uncopied.</summary>
    public static bool RefuseCopy(string address, GameObject go)
    {
        if (!IsInteractive(go))
            return false;
        ++Refused;
        Remember(address);
        return true;
    }

    /// <summary>Whether this object is a pickup or interactive prompt rather than something to copy.</summary>
    public static bool IsInteractive(GameObject? go)
    {
        // A destroyed native object counts as not interactive, so KeepLocal and RefuseCopy return
        // false for it.
        if (!Il2CppUtil.Alive(go))
            return false;
        try
        {
            // Passing true includes inactive children, so a disabled reward or prompt still
            // counts.
            if (go!.GetComponentInChildren<DropItemKick>(true) != null)
                return true;
            if (go!.GetComponentInChildren<InteractiveObject>(true) != null)
                return true;
        }
        catch (Exception ex)
        {
            // A failed inspection is swallowed and the object is treated as not interactive.
            Log.Debug($"[PlayerWorldFx] inspecting a pooled object failed: {ex.Message}");
        }
        return false;
    }

    private static void Remember(string address)
    {
        if (string.IsNullOrEmpty(address) || Addresses.Count >= MaxAddresses)
            return;
        // Add returns false for a duplicate, so each address is logged only once.
        if (!Addresses.Add(address))
            return;
        Log.Info($"[PlayerWorldFx] '{address}' is a pickup or interactable; it stays with the game that spawned it");
    }

    public static string Describe() =>
        $"worldPickups(kept={Kept} refused={Refused} refusedUnspawned={RefusedUnspawned})";
}
