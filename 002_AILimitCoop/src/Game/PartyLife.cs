using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;
using SenseGame;
using GameDef;

namespace AILimitCoop.Game
{
    /// <summary>
    /// Death stops only the player who died. The others get a real-time reservation, then
    /// the host reports whether enough living party members are present to resume the level.
    /// </summary>
    public sealed partial class PartyLife
    {
        public bool IsSpectating { get { return _death != null; } }
        public uint DeathId { get { return _deathId; } }

        public string WatchingName
        {
            get
            {
                return _rt.Session.GetPeer(_watching)?.Name ?? "Waiting for teammate";
            }
        }

        /// <summary>
        /// True while the death screen this mod suppressed is being held.
        /// </summary>
        public bool DeferringDeathReset
        {
            // Holds only while a death is kept; a native respawn in progress or a revive underway
            // both stop the deferral, so patches reading this flag let the game's own death screen
            // through during those steps.
            get { return IsSpectating && !_nativeRespawn && !_recovering; }
        }

        public string Diagnostics
        {
            get
            {
                return "spectating=" + IsSpectating +
                       " death=" + _deathId +
                       " level=" + _deathLevel +
                       " watching=" + _watching +
                       " pending=" + (_pending == null ? "none" : _pending.Kind.ToString()) +
                       " " + _branchWake.Diagnostics;
            }
        }

        private readonly CoopRuntime _rt;
        private readonly PartyLifeBook _book = new PartyLifeBook();
        private readonly List<PartyLifeBook.Entry> _down = new List<PartyLifeBook.Entry>();
        private readonly HashSet<int> _levels = new HashSet<int>();
        private readonly Dictionary<byte, float> _lastRest = new Dictionary<byte, float>();
        private readonly Dictionary<int, Vector3> _lastLivingPosition = new Dictionary<int, Vector3>();
        // one win can be announced over both the reliable path (assist guard / manager hook) and
        // the unreliable path (kill credit): the first to arrive wins
        private readonly Dictionary<int, (BossRewardMsg Reward, Vector3 Pos, float Time)> _victories =
            new Dictionary<int, (BossRewardMsg, Vector3, float)>();

        /// <summary>
        /// The cooldown for trigger-less victory roots.
        /// </summary>
        private const float VictoryCooldown = 3f;
        /// <summary>
        /// How long a fight must be over before its latch is released.
        /// </summary>
        private const float FightSettleSeconds = 12f;
        private const float FightRadius = 80f; // a boss this far below a won fight is that fight's
        // own encounter rather than a new one; a fight can be walked FROM, not only fought at
        /// <summary>Boss define ids fought in each latched level; the latch holds while one
        /// of them is still up, and for a settle time after the last is gone.</summary>
        private readonly Dictionary<int, (HashSet<int> Bosses, float DownedAt, float CalmSince)> _spentFights =
            new Dictionary<int, (HashSet<int>, float, float)>();

        /// <summary>
        /// Latch keys whose refused victory has already been logged while the current fight stays
        /// latched; cleared once the latch is released.
        /// </summary>
        private readonly HashSet<int> _latchReportedFor = new HashSet<int>();
        private float _enteredAt;
        private float _nextReport;
        private float _pendingAt;
        private float _nextTick;
        private float _nextBodyFollow;
        private bool _reportedBodyFollow;
        private Vector3 _watchedAt;
        private bool _hasWatchedAt;
        private const float BodyFollowRadius = 20f;
        private readonly BranchRespawn _branchWake = new BranchRespawn();
        private Player _releasedBody;
        private PartyLifeMsg _pending;
        private bool _nativeRespawn;
        private bool _recovering;
        private PlayerDeadState _death;
        private Player _body;
        private uint _deathId;
        private int _deathLevel;
        private byte _watching = byte.MaxValue;
        private readonly List<Renderer> _hiddenBodyRenderers = new List<Renderer>();
        /// <summary>Bodies hidden this session.</summary>
        public static int BodiesHidden;

        public PartyLife(CoopRuntime rt)
        {
            _rt = rt;
            rt.Session.OnPartyLife += OnMessage;
            rt.Session.OnPeerLeft += p => { _book.Remove(p.Id); _lastRest.Remove(p.Id); };
            rt.Session.OnSessionEnded += _ =>
            {
                ResumeNativeDeath();
                _book.Clear();
                _lastRest.Clear();
                _victories.Clear();
                _spentFights.Clear();
                _latchReportedFor.Clear();
                _lastLivingPosition.Clear();
            };
            rt.Session.OnBossReward += BossDefeated;
        }

        public void Enter(PlayerDeadState state)
        {
            if (_nativeRespawn || _recovering || state == null || IsSpectating ||
                !_rt.Session.IsConnected || _rt.Session.Peers.Count == 0 || !_rt.GameActive ||
                GameState.IsLoadingLevel || !GameState.IsLocalPlayer(state._Owner) || state._FakeDead)
            {
                return;
            }
            // A death in native player-versus-player combat is left to the game; holding it here
            // would keep a loser spectating instead of resolving the duel.
            if (PvpCombat.NativePvpDeath)
            {
                return;
            }
            // A body handed back to the native death screen must not be captured again when that
            // same death state re-enters, or the player would loop between spectating and the
            // death screen.
            if (_releasedBody != null && state._Owner.Pointer == _releasedBody.Pointer)
            {
                return;
            }
            // Any wake-up presentation still playing from the previous revive belongs to an older
            // death id and is cancelled before the new death is recorded.
            CancelBranchWake("new death");
            _body = state._Owner;
            _death = state;
            _deathLevel = GameState.CurrentLevelId;
            // The death id wraps with unchecked arithmetic and skips zero, so a host reply
            // carrying DeathId 0 never matches a live death; after 4294967295 the next id is 1.
            _deathId = unchecked(_deathId + 1);
            if (_deathId == 0) { ++_deathId; }
            _enteredAt = Time.realtimeSinceStartup;
            _nextReport = 0f;
            _nextBodyFollow = 0f;
            _reportedBodyFollow = false;
            _hasWatchedAt = false;
            Report(PartyLifeKind.Down);
            Log.Info("[Party life] local death " + _deathId + " held in level " + _deathLevel);
        }

        private void Report(PartyLifeKind kind)
        {
            _rt.Session.SendPartyLife(new PartyLifeMsg
            {
                Kind = kind,
                DeathId = _deathId,
                LevelId = _deathLevel
            });
        }

        public void Rested()
        {
            if (!_rt.Session.IsConnected || IsSpectating || GameState.LocalPlayer == null ||
                GameState.SafeHp(GameState.LocalPlayer) <= 0f)
            {
                return;
            }
            Vector3 pos = GameState.SafePosition(GameState.LocalPlayer);
            _rt.Session.SendPartyLife(new PartyLifeMsg
            {
                Kind = PartyLifeKind.Rest,
                LevelId = GameState.CurrentLevelId,
                X = pos.x,
                Y = pos.y,
                Z = pos.z
            });
        }

        private void OnMessage(PartyLifeMsg m)
        {
            if (_rt.Session.IsHost && m.IsReport)
            {
                if (m.Kind == PartyLifeKind.Rest)
                {
                    float now = Time.realtimeSinceStartup;
                    // Rest reports from the same peer within 3 seconds are dropped, so a repeated
                    // or duplicated rest message revives the level at most once per window.
                    if (_lastRest.TryGetValue(m.PeerId, out float last) && now - last < 3f)
                    {
                        return;
                    }
                    // The rest is accepted only if the host itself sees the sender alive in that
                    // level; the position used for the revive is the host's view, not the position
                    // in the message.
                    if (!LivingPosition(m.PeerId, m.LevelId, out Vector3 host))
                    {
                        return;
                    }
                    Vector3 sent = new Vector3(m.X, m.Y, m.Z);
                    // A rest whose reported position is more than 10 units from where the host
                    // sees that player is ignored (100 is 10 squared).
                    if ((host - sent).sqrMagnitude > 100f)
                    {
                        return;
                    }
                    _lastRest[m.PeerId] = now;
                    // The host's own rest is already handled locally; only a remote rest needs to
                    // be replayed on the host side.
                    if (m.PeerId != _rt.Session.LocalPeerId)
                    {
                        _rt.OnRemoteRest(m.LevelId);
                    }
                    RecoverLevel(m.LevelId, PartyLifeKind.ReviveAtRest, host, null);
                    return;
                }
                // confirm once, immediately; the reserved peer intentionally reports again
                if (_book.Report(m) && m.Kind == PartyLifeKind.Down &&
                    (!_spentFights.TryGetValue(m.LevelId, out var spent) ||
                     Time.realtimeSinceStartup - spent.DownedAt < 5f) &&
                    _victories.TryGetValue(m.LevelId, out var recent) &&
                    Time.realtimeSinceStartup - recent.Time < 5f)
                {
                    // A down report that arrives within 5 seconds of a win (latched by that win alone) still gets
                    // that win's revive, covering a player who died just before the boss fell.
                    RecoverLevel(m.LevelId,
                        recent.Reward != null ? PartyLifeKind.ReviveAfterBoss : PartyLifeKind.ReviveAfterVictory,
                        recent.Pos, recent.Reward);
                }
            }
            else if (!m.IsReport && IsSpectating && m.PeerId == _rt.Session.LocalPeerId &&
                     m.DeathId == _deathId && m.LevelId == _deathLevel && _pending == null)
            {
                // Only the first reply for the current death and level is kept; later or stale
                // replies for an older death id are ignored until this one is consumed.
                _pending = m;
                _pendingAt = Time.realtimeSinceStartup;
            }
        }

        /// <summary>
        /// A living party member's position in the level, host first.
        /// </summary>
        private bool VictoryPosition(int level, out Vector3 pos)
        {
            if (LivingPosition(_rt.Session.LocalPeerId, level, out pos)) { return true; }
            foreach (var peer in _rt.Session.Peers)
            {
                if (LivingPosition(peer.Id, level, out pos)) { return true; }
            }
            // between two fights of the same run nobody is standing in the level
            return _lastLivingPosition.TryGetValue(level, out pos);
        }

        /// <summary>
        /// A boss or boss summon owned by the host died -- host only.
        /// </summary>
        public void BossDied(Monster boss)
        {
            try
            {
                if (!_rt.Session.IsHost || !_rt.Session.IsConnected || !Il2CppUtil.Alive(boss)) { return; }
                MonsterDefine def = boss._Define;
                if (def == null || (def.MyActorType != ActorType.Boss && def.MyActorType != ActorType.BossSummon)) { return; }
                // Only a boss whose instance this host has authority over counts, so a kill seen
                // by several clients is credited once.
                int id = GameState.MonsterInstanceId(boss);
                if (id < 0 || !_rt.Authority.IsMine(id)) { return; }
                int level = GameState.CurrentLevelId;
                if (level <= 0) { return; }
                GrantVictoryRevive(level, def.ID, "boss " + def.ID + " died", boss);
            }
            catch (Exception ex)
            {
                Log.Warn("[Party life] reviving after a boss death failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A shared-health-bar boss group was defeated -- host only.
        /// </summary>
        public void SharedHealthBarGroupDefeated(MonsterPresetGroup_Rogue group)
        {
            try
            {
                if (!_rt.Session.IsHost || !_rt.Session.IsConnected || group == null) { return; }
                int barId;
                if (!RogueSharedHealthBar.IsBossFight(group, out barId)) { return; }
                int level = GameState.CurrentLevelId;
                if (level <= 0) { return; }

                // negative keys stay apart from boss define ids
                GrantVictoryRevive(level, -(barId + 1), "a shared-health-bar group (bar "
                    + barId + ") was defeated");
            }
            catch (Exception ex)
            {
                Log.Warn("[Party life] reviving after a shared-bar group victory failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A Boss Rush (or Challenge) room's <see cref="Logic.BossRush.BossRushRoom"/> was cleared --
        /// host only.
        /// </summary>
        public void BossRushRoomPassed(Logic.BossRush.BossRushRoom room)
        {
            try
            {
                if (!_rt.Session.IsHost || !_rt.Session.IsConnected || room == null) { return; }
                int level = GameState.CurrentLevelId;
                if (level <= 0) { return; }

                // Any of this room's bosses still up means the room is not done yet; a living
                // monster of the room lets the latch find the room it belongs to.
                Monster deathSpot = null;
                foreach (MonsterNode node in Il2CppUtil.Each(room.BossList))
                {
                    if (node == null || node.InstanceID <= 0) { continue; }
                    Monster boss = ActorManager.Instance?.GetActorBySettingID(node.InstanceID);
                    if (!Il2CppUtil.Alive(boss)) { continue; }
                    // a sibling boss of the same Boss Rush fight is still up -- not done yet
                    if (IsBossActor(boss)) { return; }
                    if (deathSpot == null) { deathSpot = boss; }
                }

                int rushBoss = (int)room.RushBossType;
                // distinct key space from boss define ids and shared-bar ids
                GrantVictoryRevive(level, -(2000000 + rushBoss), "Boss Rush room " + rushBoss
                    + " was passed", deathSpot);
            }
            catch (Exception ex)
            {
                Log.Warn("[Party life] reviving after a Boss Rush room pass failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Every non-trigger path to a victory funnels here with a latch key (a boss id, or a
        /// negative per-bar/per-room id). <paramref name="winner"/> is a monster of the won fight,
        /// when there is one; it decides which bosses the latch is taken on.
        /// </summary>
        private void GrantVictoryRevive(int level, int latchKey, string what, Monster winner = null)
        {
            float now = Time.realtimeSinceStartup;
            // Victories on the same level within 3 seconds count as one, since the same win can
            // arrive over both the reliable and unreliable paths.
            if (_victories.TryGetValue(level, out var recent) && now - recent.Time < VictoryCooldown)
            {
                return; // one announcement usually arrives over both the reliable and unreliable paths
            }
            bool downAny = false;
            foreach (var e in _book.Entries)
            {
                if (e.Down && e.LevelId == level) { downAny = true; break; }
            }
            // A win with nobody down does not take the latch, so the next fight can still revive
            // someone who falls later.
            if (!downAny) { return; }

            if (_spentFights.TryGetValue(level, out var fight))
            {
                // the refusal is logged once per latch key while the fight stays latched
                if (!_latchReportedFor.Add(latchKey)) { return; }
                var standing = new List<int>();
                try
                {
                    foreach (Monster m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
                    {
                        if (IsBossActor(m) && GameState.SafeHp(m) > 0f && fight.Bosses.Contains(m._Define.ID))
                        {
                            standing.Add(m._Define.ID);
                        }
                    }
                }
                catch { /* diagnostic only */ }
                Log.Info($"[Party life] {what} in level {level} but the fight latch is still held, " +
                         $"so no revive: the won fight was recorded as {fight.Bosses.Count} boss define(s) " +
                         $"[{string.Join(",", fight.Bosses)}], of which [{string.Join(",", standing)}] are still standing.");
                return;
            }

            if (!VictoryPosition(level, out Vector3 pos))
            {
                Log.Info($"[Party life] {what} in level {level}, but nobody living was found there " +
                         "to revive the downed players next to");
                return;
            }
            // Recording the victory before the revive lets a down report arriving just after be
            // matched against it for 5 seconds.
            _victories[level] = (null, pos, now); // the fight is latched from here on
            RememberSpentFight(level, pos, now, winner);
            RecoverLevel(level, PartyLifeKind.ReviveAfterVictory, pos, null);
            Log.Info($"[Party life] {what} in level {level}; reviving the downed players next to the survivor");
        }

        /// <summary>
        /// Only boss and boss-summon actors count toward a fight's latch.
        /// </summary>
        private static bool IsBossActor(Monster m)
        {
            MonsterDefine def = Il2CppUtil.Alive(m) ? m._Define : null;
            return def != null && (def.MyActorType == ActorType.Boss || def.MyActorType == ActorType.BossSummon);
        }

        /// <summary>
        /// A fight was won: latch the level on the living bosses of the winner's Boss Rush room,
        /// or else on the living bosses within <see cref="FightRadius"/> of the victory.
        /// </summary>
        private void RememberSpentFight(int level, Vector3 pos, float now, Monster winner = null)
        {
            var bosses = new HashSet<int>();
            try
            {
                // In a Boss Rush only the bosses of the room the winner belongs to make up the fight.
                Logic.BossRush.BossRushRoom spent = BossRushRoomOf(winner);
                if (spent != null)
                {
                    foreach (MonsterNode node in Il2CppUtil.Each(spent.BossList))
                    {
                        if (node == null || node.DefineID <= 0) { continue; }
                        Monster m = ActorManager.Instance?.GetActorBySettingID(node.InstanceID);
                        if (!IsBossActor(m) || GameState.SafeHp(m) <= 0f) { continue; }
                        bosses.Add(node.DefineID);
                    }
                    // A Boss Rush latch covers only this room's living bosses; a boss of another
                    // room standing within the radius would otherwise hold the latch for the whole
                    // run.
                    _spentFights[level] = (bosses, now, float.NaN);
                    Log.Info($"[Party life] Boss Rush fight recorded as room {(int)spent.RushBossType}'s own bosses " +
                             $"[{string.Join(",", bosses)}], not everything standing nearby");
                    return;
                }
                foreach (Monster m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
                {
                    if (!IsBossActor(m) || GameState.SafeHp(m) <= 0f) { continue; }
                    Vector3 at = GameState.SafePosition(m);
                    float dx = at.x - pos.x, dz = at.z - pos.z;
                    // Distance is measured on the horizontal plane only, so a boss at 80 units
                    // across but directly below still counts; 60 and 60 gives about 84.9, outside.
                    if (dx * dx + dz * dz > FightRadius * FightRadius) { continue; }
                    int def = m._Define.ID;
                    if (def > 0) { bosses.Add(def); }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("[Party life] recording the won fight failed: " + ex.Message);
            }
            // the level stays latched until none of these bosses are left, however long the run takes
            _spentFights[level] = (bosses, now, float.NaN);
        }

        /// <summary>
        /// The Boss Rush room whose boss list holds the given monster, while a Boss Rush or
        /// Challenge is running.
        /// </summary>
        private static Logic.BossRush.BossRushRoom BossRushRoomOf(Monster boss)
        {
            if (!Il2CppUtil.Alive(boss)) { return null; }
            try
            {
                var brm = Logic.BossRush.BossRushManager.Instance;
                // Comparing with true treats a missing manager and a null flag both as no Boss
                // Rush running.
                if (brm?.BossRushOrChallageRunning != true) { return null; }
                int id = GameState.MonsterInstanceId(boss);
                if (id < 0) { return null; }
                foreach (UnityEngine.Object o in Il2CppUtil.Each(
                             UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Logic.BossRush.BossRushRoom>(), true)))
                {
                    var room = o?.TryCast<Logic.BossRush.BossRushRoom>();
                    if (room == null) { continue; }
                    foreach (MonsterNode node in Il2CppUtil.Each(room.BossList))
                    {
                        if (node != null && node.InstanceID == id) { return room; }
                    }
                }
            }
            catch { /* diagnostic only */ }
            return null;
        }

        /// <summary>
        /// Release a spent fight's latch once its bosses are gone and the level has stayed
        /// free of them for <see cref="FightSettleSeconds"/>.
        /// </summary>
        private void ReleaseFightLatch()
        {
            if (_spentFights.Count == 0) { return; }
            int level = GameState.CurrentLevelId;
            if (level <= 0 || GameState.IsLoadingLevel || !_spentFights.TryGetValue(level, out var f)) { return; }
            float now = Time.realtimeSinceStartup;
            // The first 3 seconds after the win are skipped so monsters spawned by the winning hit
            // do not reset or confirm the calm window.
            if (now - f.DownedAt < 3f) { return; } // let the winning hit's own monsters despawn first
            try
            {
                if (f.Bosses.Count > 0)
                {
                    foreach (Monster m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
                    {
                        if (IsBossActor(m) && GameState.SafeHp(m) > 0f && f.Bosses.Contains(m._Define.ID))
                        {
                            // A returning boss resets the calm timer to NaN, so the full 12-second
                            // window starts over once it is gone again.
                            if (!float.IsNaN(f.CalmSince)) { _spentFights[level] = (f.Bosses, f.DownedAt, float.NaN); }
                            return; // one of the fight's own bosses is still up
                        }
                    }
                }
                // The fight's bosses are gone; hold the latch until the level has stayed free of
                // them for a full window, so late victory reports still find it held.
                if (float.IsNaN(f.CalmSince))
                {
                    // The first check with no bosses up only starts the window; release happens on
                    // a later call, at least 12 seconds later.
                    _spentFights[level] = (f.Bosses, f.DownedAt, now);
                    return;
                }
                if (now - f.CalmSince < FightSettleSeconds) { return; }
                _spentFights.Remove(level);
                // All logged keys are cleared together, since refusals are logged per latch and
                // this level's latch is now gone.
                _latchReportedFor.Clear(); // the next fight's win may revive once more
                Log.Info($"[Party life] the fight in level {level} is over; the next one may revive a downed player again");
            }
            catch (Exception ex)
            {
                Log.Debug("[Party life] checking whether the fight ended failed: " + ex.Message);
            }
        }

        public void BossDefeated(BossRewardMsg reward)
        {
            if (!_rt.Session.IsHost)
            {
                return;
            }
            // remembered even while nobody is down: a confirmation can still arrive after the revive it caused
            if (!VictoryPosition(reward.LevelId, out Vector3 pos))
            {
                Log.Info($"[Party life] boss {reward.BossDefineId} in level {reward.LevelId} was defeated, but nobody " +
                         "living was found there to revive the downed players next to");
                return;
            }
            _victories[reward.LevelId] = (reward, pos, Time.realtimeSinceStartup);
            // A reward for a fight already latched is stored for late down reports but never
            // revives again.
            if (_spentFights.ContainsKey(reward.LevelId))
            {
                return; // the fight was already won; the reward is what still needed the host's roll
            }
            RememberSpentFight(reward.LevelId, pos, Time.realtimeSinceStartup);
            RecoverLevel(reward.LevelId, PartyLifeKind.ReviveAfterBoss, pos, reward);
        }

        private void RecoverLevel(int level, PartyLifeKind kind, Vector3 pos, BossRewardMsg reward)
        {
            _down.Clear();
            foreach (var e in _book.Entries)
            {
                if (e.Down && e.LevelId == level) { _down.Add(e); }
            }
            foreach (var e in _down)
            {
                var msg = new PartyLifeMsg
                {
                    Kind = kind,
                    PeerId = e.PeerId,
                    DeathId = e.DeathId,
                    LevelId = level,
                    X = pos.x,
                    Y = pos.y,
                    Z = pos.z,
                    BossInstanceId = reward != null ? reward.InstanceId : 0,
                    BossDefineId = reward != null ? reward.BossDefineId : 0,
                    DropDefineId = reward != null ? reward.DropDefineId : 0
                };
                // Resolve gates the send per peer and death, so two recoveries racing over the
                // same entry send at most one revive.
                if (_book.Resolve(e.PeerId, e.DeathId)) { _rt.Session.SendPartyLife(msg); }
            }
        }

        /// <summary>
        /// A player counts as living only while their state is fresh, in the level, not dead,
        /// hidden or loading, and not down on the ledger.
        /// </summary>
        private bool LivingPosition(byte peer, int level, out Vector3 pos)
        {
            pos = default(Vector3);
            if (peer == _rt.Session.LocalPeerId)
            {
                Player p = GameState.LocalPlayer;
                if (p == null || IsSpectating || GameState.IsLoadingLevel ||
                    GameState.CurrentLevelId != level || GameState.SafeHp(p) <= 0f)
                {
                    return false;
                }
                pos = GameState.SafePosition(p);
                return true;
            }
            Peer remote = _rt.Session.GetPeer(peer);
            PlayerStateMsg s = remote != null ? remote.LastState : null;
            // A remote state older than 5 seconds, or one marked dead, hidden or loading, is not
            // trusted as a living position.
            if (s == null || s.LevelId != level ||
                _rt.Session.Now - remote.LastStateReceivedAt >= 5f ||
                ((s.Flags & (PlayerFlags.Dead | PlayerFlags.Hidden | PlayerFlags.Loading)) != 0) ||
                s.Hp <= 0f || (_book.Get(peer)?.Down ?? false))
            {
                return false;
            }
            pos = new Vector3(s.X, s.Y, s.Z);
            return true;
        }

        private bool AllDown(int level)
        {
            bool found = false;
            if (_rt.GameActive && _rt.LevelId == level)
            {
                found = true;
                if (_rt.Loading ||
                    _book.Get(_rt.Session.LocalPeerId)?.Down != true)
                {
                    return false;
                }
            }
            foreach (var peer in _rt.Session.Peers)
            {
                PlayerStateMsg s = peer.LastState;
                if (s == null)
                {
                    // A peer with no state yet makes the answer false, so the level is never
                    // judged fully down on missing data.
                    return false;
                }
                if (s.LevelId == level)
                {
                    found = true;
                    if (_rt.Session.Now - peer.LastStateReceivedAt >= 5f ||
                        ((s.Flags & PlayerFlags.Loading) != 0) ||
                        _book.Get(peer.Id)?.Down != true)
                    {
                        return false;
                    }
                }
            }
            return found;
        }

        public void CycleTarget()
        {
            // With nobody watched the first watchable teammate is picked; otherwise the one after
            // the current, wrapping back to the first.
            bool next = _watching == byte.MaxValue;
            byte first = byte.MaxValue;
            foreach (RemotePlayer g in _rt.Ghosts.All)
            {
                if (!Watchable(g))
                {
                    continue;
                }
                if (first == byte.MaxValue)
                {
                    first = g.Peer.Id;
                }
                if (next)
                {
                    Watch(g);
                    return;
                }
                if (g.Peer.Id == _watching)
                {
                    next = true;
                }
            }
            if (first != byte.MaxValue)
            {
                Watch(_rt.Ghosts.Get(first));
            }
        }

        private bool Watchable(RemotePlayer g)
        {
            return g != null && g.IsVisible && !g.IsDead && g.PlayerComp != null &&
                   g.LevelId == _deathLevel && LivingPosition(g.Peer.Id, _deathLevel, out _);
        }

        private void KeepBodyWithWatched(float now)
        {
            if (now < _nextBodyFollow)
            {
                return;
            }
            // The body is moved at most twice a second, and only when it has drifted more than 20
            // units from the watched teammate.
            _nextBodyFollow = now + 0.5f;
            RemotePlayer g = _rt.Ghosts.Get(_watching);
            if (!Watchable(g) || _body == null || !Il2CppUtil.Alive(_body) ||
                !LivingPosition(g.Peer.Id, _deathLevel, out Vector3 target))
            {
                return;
            }
            _watchedAt = target;
            _hasWatchedAt = true;
            Vector3 cur = GameState.SafePosition(_body);
            float dx = cur.x - target.x, dy = cur.y - target.y, dz = cur.z - target.z;
            if (dx * dx + dy * dy + dz * dz <= BodyFollowRadius * BodyFollowRadius)
            {
                return;
            }
            try
            {
                // Keeping the dead body near the watched teammate keeps the world around them
                // loaded; the body is hidden so it does not show as a second character.
                _body.SetPosition(target, true, new Il2CppSystem.Nullable<Vector3>(), true);
                HideBody();
                if (!_reportedBodyFollow)
                {
                    _reportedBodyFollow = true;
                    Log.Info("[Party life] your body drifted away from the teammate you are watching; " +
                             "bringing it along so the world around them stays loaded");
                }
            }
            catch (Exception ex)
            {
                Log.Debug("[Party life] moving a spectator's body failed: " + ex.Message);
            }
        }

        private void Watch(RemotePlayer ghost)
        {
            _watching = ghost.Peer.Id;
            Log.Info("[Party life] spectating peer " + _watching);
        }

        private void RestoreCamera()
        {
            try
            {
                if (_body != null && _rt.GameActive && CameraManager.Instance != null)
                {
                    CameraManager.Instance.SetOwner(_body);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("[Party life] camera restore: " + ex.Message);
            }
            _watching = byte.MaxValue;
        }

        private void EndHeldDeathAfterMove(Player current)
        {
            if (current == null || GameState.SafeHp(current) > 0f)
            {
                Report(PartyLifeKind.Alive);
                Log.Info("[Party life] death " + _deathId + " ended by a level change; this player is alive");
                ClearLocal();
                return;
            }
            // The same body still at 0 HP after the level change means the death truly stands, so
            // the native screen takes over.
            if (_body != null && current.Pointer == _body.Pointer)
            {
                Log.Info("[Party life] death " + _deathId + " outlived a level change at 0 HP; native death screen");
                ResumeNativeDeath();
                return;
            }
            // Deferral plus transition can rebuild/swap the old body with a replacement
            // Player before the death screen appears. That replacement may carry a native
            // 0-HP flag; do not treat the original held-death object's Master as the
            // lifetime of every Player object in that level.
            Report(PartyLifeKind.Alive);
            ClearLocal();
            Log.Info("[Party life] death " + _deathId + ": a new body at 0 HP after a level change; " +
                     "letting the game's death run");
            try
            {
                // Re-run the player's own death path rather than letting the custom
                // death-screen creator kill and leak the GameObject underneath itself.
                current.DecreaseHp(1f, ActorDefine.DeadType.Common);
            }
            catch (Exception ex)
            {
                Log.Warn("[Party life] could not restart the death after a level change: " + ex.Message);
            }
        }

        private void ClearLocal()
        {
            ShowBody();
            RestoreCamera();
            _death = null;
            _body = null;
            _pending = null;
        }

        /// <summary>
        /// Stand the held body up to follow a teammate out of the stage: where the watched teammate
        /// last stood, or else at the exit. No-op when this player is not actually lying in the stage.
        /// </summary>
        public bool StandUpToFollow(Vector3 exit)
        {
            if (!IsSpectating || _body == null || !Il2CppUtil.Alive(_body))
            {
                return false;
            }
            Player p = _body;
            Vector3 at = _hasWatchedAt ? _watchedAt : exit;
            Revive(new PartyLifeMsg
            {
                Kind = PartyLifeKind.ReviveAfterVictory,
                PeerId = _rt.Session.LocalPeerId,
                DeathId = _deathId,
                LevelId = _deathLevel,
                X = at.x,
                Y = at.y,
                Z = at.z
            }, _hasWatchedAt ? "a teammate's stage exit (stood up where they last stood)" : "a teammate's stage exit (stood up at the exit)");
            return !IsSpectating && GameState.SafeHp(p) > 0f;
        }

        private void Revive(PartyLifeMsg msg, string why = null)
        {
            // Set first so Enter and DeferringDeathReset ignore the death events fired by Return
            // and Relive below.
            _recovering = true;
            try
            {
                ShowBody();
                RestoreCamera();
                Player p = _body;
                Vector3 at = new Vector3(msg.X, msg.Y, msg.Z);
                Il2CppSystem.Nullable<Vector3> noDirection = new Il2CppSystem.Nullable<Vector3>();
                string before = RoguelikeSnapshot(p);
                p.Return(null);
                p.Relive();
                if (before != null)
                {
                    Log.Info("[Party life] roguelike revive: before " + before + "; after " + RoguelikeSnapshot(p));
                }
                // Health is set to its maximum directly before the heal, and the check below
                // treats a body still at 0 HP as a failed revive.
                p._ActorModel.HP.Value = p.GetHPMax();
                p.BigHeal(true);
                p.SetPosition(at, true, noDirection, true);
                if (GameState.SafeHp(p) <= 0f)
                {
                    throw new InvalidOperationException("Native revive did not restore health");
                }
                if (RespawnPresentationPolicy.ShouldPlay(msg.Kind, _deathId, _branchWake.Active, _branchWake.Token))
                {
                    _branchWake.Play(p, at, _deathId);
                }
                Report(PartyLifeKind.Alive);
                Log.Info("[Party life] revived after " + (why ?? msg.Kind.ToString()) + ", death " + _deathId);
                ClearLocal();
            }
            catch (Exception ex)
            {
                Log.Error("[Party life] revive failed; restoring native respawn", ex);
                // Any failure during revive hands the player to the native death screen instead of
                // leaving them stuck spectating.
                ResumeNativeDeath();
            }
            finally
            {
                _recovering = false;
            }
        }

        /// <summary>
        /// Hide the body being followed while spectating, so the foreground doesn't
        /// show a second copy of the character.
        /// </summary>
        private void HideBody()
        {
            // A non-empty list means the body is already hidden; renderers already off are left
            // out of the list so ShowBody never turns on one it did not hide.
            if (_hiddenBodyRenderers.Count > 0 || _body == null)
            {
                return; // idempotent, like ShowBody
            }
            try
            {
                foreach (Renderer r in Il2CppUtil.Each(
                             _body.transform.GetComponentsInChildren<Renderer>(true)))
                {
                    if (r == null || r.forceRenderingOff)
                    {
                        continue;
                    }
                    r.forceRenderingOff = true;
                    _hiddenBodyRenderers.Add(r);
                }
                if (_hiddenBodyRenderers.Count > 0)
                {
                    ++BodiesHidden;
                }
            }
            catch (Exception ex)
            {
                Log.Debug("[Party life] hiding the followed body failed: " + ex.Message);
            }
        }

        private void ShowBody()
        {
            if (_hiddenBodyRenderers.Count == 0)
            {
                return;
            }
            foreach (Renderer r in _hiddenBodyRenderers)
            {
                try
                {
                    if (Il2CppUtil.Alive(r))
                    {
                        r.forceRenderingOff = false;
                    }
                }
                catch { /* destroyed along with the body */ }
            }
            _hiddenBodyRenderers.Clear();
        }

        private void CancelBranchWake(string why)
        {
            _branchWake.Cancel(why);
        }

        /// <summary>
        /// Game-close cleanup: forgets everything this system keeps per connection.
        /// </summary>
        public void OnGameClose()
        {
            ClearLocal();
            _book.Clear();
            _lastRest.Clear();
            _victories.Clear();
            _spentFights.Clear();
            _latchReportedFor.Clear();
            _lastLivingPosition.Clear();
            _releasedBody = null;
        }

        private void ResumeNativeDeath()
        {
            if (_death == null) { return; }
            PlayerDeadState state = _death;
            // The released body is remembered so the death state re-entering through ShowDeadView
            // is not captured again by Enter.
            _releasedBody = _body;
            ShowBody();
            RestoreCamera();
            // Set before ShowDeadView so Enter ignores any death event the native screen raises,
            // and cleared in finally even if the screen fails.
            _nativeRespawn = true;
            try
            {
                Report(PartyLifeKind.Alive);
                state.ShowDeadView(null);
                Log.Info("[Party life] resumed native death screen");
                ClearLocal();
            }
            catch (Exception ex)
            {
                Log.Error("[Party life] native respawn", ex);
            }
            finally
            {
                _nativeRespawn = false;
            }
        }
    }
}
