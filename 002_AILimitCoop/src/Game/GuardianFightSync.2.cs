using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Monster = Logic.Monster;
using MonsterGroupManager = Logic.MonsterGroupManager;

namespace AILimitCoop.Game;

/// Guard boss 1208 is a six-monster fight that the game itself runs: one child manager counts the group's kills and owns
/// the staging, yet every player's game carries its own instance. This class publishes the running game's manager state
/// and has every other game follow it.
public sealed partial class GuardianFightSync
{
    /// A guard boss fight has six guardians.
    public const int GroupSize = 6;

    /// How long after following a reset or start a client checks that the guardians standing in the host's fight stand
    /// here too.
    public const float RespawnCheckDelay = 3f;

    /// If walking into the fight produces no answer, ask again - the host may have been mid-transition when the request
    /// arrived.
    public const float RequestInterval = 3f;

    /// Within this distance of a standing guardian the host's own player counts as being in the fight, so the host runs
    /// it rather than handing it out.
    public const float ArenaReach = 45f;

    /// A client granted a fight waits this long for every guardian to become its own before starting the fight anyway.
    public const float TakeWait = 3f;

    /// After a fight run by a client ends, how long before its guardians go back to the host.
    public const float HandBackDelay = 5f;

    private const float TickInterval = 0.25f;
    private const int MaxRetries = 10;
    private const byte NoOwner = 255;
    private const byte HostPeer = 0;

    private readonly CoopRuntime _rt;

    public GuardianFightSync(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnGuardianFight += Receive;
        rt.Session.OnGuardianRequest += OnRequest;
        rt.Session.OnGuardianFromOwner += FromOwner;
        rt.Session.OnSessionEnded += _ => Clear();
    }

    private readonly GuardianEpochGate _gate = new();

    /// Restarted from the clock rather than counted from 1, so a host who left and came back cannot resume at an epoch a client
    /// already answered.
    private ushort _epoch = (ushort)Environment.TickCount;

    /// False until this level's first publish; until then an idle manager with no kills is not published.
    private bool _published;
    private bool _lastRunning;
    private int _lastDead = -1;
    private float _nextTick;

    /// Set while this game's manager was kept from starting a fight, because someone else runs it or it was asked for.
    private bool _presenting;
    private ushort _respawnedEpoch;
    private bool _respawned;
    private readonly List<int> _expected = new();
    private float _checkAt = -1f;

    private float _nextRequest;
    private int _retries;
    private GuardianFightMsg? _last;

    public static bool Applying { get; private set; }

    /// Everything this game has done about the guardians' fights. Kept under `guardians(...)` in the diagnostics report so a
    /// playtest that lost track of them shows which half stopped: whether the manager ever reset at all, whether every
    /// game followed together, whether a respawn was ever asked for, and whether a fight was handed to the player who
    /// walked into it.
    public int Resets, Starts, Ends, Counts, ResetsAtStart, Followed, Mirrored, Respawns, Skipped,
        Presented, Requested, StartedHere, Granted, Taken, Reclaimed, Closed;

    // Who runs this level's fight, and the guardians handed over with it.
    private byte _owner = NoOwner;
    private int _ownerLevel = -1;
    private readonly List<int> _members = new();
    private float _takeAt = -1f;
    private float _handBackAt = -1f;

    public string Describe() =>
        $"guardians(epoch={_epoch} owner={(_owner == NoOwner ? "none" : _owner.ToString())} resets={Resets} starts={Starts} " +
        $"ends={Ends} counts={Counts} resetAtStart={ResetsAtStart} followed={Followed} mirrored={Mirrored} respawns={Respawns} " +
        $"skipped={Skipped} sent={_rt.Session.GuardianFightsSent} presented={Presented} requested={Requested} startedHere={StartedHere} " +
        $"granted={Granted} taken={Taken} reclaimed={Reclaimed} closed={Closed})";

    private bool Enabled => CoopConfig.SyncMonsters.Value && _rt.Session.IsConnected && _rt.GameActive;

    /// <summary>
    /// Matches a define id whose digits above the last two, within its lowest six digits, read
    /// 1208: 1208xx, 1001208xx and 121208xx all match, 1209xx and 12080xx do not. Zero and negative
    /// ids never match.
    /// </summary>
    public static bool IsGuardianDefine(int define) => define > 0 && define % 1000000 / 100 == 1208;

    /// Only resets and fight ends seen on the main thread (recorded by Tick) are published; calls from other threads
    /// are ignored.
    private static bool OnMainThread => _mainThread < 0 || Environment.CurrentManagedThreadId == _mainThread;
    private static int _mainThread = -1;

    private bool OwnedHere => _owner != NoOwner && _ownerLevel == GameState.CurrentLevelId;

    /// Fights are owned by one game only on a Rogue run level.
    private static bool OwnedFights => RogueLayoutSync.IsRunLevel(GameState.CurrentLevelId);

    /// Whether a client, not the host, runs this level's fight.
    public bool ClientOwns => OwnedFights && OwnedHere && _owner != HostPeer;

    /// Whether this game's own manager must follow rather than run the fight: someone else owns it, or, for a client,
    /// the host is in this level.
    public bool StandsDown()
    {
        Session session = _rt.Session;
        if (!session.IsConnected || !CoopConfig.SyncMonsters.Value) return false;
        if (OwnedFights && OwnedHere) return _owner != session.LocalPeerId;
        if (session.IsClient) return session.GetPeer(HostPeer)?.LastState?.LevelId == GameState.CurrentLevelId;
        return false;
    }

    private bool IsAuthority => Enabled && GameState.CurrentLevelId > 0 &&
        (!OwnedFights || !OwnedHere
            ? _rt.Session.IsHost
            : _owner == _rt.Session.LocalPeerId);

    /// Called before the manager's Combat(): clears kills carried over from an earlier fight when the whole group stands
    /// again. Returns whether the manager was already running.
    public bool BeforeCombat(MonsterGroupManager.Boss1208GroupManager g)
    {
        bool was = false;
        try
        {
            if (g == null) return false;
            was = g._Running;
            // Nothing to clear when the manager already runs, has counted no kills, the session is
            // inactive, or this game follows someone else's fight; the manager is then left
            // untouched.
            if (was || g.DeadCount == 0 || !_rt.Session.IsActive || StandsDown()) return was;

            // A reset needs the full group present and standing; clearing kills with a guardian
            // still down would leave the manager counting a fight it cannot finish.
            if (CountGroup(out int alive, out _) < GroupSize || alive < GroupSize)
            {
                Log.Info($"[Guardians] fight starts with {g.DeadCount} kill(s) carried over, but not every guardian stands ({alive}); left as is");
                return was;
            }

            Log.Info($"[Guardians] clearing {g.DeadCount} kill(s) carried over from an earlier fight");
            g.ResetManager();
            ResetsAtStart++;
        }
        catch (Exception ex) { Log.Warn("[Guardians] reset at fight start: " + ex.Message); }
        return was;
    }

    /// Called after Combat(): publishes a fight this game started.
    public void AfterCombat(MonsterGroupManager.Boss1208GroupManager g, bool wasRunning)
    {
        try
        {
            // Only a transition from stopped to running counts as a start, and only the game with
            // authority over the fight publishes it.
            if (g == null || wasRunning || !g._Running || !IsAuthority) return;
            // This game started the fight itself, so it owns it.
            if (OwnedFights && !OwnedHere)
                SetOwner(_rt.Session.LocalPeerId, GameState.CurrentLevelId);
            // The epoch rises before publishing, so receivers that have accepted an earlier epoch
            // treat this start as fresh.
            _epoch++;
            Starts++;
            Publish(g, GuardianFightKind.Start);
        }
        catch (Exception ex) { Log.Warn("[Guardians] fight start: " + ex.Message); }
    }

    public void AfterReset(MonsterGroupManager.Boss1208GroupManager g)
    {
        // Applying is set while this class itself drives the manager, so a reset caused by
        // following a message is not published back as a new one.
        if (Applying || !OnMainThread) return;
        try
        {
            if (g == null || !IsAuthority) return;
            _epoch++;
            Resets++;
            Publish(g, GuardianFightKind.Reset);
        }
        catch (Exception ex) { Log.Warn("[Guardians] reset: " + ex.Message); }
    }

    public void AfterCombatOut(MonsterGroupManager.Boss1208GroupManager g)
    {
        if (Applying || !OnMainThread) return;
        try
        {
            if (g == null || !IsAuthority) return;
            Ends++;
            Publish(g, GuardianFightKind.End);
            // Publishing comes before EndOwnership, because releasing ownership can change
            // IsAuthority and the message's sender.
            EndOwnership();
        }
        catch (Exception ex) { Log.Warn("[Guardians] fight end: " + ex.Message); }
    }

    private void Publish(MonsterGroupManager.Boss1208GroupManager g, GuardianFightKind kind)
    {
        GuardianFightMsg msg = new()
        {
            LevelId = GameState.CurrentLevelId,
            Epoch = _epoch,
            Kind = kind,
            Owner = _rt.Session.LocalPeerId,
            DeadCount = (byte)Math.Clamp(g.DeadCount, 0, 255),
            Running = g._Running,
        };
        foreach (Monster m in Members(g))
        {
            // At most eight standing guardians are listed; a full group of six always fits.
            if (msg.AliveIds.Count >= 8) break;
            if (GameState.SafeHp(m) > 0f) msg.AliveIds.Add(GameState.MonsterInstanceId(m));
        }
        // These are recorded before sending so Tick does not publish the same state again as a
        // Count.
        _lastDead = msg.DeadCount; _lastRunning = msg.Running; _published = true;
        // A client's fight goes up through the host, which relays it to everyone; the host publishes its own directly.
        if (_rt.Session.IsHost) { _last = msg.Clone(); _rt.Session.PublishGuardianFight(msg); }
        else _rt.Session.SendGuardianFightToHost(msg);
        Log.Info($"[Guardians] {(_rt.Session.IsHost ? "host" : "this game's")} fight {kind} #{_epoch}: kills={msg.DeadCount} running={msg.Running} standing={msg.AliveIds.Count}");
    }

    private static IEnumerable<Monster> Members(MonsterGroupManager.Boss1208GroupManager g)
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Monster> array = null;
        // Reading the group array can throw on the native side; that is treated as having no
        // members.
        try { array = g.GroupMonsters; } catch { }
        if (array == null) yield break;
        foreach (Monster m in array.Each())
            if (m.Alive()) yield return m;
    }

    /// How many guardians this level holds, how many of them stand, and how near the closest standing one is to the
    /// local player. Identified by define id rather than by the manager's own array.
    private static int CountGroup(out int alive, out float nearest, List<int> ids = null)
    {
        int total = 0;
        alive = 0;
        nearest = float.MaxValue;
        Vector3 local = GameState.SafePosition(GameState.LocalPlayer);
        ids?.Clear();
        // The search includes inactive objects, so guardians hidden or not yet placed are still
        // counted in the total.
        foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Monster>(), true).Each())
        {
            Monster m = o?.TryCast<Monster>();
            if (m == null) continue;
            int define; try { define = m.GetDefineId(); } catch { continue; }
            if (!IsGuardianDefine(define)) continue;
            total++;
            ids?.Add(GameState.MonsterInstanceId(m));
            // A downed guardian still counts in the total and its id is still listed; only
            // standing ones count as alive or give a distance.
            if (GameState.SafeHp(m) <= 0f) continue;
            alive++;
            float d = (GameState.SafePosition(m) - local).magnitude;
            if (d < nearest) nearest = d;
        }
        return total;
    }

    /// Records which game runs this level's fight and which guardians go with it.
    private void SetOwner(byte owner, int level)
    {
        // Setting the same owner for the same level again changes nothing, so a handback already
        // scheduled is not cancelled.
        if (owner == _owner && level == _ownerLevel) return;
        _owner = owner; _ownerLevel = level; _handBackAt = -1f;
        if (owner == NoOwner) { _members.Clear(); _takeAt = -1f; return; }
        // Member ids come from scanning the level when ownership is set; guardians that appear
        // later are not in the list.
        CountGroup(out int n, out _, _members);
        Log.Info($"[Guardians] the fight in level {level} belongs to {(owner == HostPeer ? "the host" : owner == _rt.Session.LocalPeerId ? "this game" : "peer " + owner)} ({_members.Count} guardians)");
    }

    /// A client's player walked into a guardian fight: the host runs it if its own player is near, otherwise hands it
    /// to the asker.
    private void OnRequest(byte peer, GuardianFightMsg msg)
    {
        try
        {
            // Only the host answers requests, and only for the level it is in itself.
            if (!Enabled || !_rt.Session.IsHost || msg.LevelId != GameState.CurrentLevelId) return;

            if (!OwnedFights)
                return;

            if (OwnedHere)
            {
                // Someone already runs this fight: repeat the last message so the asker learns of it.
                if (_last != null && _last.LevelId == msg.LevelId)
                    _rt.Session.PublishGuardianFight(_last.Clone());
                return;
            }

            // Nobody runs this fight yet.
            int total = CountGroup(out int aliveHere, out float near, null);
            if (total == 0 || aliveHere == 0)
            {
                Log.Info($"[Guardians] peer {peer} asked for a guardian fight, but none stand here");
                return;
            }

            // With the host's player within 45 units of a standing guardian, the host starts the
            // fight itself instead of handing it out; the started fight is then published by
            // AfterCombat.
            if (near <= ArenaReach && GameState.LocalPlayer != null)
            {
                // The host's player is at the fight, so the host's own manager runs it.
                MonsterGroupManager.Boss1208GroupManager g = MonsterGroupManager.Boss1208GroupManager.Instance;
                // A fight already running on the host is left alone; the asker learns of it from
                // the host's next publish.
                if (g == null || g._Running) return;
                Log.Info($"[Guardians] peer {peer} walked into the guardians' fight; the host's player is there too ({near:0} m), so it runs here");
                StartedHere++;
                g.Combat();
                return;
            }

            Grant(peer, msg.LevelId);
        }
        catch (Exception ex) { Log.Warn("[Guardians] answering a teammate's fight: " + ex.Message); }
    }

    /// Hands this level's guardians to `peer`: recorded as owner, claimed in the host's authority map, and a `Grant`
    /// published so every client expects the fight.
    private void Grant(byte peer, int level)
    {
        SetOwner(peer, level);
        // Authority over each guardian moves to the asker before the grant goes out, so the new
        // owner's check in TakeIfReady can be met.
        foreach (int id in _members) _rt.Authority.Assign(id, peer);
        _epoch++; Granted++;
        GuardianFightMsg grant = new() { LevelId = level, Epoch = _epoch, Kind = GuardianFightKind.Grant, Owner = peer };
        foreach (int id in _members)
        {
            if (grant.AliveIds.Count >= 8) break;
            Monster m = _rt.MonsterIndex.Find(id);
            if (m.Alive() && GameState.SafeHp(m) > 0f) grant.AliveIds.Add(id);
        }
        _last = grant.Clone();
        _rt.Session.PublishGuardianFight(grant);
        Log.Info($"[Guardians] peer {peer} walked into the guardians' fight and the host's player is not there; the fight and its {_members.Count} guardians are theirs");
    }

    /// The game that owns a fight relays its progress through the host, so it reaches everyone else.
    private void FromOwner(byte peer, GuardianFightMsg msg)
    {
        try
        {
            if (!Enabled || !_rt.Session.IsHost || msg.LevelId != GameState.CurrentLevelId) return;
            // Only the recorded owner of this level's fight may relay through the host; anything
            // from another peer is dropped.
            if (!OwnedHere || peer != _owner) return;
            // The host adopts the owner's epoch, so its own next epoch continues after it rather
            // than falling behind.
            _epoch = msg.Epoch; _last = msg.Clone();
            _rt.Session.PublishGuardianFight(msg);
            // The host follows the owner's fight itself too.
            FollowFight(msg);
            // The owner's End is followed before ownership is released, because FollowFight
            // consults StandsDown, which depends on the owner.
            if (msg.Kind == GuardianFightKind.End) EndOwnership();
        }
        catch (Exception ex) { Log.Warn("[Guardians] following a teammate's fight: " + ex.Message); }
    }

    /// On the host: when the client that owns the fight has left its level or sent no state for ten seconds, the fight
    /// ends and its guardians go back to the host.
    private void CheckOwnerPresent(float now)
    {
        if (!ClientOwns) return;
        Peer owner = _rt.Session.GetPeer(_owner);
        // The owner counts as present only while it reports being in the owned level and its last
        // state is under ten seconds old.
        if (owner?.LastState != null && owner.LastState.LevelId == _ownerLevel && _rt.Session.Now - owner.LastStateReceivedAt < 10f) return;
        Reclaimed++;
        Log.Info($"[Guardians] peer {_owner}, who owned the guardians' fight, is gone from the level; it ends and the guardians return to the host");
        Logic.MonsterGroupManager.Boss1208GroupManager g = Current;
        if (g != null) EndPresentation(g);
        SetOwner(NoOwner, -1);
        // The host's End goes out with a new epoch and the host as owner, so clients take it as
        // fresh and release the fight.
        _epoch++;
        GuardianFightMsg end = new() { LevelId = GameState.CurrentLevelId, Epoch = _epoch, Kind = GuardianFightKind.End, Owner = HostPeer };
        _last = end.Clone();
        _rt.Session.PublishGuardianFight(end);
    }

    /// Called in place of Combat() on a Rogue run level: keeps this game's manager from starting the fight, and on a
    /// client asks the host for it when nobody runs it. True when the caller must not run Combat() itself.
    public bool PresentOnly(MonsterGroupManager.Boss1208GroupManager g)
    {
        if (!OwnedFights) return false;
        try
        {
            _presenting = true; _retries = 0;
            Presented++;
            if (OwnedHere) { Log.Info("[Guardians] this player walked into a guardian fight already under way"); return true; }
            if (!_rt.Session.IsClient) return true;
            float now = Time.realtimeSinceStartup;
            // A new request is sent at most once every RequestInterval seconds, however often
            // Combat is called in between.
            if (now < _nextRequest) return true;
            _nextRequest = now + RequestInterval;
            _rt.Session.RequestGuardianFight(GameState.CurrentLevelId);
            Requested++;
            Log.Info("[Guardians] this player walked into the guardians' fight and nobody runs it; asking the host");
        }
        catch (Exception ex) { Log.Warn("[Guardians] this player's fight start: " + ex.Message); }
        return true;
    }

    /// Asks again while this player is stood in the fight and nobody runs it.
    private void RetryRequest()
    {
        // Retries stop once someone runs the fight, once the host has left the level, or after
        // MaxRetries attempts.
        if (!_presenting || OwnedHere || !OwnedFights || !_rt.Session.IsClient || !StandsDown()) return;
        float now = Time.realtimeSinceStartup;
        if (now < _nextRequest || _retries >= MaxRetries) return;
        _nextRequest = now + RequestInterval;
        _retries++;
        _rt.Session.RequestGuardianFight(GameState.CurrentLevelId);
        Requested++;
    }

    private void Receive(GuardianFightMsg msg)
    {
        try
        {
            if (!Enabled || !_rt.Session.IsClient || msg.LevelId != GameState.CurrentLevelId) return;
            if (msg.Kind == GuardianFightKind.Request) return;   // only the host fields these

            // A fight granted to this client: it starts the fight once the guardians are its own.
            if (msg.Owner == _rt.Session.LocalPeerId)
            {
                // A Grant that is stale or repeated is not applied again; the gate turns away
                // epochs it has already accepted for this level.
                if (msg.Kind == GuardianFightKind.Grant && OwnedFights && _gate.Accept(msg.LevelId, msg.Epoch))
                {
                    SetOwner(msg.Owner, msg.LevelId); _epoch = msg.Epoch;
                    _takeAt = Time.realtimeSinceStartup;
                    Log.Info($"[Guardians] the host handed this game the guardians' fight (#{msg.Epoch}); taking it once the guardians are ours");
                }
                return;
            }

            // An End releases the guardians, so it must not be recorded as if the ender owned them.
            if (msg.Kind != GuardianFightKind.End) SetOwner(msg.Owner == NoOwner ? HostPeer : msg.Owner, msg.LevelId);

            FollowFight(msg);
            if (msg.Kind == GuardianFightKind.End) EndOwnership();
        }
        catch (Exception ex) { Log.Warn("[Guardians] following the fight: " + ex.Message); }
    }

    /// Applies a fight message from the game that runs the fight to this game's manager.
    private void FollowFight(GuardianFightMsg msg)
    {
        // The gate is asked first so the epoch is recorded even if the message is then skipped.
        bool fresh = _gate.Accept(msg.LevelId, msg.Epoch);
        MonsterGroupManager.Boss1208GroupManager g = Current;
        if (g == null || !StandsDown()) { Skipped++; return; }
        // On a Rogue run level an End closes this game's side of the fight without touching its
        // kill count.
        if (msg.Kind == GuardianFightKind.End && OwnedFights) { EndPresentation(g); return; }
        if (fresh)
        {
            if (msg.Kind == GuardianFightKind.Reset || msg.Kind == GuardianFightKind.Start)
            {
                Follow(g, msg);
                if (_rt.Session.IsClient)
                {
                    _expected.Clear(); _expected.AddRange(msg.AliveIds);
                    _checkAt = Time.realtimeSinceStartup + RespawnCheckDelay;
                }
            }
        }
        // The kill count is mirrored even when the epoch is not fresh, so a late Count still
        // corrects it.
        if (msg.Kind != GuardianFightKind.Grant && g.DeadCount != msg.DeadCount)
        {
            // Grant carries no kill count.
            g.DeadCount = msg.DeadCount; Mirrored++;
        }
    }

    /// The owning client waits a few seconds for those guardians to reach it, then starts the fight itself.
    private void TakeIfReady(float now)
    {
        if (_takeAt < 0f || !OwnedHere || _owner != _rt.Session.LocalPeerId) return;
        bool all = true;
        foreach (int id in _members)
            if (!_rt.Authority.IsMine(id)) { all = false; break; }
        // The owner starts once every guardian is its own, or after TakeWait seconds whatever the
        // state.
        if (!all && now - _takeAt < TakeWait) return;
        // Cleared before starting, so the fight is taken only once for each grant.
        _takeAt = -1f;
        MonsterGroupManager.Boss1208GroupManager g = MonsterGroupManager.Boss1208GroupManager.Instance;
        if (g == null) return;

        Applying = true;
        try
        {
            // The held-back or running fight is closed first, so the Combat call below starts from
            // stopped and AfterCombat publishes it as a start.
            if (_presenting || g._Running) g.CombatOut();
            _presenting = false;
            // Kills are cleared only when all six guardians are in the level.
            if (CountGroup(out int alive, out _) >= GroupSize) g.ResetManager();
        }
        catch (Exception ex) { Log.Warn("[Guardians] preparing the granted fight: " + ex.Message); }
        finally { Applying = false; }

        Taken++;
        Log.Info("[Guardians] starting the granted fight here (" + (all ? "every guardian is this game's" : "not every guardian is this game's yet") + ")");
        g.Combat();
    }

    /// Ends this game's side of a fight it presented or was running, without publishing the end.
    private void EndPresentation(MonsterGroupManager.Boss1208GroupManager g)
    {
        bool was = false;
        try { was = g._Running; } catch { }
        // Nothing to close when this game neither held the fight back nor ran it.
        if (!_presenting && !was) return;
        _presenting = false;
        Applying = true;
        try { g.CombatOut(); Closed++; Log.Info("[Guardians] the fight ended; this game's side of it closed"); }
        catch (Exception ex) { Log.Warn("[Guardians] closing this game's side of the fight: " + ex.Message); }
        finally { Applying = false; }
    }

    /// Mirrors a reset or start: resets this game's manager when the whole group is here.
    private void Follow(Logic.MonsterGroupManager.Boss1208GroupManager g, GuardianFightMsg msg)
    {
        var pending = CountGroup(out _, out _);
        Applying = true;
        try
        {
            // A client whose guardians have not all arrived is left as it is: reset needs a full six.
            if (pending >= GroupSize) g.ResetManager();
            // A reset also resets the rush room's boss state.
            if (msg.Kind == GuardianFightKind.Reset) ResetRushRoom();
        }
        finally { Applying = false; }
        Followed++;
        Log.Info($"[Guardians] following fight {msg.Kind} #{msg.Epoch}: kills={msg.DeadCount} group={pending}" +
            (pending >= GroupSize ? "" : " (manager kept: group incomplete)"));
    }

    /// Resets the boss state of the level's minigame rush room.
    private static void ResetRushRoom()
    {
        foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Logic.BossRush.BossRushRoom>(), true).Each())
        {
            Logic.BossRush.BossRushRoom r = o?.TryCast<Logic.BossRush.BossRushRoom>();
            if (r == null || r.RushBossType != Logic.BossRush.BossRushManager.RushBossTypeID.MinigameRushBoss) continue;
            r.ResetBossState();
            return;
        }
    }

    private void CheckStanding(float now)
    {
        if (_checkAt < 0f || now < _checkAt) return;
        _checkAt = -1f;
        if (_expected.Count == 0 || !StandsDown() || ClientOwns) return;
        // A respawn is asked for at most once per accepted epoch.
        if (_respawned && _respawnedEpoch == _gate.Last) return;

        int missing = 0;
        foreach (int id in _expected)
        {
            Monster m = _rt.MonsterIndex.Find(id);
            // A guardian that the host listed as standing counts as missing if it is gone or down
            // here.
            if (!m.Alive() || GameState.SafeHp(m) <= 0f) missing++;
        }
        if (missing == 0) return;

        _respawned = true;
        _respawnedEpoch = _gate.Last;
        Respawns++;
        Log.Info($"[Guardians] {missing} guardian(s) standing in the host's fight are down here; respawning this level's monsters");
        _rt.MonsterClient.RespawnForHost();
    }

    /// Releases the fight's ownership; a fight run by a client goes back to the host after HandBackDelay.
    private void EndOwnership()
    {
        // While a client owns the fight, ownership is kept until HandBackDelay has passed; Tick
        // then releases it.
        if (ClientOwns) { if (_handBackAt < 0f) _handBackAt = Time.realtimeSinceStartup + HandBackDelay; return; }
        SetOwner(NoOwner, -1);
    }

    /// Whether a guardian stays with the host: only while no client runs this level's fight.
    public bool PinnedToHost(int id) => !ClientOwns;

    public void Tick(float now)
    {
        // The thread that ticks is taken to be the main thread; until the first tick every thread
        // passes OnMainThread.
        _mainThread = Environment.CurrentManagedThreadId;
        if (now < _nextTick) return;
        _nextTick = now + TickInterval;
        if (!Enabled) return;
        try
        {
            float t = Time.realtimeSinceStartup;
            if (_handBackAt >= 0f && t >= _handBackAt)
            {
                Log.Info("[Guardians] the fight is over; its guardians go back to the host");
                SetOwner(NoOwner, -1);
            }
            if (_rt.Session.IsClient)
            {
                CheckStanding(t);
                RetryRequest();
                TakeIfReady(t);
            }
            if (_rt.Session.IsHost) CheckOwnerPresent(t);
            if (!IsAuthority) return;

            MonsterGroupManager.Boss1208GroupManager g = Current;
            if (g == null) return;
            int dead = Math.Clamp(g.DeadCount, 0, 255);
            bool running = g._Running;
            // Only changes to the kill count or running state are published as Count.
            if (_published && dead == _lastDead && running == _lastRunning) return;
            // Before the first publish on a level, an idle manager with no kills has nothing worth
            // sending.
            if (!_published && !running && dead == 0) return;
            Counts++;
            Publish(g, GuardianFightKind.Count);
        }
        catch (Exception ex) { Log.Debug("[Guardians] tick: " + ex.Message); }
    }

    public void LevelChanged(int level)
    {
        // Epochs accepted in the previous level are forgotten, so the first message of the new
        // level is accepted even if its epoch is lower.
        _gate.Clear();
        _published = false;
        _lastDead = -1;
        _expected.Clear();
        _checkAt = -1f;
        _respawned = false;
        _presenting = false;
        _nextRequest = 0f;
        _retries = 0;
        _last = null;
        SetOwner(NoOwner, -1);
        _rt.Session.ClearGuardianFight();
    }

    public void Clear() => LevelChanged(-1);

    public static string DescribeManager()
    {
        MonsterGroupManager.Boss1208GroupManager g = Current;
        if (g == null) return "no Boss1208GroupManager";
        List<string> group = new();
        foreach (Monster m in Members(g))
            group.Add($"{GameState.MonsterInstanceId(m)}:{(GameState.SafeHp(m) > 0f ? "up" : "down")}");
        int stage = -1;
        try { stage = g._AttackStage; } catch { }
        bool standsDown = CoopRuntime.Instance?.Guardians?.StandsDown() ?? false;
        return $"running={g._Running} dead={g.DeadCount} stage={stage} standsDown={standsDown} group=[{string.Join(",", group)}]";
    }
}
