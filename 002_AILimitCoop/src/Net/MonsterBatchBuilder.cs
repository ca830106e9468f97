/*
 * Packs serialized monster snapshots into datagrams no larger than the budget. Begin sets the
 * header values that every following batch reuses. Add serializes into a scratch writer, flushes
 * when the record would overflow the packet or the count cap is reached, and opens a fresh packet
 * with a zero count. Flush patches that count and sends. Begin throws while records are pending,
 * so Flush must come first.
 */
using System;

namespace AILimitCoop.Net;

/// <summary>
/// Assembles as many monster records as fit inside the message budget instead of
/// one datagram per monster. Call Flush to send the pending batch.
/// </summary>
public sealed class MonsterBatchBuilder
{
    public const int MessageBudget = 1100;
    private readonly int _budget;
    private readonly Action<NetWriter, bool> _send;
    private readonly NetWriter _packet;
    private readonly NetWriter _record = new(256);
    private int _count, _countOffset, _revision;
    private byte _owner;
    private float _time;
    private bool _reliable, _forceReliable;
    public int LevelId { get; private set; }

    public MonsterBatchBuilder(Action<NetWriter, bool> send, int budget = MessageBudget)
    {
        // The header alone must fit, with room for at least one record byte.
        if (budget <= MonsterBatchMsg.HeaderBytes) throw new ArgumentOutOfRangeException(nameof(budget)); _send = send ?? throw new ArgumentNullException(nameof(send));
        _budget = budget; _packet = new NetWriter(budget);
    }

    public void Begin(int levelId, float sendTime, byte owner, int revision,
        bool reliable = false)
    {
        if (_count != 0) throw new InvalidOperationException("Finish the previous monster batch before starting another.");
        LevelId = levelId; _time = sendTime; _owner = owner; _revision = revision;
        _forceReliable = reliable;
    }

    public void Add(MonsterState state)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        _record.Reset(); state.Write(_record);
        if (_record.Length + MonsterBatchMsg.HeaderBytes > _budget)
            throw new InvalidOperationException(
                $"Monster {state.InstanceId} needs {_record.Length + MonsterBatchMsg.HeaderBytes} bytes including header; budget is {_budget}.");
        // Example with budget 1100: five 200-byte records fill 15 + 1000 = 1015 bytes, so a sixth
        // flushes them first and starts its own packet.
        if (_count > 0 && (_count == MonsterBatchMsg.MaxPerBatch ||
                           _packet.Length + _record.Length > _budget)) Flush();
        if (_count == 0)
        {
            _packet.Reset();
            MonsterBatchMsg.WriteHeader(_packet, LevelId, _time, 0, _owner, _revision);
            // The count is the header's last byte; Flush overwrites it there.
            _countOffset = _packet.Length - 1;
            _reliable = _forceReliable;
        }
        _packet.Bytes(_record.Buffer, 0, _record.Length); _count++;
        // One death frame outside a death stream makes the whole batch reliable.
        _reliable |= MonsterBatchMsg.RequiresReliable(state.Flags);
    }

    public void Flush()
    {
        if (_count == 0) return;
        // The callback gets the live writer, which the next Add resets, so it must finish with the
        // bytes before returning.
        _packet.Buffer[_countOffset] = (byte)_count; _count = 0; _send(_packet, _reliable);
    }
}
