using System;
using UnityEngine;

namespace AILimitPhotoMode
{
    /// <summary>
    /// Photo mode for other mods.
    ///
    /// Build with this project referenced and call these, or call the same
    /// methods through reflection from another BepInEx plugin:
    ///
    ///     var api = System.Type.GetType("AILimitPhotoMode.PhotoModeApi, AILimitPhotoMode");
    ///     var active = (bool) api.GetProperty("Active").GetValue(null);
    ///     ... GetMethod("Exit",  new[] { typeof(string) }).Invoke(null, new object[] { "why" });
    ///     ... GetMethod("Tick",  Type.EmptyTypes).Invoke(null, null);     // each frame, hosted only
    ///     ... GetMethod("OnGUI", Type.EmptyTypes).Invoke(null, null);     // each GUI event, hosted only
    /// </summary>
    public static class PhotoModeApi
    {
        /// <summary>
        /// Version of this API.
        /// </summary>
        public static int ApiVersion => 3;

        /// <summary>
        /// Release version of this mod.
        /// </summary>
        public static string PluginVersion => Plugin.Version;

        /// <summary>
        /// True while another mod runs photo mode.
        /// </summary>
        public static bool Hosted => Plugin.Mode == PluginMode.Hosted;

        /// <summary>
        /// The attached host, or null.
        /// </summary>
        public static IPhotoHost Host { get; private set; }

        /// <summary>
        /// Attach a host; replaces any earlier one.
        /// </summary>
        public static void Attach(IPhotoHost host)
        {
            // Setting a host replaces the earlier one without telling it. A null host reads as no
            // host wherever Host is read with ?.
            Host = host;
            Log.Info("[Photo mode] run by another mod from now on");
        }

        public static bool Active => PhotoMode.Instance.Active;
        public static bool ViewUsed => QuickPhoto.ViewUsed;

        /// <summary>
        /// True while photo mode is open with its panel shown and no photo
        /// being taken.
        /// </summary>
        public static bool PanelShown
        {
            get
            {
                // The panel stays hidden from PhotoFrame through the frame after it, matching the
                // overlay's own check. With PhotoFrame 100 it is hidden on frames up to 101 and
                // shown again from 102. A negative PhotoFrame means no photo is pending.
                PhotoMode photo = PhotoMode.Instance;
                return photo.Active && photo.HintsShown &&
                    (photo.PhotoFrame < 0 || Time.frameCount > photo.PhotoFrame + 1);
            }
        }

        public static string PoseClip => PhotoMode.Instance.PoseClip;
        public static float PoseMoment => PhotoMode.Instance.PoseMoment;

        /// <summary>
        /// True while PhotoMode is holding the character's weapon renderers
        /// hidden.
        /// </summary>
        public static bool PoseWeaponsHidden => PhotoMode.Instance.WeaponsHidden;

        public static bool Enter() => PhotoMode.Instance.Enter();
        public static void Exit(string why) => PhotoMode.Instance.Exit(why);
        /// <summary>
        /// A host calls Tick once per frame and OnGUI once per GUI event. The overlay draws only on
        /// Repaint, so extra events cost nothing.
        /// </summary>
        public static void Tick() => PhotoMode.Instance.Tick();
        public static void OnGUI() => PhotoOverlay.OnGUI();
        public static string Command(string arg) => PhotoMode.Instance.Command(arg);
        public static string Describe() => PhotoMode.Instance.Describe();
    }
}
