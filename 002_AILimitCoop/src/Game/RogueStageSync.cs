using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Keeps a Roguelike run's games on the same stage.
///
/// A stage exit this game takes is shared with the team. A teammate who is standing is told of it
/// and takes it themselves; one who is spectating is stood up and follows through this game's own
/// copy of the exit.
/// </summary>
public sealed class RogueStageSync
{
    private readonly CoopRuntime _rt;
    /// <summary>Set while a teammate's transfer is being followed.</summary>
    private RogueStageMsg _following;
    private float _stoodUpAt;
    private float _transferredAt;
    private bool _stoodUp, _transferred;
    /// <summary>The level the follow was taken towards; where this game's maps are awaited.</summary>
    private int _followLevel;
    private bool _mapsWaitLogged;

    /// <summary>How far this game's exit may be from the teammate's and still count as the same one.</summary>
    private const float ExitRadius = 4f;

    /// <summary>How long the follow may take end to end before it is given up on.</summary>
    private const float TransferSeconds = 45f;

    public int Taken, Shared, Followed, Notified, Failed;

    public RogueStageSync(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnRogueStage += Receive;
        rt.Session.OnSessionEnded += _ => Clear();
    }

    /// <summary>
    /// Both the setting and a live session are needed; otherwise exits are neither shared nor
    /// followed.
    /// </summary>
    private bool Enabled => CoopConfig.SyncRogueStageExits.Value && _rt.Session.IsConnected;

    public void Clear()
    {
        _following = null;
        _stoodUp = _transferred = false;
    }

    /// <summary>The level changed; a follow ends wherever it arrived.</summary>
    public void LevelChanged(int level)
    {
        // Level 0 or the same level is not an arrival, so the follow is kept through a reload of
        // the level it left.
        if (_following != null && level != _following.LevelId && level > 0)
        {
            Log.Info($"[Rogue stage] arrived in level {level} after following a teammate out of " +
                     $"level {_following.LevelId}");
            Clear();
        }
    }

    /// <summary>
    /// The game is taking a stage exit: share it with the team, unless this game is itself
    /// following a teammate.
    /// </summary>
    public void Taking(TriggerEvent ev, InteractiveObject from)
    {
        try
        {
            Taken++;
            int level = GameState.CurrentLevelId;
            // Exits with no source object are shared as the unknown name, with the player's
            // position standing in for the exit's.
            string path = from == null ? RogueTrialSync.UnknownTrigger : RogueTrialSync.Name(from);
            Vector3 pos = from != null ? from.transform.position : GameState.SafePosition(GameState.LocalPlayer);
            int stage = (int)ev.RogueGameStage;
            bool following = _following != null;
            Log.Info($"[Rogue stage] this game is taking the stage exit '{path}' in level {level} (transfer {ev.ID}, " +
                     $"stage phase {ev.RogueGameStage}, role {_rt.Session.Role}, spectating {_rt.Life.IsSpectating}" +
                     $"{(following ? ", following a teammate)" : ")")}");
            // Counted and logged before this check so Describe shows exits taken while
            // disconnected or following; a follower never re-shares, so a follow does not echo
            // back to the team.
            if (!Enabled || following) return;

            _rt.Session.SendRogueStage(new RogueStageMsg
            {
                LevelId = level, TransferId = ev.ID, Stage = stage, Path = path,
                X = pos.x, Y = pos.y, Z = pos.z
            });
            Shared++;
        }
        catch (Exception e)
        {
            Log.Warn("[Rogue stage] sharing a stage exit failed: " + e.Message);
        }
    }

    // =====================================================================================
    // Receiving a teammate's transfer
    // =====================================================================================

    private void Receive(RogueStageMsg msg)
    {
        try
        {
            if (msg == null || !msg.IsValid || !Enabled) return;
            // An unknown transfer gives target level 0, which Decide ignores.
            int targetLevel = GlobalConfig.ConfigData?.GetTransferByID(msg.TransferId, null)?.LevelID ?? 0;
            RogueStageRules.Reaction reaction = RogueStageRules.Decide(
                msg.LevelId, GameState.CurrentLevelId,
                GameState.IsLoadingLevel || !_rt.GameActive,
                _rt.Life.IsSpectating, targetLevel, _following != null);
            switch (reaction)
            {
                case RogueStageRules.Reaction.Notify:
                    Notified++;
                    Log.Info($"[Rogue stage] a teammate took the stage exit '{msg.Path}' " +
                             $"out of level {msg.LevelId} (transfer {msg.TransferId} -> level {targetLevel}); " +
                             "this player is standing and takes it themselves");
                    _rt.UI.Notify("A teammate went through the portal. Take it when you're ready.");
                    break;
                case RogueStageRules.Reaction.Follow:
                    _following = msg;
                    // A new follow starts from scratch, since Decide lets one through only when
                    // none is active.
                    _stoodUp = _transferred = false;
                    _followLevel = targetLevel;
                    _mapsWaitLogged = false;
                    Log.Info($"[Rogue stage] a teammate took the stage exit '{msg.Path}' " +
                             $"out of level {msg.LevelId} (transfer {msg.TransferId} -> level {targetLevel}); " +
                             "following, because this player is down and cannot");
                    break;
                default:
                    // Logged only for this level, so exits from other levels stay quiet.
                    if (msg.LevelId == GameState.CurrentLevelId)
                        Log.Info($"[Rogue stage] a teammate's stage exit (transfer {msg.TransferId} -> level {targetLevel}) " +
                                 "does not apply to this game");
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("[Rogue stage] handling a teammate's stage exit failed: " + ex.Message);
        }
    }

    /// <summary>Each frame: once standing, take this game's own exit for the transfer.</summary>
    public void Tick(float now)
    {
        var f = _following;
        if (f == null) return;

        // Once the exit has been pushed, only the timeout is checked; the follow normally ends in
        // LevelChanged.
        if (_transferred)
        {
            // The level change clears the follow (LevelChanged); give up when it does not come
            if (now - _transferredAt > TransferSeconds && !GameState.IsLoadingLevel &&
                GameState.CurrentLevelId == f.LevelId)
            {
                Failed++;
                Log.Warn($"[Rogue stage] still in level {f.LevelId} {TransferSeconds:0} s after " +
                         $"following a teammate's exit");
                Clear();
            }
            return;
        }

        try
        {
            // Leaving the stage before going through ends the follow, since the exit would no
            // longer exist.
            if (!_rt.GameActive || GameState.CurrentLevelId != f.LevelId)
            {
                Log.Info("[Rogue stage] no longer in the stage the teammate left; not following");
                Clear();
                return;
            }
            // The follow stays pending during a load instead of being dropped.
            if (GameState.IsLoadingLevel) return;

            // The first usable frame only stands the player up; going through waits for later
            // frames.
            if (!_stoodUp)
            {
                _stoodUp = true;
                _stoodUpAt = now;
                // Spectators cannot take a transfer; bring one up
                if (_rt.Life.IsSpectating &&
                    !_rt.Life.StandUpToFollow(new Vector3(f.X, f.Y, f.Z)))
                {
                    Failed++;
                    Log.Warn("[Rogue stage] this player could not be stood up to follow the teammate");
                    Clear();
                }
                // Returns even after a successful stand-up so the player gets at least a frame
                // before the exit is pushed.
                return;
            }

            // Give a stand-up a moment to settle before going through
            var player = GameState.LocalPlayer;
            // A zero HP player or one in a state named "Dead" is not up yet.
            bool up = player != null && GameState.SafeHp(player) > 0f &&
                      GameState.SafeStateName(player).IndexOf("Dead", StringComparison.Ordinal) < 0;
            // Once 3 s have passed the exit is taken anyway, even if the player is still not up.
            if (!up && now - _stoodUpAt < RogueStageRules.StandUpSeconds) return;

            bool awaiting = _rt.RogueLayout.AwaitingScenes(_followLevel);
            // Both waits count from the stand-up: up at 2 s with maps still awaited waits until 8
            // s, then goes on with this game's own maps.
            if (RogueStageRules.WaitForMaps(awaiting, now - _stoodUpAt))
            {
                if (!_mapsWaitLogged)
                    Log.Info($"[Rogue stage] waiting up to {RogueStageRules.MapsWaitSeconds:0} s for the maps the teammate's " +
                             $"game loads in level {_followLevel}, so this game loads the same ones");
                _mapsWaitLogged = true;
                return;
            }
            if (awaiting)
                Log.Warn($"[Rogue stage] the teammate's maps for level {_followLevel} did not " +
                         "arrive; following with this game's own pick");

            // Set before Transfer so the 45 s timeout runs from the push, even when Transfer ends
            // the follow.
            _transferredAt = now;
            Transfer(f, up);
        }
        catch (Exception ex)
        {
            Failed++;
            Log.Warn("[Rogue stage] following a teammate to the next stage failed: " + ex.Message);
            Clear();
        }
    }

    /// <summary>Activates this game's own copy of the exit the teammate took.</summary>
    private void Transfer(RogueStageMsg f, bool standing)
    {
        // Set first so a failed search is never retried by Tick, whatever happens next.
        _transferred = true;
        var trigger = FindExit(f, out float offset);
        if (trigger == null)
        {
            Failed++;
            Log.Warn($"[Rogue stage] this game has no exit '{f.Path}' for transfer {f.TransferId} near where the teammate's " +
                     "stands; not following");
            Clear();
            return;
        }

        // Bring the trigger's hierarchy up so it can run
        for (var t = trigger.transform; t != null; t = t.parent)
            if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);

        // An inactive parent would keep the trigger from running, so the whole chain to the root
        // is activated first.
        trigger.PushEvent();
        Followed++;
        Log.Info($"[Rogue stage] took this game's own exit '{f.Path}' after the teammate (transfer {f.TransferId}" +
                 $"{(offset > 0.5f ? $", {offset:0.0} m from theirs" : "")}" +
                 $"{(standing ? ")" : "; the player was not standing yet)")}");
        _rt.UI.Notify("Following your teammate through the portal.");
    }

    /// <summary>
    /// This game's own exit for the transfer the teammate went through: the push trigger whose events
    /// include that transfer, nearest to where the teammate's stood, with that distance.
    /// </summary>
    private static PushTrigger FindExit(RogueStageMsg f, out float offset)
    {
        offset = 0f;
        var triggers = new List<PushTrigger>();
        var candidates = new List<(string Path, float X, float Y, float Z)>();
        // The true argument includes inactive objects, since the exit may have been switched off.
        foreach (var p in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<PushTrigger>(), true)))
        {
            var t = p?.TryCast<PushTrigger>();
            // Objects outside a valid scene are skipped, as are triggers that do not run this
            // transfer.
            if (t == null || !t.gameObject.scene.IsValid() || !Transfers(t, f.TransferId)) continue;
            var pos = t.transform.position;
            triggers.Add(t);
            candidates.Add((RogueTrialSync.Name(t), pos.x, pos.y, pos.z));
        }

        // The triggers and candidates lists share indexes, so the index returned maps straight
        // back to its trigger.
        int i = TriggerMatch.Nearest(candidates, f.Path, f.X, f.Y, f.Z, ExitRadius, out offset);
        return i < 0 ? null : triggers[i];
    }

    private static bool Transfers(PushTrigger t, int transferId)
    {
        try
        {
            var list = t.EventList?.List;
            if (list == null) return false;
            foreach (TriggerEvent ev in list)
                if (ev != null && ev.EventType == TriggerEventType.RoguelikeTransfer && ev.ID == transferId) return true;
        }
        catch { }
        return false;
    }

    public string Describe() =>
        $"stage(taken={Taken} shared={Shared} followed={Followed} " +
        $"notified={Notified} failed={Failed}" +
        $"{(_following != null ? $" following={_following.TransferId}" : "")})";
}
