using System;
using System.Collections.Generic;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using UnityEngine;
using Logic.BossRush;
using Logic.RoguelikeAbility;
using SenseGame;

namespace AILimitCoop.Game
{
    /// <summary>
    /// One player passing a Boss Rush room, or clearing a Furnace combat room, is announced to the
    /// others, so a teammate whose game has not caught up is not left shut in a room that will not
    /// let him out. A clear that has not happened here a short while after a teammate's is made here
    /// too: the Boss Rush room is passed with its own boss, the Furnace room has its doors opened.
    /// </summary>
    public sealed class RoomClearSync
    {
        /// <summary>
        /// How long a teammate's clear waits before this game catches up on it.
        /// </summary>
        public const float CatchUpDelay = 2f;

        /// <summary>
        /// How long to wait for this game's own reward pickup to appear before opening the doors
        /// without it.
        /// </summary>
        public const float PickupSpawnGrace = 10f;

        private readonly CoopRuntime _rt;

        public int Shared, Received, CaughtUp, Missing, DoublePassBlocked, WaitedForReward;
        public int GuardianPassesHeld, GuardianPassesIgnored;

        private bool _heldLogged;

        /// <summary>
        /// True while this game is mirroring a clear a teammate already made, so the hooks do not
        /// announce it back to the member who already announced it.
        /// </summary>
        public static bool Mirroring { get; private set; }

        private readonly RoomClearLedger _ledger = new RoomClearLedger(CatchUpDelay);
        private readonly List<RoomClearMsg> _due = new List<RoomClearMsg>();
        private readonly Dictionary<string, float> _waitingSince = new Dictionary<string, float>();
        private readonly HashSet<string> _waitLogged = new HashSet<string>();

        public RoomClearSync(CoopRuntime rt)
        {
            _rt = rt;
            rt.Session.OnRoomClear += Receive;
            rt.Session.OnSessionEnded += _ => Clear();
        }

        private bool Enabled => CoopConfig.SyncRoomClears.Value && _rt.Session.IsConnected;

        public void Clear()
        {
            _ledger.Reset();
            _ledger.ResetCounters();
            _waitingSince.Clear();
            _waitLogged.Clear();
            Shared = Received = CaughtUp = Missing = DoublePassBlocked = WaitedForReward = 0;
            GuardianPassesHeld = GuardianPassesIgnored = 0;
            _heldLogged = false;
        }

        /// <summary>
        /// Per-level state is dropped, but the counters are kept; only Clear zeroes them.
        /// </summary>
        public void LevelChanged(int level)
        {
            _ledger.Reset();
            _waitingSince.Clear();
            _waitLogged.Clear();
            _heldLogged = false;
        }

        // ---- Boss Rush --------------------------------------------------------------------------

        /// <summary>
        /// Whether this game's Boss Rush room should be passed by whoever just killed its monster. A
        /// room a teammate has already passed is not passed a second time.
        /// </summary>
        public bool AllowBossRushPass(BossRushRoom room)
        {
            try
            {
                if (room == null)
                    return true;

                // Room 8 is passed on the game that directs the guardian fight; this one waits for that pass.
                int type = RushType(room);
                // The !Mirroring test lets the catch-up pass in CatchUpBossRush through this hold;
                // without it, the pass this game is waiting for would be blocked here too.
                if (type == 8 && !Mirroring && _rt.Guardians != null && _rt.Guardians.StandsDown())
                {
                    GuardianPassesHeld++;
                    // Logged once until the level changes or the session ends, even though the
                    // hold repeats on every attempt.
                    if (!_heldLogged)
                    {
                        _heldLogged = true;
                        Log.Info("[Room clear] Boss Rush room 8 passes on the game that directs the guardians; waiting for its pass");
                    }
                    return false;
                }

                var key = RushKey(room);
                // Keys are per rush type, so each type passes once until BossRushReset forgets it
                // or the level changes.
                if (!_ledger.IsCleared(key))
                    return true;

                DoublePassBlocked++;
                Log.Info($"[Room clear] Boss Rush room {RushType(room)} already passed on this game; not passing it twice");
                return false;
            }
            catch
            {
                // If anything here throws, the game's own pass goes ahead, so a fault never stops
                // a room from being passed.
                return true;
            }
        }

        /// <summary>
        /// This game's Boss Rush room has just been passed, whoever struck the killing blow. Record
        /// that, and tell the other members, so one teammate crossing the exit rift does not strand
        /// the others still standing in a room that will not let them out.
        /// </summary>
        public void BossRushPassed(BossRushRoom room)
        {
            try
            {
                if (room == null)
                    return;
                int boss = RushType(room);
                // Recorded even for a mirrored pass, so a later kill of this room's boss here is
                // refused by AllowBossRushPass instead of passing the room twice.
                _ledger.MarkCleared(RushKey(room));
                bool mirroring = Mirroring;
                Log.Info($"[Room clear] Boss Rush room {boss} passed in level {GameState.CurrentLevelId}" + (mirroring ? " (for a teammate)" : ""));

                if (mirroring || !Enabled)
                    return;
                _rt.Session.SendRoomClear(new RoomClearMsg
                {
                    LevelId = GameState.CurrentLevelId,
                    Kind = RoomClearKind.BossRushRoom,
                    RushBoss = boss,
                });
                Shared++;
            }
            catch (Exception ex)
            {
                Log.Warn("[Room clear] sharing a Boss Rush pass failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A Boss Rush room has been re-armed, so its next pass is a new one.
        /// </summary>
        public void BossRushReset(BossRushRoom room)
        {
            try
            {
                if (room == null)
                    return;
                _ledger.Forget(RushKey(room));
            }
            catch { }
        }

        private static int RushType(BossRushRoom room) => (int)room.RushBossType;

        private static string RushKey(BossRushRoom room) => "rush:" + RushType(room);

        // ---- Furnace -----------------------------------------------------------------------------

        /// <summary>
        /// This game's Furnace room has just opened its doors; that is the room cleared.
        /// </summary>
        public void RogueDoorsOpened(MonsterPresetGroup_Rogue group)
        {
            try
            {
                var path = PathOf(group);
                if (path == null)
                    return;
                _ledger.MarkCleared("rogue:" + path);
                // A clear made here ends any wait on this room's reward.
                _waitingSince.Remove("rogue:" + path);

                if (Mirroring || !Enabled)
                    return;
                _rt.Session.SendRoomClear(new RoomClearMsg
                {
                    LevelId = GameState.CurrentLevelId,
                    Kind = RoomClearKind.RogueRoom,
                    Path = path,
                });
                Shared++;
            }
            catch (Exception ex)
            {
                Log.Warn("[Room clear] sharing a Furnace room clear failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The room's path, from the level root.
        /// </summary>
        private static string? PathOf(MonsterPresetGroup_Rogue group)
        {
            if (group == null)
                return null;
            var root = GameState.CurrentLevelRoot;
            if (root == null)
                return null;
            var path = MonsterFxSync.PathUnder(((CustomMonoBehaviour)group).transform, ((CustomMonoBehaviour)root).transform);
            // An empty path or one over 200 characters yields null, and such a room is neither
            // recorded nor shared.
            return !string.IsNullOrEmpty(path) && path.Length <= 200 ? path : null;
        }

        // ---- receiving ---------------------------------------------------------------------------

        private void Receive(RoomClearMsg msg)
        {
            try
            {
                if (msg == null || !msg.IsValid || !Enabled)
                    return;
                // Clears for another level, or ones arriving while loading or outside play, are
                // dropped, not held for later.
                if (msg.LevelId != GameState.CurrentLevelId || GameState.IsLoadingLevel || !_rt.GameActive)
                    return;
                Received++;
                // Due times are stamped on the realtime clock, so the now given to Tick must come
                // from the same clock.
                _ledger.Offer(msg, Time.realtimeSinceStartup);
            }
            catch (Exception ex)
            {
                Log.Warn("[Room clear] receiving a room clear failed: " + ex.Message);
            }
        }

        public void Tick(float now)
        {
            if (_ledger.PendingCount == 0)
                return;

            // The same list is refilled on every tick.
            _due.Clear();
            _ledger.TakeDue(now, _due);

            foreach (var msg in _due)
            {
                // A message that comes due after the level has changed is discarded; TakeDue has
                // already removed it from the ledger.
                if (msg.LevelId != GameState.CurrentLevelId || GameState.IsLoadingLevel)
                    continue;
                try
                {
                    if (msg.Kind == RoomClearKind.BossRushRoom)
                        CatchUpBossRush(msg.RushBoss);
                    else
                        CatchUpRogue(msg, now);
                }
                catch (Exception ex)
                {
                    Log.Warn($"[Room clear] catching up on {msg.Key} failed: {ex.Message}");
                }
            }
        }

        private void CatchUpBossRush(int type)
        {
            BossRushRoom? room = null;
            // The true argument includes inactive objects, so a room that is not currently active
            // is still found.
            foreach (var obj in Il2CppUtil.Each<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<BossRushRoom>(), true)))
            {
                var r = obj?.TryCast<BossRushRoom>();
                if (r != null && RushType(r) == type)
                {
                    room = r;
                    break;
                }
            }

            if (room == null)
            {
                Missing++;
                Log.Warn($"[Room clear] a teammate passed Boss Rush room {type}, but this game has no such room");
                return;
            }

            Monster? boss = null;
            foreach (var node in Il2CppUtil.Each<MonsterNode>(room.BossList))
            {
                if (node == null)
                    continue;
                // The first boss in the room's list that is still alive is used to pass the room.
                var actor = ActorManager.Instance?.GetActorBySettingID(node.InstanceID);
                if (Il2CppUtil.Alive(actor))
                {
                    boss = actor;
                    break;
                }
            }

            if (boss == null)
            {
                Missing++;
                Log.Warn($"[Room clear] a teammate passed Boss Rush room {type}, but this game's copy lists no boss to pass it with");
                return;
            }

            // While this game directs a guardian fight that still has guardians standing, the room is
            // passed here when they fall rather than on a teammate's word.
            if (type == 8 && _rt.Guardians != null && !_rt.Guardians.StandsDown())
            {
                // With no guardians left standing, the teammate's pass is mirrored as usual.
                var standing = GuardianFightSync.StandingGuardians();
                if (standing > 0)
                {
                    GuardianPassesIgnored++;
                    Log.Info($"[Room clear] a teammate passed Boss Rush room 8, but {standing} guardian(s) still stand in the fight " +
                        "this game directs; it passes when they fall");
                    return;
                }
            }

            Log.Info($"[Room clear] a teammate passed Boss Rush room {type} {CatchUpDelay:0}s ago and this game has not; " +
                "passing it here so the exit rift opens");
            // Set around the pass so the BossRushPassed hook treats it as a teammate's clear and
            // does not send it back. The finally block resets it even if the game throws, since a
            // flag left set would silence every later clear.
            Mirroring = true;
            try
            {
                room.PassThisBoss(boss);
            }
            finally
            {
                Mirroring = false;
            }
            CaughtUp++;
        }

        private void CatchUpRogue(RoomClearMsg msg, float now)
        {
            var path = msg.Path;
            var root = GameState.CurrentLevelRoot;
            MonsterPresetGroup_Rogue? group = null;
            if (root != null)
            {
                foreach (var obj in Il2CppUtil.Each<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<MonsterPresetGroup_Rogue>(), true)))
                {
                    var g = obj?.TryCast<MonsterPresetGroup_Rogue>();
                    // Matches only when this game's room sits at the same path under the level
                    // root as the sender's.
                    if (g != null && MonsterFxSync.PathUnder(((CustomMonoBehaviour)g).transform, ((CustomMonoBehaviour)root).transform) == path)
                    {
                        group = g;
                        break;
                    }
                }
            }

            if (group == null)
            {
                Missing++;
                Log.Warn($"[Room clear] a teammate cleared Furnace room '{path}', but this game has no such room (the two runs' layouts may have forked)");
                return;
            }

            // These defaults stay in place if reading the group fails; -1 then shows in the log
            // line.
            int monsterCount = -1;
            int eliteDead = int.MinValue;
            try
            {
                monsterCount = group.MonsterCount;
                eliteDead = group.EliteMonsterNodesDeadCount;
            }
            catch { }

            // Both counts must have been read: int.MinValue marks a failed read and keeps this
            // false. For example, MonsterCount 6 with 6 elite nodes dead reads as done, and 6 with
            // 4 dead does not.
            bool counterDone = eliteDead != int.MinValue && monsterCount <= eliteDead;
            bool rewardWaiting = OwnRewardWaiting(group);
            // The grace period runs from the first time this room came due here, not from when the
            // message arrived. The entry is dropped once the doors open, here or on this game's
            // own clear.
            if (!_waitingSince.TryGetValue(msg.Key, out var since))
                _waitingSince[msg.Key] = since = now;

            // Re-offering the message with the current time puts it back in the ledger, so the
            // room is checked again on a later tick rather than opened now.
            if (RoomClearLedger.WaitForOwnReward(rewardWaiting, counterDone, now - since, PickupSpawnGrace))
            {
                WaitedForReward++;
                // Add returns false after the first time, so each room logs its wait once.
                if (_waitLogged.Add(msg.Key))
                    Log.Info($"[Room clear] a teammate cleared Furnace room '{path}'; this game's own reward for it is " +
                        (rewardWaiting ? "waiting to be picked up" : "still appearing") + ", and taking it opens the way on here");
                _ledger.Offer(msg, now);
                return;
            }

            _waitingSince.Remove(msg.Key);
            Log.Info($"[Room clear] a teammate cleared Furnace room '{path}' {CatchUpDelay:0}s ago and this game has not " +
                $"(its own counter reads {monsterCount}); opening the doors here so this player is not shut in");
            Mirroring = true;
            try
            {
                group.OpenDoors();
            }
            finally
            {
                Mirroring = false;
            }
            CaughtUp++;
        }

        /// <summary>
        /// Whether an active reward pickup belonging to this room is lying in this game.
        /// </summary>
        private static bool OwnRewardWaiting(MonsterPresetGroup_Rogue group)
        {
            try
            {
                var roomObject = ((CustomMonoBehaviour)group).gameObject;
                if (roomObject == null)
                    return false;
                // Only active pickups are listed, and each one is checked again with
                // activeInHierarchy below.
                foreach (var obj in Il2CppUtil.Each<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<RoguelikeDropItemKick>(), false)))
                {
                    var pickup = obj?.TryCast<RoguelikeDropItemKick>();
                    if (pickup == null || !((CustomMonoBehaviour)pickup).gameObject.activeInHierarchy)
                        continue;
                    var pickupRoot = pickup.MyRoot;
                    // Compared by native pointer, because two interop wrappers can stand for the
                    // same game object.
                    if (pickupRoot != null && pickupRoot.Pointer == roomObject.Pointer)
                        return true;
                }
            }
            catch (Exception ex)
            {
                Log.Debug("[Room clear] looking for this game's reward pickup failed: " + ex.Message);
            }
            return false;
        }

        public string Describe()
        {
            return $"roomClear(shared={Shared} received={Received} caughtUp={CaughtUp} alreadyClear={_ledger.AlreadyClear} " +
                $"missing={Missing} doublePassBlocked={DoublePassBlocked} waitedForReward={WaitedForReward} pending={_ledger.PendingCount}) " +
                WorldPickupGuard.Describe();
        }
    }
}
