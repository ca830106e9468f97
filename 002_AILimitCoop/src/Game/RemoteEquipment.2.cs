/*
 * Loads the five equipment parts of a remote ghost through an IRemoteEquipmentLoader, one load at
 * a time. Receive stores the wanted ids. Tick first starts a single full load from a snapshot of
 * those ids, then starts per-part changes wherever a wanted id differs from the applied one. Each
 * load gets a fresh operation number from Begin. A callback or exception only counts while Busy
 * and its number is current, so ResetSpawn and failures retire older loads.
 */
using System;
using AILimitCoop.Net;

namespace AILimitCoop.Game;

/// <summary>
/// Event-driven owner of a remote ghost's five equipment loads. Each part has
/// its own retry counter; the next part never starts while Busy. Loader callbacks
/// are bound to an operation id and late success/failure after reset is ignored
/// (for example across the OBJECT death -> next PLAYER_SPAWN boundary).
/// </summary>
internal sealed class RemoteEquipment
{
    private const int MaxAttempts = 3, PartCount = 5;
    private readonly IRemoteEquipmentLoader _loader;
    private readonly Action<string> _warn;
    /// <summary>
    /// Indexed by EquipmentPart value; cleared when that part's wanted id changes, on success for a
    /// still-wanted id, and by ResetSpawn.
    /// </summary>
    private readonly int[] _attempts = new int[PartCount];
    /// <summary>
    /// Earliest time a part may retry after a failed change.
    /// </summary>
    private readonly float[] _retryAt = new float[PartCount];
    private PlayerEquipMsg _desired;
    /// <summary>
    /// What has actually loaded; default after ResetSpawn, then the initial snapshot.
    /// </summary>
    private PlayerEquipMsg _applied;
    private bool _initialStarted, _busy, _timeoutReported;
    /// <summary>
    /// Bumped by Begin, ResetSpawn and change failures, so earlier callbacks stop matching.
    /// </summary>
    private int _operation;
    private float _startedAt;

    public bool HasEquipment { get; private set; }
    public bool Ready { get; private set; }
    public bool Busy => _busy;

    public RemoteEquipment(IRemoteEquipmentLoader loader, Action<string> warn)
    { _loader = loader; _warn = warn; }

    public void Receive(PlayerEquipMsg equipment)
    {
        // Only parts whose id changed lose their retry state, so resending an identical set does
        // not restart exhausted retries.
        for (int i = 0; i < PartCount; i++)
            if (Id(equipment, (EquipmentPart)i) != Id(_desired, (EquipmentPart)i))
            { _attempts[i] = 0; _retryAt[i] = 0f; }
        _desired = equipment;
        HasEquipment = true;
    }

    public void ResetSpawn()
    {
        // A pending callback now fails IsCurrent. HasEquipment and _desired stay, so the next Tick
        // reloads the last received set.
        _operation++;
        _busy = _initialStarted = Ready = false;
        _applied = default;
        Array.Clear(_attempts, 0, PartCount);
        Array.Clear(_retryAt, 0, PartCount);
    }

    public void Tick(float now)
    {
        if (!HasEquipment) return;
        if (_busy)
        {
            if (!_timeoutReported && now - _startedAt >= 30f)
            {
                _timeoutReported = true; // single dev-console warning; callback still may finish
                _warn("load has not completed after 30s; waiting for its callback. Rejoin if the model stays incomplete.");
            }
            return;
        }
        // No change starts before the initial load completes. If the initial load threw, Busy
        // stays set with the warning already reported, so Tick waits for a late callback instead
        // of retrying.
        if (!Ready) { if (!_initialStarted) StartInitial(now); return; }
        for (int i = 0; i < PartCount; i++)
        {
            var part = (EquipmentPart)i; int wanted = Id(_desired, part);
            // Negative ids are skipped, and at most one part starts per Tick, lowest index first.
            // Example: desired Head 7, applied 3, retryAt 12.0 starts once now reaches 12.
            if (wanted >= 0 && wanted != Id(_applied, part) && _attempts[i] < MaxAttempts && now >= _retryAt[i])
            { StartChange(part, wanted, now); return; }
        }
    }

    private void StartInitial(float now)
    {
        // Because _applied becomes the snapshot, any Receive during the load shows up later as
        // per-part changes.
        _initialStarted = true; var snapshot = _desired; int operation = Begin(now);
        try { _loader.InitializeEquipment(snapshot, () => { if (!IsCurrent(operation)) return; _applied = snapshot; Ready = true; _busy = false; }); }
        catch (Exception e) { if (!IsCurrent(operation)) return; _timeoutReported = true; _warn($"initial load failed: {e.Message}; waiting for any late completion. Rejoin if needed."); }
    }

    private void StartChange(EquipmentPart part, int wanted, float now)
    {
        // attempt is 1-based and counts this try for the slot.
        int operation = Begin(now), slot = (int)part, attempt = ++_attempts[slot];
        try
        {
            _loader.ChangeEquipment(part, wanted, () =>
            {
                if (!IsCurrent(operation)) return;
                SetId(ref _applied, part, wanted); _busy = false;
                // Attempts reset only if the part was not re-targeted while loading.
                if (Id(_desired, part) == wanted) _attempts[slot] = 0;
            });
        }
        catch (Exception e)
        {
            if (!IsCurrent(operation)) return;
            // Advancing _operation makes any late callback from this failed load stale.
            _busy = false; _operation++;
            // Backoff doubles: attempt 1 waits 1 s, attempt 2 waits 2 s. After attempt 3 the count
            // equals MaxAttempts, and Tick skips that id until Receive changes it or ResetSpawn
            // runs.
            if (Id(_desired, part) == wanted) _retryAt[slot] = now + (1 << (attempt - 1));
            _warn($"{part} load failed (attempt {attempt}/{MaxAttempts}): {e.Message}");
        }
    }

    private int Begin(float now) { _busy = true; _startedAt = now; _timeoutReported = false; return ++_operation; }
    /// <summary>
    /// Also requires _busy, so nothing applies after a reset or failure clears it.
    /// </summary>
    private bool IsCurrent(int operation) => _busy && operation == _operation;
    /// <summary>
    /// Unlisted parts read as 0.
    /// </summary>
    private static int Id(PlayerEquipMsg equipment, EquipmentPart part) => part switch
    { EquipmentPart.Body => equipment.BodyId, EquipmentPart.Head => equipment.HeadId,
      EquipmentPart.Accessories => equipment.AccessoriesId,
      EquipmentPart.Weapon => equipment.WeaponDefineId,
      EquipmentPart.Reserve => equipment.ReserveWeaponDefineId, _ => 0 };
    private static void SetId(ref PlayerEquipMsg equipment, EquipmentPart part, int id)
    {
        switch (part)
        {
            case EquipmentPart.Body: equipment.BodyId = id; break;
            case EquipmentPart.Head: equipment.HeadId = id; break;
            case EquipmentPart.Accessories: equipment.AccessoriesId = id; break;
            case EquipmentPart.Weapon: equipment.WeaponDefineId = id; break;
            case EquipmentPart.Reserve: equipment.ReserveWeaponDefineId = id; break;
        }
    }
}
