using System;
using MagicaCloth2;
using UnityEngine;

namespace AILimitPhotoMode;

/// <summary>Holding a clip on the character, and hair and cloth on unscaled time.</summary>
internal sealed partial class PhotoMode
{
    /// <summary>Sampled at its start before each pose, so bones the pose leaves alone start from standing.</summary>
    internal const string BaseClip = "Idle";

    /// <summary>Holds <paramref name="clip"/> on the animator at <paramref name="moment"/> (0..1 of the clip).</summary>
    private void Hold(Animator anim, AnimationClip clip, float moment)
    {
        // A new animator saves its own settings and root; switching poses on the same one keeps what was
        // saved before the first pose, not the switched-off state the hold left it in.
        if (_holdAnim != anim)
        {
            if (PoseHeld)
            {
                ReleaseHold();
            }
            _holdEnabled = anim.enabled;
            _holdKeep = anim.keepAnimatorStateOnDisable;
            _holdRootPos = anim.transform.localPosition;
            _holdRootRot = anim.transform.localRotation;
        }
        _holdHp = GameView.Hp(GameView.LocalPlayer);
        _holdAnim = anim;
        _holdClip = clip;
        _holdBase = FindClip(anim, BaseClip);
        PoseMoment = moment;
        // The animator comes back where it was when the pose is released.
        anim.keepAnimatorStateOnDisable = true;
        ApplyWeapons();
        Sample();
    }

    /// <summary>
    /// With LiveHairAndCloth on, while photo mode is open and time is stopped or slow, the character's
    /// hair and cloth run on unscaled time; otherwise they go back to the modes they had.
    /// </summary>
    public void UpdateCloth()
    {
        var player = GameView.LocalPlayer;
        if (!PhotoConfig.LiveCloth.Value || !Active || Time == TimeMode.Running || player == null)
        {
            ReleaseCloth();
            return;
        }
        // The character's cloth is switched once; another character starts over.
        if (_clothOwner == player.Pointer)
        {
            return;
        }
        ReleaseCloth();
        _clothOwner = player.Pointer;
        try
        {
            foreach (var cloth in PhotoModeHelpers.Each(player.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true)))
            {
                var s = PhotoModeHelpers.Alive(cloth) ? cloth.SerializeData : null;
                // Cloth already on unscaled time is not ours to put back.
                if (s == null || s.updateMode == ClothUpdateMode.Unscaled)
                {
                    continue;
                }
                _cloth.Add((cloth, s.updateMode));
                s.updateMode = ClothUpdateMode.Unscaled;
                cloth.SetParameterChange();
            }
        }
        catch (Exception e)
        {
            Log.Warn("[Photo mode] cloth: " + e.Message);
        }
        if (_cloth.Count > 0)
        {
            Log.Info($"[Photo mode] hair and cloth on unscaled time ({_cloth.Count})");
        }
    }
}
