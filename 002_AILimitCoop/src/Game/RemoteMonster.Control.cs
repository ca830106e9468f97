using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// The replica's control and animation half: keeps the game's own locomotion off and
/// plays the simulator's animator state on the local body.
/// </summary>
public sealed partial class RemoteMonster
{
    /// <summary>
    /// Every ControlCheckInterval, switch off a behaviour tree or navigation agent the game
    /// restarted on a replica it does not own.
    /// </summary>
    private void EnforceControl(float now)
    {
        if (!_controlled || now < _nextControlCheck) return;
        _nextControlCheck = now + ControlCheckInterval;
        if (!Il2CppUtil.Alive(Monster)) return;

        var before = ControlReasserted;
        try
        {
            StopRestartedTree();
            var agent = Monster.GetNavMeshAgent();
            if (agent != null && agent.enabled)
            {
                agent.enabled = false;
                _agent = agent;
                _agentDisabled = true;
                ControlReasserted++;
            }
        }
        catch (System.Exception e)
        {
            Log.Debug($"[MonsterSync] control check {InstanceId}: {e.Message}");
            return;
        }

        // Logged once per replica; the counter keeps the rest.
        if (ControlReasserted != before && !_controlReassertLogged)
        {
            _controlReassertLogged = true;
            Log.Info($"[MonsterSync] monster {InstanceId}: the game restarted its own control of a replica; switched it off again");
        }
    }

    /// <summary>
    /// Apply the presented animator state. A corpse plays its frozen death state instead of
    /// the living stream.
    /// </summary>
    private void ApplyAnim(float now)
    {
        // The Animator is looked up at most every AnimatorProbeInterval until one is found.
        if (_applier == null || !Il2CppUtil.Alive(_animator))
        {
            if (now < _nextAnimatorProbe) return;
            _nextAnimatorProbe = now + AnimatorProbeInterval;
            try
            {
                var anim = Monster.GetAnimator();
                if (!Il2CppUtil.Alive(anim)) return;
                _animator = anim;
                _originalRootMotion = anim.applyRootMotion;
                _originalSpeed = anim.speed;
                // Position comes only from the snapshots.
                anim.applyRootMotion = false;
                _applier = new AnimatorApplier(anim);
                _activeSwitch = HasBool(anim, ActiveSwitchHash);
            }
            catch (System.Exception e)
            {
                Log.Debug($"[MonsterSync] animator probe {InstanceId}: {e.Message}");
                return;
            }
        }

        try
        {
            var dead = IsDeadOnSimulator;
            var view = dead ? _deathPresentation.Animation : _presentation;
            if (float.IsFinite(view.AnimSpeed) && _animator!.speed != view.AnimSpeed)
                _animator.speed = view.AnimSpeed;
            // Monster layers are sent without weights.
            _applier.Apply(view.Layers, view.LayerCount, view.Params, view.ParamCount,
                false, now, terminal: dead);
            MirrorActiveSwitch((_latest.Flags & MonsterFlags.Sleeping) == 0, now);
            MirrorGuardianLayers(now);
        }
        catch (System.Exception e)
        {
            if (!_animErrorLogged)
            {
                _animErrorLogged = true;
                Log.Warn($"[MonsterSync] animator apply failed for monster {InstanceId}: {e.Message}");
            }
        }
    }
}
