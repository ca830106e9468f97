/*
 * Sets up the co-op mod when BepInEx loads it. It reads the per-process instance profile, opens
 * the trace log, binds the configuration and creates the runtime. It then applies the Harmony
 * patches and registers two Unity callbacks that drive the mod from then on. Load has to keep this
 * order, because the log file name depends on the profile and the input callback reaches the
 * runtime created before it. Setting runInBackground, applying patches and registering each
 * callback each catch and log their own exception, so one failure does not stop the rest of Load.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using AILimitCoop.Game;
using AILimitCoop.Util;

namespace AILimitCoop;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.ailimit.coop";
    public const string Name = "AI LIMIT Co-op";
    public const string Version = "0.4.6";
    public static readonly string DisplayVersion = Version + " (protocol " + AILimitCoop.Net.PacketType.ProtocolVersion + ")";

    /// <summary>
    /// The converted delegates are kept in static fields for as long as they are registered with
    /// Unity, since the managed lambdas behind them have no other reference.
    /// </summary>
    private static Canvas.WillRenderCanvases _frameAction;
    private static Il2CppSystem.Action _beforeInput;

    public override void Load()
    {
        // Instance-profile vars are per process, so secondary clients can choose files, behavior, and a port without editing one shared
        // config file.
        InstanceProfile.Init();
        // InstanceProfile.Init must already have run here. The default client gets an empty
        // FileSuffix and writes coop_trace.txt, while a profile named b writes coop_trace.b.txt,
        // so two clients on one machine keep separate traces.
        AILimitCoop.Util.Log.Init(base.Log, System.IO.Path.Combine(Paths.BepInExRootPath, "coop_trace" + InstanceProfile.FileSuffix + ".txt"));
        ManagedExceptionCounter.Install();
        // Saving is switched off while the settings are bound, so binding does not write the file.
        // It is switched back on below only for a client without a profile name.
        Config.SaveOnConfigSet = false;
        CoopConfig.Bind(Config);
        if (CoopConfig.SteamNewNetworking.Value) AILimitCoop.Net.SteamP2PTransport.Messages = new AILimitCoop.Net.SteamMessages();
        // A suffixed client never writes the shared config file.
        Config.SaveOnConfigSet = !InstanceProfile.IsSecondary;
        // An IOException here, for example another client holding the file, only logs a warning,
        // and the values already loaded stay in use.
        if (Config.SaveOnConfigSet) try { Config.Save(); } catch (System.IO.IOException ex) { AILimitCoop.Util.Log.Warn("Config is busy; using loaded settings: " + ex.Message); }
        AILimitCoop.Util.Log.Verbose = CoopConfig.Verbose.Value;
        // Keeps the log level in step with later changes to the setting, without a restart.
        CoopConfig.Verbose.SettingChanged += (_, __) => AILimitCoop.Util.Log.Verbose = CoopConfig.Verbose.Value;
        AILimitCoop.Util.Log.Msg($"{Name} {DisplayVersion} loading (transport {CoopConfig.Transport.Value}, port {CoopConfig.EffectivePort})");
        AILimitCoop.Util.Log.Info($"[Net] Protocol {AILimitCoop.Net.PacketType.ProtocolVersion}, monster message budget 1100 bytes; send acceptance is local only.");
        AILimitCoop.Util.Log.Info("[Party life] Death spectating enabled; rest or boss rewards revive, party wipe resumes native respawn.");
        AILimitCoop.Util.Log.Info("[MonsterSync] Proximity simulation ownership with combat locks and independent multiplayer threat.");
        string profile = InstanceProfile.Describe();
        if (profile.Length > 0) AILimitCoop.Util.Log.Msg("Instance profile: " + profile);
        AILimitCoop.Util.Log.Trace("config bound");

        // A profiled client always runs in the background, so a second window keeps running while
        // another window has focus.
        if (CoopConfig.ForceRunInBackground.Value || InstanceProfile.IsSecondary)
        {
            try
            {
                Application.runInBackground = true;
                AILimitCoop.Util.Log.Trace("runInBackground forced");
            }
            catch (System.Exception ex)
            {
                AILimitCoop.Util.Log.Warn("Could not set runInBackground: " + ex.Message);
            }
        }

        // The runtime is created before the patches and callbacks, because the input callback
        // reaches it through CoopRuntime.Instance.
        CoopRuntime.Create();
        AILimitCoop.Util.Log.Trace("runtime created");
        try
        {
            Hooks.Apply();
            AILimitCoop.Util.Log.Trace("hooks applied");
        }
        catch (System.Exception ex)
        {
            AILimitCoop.Util.Log.Error("Failed to apply Harmony patches", ex);
        }

        RegisterFrameDriver();
        RegisterEarlyInput();
        AILimitCoop.Util.Log.Msg($"{Name} loaded. Keys: {CoopConfig.ToggleMenuKey.Value} menu, {CoopConfig.HostKey.Value} host, {CoopConfig.JoinKey.Value} join, {CoopConfig.LeaveKey.Value} leave.");
    }

    private static void RegisterEarlyInput()
    {
        try
        {
            // The ?. makes the callback do nothing if no runtime instance exists when the input
            // system updates.
            _beforeInput = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new System.Action(() => CoopRuntime.Instance?.BeforeInputUpdate()));
            UnityEngine.InputSystem.InputSystem.onBeforeUpdate += _beforeInput;
            // This is set only after the += has succeeded, so an exception leaves it unset and the
            // readiness line is not logged.
            MenuInputFocus.EarlyInputRegistered = true;
            AILimitCoop.Util.Log.Info("[Menu input] " + MenuInputFocus.Readiness);
        }
        catch (System.Exception ex)
        {
            AILimitCoop.Util.Log.Error("Could not register menu input capture", ex);
        }
    }

    private static void RegisterFrameDriver()
    {
        try
        {
            // Canvas.willRenderCanvases fires once per frame before UI rendering, which makes
            // FrameHooks.Tick the per-frame driver. A failure here is logged as an error saying
            // the mod cannot run.
            _frameAction = DelegateSupport.ConvertDelegate<Canvas.WillRenderCanvases>(new System.Action(Hooks.FrameHooks.Tick));
            Canvas.willRenderCanvases += _frameAction;
            AILimitCoop.Util.Log.Trace("frame driver registered (Canvas.willRenderCanvases)");
        }
        catch (System.Exception ex)
        {
            AILimitCoop.Util.Log.Error("Failed to register the per-frame callback; the mod cannot run", ex);
        }
    }
}
