/*
 * Polls a command file and runs each line as a developer command, then reports the results to the
 * log and to an output file. Poll throttles itself to one check every half second and does nothing
 * while the DevCommands setting is off. It reads the whole file and deletes it, then passes every
 * line that is not blank and not a comment to Execute. Any exception from a command becomes an
 * error report and does not stop the lines after it. The other methods build the text that
 * commands report: a one-line session and sync summary, a movement probe, dumps of the player,
 * monsters and hierarchies, a teleport, caller and callee lookups through the Il2CppInterop xref
 * scanner, and listener counts on MonoManager tables. Out is the single exit for text, so
 * redaction, the "[Dev]" log prefix and the timestamped file line are applied in one place.
 */
using System;
using System.IO;
using System.Reflection;
using AILimitCoop.Game;
using AILimitCoop.Util;
using HarmonyLib;
using UnityEngine;

namespace AILimitCoop.Dev;

/// <summary>
/// Self-driven scenarios. The orders are <b>BepInEx/coop_cmd.txt</b>, one per line, looked for every
/// half second and deleted as they are read; the answers go to <b>coop_out.txt</b> and
/// the log. Lines starting with '#' are skipped.
///
///   status            - session + sync counters on one line
///   tp x y z          - move the local player
///   dump              - player internals
///   hierarchy ghost   - children/components of a ghost
///   hierarchy player  - the same for the local player
///   monsters [n]      - level monsters: define, hp, state, whether remote
///   continue          - TitleView.Continue() from the title screen
/// </summary>
public sealed partial class DevCommands
{
    /// <summary>
    /// Runtime whose session, ghosts, monster host and client, authority and other subsystems
    /// Status and the dump commands read. It is set once in the constructor.
    /// </summary>
    readonly CoopRuntime _rt;
    readonly string _cmdPath;
    readonly string _outPath;
    /// <summary>
    /// Earliest clock value at which Poll looks at the file again. It starts at zero, so the first
    /// enabled Poll with a non-negative time checks at once.
    /// </summary>
    float _nextPoll;

    public DevCommands(CoopRuntime rt)
    {
        _rt = rt;
        // Two instances on one machine (a host and a client) share BepInEx/, so each
        // listens for its own file - otherwise the first of them to wake up takes the
        // command and the other never sees it.
        string suffix = InstanceProfile.FileSuffix;
        // Both paths are fixed at construction. With a suffix of "_2", for example, this instance
        // reads BepInEx/coop_cmd_2.txt and writes BepInEx/coop_out_2.txt.
        _cmdPath = Path.Combine(BepInEx.Paths.BepInExRootPath, "coop_cmd" + suffix + ".txt");
        _outPath = Path.Combine(BepInEx.Paths.BepInExRootPath, "coop_out" + suffix + ".txt");
    }

    /// <summary>
    /// Expects to be called repeatedly with a rising time value. Commands run synchronously on the
    /// caller's thread, inside this call.
    /// </summary>
    public void Poll(float now)
    {
        // The setting is checked before the throttle, so turning it off stops every file access.
        // With _nextPoll at 3.5, a call at 3.2 returns; a call at 3.5 proceeds and moves the
        // deadline to 4.0.
        if (!CoopConfig.DevCommands.Value || now < _nextPoll)
            return;
        // The deadline moves before the existence check, so an absent file is still probed at most
        // twice a second rather than on every call.
        _nextPoll = now + 0.5f;

        string[]? lines;
        try
        {
            // Any I/O failure, such as the file being locked while another process writes it,
            // returns before a single line runs.
            if (!File.Exists(_cmdPath))
                return;
            lines = File.ReadAllLines(_cmdPath);
            // If the read succeeds but the delete throws, the catch still returns without
            // executing anything. The file stays in place, and the next poll reads the same
            // commands again instead of running them twice or losing them.
            File.Delete(_cmdPath);
        }
        catch
        {
            return;
        }

        // Each line is run on its own. A throwing command is reported and the loop continues with
        // the next line.
        foreach (string line in lines)
        {
            string cmd = line.Trim();
            // Trimming first means indented comments such as "   # note" are skipped, and lines
            // made only of whitespace are skipped too.
            if (cmd.Length == 0 || cmd.StartsWith("#"))
                continue;
            try
            {
                Execute(cmd);
            }
            catch (Exception ex)
            {
                // The report carries the command text, the exception type, its message and the
                // stack trace. Out redacts it like any other text.
                Out($"!! '{cmd}' failed: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }

    /// <summary>
    /// The callers of every overload of typeName.methodName, as found by the xref scanner
    /// (at most 40 per overload).
    /// </summary>
    static string FindCallers(string typeName, string methodName)
    {
        // The name is resolved by trying the bare name and then a few namespace prefixes, so both
        // short and fully qualified names work.
        System.Type? type = FindInspectionType(typeName);
        if (type == null)
            return "type '" + typeName + "' not found";

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        System.Collections.Generic.List<MethodInfo> targets = new System.Collections.Generic.List<MethodInfo>();
        // DeclaredOnly leaves out inherited methods. Static and instance methods of any visibility
        // are included, so every overload with a matching name is collected.
        foreach (MethodInfo m in type.GetMethods(System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Static
            | System.Reflection.BindingFlags.DeclaredOnly))
        {
            if (m.Name == methodName)
                targets.Add(m);
        }
        if (targets.Count == 0)
            return typeName + "." + methodName + " not found";

        // Each overload gets its own header that repeats the total overload count and gives its
        // own parameter count, so overloads can be told apart in the output.
        foreach (MethodInfo target in targets)
        {
            sb.Append("callers of " + typeName + "." + methodName
                + "(" + targets.Count + " overload(s), this one has "
                + target.GetParameters().Length + " param(s)):\n");
            int found = 0;
            try
            {
                // UsedBy lists the places that reference the target, taken from the xref data
                // Il2CppInterop has for the method.
                System.Collections.Generic.IEnumerable<Il2CppInterop.Common.XrefScans.XrefInstance> refs =
                    Il2CppInterop.Common.XrefScans.XrefScanner.UsedBy((MethodBase)target);
                foreach (Il2CppInterop.Common.XrefScans.XrefInstance x in refs)
                {
                    // The entry's Pointer is resolved first and FoundAt is the fallback. If
                    // neither resolves, the line shows Pointer in hex.
                    MethodBase? caller = Il2CppInterop.Common.XrefScans.XrefScanMethodDb.TryResolvePointer(x.Pointer)
                        ?? Il2CppInterop.Common.XrefScans.XrefScanMethodDb.TryResolvePointer(x.FoundAt);
                    string line = caller == null
                        ? "<unresolved 0x" + ((long)x.Pointer).ToString("X") + ">"
                        : caller.DeclaringType?.Name + "." + caller.Name;
                    sb.Append("  ").Append(line).Append('\n');
                    // The limit is 40 lines per overload. Because of the pre-increment, "..." is
                    // written as soon as the 40th line is added, whether or not more callers
                    // remain.
                    if (++found >= 40) { sb.Append("  ...\n"); break; }
                }
            }
            catch (Exception e) { sb.Append("  scan failed: ").Append(e.Message).Append('\n'); }
            // When the scan throws before the first entry, both the failure line and this line
            // appear.
            if (found == 0) sb.Append("  (none found in the xref cache)\n");
        }
        // TrimEnd drops the final newline so Out does not log an empty line.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// What a method calls, as found by the xref scanner (at most 60 entries).
    /// </summary>
    static string FindCallees(string typeName, string methodName)
    {
        System.Type? type = FindInspectionType(typeName);
        if (type == null)
            return "type '" + typeName + "' not found";
        // Unlike FindCallers, this works on the single method DeclaredMethod returns rather than
        // on every overload.
        MethodInfo? target = AccessTools.DeclaredMethod(type, methodName);
        if (target == null)
            return typeName + "." + methodName + " not found";
        System.Text.StringBuilder sb = new System.Text.StringBuilder(typeName + "." + methodName + " calls:\n");
        int n = 0;
        try
        {
            foreach (Il2CppInterop.Common.XrefScans.XrefInstance x
                in Il2CppInterop.Common.XrefScans.XrefScanner.XrefScan((MethodBase)target))
            {
                // Only method references are listed. Other kinds of xref entry are skipped and do
                // not count toward the limit.
                if (x.Type != Il2CppInterop.Common.XrefScans.XrefType.Method)
                    continue;
                // Only Pointer is resolved here, with no FoundAt fallback. Unresolved callees
                // still print as hex and count as entries.
                MethodBase? callee = Il2CppInterop.Common.XrefScans.XrefScanMethodDb.TryResolvePointer(x.Pointer);
                string line = callee == null
                    ? "<unresolved 0x" + ((long)x.Pointer).ToString("X") + ">"
                    : callee.DeclaringType?.Name + "." + callee.Name;
                sb.Append("  ").Append(line).Append('\n');
                // The limit is 60 entries. As in FindCallers, the "..." marker follows the 60th
                // entry even when nothing else remains.
                if (++n >= 60) { sb.Append("  ...\n"); break; }
            }
        }
        catch (Exception e) { sb.Append("  scan failed: ").Append(e.Message).Append('\n'); }
        // This appears only when the scan produced no method entries at all, because unresolved
        // pointers still count.
        if (n == 0) sb.Append("  (nothing resolvable)\n");
        return sb.ToString().TrimEnd();
    }

    static System.Type? FindInspectionType(string name)
    {
        // The candidates are tried in order, and for each candidate every loaded assembly is
        // checked before the next candidate. An earlier prefix therefore beats a later one in any
        // assembly, and within one prefix the first matching assembly in load order wins.
        string[] candidates = new[]
        {
            name,
            "BehaviorDesigner.Runtime.Tasks." + name,
            "BehaviorDesigner.Runtime." + name,
            "GameDef." + name,
            "UnityEngine." + name,
        };
        foreach (string candidate in candidates)
        {
            foreach (System.Reflection.Assembly asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // throwOnError is false, so a miss returns null. Assemblies that fail to load
                    // their types are skipped by the two catches below.
                    System.Type? found = asm.GetType(candidate, false);
                    if (found != null)
                        return found;
                }
                catch (System.TypeLoadException) { }
                catch (System.BadImageFormatException) { }
            }
        }
        // Callers turn null into a "type not found" reply.
        return null;
    }

    /// <summary>
    /// Builds a one-line snapshot of movement input and locomotion for the local player. Each
    /// section sits in its own try, so one failing getter only marks its own section with a tag
    /// such as "machine?" instead of hiding the rest.
    /// </summary>
    static string ProbeLine()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        Player? player = GameState.LocalPlayer;

        try
        {
            InputManager? input = InputManager.Instance;
            if (input != null)
                sb.Append($"in.move={Il2CppUtil.Vec(input._MoveInput)} cur={Il2CppUtil.Vec(input._CurrentMoveInput)} " +
                    $"pc={Il2CppUtil.Vec(input._PCMoveInput)} running={input.Running}");
            else
                sb.Append("no InputManager");
        }
        catch (Exception e) { sb.Append("input? " + e.Message); }

        // Without a player, only the input section is reported.
        if (player == null)
            return sb.Append(" | no player").ToString();

        // A failure here leaves the state and move type out silently, with no error tag.
        try { sb.Append($" | state={GameState.SafeStateName(player)} moveType={player._MoveType}/{player.GetCanMoveType()}"); }
        catch { }

        try
        {
            PlayerMachine? m = player.Machine;
            if (m != null)
                sb.Append($" | m.dir={Il2CppUtil.Vec(m._MoveDir)} spd={m._NowAnimatorSpeedRate:F2} cannotRun={m._CannotRun} " +
                    $"stopWalk={m._StopCannotWalkTimer:F2} turnBackNoMove={m._TurnBackCannotMoveTimer:F2} " +
                    $"fall={m.Fall} rotDelay={m.IsRotateDelay()} autoMove={m.IsAutoChangeToMoveState()}");
        }
        catch (Exception e) { sb.Append(" machine? " + e.Message); }

        try
        {
            Animator? anim = player.GetAnimator();
            if (anim != null)
                sb.Append($" | anim mag={anim.GetFloat(AnimatorDefine.Condition.MoveMag):F2} y={anim.GetFloat(AnimatorDefine.Condition.MoveY):F2} " +
                    $"speed={anim.speed:F2} on={anim.enabled} rootMotion={anim.applyRootMotion}");
        }
        catch (Exception e) { sb.Append(" anim? " + e.Message); }

        try
        {
            CharacterController? cc = player._CharacterController;
            sb.Append($" | cc={(cc == null ? "null" : cc.enabled.ToString())} grounded={player.IsGrounded()} " +
                $"frameMove={Il2CppUtil.Vec(player._NowFrameMove)} inc={Il2CppUtil.Vec(player.GetNowMoveIncrement())} " +
                $"flags={player.LastMoveFlag} hide={player.IsHide()} sleep={player.IsSleep()}");
        }
        catch (Exception e) { sb.Append(" cc? " + e.Message); }

        try
        {
            Transform? root = GameState.SafeRoot(player);
            float nearest = float.MaxValue;
            // This static method reaches ghosts through CoopRuntime.Instance. float.MaxValue marks
            // "no distance measured", so the field is left out when there are no ghosts, none has
            // a transform, or the player root is null.
            foreach (RemotePlayer ghost in CoopRuntime.Instance.Ghosts.All)
                if (ghost.Tf != null && root != null)
                    nearest = Mathf.Min(nearest, (ghost.Tf.position - root.position).magnitude);
            if (nearest < float.MaxValue)
                sb.Append($" | nearestGhost={nearest:F2}m");
        }
        catch { }

        return sb.ToString();
    }

    void Out(string text)
    {
        // Redacted once, here, before the text reaches the log or the file.
        text = LogPrivacy.Redact(text);
        Log.Msg("[Dev] " + text);
        try
        {
            // AppendAllText creates the file when it is absent and appends otherwise, so replies
            // build up with an HH:mm:ss stamp each. A write failure is ignored because the log
            // line above already carries the text.
            File.AppendAllText(_outPath, $"[{DateTime.Now:HH:mm:ss}] {text}\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns "?" both when the tenacity value is null and when reading it throws, so one odd
    /// monster does not drop its whole DumpMonsters line.
    /// </summary>
    static string Tenacity(Monster m)
    {
        try { return m.NowTenacity?.Value.ToString() ?? "?"; } catch { return "?"; }
    }

    /// <summary>
    /// Same guard as Tenacity: a throwing IsWeak call becomes "?".
    /// </summary>
    static string Weak(Monster m)
    {
        try { return m.IsWeak().ToString(); } catch { return "?"; }
    }

    /// <summary>
    /// Produces one long line of key=value groups from the session and the static counters,
    /// followed by one indented line per ghost.
    /// </summary>
    string Status()
    {
        Net.Session s = _rt.Session;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append($"role={s.Role} state={s.State} status='{s.StatusText}' peers={s.Peers.Count} level={_rt.LevelId} loading={_rt.Loading}");
        sb.Append($" scene='{GameState.CurrentSceneName}'");

        Player? player = GameState.LocalPlayer;
        sb.Append($" localPlayer={player != null}");
        if (player != null)
        {
            sb.Append($" pos={Il2CppUtil.Vec(GameState.SafePosition(player))} hp={GameState.SafeHp(player):F0}/{GameState.SafeHpMax(player):F0}");
            sb.Append($" state='{GameState.SafeStateName(player)}'");
        }

        sb.Append($" ghosts={_rt.Ghosts.Count} fake={_rt.FakeGhostActive}");
        // The figure is applied over attempted, where attempted is applied plus failed. For
        // example, 48 applied and 2 failed prints "patches=48/50".
        sb.Append($" patches={Hooks.Applied}/{Hooks.Applied + Hooks.Failed}");
        sb.Append($" hits(toHost={HitRelay.ForwardedToHost} toClients={HitRelay.ForwardedToClients}"
                 + $" applied={HitRelay.AppliedFromClients + HitRelay.AppliedFromHost} dropped={HitRelay.HitsDropped}) clientSideHits={HitRelay.ClientSideHitsObserved}");
        sb.Append($" executions(sent={HitRelay.ExecutionsSent} applied={HitRelay.ExecutionsApplied} damageTaken={HitRelay.ExecutionDamageTaken} refused={HitRelay.ExecutionsRefused} strikesKept={HitRelay.ExecutionStrikesKept} queriesAnswered={HitRelay.ExecutionQueriesAnswered})");
        sb.Append($" backstabs(sent={HitRelay.BackStabsSent} applied={HitRelay.BackStabsApplied} refused={HitRelay.BackStabsRefused} effectsMoved={HitRelay.BackStabEffectsMoved})");
        sb.Append($" defence(blocks={HitRelay.DefendedBlocks} bounces={HitRelay.DefendedBounces} parries={HitRelay.DefendedParries} sent={HitRelay.DefenseReactionsSent} reactions={HitRelay.ReactionsApplied} failed={HitRelay.ReactionsFailed})");
        sb.Append($" damage(native={HitRelay.NativeDamage} nativeParries={HitRelay.NativeParries} forwarded={HitRelay.ForwardedDamage}"
                 + $" paramRowMissing={HitRelay.ParamRowMissing} paramNotTableRow={HitRelay.ParamNotTableRow}"
                 + $" impactPoses={HitRelay.ImpactPoses} failures={HitRelay.ApplyFailures})");
        sb.Append(' ').Append(HitRelay.TimelineDiagnostics);
        sb.Append(' ').Append(HitRelay.LedgerDiagnostics);
        sb.Append($" capture({AttackDefenseCapture.Diagnostics})");
        sb.Append(' ').Append(_rt.Session.Conditioner.Diagnostics);
        sb.Append($" attackRules(known={HitRelay.AttacksWithRules}"
                 + $" parryable={HitRelay.AttacksParryable} unblockable={HitRelay.AttacksUnblockable}"
                 + $" unknown={HitRelay.AttacksWithoutRules})");
        DefenseWatch? defenseWatch = _rt.Defense;
        if (defenseWatch != null)
            sb.Append(' ').Append(defenseWatch.Diagnostics);
        sb.Append(' ').Append(AttackTiming.Diagnostics);
        if (_rt.Music != null)
            sb.Append(' ').Append(_rt.Music.Diagnostics);
        sb.Append($" ghostExecSkips={Hooks.GhostExecuteSkips}");
        // The three tick counters are printed slash-separated in the order player update, player
        // custom update, machine update.
        sb.Append($" localTicks={Hooks.LocalPlayerUpdates}/{Hooks.LocalPlayerCustomUpdates}/{Hooks.LocalMachineUpdates}");
        // sim prints simulated over tracked monsters from the host side.
        sb.Append($" sim={_rt.MonsterHost.SimulatedCount}/{_rt.MonsterHost.TrackedCount} mine={_rt.Authority.MineCount} delegated={_rt.Authority.DelegatedCount}");
        sb.Append($" authorityRevision={_rt.Authority.Revision}");
        sb.Append($" bossLoot(shared={_rt.Rewards.SharedCount} received={_rt.Rewards.ReceivedCount})");
        sb.Append(' ').Append(_rt.Progress.Describe());
        sb.Append(' ').Append(_rt.PlayerFx.Describe());
        sb.Append(' ').Append(_rt.PlayerShots.Describe());
        sb.Append(' ').Append(_rt.PlayerWorldFx.Describe());
        sb.Append($" ghostEnchants(applied={RemotePlayer.EnchantsApplied} cleared={RemotePlayer.EnchantsCleared} corrected={RemotePlayer.EnchantsCorrected})"
                 + $" ghostShields={RemotePlayer.ShieldsShown} bodiesHidden={PartyLife.BodiesHidden} magicPresses={Hooks.MagicPressesAccepted}/{Hooks.MagicPressesDropped}");
        sb.Append(' ').Append(_rt.Summons.Describe());
        sb.Append(' ').Append(HelperRules.Describe(_rt));
        sb.Append(' ').Append(_rt.Guardians.Describe());
        sb.Append(' ').Append(_rt.WeakPoints.Describe());
        sb.Append($" standIns(loaded={_rt.Encounters.StandInsLoaded} failed={_rt.Encounters.StandInsFailed})");
        sb.Append(' ').Append(_rt.Encounters.DescribeUniqueStandIns());
        sb.Append(' ').Append(_rt.Encounters.DescribeIntros()).Append(" phaseSkipsShared=").Append(_rt.Encounters.PhaseSkipsShared);
        sb.Append(' ').Append(_rt.Threat.DescribePerception()).Append(" circleHandoffs=").Append(_rt.Authority.CircleHandoffs);
        sb.Append(' ').Append(EnemySyncStatus.Describe(_rt));
        sb.Append($" difficulty(enemyHp={_rt.Session.EnemyHpPerExtraPlayer:0.##} bossHp={_rt.Session.BossHpPerExtraPlayer:0.##}"
                 + $" breakResist={_rt.Session.BreakResistPerExtraPlayer:0.##} playersHere={EnemyHealthScaling.PlayersHere(_rt.Session)}"
                 + $" newcomers={_rt.HealthScaling.Newcomers}) {BreakScaling.Describe()}");
        sb.Append($" pvpState(allowed={_rt.Session.PvpAllowed} local={_rt.Session.LocalPvp}) ").Append(PvpCombat.Describe());
        sb.Append(' ').Append(PvpAim.Describe()).Append(' ').Append(PvpLock.Describe());
        sb.Append(' ').Append(_rt.BossWake.Describe());
        sb.Append(' ').Append(_rt.RogueTrial.Describe());
        sb.Append(' ').Append(_rt.RogueStage.Describe());
        sb.Append(' ').Append(_rt.RoomClear.Describe());
        sb.Append(' ').Append(_rt.RogueLayout.Describe());

        // These extras depend on the session role, so a line shows the host count, the client
        // count, or possibly neither.
        if (s.IsHost)
            sb.Append($" monstersTracked={_rt.MonsterHost.TrackedCount}");
        if (s.IsClient)
            sb.Append($" monstersControlled={_rt.MonsterClient.ControlledCount}");

        // Each ghost starts on a new indented line. reported is -1 and build is 0 when the peer
        // has no last state yet.
        foreach (RemotePlayer ghost in _rt.Ghosts.All)
        {
            sb.Append($"\n  ghost {ghost.Peer} spawned={ghost.IsSpawned} visible={ghost.IsVisible} level={ghost.LevelId}"
                     + $" reported={ghost.Peer.LastState?.ReportedLevelId ?? -1} build={ghost.Peer.LastState?.Layout ?? 0}"
                     + $" apart={Net.Session.IsApart(ghost.Peer)}"
                     + $" pos={Il2CppUtil.Vec(ghost.Position)} hurtboxes={ghost.HurtboxCount} invincible={ghost.IsInvincible} immortal={ghost.IsImmortal} hidden={ghost.IsHiddenLocally}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// On a client, aggregate how far the replicas' own locomotion driver has had to be pulled back.
    /// </summary>
    string ReplicaDriftCorrections()
    {
        // Totals are summed over every replica this client controls.
        int frames = 0;
        int behind = 0;
        int ahead = 0;
        float largest = 0f;
        var perMonster = new System.Collections.Generic.List<(int Count, int Id, float Largest)>();
        foreach (RemoteMonster replica in _rt.MonsterClient.Controlled)
        {
            frames += replica.DriftCorrections;
            behind += replica.DriftCorrectionsBehind;
            ahead += replica.DriftCorrectionsAhead;
            // The largest drift is chosen by absolute size but keeps its sign. For example, -0.4
            // beats 0.3, so the result shows largest=-0.400.
            if (Math.Abs(replica.LargestDriftSeconds) > Math.Abs(largest))
                largest = replica.LargestDriftSeconds;
            // Only replicas that were corrected at least once are listed in the top list.
            if (replica.DriftCorrections > 0)
                perMonster.Add((replica.DriftCorrections, replica.InstanceId, replica.LargestDriftSeconds));
        }
        // Sorted by correction count, highest first.
        perMonster.Sort((a, b) => b.Count.CompareTo(a.Count));
        var sb = new System.Text.StringBuilder("animator driftCorrections=").Append(frames)
            .Append(" behind=").Append(behind).Append(" ahead=").Append(ahead)
            .Append(" largest=").Append(largest.ToString("F3")).Append(" top=[");
        // At most five entries are printed, each as id:count/largest. For example,
        // top=[17:12/0.250 9:3/-0.100].
        for (int i = 0; i < perMonster.Count && i < 5; i++)
            sb.Append(i == 0 ? "" : " ").Append(perMonster[i].Id).Append(':').Append(perMonster[i].Count)
              .Append('/').Append(perMonster[i].Largest.ToString("F3"));
        return sb.Append(']').ToString();
    }

    void Continue()
    {
        // FindObjectOfType finds nothing once the title screen is gone, so the command only works
        // there.
        TitleView? title = Il2CppUtil.FindObjectOfType<TitleView>();
        if (title == null)
        {
            Out("TitleView not found (not on the title screen?)");
            return;
        }
        title.Continue();
        Out("TitleView.Continue() called");
    }

    string DumpPlayer()
    {
        Player? player = GameState.LocalPlayer;
        if (player == null)
            return "no local player";

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // The define fields use null-conditional access, so a player without a define prints empty
        // values instead of throwing.
        sb.AppendLine($"Player id={player._Id} uniqueId={player.GetUniqueId()} name='{player.GetName()}' define={player._Define?.ID} resource='{player._Define?.Resource}'");
        sb.AppendLine($"  pos={Il2CppUtil.Vec(GameState.SafePosition(player))} hp={GameState.SafeHp(player):F0}/{GameState.SafeHpMax(player):F0} state='{GameState.SafeStateName(player)}' faction={player.GetFaction()}");
        try
        {
            sb.AppendLine($"  weapon={player.CurrentWeapon?.WeaponInfo?.DefineId} ({player.CurrentWeapon?.WeaponDefine?.WeaponType}) reserve={player.ReserveWeapon?.WeaponInfo?.DefineId} head={player.EquipmentHeadInfo?.EquipmentDefineId} body={player.EquipmentBodyInfo?.EquipmentDefineId} acc={player.EquipmentAccessoriesInfo?.EquipmentDefineId}");
        }
        catch (Exception e) { sb.AppendLine("  equipment: " + e.Message); }

        try
        {
            Animator? anim = player._Animator;
            if (anim != null)
            {
                sb.AppendLine($"  animator layers={anim.layerCount} controller='{anim.runtimeAnimatorController?.name}' rootMotion={anim.applyRootMotion}");
                // One line per animator layer, giving the current state's path hash, normalized
                // time and loop flag.
                for (int layer = 0; layer < anim.layerCount; layer++)
                {
                    AnimatorStateInfo info = anim.GetCurrentAnimatorStateInfo(layer);
                    sb.AppendLine($"    layer {layer} '{anim.GetLayerName(layer)}' weight={anim.GetLayerWeight(layer):F2} state={info.fullPathHash} t={info.normalizedTime:F2} loop={info.loop}");
                }
                var pb = new System.Text.StringBuilder();
                // The parameters are listed as name:type pairs separated by spaces.
                foreach (var p in Il2CppUtil.Each(anim.parameters))
                    pb.Append(p.name).Append(':').Append(p.type).Append(' ');
                sb.AppendLine("    params: " + pb);
            }
            else
            {
                sb.AppendLine("  animator: null");
            }
        }
        catch (Exception e) { sb.AppendLine("  animator: " + e.Message); }

        try
        {
            // If SafeRoot returns null, the dereference below throws. The catch then reports it as
            // a single "hierarchy:" line, and the later sections still run.
            Transform? root = GameState.SafeRoot(player);
            int i = 0;
            // The true argument includes inactive children, so hurtboxes on disabled objects are
            // listed too.
            foreach (BaseGetHit hurtbox in Il2CppUtil.Each(root!.GetComponentsInChildren<BaseGetHit>(true)))
                sb.AppendLine($"  hurtbox[{i++}] '{hurtbox.name}' type={hurtbox.GetIl2CppType().Name} owner={(hurtbox.GetOwner() == null ? "null" : hurtbox.GetOwner()!.GetName())}");
            sb.AppendLine("  hierarchy:\n" + Il2CppUtil.DescribeHierarchy(root!.gameObject, 1, 40));
        }
        catch (Exception e) { sb.AppendLine("  hierarchy: " + e.Message); }

        try
        {
            // The section is written only when the controller and its override table both exist.
            // Null slots inside the table print as "null".
            if (LocalPlayerController.Instance?.ActionGroupAnimatorOverrideController is { } table)
            {
                var slots = new System.Text.StringBuilder();
                foreach (var aoc in Il2CppUtil.Each(table))
                    slots.Append(aoc == null ? "null" : aoc.name).Append(", ");
                sb.AppendLine("  override controllers: " + slots);
            }
        }
        catch (Exception e) { sb.AppendLine("  overrides: " + e.Message); }

        try
        {
            int actors = 0;
            // Counts actors by walking the collection, because only enumeration is used here.
            foreach (IActor actor in Il2CppUtil.Each(ActorManager.Instance?.AllActors))
                actors++;
            sb.AppendLine($"  ActorManager.AllActors count={actors}");
        }
        catch (Exception e) { sb.AppendLine("  actors: " + e.Message); }

        return sb.ToString();
    }

    void DumpHierarchy(string what)
    {
        GameObject? go = null;
        // Only the exact word "ghost" selects a ghost, namely the first one that has a Root.
        if (what == "ghost")
        {
            foreach (RemotePlayer ghost in _rt.Ghosts.All)
                if (ghost.Root != null) { go = ghost.Root; break; }
        }
        // "player", any other word, or a ghost request with no ghost root all fall back to the
        // local player.
        if (go == null)
        {
            Player? player = GameState.LocalPlayer;
            go = player != null ? GameState.SafeRoot(player)?.gameObject : null;
        }
        if (go == null) { Out("nothing to dump"); return; }
        Out(Il2CppUtil.DescribeHierarchy(go, 4, 60));
    }

    string DumpMonsters(int max)
    {
        LevelRoot? root = GameState.CurrentLevelRoot;
        if (root == null)
            return "no level root";

        System.Collections.Generic.List<Monster> monsters = GameState.CollectMonsters(root);
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendLine($"Level {GameState.CurrentLevelId} '{GameState.CurrentSceneName}': {monsters.Count} monsters");
        int n = 0;
        foreach (Monster m in monsters)
        {
            // With max=3, the first three monsters get lines and "..." appears only if a fourth
            // exists. With max=0, the first monster triggers "..." at once.
            if (n++ >= max) { sb.AppendLine("  ..."); break; }
            // Each monster is guarded separately, so one that throws prints a short error line and
            // the loop goes on.
            try
            {
                Animator? anim = m.GetAnimator();
                sb.AppendLine($"  [{GameState.MonsterInstanceId(m)}]{(GameState.IsNpc(m) ? " NPC" : "")} define={m.GetDefineId()} '{m.GetName()}' hp={GameState.SafeHp(m):F0}/{GameState.SafeHpMax(m):F0} "
                    + $"state='{GameState.SafeStateName(m)}' pos={Il2CppUtil.Vec(GameState.SafePosition(m))} sleep={m.IsSleep()} "
                    + $"anim={(anim == null ? "null" : anim.layerCount.ToString())} bt={m.GetBehaviourTree() != null} agent={m.GetNavMeshAgent() != null} "
                    + $"target={(m.GetTargetActor() == null ? "none" : m.GetTargetActor()!.GetName())} remote={RemoteMonsterRegistry.IsRemote(m.Pointer)} "
                    + $"tenacity={Tenacity(m)} weak={Weak(m)}");
            }
            catch (Exception e)
            {
                sb.AppendLine("  monster: " + e.Message);
            }
        }
        return sb.ToString();
    }
    void Teleport(string arg)
    {
        Player? player = GameState.LocalPlayer;
        if (player == null) { Out("no player"); return; }
        // Splitting on spaces and commas with empties removed makes "1, 2, 3" and "1 2 3" equal.
        // Parts after the third are ignored.
        string[] parts = arg.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3) { Out("usage: tp x y z"); return; }
        System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
        // Invariant culture means '.' is always the decimal point. A malformed number throws, and
        // Poll reports the failure.
        Vector3 target = new Vector3(float.Parse(parts[0], inv), float.Parse(parts[1], inv), float.Parse(parts[2], inv));
        player.SetPosition(target, true, new Il2CppSystem.Nullable<Vector3>(), true);
        Out("teleported to " + Il2CppUtil.Vec(target));
    }

    /// <summary>
    /// Living listeners on a MonoManager dictionary, and how many of them belong to the
    /// local player (or its machine) and how many to a ghost.
    /// </summary>
    static void CountListeners(string name, Il2CppSystem.Collections.Generic.Dictionary<int, MonoManager.MonoClass> dict, ref ListenerScan a)
    {
        // A null table prints name=null instead of counts.
        if (dict == null)
        {
            a.sb.Append($" {name}=null");
            return;
        }
        int live = 0, ours = 0, ghost = 0;
        try
        {
            // live counts every entry, including those with no target. ours matches the player or
            // its machine by pointer, and the rest are checked against the ghost registries. A
            // typical result is " update=12(ours=2,ghost=3)".
            foreach (var kv in dict)
            {
                live++;
                var target = kv.Value?.Func?.Target;
                if (target == null)
                    continue;
                if (target.Pointer == a.playerPtr || target.Pointer == a.machinePtr)
                    ours++;
                else if (GhostRegistry.IsGhostPlayer(target.Pointer) || GhostRegistry.IsGhostMachine(target.Pointer))
                    ghost++;
            }
        }
        catch (Exception e)
        {
            // An exception in the middle of the walk throws away the partial counts and prints
            // name!message instead.
            a.sb.Append($" {name}!{e.Message}");
            return;
        }
        a.sb.Append($" {name}={live}(ours={ours},ghost={ghost})");
    }

    /// <summary>
    /// Adds to the running totals in the scan state instead of writing text. Null arrays are a
    /// no-op, and null slots are skipped without being counted.
    /// </summary>
    static void CountArrayListeners(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MonoManager.MonoClass> arr, ref ListenerScan a)
    {
        if (arr == null)
            return;
        foreach (MonoManager.MonoClass klass in arr)
        {
            if (klass == null)
                continue;
            // A slot is counted before its target is read, so a slot whose read throws still adds
            // to the total but never to inArrays.
            a.arrayTotal++;
            try
            {
                var target = klass.Func?.Target;
                if (target != null && (target.Pointer == a.playerPtr || target.Pointer == a.machinePtr))
                    a.inArrays++;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A missing index or text that does not parse gives 0. With parts ["x","1.5"], ArgFloat(1) is
    /// 1.5 and ArgFloat(2) is 0. NumberStyles.Float accepts a sign and an exponent.
    /// </summary>
    static float ArgFloat(int i, ref CommandArgs a) => i < a.parts.Length && float.TryParse(a.parts[i], System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Shared accumulator for the listener counts. Because it is a struct, the counting methods
    /// take it by ref so their increments reach the caller's copy; sb is a reference, so text goes
    /// to one builder.
    /// </summary>
    struct ListenerScan
    {
        public System.Text.StringBuilder sb;
        public nint playerPtr;
        public nint machinePtr;
        public int arrayTotal;
        public int inArrays;
    }

    /// <summary>
    /// Holds the split command words and is passed by ref to argument helpers such as ArgFloat.
    /// </summary>
    struct CommandArgs
    {
        public string[] parts;
    }
}
