using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Patches;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using Logic.BossRush;
using SenseGame;
using UnityEngine;

namespace AILimitCoop.Game
{
    /// <summary>
    /// Shares the opening of a Furnace room and the passing of a Boss Rush boss with the rest of the party, and replays a
    /// teammate's clear on this game when this game has not done it itself.
    /// <para>
    /// A clear received from a teammate is held for a short delay before it is applied. A Boss Rush room is then passed
    /// through the game's own pass, and a Furnace room has its doors opened. A Furnace room whose own reward is still
    /// waiting to be picked up here is left alone for a while, because taking that reward opens the way on this game.
    /// </para>
    /// </summary>
    public sealed class RoomClearSync
    {
        public const float CatchUpDelay = 2f;
        public const float PickupSpawnGrace = 10f;

        /// <summary>True while one of these clears is being replayed, so the hooks do not re-share what is being told.</summary>
        public static bool Mirroring { get; private set; }

        private readonly CoopRuntime _rt;
        private readonly RoomClearLedger _ledger = new RoomClearLedger(CatchUpDelay);
        private readonly List<RoomClearMsg> _due = new List<RoomClearMsg>();
        private readonly Dictionary<string, float> _waitingSince = new Dictionary<string, float>();
        private readonly HashSet<string> _waitLogged = new HashSet<string>();

        public int Shared, Received, CaughtUp, Missing, DoublePassBlocked, WaitedForReward;

        public RoomClearSync(CoopRuntime rt)
        {
            _rt = rt;
            rt.Session.OnRoomClear += Receive;
            // Ending the session wipes the ledger, the wait clocks and the counters, so a new
            // session starts from zero.
            rt.Session.OnSessionEnded += _ => Clear();
        }

        private bool Enabled => CoopConfig.SyncRoomClears.Value && _rt.Session.IsConnected;

        public void Clear()
        {
            // a visit never carries into the next session, so neither do the clears or the pending replays
            _ledger.Reset();
            _ledger.ResetCounters();
            _waitingSince.Clear();
            _waitLogged.Clear();
            Shared = Received = CaughtUp = Missing = DoublePassBlocked = WaitedForReward = 0;
        }

        public void LevelChanged(int level)
        {
            _ledger.Reset();     // rooms are per level, so nothing recorded on the old one means anything here
            _waitingSince.Clear();
            _waitLogged.Clear();
        }

        // ------------------------------- Boss Rush

        /// <summary>
        /// False when this room has already been passed on this game, so it is not passed a second time.
        /// </summary>
        public bool AllowBossRushPass(BossRushRoom room)
        {
            // Any failure lets the pass through, so a fault here can never block the player's own
            // progress.
            try
            {
                if (room == null) return true;
                string key = RushKey(room);
                // Only a room already recorded on this game is refused; an unknown room always
                // passes.
                if (!_ledger.IsCleared(key)) return true;
                DoublePassBlocked++;
                Log.Info($"[Room clear] Boss Rush room {RushType(room)} already passed on this game; not passing it twice");
                return false;
            }
            catch { return true; }
        }

        public void BossRushPassed(BossRushRoom room)
        {
            try
            {
                if (room == null) return;
                int type = RushType(room);
                _ledger.MarkCleared(RushKey(room));
                bool mirroring = Mirroring;
                Log.Info($"[Room clear] Boss Rush room {type} passed in level {GameState.CurrentLevelId}"
                         + (mirroring ? " (for a teammate)" : ""));
                // A replayed pass and a disabled or disconnected session both stop here, after the
                // ledger is marked, so a double pass is still blocked locally.
                if (mirroring || !Enabled) return;
                _rt.Session.SendRoomClear(new RoomClearMsg
                {
                    LevelId = GameState.CurrentLevelId,
                    Kind = RoomClearKind.BossRushRoom,
                    RushBoss = type,
                });
                Shared++;
            }
            catch (Exception ex) { Log.Warn("[Room clear] sharing a Boss Rush pass failed: " + ex.Message); }
        }

        public void BossRushReset(BossRushRoom room)
        {
            try
            {
                if (room == null) return;
                // A reset room is forgotten so it can be passed again and is not blocked as a
                // double pass.
                _ledger.Forget(RushKey(room));
            }
            catch { }
        }

        private static int RushType(BossRushRoom room) => (int)room.RushBossType;

        /// <summary>Prefixed because Furnace keys and Boss Rush keys share one ledger.</summary>
        private static string RushKey(BossRushRoom room) => "rush:" + RushType(room);

        // ------------------------------- Furnace

        public void RogueDoorsOpened(MonsterPresetGroup_Rogue group)
        {
            try
            {
                string path = PathOf(group);
                if (path == null) return;
                _ledger.MarkCleared("rogue:" + path);
                // Once the doors are open, any pending wait for this room's reward is over.
                _waitingSince.Remove("rogue:" + path);
                if (Mirroring || !Enabled) return;
                _rt.Session.SendRoomClear(new RoomClearMsg
                {
                    LevelId = GameState.CurrentLevelId,
                    Kind = RoomClearKind.RogueRoom,
                    Path = path,
                });
                Shared++;
            }
            catch (Exception ex) { Log.Warn("[Room clear] sharing a Furnace room clear failed: " + ex.Message); }
        }

        // the room's place under the level root, not its name, so the same room is recognised on each game
        private static string PathOf(MonsterPresetGroup_Rogue group)
        {
            if (group == null) return null;
            var root = GameState.CurrentLevelRoot;
            if (root == null) return null;
            string p = MonsterFxSync.PathUnder(group.transform, root.transform);
            // Paths that are empty or longer than 200 characters are treated as unusable and
            // nothing is shared for that room.
            return !string.IsNullOrEmpty(p) && p.Length <= 200 ? p : null;
        }

        // ------------------------------- applying the other player's

        private void Receive(RoomClearMsg msg)
        {
            try
            {
                if (msg == null || !msg.IsValid || !Enabled) return;
                // Clears for another level, or arriving during a load or outside active play, are
                // dropped rather than queued, since a level change resets the ledger anyway.
                if (msg.LevelId != GameState.CurrentLevelId || GameState.IsLoadingLevel || !_rt.GameActive) return;
                Received++;
                // The ledger holds the clear until the catch-up delay passes, which gives this
                // game time to clear the room on its own first.
                _ledger.Offer(msg, Time.realtimeSinceStartup);
            }
            catch (Exception ex) { Log.Warn("[Room clear] receiving a room clear failed: " + ex.Message); }
        }

        /// <summary>Runs from the coop tick. Most frames find nothing due.</summary>
        public void Tick(float now)
        {
            // Cheap early exit, since the tick runs every frame and scanning for due clears is
            // rarely needed.
            if (_ledger.PendingCount == 0) return;
            _due.Clear();
            _ledger.TakeDue(now, _due);
            foreach (var msg in _due)
            {
                // The level may have changed or begun loading during the delay, so a clear for
                // another level is dropped here rather than applied to the wrong rooms.
                if (msg.LevelId != GameState.CurrentLevelId || GameState.IsLoadingLevel) continue;
                try
                {
                    if (msg.Kind == RoomClearKind.BossRushRoom) CatchUpBossRush(msg.RushBoss);
                    else CatchUpRogue(msg, now);
                }
                catch (Exception ex) { Log.Warn("[Room clear] catching up on " + msg.Key + " failed: " + ex.Message); }
            }
        }

        private void CatchUpBossRush(int type)
        {
            BossRushRoom room = null;
            foreach (var obj in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<BossRushRoom>(), true)))
            {
                var r = obj?.TryCast<BossRushRoom>();
                if (r != null && RushType(r) == type) { room = r; break; }
            }
            if (room == null)
            {
                Missing++;
                Log.Warn($"[Room clear] a teammate passed Boss Rush room {type}, but this game has no such room");
                return;
            }

            // the room is passed with one of its living bosses, through the game's own pass
            Monster boss = null;
            // Only a living boss is picked, because the game's pass is driven with a boss actor; a
            // room whose bosses are all gone cannot be passed this way and counts as missing.
            foreach (var node in Il2CppUtil.Each(room.BossList))
            {
                if (node == null) continue;
                var actor = ActorManager.Instance?.GetActorBySettingID(node.InstanceID);
                if (Il2CppUtil.Alive(actor)) { boss = actor; break; }
            }
            if (boss == null)
            {
                Missing++;
                Log.Warn($"[Room clear] a teammate passed Boss Rush room {type}, but this game's copy lists no boss to pass it with");
                return;
            }
            bool own = false;
            // The game's own pass check is only read for the log line; a throw there must not stop
            // the catch-up.
            try { own = room.CheckPassThisBoss(); } catch { }
            Log.Info($"[Room clear] a teammate passed Boss Rush room {type} {CatchUpDelay:0}s ago and this game has not "
                     + $"(its own pass check reads {own}); passing it here so the exit rift opens");
            // Mirroring stays set across the game's own pass, so BossRushPassed records the room
            // but does not send it back to the party; the finally clears it even if the pass
            // throws.
            Mirroring = true;
            try { room.PassThisBoss(boss); }
            finally { Mirroring = false; }
            CaughtUp++;
        }

        private void CatchUpRogue(RoomClearMsg msg, float now)
        {
            string path = msg.Path;
            LevelRoot root = GameState.CurrentLevelRoot;
            MonsterPresetGroup_Rogue group = null;
            if (root != null)
            {
                foreach (var obj in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(
                             Il2CppType.Of<MonsterPresetGroup_Rogue>(), true)))
                {
                    var g = obj?.TryCast<MonsterPresetGroup_Rogue>();
                    if (g == null) continue;
                    // The match is by path under the level root, the same key the sender built, so
                    // a room with a changed layout is not found.
                    if (MonsterFxSync.PathUnder(g.transform, root.transform) == path) { group = g; break; }
                }
            }
            if (group == null)
            {
                Missing++;
                Log.Warn("[Room clear] a teammate cleared Furnace room '" + path
                         + "', but this game has no such room (the two runs' layouts may have forked)");
                return;
            }

            // the room counts as open here when its death counter has been read and has reached its monster count
            int count = -1, deaths = int.MinValue;
            try { count = group.MonsterCount; deaths = group.EliteMonsterNodesDeadCount; } catch { }
            // Open means the death counter was read and the monster count does not exceed it; if
            // either read throws, deaths stays at int.MinValue and the room is never treated as
            // open. With count 4 and deaths 4 it is open, with count 5 and deaths 4 it is not.
            bool visiblyOpen = deaths != int.MinValue && !(count > deaths);

            // while this game's own reward for the room is still there to take, taking it opens the way on here
            bool rewardWaiting = OwnRewardWaiting(group);

            // the clock starts the first time the room is looked at here
            if (!_waitingSince.TryGetValue(msg.Key, out float waitingSince)) _waitingSince[msg.Key] = waitingSince = now;
            // Whether to hold off is left to the ledger, given how long this room has been waited
            // on against PickupSpawnGrace; a reward that is still appearing can also cause a wait,
            // so a missing pickup object does not mean an immediate open.
            if (RoomClearLedger.WaitForOwnReward(rewardWaiting, visiblyOpen,
                    now - waitingSince, PickupSpawnGrace))
            {
                WaitedForReward++;
                // The wait is logged once per room key, not on every retry; LevelChanged and Clear
                // empty this set along with the wait clocks.
                if (_waitLogged.Add(msg.Key))
                    Log.Info("[Room clear] a teammate cleared Furnace room '" + path + "'; this game's own reward for it is "
                             + (rewardWaiting ? "waiting to be picked up" : "still appearing")
                             + ", and taking it opens the way on here");
                // The message goes back into the ledger with now as its time, so it comes due
                // again only after the catch-up delay, about every 2 seconds while the wait lasts.
                _ledger.Offer(msg, now);      // ask again later
                return;
            }
            // Dropping the clock means a later clear of the same room starts a new grace period
            // instead of inheriting an expired one.
            _waitingSince.Remove(msg.Key);
            Log.Info($"[Room clear] a teammate cleared Furnace room '{path}' {CatchUpDelay:0}s ago and this game has not "
                     + $"(its own counter reads {count}); opening the doors here so this player is not shut in");
            // The door opening fires RogueDoorsOpened, which marks the room cleared and ends its
            // wait, but must not re-share a clear that came from a teammate.
            Mirroring = true;
            try { group.OpenDoors(); }
            finally { Mirroring = false; }
            CaughtUp++;
        }

        // is an active reward pickup on this game rooted at this room's object?
        private static bool OwnRewardWaiting(MonsterPresetGroup_Rogue group)
        {
            try
            {
                var groupObj = group.gameObject;
                if (groupObj == null) return false;
                foreach (var obj in Il2CppUtil.Each(UnityEngine.Object.FindObjectsOfType(
                             Il2CppType.Of<Logic.RoguelikeAbility.RoguelikeDropItemKick>(), false)))
                {
                    var kick = obj?.TryCast<Logic.RoguelikeAbility.RoguelikeDropItemKick>();
                    if (kick == null || !kick.gameObject.activeInHierarchy) continue;
                    var root = kick.MyRoot;
                    // Pointers are compared because two Il2Cpp wrappers for the same native object
                    // are separate managed objects.
                    if (root != null && root.Pointer == groupObj.Pointer) return true;
                }
            }
            catch (Exception ex) { Log.Debug("[Room clear] looking for this game's reward pickup failed: " + ex.Message); }
            return false;
        }

        public string Describe()
            => $"roomClear(shared={Shared} received={Received} caughtUp={CaughtUp} alreadyClear={_ledger.AlreadyClear} "
               + $"missing={Missing} doublePassBlocked={DoublePassBlocked} waitedForReward={WaitedForReward} pending={_ledger.PendingCount}) "
               + WorldPickupGuard.Describe();
    }
}
