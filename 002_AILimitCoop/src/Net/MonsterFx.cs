/*
 * Turns authoritative monster action messages into a time-ordered queue of playback items for
 * viewers. Add schedules each message at receive time plus a lead capped at MaxLead, and expands
 * an attack into one item per sound plus a start and a stop per trail. Due pops the items that
 * have come due and drops stale ones. It also tracks which trails are open and applies cancels,
 * which strip earlier pending starts and sounds for that monster and close its open trails.
 */
using System.Collections.Generic;

namespace AILimitCoop.Net;

/// <summary>One replayed action. Group identifies the trail a start or stop belongs to.</summary>
public struct FxItem
{
    public int Instance;
    public float At, Origin;
    public FxAction Action;
    public MonsterFxMsg Msg;
    public int Index;   // entry index into Msg
    /// <summary>
    /// For trail items this is the trail's part id. Stops emitted by ApplyCancel have no Msg and
    /// carry the group in Index, so the property falls back to Index.
    /// </summary>
    public int Group => Action is FxAction.Effect or FxAction.Sound
        ? -1
        : (Msg == null || Index >= Msg.Trails.Count ? Index : Msg.Trails[Index].Item1);
}

/// <summary>
/// Viewer side of the authoritative monster-action stream. Playback is scheduled from the
/// receive time plus a capped lead, and late items are dropped.
/// </summary>
public sealed class MonsterFxSchedule
{
    public const float LateTolerance = 0.35f, MaxLead = 3f;
    public const int MaxPending = 256;
    private readonly List<FxItem> _items = new();
    private readonly List<(int, int)> _activeTrails = new();
    public int Pending => _items.Count; public int ActiveTrails => _activeTrails.Count;
    public int Dropped { get; private set; } public int Cancelled { get; private set; }
    public int LateSounds { get; private set; } public int CancelledSounds { get; private set; }

    public void Add(MonsterFxMsg msg, float now, float lead)
    {
        // A non-finite lead counts as zero. Only the upper side is capped, so a negative lead
        // schedules items before now.
        if (msg == null) return; if (!float.IsFinite(lead)) lead = 0f; float at = now + System.Math.Min(lead, MaxLead);
        // Projectile, Animator and Active messages add nothing here.
        switch (msg.Kind)
        {
            case MonsterFxKind.Effect: Insert(new FxItem { Instance = msg.InstanceId, At = at, Origin = msg.Time, Action = FxAction.Effect, Msg = msg }); break;
            case MonsterFxKind.Attack:
                // Negative delays are clamped to zero, so no sound plays before the message's own
                // time.
                for (int i = 0; i < msg.Sounds.Count; i++) Insert(new FxItem { Instance = msg.InstanceId, At = at + System.Math.Max(0, msg.Sounds[i].Item2), Origin = msg.Time, Action = FxAction.Sound, Msg = msg, Index = i });
                // Open at start and always close at start + duration so no trail is left running.
                for (int i = 0; i < msg.Trails.Count; i++) { float start = at + System.Math.Max(0, msg.Trails[i].Item2); Insert(new FxItem { Instance = msg.InstanceId, At = start, Origin = msg.Time, Action = FxAction.TrailStart, Msg = msg, Index = i }); Insert(new FxItem { Instance = msg.InstanceId, At = start + System.Math.Max(0, msg.Trails[i].Item3), Origin = msg.Time, Action = FxAction.TrailStop, Msg = msg, Index = i }); }
                break;
            case MonsterFxKind.Cancel: Insert(new FxItem { Instance = msg.InstanceId, At = at, Origin = msg.Time, Action = FxAction.Cancel, Msg = msg }); break;
        }
    }

    public void Due(float now, List<FxItem> output)
    {
        while (_items.Count > 0 && _items[0].At <= now)
        {
            var item = _items[0]; _items.RemoveAt(0);
            if (item.Action == FxAction.Cancel) { ApplyCancel(item, output); continue; }
            // Stops are exempt, so a trail is not left open. Example with now 10: an item due at
            // 9.6 lies before 9.65 and is dropped.
            if (item.Action != FxAction.TrailStop && item.At < now - LateTolerance) { Dropped++; if (item.Action == FxAction.Sound) LateSounds++; continue; }
            // Reopening an already open group adds no duplicate, so one stop closes it.
            if (item.Action == FxAction.TrailStart) { if (!_activeTrails.Contains((item.Instance, item.Group))) _activeTrails.Add((item.Instance, item.Group)); }
            else if (item.Action == FxAction.TrailStop) _activeTrails.Remove((item.Instance, item.Group));
            output.Add(item);
        }
    }

    private void ApplyCancel(FxItem cancel, List<FxItem> output)
    {
        for (int i = _items.Count - 1; i >= 0; i--)
        {
            var pending = _items[i];
            // Only actions from messages older than the cancel are removed; effects, stops and
            // other cancels stay queued.
            if (pending.Instance != cancel.Instance || pending.Origin >= cancel.Origin) continue;
            if (pending.Action is FxAction.Sound or FxAction.TrailStart)
            {
                _items.RemoveAt(i);
                Cancelled++;
                if (pending.Action == FxAction.Sound) CancelledSounds++;
            }
        }
        // Iterating backwards keeps indices valid while entries are removed.
        for (int i = _activeTrails.Count - 1; i >= 0; i--)
        {
            if (_activeTrails[i].Item1 != cancel.Instance) continue;
            output.Add(new FxItem
            {
                Instance = cancel.Instance, At = cancel.At, Origin = cancel.Origin,
                Action = FxAction.TrailStop, Index = _activeTrails[i].Item2
            });
            _activeTrails.RemoveAt(i);
        }
    }

    public void Forget(int instance) { _items.RemoveAll(i => i.Instance == instance); _activeTrails.RemoveAll(t => t.Item1 == instance); }
    public void Clear() { _items.Clear(); _activeTrails.Clear(); }
    /// <summary>
    /// Scans back from the end to the first item that is not later than the new one, so equal times
    /// keep arrival order. At the 256 cap the item is counted as dropped instead.
    /// </summary>
    private void Insert(FxItem item) { if (_items.Count >= MaxPending) { Dropped++; return; } int i = _items.Count; while (i > 0 && _items[i - 1].At > item.At) i--; _items.Insert(i, item); }
}
