using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Makes per-player abilities react to shared enemy events while taking part in a
/// co-op game.
///
/// <para>When one of the shared events is raised here for an enemy that another player
/// hit recently, this game's routers do not get it: an <see cref="AbilityProcMsg"/> naming
/// that player, the enemy and the event is sent to them instead, and the receiver raises
/// it in its own game, for its own player's abilities.</para>
///
/// <para>Events raised while a received one is being raised here are left alone, so a
/// forwarded event is never sent on again.</para>
/// </summary>
public sealed class RogueAbilitySync
{
    /// <summary>
    /// Shared events are 2047, 2048 and 2049 inclusive, plus 2009.
    /// </summary>
    private const int KnockFirst = 2047;
    private const int KnockLast = 2049;
    private const int Defeated = 2009;

    /// <summary>How long a hit is held to account for the events behind it.</summary>
    private const float HitSeconds = 10f;

    private readonly CoopRuntime _rt;

    /// <summary>Monsters hit by a local player, by identity, with who and when.</summary>
    private readonly Dictionary<IntPtr, (byte Peer, float At)> _lastHit = new();

    /// <summary>The monster of a remote hit being applied here, and the peer behind it.</summary>
    private static Monster? _remoteHitMonster;
    /// <summary>
    /// 255 means no peer throughout this class.
    /// </summary>
    private static byte _remoteHitPeer = 255;
    private static Monster? _site;
    /// <summary>True while a received event is being raised in this game.</summary>
    private static bool _raising;

    /// <summary>The router list handed back in place of the real one for a forwarded event.</summary>
    private static Il2CppSystem.Collections.Generic.List<EventDispatcher.FEventRouter>? _empty;

    public RogueAbilitySync(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnAbilityProc += Receive;
        rt.Session.OnSessionEnded += _ => Clear();
    }

    /// <summary>Drop hits that are not about anything any more.</summary>
    public void Clear()
    {
        _lastHit.Clear();
        _remoteHitMonster = null;
        _site = null;
        _remoteHitPeer = 255;
    }

    private static bool Shared(int ev) => (ev >= KnockFirst && ev <= KnockLast) || ev == Defeated;

    // -- recording ---------------------------------------------------------

    /// <summary>Remember that a player's attack hit this monster.</summary>
    public void NoteHit(Monster m, byte peer)
    {
        if (m == null) return;
        // Crude cap: past 512 entries every hit is forgotten, so events from enemies hit just
        // before go unattributed.
        if (_lastHit.Count > 512) _lastHit.Clear();
        // Keyed by native pointer; a later hit overwrites the earlier hitter.
        _lastHit[m.Pointer] = (peer, Time.realtimeSinceStartup);
    }

    /// <summary>Declare that a hit by <paramref name="peer"/> on <paramref name="m"/> is being applied.</summary>
    public static void BeginRemoteHit(Monster m, byte peer)
    {
        _remoteHitMonster = m;
        _remoteHitPeer = peer;
    }

    public static void EndRemoteHit()
    {
        _remoteHitMonster = null;
        _remoteHitPeer = 255;
    }

    public static void EnterSite(Monster m) => _site = m;

    public static void LeaveSite() => _site = null;

    public static void AfterDealList(int ev, ref Il2CppSystem.Collections.Generic.List<EventDispatcher.FEventRouter> result)
    {
        // While a received event is being raised, nothing is forwarded, so events never bounce
        // between peers.
        if (!Shared(ev) || _raising) return;
        var sync = CoopRuntime.Instance?.Abilities;
        if (sync is null || !sync._rt.Session.IsConnected) return;
        try
        {
            // Attribute this event to a player so that only their abilities hear it.
            Monster m;
            byte peer;
            // A remote hit being applied takes precedence over the current site.
            if (_remoteHitMonster != null) { m = _remoteHitMonster!; peer = _remoteHitPeer; }
            else if (_site != null) { m = _site!; peer = sync.LastHitter(_site!); }
            else
            {
                // Only the first five are logged; the counter keeps counting.
                if (Unattributed++ < 5)
                    Log.Info($"[Abilities] event {ev} raised with no hit to attribute it to; left to this game");
                return;
            }
            // No recent hitter, or the local player, leaves the event to this game's routers.
            if (peer == 255 || peer == sync._rt.Session.LocalPeerId) return;

            sync.Forward(ev, m, peer);
            // Swapping in an empty list stops this game's routers from hearing the forwarded
            // event. One list is reused for every call.
            result = _empty ??= new Il2CppSystem.Collections.Generic.List<EventDispatcher.FEventRouter>();
        }
        catch (Exception ex) { Log.Debug("[Abilities] event " + ev + ": " + ex.Message); }
    }

    /// <summary>The peer that hit <paramref name="m"/> recently, or 255 if none.</summary>
    private byte LastHitter(Monster m)
    {
        if (!_lastHit.TryGetValue(m.Pointer, out var hit)) return 255;
        // Strictly under HitSeconds: hit at 100.0, event at 109.9 gives the peer; at 110.0 gives
        // 255.
        return Time.realtimeSinceStartup - hit.At < HitSeconds ? hit.Peer : (byte)255;
    }

    // -- sending and receiving ---------------------------------------------

    private void Forward(int ev, Monster m, byte peer)
    {
        int id = GameState.MonsterInstanceId(m);
        // A negative id means no message is sent.
        if (id < 0) return;
        var p = GameState.SafePosition(m);
        _rt.Session.SendAbilityProc(new AbilityProcMsg
        {
            Target = peer, LevelId = GameState.CurrentLevelId, InstanceId = id,
            Event = ev, X = p.x, Y = p.y, Z = p.z,
        });
        if (Forwarded++ < 20)
            Log.Info($"[Abilities] event {ev} of enemy {id} belongs to peer {peer}'s hit: sent to them, not raised here");
    }

    private void Receive(AbilityProcMsg msg)
    {
        // Refused when the sender is on another level or there is no local player to react.
        if (!Shared(msg.Event) || msg.LevelId != GameState.CurrentLevelId
            || GameState.LocalPlayer == null)
        { Refused++; return; }

        // Raise it here, in this game, for this player's abilities only.
        _raising = true;
        try
        {
            // Defeated is raised with a position, so no monster lookup is needed; other events
            // need the live monster's id.
            if (msg.Event == Defeated)
            {
                EventDispatcher.TriggerEvent<Vector3>((GameEvent)msg.Event, new Vector3(msg.X, msg.Y, msg.Z));
            }
            else
            {
                var monster = _rt.MonsterIndex.Find(msg.InstanceId);
                // Returning here still passes through finally, so _raising is reset.
                if (!Il2CppUtil.Alive(monster)) { Refused++; return; }
                EventDispatcher.TriggerEvent<int>((GameEvent)msg.Event, monster.GetUniqueId());
            }

            if (Raised++ < 20)
                Log.Info($"[Abilities] event {msg.Event} of enemy {msg.InstanceId} came from peer {msg.Sender}: raised here for this player's abilities");
        }
        catch (Exception ex)
        {
            Log.Warn("[Abilities] raising event " + msg.Event + ": " + ex.Message);
        }
        finally
        {
            _raising = false;
        }
    }

    /// <summary>Counts for diagnostics and the session log.</summary>
    public int Forwarded, Raised, Refused;

    /// <summary>
    /// Events that could not be attributed to a player. These still run their
    /// handlers in this game.
    /// </summary>
    public static int Unattributed;

    public string Describe()
        => $"abilities(forwarded={Forwarded} raised={Raised} refused={Refused})";
}
