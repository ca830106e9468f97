using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Sender side of the animation tier: reads the character's local Animator
/// state and its driving float parameters.
/// </summary>
/// <remarks>
/// Reads at most six layers. The parameter list is the discovered float
/// parameter set, with the preferred hashes first, capped at twelve.
/// </remarks>
public sealed class AnimatorSampler
{
    private readonly Animator _anim;

    /// <summary>Discovered float parameter hashes, in delivery order.</summary>
    private readonly int[] _params;

    /// <summary>Number of layers sampled per tick.</summary>
    private readonly int _layerCount;

    /// <summary>The sampled Animator.</summary>
    public Animator Animator => _anim;

    /// <summary>Creates a sampler for one Animator and floating parameter set.</summary>
    public AnimatorSampler(Animator anim, int[] preferredParamHashes)
    {
        _anim = anim;
        // The per-layer bookkeeping here and in the applier holds six entries, so a nine-layer
        // controller samples only layers 0 to 5.
        _layerCount = Math.Min(anim.layerCount, 6);
        _params = SelectFloatParams(anim, preferredParamHashes);
    }

    private static int[] SelectFloatParams(Animator anim, int[] preferred)
    {
        var all = new List<int>();
        try
        {
            // Enumeration can throw. If it does, the list stays empty and only an empty parameter
            // set is sent.
            foreach (AnimatorControllerParameter p in Il2CppUtil.Each(anim.parameters))
                if (p != null && p.type == AnimatorControllerParameterType.Float)
                    all.Add(p.nameHash);
        }
        catch (Exception e)
        {
            Log.Debug($"AnimatorSampler: could not enumerate parameters: {e.Message}");
        }

        var sel = new List<int>();
        // Preferred hashes are kept only when the controller has them as float parameters. They
        // keep their given order, and duplicates are dropped.
        if (preferred != null)
            foreach (int h in preferred)
                if (all.Contains(h) && !sel.Contains(h)) sel.Add(h);
        // Remaining slots are filled from the other float parameters, in controller order.
        foreach (int h in all)
        {
            if (sel.Count >= 12) break;
            if (!sel.Contains(h)) sel.Add(h);
        }
        // The preferred pass has no cap, so 14 matching preferred hashes are trimmed to the first
        // 12 here.
        if (sel.Count > 12) sel.RemoveRange(12, sel.Count - 12);
        return sel.ToArray();
    }

    /// <summary>Per-layer cross-tick bookkeeping for the sender's generation stamping.</summary>
    private readonly int[] _lastHash = new int[6];
    private readonly float[] _lastStableTime = new float[6];
    private readonly byte[] _generation = new byte[6];

    /// <summary>
    /// Observes the current animator layer(s) and writes state, normalized
    /// progress, and clip generation into the supplied DTO arrays. Layer
    /// weight is sampled only when the caller asks; otherwise it is 1.
    /// </summary>
    public int Sample(AnimLayerState[] layers, AnimParam[] ps, out int paramCount, bool withWeight = true)
    {
        // The layers array needs room for the sampled layer count, and ps needs room for up to
        // twelve entries.
        int L = _layerCount;
        for (int i = 0; i < L; i++)
        {
            bool inTrans = _anim.IsInTransition(i);
            // During a transition the destination state is reported, not the one being left.
            AnimatorStateInfo st = inTrans ? _anim.GetNextAnimatorStateInfo(i) : _anim.GetCurrentAnimatorStateInfo(i);
            int hash = st.fullPathHash;
            // Stamp replays of the same hash so the puppet's Play() re-fires
            // and one-shot clips finish each time.
            if (hash != _lastHash[i])
            {
                // Generation is a byte and wraps after 255. The receiver compares it only for
                // inequality.
                _generation[i]++;                 // a new clip started
                _lastHash[i] = hash;
                _lastStableTime[i] = st.normalizedTime;
            }
            else if (!inTrans && st.normalizedTime + 0.02f < _lastStableTime[i])
            {
                // Same hash, but normalized time fell by more than 0.02 (for example 0.95 to
                // 0.10), so the clip wrapped or started again.
                _generation[i]++;                 // the same clip looped or re-played
                _lastStableTime[i] = st.normalizedTime;
            }
            else if (!inTrans)
            {
                // Stable time moves only outside a transition. During one it holds its last value.
                _lastStableTime[i] = st.normalizedTime;
            }
            layers[i].Hash = hash;
            layers[i].NormalizedTime = st.normalizedTime;
            layers[i].Generation = _generation[i];
            // Layer 0 always reports weight 1.
            layers[i].Weight = withWeight
                ? (i == 0 ? 1f : _anim.GetLayerWeight(i))
                : 1f;
        }

        paramCount = _params.Length;
        for (int i = 0; i < paramCount; i++)
        {
            ps[i].Hash = _params[i];
            ps[i].Value = _anim.GetFloat(_params[i]);
        }
        // Returns how many layer entries were written.
        return L;
    }
}
