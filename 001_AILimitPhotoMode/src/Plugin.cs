using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace AILimitPhotoMode
{
    /// <summary>
    /// Plugin entry.
    ///
    /// Binds the config, then decides how photo mode runs: under AI LIMIT
    /// Together when it carries the photo bridge, off when it's a build without
    /// one, otherwise on its own.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(CoopGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// These constants feed the BepInPlugin attribute, and Version is also what PhotoModeApi
        /// reports.
        /// </summary>
        public const string Guid = "com.ailimit.photomode";
        public const string Name = "AI LIMIT Photo Mode";
        public const string Version = "1.0.2";

        /// <summary>
        /// AI LIMIT Together's GUID, and the type that marks its photo bridge.
        /// </summary>
        public const string CoopGuid = "com.ailimit.coop";
        /// <summary>
        /// The bridge is found only by this full type name. If Together lacks it under this name,
        /// this mod stands down whenever Together is there.
        /// </summary>
        private const string CoopBridgeType = "AILimitCoop.Game.PhotoBridge";

        /// <summary>
        /// Which of the ways of running the feature is in effect.
        /// </summary>
        internal static PluginMode Mode { get; private set; }

        public override void Load()
        {
            // The log is set up first, so binding the config and checking for Together can report
            // problems.
            AILimitPhotoMode.Log.Init(base.Log);
            PhotoConfig.Bind(Config);

            // The soft dependency makes Together load first when present, so the chainloader's
            // plugin list already holds it here.
            string coopVersion = CoopVersion(out bool coopBridge);

            // Hosted mode starts nothing here; the host drives Tick and OnGUI through
            // PhotoModeApi.
            if (coopVersion != null && coopBridge)
            {
                Mode = PluginMode.Hosted;
                AILimitPhotoMode.Log.Info($"{Name} {Version}: AI LIMIT Together {coopVersion} runs it (its menu's PHOTO MODE button, or {PhotoConfig.OpenKey.Value}).");
            }
            else if (coopVersion != null)
            {
                // Together is there without the bridge: it has a photo mode of
                // its own, so this one stays off.
                Mode = PluginMode.StoodDown;
                AILimitPhotoMode.Log.Warn($"{Name} {Version} stays off: AI LIMIT Together {coopVersion} has a photo mode of its own (PHOTO MODE in its menu). " +
                    "Update AI LIMIT Together to use this photo mode with it.");
            }
            else
            {
                Mode = PluginMode.Standalone;
                Standalone.Start();

                AILimitPhotoMode.Log.Info($"{Name} {Version} loaded: {PhotoConfig.OpenKey.Value}" +
                    (PhotoConfig.ControllerHoldView.Value ? " or hold View on a controller" : "") +
                    " opens photo mode.");
            }
        }

        /// <summary>
        /// Together's running version, or null if it isn't there; <paramref name="bridge"/>
        /// says whether its assembly carries the photo bridge type.
        /// </summary>
        private static string CoopVersion(out bool bridge)
        {
            bridge = false;

            try
            {
                // A listed plugin with no instance did not load, and counts as absent.
                if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(CoopGuid, out PluginInfo info) ||
                    info.Instance == null)
                {
                    return null;
                }

                bridge = info.Instance.GetType().Assembly.GetType(CoopBridgeType) != null;
                return info.Metadata.Version.ToString();
            }
            catch (Exception e)
            {
                // A failed check counts as no Together, so photo mode runs on its own.
                AILimitPhotoMode.Log.Warn("[Photo mode] could not check for AI LIMIT Together: " + e.Message);
                return null;
            }
        }
    }
}
