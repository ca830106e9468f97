using System;
using System.Globalization;
using AILimitCoop.Game;
using AILimitCoop.Net;
using AILimitCoop.UI;
using AILimitCoop.Util;

namespace AILimitCoop.Dev;

/// <summary>
/// The command words, one line each in BepInEx/coop_cmd.txt; answers go to coop_out.txt and the log.
///
///   status                          session and sync counters on one line
///   probe [seconds]                 the local player's movement state, once or every frame for a while
///   tp x y z                        move the local player
///   dump                            player internals
///   hierarchy ghost|player          children and components of a ghost or the local player
///   render                          how the local player and each ghost are drawn
///   monsters [n]                    level monsters: define, hp, state, whether remote
///   actors [missing|bosses|prefix]  the level's actor settings
///   continue                        TitleView.Continue() from the title screen
///   host | join [address] | leave   session control (join uses JoinAddress when none is given)
///   fakeghost                       toggle a ghost that mirrors the local player
///   callers Type Method / callees Type Method    xref scans
///   drift                           replica animator drift corrections
///   after seconds command           run a command later
///   coop status                     the photo bridge's state
///   photomode command               a photo mode command
///   itemtab [filter] | itemclone src newId | itemslots [equip item slot] | itembuffs
///   magicinfo [magic|buff] [filter] | magictest [add id|stop id|hp fraction|fx] | ghost command
///   magicwatch [seen]               log magic and HP methods; seen lists what fired
///   blur [args] | mb | aa | cloth | mv | fsr | lod | dlss | view | skin | lods | clothcull | mvdiag | mvfix
///   finisher [press | broken peer seconds]      PvP finisher state
///   pad buttons [seconds]           simulate pad buttons (view+a+b+lb+rb+up+down+left+right)
///   ui [pad|bars|keys|bind action|menu on|off|page name|address on|off|ink on|off|sheet names|off]
///   show allyspells|holiday|arena|arenatrees|lobby|delay|guardians|weakpoints|threat id|activation id|
///        encounters|presentation|abilities|poses|triggers|ghosts|build
/// </summary>
public sealed partial class DevCommands
{
    private void Execute(string line)
    {
        // The first word picks the handler, case-insensitively; the rest is its argument.
        var space = line.IndexOf(' ');
        var word = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
        var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (word)
        {
            case "status":
                Out(Status());
                break;
            case "probe":
                Probe(FloatArg(parts, 0));
                break;
            case "tp":
                Teleport(rest);
                break;
            case "dump":
                Out(DumpPlayer());
                break;
            case "hierarchy":
                DumpHierarchy(rest);
                break;
            case "render":
                Out(Rendering());
                break;
            case "monsters":
                Out(DumpMonsters(parts.Length > 0 ? int.Parse(parts[0], CultureInfo.InvariantCulture) : 40));
                break;
            case "actors":
                Out(DumpActorSettings(rest));
                break;
            case "continue":
                Continue();
                break;
            case "host":
                _rt.HostSession();
                Out("host: " + _rt.Session.StatusText);
                break;
            case "join":
                _rt.JoinSession(rest.Length > 0 ? rest : CoopConfig.JoinAddress.Value);
                Out("join: " + _rt.Session.StatusText);
                break;
            case "leave":
                _rt.LeaveSession();
                Out("leave: " + _rt.Session.StatusText);
                break;
            case "fakeghost":
                _rt.ToggleFakeGhost();
                Out("fake ghost " + (_rt.FakeGhostActive ? "on" : "off"));
                break;
            case "callers":
                Out(FindCallers(Word(parts, 0), Word(parts, 1)));
                break;
            case "callees":
                Out(FindCallees(Word(parts, 0), Word(parts, 1)));
                break;
            case "drift":
                Out(ReplicaDriftCorrections());
                break;
            case "after":
                After(parts, rest);
                break;
            case "coop":
                Out(rest == "status" ? PhotoBridge.Describe() : "usage: coop status");
                break;
            case "photomode":
                Out(PhotoBridge.Command(rest));
                break;
            case "itemtab":
                Out(ItemResearch.Items(rest.Length > 0 ? rest : null));
                break;
            case "itemclone":
                Out(parts.Length < 2 ? "usage: itemclone src newId"
                    : ItemResearch.Clone(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture)));
                break;
            case "itemslots":
                Out(ItemResearch.Slots(rest));
                break;
            case "itembuffs":
                Out(ItemResearch.Buffs());
                break;
            case "magicinfo":
                Out(MagicResearch.Run(rest));
                break;
            case "magictest":
                Out(MagicResearch.Test(rest));
                break;
            case "ghost":
                // Test reads the "ghost" word itself and runs the rest on the first ghost.
                Out(MagicResearch.Test(line));
                break;
            case "magicwatch":
                Out(Word(parts, 0) == "seen" ? $"magicwatch seen {MagicWatch.Seen.Count}:\n" + string.Join("\n", MagicWatch.Seen) : MagicWatch.On());
                break;
            case "blur":
                Out(BlurTest.Run(rest, _rt));
                break;
            // The rendering words are read by BlurTest from the whole line.
            case "mb":
            case "aa":
            case "cloth":
            case "mv":
            case "fsr":
            case "lod":
            case "dlss":
            case "view":
            case "skin":
            case "lods":
            case "clothcull":
            case "mvdiag":
            case "mvfix":
                Out(BlurTest.Run(word + (rest.Length > 0 ? " " + rest : ""), _rt));
                break;
            case "finisher":
                Finisher(parts);
                break;
            case "pad":
                Pad(parts);
                break;
            case "ui":
                Ui(parts);
                break;
            case "show":
                Out(Show(Word(parts, 0), parts));
                break;
            default:
                Out($"unknown command '{word}'");
                break;
        }
    }

    private static string? Word(string[] parts, int index) => index < parts.Length ? parts[index] : null;

    private void Probe(float seconds)
    {
        Out(ProbeLine());
        if (seconds <= 0f)
        {
            return;
        }

        // One line a frame while the time runs; a later probe replaces this one.
        _rt.RunEachFrame(seconds, () => Out(ProbeLine()));
    }

    private string Rendering()
    {
        var sb = new System.Text.StringBuilder();
        var p = GameState.LocalPlayer;
        var root = p != null ? GameState.SafeRoot(p)?.gameObject : null;
        sb.Append(root != null ? DescribeRendering("player", root) : "[player] none");
        foreach (var g in _rt.Ghosts.All)
        {
            if (g.Root != null)
            {
                sb.Append('\n').Append(DescribeRendering("ghost " + g.Peer, g.Root));
            }
        }

        return sb.ToString();
    }

    private void After(string[] parts, string rest)
    {
        var seconds = FloatArg(parts, 0);
        var command = parts.Length > 1 ? rest.Substring(rest.IndexOf(' ') + 1).Trim() : "";
        if (command.Length == 0)
        {
            Out("usage: after seconds command");
            return;
        }

        // Only one delayed command is held; a new one replaces it.
        _rt.RunAfter(seconds, () => Execute(command));
        Out($"'{command}' in {seconds:0.##}s");
    }

    private void Finisher(string[] parts)
    {
        switch (Word(parts, 0))
        {
            case "press":
                Out(PvpFinishers.DevPress());
                break;
            case "broken":
                PvpFinishers.DevBroken(byte.Parse(parts[1], CultureInfo.InvariantCulture), FloatArg(parts, 2));
                Out(PvpFinishers.DevState());
                break;
            default:
                Out(PvpFinishers.DevState());
                break;
        }
    }

    /// <summary>`pad a+b 0.5`: the named buttons held for the time (0.1 s when none is given).</summary>
    private void Pad(string[] parts)
    {
        var state = new ControllerMenu.PadState();
        foreach (var name in (Word(parts, 0) ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries))
        {
            switch (name.ToLowerInvariant())
            {
                case "view": state.View = true; break;
                case "a": state.A = true; break;
                case "b": state.B = true; break;
                case "lb": state.LB = true; break;
                case "rb": state.RB = true; break;
                case "up": state.Up = true; break;
                case "down": state.Down = true; break;
                case "left": state.Left = true; break;
                case "right": state.Right = true; break;
                default: Out($"unknown pad button '{name}'"); return;
            }
        }

        var seconds = parts.Length > 1 ? FloatArg(parts, 1) : 0.1f;
        ControllerMenu.Simulate(state, seconds, UnityEngine.Time.realtimeSinceStartup);
        Out($"pad {Word(parts, 0) ?? "(released)"} for {seconds:0.##}s");
    }

    private void Ui(string[] parts)
    {
        var ui = _rt.UI;
        var on = Word(parts, 1) != "off";
        switch (Word(parts, 0))
        {
            case null:
                Out(ui.DescribeUi());
                return;
            case "pad":
                Out(ui.PadDescribe() + " " + ControllerMenu.Describe() + " " + PingMarkers.DescribePadModifier());
                return;
            case "bars":
                Out(ui.DescribeAllyBars());
                return;
            case "keys":
                Out(ui.DescribeKeys());
                return;
            case "bind":
                ui.DevBindKey(Enum.Parse<KeyBindingRules.Action>(Word(parts, 1) ?? "", true));
                Out(ui.DescribeKeys());
                return;
            case "menu":
                _rt.MenuVisible = on;
                break;
            case "page":
                switch (Word(parts, 1))
                {
                    case "settings": ui.ShowSettings(); break;
                    case "keys": ui.ShowKeys(); break;
                    case "card": ui.ShowCard(); break;
                    case "players": ui.ShowPlayers(); break;
                    case "browser": ui.ShowBrowser(); break;
                    case "rules": ui.ShowRules(true); break;
                    default: ui.ShowRules(false); break;
                }
                break;
            case "address":
                ui.RevealAddress(on);
                break;
            case "ink":
                CoopUI.InkStyle = on;
                break;
            case "sheet":
                // The game sprites named, drawn in a grid over the screen; "off" takes it away.
                CoopUI.DevSheet = on && parts.Length > 1 ? new List<string>(parts[1..]) : null;
                break;
            default:
                Out("usage: ui [pad|bars|keys|bind action|menu on|off|page name|address on|off|ink on|off|sheet names|off]");
                return;
        }

        Out(ui.PadDescribe());
    }

    private string Show(string? what, string[] parts)
    {
        switch (what)
        {
            case "allyspells": return AllySpells.Describe();
            case "holiday": return HolidayItems.Describe() + "\n" + HolidayItems.DescribeHeads(_rt);
            case "arena": return PvpArena.Describe();
            case "arenatrees": return PvpArena.DescribeTrees();
            case "lobby": return SteamLobby.Describe();
            case "delay": return AdaptiveDelay.Describe();
            case "guardians": return GuardianFightSync.DescribeManager();
            case "weakpoints": return _rt.WeakPoints.DescribeParts();
            case "threat": return _rt.Threat.Describe(int.Parse(parts[1], CultureInfo.InvariantCulture));
            case "activation":
                var monster = _rt.MonsterIndex.Find(int.Parse(parts[1], CultureInfo.InvariantCulture));
                return monster == null ? "no such monster loaded" : MonsterActivationRecovery.Describe(monster);
            case "encounters": return _rt.Encounters.Describe();
            case "presentation": return _rt.Presentation.Describe();
            case "abilities": return _rt.Abilities.Describe();
            case "poses": return _rt.PhotoPoses.Describe();
            case "triggers": return _rt.Triggers.Describe();
            case "ghosts":
                var sb = new System.Text.StringBuilder($"ghosts={_rt.Ghosts.Count}");
                foreach (var g in _rt.Ghosts.All)
                {
                    sb.Append("\n  ").Append(g.Peer).Append(' ').Append(g.DescribeAnimLayers())
                      .Append(' ').Append(g.DescribeAnimatorState()).Append(' ').Append(g.DescribeSendCadence());
                }

                return sb.ToString();
            case "build": return $"{Plugin.Name} {Plugin.DisplayVersion} game {GameBuildId.Describe()} profile '{InstanceProfile.Describe()}'";
            default: return "usage: show allyspells|holiday|arena|arenatrees|lobby|delay|guardians|weakpoints|threat id|activation id|encounters|presentation|abilities|poses|triggers|ghosts|build";
        }
    }
}
