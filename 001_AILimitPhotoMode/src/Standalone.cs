using System;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AILimitPhotoMode;

/// <summary>
/// Runs photo mode without the co-op plugin: a behaviour of its own drives PhotoMode's Tick each frame and
/// the overlay's OnGUI, takes the game's input actions while photo mode is open, and with [Dev] Commands on
/// reads BepInEx/photomode_cmd.txt.
/// </summary>
internal static class Standalone
{
    /// <summary>True once the driver runs, so the game's input can be taken while photo mode is open.</summary>
    public static bool InputReady { get; private set; }

    private static GameObject _host;

    /// <summary>The game's actions this mod switched off, switched back on when photo mode closes.</summary>
    private static readonly List<InputAction> _taken = new();

    private static float _nextPoll;

    public static void Start()
    {
        try
        {
            ClassInjector.RegisterTypeInIl2Cpp<Driver>();
            _host = new GameObject("AILimitPhotoMode");
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.hideFlags = HideFlags.HideAndDontSave;
            _host.AddComponent<Driver>();
            InputReady = true;
        }
        catch (Exception e)
        {
            Log.Error("[Photo mode] could not start: " + e);
        }
    }

    private static void Update()
    {
        PhotoMode.Instance.Tick();
        Capture(PhotoMode.Instance.Active);
        if (PhotoConfig.DevCommands.Value)
        {
            PollCommands();
        }
    }

    /// <summary>
    /// While photo mode is open, every enabled action of the game's input is switched off, so the
    /// character doesn't walk or swing with the camera's keys; each one is switched back on afterwards.
    /// </summary>
    private static void Capture(bool take)
    {
        if (!take)
        {
            foreach (var action in _taken)
            {
                try { action.Enable(); } catch { }
            }
            _taken.Clear();
            return;
        }
        try
        {
            var asset = InputManager.Instance?._inputCodeGen?.asset;
            if (asset == null)
            {
                return;
            }
            foreach (var map in asset.actionMaps)
            {
                foreach (var action in map.actions)
                {
                    if (action.enabled)
                    {
                        action.Disable();
                        _taken.Add(action);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.Debug("[Photo mode] input: " + e.Message);
        }
    }

    /// <summary>Twice a second, each line of the command file goes to PhotoMode's Command; the answers are logged.</summary>
    private static void PollCommands()
    {
        var now = Time.realtimeSinceStartup;
        if (now < _nextPoll)
        {
            return;
        }
        _nextPoll = now + 0.5f;
        var path = Path.Combine(BepInEx.Paths.BepInExRootPath, "photomode_cmd.txt");
        try
        {
            if (!File.Exists(path))
            {
                return;
            }
            var lines = File.ReadAllLines(path);
            File.Delete(path);
            foreach (var line in lines)
            {
                if (line.Trim().Length > 0)
                {
                    Log.Info($"[Photo mode] > {line.Trim()}: {PhotoMode.Instance.Command(line.Trim())}");
                }
            }
        }
        catch (Exception e)
        {
            Log.Warn("[Photo mode] commands: " + e.Message);
        }
    }

    /// <summary>The behaviour the engine calls each frame and for each GUI event.</summary>
    private sealed class Driver : MonoBehaviour
    {
        public Driver(IntPtr ptr) : base(ptr)
        {
        }

        private void Update() => Standalone.Update();

        private void OnGUI() => PhotoOverlay.OnGUI();
    }
}
