/*
 * Keeps the two masks an execution gate asks for, per monster and per source, so each can be taken
 * once, in either order, within six seconds of being asked.
 */
namespace AILimitCoop.Game;

/// <summary>One execution gate costs two authority reads: refill first, damage second.
/// The authority may answer them in either order; each answer is consumed by source.</summary>
public sealed class ExecutionAnswers
{
    public const float LifetimeSeconds = 6f;
    private readonly Dictionary<(long monster, int source), (int mask, float expires)> _answers = new();

    public int Count => _answers.Count;

    public int AskInGameOrder(long monster, int refillSource, int damageSource, Func<int, int> ask, float now)
    {
        // Earlier answers for this monster are dropped first, so a new gate never takes a mask
        // left over from an older one.
        Remove(monster);
        var refillMask = ask(refillSource);
        var damageMask = ask(damageSource);
        // If both sources are equal, the second write leaves only the damage mask.
        _answers[(monster, refillSource)] = (refillMask, now + LifetimeSeconds);
        _answers[(monster, damageSource)] = (damageMask, now + LifetimeSeconds);
        return damageMask;
    }

    public bool TryTake(long monster, int source, float now, out int result)
    {
        result = 0;
        if (!_answers.TryGetValue((monster, source), out var answer)) return false;
        // The entry is removed before the expiry check, so expired answers are discarded too;
        // asked at 10 and taken at 16.5, it returns false.
        _answers.Remove((monster, source));
        if (now > answer.expires) return false;
        result = answer.mask;
        return true;
    }

    public void Remove(long monster)
    {
        var doomed = new List<(long, int)>();
        foreach (var key in _answers.Keys) if (key.monster == monster) doomed.Add(key);
        foreach (var key in doomed) _answers.Remove(key);
    }

    public void Clear() => _answers.Clear();
}
