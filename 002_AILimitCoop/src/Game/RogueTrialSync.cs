using System;
using Il2CppInterop.Runtime;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Logic.RoguelikeAbility;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Keeps the spectators of a Roguelike run aligned across a trial entry.
///
/// A trial this game enters is shared with the team. A spectating teammate cannot enter it
/// themselves, so their game enters its own copy of the trigger for them; a standing teammate
/// enters it when their own player does.
/// </summary>
public sealed class RogueTrialSync
{
    /// <summary>True while the local trigger is acting on behalf of a teammate, so the shared entry path does not re-announce it.</summary>
    public static bool Mirroring { get; private set; }

    private readonly CoopRuntime _rt;

    public int Entered, Shared, Applied;

    /// <summary>Distance a teammate's trigger may be from any trigger of this game and still count as the same one.</summary>
    private const float MatchRadius = 4f;

    /// <summary>
    /// Triggers already entered by this game in this level. Keyed by path and place rather than the
    /// object, so a respawned copy of a trigger matches itself.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _entered = new();

    internal const string UnknownTrigger = "unknown";

    public RogueTrialSync(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnRogueTrial += Receive;
        rt.Session.OnSessionEnded += _ => Clear();
    }

    private bool Enabled => CoopConfig.SyncRogueTrials.Value && _rt.Session.IsConnected;

    public void Clear()
    {
        _entered.Clear();
        // Counters reset with the session as well, unlike RogueStageSync, which keeps its own.
        Entered = Shared = Applied = 0;
    }

    /// <summary>The game changed level; the memory of entered triggers is per level.</summary>
    public void LevelChanged(int level)
    {
        _entered.Clear();
    }

    /// <summary>
    /// A trial trigger ran in this game: remember it and, unless it ran for a teammate, announce it
    /// to the team.
    /// </summary>
    public void Triggered(Component trigger)
    {
        try
        {
            Entered++;
            string path = Name(trigger);
            var pos = trigger.transform.position;
            // Read once, as Run sets it only for the length of the trigger call.
            bool mirroring = Mirroring;
            // Recorded even for mirrored runs, so a teammate's second report of the same trigger
            // is ignored.
            _entered.Add(Key(path, pos));

            Log.Info($"[Rogue trial] this game entered a trial in level {GameState.CurrentLevelId} " +
                     $"(trigger '{path}', role {_rt.Session.Role}, spectating {_rt.Life.IsSpectating}" +
                     $"{(mirroring ? ", for a teammate)" : ")")}");
            // Mirrored runs are not re-sent, so a mirror does not bounce back to the team, and a
            // nameless trigger would match nothing across games.
            if (mirroring || !Enabled || path == UnknownTrigger) return;

            _rt.Session.SendRogueTrial(new RogueTrialMsg
            {
                LevelId = GameState.CurrentLevelId, Path = path, X = pos.x, Y = pos.y, Z = pos.z
            });
            Shared++;
        }
        catch (Exception e)
        {
            Log.Warn("[Rogue trial] sharing a trial entry failed: " + e.Message);
        }
    }

    /// <summary>
    /// A teammate entered a trial: a spectating player's game enters its own copy of it; a standing
    /// player enters it themselves.
    /// </summary>
    private void Receive(RogueTrialMsg msg)
    {
        try
        {
            if (msg == null || msg.IsEmpty || !Enabled) return;
            // Only a trial in this level, outside a load, while the game is active, is acted on.
            if (msg.LevelId != GameState.CurrentLevelId || GameState.IsLoadingLevel || !_rt.GameActive) return;

            var wanted = new UnityEngine.Vector3(msg.X, msg.Y, msg.Z);
            // Keys round to whole units, so a teammate's position must round the same way for this
            // check to match.
            if (_entered.Contains(Key(msg.Path, wanted))) return;   // this game already entered it

            // A standing player's own entry goes through Triggered, so nothing is run here.
            if (!_rt.Life.IsSpectating)
            {
                Log.Info("[Rogue trial] a teammate entered '" + msg.Path + "'; this game enters it when its own player does");
                return;
            }

            var trigger = Find(msg.Path, wanted, out float offset);
            if (trigger == null)
            {
                Log.Warn($"[Rogue trial] a teammate entered '{msg.Path}' at ({msg.X:0.#}, {msg.Y:0.#}, {msg.Z:0.#}), " +
                         $"but this game has no such trigger within {MatchRadius} m in level {msg.LevelId}");
                return;
            }
            if (offset > 0.5f)
                Log.Info($"[Rogue trial] matched '{msg.Path}' {offset:0.0} m from where the teammate's copy stands");

            Log.Info("[Rogue trial] entering '" + msg.Path + "' for a teammate, because this player is spectating and cannot");
            Run(trigger);
            Applied++;
        }
        catch (Exception e)
        {
            Log.Warn("[Rogue trial] entering a teammate's trial failed: " + e.Message);
        }
    }

    /// <summary>Runs the trigger, flagged so the shared path stays quiet.</summary>
    private void Run(LightDoorTrigger_Rogue trigger)
    {
        // Reset in finally so an exception from the trigger cannot leave later entries marked as
        // mirrored.
        Mirroring = true;
        try
        {
            ((LightDoorTrigger)trigger).TriggerEvent();
        }
        finally
        {
            Mirroring = false;
        }
    }

    /// <summary>The nearest trigger of this game to a teammate's, with that distance.</summary>
    private static LightDoorTrigger_Rogue Find(string path, UnityEngine.Vector3 where, out float offset)
    {
        // Lists share indexes, so the match index picks out its trigger.
        var candidates = new System.Collections.Generic.List<LightDoorTrigger_Rogue>();
        var meta = new System.Collections.Generic.List<(string Path, float X, float Y, float Z)>();
        foreach (var o in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<LightDoorTrigger_Rogue>(), true)))
        {
            var trig = o?.TryCast<LightDoorTrigger_Rogue>();
            if (trig == null) continue;
            var p = trig.transform.position;
            candidates.Add(trig);
            meta.Add((Name(trig), p.x, p.y, p.z));
        }
        int i = TriggerMatch.Nearest(meta, path, where.x, where.y, where.z, MatchRadius, out offset);
        return i < 0 ? null : candidates[i];
    }

    /// <summary>Key part: the place the trigger object sits, rounded so a respawn matches itself.</summary>
    private static string Key(string path, UnityEngine.Vector3 pos) =>
        $"{path}@{UnityEngine.Mathf.RoundToInt(pos.x)},{UnityEngine.Mathf.RoundToInt(pos.y)},{UnityEngine.Mathf.RoundToInt(pos.z)}";

    /// <summary>
    /// A trigger's name for matching across games: its path under the level's root, the name of its
    /// own root, and its path under that root.
    /// </summary>
    internal static string Name(Component trigger)
    {
        if (trigger == null) return UnknownTrigger;
        var level = GameState.CurrentLevelRoot;
        // With no level root the level part is null and the match relies on the root name and the
        // path under it.
        string path = level == null ? null : MonsterFxSync.PathUnder(trigger.transform, level.transform);
        var enc = trigger.transform.root;
        return TriggerMatch.Name(path, enc?.name,
            enc == null ? null : MonsterFxSync.PathUnder(trigger.transform, enc));
    }

    public string Describe() =>
        $"trial(entered={Entered} shared={Shared} applied={Applied})";
}
