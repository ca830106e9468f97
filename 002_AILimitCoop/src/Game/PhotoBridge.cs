using System;
using System.Runtime.CompilerServices;
using AILimitCoop.UI;
using AILimitCoop.Util;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Optional bridge to AI LIMIT Photo Mode.
///
/// The photo-mode mod is separate and optional. It is looked up by GUID, so the co-op mod loads
/// whether or not it is installed, and every entry point does nothing when it is absent.
///
/// It is looked up once the co-op runtime exists, not when this mod loads.
///
/// The Impl class is the only place that names AILimitPhotoMode types, so those types are only
/// resolved once the photo mod is known to be present.
/// </summary>
public static class PhotoBridge
{
    /// <summary>
    /// Must match the key the photo mod registers under in the BepInEx chainloader.
    /// </summary>
    public const string Guid    = "com.ailimit.photomode";
    public const int    NeedApi = 1;

    // 0 not checked, -1 absent, 1 present.
    private static int _state;

    /// <summary>Human-readable probe result, for the debug overlay.</summary>
    public static string State = "not checked";

    public static bool Available
    {
        get
        {
            // If the co-op runtime does not exist yet, Detect leaves _state at 0, so the next read
            // tries again. Once the result is -1 or 1 it is never checked again.
            if (_state == 0) Detect();
            return _state == 1;
        }
    }

    private static void Detect()
    {
        if (CoopRuntime.Instance == null)
            return; // runtime not created yet

        // Any exception, including the photo assembly failing to load on the first Impl call,
        // marks the mod absent. Nothing is retried.
        try
        {
            // A non-null Instance is the signal that the plugin actually loaded.
            if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(Guid, out var info) || info.Instance == null)
            {
                _state = -1;
                State  = "not installed";
                Log.Info("[Photo mode] AI LIMIT Photo Mode is not installed: the menu's PHOTO MODE button is hidden");
                return;
            }

            // This is the first call that names photo-mode types. It is only reached after the
            // plugin is found.
            int api = Impl.ApiVersion();
            if (api < NeedApi)
            {
                _state = -1;
                State  = $"too old (api {api})";
                Log.Warn($"[Photo mode] AI LIMIT Photo Mode {Impl.Version()} is too old for this mod: the PHOTO MODE button is hidden");
                return;
            }

            // Attach runs before _state and _api are set. If it throws, the bridge stays
            // unavailable and _api stays 0.
            Impl.Attach(CoopRuntime.Instance);
            _api  = api;
            _state = 1;
            State = $"running {Impl.Version()} (api {api})";
            Log.Info("[Photo mode] AI LIMIT Photo Mode " + State);
        }
        catch (Exception ex)
        {
            _state = -1;
            State  = "failed: " + ex.Message;
            Log.Warn($"[Photo mode] could not run AI LIMIT Photo Mode: {ex.Message}");
        }
    }

    /// <summary>
    /// The api version the loaded photo mod reports. 0 until it is attached. ViewUsed needs 2,
    /// pose sharing needs 3.
    /// </summary>
    private static int _api;

    public static bool Active     => Available && Guard(() => Impl.Active(), false);
    public static bool PanelShown => Available && Guard(() => Impl.PanelShown(), false);
    /// <summary>
    /// ViewUsed is never called on a photo mod older than api 2. It reads as false there.
    /// </summary>
    public static bool ViewUsed   => Available && _api >= 2 && Guard(() => Impl.ViewUsed(), false);

    /// <summary>
    /// Whether the loaded photo mod supports per-player poses (photo-mode api 3 or later).
    /// Without it no pose is sent and none is held.
    /// </summary>
    public static bool PoseSync => Available && _api >= 3;

    /// <summary>
    /// The pose the photo mod shows on this machine's own character: the clip and how far through
    /// it. clip is null when nothing is shown or the pose cannot be read.
    /// </summary>
    public static void LocalPose(out string clip, out float moment, out bool weaponsHidden)
    {
        clip = null;
        moment = 0f;
        weaponsHidden = false;
        if (!PoseSync)
            return;
        try
        {
            // If this throws, moment and weaponsHidden may hold values from a partial read. Only
            // clip is reset.
            Impl.LocalPose(out clip, out moment, out weaponsHidden);
        }
        catch (Exception ex)
        {
            Log.Warn($"[Photo mode] {ex.GetType().Name}: {ex.Message}");
            // A null clip tells the caller no pose is shown.
            clip = null;
        }
    }

    /// <summary>A new pose hold, one per remote player whose pose arrives.</summary>
    public static object NewHold() => PoseSync ? Guard(() => Impl.NewHold(), (object)null) : null;

    /// <summary>
    /// These pass straight through: no Available check and no Guard. Exceptions from the photo mod
    /// reach the caller, and the hold must be one returned by NewHold.
    /// </summary>
    public static bool HoldSet(object hold, Animator anim, string clip, float moment)
        => Impl.HoldSet(hold, anim, clip, moment);

    /// <summary>Once per frame: keep applying the held pose.</summary>
    public static void HoldTick(object hold) => Impl.HoldTick(hold);

    /// <summary>Whether the hold is still applying a pose.</summary>
    public static bool HoldHeld(object hold) => hold != null && Guard(() => Impl.HoldHeld(hold), false);

    /// <summary>Hides or shows the weapons of the held character.</summary>
    public static void HoldWeapons(object hold, bool hide, Player character)
        => Impl.HoldWeapons(hold, hide, character);

    /// <summary>How many weapon parts the hold currently has hidden.</summary>
    public static int HoldWeaponParts(object hold)
        => hold == null ? 0 : Guard(() => Impl.HoldWeaponParts(hold), 0);

    public static void HoldRelease(object hold)
    {
        // The lambda returns a value only to fit Guard's Func<T>. The result is ignored.
        if (hold != null)
            Guard(() => { Impl.HoldRelease(hold); return true; }, false);
    }

    public static bool Enter() => Available && Guard(() => Impl.Enter(), false);

    public static void Exit(string why)
    {
        if (Available)
            Guard(() => { Impl.Exit(why); return true; }, false);
    }

    public static void Tick()
    {
        if (Available)
            Guard(() => { Impl.Tick(); return true; }, false);
    }

    public static void OnGUI()
    {
        if (Available)
            Guard(() => { Impl.OnGUI(); return true; }, false);
    }

    /// <summary>
    /// Debug command passthrough, handled by photo mode. Reports the probe state when the mod is
    /// absent, so `photomode status` says why nothing happened.
    /// </summary>
    public static string Command(string arg)
        => Available ? Guard(() => Impl.Command(arg), "error") : $"photo mode {State}";

    /// <summary>One line for `coop status`.</summary>
    public static string Describe()
        => Available ? $"photo {State}: {Guard(() => Impl.Describe(), "error")}" : $"photo mode {State}";

    /// <summary>
    /// Every guarded call into the photo mod logs its exception and returns the fallback instead of
    /// throwing into co-op code.
    /// </summary>
    private static T Guard<T>(Func<T> f, T fallback)
    {
        try { return f(); }
        catch (Exception ex)
        {
            Log.Warn($"[Photo mode] {ex.GetType().Name}: {ex.Message}");
            return fallback;
        }
    }

    /// <summary>
    /// All AILimitPhotoMode references live here, and are only reached once Available is true.
    /// </summary>
    private static class Impl
    {
        /// <summary>
        /// NoInlining keeps each photo-mode type reference inside its own small method. The JIT
        /// therefore resolves those types only when that method is first called, not when a caller
        /// is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ApiVersion() => AILimitPhotoMode.PhotoModeApi.ApiVersion;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Version() => AILimitPhotoMode.PhotoModeApi.PluginVersion;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Attach(CoopRuntime rt) =>
            AILimitPhotoMode.PhotoModeApi.Attach(new Host(rt));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Active() => AILimitPhotoMode.PhotoModeApi.Active;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool PanelShown() => AILimitPhotoMode.PhotoModeApi.PanelShown;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ViewUsed() => AILimitPhotoMode.PhotoModeApi.ViewUsed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Enter() => AILimitPhotoMode.PhotoModeApi.Enter();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Exit(string why) => AILimitPhotoMode.PhotoModeApi.Exit(why);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick() => AILimitPhotoMode.PhotoModeApi.Tick();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnGUI() => AILimitPhotoMode.PhotoModeApi.OnGUI();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Command(string arg) => AILimitPhotoMode.PhotoModeApi.Command(arg);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Describe() => AILimitPhotoMode.PhotoModeApi.Describe();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LocalPose(out string clip, out float moment, out bool hidden)
        {
            clip = AILimitPhotoMode.PhotoModeApi.PoseClip;
            moment = AILimitPhotoMode.PhotoModeApi.PoseMoment;
            hidden = AILimitPhotoMode.PhotoModeApi.PoseWeaponsHidden;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object NewHold() => new AILimitPhotoMode.PoseHold();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HoldSet(object h, Animator a, string clip, float m)
            => ((AILimitPhotoMode.PoseHold)h).Set(a, clip, m);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HoldTick(object h) => ((AILimitPhotoMode.PoseHold)h).Tick();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HoldHeld(object h) => ((AILimitPhotoMode.PoseHold)h).Held;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HoldWeapons(object h, bool hide, Player character)
            => ((AILimitPhotoMode.PoseHold)h).Weapons(hide, character);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int HoldWeaponParts(object h) => ((AILimitPhotoMode.PoseHold)h).WeaponPartsHidden;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HoldRelease(object h) => ((AILimitPhotoMode.PoseHold)h).Release();
    }

    /// <summary>
    /// The photo mod calls back into co-op through this host to ask whether it may open and when it
    /// must close.
    /// </summary>
    private sealed class Host : AILimitPhotoMode.IPhotoHost
    {
        private readonly CoopRuntime _rt;
        public Host(CoopRuntime rt) => _rt = rt;

        public string Blocker()
        {
            // Null allows entering. Otherwise the first failing check, in this order, is the
            // translated reason shown to the player.
            if (!_rt.GameActive)           return Loc.T("Load a save first.");
            if (_rt.Life.IsSpectating)     return Loc.T("Not while spectating.");
            if (!MenuInputFocus.Ready || !OverlayHost.IsAlive || !CoopConfig.EnableOverlay.Value) return Loc.T("Menu input capture unavailable.");
            return null;
        }

        // Photo mode must close when the game is no longer active or the player is spectating.
        public string MustExit()
        {
            // Null keeps photo mode open. Any text closes it, with that text as the reason.
            if (!_rt.GameActive)       return "the game closed";
            if (_rt.Life.IsSpectating) return "spectating";
            return null;
        }

        public bool SessionActive => _rt.Session.IsActive;
        public bool Busy          => _rt.MenuVisible || _rt.UI.ChatOpen;

        /// <summary>
        /// The key's enum name as text, for the photo mod to show.
        /// </summary>
        public string BackKey => CoopConfig.ToggleMenuKey.Value.ToString();
    }
}
