/*
 * Drives the photo mode plugin through the World harness's scripted keys, pad buttons, sticks,
 * mouse moves and frame steps. Results are read from PhotoModeApi's state and its Describe text,
 * and from the Unity objects the plugin changes. The tests cover the config written on load, what
 * opens and closes photo mode, the game's input actions, the free camera and its distance limit,
 * time scale, the private effects volume, the character's pose and visibility, the panel, saved
 * photos and the command file. Most tests begin with World.Open or World.Fresh and close photo
 * mode at the end.
 */
using System.IO;
using System.Linq;
using AILimitPhotoMode;
using BepInEx;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace Photo.Tests;

public class PhotoModeTests
{
    [Fact]
    public void LoadsStandaloneAndWritesEveryConfigEntry()
    {
        // Read only so the harness starts and the plugin loads, giving the log line and config
        // file checked below.
        _ = World.Host;
        Assert.Contains(World.Logged, l => l.Contains("loaded: F10 or hold View on a controller opens photo mode."));
        var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.ailimit.photomode.cfg"));
        // Each key must start a line, written as "\n" + key + " = ", so a key appearing inside a
        // description text doesn't count.
        foreach (var key in new[] { "PhotoMode", "ControllerHoldView", "QuickPhoto", "ControllerViewA", "MaxDistance", "LookSpeed", "MoveSpeed", "InvertLook", "LiveHairAndCloth", "Folder", "Scale", "Commands" })
            Assert.Contains("\n" + key + " = ", cfg);
        // Hosted is false because the plugin runs on its own here.
        Assert.False(PhotoModeApi.Hosted);
    }

    [Fact]
    public void OpensAndClosesByKeyPadAndByItself()
    {
        var host = World.Fresh();
        World.Run("key F10", "frames 2");
        Assert.True(PhotoModeApi.Active);
        World.Run("key Escape", "frames 2");
        Assert.False(PhotoModeApi.Active);

        // Holding View half a second opens it; pad B closes it.
        World.Run("paddown view", "frames 40", "padup view", "frames 2");
        Assert.True(PhotoModeApi.Active);
        // The release that ends the opening hold is no tap: depth of field stays off, the aperture unchanged.
        Assert.Contains("dof=Off", PhotoModeApi.Describe());
        Assert.Contains("aperture=f/2.8", PhotoModeApi.Describe());
        // A later tap on View does act, moving the aperture away from f/2.8.
        World.Run("pad view", "frames 2");
        Assert.DoesNotContain("aperture=f/2.8", PhotoModeApi.Describe());
        World.Run("pad b", "frames 2");
        Assert.False(PhotoModeApi.Active);

        // Changing level closes photo mode, and Describe gives the reason.
        World.Run("key F10", "frames 2", "level 10201", "frames 2");
        Assert.False(PhotoModeApi.Active);
        Assert.Contains("the level changed", PhotoModeApi.Describe());

        // A 100-damage hit downs the player, which also closes photo mode.
        World.Run("key F10", "frames 2", "hit 100", "frames 2");
        Assert.False(PhotoModeApi.Active);
        Assert.Contains("went down", PhotoModeApi.Describe());

        // Down, it can't open at all.
        World.Run("key F10", "frames 2");
        Assert.False(PhotoModeApi.Active);
        Assert.Contains("Not while down.", PhotoModeApi.Describe());
    }

    [Fact]
    public void WhileOpenTheGamesInputIsTakenAndGivenBack()
    {
        World.Open();
        // Every action of every map in the game's input asset must be disabled while open and
        // enabled again after Escape.
        var actions = InputManager.Instance._inputCodeGen.asset.Maps.SelectMany(m => m.Actions).ToList();
        Assert.All(actions, a => Assert.False(a.enabled));
        World.Run("key Escape", "frames 2");
        Assert.All(actions, a => Assert.True(a.enabled));
    }

    [Fact]
    public void FreeCameraFliesLooksZoomsRollsAndStaysNearTheCharacter()
    {
        World.Open();
        var cam = World.Camera;
        var start = cam.transform.position;
        World.Run("down W", "frames 30", "up W", "frames 2");
        // Thirty frames of W must move the camera more than one unit along its own forward
        // direction.
        Assert.True(Vector3.Dot(cam.transform.position - start, cam.transform.forward) > 1f);

        var yaw = cam.transform.eulerAngles.y;
        World.Run("mouse 100 0", "frames 2");
        // A 100-unit mouse move turns the yaw by 11 to 13 degrees; DeltaAngle handles the wrap at
        // 360.
        Assert.InRange(Mathf.DeltaAngle(yaw, cam.transform.eulerAngles.y), 11f, 13f);

        World.Run("scroll 120", "frames 2");
        // One scroll of 120 narrows the field of view from 60 to 57, checked to two decimals.
        Assert.Equal(57f, cam.fieldOfView, 2);
        World.Run("down X", "frames 30", "up X", "frames 2");
        // Holding X for 30 frames rolls the camera by 22 or 23 degrees; R then resets both the
        // field of view and the roll.
        Assert.True(PhotoModeApi.Describe().Contains("roll=22") || PhotoModeApi.Describe().Contains("roll=23"));
        World.Run("key R", "frames 2");
        Assert.Contains("fov=60 roll=0", PhotoModeApi.Describe());

        // A pad stick moves it too, and however far it flies it stays within MaxDistance of the entry spot.
        World.Run("stick left 0 1", "paddown rt", "frames 600", "stick left 0 0", "padup rt", "frames 2");
        Assert.InRange(Vector3.Distance(cam.transform.position, World.Player.transform.position), 29.9f, 30.01f);

        World.Run("key Escape", "frames 2");
        // Leaving puts the camera back exactly where it was and restores a field of view of 60.
        Assert.Equal(start, cam.transform.position);
        Assert.Equal(60f, cam.fieldOfView, 2);
    }

    [Fact]
    public void TimeCyclesStoppedSlowRunningAndComesBackOnExit()
    {
        World.Fresh();
        // The game's own scale is 0.8 before opening. Opening stops time at 0. T then gives 0.2,
        // then 0.8 again. Leaving restores 0.8 whatever step the cycle is on.
        Time.timeScale = 0.8f;
        World.Run("key F10", "frames 2");
        Assert.Equal(0f, Time.timeScale);
        World.Run("key T", "frames 2");
        Assert.Equal(0.2f, Time.timeScale, 3);
        World.Run("key T", "frames 2");
        Assert.Equal(0.8f, Time.timeScale, 3);
        World.Run("key T", "frames 2", "key Escape", "frames 2");
        Assert.Equal(0.8f, Time.timeScale, 3);
    }

    [Fact]
    public void EffectsGoToTheVolumeOfItsOwn()
    {
        World.Open();
        // The plugin's volume is the only one with priority 10000.
        var profile = UnityEngine.Object.FindObjectsOfType<Volume>().Single(v => v.priority == 10000f).sharedProfile;
        var dof = profile.components.OfType<DepthOfField>().Single();
        var color = profile.components.OfType<ColorAdjustments>().Single();
        Assert.Equal(DepthOfFieldMode.Off, dof.focusMode.value);

        World.Run("key F", "frames 2");
        Assert.Equal(DepthOfFieldMode.Manual, dof.focusMode.value);
        // F sets the volume's mode to Manual while Describe reports Auto.
        Assert.Contains("dof=Auto", PhotoModeApi.Describe());

        World.Run("key Quote", "frames 2");
        Assert.Contains("aperture=f/4", PhotoModeApi.Describe());
        World.Run("key Semicolon", "key Semicolon", "key Semicolon", "frames 6");
        // Quote steps f/2.8 up to f/4. Three Semicolon presses then step down f/2.8, f/2, f/1.4.
        Assert.Contains("aperture=f/1.4", PhotoModeApi.Describe());

        World.Run("down RightBracket", "frames 60", "up RightBracket", "frames 2");
        Assert.Contains("dof=Manual", PhotoModeApi.Describe());
        // Holding RightBracket switches focus to Manual and pushes the far focus start past 10.
        Assert.True(dof.farFocusStart.value > 10f);

        World.Run("down Equals", "frames 60", "up Equals", "frames 2");
        Assert.True(color.active && color.postExposure.overrideState);
        // Sixty frames of Equals raise post exposure to about 1.5 and turn the colour adjustments
        // on.
        Assert.InRange(color.postExposure.value, 1.4f, 1.6f);

        World.Run("key V", "frames 2", "key V", "frames 2", "key V", "frames 2", "key V", "frames 2");
        // Four V presses take saturation to -100.
        Assert.Equal(-100f, color.saturation.value);
        World.Run("key Backspace", "frames 2");
        // Backspace resets every effect: depth of field goes off and the colour adjustments go
        // inactive.
        Assert.Equal(DepthOfFieldMode.Off, dof.focusMode.value);
        Assert.False(color.active);

        World.Run("key Escape", "frames 2");
        // Leaving removes the plugin's volume from the scene.
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Volume>(), v => v.priority == 10000f);
    }

    [Fact]
    public void CharacterHidesHoldsPosesAndKeepsHairLive()
    {
        World.Open();
        var player = World.Player;
        var cloth = player.GetComponentsInChildren<MagicaCloth>(true).Single();
        // Hair and cloth switch to unscaled updates while open, so they keep moving with time
        // stopped; leaving sets them back to Normal.
        Assert.Equal(ClothUpdateMode.Unscaled, cloth.SerializeData.updateMode);

        World.Run("key C", "frames 2");
        // C hides the character by setting forceRenderingOff on every renderer, including inactive
        // ones; a second C clears it.
        Assert.All(player.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff));
        World.Run("key C", "frames 2");
        Assert.All(player.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.forceRenderingOff));

        World.Run("key N", "frames 2");
        // N picks the Idle pose and turns the animator off while the pose is held.
        Assert.Equal("Idle", PhotoModeApi.PoseClip);
        Assert.False(player._Animator.enabled);
        // Shift with N steps through the poses from Idle to no pose, and a second press goes on to
        // MagicLightning.
        World.Run("down LeftShift", "key N", "frames 2", "up LeftShift", "frames 2");
        Assert.Null(PhotoModeApi.PoseClip);
        World.Run("down LeftShift", "key N", "frames 2", "up LeftShift", "frames 2");
        Assert.Equal("MagicLightning", PhotoModeApi.PoseClip);
        var moment = PhotoModeApi.PoseMoment;
        World.Run("down Period", "frames 30", "up Period", "frames 2");
        // Holding Period for 30 frames advances the pose moment by 0.1 to 0.15. The clip is
        // sampled at 1.5 times that moment, so a moment of 0.1 is sampled at 0.15.
        Assert.InRange(PhotoModeApi.PoseMoment - moment, 0.1f, 0.15f);
        Assert.Equal(PhotoModeApi.PoseMoment * 1.5f, AnimationClip.Sampled[player.gameObject].time, 3);

        // Hidden weapons: the blades go off while the body stays on.
        World.Run("key G", "frames 2", "key G", "frames 2", "key G", "frames 2");
        Assert.True(PhotoModeApi.PoseWeaponsHidden);
        Assert.True(player.CurrentWeapon.WeaponAttachments.HandWeaponMeshes[0].forceRenderingOff);
        Assert.False(player.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single().forceRenderingOff);

        // A hit drops the pose and gives the animator back.
        World.Run("hit 5", "frames 2");
        Assert.Null(PhotoModeApi.PoseClip);
        Assert.True(player._Animator.enabled);
        Assert.False(player.CurrentWeapon.WeaponAttachments.HandWeaponMeshes[0].forceRenderingOff);

        World.Run("key Escape", "frames 2");
        Assert.Equal(ClothUpdateMode.Normal, cloth.SerializeData.updateMode);
    }

    [Fact]
    public void PanelHidesAndFollowsTheLastDevice()
    {
        World.Open();
        // "screen" returns the panel's current text, so the checks read what is drawn.
        var screen = World.Run("screen");
        Assert.Contains("PHOTO MODE", screen);
        Assert.Contains("Time stopped", screen);
        Assert.Contains("P  take photo", screen);
        // The panel follows the game's language; one with no table stays English.
        Assert.Contains("拍照模式", World.Run("language ChineseSimplified", "frames 2", "screen"));
        // Japanese has no table here, so the panel stays in English.
        Assert.Contains("PHOTO MODE", World.Run("language Japanese", "frames 2", "screen"));
        World.Run("language English");
        // A small right-stick nudge switches the prompts to the pad's A, and K switches them back
        // to P.
        World.Run("stick right 0.5 0", "frames 2", "stick right 0 0", "frames 2");
        Assert.Contains("A  take photo", World.Run("screen"));
        World.Run("key K", "frames 2");
        Assert.Contains("P  take photo", World.Run("screen"));
        // H hides the panel, so its title leaves the screen text.
        World.Run("key H", "frames 2");
        Assert.False(PhotoModeApi.PanelShown);
        Assert.DoesNotContain("PHOTO MODE", World.Run("screen"));
    }

    [Fact]
    public void PhotosGoToTheFolderAndNeverOverwrite()
    {
        World.Open();
        // Existing photos are counted first; the folder may not exist yet.
        var before = Directory.Exists(World.Photos) ? Directory.GetFiles(World.Photos) : new string[0];
        // P and pad A each save one photo, so two new files are expected.
        World.Run("key P", "frames 2", "pad a", "frames 2");
        var files = Directory.GetFiles(World.Photos).OrderBy(f => f).ToArray();
        Assert.Equal(before.Length + 2, files.Length);
        // Two photos within one second: the second gets " (2)"; across a second boundary the stamps differ.
        var added = files.Except(before).Select(Path.GetFileNameWithoutExtension).ToArray();
        // Removing " (2)" merges the two names of a same-second pair. The result must be either
        // two distinct stamps or exactly one suffixed file.
        var stamps = added.Select(f => f.Replace(" (2)", "")).Distinct().Count();
        Assert.True(stamps == 2 || added.Count(f => f.EndsWith(" (2)")) == 1, string.Join(" | ", added));
        var png = File.ReadAllBytes(files[^1]);
        // The newest file by name must begin with the expected header bytes. Its width, read
        // big-endian from bytes 16 to 19 where the PNG header holds it, must be 1920.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, png[..4]);
        Assert.Equal(1920, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);

        // The panel is not drawn on the frame the photo is taken.
        World.Run("key P", "frames 2");
        Assert.DoesNotContain("PHOTO MODE", World.Run("screen"));

        // F11 while playing takes one without opening photo mode.
        World.Run("key Escape", "frames 2");
        var count = Directory.GetFiles(World.Photos).Length;
        // F11 outside photo mode adds exactly one photo and leaves photo mode closed.
        World.Run("key F11", "frames 2");
        Assert.False(PhotoModeApi.Active);
        Assert.Equal(count + 1, Directory.GetFiles(World.Photos).Length);
    }

    [Fact]
    public void ViewAndAChordOpensStraightAwayAndSpendsThePress()
    {
        World.Fresh();
        // Pressing A five frames into a View hold opens photo mode at once and marks the View
        // press as used.
        World.Run("paddown view", "frames 5", "pad a", "frames 2");
        Assert.True(PhotoModeApi.Active);
        Assert.True(PhotoModeApi.ViewUsed);
        // The spent press doesn't close it again on its hold.
        World.Run("frames 60");
        Assert.True(PhotoModeApi.Active);
        World.Run("padup view", "frames 2");
        Assert.False(PhotoModeApi.ViewUsed);
    }

    [Fact]
    public void CommandFileRunsOnlyWithDevCommandsOn()
    {
        World.Fresh();
        var file = Path.Combine(Paths.BepInExRootPath, "photomode_cmd.txt");
        // The file asks to open photo mode, but with Commands off 40 frames pass and nothing
        // happens.
        File.WriteAllText(file, "on\n");
        World.Run("frames 40");
        Assert.False(PhotoModeApi.Active);
        // Once Commands is on, the file is read, photo mode opens and the file is deleted.
        World.Entry<bool>("Dev", "Commands").Value = true;
        try
        {
            World.Run("frames 40");
            Assert.True(PhotoModeApi.Active);
            Assert.False(File.Exists(file));
            // The blank line is passed over, "status" is answered in the log and "off" closes
            // photo mode.
            File.WriteAllText(file, "\nstatus\noff\n");
            World.Run("frames 40");
            Assert.False(PhotoModeApi.Active);
            Assert.Contains(World.Logged, l => l.StartsWith("[Photo mode] > status: photo mode=Standalone"));
        }
        finally
        {
            // Commands is turned off again even after a failure, so later tests run without the
            // command file.
            World.Entry<bool>("Dev", "Commands").Value = false;
        }
    }
}
