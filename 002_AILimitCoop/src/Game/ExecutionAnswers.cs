namespace AILimitCoop.Game;

/// <summary>
/// The answers an execution sequence gets before it kills: one for the refill source and one
/// for the damage source, per monster, kept for a short time so they can be taken once later.
/// </summary>
public sealed class ExecutionAnswers
{
    public const float LifetimeSeconds = 6f;
    readonly Dictionary<(long Monster, int Source), (int Result, float Expires)> _answers = new();
    public int Count => _answers.Count;

    /// <summary>Ask refill then damage, keep both results and return the damage source's answer.</summary>
    public int AskInGameOrder(long monster, int refillSource, int damageSource, Func<int, int> ask, float now)
    {
        // Older answers for this monster are cleared first, including those for other sources.
        Remove(monster);
        // Refill is asked before damage. If both sources are equal, the damage answer overwrites
        // the refill one.
        var refill = ask(refillSource);
        var damage = ask(damageSource);
        _answers[(monster, refillSource)] = (refill, now + LifetimeSeconds);
        _answers[(monster, damageSource)] = (damage, now + LifetimeSeconds);
        return damage;
    }

    public bool TryTake(long monster, int source, float now, out int result)
    {
        result = 0;
        if (!_answers.TryGetValue((monster, source), out var entry)) return false;
        // Removed before the expiry check: each answer can be taken at most once, and expired ones
        // are dropped too.
        _answers.Remove((monster, source));
        if (now > entry.Expires) return false;
        result = entry.Result;
        return true;
    }

    public void Remove(long monster)
    {
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        var stale = new List<(long, int)>();
        foreach (var key in _answers.Keys) if (key.Monster == monster) stale.Add(key);
        foreach (var key in stale) _answers.Remove(key);
    }

    public void Clear() => _answers.Clear();
}
