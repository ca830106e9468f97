/*
 * Lets an outside harness drive and inspect a running co-op session through files. Poll is called
 * with the current time and checks at most every half second for a command file under the BepInEx
 * root; it reads and deletes the file, then hands each non-blank, non-comment line to Execute.
 * Results go through Out, which redacts them, logs them and appends them with a timestamp to the
 * matching output file. The other methods build the text those commands report: session counters,
 * a movement probe, player, monster, rendering and actor-setting dumps, and Il2Cpp cross-reference
 * lookups of who calls a method and what it calls. Most inspection steps guard their own reads, so
 * one failing getter blanks only its part of the report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Reflection;
using AILimitCoop.Game;
using AILimitCoop.Net;
using AILimitCoop.Util;
using BepInEx;
using GameDef;
using HarmonyLib;
using Il2CppInterop.Common.XrefScans;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace AILimitCoop.Dev;

/// <summary>Developer automation hooks: a harness drops a command file, each line is executed and
/// the results are appended to an output file.</summary>
public sealed partial class DevCommands
{
    /// <summary>
    /// The runtime whose session, ghosts, monster tables and subsystems Status and the dumps read;
    /// it is set once in the constructor.
    /// </summary>
    private readonly CoopRuntime _rt;
    private readonly string _cmdPath;
    private readonly string _outPath;
    /// <summary>
    /// The earliest time, in the units Poll receives, at which the next file check may run. It
    /// starts at 0, so the first enabled Poll checks at once.
    /// </summary>
    private float _nextPoll;
    private float _walkTop = float.MinValue;

    public DevCommands(CoopRuntime rt)
    {
        _rt = rt;
        // Per-instance names so two running copies of the game cannot read each other's commands.
        var suffix = InstanceProfile.FileSuffix;
        // Both files sit in the BepInEx root. The harness writes the coop_cmd file and reads the
        // coop_out file, and both carry the same instance suffix.
        _cmdPath = Path.Combine(Paths.BepInExRootPath, "coop_cmd" + suffix + ".txt");
        _outPath = Path.Combine(Paths.BepInExRootPath, "coop_out" + suffix + ".txt");
    }

    public void Poll(float now)
    {
        // Returns straight away when dev commands are switched off in the config or the
        // half-second interval has not yet passed, so the file system is touched at most twice a
        // second.
        if (!CoopConfig.DevCommands.Value || now < _nextPoll)
        {
            return;
        }

        // The next check is scheduled before any file work, so an absent file or a read failure
        // still waits the full half second. With now = 10.2 the next check is at 10.7.
        _nextPoll = now + 0.5f;
        string[] lines;
        try
        {
            if (!File.Exists(_cmdPath))
            {
                return;
            }

            lines = File.ReadAllLines(_cmdPath);
            // Deleting right after reading makes each batch run once. A new file the harness
            // writes while this batch executes survives, because the delete has already happened,
            // and a later poll picks it up.
            File.Delete(_cmdPath);
        }
        catch
        {
            // Any I/O failure, such as the harness still holding the file open, skips this round.
            // A file that was not deleted is read again on the next poll.
            return;
        }

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Blank lines and lines starting with '#' are skipped, so a command file can carry its
            // own comments.
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }

            try
            {
                // Each line runs in its own try. A failing command is reported with its exception
                // type, message and stack trace, and the lines after it still run.
                Execute(line);
            }
            catch (Exception e)
            {
                Out($"!! '{line}' failed: {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
            }
        }
    }

    /// <summary>Who calls this method. The companion to the <c>callees</c> command, for reaching an
    /// engine function from the code that already drives it instead of decoding its arguments.
    /// Resolved with Il2CppInterop's xref scanner.</summary>
    private static string FindCallers(string? typeName, string? methodName)
    {
        // The type is looked up by its bare name first and then under a few namespace prefixes, as
        // FindInspectionType does it.
        var type = FindInspectionType(typeName);
        if (type == null)
        {
            return $"type '{typeName}' not found";
        }

        // A type usually carries several overloads of the name; list every one so the caller is
        // not silently resolved to the wrong signature.
        var overloads = new List<MethodInfo>();
        // DeclaredOnly combined with instance, static, public and non-public flags collects every
        // overload declared on this type itself, but none inherited from a base type.
        foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
        {
            if (m.Name == methodName)
            {
                overloads.Add(m);
            }
        }

        if (overloads.Count == 0)
        {
            return $"{typeName}.{methodName} not found";
        }

        var sb = new System.Text.StringBuilder();
        foreach (var m in overloads)
        {
            // Each overload gets its own header that names the overload count and its parameter
            // count, so overloads that share a name can be told apart in the output.
            sb.Append($"callers of {typeName}.{methodName}({overloads.Count} overload(s), this one has {m.GetParameters().Length} param(s)):\n");
            var n = 0;
            try
            {
                // UsedBy yields the places that reference this overload. Each hit's Pointer is
                // resolved first and FoundAt second; when neither maps to a known method, the raw
                // pointer is printed in hex.
                foreach (var x in XrefScanner.UsedBy(m))
                {
                    var owner = XrefScanMethodDb.TryResolvePointer(x.Pointer) ?? XrefScanMethodDb.TryResolvePointer(x.FoundAt);
                    var where = owner == null ? $"<unresolved 0x{(long)x.Pointer:X}>" : $"{owner.DeclaringType?.Name}.{owner.Name}";
                    sb.Append("  ").Append(where).Append('\n');
                    // Output is capped at 40 callers per overload. When a 40th caller is reached,
                    // '...' follows it even if it was the last one.
                    if (++n >= 40)
                    {
                        sb.Append("  ...\n");
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // A scan error is recorded under this overload and the loop goes on to the next
                // one. If nothing was listed first, the 'none found' line follows the error as
                // well.
                sb.Append("  scan failed: ").Append(e.Message).Append('\n');
            }

            if (n == 0)
            {
                sb.Append("  (none found in the xref cache)\n");
            }
        }

        // TrimEnd drops the trailing newline so that Out writes one block with no blank line at
        // its end.
        return sb.ToString().TrimEnd();
    }

    /// <summary>What a method calls. The complement to <see cref="FindCallers"/>: that asks who
    /// calls a method, this asks what the method calls.</summary>
    private static string FindCallees(string? typeName, string? methodName)
    {
        var type = FindInspectionType(typeName);
        if (type == null)
        {
            return $"type '{typeName}' not found";
        }

        // Unlike FindCallers, this resolves a single declared method by name through Harmony's
        // AccessTools.DeclaredMethod rather than listing every overload.
        var method = AccessTools.DeclaredMethod(type, methodName!);
        if (method == null)
        {
            return $"{typeName}.{methodName} not found";
        }

        var sb = new System.Text.StringBuilder($"{typeName}.{methodName} calls:\n");
        var n = 0;
        try
        {
            // `UsedBy` asks who calls a method; this asks what the method calls.
            foreach (var x in XrefScanner.XrefScan(method))
            {
                // Only method references are listed. Other kinds of xref the scanner reports are
                // skipped and do not count toward the cap.
                if (x.Type != XrefType.Method)
                {
                    continue;
                }

                // Callees resolve from Pointer only, with no FoundAt fallback; unresolved ones
                // print as hex addresses.
                var callee = XrefScanMethodDb.TryResolvePointer(x.Pointer);
                sb.Append("  ").Append(callee == null ? $"<unresolved 0x{(long)x.Pointer:X}>" : $"{callee.DeclaringType?.Name}.{callee.Name}").Append('\n');
                // The list is capped at 60 callees, with '...' written after the sixtieth.
                if (++n >= 60)
                {
                    sb.Append("  ...\n");
                    break;
                }
            }
        }
        catch (Exception e)
        {
            sb.Append("  scan failed: ").Append(e.Message).Append('\n');
        }

        // Also reached when the scan failed before any method reference, in which case the output
        // holds both the failure and this line.
        if (n == 0)
        {
            sb.Append("  (nothing resolvable)\n");
        }

        return sb.ToString().TrimEnd();
    }

    private static Type? FindInspectionType(string? name)
    {
        // Candidates are tried in this order, and the first hit across all loaded assemblies wins,
        // so an exact full name beats the prefixed guesses. For example, 'Actor' is tried as-is,
        // then as BehaviorDesigner.Runtime.Tasks.Actor, and so on down to UnityEngine.Actor.
        var candidates = new[]
        {
            name,
            "BehaviorDesigner.Runtime.Tasks." + name,
            "BehaviorDesigner.Runtime." + name,
            "GameDef." + name,
            "UnityEngine." + name
        };
        foreach (var candidate in candidates)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // With throwOnError false, GetType returns null for an absent type. The
                    // catches below skip assemblies that throw while loading or resolving it, so
                    // one broken assembly does not end the search.
                    var t = asm.GetType(candidate!, false);
                    if (t != null)
                    {
                        return t;
                    }
                }
                catch (TypeLoadException)
                {
                }
                catch (BadImageFormatException)
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Builds one line for watching movement: the input being fed in, the player's state, what its
    /// state machine decided, the animator's movement values, the character controller, and the
    /// distance to the nearest ghost. Segments are separated by ' | ', and each is read inside its
    /// own try, so a failing getter leaves a short error marker or nothing while the rest still
    /// print.
    /// </summary>
    private static string ProbeLine()
    {
        var sb = new System.Text.StringBuilder();

        // What the player is asking for.
        var player = GameState.LocalPlayer;
        try
        {
            var input = InputManager.Instance;
            if (input != null)
            {
                // The three input values are cast to Vector3 so that the same Il2CppUtil.Vec
                // formatter used for the world-space values below can print them.
                sb.Append($"in.move={Il2CppUtil.Vec((Vector3)input._MoveInput)} cur={Il2CppUtil.Vec((Vector3)input._CurrentMoveInput)} pc={Il2CppUtil.Vec((Vector3)input._PCMoveInput)} running={input.Running}");
            }
            else
            {
                sb.Append("no InputManager");
            }
        }
        catch (Exception e)
        {
            sb.Append("input? ").Append(e.Message);
        }

        // Without a local player only the input segment can be filled in, so the line ends here.
        if (player == null)
        {
            return sb.Append(" | no player").ToString();
        }

        try
        {
            // moveType shows the stored field and GetCanMoveType() side by side, separated by a
            // slash, so a difference between the two is visible in one read.
            sb.Append(" | state=").Append(GameState.SafeStateName(player)).Append(" moveType=").Append(player._MoveType).Append('/').Append(player.GetCanMoveType());
        }
        catch
        {
        }

        // What the machine itself decided.
        try
        {
            var machine = player.Machine;
            if (machine != null)
            {
                sb.Append($" | m.dir={Il2CppUtil.Vec(machine._MoveDir)} spd={machine._NowAnimatorSpeedRate:F2} cannotRun={machine._CannotRun} " +
                          $"stopWalk={machine._StopCannotWalkTimer:F2} turnBackNoMove={machine._TurnBackCannotMoveTimer:F2} " +
                          $"fall={machine.Fall} rotDelay={machine.IsRotateDelay()} autoMove={machine.IsAutoChangeToMoveState()}");
            }
        }
        catch (Exception e)
        {
            sb.Append(" machine? ").Append(e.Message);
        }

        try
        {
            var anim = player.GetAnimator();
            if (anim != null)
            {
                sb.Append($" | anim mag={anim.GetFloat(AnimatorDefine.Condition.MoveMag):F2} y={anim.GetFloat(AnimatorDefine.Condition.MoveY):F2} speed={anim.speed:F2} on={anim.enabled} rootMotion={anim.applyRootMotion}");
            }
        }
        catch (Exception e)
        {
            sb.Append(" anim? ").Append(e.Message);
        }

        try
        {
            var cc = player._CharacterController;
            sb.Append($" | cc={(cc == null ? "null" : cc.enabled.ToString())} grounded={player.IsGrounded()} frameMove={Il2CppUtil.Vec(player._NowFrameMove)} inc={Il2CppUtil.Vec(player.GetNowMoveIncrement())} flags={player.LastMoveFlag} hide={player.IsHide()} sleep={player.IsSleep()}");
        }
        catch (Exception e)
        {
            sb.Append(" cc? ").Append(e.Message);
        }

        try
        {
            // Distance to the nearest remote player.
            var t = GameState.SafeRoot(player);
            // float.MaxValue means that no ghost was measured. Ghosts without a transform, or a
            // player without a root, leave it unchanged, and the segment is then left out.
            var near = float.MaxValue;
            // Reads the ghosts through CoopRuntime.Instance because this method is static and has
            // no _rt.
            foreach (var g in CoopRuntime.Instance.Ghosts.All)
            {
                if (g.Tf != null && t != null)
                {
                    near = Mathf.Min(near, (g.Tf.position - t.position).magnitude);
                }
            }

            if (near < float.MaxValue)
            {
                sb.Append($" | nearestGhost={near:F2}m");
            }
        }
        catch
        {
        }

        return sb.ToString();
    }

    private void Out(string text)
    {
        // Redaction happens before both the log and the file, so neither copy carries what
        // LogPrivacy strips.
        text = LogPrivacy.Redact(text);
        Log.Msg("[Dev] " + text);
        try
        {
            // Each entry gets a local HH:mm:ss stamp. A failed append is ignored, which leaves the
            // log line as the only record of that output.
            File.AppendAllText(_outPath, $"[{DateTime.Now:HH:mm:ss}] {text}\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads one monster value for DumpMonsters and returns '?' instead of throwing, so one
    /// unreadable field does not replace the whole monster line with an error.
    /// </summary>
    private static string Tenacity(Monster m)
    {
        try
        {
            return m.NowTenacity.Value.ToString();
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Same pattern as Tenacity: it returns '?' when IsWeak throws, so the monster line still
    /// prints.
    /// </summary>
    private static string Weak(Monster m)
    {
        try
        {
            return m.IsWeak().ToString();
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Assembles one long line of session facts and subsystem counters, then an indented line for
    /// each ghost. Most parts come from each subsystem's own Describe or Diagnostics text, and the
    /// host-only and client-only counts are added only for the matching role.
    /// </summary>
    private string Status()
    {
        var s = _rt.Session;
        var sb = new System.Text.StringBuilder();
        sb.Append("role=").Append(s.Role).Append(" state=").Append(s.State).Append(" status='").Append(s.StatusText).Append("'");
        sb.Append(" peers=").Append(s.Peers.Count).Append(" level=").Append(_rt.LevelId).Append(" loading=").Append(_rt.Loading);
        sb.Append(" scene='").Append(GameState.CurrentSceneName).Append("'");
        var p = GameState.LocalPlayer;
        sb.Append(" localPlayer=").Append(p != null);
        if (p != null)
        {
            sb.Append(" pos=").Append(Il2CppUtil.Vec(GameState.SafePosition(p)));
            sb.Append(" hp=").Append(GameState.SafeHp(p).ToString("F0")).Append('/').Append(GameState.SafeHpMax(p).ToString("F0"));
            sb.Append(" state='").Append(GameState.SafeStateName(p)).Append("'");
        }

        sb.Append(" ghosts=").Append(_rt.Ghosts.Count).Append(" fake=").Append(_rt.FakeGhostActive);
        // patches prints applied over attempted, so 40 applied and 2 failed reads 40/42.
        sb.Append(" patches=").Append(Hooks.Applied).Append("/").Append(Hooks.Applied + Hooks.Failed);
        // The combat transport, counted so a test can tell whether a hit actually crossed (and
        // whether the relay dropped it). ClientSideHitsObserved counts hits scored on a client.
        sb.Append(" hits(toHost=").Append(HitRelay.ForwardedToHost)
            .Append(" toClients=").Append(HitRelay.ForwardedToClients)
            .Append(" applied=").Append(HitRelay.AppliedFromClients + HitRelay.AppliedFromHost)
            .Append(" dropped=").Append(HitRelay.HitsDropped)
            .Append(") clientSideHits=").Append(HitRelay.ClientSideHitsObserved);
        // Executions relayed between players.
        sb.Append(" executions(sent=").Append(HitRelay.ExecutionsSent)
            .Append(" applied=").Append(HitRelay.ExecutionsApplied)
            .Append(" damageTaken=").Append(HitRelay.ExecutionDamageTaken)
            .Append(" refused=").Append(HitRelay.ExecutionsRefused)
            .Append(" strikesKept=").Append(HitRelay.ExecutionStrikesKept)
            .Append(" queriesAnswered=").Append(HitRelay.ExecutionQueriesAnswered)
            .Append(')');
        sb.Append(" backstabs(sent=").Append(HitRelay.BackStabsSent)
            .Append(" applied=").Append(HitRelay.BackStabsApplied)
            .Append(" refused=").Append(HitRelay.BackStabsRefused)
            .Append(" effectsMoved=").Append(HitRelay.BackStabEffectsMoved)
            .Append(')');
        sb.Append(" defence(blocks=").Append(HitRelay.DefendedBlocks)
            .Append(" bounces=").Append(HitRelay.DefendedBounces)
            .Append(" parries=").Append(HitRelay.DefendedParries)
            .Append(" sent=").Append(HitRelay.DefenseReactionsSent)
            .Append(" reactions=").Append(HitRelay.ReactionsApplied)
            .Append(" failed=").Append(HitRelay.ReactionsFailed)
            .Append(')');
        sb.Append(" damage(native=").Append(HitRelay.NativeDamage)
            .Append(" nativeParries=").Append(HitRelay.NativeParries)
            .Append(" forwarded=").Append(HitRelay.ForwardedDamage)
            .Append(" paramRowMissing=").Append(HitRelay.ParamRowMissing)
            .Append(" paramNotTableRow=").Append(HitRelay.ParamNotTableRow)
            .Append(" impactPoses=").Append(HitRelay.ImpactPoses)
            .Append(" failures=").Append(HitRelay.ApplyFailures)
            .Append(')');
        sb.Append(' ').Append(HitRelay.TimelineDiagnostics)
            .Append(' ').Append(HitRelay.LedgerDiagnostics);
        sb.Append(" capture(").Append(AttackDefenseCapture.Diagnostics).Append(')');
        sb.Append(' ').Append(s.Conditioner.Diagnostics);
        // What the attack table says about the attacks that landed.
        sb.Append(" attackRules(known=").Append(HitRelay.AttacksWithRules)
            .Append(" parryable=").Append(HitRelay.AttacksParryable)
            .Append(" unblockable=").Append(HitRelay.AttacksUnblockable)
            .Append(" unknown=").Append(HitRelay.AttacksWithoutRules)
            .Append(')');
        // Defense and Music are appended only when they are present.
        var defense = _rt.Defense;
        if (defense != null)
        {
            sb.Append(' ').Append(defense.Diagnostics);
        }

        sb.Append(' ').Append(AttackTiming.Diagnostics);
        if (_rt.Music != null)
        {
            sb.Append(' ').Append(_rt.Music.Diagnostics);
        }

        sb.Append(" ghostExecSkips=").Append(Hooks.GhostExecuteSkips);
        // The three local tick counters are slash-separated in this order: player updates, player
        // custom updates, machine updates.
        sb.Append(" localTicks=").Append(Hooks.LocalPlayerUpdates)
            .Append("/").Append(Hooks.LocalPlayerCustomUpdates)
            .Append("/").Append(Hooks.LocalMachineUpdates);
        // sim is the host-side monster table's simulated count over its tracked count.
        sb.Append(" sim=").Append(_rt.MonsterHost.SimulatedCount).Append("/").Append(_rt.MonsterHost.TrackedCount);
        sb.Append(" mine=").Append(_rt.Authority.MineCount).Append(" delegated=").Append(_rt.Authority.DelegatedCount);
        sb.Append(" authorityRevision=").Append(_rt.Authority.Revision);
        sb.Append(" bossLoot(shared=").Append(_rt.Rewards.SharedCount).Append(" received=").Append(_rt.Rewards.ReceivedCount).Append(')');
        sb.Append(' ').Append(_rt.Progress.Describe());
        sb.Append(' ').Append(_rt.PlayerFx.Describe());
        sb.Append(' ').Append(_rt.PlayerShots.Describe());
        sb.Append(' ').Append(_rt.PlayerWorldFx.Describe());
        sb.Append(" ghostEnchants(applied=").Append(RemotePlayer.EnchantsApplied)
            .Append(" cleared=").Append(RemotePlayer.EnchantsCleared)
            .Append(" corrected=").Append(RemotePlayer.EnchantsCorrected)
            .Append(") ghostShields=").Append(RemotePlayer.ShieldsShown)
            .Append(" bodiesHidden=").Append(PartyLife.BodiesHidden)
            .Append(" magicPresses=").Append(Hooks.MagicPressesAccepted).Append('/').Append(Hooks.MagicPressesDropped);
        sb.Append(' ').Append(_rt.Summons.Describe());
        sb.Append(' ').Append(HelperRules.Describe(_rt));
        sb.Append(' ').Append(_rt.Guardians.Describe());
        sb.Append(' ').Append(_rt.WeakPoints.Describe());
        sb.Append(' ').Append(_rt.Spacing.Describe());
        sb.Append(' ').Append(_rt.BossShows.Describe());
        sb.Append(' ').Append(_rt.Pings.Describe());
        sb.Append(" standIns(loaded=").Append(_rt.Encounters.StandInsLoaded).Append(" failed=").Append(_rt.Encounters.StandInsFailed).Append(")");
        sb.Append(' ').Append(_rt.Encounters.DescribeUniqueStandIns());
        sb.Append(' ').Append(_rt.Encounters.DescribeIntros()).Append(" phaseSkipsShared=").Append(_rt.Encounters.PhaseSkipsShared);
        sb.Append(' ').Append(_rt.Threat.DescribePerception()).Append(" circleHandoffs=").Append(_rt.Authority.CircleHandoffs);
        sb.Append(' ').Append(EnemySyncStatus.Describe(_rt));
        // The difficulty factors print with at most two decimals and no trailing zeros, so 0.5
        // reads 0.5 and 0.333 reads 0.33.
        sb.Append(" difficulty(enemyHp=").Append(_rt.Session.EnemyHpPerExtraPlayer.ToString("0.##")).Append(" bossHp=").Append(_rt.Session.BossHpPerExtraPlayer.ToString("0.##"))
            .Append(" breakResist=").Append(_rt.Session.BreakResistPerExtraPlayer.ToString("0.##"))
            .Append(" playersHere=").Append(EnemyHealthScaling.PlayersHere(_rt.Session))
            .Append(" newcomers=").Append(_rt.HealthScaling.Newcomers).Append(") ").Append(BreakScaling.Describe());
        sb.Append(" pvpState(allowed=").Append(_rt.Session.PvpAllowed).Append(" local=").Append(_rt.Session.LocalPvp)
            .Append(") ").Append(PvpCombat.Describe()).Append(" ").Append(PvpFinishers.Describe());
        sb.Append(' ').Append(PvpAim.Describe()).Append(' ').Append(PvpLock.Describe());
        sb.Append(' ').Append(_rt.BossWake.Describe());
        sb.Append(' ').Append(_rt.RogueTrial.Describe());
        sb.Append(' ').Append(_rt.RogueStage.Describe());
        sb.Append(' ').Append(_rt.RoomClear.Describe());
        sb.Append(' ').Append(_rt.RogueLayout.Describe());
        if (s.IsHost)
        {
            sb.Append(" monstersTracked=").Append(_rt.MonsterHost.TrackedCount);
        }

        if (s.IsClient)
        {
            sb.Append(" monstersControlled=").Append(_rt.MonsterClient.ControlledCount);
        }

        // A ghost line shows -1 for the reported level and 0 for the build while that peer has
        // sent no state yet.
        foreach (var g in _rt.Ghosts.All)
        {
            sb.Append("\n  ghost ").Append(g.Peer).Append(" spawned=").Append(g.IsSpawned).Append(" visible=").Append(g.IsVisible)
                .Append(" level=").Append(g.LevelId).Append(" reported=").Append(g.Peer.LastState?.ReportedLevelId ?? -1)
                .Append(" build=").Append(g.Peer.LastState?.Layout ?? 0)
                .Append(" apart=").Append(Session.IsApart(g.Peer))
                .Append(" pos=").Append(Il2CppUtil.Vec(g.Position))
                .Append(" hurtboxes=").Append(g.HurtboxCount)
                .Append(" invincible=").Append(g.IsInvincible).Append(" immortal=").Append(g.IsImmortal).Append(" hidden=").Append(g.IsHiddenLocally);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Sums animator drift corrections over every monster this client controls: the total, behind
    /// and ahead counts, the single largest drift, and up to five monsters with the most
    /// corrections.
    /// </summary>
    private string ReplicaDriftCorrections()
    {
        var drift = 0;
        var behind = 0;
        var ahead = 0;
        var largest = 0f;
        var top = new List<(int n, int id, float secs)>();
        foreach (var m in _rt.MonsterClient.Controlled)
        {
            drift += m.DriftCorrections;
            behind += m.DriftCorrectionsBehind;
            ahead += m.DriftCorrectionsAhead;
            // The largest drift is chosen by magnitude but keeps its sign, so drifts of 0.3 and
            // -0.4 seconds report -0.400.
            if (Math.Abs(m.LargestDriftSeconds) > Math.Abs(largest))
            {
                largest = m.LargestDriftSeconds;
            }
            // Only monsters that corrected at least once enter the ranking.
            if (m.DriftCorrections > 0)
            {
                top.Add((m.DriftCorrections, m.InstanceId, m.LargestDriftSeconds));
            }
        }
        // Sorted by correction count, highest first. Monsters with equal counts have no fixed
        // order among themselves, since List.Sort is not stable.
        top.Sort((a, b) => b.n.CompareTo(a.n));
        var sb = new System.Text.StringBuilder("animator driftCorrections=").Append(drift)
            .Append(" behind=").Append(behind).Append(" ahead=").Append(ahead)
            .Append(" largest=").Append(largest.ToString("F3")).Append(" top=[");
        // Each entry is id:count/largestSeconds, space-separated inside the brackets; a monster
        // with id 812, 7 corrections and 0.125 s largest drift reads 812:7/0.125.
        for (var i = 0; i < top.Count && i < 5; i++)
        {
            sb.Append(i == 0 ? "" : " ").Append(top[i].id).Append(':').Append(top[i].n)
              .Append('/').Append(top[i].secs.ToString("F3"));
        }

        return sb.Append(']').ToString();
    }

    /// <summary>
    /// Calls TitleView.Continue directly. It works only while a TitleView exists; otherwise it
    /// reports that and does nothing.
    /// </summary>
    private void Continue()
    {
        var tv = Il2CppUtil.FindObjectOfType<TitleView>();
        if (tv == null)
        {
            Out("TitleView not found (not on the title screen?)");
            return;
        }

        tv.Continue();
        Out("TitleView.Continue() called");
    }

    /// <summary>
    /// Writes a multi-line report on the local player: identity, position and health, equipment,
    /// animator layers and parameters, hurtboxes and hierarchy, override controllers, and the actor
    /// count. Each section after the first two catches its own exception and prints the message in
    /// place of that section.
    /// </summary>
    private string DumpPlayer()
    {
        var p = GameState.LocalPlayer;
        if (p == null)
        {
            return "no local player";
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Player id={p._Id} uniqueId={p.GetUniqueId()} name='{p.GetName()}' define={p._Define?.ID} resource='{p._Define?.Resource}'");
        sb.AppendLine($"  pos={Il2CppUtil.Vec(GameState.SafePosition(p))} hp={GameState.SafeHp(p):F0}/{GameState.SafeHpMax(p):F0} state='{GameState.SafeStateName(p)}' faction={p.GetFaction()}");
        try
        {
            sb.AppendLine($"  weapon={p.CurrentWeapon?.WeaponInfo?.DefineId} ({p.CurrentWeapon?.WeaponDefine?.WeaponType}) reserve={p.ReserveWeapon?.WeaponInfo?.DefineId} head={p.EquipmentHeadInfo?.EquipmentDefineId} body={p.EquipmentBodyInfo?.EquipmentDefineId} acc={p.EquipmentAccessoriesInfo?.EquipmentDefineId}");
        }
        catch (Exception e)
        {
            sb.AppendLine("  equipment: " + e.Message);
        }
        try
        {
            var anim = p._Animator;
            if (anim != null)
            {
                sb.AppendLine($"  animator layers={anim.layerCount} controller='{anim.runtimeAnimatorController?.name}' rootMotion={anim.applyRootMotion}");
                for (var i = 0; i < anim.layerCount; i++)
                {
                    var st = anim.GetCurrentAnimatorStateInfo(i);
                    // For each layer it prints the name, weight, the hash of the current state's
                    // full path, normalized time and loop flag.
                    sb.AppendLine($"    layer {i} '{anim.GetLayerName(i)}' weight={anim.GetLayerWeight(i):F2} state={st.fullPathHash} t={st.normalizedTime:F2} loop={st.loop}");
                }

                var ps = new System.Text.StringBuilder();
                foreach (var pm in Il2CppUtil.Each(anim.parameters))
                {
                    ps.Append(pm.name).Append(':').Append(pm.type).Append(' ');
                }

                sb.AppendLine("    params: " + ps);
            }
            else
            {
                sb.AppendLine("  animator: null");
            }
        }
        catch (Exception e)
        {
            sb.AppendLine("  animator: " + e.Message);
        }

        try
        {
            var root = GameState.SafeRoot(p);
            // Passing true includes hurtboxes on inactive children as well.
            var gethits = root.GetComponentsInChildren<BaseGetHit>(true);
            var i = 0;
            foreach (var gh in Il2CppUtil.Each(gethits))
            {
                sb.AppendLine($"  hurtbox[{i++}] '{gh.name}' type={gh.GetIl2CppType().Name} owner={(gh.GetOwner() == null ? "null" : gh.GetOwner().GetName())}");
            }

            sb.AppendLine("  hierarchy:\n" + Il2CppUtil.DescribeHierarchy(root.gameObject, 1, 40));
        }
        catch (Exception e)
        {
            sb.AppendLine("  hierarchy: " + e.Message);
        }

        try
        {
            // The action-group override controllers.
            var overrides = LocalPlayerController.Instance?.ActionGroupAnimatorOverrideController;
            if (overrides != null)
            {
                var sb2 = new System.Text.StringBuilder();
                foreach (var o in Il2CppUtil.Each(overrides))
                {
                    sb2.Append(o == null ? "null" : o.name).Append(", ");
                }

                sb.AppendLine("  override controllers: " + sb2);
            }
        }
        catch (Exception e)
        {
            sb.AppendLine("  overrides: " + e.Message);
        }
        try
        {
            var am = ActorManager.Instance;
            var count = 0;
            // The actor count is found by walking AllActors through Il2CppUtil.Each and counting
            // each item.
            foreach (var a in Il2CppUtil.Each(am?.AllActors))
            {
                count++;
            }

            sb.AppendLine($"  ActorManager.AllActors count={count}");
        }
        catch (Exception e)
        {
            sb.AppendLine("  actors: " + e.Message);
        }

        return sb.ToString();
    }

    /// <summary>
    /// With 'ghost' it dumps the first ghost that has a root object. For any other argument, or
    /// when no ghost has a root, it falls back to the local player's root, and it reports 'nothing
    /// to dump' when neither exists.
    /// </summary>
    private void DumpHierarchy(string what)
    {
        GameObject? go = null;
        if (what == "ghost")
        {
            foreach (var g in _rt.Ghosts.All)
            {
                if (g.Root != null)
                {
                    go = g.Root;
                    break;
                }
            }
        }

        if (go == null)
        {
            var p = GameState.LocalPlayer;
            go = p != null ? GameState.SafeRoot(p)?.gameObject : null;
        }

        if (go == null)
        {
            Out("nothing to dump");
            return;
        }

        Out(Il2CppUtil.DescribeHierarchy(go, 4, 60));
    }

    /// <summary>
    /// For one root object, labelled with who, lists each animator's enabled, culling, update and
    /// root-motion settings and the draw settings of its renderers.
    /// </summary>
    private static string DescribeRendering(string who, GameObject root)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"[{who}] layer={root.layer}");
        try
        {
            foreach (var a in Il2CppUtil.Each(root.GetComponentsInChildren<Animator>(true)))
            {
                if (a != null)
                {
                    sb.Append($"\n  anim {a.name} on={a.isActiveAndEnabled} cull={a.cullingMode} update={a.updateMode} speed={a.speed:F2} rootMotion={a.applyRootMotion} visible={a.hasBoundPlayables}");
                }
            }

            // total counts every non-null renderer, including disabled and inactive ones. shown
            // counts the ones described, which must be enabled, active in the hierarchy and among
            // the first 40.
            var shown = 0;
            var total = 0;
            foreach (var r in Il2CppUtil.Each(root.GetComponentsInChildren<Renderer>(true)))
            {
                if (r == null)
                {
                    continue;
                }

                total++;
                // Once 40 have been shown, later renderers are still counted but not described, so
                // the last line can read 'renderers shown 40 of 73'.
                if (!r.enabled || !r.gameObject.activeInHierarchy || shown >= 40)
                {
                    continue;
                }

                shown++;
                // TryCast tests for a skinned mesh renderer. Skinned ones also get their
                // motion-vector, off-screen, quality, root-bone and bounds details.
                var sm = r.TryCast<SkinnedMeshRenderer>();
                var kind = sm != null ? "skin" : r.GetIl2CppType().Name;
                sb.Append($"\n  {kind} {r.name} mv={r.motionVectorGenerationMode} visible={r.isVisible} layer={r.gameObject.layer} shadow={r.shadowCastingMode}");
                if (sm != null)
                {
                    sb.Append($" skinMV={sm.skinnedMotionVectors} offscreen={sm.updateWhenOffscreen} quality={sm.quality} root={(sm.rootBone == null ? "none" : sm.rootBone.name)} bounds={sm.localBounds.size}");
                }

                // The material read has its own try, so a failure there drops only the mat field
                // for this renderer.
                try
                {
                    var mat = r.sharedMaterial;
                    if (mat != null)
                    {
                        sb.Append($" mat={mat.shader?.name} q={mat.renderQueue}");
                    }
                }
                catch
                {
                }
            }

            sb.Append($"\n  renderers shown {shown} of {total}");
        }
        catch (Exception e)
        {
            sb.Append(" error " + e.Message);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Lists up to max monsters of the current level, one line each. A monster whose reads throw
    /// gets an error line in its place.
    /// </summary>
    private string DumpMonsters(int max)
    {
        var lvl = GameState.CurrentLevelRoot;
        if (lvl == null)
        {
            return "no level root";
        }

        var mons = GameState.CollectMonsters(lvl);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Level {GameState.CurrentLevelId} '{GameState.CurrentSceneName}': {mons.Count} monsters");
        var n = 0;
        foreach (var m in mons)
        {
            // n is incremented during the check, so max = 3 prints three monsters and writes '...'
            // on reaching a fourth. With exactly three monsters no '...' appears, and max = 0
            // prints only '...' when any monster exists.
            if (n++ >= max)
            {
                sb.AppendLine("  ...");
                break;
            }

            try
            {
                var anim = m.GetAnimator();
                sb.AppendLine($"  [{GameState.MonsterInstanceId(m)}]{(GameState.IsNpc(m) ? " NPC" : "")} define={m.GetDefineId()} '{m.GetName()}' hp={GameState.SafeHp(m):F0}/{GameState.SafeHpMax(m):F0} state='{GameState.SafeStateName(m)}' pos={Il2CppUtil.Vec(GameState.SafePosition(m))} sleep={m.IsSleep()} anim={(anim == null ? "null" : anim.layerCount.ToString())} bt={m.GetBehaviourTree() != null} agent={m.GetNavMeshAgent() != null} target={(m.GetTargetActor() == null ? "none" : m.GetTargetActor().GetName())} remote={RemoteMonsterRegistry.IsRemote(m.Pointer)} tenacity={Tenacity(m)} weak={Weak(m)}");
            }
            catch (Exception e)
            {
                sb.AppendLine("  monster: " + e.Message);
            }
        }

        return sb.ToString();
    }

    /// <summary>Lists the actor settings of the current level, optionally only the missing ones, the
    /// bosses, or those whose define id starts with the filter.</summary>
    private string DumpActorSettings(string filter)
    {
        var lvl = GameState.CurrentLevelRoot;
        if (lvl == null || lvl.AllActorSettings == null)
        {
            return "no level root";
        }

        var level = GameState.CurrentLevelId;
        var sb = new System.Text.StringBuilder();
        var total = 0;
        var shown = 0;
        // total counts every non-null setting; shown counts only the ones that pass the filter.
        foreach (var s in lvl.AllActorSettings)
        {
            if (s == null)
            {
                continue;
            }

            total++;
            int id = s._ActorInstanceID, define = s._ActorID;
            // A setting counts as loaded when the monster index knows its instance id.
            var loaded = _rt.MonsterIndex.Find(id) != null;
            var atype = "?";
            var name = "";
            try
            {
                // Type and name come from the global monster table by define id. They stay '?' and
                // empty when the id is absent or the lookup throws.
                var defs = GlobalConfig.ConfigData?._MonsterByID;
                if (defs != null && defs.ContainsKey(define))
                {
                    var d = defs[define];
                    atype = d.MyActorType.ToString();
                    name = d.Name;
                }
            }
            catch
            {
            }

            // The bosses filter covers both the Boss and LittleBoss actor types.
            var boss = atype == "Boss" || atype == "LittleBoss";
            if (filter == "missing" && loaded)
            {
                continue;
            }

            if (filter == "bosses" && !boss)
            {
                continue;
            }

            // Any other non-blank filter matches define ids by their decimal prefix, so '12'
            // matches 12 and 1203 but not 312. A blank filter shows everything.
            if (!string.IsNullOrWhiteSpace(filter) && filter != "missing" && filter != "bosses"
                && !define.ToString().StartsWith(filter))
            {
                continue;
            }

            string rec = "none";
            try
            {
                // The saved record is looked up by level and instance id. 'none' means the manager
                // returned no record.
                var m = InteractiveManager.Instance?.GetActorStateModelByID(level, id);
                if (m != null)
                {
                    rec = $"dead={m.IsDead} canRelive={m.CanRelive}";
                }
            }
            catch (Exception e)
            {
                rec = "error " + e.Message;
            }

            var pos = "";
            try
            {
                if (loaded)
                {
                    // The position is read only for loaded monsters; otherwise pos stays empty.
                    pos = Il2CppUtil.Vec(GameState.SafePosition(_rt.MonsterIndex.Find(id)!));
                }
            }
            catch
            {
            }

            shown++;
            sb.AppendLine($"  SETTING id={id} define={define} type={atype} name='{name}' loaded={loaded} record=({rec}) pos={pos}");
        }

        return $"actorsettings level={level} total={total} shown={shown}\n{sb}";
    }

    private void Teleport(string arg)
    {
        var p = GameState.LocalPlayer;
        if (p == null)
        {
            Out("no player");
            return;
        }

        // Splits on spaces and commas with empty entries removed, so '1,2,3', '1 2 3' and '1, 2,
        // 3' all give three parts. Anything after the third part is ignored.
        var parts = arg.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
        {
            Out("usage: tp x y z");
            return;
        }

        // float.Parse throws on text it cannot read. Poll's per-line catch then reports the
        // failure, and the player is not moved.
        var target = new Vector3(float.Parse(parts[0]), float.Parse(parts[1]), float.Parse(parts[2]));
        p.SetPosition(target, true, new Il2CppSystem.Nullable<Vector3>(), true);
        Out("teleported to " + Il2CppUtil.Vec(target));
    }

    /// <summary>Classifies one dictionary's slots: total, ours, ghosts'.</summary>
    private static void ScanDict(string name, Il2CppSystem.Collections.Generic.Dictionary<int, MonoManager.MonoClass>? dict, ref (System.Text.StringBuilder sb, nint playerPtr, nint machinePtr, int arrayTotal, int inArrays) a)
    {
        // The tuple passed by ref carries the shared builder, the two local pointers and the
        // running array totals across every ScanDict and ScanArray call.
        if (dict == null)
        {
            a.sb.Append($" {name}=null");
            return;
        }

        var total = 0;
        var mine = 0;
        var ghost = 0;
        try
        {
            foreach (var kv in dict)
            {
                total++;
                // Each entry's delegate target decides its class. A pointer equal to the local
                // player or its machine counts as ours, and one the ghost registry recognises
                // counts as a ghost. Entries without a target count only toward the total.
                var t = kv.Value?.Func?.Target;
                if (t == null)
                {
                    continue;
                }

                if (t.Pointer == a.playerPtr || t.Pointer == a.machinePtr)
                {
                    mine++;
                }
                else if (GhostRegistry.IsGhostPlayer(t.Pointer) || GhostRegistry.IsGhostMachine(t.Pointer))
                {
                    ghost++;
                }
            }
        }
        catch (Exception e)
        {
            // An exception during enumeration prints the name, '!' and the message, and the
            // partial counts for this dictionary are discarded.
            a.sb.Append($" {name}!{e.Message}");
            return;
        }

        a.sb.Append($" {name}={total}(ours={mine},ghost={ghost})");
    }

    /// <summary>Classifies one array of monoclasses the same way, growing the running totals.</summary>
    private static void ScanArray(Il2CppReferenceArray<MonoManager.MonoClass>? arr, ref (System.Text.StringBuilder sb, nint playerPtr, nint machinePtr, int arrayTotal, int inArrays) a)
    {
        if (arr == null)
        {
            return;
        }

        // Unlike ScanDict, this writes nothing itself. Null slots are skipped without being
        // counted, every other slot adds to arrayTotal, and slots whose target is the local player
        // or machine also add to inArrays; ghost targets are not told apart.
        foreach (var mc in arr)
        {
            if (mc == null)
            {
                continue;
            }

            a.arrayTotal++;
            // A failing target read leaves that slot counted in arrayTotal only.
            try
            {
                var o = mc.Func?.Target;
                if (o != null && (o.Pointer == a.playerPtr || o.Pointer == a.machinePtr))
                {
                    a.inArrays++;
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>The argument at <paramref name="index"/> read as an invariant-culture float, or 0 when
    /// it is missing or unreadable.</summary>
    private static float FloatArg(string[] parts, int index)
    {
        // Invariant culture makes '1.5' parse the same under any system locale. An index past the
        // end, or text like 'abc', yields 0, so callers cannot tell a missing argument from an
        // explicit 0.
        if (index >= parts.Length || !float.TryParse(parts[index], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            return 0f;
        }

        return value;
    }
}
