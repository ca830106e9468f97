/*
 * Keeps two equipment snapshots, the one last received and the one the loader has confirmed, and
 * moves the loaded model from one to the other. Receive replaces the desired snapshot. Each Tick
 * starts at most one loader operation: a full initial load first, then a change for one part whose
 * desired id differs from the applied one. Begin gives every operation a new number, and each
 * completion or exception checks it with IsCurrent. A result from an operation that ResetSpawn or
 * a later operation has replaced is therefore dropped.
 */
using AILimitCoop.Net;
using AILimitCoop.Util;

namespace AILimitCoop.Game;

/// Publishes desired equipment immediately and applies a bounded sequence of loader operations. The single
/// loader callback is the completion fence; no frame, packet, or spawn path waits on it.
internal sealed class RemoteEquipment
{
    /// <summary>
    /// A part that keeps failing with the same id is tried at most three times, until Receive or a
    /// matching completion resets its counter.
    /// </summary>
    const int MaxAttempts = 3;
    const int PartCount = 5;
    const float InitialTimeoutSeconds = 30f;

    /// <summary>
    /// Both arrays are indexed by the part cast to int, and the five slots match the five parts Id
    /// reads.
    /// </summary>
    readonly int[] _attempts = new int[PartCount];
    readonly float[] _retryAt = new float[PartCount];
    readonly IRemoteEquipmentLoader _loader;
    readonly System.Action<string> _warn;
    PlayerEquipMsg _desired;
    PlayerEquipMsg _applied;
    bool _initialStarted;
    bool _busy;
    bool _timeoutReported;
    int _operation;
    float _startedAt;

    public RemoteEquipment(IRemoteEquipmentLoader loader, System.Action<string> warn)
    {
        _loader = loader;
        _warn = warn;
    }

    public void Receive(PlayerEquipMsg equipment)
    {
        for (int i = 0; i < PartCount; i++)
        {
            var part = (EquipmentPart)i;
            // Only parts whose id changed get fresh retries, so resending the same failing id does
            // not lift the cap.
            if (Id(equipment, part) != Id(_desired, part))
            {
                _attempts[i] = 0;
                _retryAt[i] = 0f;
            }
        }
        _desired = equipment;
        HasEquipment = true;
    }

    /// A new ghost must start from its own default shell. Without this, rebinding a same-typed old remote whose
    /// completion never arrived could spend the new shell's bounded retries and leave the wrong equipment visible.
    public void ResetSpawn()
    {
        // Bumping the counter makes any completion still pending for the old shell fail IsCurrent.
        _operation++;
        _busy = _initialStarted = Ready = false;
        _applied = default;
        System.Array.Clear(_attempts, 0, _attempts.Length);
        System.Array.Clear(_retryAt, 0, _retryAt.Length);
    }

    public bool HasEquipment { get; private set; }
    public bool Ready { get; private set; }
    public bool Busy => _busy;

    public void Tick(float now)
    {
        if (!HasEquipment)
        {
            return;
        }
        if (_busy)
        {
            // The warning fires once per operation, because Begin clears the flag.
            if (!_timeoutReported && now - _startedAt >= InitialTimeoutSeconds)
            {
                _timeoutReported = true;
                _warn("load has not completed after 30s; waiting for its callback. Rejoin if the model stays incomplete.");
            }
            return;
        }
        if (!Ready)
        {
            if (_initialStarted)
            {
                // Once started, the initial load is not restarted until ResetSpawn clears the
                // flag.
                return;
            }
            StartInitial(now);
            return;
        }
        for (int i = 0; i < PartCount; i++)
        {
            var part = (EquipmentPart)i;
            int want = Id(_desired, part);
            // Negative ids are skipped, and the return means parts change one at a time across
            // Ticks.
            if (want >= 0 && want != Id(_applied, part) && _attempts[i] < MaxAttempts && !(now < _retryAt[i]))
            {
                StartChange(part, want, now);
                return;
            }
        }
    }

    void StartInitial(float now)
    {
        _initialStarted = true;
        // The copy is marked applied even if Receive changes the desired snapshot mid-load; later
        // Ticks then change whichever parts differ.
        var snapshot = _desired;
        int operation = Begin(now);
        try
        {
            _loader.InitializeEquipment(snapshot, () =>
            {
                if (!IsCurrent(operation))
                {
                    return;
                }
                _applied = snapshot;
                Ready = true;
                _busy = false;
            });
        }
        catch (System.Exception e)
        {
            if (!IsCurrent(operation))
            {
                return;
            }
            // _busy stays set, so Tick keeps waiting for a late callback, and the 30-second
            // warning is suppressed.
            _timeoutReported = true;
            _warn("initial load failed: " + e.Message + "; waiting for any late completion. Rejoin if needed.");
        }
    }

    void StartChange(EquipmentPart part, int wanted, float now)
    {
        int operation = Begin(now);
        int slot = (int)part;
        int attempt = ++_attempts[slot];
        try
        {
            _loader.ChangeEquipment(part, wanted, () =>
            {
                if (!IsCurrent(operation))
                {
                    return;
                }
                // The part counts as applied even if the desired id moved on; its counter resets
                // only when they still match.
                SetId(ref _applied, part, wanted);
                _busy = false;
                if (Id(_desired, part) == wanted)
                {
                    _attempts[slot] = 0;
                }
            });
        }
        catch (System.Exception e)
        {
            if (!IsCurrent(operation))
            {
                return;
            }
            _busy = false;
            // A callback the loader still sends after throwing no longer matches the number and is
            // ignored.
            _operation++;
            if (Id(_desired, part) == wanted)
            {
                // Shift binds looser than minus, so the delay is 1, 2, then 4 seconds for attempts
                // 1 to 3.
                _retryAt[slot] = now + (1 << attempt - 1);
            }
            _warn(part + " load failed (attempt " + attempt + "/" + MaxAttempts + "): " + e.Message);
        }
    }

    int Begin(float now)
    {
        _busy = true;
        _startedAt = now;
        _timeoutReported = false;
        return ++_operation;
    }

    /// <summary>
    /// A completion that arrives after a failure has cleared _busy is dropped.
    /// </summary>
    bool IsCurrent(int operation) => _busy && operation == _operation;

    /// <summary>
    /// Any other part value reads as 0.
    /// </summary>
    static int Id(PlayerEquipMsg equipment, EquipmentPart part) => part switch
    {
        EquipmentPart.Body => equipment.BodyId,
        EquipmentPart.Head => equipment.HeadId,
        EquipmentPart.Accessories => equipment.AccessoriesId,
        EquipmentPart.Weapon => equipment.WeaponDefineId,
        EquipmentPart.Reserve => equipment.ReserveWeaponDefineId,
        _ => 0,
    };

    static void SetId(ref PlayerEquipMsg equipment, EquipmentPart part, int id)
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
