using UnityEngine;

namespace PocketCart.Core;

// Whether a run level is active. Gameplay patches check this first - outside a round the vault,
// value redirection and cart rescue must do nothing.
//
// Refreshed once per frame, so a scene swap to the shop is seen on the next frame.
internal static class RunGate
{
    /// <summary>
    /// Starting at -1 means the first read on any frame always refreshes.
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

    // A run level whose generation has finished.
    internal static bool InRunLevel
    {
        get
        {
            Refresh();
            return _runLevel && _generated;
        }
    }

    // True on the host, and in single player, which counts as one.
    internal static bool IsHost
    {
        get
        {
            Refresh();
            return _host;
        }
    }

    // True only while a generated run level is in the game's main state.
    internal static bool Playing
    {
        get
        {
            Refresh();
            return _runLevel && _generated && _playing;
        }
    }

    private static void Refresh()
    {
        int frame = Time.frameCount;
        if (frame == _frame)
            return;

        _frame = frame;
        // Everything resets to false first, so an early return or a throw reports "not in a run".
        _runLevel = false;
        _generated = false;
        _host = false;
        _playing = false;

        try
        {
            if (RunManager.instance == null || RunManager.instance.levelCurrent == null)
                return;

            if (SemiFunc.MenuLevel() || !SemiFunc.RunIsLevel())
                return;

            _runLevel = true;
            // Host and playing states are evaluated only inside a run level. Outside one they stay
            // false.
            _generated = LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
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
