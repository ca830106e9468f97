/*
 * Wakes bosses this host owns while the host is spectating and a living teammate is engaging them.
 * Tick makes a throttled pass over the level's monsters. A boss not yet started has its behaviour
 * tree enabled once, and a started boss that has left combat is turned back onto a nearby
 * teammate. ReleaseForTeammate receives a boss's sleep task, checks the same conditions, wakes and
 * aggroes the boss and records where it woke. Those recorded positions also let a boss standing
 * near an already started fight count as engaged.
 */
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime.InteropTypes;
using SenseGame;
using UnityEngine;

namespace AILimitCoop.Game
{
    /// While the host is down and spectating, wakes a boss this host owns once a
    /// living teammate is fighting it, and turns the boss onto that teammate.
    public sealed class BossWakeAssist
    {
        /// <summary>
        /// Interval is the number of seconds between passes and StateAge is the oldest a teammate's
        /// last state may be. SquadRadius and SquadHeight bound BesideFight horizontally and
        /// vertically, and EngagedMargin widens the awake circle for teammates who are already
        /// fighting.
        /// </summary>
        private const float Interval = 0.25f, StateAge = 5f, SquadRadius = 60f,
            SquadHeight = 20f, EngagedMargin = 24f;

        /// <summary>
        /// Static and recomputed on every Tick call, so ReleaseForTeammate sees the result of the
        /// last pass; Clear resets it to false.
        /// </summary>
        public static bool Armed;

        private readonly CoopRuntime _rt;
        /// <summary>
        /// Bosses started by ReleaseForTeammate, keyed by instance id, each with its wake position;
        /// a key here moves that boss into the keep-aggro branch of Tick.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, Vector3> _woken =
            new System.Collections.Generic.Dictionary<int, Vector3>();
        /// <summary>
        /// Ids whose tree has been tried once, whether or not enabling it succeeded, so no boss is
        /// tried twice.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _opened =
            new System.Collections.Generic.HashSet<int>();
        private float _next;
        public int Woken;

        public BossWakeAssist(CoopRuntime rt)
        {
            _rt = rt;
            rt.Session.OnSessionEnded += _ => Clear();
        }

        /// <summary>
        /// Runs when the session ends, so the next session starts with no woken bosses and its
        /// first pass runs at once.
        /// </summary>
        public void Clear() { _woken.Clear(); _opened.Clear(); _next = 0f; Armed = false; }

        /// A living teammate standing beside a fight this host has started too.
        private RemotePlayer TeammateAtNearbyFight(int id, Vector3 pos)
        {
            // Checks each other started fight that lies within BesideFight of this boss, and
            // returns the first living teammate standing beside that fight's wake position, not
            // beside this boss.
            foreach (var pair in _woken)
            {
                if (pair.Key == id) continue;
                if (!BesideFight(pos, pair.Value)) continue;
                foreach (var ghost in LivingTeammates())
                    if (BesideFight(pair.Value, ghost.Position)) return ghost;
            }
            return null;
        }

        private static bool BesideFight(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            // Horizontal distance is compared squared, against 3600. Example: dx 30 and dz 50 give
            // 900 + 2500 = 3400, which is inside; a vertical gap of exactly 20 is outside.
            return dx * dx + dz * dz <= SquadRadius * SquadRadius
                   && dy < SquadHeight && dy > -SquadHeight;
        }

        private static bool IsBoss(Monster m)
        {
            return Il2CppUtil.Alive(m) && m._Define != null &&
                   (m._Define.MyActorType == GameDef.ActorType.BossNormal ||
                    m._Define.MyActorType == GameDef.ActorType.BossTown);
        }

        public void Tick(float now)
        {
            // All of these must hold: the option is on, this client is the connected host in an
            // active, loaded game, and the local player is spectating.
            Armed = CoopConfig.AssistBossWake.Value && _rt.Session.IsHost &&
                    _rt.Session.IsConnected && _rt.GameActive && !GameState.IsLoadingLevel &&
                    _rt.Life.IsSpectating;
            if (!Armed || now < _next) return;
            _next = now + Interval;
            // Example: a pass at 10.0 sets the next pass to 10.25. The throttle is advanced before
            // this check, so when there is no level the next try still waits a full interval.
            if (GameState.CurrentLevelId <= 0) return;

            try
            {
                var monsters = GameState.CollectMonsters(GameState.CurrentLevelRoot);
                foreach (var m in monsters)
                {
                    if (!IsBoss(m) || GameState.SafeHp(m) <= 0f) continue;
                    int id = GameState.MonsterInstanceId(m);
                    if (id < 0 || !_rt.Authority.IsMine(id)) continue;

                    if (!_woken.ContainsKey(id))
                        OpenTreeIfNeeded(m, id);
                    else
                    {
                        // A woken boss that has dropped out of combat is turned back
                        // onto a teammate inside its awake circle.
                        bool fighting;
                        // A throw from the combat query skips only this boss, while a throw
                        // anywhere else ends the whole pass in the outer catch.
                        try { fighting = m.IsInCombat(); }
                        catch { continue; }
                        if (fighting) continue;

                        var teammate = TeammateInside(m, EngagedMargin);
                        if (teammate != null) HitRelay.AggroOnto(m, teammate);
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.Warn("[Encounter] keeping a boss pointed at a teammate failed: " + e.Message);
            }
        }

        private void OpenTreeIfNeeded(Monster m, int id)
        {
            // The id is marked before the attempt, so a boss whose tree is already running, or
            // fails to enable, is not tried again until Clear.
            if (_opened.Contains(id) || FightingTeammate(m, id, out _) == null) return;
            _opened.Add(id);
            try
            {
                if (TreeRunning(m)) return;
                m.EnableBehaviorTree();
                Log.Info($"[Encounter] the host is down; opened the behaviour tree of the boss its teammate is fighting (actor {id})");
            }
            catch (System.Exception e)
            {
                Log.Warn("[Encounter] opening a boss's behaviour tree failed: " + e.Message);
            }
        }

        /// Whether the behaviour manager is already running this monster's tree.
        internal static bool TreeRunning(Monster m)
        {
            try
            {
                var tree = m.GetBehaviourTree();
                var manager = BehaviorDesigner.Runtime.BehaviorManager.instance;
                if (tree == null || manager == null) return false;
                foreach (var running in manager.BehaviorTrees)
                    if (running?.behavior != null && running.behavior.Pointer == tree.Pointer) return true;
                return false;
            }
            catch
            {
                // An exception counts as running, so OpenTreeIfNeeded leaves the tree untouched.
                return true;
            }
        }

        /// <summary>
        /// Runs three tests in order and sets why for the first that succeeds: a teammate within
        /// the awake circle widened by 8; for a damaged boss, one within EngagedMargin; otherwise a
        /// teammate beside another started fight.
        /// </summary>
        private RemotePlayer FightingTeammate(Monster m, int id, out string why)
        {
            why = "a living teammate is standing in front of";
            var inFront = TeammateInside(m, 8f);
            if (inFront != null) return inFront;

            if (GameState.SafeHp(m) < GameState.SafeHpMax(m))
            {
                var engaged = TeammateInside(m, EngagedMargin);
                if (engaged != null)
                {
                    why = "a teammate is already fighting";
                    return engaged;
                }
            }

            var nearby = TeammateAtNearbyFight(id, GameState.SafePosition(m));
            if (nearby != null)
            {
                why = "standing with one already fighting a teammate";
                return nearby;
            }
            return null;
        }

        public bool ReleaseForTeammate(BehaviorDesigner.Runtime.Tasks.AISleep task)
        {
            if (!Armed || task == null) return false;

            Monster m;
            // The owner is read from the task's shared variable, and if the cast or the read fails
            // the task is declined.
            try { m = ((BehaviorDesigner.Runtime.SharedVariable<Monster>)task.OwnerActor)?.Value; }
            catch { return false; }
            if (!IsBoss(m) || GameState.SafeHp(m) <= 0f) return false;

            int id = GameState.MonsterInstanceId(m);
            if (id < 0 || !_rt.Authority.IsMine(id)) return false;

            var teammate = FightingTeammate(m, id, out string why);
            if (teammate == null) return false;

            try
            {
                // The task is marked active and the boss leaves sleep before aggro is handed over,
                // and a failed handover still counts as a start.
                task.BossActorActive();
                m.Sleep(false);
                bool handed = HitRelay.AggroOnto(m, teammate);
                // Only the first start records the wake position and adds to Woken; later calls
                // keep the original position.
                if (!_woken.ContainsKey(id))
                {
                    _woken[id] = GameState.SafePosition(m);
                    Woken++;
                    Log.Info($"[Encounter] the host is down; started the boss {why} " +
                             $"(actor {id}, target {(handed ? "handed over" : "not handed over")})");
                }
                return true;
            }
            catch (System.Exception e)
            {
                Log.Warn("[Encounter] starting a boss for a teammate failed: " + e.Message);
                return false;
            }
        }

        private RemotePlayer TeammateInside(Monster m, float margin)
        {
            foreach (var ghost in LivingTeammates())
                if (BossEncounterSync.InsideAwakeCircle(m, ghost.Position, margin)) return ghost;
            return null;
        }

        private System.Collections.Generic.IEnumerable<RemotePlayer> LivingTeammates()
        {
            int level = _rt.LevelId;
            foreach (var ghost in _rt.Ghosts.All)
            {
                // A teammate counts only if visible, alive with hp above 0, backed by a player
                // component, on the host's level and heard from within the last 5 seconds.
                if (!ghost.IsVisible || ghost.IsDead || ghost.Hp <= 0f || ghost.PlayerComp == null ||
                    ghost.LevelId != level ||
                    _rt.Session.Now - ghost.Peer.LastStateReceivedAt >= StateAge) continue;
                yield return ghost;
            }
        }

        public string Describe() => $"wakeAssist(woken={Woken} opened={_opened.Count} armed={Armed})";
    }
}
