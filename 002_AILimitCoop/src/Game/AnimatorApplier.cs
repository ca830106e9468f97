using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Animation application for the recipient side of the animation tier, one
/// per puppet Animator: a state hash change Play()s (or cross-fades);
/// params are lerp-smoothed toward targets that arrive at a fixed rate.
/// </summary>
public sealed class AnimatorApplier
{
    private readonly Animator _anim;

    /// <summary>Target Animator for state hashes and floating parameters.</summary>
    public Animator Animator => _anim;

    private readonly int[] _lastHash = new int[6];
    private readonly byte[] _lastGen = new byte[6];
    private readonly bool[] _hasGen = new bool[6];
    private readonly float[] _lastRestartAt = new float[6];
    private readonly float[] _lastTerminalTime = new float[6];
    // Sender entry normalized time / wall time per layer, used to detect a
    // sender whose phase sits still.
    private readonly float[] _entryNt = new float[6];
    private readonly float[] _entryAt = new float[6];
    private readonly float[] _lastWeight = new float[6];

    /// <summary>
    /// -1 means nothing has been applied yet, so the first call uses dt 0 and parameters snap to
    /// their targets.
    /// </summary>
    private float _lastApplyAt = -1f;

    /// <summary>Local smoothing state for floating Animator parameters.</summary>
    private readonly Dictionary<int, float> _paramValues = new();

    /// <summary>Last parameter value explicitly written by the recipient.</summary>
    private readonly Dictionary<int, float> _paramWritten = new();

    /// <summary>
    /// Interval after which layer weights and parameters are rewritten even
    /// when unchanged.
    /// </summary>
    private const float RewriteInterval = 0.5f;

    /// <summary>Threshold for skipping repeated SetLayerWeight/SetFloat calls.</summary>
    private const float WriteEpsilon = 0.0001f;
    private float _nextRewrite;

    /// <summary>
    /// Playhead correction bound in normalized time; wrap-aware for looping
    /// states.
    /// </summary>
    public float DriftThreshold = 0.2f;
    private float _nextDriftCheck;

    /// <summary>Interval between drift checks.</summary>
    public float DriftCheckInterval = 0.5f;
    /// <summary>
    /// Zero turns off the seconds-based correction on that side.
    /// </summary>
    public float MaxBehindSeconds = 0f;
    public float MaxAheadSeconds = 0f;
    public bool SenderStalled;

    /// <summary>Whether the sample-and-seek playhead correction is live.</summary>
    public bool CorrectPlayhead = true;
    public int DriftCorrections;
    public int DriftCorrectionsBehind;
    public int DriftCorrectionsAhead;
    public float LargestDriftSeconds;

    /// <summary>Exponential smoothing time for parameters; 0 writes targets directly.</summary>
    public float ParamSmoothTime;

    /// <summary>Cross-fade duration for state changes; 0 uses Play().</summary>
    public float CrossFadeSeconds;

    /// <summary>Minimum interval between generation restarts of one layer.</summary>
    public float MinRestartInterval = 0.25f;

    /// <summary>
    /// Base-layer state changes left alone because the puppet is in a
    /// looping state while the sender's phase sat still.
    /// </summary>
    public int ParkedLeaves;

    /// <summary>Age after which a sender phase that barely moved counts as parked.</summary>
    private const float ParkedAfter = 0.2f;

    /// <summary>Upper-layer restarts of a finished non-looping clip.</summary>
    public int UpperReplays;

    public int Restarts;

    public AnimatorApplier(Animator anim)
    {
        _anim = anim;
        for (int i = 0; i < _lastHash.Length; i++) _lastHash[i] = 0;
    }

    /// <summary>
    /// Parked means the state was entered at least 0.2 s ago and the sender's phase has moved less
    /// than 0.01 since entry. For example, entry at 0.300 and 0.305 after 0.3 s counts as parked.
    /// </summary>
    private bool SenderParked(int layer, float nt, float now) =>
        now - _entryAt[layer] >= ParkedAfter && UnityMath.Abs(nt - _entryNt[layer]) < 0.01f;

    /// <summary>
    /// Applies one snapshot's layered animator state to the bound local
    /// model. A zero hash leaves the layer untouched.
    /// </summary>
    /// <param name="terminal">
    /// Marks a final sender state rather than ordinary sampling.
    /// </param>
    public void Apply(AnimLayerState[] layers, int layerCount, AnimParam[] ps, int paramCount,
                      bool withWeight, float now, bool terminal = false)
    {
        int layers2 = _anim.layerCount;
        bool rewrite = now >= _nextRewrite;
        if (rewrite) _nextRewrite = now + RewriteInterval;
        bool drift = now >= _nextDriftCheck;
        if (drift) _nextDriftCheck = now + DriftCheckInterval;
        // An inactive Animator skips the drift pass, and the interval is still used up.
        if (drift && !_anim.isActiveAndEnabled) drift = false;
        for (int i = 0; i < layerCount && i < layers2; i++)
        {
            int hash = layers[i].Hash;
            float nt = layers[i].NormalizedTime;

            // A zero hash means the sender had nothing for this layer.
            if (hash == 0)
                continue;

            byte gen = layers[i].Generation;
            bool hashChange = hash != _lastHash[i];
            // A higher generation for the same clip on the base layer is a
            // new clip start.
            bool restart = !terminal && !hashChange && _hasGen[i] && gen != _lastGen[i] &&
                           now - _lastRestartAt[i] >= MinRestartInterval && i == 0;
            // Upper layers restart only a finished non-looping clip.
            if (!restart && !terminal && !hashChange && i > 0 && _hasGen[i] && gen != _lastGen[i] &&
                nt < 0.5f && now - _lastRestartAt[i] >= MinRestartInterval)
            {
                // A replay happens only when the puppet sits in the same non-looping state played
                // to its end and the sender's new generation is near its start.
                AnimatorStateInfo live = _anim.GetCurrentAnimatorStateInfo(i);
                if (live.fullPathHash == hash && !live.loop && live.normalizedTime >= 1f)
                {
                    restart = true;
                    UpperReplays++;
                }
            }
            if (hashChange || restart)
            {
                // Hash changes also stamp this time, so a generation bump within
                // MinRestartInterval of a hash change does not restart.
                _lastRestartAt[i] = now;
                // For a terminal snapshot, a puppet already in or heading to the state is left
                // alone, so the final clip does not start over.
                bool alreadyThere = terminal &&
                    (_anim.IsInTransition(i) ? _anim.GetNextAnimatorStateInfo(i) : _anim.GetCurrentAnimatorStateInfo(i))
                        .fullPathHash == hash;
                if (!alreadyThere)
                {
                    // A cross-fade starts the target at offset 0, not at the sender's phase.
                    if (CrossFadeSeconds > 0f)
                        _anim.CrossFadeInFixedTime(hash, CrossFadeSeconds, i, 0f);
                    else
                        _anim.Play(hash, i, UnityMath.Max(0f, nt));
                }
                _lastHash[i] = hash;
                _entryNt[i] = nt;
                _entryAt[i] = now;
                if (restart) Restarts++;
            }
            // Generation latches even when the hash repeats.
            _lastGen[i] = gen;
            _hasGen[i] = true;

            if (!hashChange && !restart)
            {
                // Terminal state tracks the latest pre-end value.
                if (terminal && drift && nt < 1f && nt > _lastTerminalTime[i] &&
                    !_anim.IsInTransition(i) && _anim.GetCurrentAnimatorStateInfo(i).fullPathHash != hash)
                        _anim.Play(hash, i, UnityMath.Max(0f, nt));
                if (!terminal && drift && !_anim.IsInTransition(i))
                {
                    AnimatorStateInfo live = _anim.GetCurrentAnimatorStateInfo(i);
                    // On the base layer, a looping puppet is kept in place while the sender's
                    // phase stands still, and the change is not forced.
                    if (live.fullPathHash != hash && i == 0 && live.loop && SenderParked(i, nt, now))
                    {
                        ParkedLeaves++;
                    }
                    else if (live.fullPathHash != hash)
                    {
                        if (CrossFadeSeconds > 0f)
                            _anim.CrossFadeInFixedTime(hash, CrossFadeSeconds, i, 0f);
                        else
                            _anim.Play(hash, i, UnityMath.Max(0f, nt));
                    }
                    else if (!live.loop && live.length > 0f && (MaxBehindSeconds > 0f || MaxAheadSeconds > 0f))
                    {
                        // A positive delta means the puppet is behind. For example, sender 0.6 and
                        // puppet 0.4 on a 2 s clip give 0.4 s behind.
                        float delta = (nt - live.normalizedTime) * live.length;
                        // When both have finished the clip, there is nothing to correct.
                        bool bothEnded = nt >= 1f && live.normalizedTime >= 1f;
                        bool lateDrift = MaxBehindSeconds > 0f && delta > MaxBehindSeconds;
                        // Ahead corrections are held back while the sender is stalled.
                        bool aheadDrift = MaxAheadSeconds > 0f && -delta > MaxAheadSeconds && !SenderStalled;
                        if (!bothEnded && (lateDrift || aheadDrift))
                        {
                            _anim.Play(hash, i, UnityMath.Max(0f, nt));
                            DriftCorrections++;
                            if (lateDrift) DriftCorrectionsBehind++;
                            else DriftCorrectionsAhead++;
                            // The largest drift keeps its sign: negative means the puppet was
                            // ahead.
                            if (UnityMath.Abs(delta) > UnityMath.Abs(LargestDriftSeconds))
                                LargestDriftSeconds = delta;
                        }
                    }
                    else if (CorrectPlayhead)
                    {
                        float driftDist;
                        if (live.loop)
                        {
                            // Looping phases are compared modulo 1. Puppet 0.95 and sender 1.05
                            // give 0.95 and 0.05, a distance of 0.9, which folds to 0.1.
                            float a = live.normalizedTime - UnityMath.Floor(live.normalizedTime);
                            float b = nt - UnityMath.Floor(nt);
                            driftDist = UnityMath.Abs(a - b);
                            if (driftDist > 0.5f) driftDist = 1f - driftDist;
                        }
                        else
                        {
                            // Non-looping times are clamped to 0 to 1, so overshoot past the end
                            // does not count as drift.
                            driftDist = UnityMath.Abs(UnityMath.Clamp01(live.normalizedTime) - UnityMath.Clamp01(nt));
                        }
                        if (driftDist > DriftThreshold)
                            _anim.Play(hash, i, UnityMath.Max(0f, nt));
                    }
                }
            }

            // Terminal progress is recorded only on drift ticks, the same ticks that may replay
            // it.
            if (terminal && drift) _lastTerminalTime[i] = nt;
            // Layer 0's weight is never written.
            if (withWeight && i > 0)
            {
                float weight = layers[i].Weight;
                // Layers past the six-entry cache are written on every call.
                if (rewrite || i >= _lastWeight.Length ||
                    UnityMath.Abs(_lastWeight[i] - weight) > WriteEpsilon)
                {
                    _anim.SetLayerWeight(i, weight);
                    if (i < _lastWeight.Length) _lastWeight[i] = weight;
                }
            }
        }

        float dt = _lastApplyAt < 0f ? 0f : UnityMath.Max(0f, now - _lastApplyAt);
        _lastApplyAt = now;
        // With dt 0.1 and smooth time 0.1, alpha is 1 - e^-1, about 0.63 of the way to the target.
        float alpha = ParamSmoothTime > 0f && dt > 0f
            ? 1f - UnityMath.Exp(-dt / ParamSmoothTime)
            : 1f;
        for (int i = 0; i < paramCount; i++)
        {
            int hash = ps[i].Hash;
            float t = ps[i].Value;
            float value = t;
            if (alpha < 1f)
            {
                // A parameter seen for the first time starts at its target.
                if (!_paramValues.TryGetValue(hash, out float cur)) cur = t;
                value = UnityMath.Lerp(cur, t, alpha);
            }
            // The cache is updated even when writing directly, so later smoothing starts from the
            // last value.
            _paramValues[hash] = value;
            // The periodic rewrite writes again even when the value has not moved.
            if (rewrite || !_paramWritten.TryGetValue(hash, out float written) ||
                UnityMath.Abs(written - value) > WriteEpsilon)
            {
                _paramWritten[hash] = value;
                _anim.SetFloat(hash, value);
            }
        }
    }

    public void Reset()
    {
        for (int i = 0; i < _lastHash.Length; i++)
        {
            _lastHash[i] = 0;
            _lastGen[i] = 0;
            _hasGen[i] = false;
            // Placing the last restart well in the past means the first restart after a reset is
            // not throttled.
            _lastRestartAt[i] = -10f;
        }
        Array.Clear(_lastTerminalTime, 0, _lastTerminalTime.Length);
        _paramValues.Clear();
        _paramWritten.Clear();
        _nextRewrite = 0f;
        _lastApplyAt = -1f;
    }
}
