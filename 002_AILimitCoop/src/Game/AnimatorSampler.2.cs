using System;
using System.Collections.Generic;
using UnityEngine;
using AILimitCoop.Net;
using AILimitCoop.Util;

#nullable disable

namespace AILimitCoop.Game;

/// <summary>
/// Samples layer states and float parameters of a local animator for sending.
/// </summary>
public sealed class AnimatorSampler
{
    readonly Animator _anim;
    readonly int[] _params;
    readonly int _layerCount;
    /// <summary>
    /// Six is the layer cap; every per-layer array here and in the applier shares that size.
    /// </summary>
    readonly int[] _lastHash = new int[6];
    readonly float[] _lastStableTime = new float[6];
    readonly byte[] _generation = new byte[6];

    public Animator Animator => _anim;
    public AnimatorSampler(Animator anim, int[] preferredParamHashes)
    {
        _anim = anim;
        // Layers beyond the sixth are never sampled.
        _layerCount = Math.Min(anim.layerCount, 6);
        _params = SelectFloatParams(anim, preferredParamHashes);
    }

    /// <summary>
    /// Preferred hashes first (the curated locomotion set), then remaining float parameters
    /// up to the fixed budget.
    /// </summary>
    static int[] SelectFloatParams(Animator anim, int[] preferred)
    {
        var all = new List<int>();
        try
        {
            // Enumeration failure is only logged, leaving an empty list and zero parameters rather
            // than a throw from the constructor.
            foreach (var p in Il2CppUtil.Each(anim.parameters))
                if (p != null && p.type == AnimatorControllerParameterType.Float) all.Add(p.nameHash);
        }
        catch (System.Exception e) { Log.Debug("AnimatorSampler: could not enumerate parameters: " + e.Message); }

        // Preferred hashes come first and only if the animator actually has them as floats, so
        // order on the wire follows the preferred list.
        var chosen = new List<int>();
        if (preferred != null)
            foreach (int h in preferred)
                if (all.Contains(h) && !chosen.Contains(h)) chosen.Add(h);
        foreach (int h in all)
        {
            // Twelve is the parameter budget; the caller's params array must hold at least that
            // many.
            if (chosen.Count >= 12) break;
            if (!chosen.Contains(h)) chosen.Add(h);
        }
        if (chosen.Count > 12) chosen.RemoveRange(12, chosen.Count - 12);
        return chosen.ToArray();
    }

    /// <summary>
    /// layers must hold at least six entries and ps at least twelve; the return value is the number
    /// of layers filled.
    /// </summary>
    public int Sample(AnimLayerState[] layers, AnimParam[] ps, out int paramCount, bool withWeight)
    {
        int n = _layerCount;
        for (int i = 0; i < n; i++)
        {
            bool inTransition = _anim.IsInTransition(i);
            // During a transition the next state is reported, so the receiver plays toward where
            // the sender is heading.
            var st = inTransition ? _anim.GetNextAnimatorStateInfo(i) : _anim.GetCurrentAnimatorStateInfo(i);
            // Generation makes same-state seeks, loop wrap and short replay observable without
            // a continuous timeline.
            if (st.fullPathHash != _lastHash[i])
            {
                // The byte generation wraps at 256; receivers only compare for inequality, so wrap
                // is harmless.
                _generation[i]++;
                _lastHash[i] = st.fullPathHash;
                _lastStableTime[i] = st.normalizedTime;
            }
            else if (!inTransition)
            {
                // A backwards jump of more than 0.02 in normalized time, e.g. 0.9 to 0.1 on a loop
                // restart, counts as a new play of the same state.
                if (st.normalizedTime + 0.02f < _lastStableTime[i]) _generation[i]++;
                _lastStableTime[i] = st.normalizedTime;
            }
            layers[i].Hash = st.fullPathHash;
            layers[i].NormalizedTime = st.normalizedTime;
            layers[i].Generation = _generation[i];
            // Layer 0 always reports weight 1 and is never written by the applier.
            layers[i].Weight = withWeight ? (i == 0 ? 1f : _anim.GetLayerWeight(i)) : 1f;
        }
        paramCount = _params.Length;
        for (int i = 0; i < paramCount; i++)
        {
            ps[i].Hash = _params[i];
            ps[i].Value = _anim.GetFloat(_params[i]);
        }
        return n;
    }
}

/// <summary>
/// Applies received animator state to a followed animator. This is approximate sync toward
/// host state, not deterministic replay.
/// </summary>
public sealed class AnimatorApplier
{
    readonly Animator _anim;
    // Throttle for Play/SetFloat writes. SetFloat dirties the Animator each call even when the
    // remote snapshot repeats last frame; writing only on change or every 0.5s is enough.
    float _nextRewrite;
    const float RewriteInterval = 0.5f;
    const float WriteEpsilon = 0.0001f;

    // Playhead drift correction and its diagnostics.
    float _nextDriftCheck;
    public float MaxBehindSeconds;
    public float MaxAheadSeconds;
    public bool SenderStalled;
    /// <summary>Lifetime count of playhead corrections (never reset mid-run).</summary>
    public int DriftCorrections;
    /// <summary>Diagnostics: corrections by direction + the worst lag seen, for the HUD.</summary>
    public int DriftCorrectionsBehind, DriftCorrectionsAhead;
    public float LargestDriftSeconds;

    /// <summary>Low-pass time constant (seconds) for float params; 0 = snap.</summary>
    public float ParamSmoothTime;
    /// <summary>
    /// State switch transition duration in seconds. Keep 0 for exact reproduction: crossfades are
    /// local blends and shorten the remote action.
    /// </summary>
    public float CrossFadeSeconds;
    public int Restarts;

    public Animator Animator => _anim;
    readonly int[] _lastHash = new int[6];
    readonly byte[] _lastGen = new byte[6];
    readonly bool[] _hasGen = new bool[6];
    readonly float[] _lastRestartAt = new float[6];
    readonly float[] _lastTerminalTime = new float[6];
    readonly Dictionary<int, float> _paramValues = new();
    readonly Dictionary<int, float> _paramWritten = new();
    readonly float[] _lastWeight = new float[6];
    float _lastApplyAt = -1f;

    /// <summary>
    /// Normalized drift above which the playhead of the current state is snapped to the
    /// remote one.
    /// </summary>
    public float DriftThreshold = 0.2f;
    /// <summary>Seconds between drift measurements (Unity Update throttle).</summary>
    public float DriftCheckInterval = 0.5f;
    /// <summary>Correct the time coordinate of the current state even without a state switch.</summary>
    public bool CorrectPlayhead = true;
    /// <summary>
    /// Minimum wall time between same-hash replays. One visible host play produces several
    /// inter-sample generation increments; replaying on every snapshot rewinds the remote to
    /// its first frame and freezes it before the next gap. The first observed bump restarts
    /// immediately; later bumps are ignored until this interval elapses.
    /// </summary>
    public float MinRestartInterval = 0.25f;

    public AnimatorApplier(Animator anim)
    {
        _anim = anim;
        for (int i = 0; i < _lastHash.Length; i++) _lastHash[i] = 0;
    }

    public void Apply(AnimLayerState[] layers, int layerCount, AnimParam[] ps, int paramCount,
                      bool withWeight, float now, bool terminal = false)
    {
        int n = _anim.layerCount;
        // Rewrite forces a write of every weight and parameter once every 0.5s even when
        // unchanged.
        bool rewrite = now >= _nextRewrite;
        if (rewrite) _nextRewrite = now + RewriteInterval;
        bool canCheckDrift = now >= _nextDriftCheck;
        if (canCheckDrift) _nextDriftCheck = now + DriftCheckInterval;

        // A disabled animator gets no drift checks.
        if (canCheckDrift && !_anim.isActiveAndEnabled) canCheckDrift = false;

        for (int i = 0; i < layerCount && i < n; i++)
        {
            int hash = layers[i].Hash;
            float nt = layers[i].NormalizedTime;
            // A zero hash means the layer carries no state and is left untouched.
            if (hash == 0) { continue; }
            byte generation = layers[i].Generation;
            bool hashChanged = hash != _lastHash[i];
            // Generation restarts apply only to layer 0, never on terminal snapshots, and at most
            // once per MinRestartInterval; the first generation seen only records a baseline.
            bool generationChanged = !terminal && !hashChanged && _hasGen[i] && generation != _lastGen[i]
                && now - _lastRestartAt[i] >= MinRestartInterval && i == 0;
            if (hashChanged || generationChanged)
            {
                _lastRestartAt[i] = now;
                // A terminal snapshot skips the replay when the local layer is already in or
                // heading to that state, so a finished action is not restarted.
                bool sameTerminalState = terminal && (_anim.IsInTransition(i)
                    ? _anim.GetNextAnimatorStateInfo(i) : _anim.GetCurrentAnimatorStateInfo(i)).fullPathHash == hash;
                if (!sameTerminalState)
                {
                    if (CrossFadeSeconds > 0f)
                        _anim.CrossFadeInFixedTime(hash, CrossFadeSeconds, i, 0f);
                    else
                        _anim.Play(hash, i, UnityMath.Max(0f, nt));
                }
                _lastHash[i] = hash;
                if (generationChanged) Restarts++;
            }
            _lastGen[i] = generation;
            _hasGen[i] = true;
            if (!hashChanged && !generationChanged)
            {
                // Terminal correction only fires while the remote time keeps advancing below 1, so
                // a settled final pose is not replayed.
                if (terminal && canCheckDrift && nt < 1f && nt > _lastTerminalTime[i] && !_anim.IsInTransition(i))
                {
                    var current = _anim.GetCurrentAnimatorStateInfo(i);
                    if (current.fullPathHash != hash) _anim.Play(hash, i, UnityMath.Max(0f, nt));
                }
                if (!terminal && canCheckDrift && !_anim.IsInTransition(i))
                {
                    var localState = _anim.GetCurrentAnimatorStateInfo(i);
                    // The local animator has left the remote state; bring it back.
                    if (localState.fullPathHash != hash)
                    {
                        if (CrossFadeSeconds > 0f)
                            _anim.CrossFadeInFixedTime(hash, CrossFadeSeconds, i, 0f);
                        else
                            _anim.Play(hash, i, UnityMath.Max(0f, nt));
                    }
                    else
                    {
                        bool handled = false;
                        // One-shot motions with lag bounds are corrected only beyond those bounds
                        // and skip the generic drift check.
                        if (!localState.loop && localState.length > 0)
                        {
                            if (MaxBehindSeconds > 0f || MaxAheadSeconds > 0f)
                            {
                                handled = true;
                                // Lag in seconds, e.g. remote 0.6 and local 0.4 on a 2s clip gives
                                // 0.4s behind.
                                float lagSeconds = (nt - localState.normalizedTime) * localState.length;
                                bool completed = nt >= 1f && localState.normalizedTime >= 1f;
                                bool behind = MaxBehindSeconds > 0f && lagSeconds > MaxBehindSeconds;
                                // Ahead corrections are suppressed while the sender is stalled, so
                                // a stalled remote does not keep rewinding the local animation.
                                bool ahead = MaxAheadSeconds > 0f && -lagSeconds > MaxAheadSeconds && !SenderStalled;
                                if (!completed && (behind || ahead))
                                {
                                    _anim.Play(hash, i, UnityMath.Max(0f, nt));
                                    DriftCorrections++;
                                    if (behind) DriftCorrectionsBehind++; else DriftCorrectionsAhead++;
                                    // The signed lag is kept, so a negative value means the worst
                                    // case was ahead.
                                    if (UnityMath.Abs(lagSeconds) > UnityMath.Abs(LargestDriftSeconds)) LargestDriftSeconds = lagSeconds;
                                }
                            }
                        }
                        if (!handled && CorrectPlayhead)
                        {
                            float drift;
                            if (localState.loop)
                            {
                                float localCycle = localState.normalizedTime - UnityMath.Floor(localState.normalizedTime);
                                float remoteCycle = nt - UnityMath.Floor(nt);
                                drift = UnityMath.Abs(localCycle - remoteCycle);
                                // Loop drift wraps around the cycle, e.g. local 0.95 and remote
                                // 0.05 give 0.1, not 0.9.
                                if (drift > 0.5f) drift = 1f - drift;
                            }
                            else
                            {
                                drift = UnityMath.Abs(UnityMath.Clamp01(localState.normalizedTime) - UnityMath.Clamp01(nt));
                            }
                            if (drift > DriftThreshold)
                                _anim.Play(hash, i, UnityMath.Max(0f, nt));
                        }
                    }
                }
            }
            if (terminal && canCheckDrift) _lastTerminalTime[i] = nt;
            if (withWeight && i > 0)
            {
                float w = layers[i].Weight;
                // Indices past six have no cached weight and are written every time.
                if (rewrite || i >= _lastWeight.Length || UnityMath.Abs(_lastWeight[i] - w) > WriteEpsilon)
                {
                    _anim.SetLayerWeight(i, w);
                    if (i < _lastWeight.Length) _lastWeight[i] = w;
                }
            }
        }
        // The first Apply after construction or Reset uses dt 0, so alpha is 1 and parameters
        // snap.
        float dt = _lastApplyAt < 0 ? 0f : UnityMath.Max(0f, now - _lastApplyAt);
        _lastApplyAt = now;
        // Exponential smoothing, e.g. dt 0.1 and ParamSmoothTime 0.1 give alpha of about 0.63.
        float alpha = ParamSmoothTime > 0f && dt > 0f ? 1f - UnityMath.Exp(-dt / ParamSmoothTime) : 1f;
        for (int i = 0; i < paramCount; i++)
        {
            int hash = ps[i].Hash;
            float target = ps[i].Value;
            float prev = target;
            if (alpha < 1f)
            {
                if (!_paramValues.TryGetValue(hash, out prev)) prev = target;
                prev = UnityMath.Lerp(prev, target, alpha);
            }
            _paramValues[hash] = prev;
            // The negated comparison also writes when the stored or new value is NaN.
            if (rewrite || !_paramWritten.TryGetValue(hash, out float written) || !(UnityMath.Abs(written - prev) <= WriteEpsilon))
            {
                _paramWritten[hash] = prev;
                _anim.SetFloat(hash, prev);
            }
        }
    }

    /// <summary>Forget the locked state hash so a live follow re-locks cleanly.</summary>
    public void Reset()
    {
        // Restart time is set to -10 so the first generation bump after Reset passes
        // MinRestartInterval.
        for (int i = 0; i < _lastHash.Length; i++) { _lastHash[i] = 0; _lastGen[i] = 0; _hasGen[i] = false; _lastRestartAt[i] = -10f; }
        Array.Clear(_lastTerminalTime, 0, _lastTerminalTime.Length);
        _paramValues.Clear();
        _paramWritten.Clear();
        _nextRewrite = 0f;
        _lastApplyAt = -1f;
    }
}
