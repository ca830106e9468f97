using System;
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game
{
    public sealed partial class PartyLife
    {
        /// <summary>
        /// Ten times a second. The host remembers where living players stand, releases spent fight
        /// latches and gives up a level whose whole party has stayed down; a held death follows its
        /// level, takes the host's answer, reports again and keeps watching a teammate.
        /// </summary>
        public void Tick(float now)
        {
            if (now < _nextTick)
            {
                return;
            }
            _nextTick = now + 0.1f;
            if (!_rt.Session.IsConnected)
            {
                return;
            }
            if (_rt.Session.IsHost)
            {
                HostTick(now);
            }
            if (IsSpectating)
            {
                SpectateTick(now);
            }
        }

        private void HostTick(float now)
        {
            // Where someone living stood last in each level: a win between two fights of a run
            // still has a place to revive the downed players next to.
            int here = GameState.CurrentLevelId;
            if (here > 0 && LivingPosition(_rt.Session.LocalPeerId, here, out Vector3 pos))
            {
                _lastLivingPosition[here] = pos;
            }
            foreach (var peer in _rt.Session.Peers)
            {
                PlayerStateMsg s = peer.LastState;
                if (s != null && s.LevelId > 0 && LivingPosition(peer.Id, s.LevelId, out pos))
                {
                    _lastLivingPosition[s.LevelId] = pos;
                }
            }
            ReleaseFightLatch();

            // Everybody in a level down for a stable 3 seconds: nobody is left to win a revive, so
            // each downed player gets the game's own death screen.
            _levels.Clear();
            foreach (var e in _book.Entries)
            {
                if (e.Down) { _levels.Add(e.LevelId); }
            }
            foreach (int level in _levels)
            {
                if (!_book.WipeReady(level, AllDown(level), now))
                {
                    continue;
                }
                Log.Info("[Party life] everybody in level " + level + " is down; handing each death to the game");
                RecoverLevel(level, PartyLifeKind.Vanish, Vector3.zero, null);
            }
        }

        private void SpectateTick(float now)
        {
            if (_rt.Session.Peers.Count == 0)
            {
                Log.Info("[Party life] no teammate is left to revive death " + _deathId + "; native death screen");
                ResumeNativeDeath();
                return;
            }
            if (GameState.IsLoadingLevel)
            {
                return;
            }
            int level = GameState.CurrentLevelId;
            if (level > 0 && level != _deathLevel)
            {
                EndHeldDeathAfterMove(GameState.LocalPlayer);
                return;
            }
            if (_pending != null)
            {
                PartyLifeMsg answer = _pending;
                _pending = null;
                Log.Info("[Party life] the host answered death " + _deathId + " with " + answer.Kind +
                         " after " + (now - _pendingAt).ToString("0.0") + " s");
                if (answer.Kind == PartyLifeKind.Vanish)
                {
                    ResumeNativeDeath();
                }
                else
                {
                    Revive(answer);
                }
                return;
            }
            // The reserved player reports again, so a win the host saw just before still matches.
            if (now >= _nextReport)
            {
                _nextReport = now + 2f;
                Report(PartyLifeKind.Down);
            }

            RemotePlayer watched = _rt.Ghosts.Get(_watching);
            if (!Watchable(watched))
            {
                if (_watching != byte.MaxValue)
                {
                    RestoreCamera();
                }
                CycleTarget();
                watched = _rt.Ghosts.Get(_watching);
                if (!Watchable(watched))
                {
                    return;
                }
            }
            try
            {
                CameraManager camera = CameraManager.Instance;
                if (camera != null && (camera._Owner == null || camera._Owner.Pointer != watched.PlayerComp.Pointer))
                {
                    camera.SetOwner(watched.PlayerComp);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("[Party life] spectator camera: " + ex.Message);
            }
            KeepBodyWithWatched(now);
        }

        /// <summary>
        /// The next watchable teammate, or with <paramref name="previous"/> the one before,
        /// wrapping around.
        /// </summary>
        public void CycleTarget(bool previous)
        {
            if (!previous)
            {
                CycleTarget();
                return;
            }
            RemotePlayer before = null;
            foreach (RemotePlayer g in _rt.Ghosts.All)
            {
                if (!Watchable(g))
                {
                    continue;
                }
                if (g.Peer.Id == _watching && before != null)
                {
                    Watch(before);
                    return;
                }
                before = g;
            }
            // Nobody watched, or the first one was: wrap to the last.
            if (before != null)
            {
                Watch(before);
            }
        }

        /// <summary>
        /// The game's death screen for a held death is kept back; every other one is shown, and so
        /// is the held one once it is handed back to the game.
        /// </summary>
        public bool AllowDeathView(PlayerDeadState state)
        {
            return !DeferringDeathReset || state == null || !GameState.IsLocalPlayer(state._Owner);
        }

        /// <summary>
        /// The guardian fight was won -- host only.
        /// </summary>
        public void GuardianFightWon(int kills)
        {
            try
            {
                if (!_rt.Session.IsHost || !_rt.Session.IsConnected) { return; }
                int level = GameState.CurrentLevelId;
                if (level <= 0) { return; }
                // distinct key space from boss define ids, shared-bar ids and Boss Rush rooms
                GrantVictoryRevive(level, -1000000, "the guardian fight was won (" + kills + " guardians down)");
            }
            catch (Exception ex)
            {
                Log.Warn("[Party life] reviving after the guardian fight failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Health and the run's stage progress, read before and after a revive in a roguelike level;
        /// null anywhere else.
        /// </summary>
        private static string RoguelikeSnapshot(Player p)
        {
            try
            {
                if (p == null || GameState.CurrentLevelRoot?.TryCast<LevelRoot_Rogue>() == null) { return null; }
                var run = Logic.RoguelikeAbility.RoguelikeManager.Instance;
                return "hp " + GameState.SafeHp(p).ToString("0") + "/" + GameState.SafeHpMax(p).ToString("0") +
                       " stage unlock " + (run != null ? run._RogueliekStageUnlockState : -1);
            }
            catch
            {
                return null;
            }
        }
    }
}
