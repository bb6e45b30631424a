using UnityEngine;

namespace PocketCart.Core
{
    // Whether a run level is active. Gameplay patches check this first - outside a round the vault,
    // value redirection and cart rescue must do nothing.
    //
    // Refreshed once per frame, so a scene swap to the shop is seen on the next frame.
    /// <summary>Context gate, evaluated at most once per frame.</summary>
    internal static class RunGate
    {
        /// <summary>
        /// -1 never equals Time.frameCount, so the first read always refreshes.
        /// </summary>
        private static int _frame = -1;
        private static bool _runLevel;
        private static bool _generated;
        private static bool _host;
        private static bool _playing;

        internal static bool IsRunLevel
        {
            get
            {
                Refresh();
                return _runLevel;
            }
        }

        /// <summary>A run level whose generation has finished.</summary>
        internal static bool InRunLevel
        {
            get
            {
                Refresh();
                return _runLevel && _generated;
            }
        }

        /// <summary>True only on the host's game (or in single player) inside a run level.</summary>
        internal static bool IsHost
        {
            get
            {
                Refresh();
                return _host;
            }
        }

        /// <summary>A round actually in progress: the level is generated and the game has
        /// switched to its main state.</summary>
        internal static bool Playing
        {
            get
            {
                Refresh();
                return _runLevel && _generated && _playing;
            }
        }

        /// <summary>
        /// All four values are recomputed together once per frame. Later reads in the same frame
        /// reuse them, even if the game state changed in between.
        /// </summary>
        private static void Refresh()
        {
            int frame = Time.frameCount;
            if (frame == _frame)
            {
                return;
            }

            _frame = frame;

            // Default to the closed state, so a missing RunManager never reads as still inside a run.
            // Everything resets to false first, so an early return or a throw reports "not in a run".
            _runLevel = false;
            _generated = false;
            _host = false;
            _playing = false;

            // Any failure reading the game's state reads as outside a run.
            try
            {
                // Menu levels count as outside a run.
                if (RunManager.instance == null || RunManager.instance.levelCurrent == null || SemiFunc.MenuLevel())
                {
                    return;
                }

                if (!SemiFunc.RunIsLevel())
                {
                    return;
                }

                _runLevel = true;
                // Host and playing states are evaluated only inside a run level. Outside one they stay
                // false.
                // A run level can be reported before generation finishes; InRunLevel and Playing
                // also require this flag.
                _generated = LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
                // Single player counts as host.
                _host = SemiFunc.IsMasterClientOrSingleplayer();
                _playing = GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;
            }
            catch (System.Exception)
            {
                _runLevel = false;
                _generated = false;
                _host = false;
                _playing = false;
            }
        }
    }
}
