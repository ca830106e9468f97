using AILimitCoop.Net;
using AILimitCoop.UI;
using AILimitCoop.Util;
using SenseGame;
using UnityEngine;

namespace AILimitCoop.Game
{
    /// Keeps a multiplayer session running while the game's pause menu is open: the
    /// pause is taken and immediately undone, and when the session ends while the
    /// menu is still suppressed, the game is paused again.
    public static class CoopMenuPause
    {
        /// <summary>
        /// _suppressed marks a game pause this class undid. _resuming is set only while this class
        /// itself resumes, so BeforeResume won't clear _suppressed.
        /// </summary>
        static bool _suppressed, _resuming;

        public static bool Suppressing => _suppressed;

        /// <summary>
        /// A session with no peers counts as single player.
        /// </summary>
        static bool Multiplayer(CoopRuntime rt) =>
            rt != null && rt.GameActive && !rt.Loading &&
            rt.Session.IsConnected && rt.Session.Peers.Count > 0;

        public static void AfterPause(AILimitGameManager manager, bool pauseAudio)
        {
            // Only pauses that also pause audio are undone.
            if (!pauseAudio || !Multiplayer(CoopRuntime.Instance)) return;
            ResumeSimulation(manager);
        }

        static void ResumeSimulation(AILimitGameManager manager)
        {
            _resuming = true;
            try
            {
                manager.MenuResumeGame();
                _suppressed = true;
            }
            finally { _resuming = false; }
            Log.Debug("[Party life] menu open; multiplayer simulation continues");
        }

        public static void BeforeResume()
        {
            // A resume from anywhere else, such as the menu closing, ends the suppression.
            if (!_resuming) _suppressed = false;
        }

        /// Moves a key-bind control lock that sits under another lock back to the top
        /// of the game's control stack.
        static void KeepPopupKeys()
        {
            var manager = InputManager.Instance;
            var list = manager?._NowInputControlDefines;
            int count = list != null ? list.Count : 0;
            // There must be a top lock and at least one lock beneath it.
            if (count < 2) return;

            var popup = list[count - 1];
            // Nothing to move when the key-bind lock is already on top or the top lock is a
            // right-hand UI option.
            if (popup == null || popup.Type == GameDef.InputControlType.KeyBindControl ||
                (popup.UIOption && popup.UIRight)) return;

            for (int i = 0; i < count - 1; i++)
            {
                var candidate = list[i];
                if (candidate == null ||
                    candidate.Type != GameDef.InputControlType.KeyBindControl) continue;

                // Removing and re-adding the lock puts it on top. At most one move is made per
                // tick.
                manager.RemoveControlType(GameDef.InputControlType.KeyBindControl);
                manager.AddControlType(GameDef.InputControlType.KeyBindControl);
                Log.Debug($"[Input] pop-up keys kept over {popup.Type}");
                return;
            }
        }

        public static void Tick(CoopRuntime rt)
        {
            // Leaving the game or loading drops the flag without pausing again.
            if (!rt.GameActive || rt.Loading) { _suppressed = false; return; }

            var manager = AILimitGameManager.Instance;
            if (manager == null) return;

            if (Multiplayer(rt))
            {
                KeepPopupKeys();
                // A pause that was not undone yet is undone here.
                if (!_suppressed && manager._AuidoPause && Time.timeScale == 0f)
                    ResumeSimulation(manager);
            }
            else if (_suppressed)
            {
                // Outside multiplayer the open menu pauses the game again.
                _suppressed = false;
                manager.MenuPauseGame(true);
            }
        }
    }
}
