using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Logic.BossRush;
using UnityEngine;

namespace AILimitCoop.Game
{
    /// <summary>
    /// Keeps the guardians' group fight (Boss1208GroupManager) in step between the host and its clients.
    /// Whoever runs the fight publishes its resets, kill counts and end under an epoch. Everyone else
    /// follows that state and shows the fight's presentation. A teammate who walks in while the host's
    /// player is away from the arena is handed the fight and its guardians. The host takes them back
    /// once that teammate leaves the level.
    /// </summary>
    public sealed partial class GuardianFightSync
    {
        public const int GroupSize = 6;
        public const float RespawnCheckDelay = 3f;
        public const float RequestInterval = 3f;
        public const float ArenaReach = 45f;
        public const float TakeWait = 3f;
        public const float HandBackDelay = 5f;
        private const float TickInterval = 0.25f;
        private const int MaxRetries = 10;              // about half a minute of asking

        private readonly CoopRuntime _rt;
        private readonly GuardianEpochGate _gate = new();
        /// <summary>
        /// The cast keeps the low 16 bits of the clock. Increments wrap from 65535 back to 0.
        /// </summary>
        private ushort _epoch = (ushort)Environment.TickCount;
        private bool _lastRunning;
        private int _lastDead = -1;
        private bool _published;
        private readonly List<int> _expected = new();       // guardians the followed fight reported standing
        private float _checkAt = -1f;
        private ushort _respawnedEpoch;
        private bool _respawned;
        private float _nextTick;

        private byte _owner = 255;                              // 255 = nobody
        /// <summary>
        /// The level the fight and its guardians belong to.
        /// </summary>
        private int _ownerLevel = -1;
        private readonly List<int> _members = new();            // the guardians handed over with the fight
        private bool _presenting;                           // this game's own bar, shown for another player's fight
        private float _nextRequest;
        private int _retries;
        private float _takeAt = -1f;
        private float _handBackAt = -1f;
        private GuardianFightMsg? _last;                    // the state in force, answered back when the host is asked afresh
        /// <summary>
        /// The host's side of the fight, as far as it was seen here.
        /// </summary>
        private int _hostFightLevel = -1;
        private bool _hostFightRunning;
        private float _nextJoinCheck;
        /// <summary>
        /// The kills at which the fight counts as won without looking at the guardians.
        /// </summary>
        public const int VictoryKills = 5;

        public static bool Applying { get; private set; }

        public int Resets, Starts, Ends, Counts, ResetsAtStart, Followed, Mirrored, Respawns, Skipped;
        public int Presented, Requested, StartedHere, Granted, Taken, Reclaimed, Closed, BaseFixes, Joined, Victories, Aimed;

        public GuardianFightSync(CoopRuntime rt)
        {
            _rt = rt;
            rt.Session.OnGuardianFight += Receive;
            rt.Session.OnGuardianRequest += OnRequest;
            rt.Session.OnGuardianFromOwner += FromOwner;
            rt.Session.OnSessionEnded += _ => Clear();
            RemoteMonster.GuardianLayers = SetFightLayers;
        }

        private bool Enabled => CoopConfig.SyncMonsters.Value && _rt.Session.IsConnected && _rt.GameActive;

        public string Describe() =>
            $"guardians(epoch={_epoch} owner={(_owner == 255 ? "none" : _owner.ToString())} resets={Resets} starts={Starts} " +
            $"ends={Ends} counts={Counts} resetAtStart={ResetsAtStart} followed={Followed} mirrored={Mirrored} respawns={Respawns} " +
            $"skipped={Skipped} sent={_rt.Session.GuardianFightsSent} presented={Presented} requested={Requested} startedHere={StartedHere} " +
            $"granted={Granted} taken={Taken} reclaimed={Reclaimed} closed={Closed} baseFixes={BaseFixes} joined={Joined} " +
            $"victories={Victories} aimed={Aimed} presenting={_presenting} hostRunning={HostFightRunningHere})";

        public static bool IsGuardianDefine(int define) => RemoteMonster.GuardianDefine(define);

        // Shows or hides a guardian's weapon, whichever of the four action groups it is in. A weapon just
        // shown also gets its renderers dissolved back in, so it does not stay invisible.
        private static bool SetWeapon(Monster m, bool shown)
        {
            GameObject? weapon = null;
            GameObject? second = null;
            Il2CppSystem.Collections.Generic.List<Renderer>? renderers = null;
            MonsterActionGroupParent? ag = m.CurrentActionGroup;
            if (ag == null) return false;
            Monster120801NormalActionGroup? g120801 = ag.TryCast<Monster120801NormalActionGroup>();
            if (g120801 != null) { weapon = g120801._Weapon; renderers = g120801._WeaponRenderers; }
            else
            {
                Monster120802NormalActionGroup? g120802 = ag.TryCast<Monster120802NormalActionGroup>();
                if (g120802 != null) { weapon = g120802._WeaponRight; second = g120802._WeaponLeft; renderers = g120802._WeaponRenderers; }
                else
                {
                    Monster120803NormalActionGroup? g120803 = ag.TryCast<Monster120803NormalActionGroup>();
                    if (g120803 != null) { weapon = g120803._Weapon; renderers = g120803._WeaponRenderers; }
                    else
                    {
                        Monster120804NormalActionGroup? g120804 = ag.TryCast<Monster120804NormalActionGroup>();
                        if (g120804 != null) { weapon = g120804._Weapon; renderers = g120804._WeaponRenderers; }
                    }
                }
            }
            // The single | evaluates both sides, so the left weapon is still switched when the
            // right one has already changed; || would skip it.
            bool changed = Switch(weapon, shown) | Switch(second, shown);
            if (changed && shown && renderers != null && renderers.Count > 0)
            {
                Utility.ShaderDissolveAppera(renderers, false);
            }
            return changed;
        }

        private static bool Switch(GameObject? go, bool on)
        {
            // Returns true only when the object is alive and actually changed state, so a weapon
            // already in the wanted state triggers no dissolve.
            if (!Il2CppUtil.Alive(go) || go!.activeSelf == on) return false;
            go.SetActive(on);
            return true;
        }

        private static string WeaponState(Monster m)
        {
            try
            {
                MonsterActionGroupParent? ag = m.CurrentActionGroup;
                GameObject? w = ag?.TryCast<Monster120801NormalActionGroup>()?._Weapon
                    ?? ag?.TryCast<Monster120802NormalActionGroup>()?._WeaponRight
                    ?? ag?.TryCast<Monster120803NormalActionGroup>()?._Weapon
                    ?? ag?.TryCast<Monster120804NormalActionGroup>()?._Weapon;
                return !Il2CppUtil.Alive(w) ? "-" : (w!.activeInHierarchy ? "armed" : "unarmed");
            }
            catch { return "?"; }
        }

        private bool OwnedHere => _owner != 255 && _ownerLevel == GameState.CurrentLevelId;

        /// <summary>
        /// The levels whose guardian fight is owned by whoever runs it; everywhere else it is the host's.
        /// </summary>
        private static bool OwnedFights => RogueLayoutSync.IsRunLevel(GameState.CurrentLevelId);

        public bool ClientOwns => OwnedFights && OwnedHere && _owner != 0;

        /// <summary>
        /// Whether this game's own manager stands down and follows another player's fight.
        /// </summary>
        public bool StandsDown()
        {
            Session s = _rt.Session;
            if (!s.IsConnected || !CoopConfig.SyncMonsters.Value) return false;
            // In owned fights every game but the owner stands down, the host included.
            if (OwnedFights && OwnedHere) return _owner != s.LocalPeerId;
            // A client stands down whenever the host's last reported level is this one. With no
            // report from the host, it does not.
            if (s.IsClient)
            {
                int? owner = s.GetPeer(0)?.LastState?.LevelId;
                return owner.HasValue && owner.Value == GameState.CurrentLevelId;
            }
            return false;
        }

        /// <summary>
        /// Whether this game drives the fight and publishes it. Owned fights belong to whoever is in
        /// them; in every other level it is the host's.
        /// </summary>
        private bool IsAuthority
        {
            get
            {
                if (!Enabled || GameState.CurrentLevelId <= 0) return false;
                if (!OwnedFights || !OwnedHere) return _rt.Session.IsHost;
                return _owner == _rt.Session.LocalPeerId;   // also true while an un-taken grant is still loading
            }
        }

        /// <summary>
        /// Called before Boss1208GroupManager.Combat. Returns whether the fight was already running, and
        /// clears kills carried over from an earlier fight when every guardian stands again.
        /// </summary>
        public bool BeforeCombat(MonsterGroupManager.Boss1208GroupManager? g)
        {
            bool wasRunning = false;
            try
            {
                if (g == null) return false;
                wasRunning = g._Running;
                // Nothing is reset when the fight already runs, no kills were carried over, the
                // session is inactive, or another player's fight is followed here.
                if (wasRunning || g.DeadCount == 0 || !_rt.Session.IsActive || StandsDown()) return wasRunning;

                int total = CountGroup(out int alive, out _);
                // Carried kills are cleared only when all six guardians are present and standing.
                // With any guardian down or absent, the count may still be true, so it is kept.
                if (total < GroupSize || alive < GroupSize)
                {
                    Log.Info($"[Guardians] fight starts with {g.DeadCount} kill(s) carried over, but not every guardian stands ({alive}); left as is");
                    return wasRunning;
                }
                Log.Info($"[Guardians] clearing {g.DeadCount} kill(s) carried over from an earlier fight");
                g.ResetManager();
                ResetsAtStart++;
            }
            catch (Exception e) { Log.Warn("[Guardians] reset at fight start: " + e.Message); }
            return wasRunning;
        }

        public void AfterCombat(MonsterGroupManager.Boss1208GroupManager? g, bool wasRunning)
        {
            try
            {
                // The health measure is corrected on every Combat while running, before the
                // authority test, so followers that run their own manager get it too.
                if (g != null && g._Running && !StandsDown()) RefreshBase(g);
                // Only a fresh start by whoever drives the fight is published; a Combat on an
                // already running fight is not.
                if (g == null || wasRunning || !g._Running || !IsAuthority) return;
                // Starting an owned fight nobody holds makes this game its owner, and SetOwner
                // snapshots the guardians in the scene as its members.
                if (OwnedFights && !OwnedHere) SetOwner(_rt.Session.LocalPeerId, GameState.CurrentLevelId);
                _epoch++;           // a new fight supersedes whatever the last fight published
                Starts++;
                Publish(g, GuardianFightKind.Start);
            }
            catch (Exception e) { Log.Warn("[Guardians] fight start: " + e.Message); }
        }

        // Resets applied from a message, or run off the main thread, are not published again
        public void AfterReset(MonsterGroupManager.Boss1208GroupManager? g)
        {
            if (Applying || !OnMainThread) return;
            try
            {
                if (g == null || !IsAuthority) return;
                _epoch++;
                Resets++;
                Publish(g, GuardianFightKind.Reset);
            }
            catch (Exception e) { Log.Warn("[Guardians] reset: " + e.Message); }
        }

        public void AfterCombatOut(MonsterGroupManager.Boss1208GroupManager? g)
        {
            if (Applying || !OnMainThread) return;
            try
            {
                if (g == null || !IsAuthority) return;
                Ends++;
                // An End keeps the epoch of the fight it closes; followers act on an End before
                // the gate's freshness test, so it still gets through.
                Publish(g, GuardianFightKind.End);

                NoteEnd(g.DeadCount);
                EndOwnership();
            }
            catch (Exception e) { Log.Warn("[Guardians] fight end: " + e.Message); }
        }

        /// <summary>
        /// On the host, counts an ended fight as won when enough kills were made, or when the whole
        /// group is there and at most one guardian still stands.
        /// </summary>
        private void NoteEnd(int kills)
        {
            if (!_rt.Session.IsHost) return;       // only the host owns progress

            int total = 0, standing = 0;
            if (kills < VictoryKills)
            {
                try { total = CountGroup(out standing, out _); }
                catch { return; }
                // Below VictoryKills the fight counts as won only when the whole group is in the
                // scene and at most one guardian still stands.
                if (total < GroupSize || standing > 1) return;
            }
            Victories++;
            Log.Info($"[Guardians] the fight was won ({kills} kills, " +
                     $"{(total > 0 ? $"{total - standing} of {total} guardians down" : "by the count")})");
            // Reports the larger of the two measures. For example, 3 kills with 6 guardians
            // present and 1 standing reports 5. When the count alone decided, total and standing
            // stay 0 and the kills are reported.
            _rt.Life.GuardianFightWon(Math.Max(kills, total - standing));
        }

        /// <summary>
        /// Corrects the manager's health measure to the first guardian's maximum health when the two
        /// differ; a measure already right is never touched.
        /// </summary>
        private void RefreshBase(MonsterGroupManager.Boss1208GroupManager g)
        {
            try
            {
                Il2CppArrayBase<Monster>? list = g.GroupMonsters;
                if (list is null || list.Length == 0) return;
                Monster? first = list[0];
                if (!Il2CppUtil.Alive(first)) return;
                float have = GameState.SafeHpMax(first!);
                float mine = g.BaseHPValue;
                // A difference of 0.5 or less is left alone, e.g. 1000 against 1000.3. A maximum
                // of 0 or below is taken as unreadable.
                if (have <= 0f || Math.Abs(mine - have) <= 0.5f) return;
                g.BaseHPValue = have;
                BaseFixes++;
                Log.Info($"[Guardians] the fight's health measure was {mine:0}, the guardians have {have:0}; corrected");
            }
            catch (Exception e) { Log.Debug("[Guardians] health measure: " + e.Message); }
        }

        /// <summary>
        /// A guardian that wakes with no living target is turned to a living player by whoever drives
        /// the fight.
        /// </summary>
        public void AfterWake(Monster m)
        {
            try { if (IsAuthority) Aim(m); }
            catch (Exception e) { Log.Warn("[Guardians] aiming a woken guardian: " + e.Message); }
        }

        private void Aim(Monster m)
        {
            if (!_rt.Threat.AimWaking(m)) return;
            Aimed++;
            Log.Info($"[Guardians] guardian {GameState.MonsterInstanceId(m)} woke with no living target; turned to a living player");
        }

        /// <summary>
        /// Aims the fight's living, awake guardians that are in their active state.
        /// </summary>
        private void AimWakingMembers(MonsterGroupManager.Boss1208GroupManager g)
        {
            foreach (Monster m in Members(g))
                if (GameState.SafeHp(m) > 0 && !m.IsSleep() && GameState.SafeStateName(m) == "MonsterActiveState") Aim(m);
        }

        private void Publish(MonsterGroupManager.Boss1208GroupManager g, GuardianFightKind kind)
        {
            var msg = new GuardianFightMsg
            {
                LevelId = GameState.CurrentLevelId,
                Epoch = _epoch,
                Kind = kind,
                Owner = _rt.Session.LocalPeerId,
                DeadCount = (byte)Math.Clamp(g.DeadCount, 0, 255),
                Running = g._Running
            };
            foreach (Monster m in Members(g))
            {
                // At most eight ids go out; a full group of six always fits.
                if (msg.AliveIds.Count >= 8) break;
                if (GameState.SafeHp(m) > 0) msg.AliveIds.Add(GameState.MonsterInstanceId(m));
            }
            // Records what went out, so Tick sends a Count only when kills or running change.
            _lastDead = msg.DeadCount;
            _lastRunning = msg.Running;
            _published = true;

            // The host keeps a copy to answer later requests. A client's state goes to the host,
            // which relays it through FromOwner.
            if (_rt.Session.IsHost)
            {
                _last = msg.Clone();
                _rt.Session.PublishGuardianFight(msg);
            }
            else _rt.Session.SendGuardianFightToHost(msg);
            Log.Info($"[Guardians] {(_rt.Session.IsHost ? "host" : "this game's")} fight {kind} #{_epoch}: kills={msg.DeadCount} running={msg.Running} standing={msg.AliveIds.Count}");
        }

        private static IEnumerable<Monster> Members(MonsterGroupManager.Boss1208GroupManager g)
        {
            Il2CppArrayBase<Monster>? arr = null;
            try { arr = g.GroupMonsters; } catch { }
            if (arr is null) yield break;
            foreach (Monster m in Il2CppUtil.Each<Monster>(arr))
                if (Il2CppUtil.Alive(m)) yield return m;
        }

        /// <summary>
        /// Every guardian in the scene, how many of them are standing, and how far the nearest standing
        /// one is from the local player.
        /// </summary>
        private static int CountGroup(out int alive, out float nearest, List<int>? ids = null)
        {
            int members = 0;
            alive = 0;
            // Stays at float.MaxValue when nothing stands, so any ArenaReach test fails.
            nearest = float.MaxValue;
            Vector3 me = GameState.SafePosition(GameState.LocalPlayer);
            ids?.Clear();
            // The whole scene is searched, inactive objects included, and guardians are picked by
            // define id, not by the manager's group.
            foreach (UnityEngine.Object uo in Il2CppUtil.Each<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Monster>(), true)))
            {
                Monster? m = uo?.TryCast<Monster>();
                if (m == null) continue;
                int d;
                try { d = m.GetDefineId(); } catch { continue; }
                if (!IsGuardianDefine(d)) continue;
                members++;
                ids?.Add(GameState.MonsterInstanceId(m));
                // Downed guardians count as members and are listed, but not as standing or for
                // distance.
                if (GameState.SafeHp(m) <= 0) continue;
                alive++;
                float de = (GameState.SafePosition(m) - me).magnitude;
                if (de < nearest) nearest = de;
            }
            return members;
        }

        private void SetOwner(byte owner, int level)
        {
            // Setting the same owner again does nothing, so the member snapshot and its log are
            // not redone.
            if (owner == _owner && level == _ownerLevel) return;
            _owner = owner;
            _ownerLevel = level;
            // Any change of owner cancels a pending hand-back.
            _handBackAt = -1f;
            if (owner == 255) { _members.Clear(); _takeAt = -1f; return; }
            CountGroup(out _, out _, _members);
            Log.Info($"[Guardians] the fight in level {level} belongs to {(owner == 0 ? "the host" : owner == _rt.Session.LocalPeerId ? "this game" : "peer " + owner)} ({_members.Count} guardians)");
        }

        /// <summary>
        /// A teammate walked into the guardians. If the host's player is at the arena, the fight runs
        /// here; if not, the fight and its guardians go to the one who asked. Asked again while the fight
        /// is already owned, the state in force goes out again.
        /// </summary>
        private void OnRequest(byte peer, GuardianFightMsg msg)
        {
            try
            {
                if (!Enabled || !_rt.Session.IsHost || msg.LevelId != GameState.CurrentLevelId || !OwnedFights) return;
                // When the fight is already owned, the asker gets the state in force again instead
                // of a new grant.
                if (OwnedHere) { if (_last != null && _last.LevelId == msg.LevelId) _rt.Session.PublishGuardianFight(_last.Clone()); return; }
                int members = CountGroup(out int alive, out float de);
                if (members == 0 || alive == 0) { Log.Info($"[Guardians] peer {peer} asked for a guardian fight, but none stand here"); return; }
                // The host's player must be in the scene and within ArenaReach (45) of a standing
                // guardian for the fight to run on the host.
                if (de <= ArenaReach && GameState.LocalPlayer != null)
                {
                    MonsterGroupManager.Boss1208GroupManager? own = MonsterGroupManager.Boss1208GroupManager.Instance;
                    if (own == null || own._Running) return;
                    Log.Info($"[Guardians] peer {peer} walked into the guardians' fight; the host's player is there too ({de:0} m), so it runs here");
                    StartedHere++;
                    own.Combat();
                    return;
                }
                Grant(peer, msg.LevelId);
            }
            catch (Exception e) { Log.Warn("[Guardians] answering a teammate's fight: " + e.Message); }
        }

        /// <summary>
        /// Hands the fight and its guardians to one client and publishes the grant with the guardians
        /// still standing.
        /// </summary>
        private void Grant(byte peer, int level)
        {
            SetOwner(peer, level);
            // Authority over each member goes to the peer before the grant is published, so
            // TakeIfReady on that client can find them all its own.
            foreach (int id in _members) _rt.Authority.Assign(id, peer);

            // The bump puts the grant above any earlier epoch, so the client's gate accepts it as
            // fresh.
            _epoch++;
            Granted++;
            var grant = new GuardianFightMsg { LevelId = level, Epoch = _epoch, Kind = GuardianFightKind.Grant, Owner = peer };
            foreach (int id in _members)
            {
                if (grant.AliveIds.Count >= 8) break;
                Monster? m = _rt.MonsterIndex.Find(id);
                if (Il2CppUtil.Alive(m) && GameState.SafeHp(m!) > 0f) grant.AliveIds.Add(id);
            }
            _last = grant.Clone();
            _rt.Session.PublishGuardianFight(grant);
            Log.Info($"[Guardians] peer {peer} walked into the guardians' fight and the host's player is not there; the fight and its {_members.Count} guardians are theirs");
        }

        /// <summary>
        /// A teammate running the fight published its own state. The host relays it so the others follow
        /// that player's combat, and follows it itself.
        /// </summary>
        private void FromOwner(byte peer, GuardianFightMsg msg)
        {
            try
            {
                if (!Enabled || !_rt.Session.IsHost || msg.LevelId != GameState.CurrentLevelId) return;
                // Only the current owner's messages are relayed; a peer that lost or never had the
                // fight is ignored.
                if (!OwnedHere || peer != _owner) return;
                // The host adopts the owner's epoch, so the End it publishes itself in
                // CheckOwnerPresent comes out one above anything the owner sent.
                _epoch = msg.Epoch;
                _last = msg.Clone();
                _rt.Session.PublishGuardianFight(msg);
                FollowFight(msg);
                if (msg.Kind == GuardianFightKind.End) { NoteEnd(msg.DeadCount); EndOwnership(); }
            }
            catch (Exception e) { Log.Warn("[Guardians] following a teammate's fight: " + e.Message); }
        }

        /// <summary>
        /// A fight handed to a teammate ends when that teammate has left the level or stopped sending
        /// its state; the host closes it and publishes the end itself.
        /// </summary>
        private void CheckOwnerPresent(float now)
        {
            if (!ClientOwns) return;
            Peer? p = _rt.Session.GetPeer(_owner);
            // The owner counts as present only while its last state names the owner's level and
            // arrived under 10 s ago.
            bool there = p?.LastState != null && p.LastState.LevelId == _ownerLevel &&
                         _rt.Session.Now - p.LastStateReceivedAt < 10f;      // still publishing = still with the guardians
            if (there) return;

            Reclaimed++;
            Log.Info($"[Guardians] peer {_owner}, who owned the guardians' fight, is gone from the level; it ends and the guardians return to the host");
            MonsterGroupManager.Boss1208GroupManager? own = Current;
            if (own != null) EndPresentation(own);
            SetOwner(255, -1);
            // The bump puts this End above the departed owner's last epoch, so clients' gates
            // accept it.
            _epoch++;
            var end = new GuardianFightMsg { LevelId = GameState.CurrentLevelId, Epoch = _epoch, Kind = GuardianFightKind.End, Owner = 0 };
            _last = end.Clone();
            _rt.Session.PublishGuardianFight(end);
        }

        /// <summary>
        /// Called from the Boss1208GroupManager.Combat prefix: returns whether this game only presents a
        /// fight that somebody else runs. A client that walked into an unowned fight asks the host for it.
        /// </summary>
        public bool PresentOnly(MonsterGroupManager.Boss1208GroupManager g)
        {
            if (!OwnedFights)
            {
                // In levels outside owned fights, Combat runs normally unless the host's fight is
                // known to run here.
                if (!HostFightRunningHere) return false;
                _presenting = true;
                Presented++;
                return true;
            }
            try
            {
                // In owned levels every path, failures included, returns true, so this game's
                // Combat only ever presents.
                _presenting = true;
                _retries = 0;
                Presented++;
                if (OwnedHere) { Log.Info("[Guardians] this player walked into a guardian fight already under way"); return true; }
                if (!_rt.Session.IsClient) return true;

                float now = UnityEngine.Time.realtimeSinceStartup;
                // Requests go out at most once per RequestInterval (3 s).
                if (now < _nextRequest) return true;
                _nextRequest = now + RequestInterval;
                _rt.Session.RequestGuardianFight(GameState.CurrentLevelId);
                Requested++;
                Log.Info("[Guardians] this player walked into the guardians' fight and nobody runs it; asking the host");
            }
            catch (Exception e) { Log.Warn("[Guardians] this player's fight start: " + e.Message); }
            return true;
        }

        /// <summary>
        /// Whether the host's own fight is known to be running in this level.
        /// </summary>
        private bool HostFightRunningHere =>
            _hostFightRunning && _hostFightLevel == GameState.CurrentLevelId && GameState.CurrentLevelId > 0;

        private void JoinHostFight(float now)
        {
            // Checks at most once a second, and only while idle in a level outside owned fights
            // where the host's fight is running.
            if (OwnedFights || _presenting || !HostFightRunningHere || now < _nextJoinCheck || !StandsDown()) return;
            _nextJoinCheck = now + 1f;
            MonsterGroupManager.Boss1208GroupManager? g = Current;
            if (g == null) return;
            bool running;
            try { running = g._Running; } catch { return; }
            if (running) { _presenting = true; return; }            // Combat came before the message
            int total = CountGroup(out int alive, out float de);
            // Joining needs a guardian standing within ArenaReach (45) of the local player.
            if (total == 0 || alive == 0 || de > ArenaReach) return;    // nothing standing near enough to join
            Joined++;
            Log.Info($"[Guardians] the host's guardian fight is under way and this player is at the arena ({de:0} m); " +
                     "showing this game's side of it (bar, music)");
            g.Combat();         // Combat's own prefix keeps this a presentation only
        }

        /// <summary>
        /// Asks the host again while still waiting for a grant, up to a limit.
        /// </summary>
        private void RetryRequest()
        {
            if (!_presenting || OwnedHere || !OwnedFights || !_rt.Session.IsClient || !StandsDown()) return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            // After MaxRetries asks, nothing more goes out until PresentOnly resets the count on
            // the next walk-in.
            if (now < _nextRequest || _retries >= MaxRetries) return;
            _nextRequest = now + RequestInterval;
            _retries++;
            _rt.Session.RequestGuardianFight(GameState.CurrentLevelId);
            Requested++;
        }

        // ------------------------------------------------------------------ clients follow

        private void Receive(GuardianFightMsg msg)
        {
            try
            {
                if (!Enabled || !_rt.Session.IsClient || msg.LevelId != GameState.CurrentLevelId) return;
                if (msg.Kind == GuardianFightKind.Request) return;      // host-bound only
                if (msg.Owner == _rt.Session.LocalPeerId)
                {
                    // Only a fresh Grant is acted on. Going through the gate means a repeated
                    // grant of the same epoch is not taken twice.
                    if (msg.Kind == GuardianFightKind.Grant && OwnedFights && _gate.Accept(msg.LevelId, msg.Epoch))
                    {
                        SetOwner(msg.Owner, msg.LevelId);
                        _epoch = msg.Epoch;      // a granted fight's own counts carry its epoch from here on
                        _takeAt = UnityEngine.Time.realtimeSinceStartup;
                        Log.Info($"[Guardians] the host handed this game the guardians' fight (#{msg.Epoch}); taking it once the guardians are ours");
                    }
                    return;     // anything else is this game's own state coming back
                }

                // An End does not set an owner. An owner of 255 in any other message is taken as
                // the host (peer 0).
                if (msg.Kind != GuardianFightKind.End) SetOwner(msg.Owner == 255 ? (byte)0 : msg.Owner, msg.LevelId);
                // A Grant says nothing about the host's own fight. An End marks it stopped
                // whatever Running says.
                if (msg.Kind != GuardianFightKind.Grant) { _hostFightLevel = msg.LevelId; _hostFightRunning = msg.Kind != GuardianFightKind.End && msg.Running; }
                FollowFight(msg);
                if (msg.Kind == GuardianFightKind.End) EndOwnership();
            }
            catch (Exception e) { Log.Warn("[Guardians] following the fight: " + e.Message); }
        }

        private void FollowFight(GuardianFightMsg msg)
        {
            // The gate is asked first, before anything can return, so an epoch counts as seen even
            // when this game then skips the message; a repeat of it is never fresh again.
            bool fresh = _gate.Accept(msg.LevelId, msg.Epoch);

            MonsterGroupManager.Boss1208GroupManager? g = Current;
            if (g == null || !StandsDown()) { Skipped++; return; }
            if (msg.Kind == GuardianFightKind.End)
            {
                EndPresentation(g);
                // In owned levels an End stops here. Elsewhere the kill count below is still
                // mirrored.
                if (OwnedFights) return;
            }

            if (fresh)
            {
                if (msg.Kind == GuardianFightKind.Reset || msg.Kind == GuardianFightKind.Start)
                {
                    Follow(g, msg);
                    // Only clients check later whether the reported guardians really stand here.
                    if (_rt.Session.IsClient)
                    {
                        _expected.Clear();
                        _expected.AddRange(msg.AliveIds);
                        _checkAt = UnityEngine.Time.realtimeSinceStartup + RespawnCheckDelay;
                    }
                }
            }
            // A Grant is built without a kill count, so it is never mirrored onto the manager.
            if (msg.Kind != GuardianFightKind.Grant && g.DeadCount != msg.DeadCount)
            {
                g.DeadCount = msg.DeadCount;        // setter, so the fight's UI updates too
                Mirrored++;
            }
        }

        /// <summary>
        /// Starts a granted fight here once every handed-over guardian is this game's, or once the
        /// wait since the grant has run out.
        /// </summary>
        private void TakeIfReady(float now)
        {
            if (_takeAt < 0f || !OwnedHere || _owner != _rt.Session.LocalPeerId) return;
            bool mine = true;
            foreach (int id in _members)
                if (!_rt.Authority.IsMine(id)) { mine = false; break; }
            // Waits up to TakeWait (3 s) after the grant for every member to be this game's, then
            // starts anyway.
            if (!mine && now - _takeAt < TakeWait) return;
            // Cleared before starting, so a grant is taken only once.
            _takeAt = -1f;

            MonsterGroupManager.Boss1208GroupManager? g = MonsterGroupManager.Boss1208GroupManager.Instance;
            if (g == null) return;
            Applying = true;                                    // Combat's prefix must let this one through
            try
            {
                if (_presenting || g._Running) g.CombatOut();   // closes this game's presentation of the other player's fight first
                _presenting = false;
                // The manager is reset only when the full group is present, as in Follow.
                if (CountGroup(out _, out _) >= GroupSize) g.ResetManager();    // the fight starts fresh
            }
            catch (Exception e) { Log.Warn("[Guardians] preparing the granted fight: " + e.Message); }
            finally { Applying = false; }
            Taken++;
            Log.Info("[Guardians] starting the granted fight here (" + (mine ? "every guardian is this game's" : "not every guardian is this game's yet") + ")");
            g.Combat();
        }

        private void EndPresentation(MonsterGroupManager.Boss1208GroupManager g)
        {
            bool running = false;
            try { running = g._Running; } catch { }
            if (!_presenting && !running) return;
            _presenting = false;
            // Applying makes AfterCombatOut return early, so closing this game's presentation is
            // not published as an End of its own.
            Applying = true;
            try
            {
                g.CombatOut();
                Closed++;
                Log.Info("[Guardians] the fight ended; this game's side of it closed");
            }
            catch (Exception e) { Log.Warn("[Guardians] closing this game's side of the fight: " + e.Message); }
            finally { Applying = false; }
        }

        /// <summary>
        /// Applies a followed Reset or Start: the manager is reset only while the whole group is there,
        /// and a Reset also resets the guardians' boss rush room.
        /// </summary>
        private void Follow(MonsterGroupManager.Boss1208GroupManager g, GuardianFightMsg msg)
        {
            int members = CountGroup(out int alive, out _);
            // Applying makes AfterReset return early, so a reset taken from a message is not
            // published back as a new one.
            Applying = true;
            try
            {
                if (members >= GroupSize) g.ResetManager();
                if (msg.Kind == GuardianFightKind.Reset) ResetRushRoom();
            }
            finally { Applying = false; }
            Followed++;
            Log.Info($"[Guardians] following fight {msg.Kind} #{msg.Epoch}: kills={msg.DeadCount} group={members}" +
                                     (members >= GroupSize ? "" : " (manager kept: group incomplete)"));
        }

        private static void ResetRushRoom()
        {
            foreach (UnityEngine.Object uo in Il2CppUtil.Each<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<BossRushRoom>(), true)))
            {
                BossRushRoom? r = uo?.TryCast<BossRushRoom>();
                // Only the first matching room is reset.
                if (r != null && r.RushBossType == BossRushManager.RushBossTypeID.Monster100060x) { r.ResetBossState(); break; }
            }
        }

        private void CheckStanding(float now)
        {
            if (_checkAt < 0f || now < _checkAt) return;
            _checkAt = -1f;
            if (_expected.Count == 0 || !StandsDown() || ClientOwns) return;
            // The respawn runs at most once per epoch, until LevelChanged clears the flag.
            if (_respawned && _respawnedEpoch == _gate.Last) return;    // once per epoch

            int missing = 0;
            foreach (int id in _expected)
            {
                Monster? m = _rt.MonsterIndex.Find(id);
                // A guardian counts as missing when it is not found, its object is gone, or its
                // health is 0 or less.
                if (!Il2CppUtil.Alive(m) || GameState.SafeHp(m!) <= 0) missing++;
            }
            if (missing == 0) return;

            // Guardians the host reported standing are down here; have the level's monsters respawned
            _respawned = true;
            _respawnedEpoch = _gate.Last;
            Respawns++;
            Log.Info($"[Guardians] {missing} guardian(s) standing in the host's fight are down here; respawning this level's monsters");
            _rt.MonsterClient.RespawnForHost();
        }

        /// <summary>
        /// A client that owns the fight hands it back after a delay; otherwise ownership ends at once.
        /// </summary>
        private void EndOwnership()
        {
            // Only the first End sets the hand-back time; later ones do not push it back.
            if (ClientOwns) { if (_handBackAt < 0f) _handBackAt = UnityEngine.Time.realtimeSinceStartup + HandBackDelay; }
            else SetOwner(255, -1);
        }

        // ------------------------------------------------------------------ common

        /// <summary>
        /// Guardians stay with the host unless a client owns the fight.
        /// </summary>
        public bool PinnedToHost(int id) => !ClientOwns;

        public void Tick(float now)
        {
            // The thread id is recorded on every call, before the throttle, so OnMainThread knows
            // it from the first Tick.
            _mainThread = Environment.CurrentManagedThreadId;
            // Runs at most once per TickInterval (4 times a second) by the caller's clock; the
            // timers below use real time.
            if (now < _nextTick) return;
            _nextTick = now + TickInterval;
            if (!Enabled) return;

            try
            {
                float realtimeNow = UnityEngine.Time.realtimeSinceStartup;

                if (_handBackAt >= 0f && realtimeNow >= _handBackAt)
                {
                    Log.Info("[Guardians] the fight is over; its guardians go back to the host");
                    SetOwner(255, -1);
                }

                if (_rt.Session.IsClient)
                {
                    CheckStanding(realtimeNow);
                    RetryRequest();
                    TakeIfReady(realtimeNow);
                    JoinHostFight(realtimeNow);
                }
                if (_rt.Session.IsHost) CheckOwnerPresent(realtimeNow);
                if (!IsAuthority) return;

                MonsterGroupManager.Boss1208GroupManager? g = Current;
                if (g == null) return;

                int dead = Math.Clamp(g.DeadCount, 0, 255);
                bool running = g._Running;
                if (running)
                {
                    RefreshBase(g);
                    AimWakingMembers(g);
                }
                if (_published && dead == _lastDead && running == _lastRunning) return;
                // Before anything is published, an idle fight with no kills sends nothing.
                if (!_published && !running && dead == 0) return;       // nothing worth sending

                Counts++;
                Publish(g, GuardianFightKind.Count);
            }
            catch (Exception e) { Log.Debug("[Guardians] tick: " + e.Message); }
        }

        public void LevelChanged(int level)
        {
            // With the gate cleared, any epoch is fresh in the new level. _epoch itself keeps
            // counting up.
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
            _hostFightLevel = -1;
            _hostFightRunning = false;
            _nextJoinCheck = 0f;
            SetOwner(255, -1);
            _rt.Session.ClearGuardianFight();
        }

        public void Clear() => LevelChanged(-1);

        public static int StandingGuardians()
        {
            try { CountGroup(out int alive, out _); return alive; }
            catch { return 0; }
        }

        /// <summary>
        /// The manager's state for diagnostics: each guardian's id, whether it stands and what its
        /// weapon is doing, the manager's kills, stage and health measure, and whether this game stands
        /// down.
        /// </summary>
        public static string DescribeManager()
        {
            MonsterGroupManager.Boss1208GroupManager? g = Current;
            if (g == null) return "no Boss1208GroupManager";
            var parts = new List<string>();
            foreach (Monster m in Members(g)) parts.Add($"{GameState.MonsterInstanceId(m)}:{(GameState.SafeHp(m) > 0 ? "up" : "down")}/{WeaponState(m)}");
            int stage = -1; float baseHp = -1f;
            try { stage = g._AttackStage; baseHp = g.BaseHPValue; } catch { }
            return $"running={g._Running} dead={g.DeadCount} stage={stage} base={baseHp:0} standsDown={(CoopRuntime.Instance?.Guardians?.StandsDown() ?? false)} group=[{string.Join(",", parts)}]";
        }

        // The main thread's id, recorded at each Tick; -1 until then
        private static int _mainThread = -1;
        /// <summary>
        /// Until the first Tick, every thread counts as the main one.
        /// </summary>
        private static bool OnMainThread =>
            _mainThread < 0 || Environment.CurrentManagedThreadId == _mainThread;

    }
}
