using System.Collections.Generic;
using UnityEngine;

namespace AILimitPhotoMode
{
    /// <summary>
    /// One of the game's own clips held on a character.
    ///
    /// The animator is switched off and the clip is sampled at a fixed moment
    /// on each tick, with the character's local position and rotation kept
    /// where they were.
    /// </summary>
    public sealed class PoseHold
    {
        private Animator _anim;
        private AnimationClip _base;
        private AnimationClip _clip;
        private bool _keep;
        private bool _enabled;
        private float _moment;

        public bool Held => _anim != null;
        public string Clip => PhotoModeHelpers.Alive(_clip) ? _clip.name : null;
        public float Moment => _moment;

        /// <summary>
        /// Zero unless a pose is hiding a weapon right now.
        /// </summary>
        public int WeaponPartsHidden => _hidden.Count;

        /// <summary>
        /// The renderers this hold switched off. Non-empty means weapons are hidden right now.
        /// </summary>
        readonly List<Renderer> _hidden = new List<Renderer>();

        /// <summary>
        /// Hides the character's weapon renderers through forceRenderingOff,
        /// or shows the hidden ones again.
        /// </summary>
        public void Weapons(bool hide, Player character)
        {
            // Showing needs no character, so Release can pass null.
            if (!hide)
            {
                foreach (Renderer r in _hidden)
                {
                    try { if (PhotoModeHelpers.Alive(r)) r.forceRenderingOff = false; } catch { }
                }

                _hidden.Clear();
                return;
            }

            // Weapons are already hidden, so the renderers are not collected again and the list
            // gains no duplicates.
            if (_hidden.Count > 0)
            {
                return;
            }

            PhotoMode.HideWeapons(character, _hidden);
        }

        /// <summary>
        /// Samples the base clip at its start, then the pose clip at the held
        /// moment.
        /// </summary>
        public void Tick()
        {
            Animator anim = _anim;

            if (anim == null)
            {
                return;
            }

            // If the animator or clip is gone, the hold is dropped without restoring the animator
            // settings.
            if (!PhotoModeHelpers.Alive(anim) || !PhotoModeHelpers.Alive(_clip))
            {
                _anim = null;
                _clip = null;
                return;
            }

            Transform t = anim.transform;
            Vector3 pos = t.localPosition;
            Quaternion rot = t.localRotation;

            try
            {
                // Left enabled, the animator would overwrite the sampled pose.
                if (anim.enabled)
                {
                    anim.enabled = false;
                }

                if (PhotoModeHelpers.Alive(_base))
                {
                    // The base clip sets every bone it animates first. Bones the pose clip leaves
                    // alone then come from it instead of the last frame.
                    _base.SampleAnimation(anim.gameObject, 0f);
                }

                // The moment is a fraction of the clip: 0.5 on a 2 s clip samples at 1 s.
                _clip.SampleAnimation(anim.gameObject, _moment * _clip.length);
            }
            finally
            {
                // Sampling can move the root. Restoring in finally keeps the character in place
                // even when sampling throws.
                t.localPosition = pos;
                t.localRotation = rot;
            }
        }

        /// <summary>
        /// Holds the animator's clip named <paramref name="clip"/> at <paramref name="moment"/> (0..1).
        /// False, and nothing changed, when the animator has no such clip.
        /// </summary>
        public bool Set(Animator anim, string clip, float moment)
        {
            AnimationClip found = PhotoMode.FindClip(anim, clip);
            if (!PhotoModeHelpers.Alive(found))
            {
                return false;
            }

            // Another animator saves its own settings; a new clip on the same one keeps the first saved.
            if (_anim != anim)
            {
                Release();
                _enabled = anim.enabled;
                _keep = anim.keepAnimatorStateOnDisable;
            }

            _anim = anim;
            _clip = found;
            _base = PhotoMode.FindClip(anim, PhotoMode.BaseClip);
            _moment = PhotoModeHelpers.Clamp(moment, 0f, 1f);
            anim.keepAnimatorStateOnDisable = true;
            return true;
        }

        public void Release()
        {
            // Show any weapons the pose hid.
            Weapons(false, null);

            // The hold is cleared before restoring, so Held is false even if the restore fails.
            Animator anim = _anim;
            _anim = null;
            _clip = null;

            if (!PhotoModeHelpers.Alive(anim))
            {
                return;
            }

            try
            {
                // The saved enabled and keepAnimatorStateOnDisable values are put back.
                anim.enabled = _enabled;
                anim.keepAnimatorStateOnDisable = _keep;
            }
            catch (System.Exception e)
            {
                Log.Warn("[Photo mode] pose release: " + e.Message);
            }
        }
    }
}
