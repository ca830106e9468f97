/*
 * Declares the mod's settings as static ConfigEntry fields and binds each one, with a section,
 * key, default and description, to the BepInEx ConfigFile given to Bind. The fields stay null
 * until Bind has run, so it must be called before any of them is read. Camera distance and speeds
 * and the photo scale also carry an allowed range.
 */
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace AILimitPhotoMode;

/// <summary>The settings, kept in BepInEx's config folder.</summary>
internal static class PhotoConfig
{
    public static ConfigEntry<Key> OpenKey;
    public static ConfigEntry<bool> ControllerHoldView, ControllerViewA;
    public static ConfigEntry<Key> QuickPhotoKey;
    /// <summary>
    /// LookSpeed and MoveSpeed are multipliers bounded to 0.2–4 in Bind, with 1 as the default.
    /// </summary>
    public static ConfigEntry<float> MaxDistance, LookSpeed, MoveSpeed;
    public static ConfigEntry<bool> InvertLook;
    public static ConfigEntry<bool> LiveCloth;
    public static ConfigEntry<string> PhotoFolder;
    public static ConfigEntry<int> PhotoScale;
    public static ConfigEntry<bool> DevCommands;

    /// <summary>
    /// Each Bind call registers one entry; when the config file already holds a value for that
    /// section and key, that value is loaded instead of the default.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        OpenKey = cfg.Bind("Keys", "PhotoMode", Key.F10,
            "Opens and closes photo mode (with AI LIMIT Together installed, its menu's PHOTO MODE button works too).");
        ControllerHoldView = cfg.Bind("Keys", "ControllerHoldView", true,
            "Holding View (Create on PlayStation) opens photo mode; a short press still opens the map. With AI LIMIT Together installed, holding View opens its menu instead, which has the PHOTO MODE button.");
        QuickPhotoKey = cfg.Bind("Keys", "QuickPhoto", Key.F11,
            "Takes a photo straight away while you play, the game's interface included, into the photos folder. None turns it off.");
        ControllerViewA = cfg.Bind("Keys", "ControllerViewA", true,
            "View + A (Create + Cross on PlayStation) opens photo mode straight away: press A while View is down. With AI LIMIT Together installed this skips its menu.");
        // MaxDistance is in metres and limited to 5–60, and its 30 default lies inside that range,
        // as every ranged default here does.
        MaxDistance = cfg.Bind("Camera", "MaxDistance", 30f, new ConfigDescription(
            "How far from your character the camera may fly, in metres. The game only loads the world round your character, so far beyond this it may show holes.",
            new AcceptableValueRange<float>(5f, 60f)));
        LookSpeed = cfg.Bind("Camera", "LookSpeed", 1f, new ConfigDescription(
            "Mouse and stick look speed.", new AcceptableValueRange<float>(0.2f, 4f)));
        MoveSpeed = cfg.Bind("Camera", "MoveSpeed", 1f, new ConfigDescription(
            "Camera flying speed.", new AcceptableValueRange<float>(0.2f, 4f)));
        InvertLook = cfg.Bind("Camera", "InvertLook", false, "Pushing the mouse or stick up looks down.");
        LiveCloth = cfg.Bind("Character", "LiveHairAndCloth", true,
            "While time is stopped, your character's hair and clothes keep moving and settle by themselves (the rest of the world stays stopped). Off: they stop with everything else.");
        PhotoFolder = cfg.Bind("Photos", "Folder", "",
            "Where photos are saved. Empty: your Pictures folder, in 'AI LIMIT Photo Mode'.");
        // PhotoScale is a whole-number multiple from 1 to 4 of the screen size, so at 4 a
        // 1920×1080 screen gives a 7680×4320 photo.
        PhotoScale = cfg.Bind("Photos", "Scale", 1, new ConfigDescription(
            "Photos are taken at this many times the screen's size (2 = twice as wide and tall). Larger takes longer.",
            new AcceptableValueRange<int>(1, 4)));
        DevCommands = cfg.Bind("Dev", "Commands", false,
            "Testing only: reads commands from BepInEx/photomode_cmd.txt.");
    }
}
