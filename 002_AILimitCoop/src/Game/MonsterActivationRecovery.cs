using System;
using System.Collections.Generic;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Watches monsters whose replicated activation should start their
/// animation, and describes a monster's activation state for the log.
/// </summary>
public sealed class MonsterActivationRecovery
{
    internal const float SettleSeconds = 5f;

    private sealed class Watch
    {
        public Monster Monster;
        public IntPtr State;
        /// <summary>
        /// -1 means no time has been recorded yet.
        /// </summary>
        public float Since = -1f;
    }

    private readonly Dictionary<int, Watch> _watches = new();
    private readonly List<int> _remove = new();
    private float _nextCheck;

    public bool IsWatching(int id) => _watches.ContainsKey(id);

    public void Track(int id, Monster monster)
    {
        // Tracking an id again replaces its watch, resetting State and Since.
        _watches[id] = new Watch { Monster = monster };
    }

    public void Forget(int id) => _watches.Remove(id);

    public void Clear()
    {
        _watches.Clear();
        _remove.Clear();
        // 0 makes the next check due at once.
        _nextCheck = 0f;
    }

    /// <summary>
    /// Twice a second: a watched monster that has stayed SettleSeconds in its activation state is
    /// started by hand (its animator on at normal speed, and a living player as target when it has
    /// none); one that settles in any other state, dies, or is no longer ours stops being watched.
    /// </summary>
    public void Update(float gameTime, Func<int, bool> isMine, Func<Monster, Player> target)
    {
        if (_watches.Count == 0 || gameTime < _nextCheck) return;
        _nextCheck = gameTime + 0.5f;
        _remove.Clear();
        foreach (var (id, w) in _watches)
        {
            try
            {
                var m = w.Monster;
                if (!Il2CppUtil.Alive(m) || !isMine(id) || GameState.SafeHp(m) <= 0f) { _remove.Add(id); continue; }
                var state = m.Machine?.CurrentState;
                var at = state?.Pointer ?? IntPtr.Zero;
                // A new state restarts the clock: the monster is still moving through its states.
                if (w.Since < 0f || at != w.State) { w.State = at; w.Since = gameTime; continue; }
                if (gameTime - w.Since < SettleSeconds) continue;
                _remove.Add(id);
                if (state?.TryCast<MonsterActiveState>() == null) continue;
                var before = Describe(m);
                var animator = m.GetAnimator();
                if (Il2CppUtil.Alive(animator))
                {
                    animator.enabled = true;
                    if (animator.speed <= 0f) animator.speed = 1f;
                }
                var player = m._Target == null ? target?.Invoke(m) : null;
                if (player != null) m.SetTarget(player.Cast<IActor>(), 0);
                Log.Info($"[MonsterSync] monster {id} stayed {SettleSeconds:0} s in its activation after coming back to local AI; " +
                         $"restarted its animation{(player != null ? " and aimed it at a player" : "")} ({before})");
            }
            catch (Exception e)
            {
                _remove.Add(id);
                Log.Debug($"[MonsterSync] activation recovery {id}: {e.Message}");
            }
        }
        foreach (var id in _remove) _watches.Remove(id);
    }

    public static string Describe(Monster monster)
    {
        try
        {
            var machine = monster.Machine;
            var text = $"machineRunning={machine?._Running} canControl={monster.IsCanControl()}";
            // Active-state details are added only when the current state is a MonsterActiveState.
            if (machine?.CurrentState?.TryCast<MonsterActiveState>() is { } state)
            {
                text += $" activeType={state._Type} inited={state._Inited} timer={state._Timer:F2} gameTime={Time.time:F2}";
            }
            var animator = monster.GetAnimator();
            // Layer 0 is read only when the animator is live and has at least one layer.
            if (Il2CppUtil.Alive(animator) && animator.layerCount > 0)
            {
                var info = animator.GetCurrentAnimatorStateInfo(0);
                text += $" anim={info.fullPathHash}/t:{info.normalizedTime:F2}/len:{info.length:F2}/loop:{info.loop} " +
                    $"animOn={animator.enabled} speed={animator.speed:F2} transition={animator.IsInTransition(0)}";
            }
            return text;
        }
        catch (Exception e)
        {
            // Any exception gives just its type name, and the partly built text is dropped.
            return "activationProbe=" + e.GetType().Name;
        }
    }
}
