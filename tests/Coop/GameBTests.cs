using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AILimitCoop;
using AILimitCoop.Game;
using AILimitCoop.Net;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace Coop.Tests;

/// <summary>Game/ part B: the patch installer, the ghost registry, the seasonal shop windows and
/// the monster side of the hit relay.</summary>
public class GameBTests
{
    [Fact]
    public void HooksApplyInstallsEveryPatchAndSkipsADisabledGroup()
    {
        _ = World.Runtime;
        var classes = typeof(Hooks).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0).ToList();
        int monster = classes.Count(t => Hooks.GroupOf(t) == "Monster");
        var decreaseHp = AccessTools.DeclaredMethod(typeof(Monster), nameof(Monster.DecreaseHp));
        string defaults = (string)CoopConfig.PatchGroups.DefaultValue;
        try
        {
            Reapply("Lifecycle, Ghost;Hit,overlay");
            Assert.Equal((classes.Count - monster, 0, monster), (Hooks.Applied, Hooks.Failed, Hooks.Skipped));
            Assert.DoesNotContain("com.ailimit.coop", (System.Collections.Generic.IEnumerable<string>)Harmony.GetPatchInfo(decreaseHp)?.Owners ?? Array.Empty<string>());

            Reapply(defaults);
            Assert.Equal((classes.Count, 0, 0), (Hooks.Applied, Hooks.Failed, Hooks.Skipped));
            Assert.Contains("com.ailimit.coop", Harmony.GetPatchInfo(decreaseHp).Owners);
        }
        finally { CoopConfig.PatchGroups.Value = defaults; }
    }

    private static void Reapply(string groups)
    {
        // Each method loses all of the co-op's patches at once, so no half-unpatched method is rebuilt.
        var harmony = new Harmony("com.ailimit.coop");
        foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            harmony.Unpatch(method, HarmonyPatchType.All, "com.ailimit.coop");
        Hooks.Applied = Hooks.Failed = Hooks.Skipped = 0;
        CoopConfig.PatchGroups.Value = groups;
        Hooks.Apply();
    }

    [Fact]
    public void GhostRegistryFindsRegisteredBodiesAndLetsZombiesExpire()
    {
        var ghost = new RemotePlayer(new Peer { Id = 7, Name = "gameb" });
        nint player = 0x7A0010, machine = 0x7A0020, late = 0x7A0030, hurtbox = 0x7A0040;
        GhostRegistry.RegisterPlayer(player, ghost);
        GhostRegistry.RegisterMachine(machine, ghost);
        GhostRegistry.RegisterHurtbox(hurtbox, ghost);
        Assert.True(GhostRegistry.IsGhostPlayer(player) && GhostRegistry.IsGhostMachine(machine));
        Assert.Same(ghost, GhostRegistry.ByHurtbox(hurtbox));
        Assert.False(GhostRegistry.IsGhostPlayer(machine) || GhostRegistry.IsGhostMachine(0));

        // Unregistered: its pointers stay ghosts as a zombie, a machine found later through its
        // owner too, until Prune sees the zombie's body gone.
        GhostRegistry.Unregister(ghost);
        GhostRegistry.RegisterMachineForOwner(late, player);
        Assert.Null(GhostRegistry.ByPlayer(player));
        Assert.True(GhostRegistry.IsGhostPlayer(player) && GhostRegistry.IsGhostMachine(late));
        GhostRegistry.Prune(100, 50f);
        Assert.False(GhostRegistry.IsGhostPlayer(player) || GhostRegistry.IsGhostMachine(machine) || GhostRegistry.IsGhostMachine(late));

        // Cleared: ten frames of grace, counted by Prune.
        GhostRegistry.RegisterPlayer(player, ghost);
        GhostRegistry.RegisterMachine(machine, ghost);
        GhostRegistry.Clear();
        GhostRegistry.Prune(109, 51f);
        Assert.True(GhostRegistry.IsGhostPlayer(player) && GhostRegistry.IsGhostMachine(machine));
        GhostRegistry.Prune(110, 51f);
        Assert.False(GhostRegistry.IsGhostPlayer(player) || GhostRegistry.IsGhostMachine(machine));
    }

    [Fact]
    public void SeasonalHatsSellOnlyWithinTheirDateWindows()
    {
        // Witch Hat and Pumpkin Head: Oct 1 - Nov 15. Antlers and Ribbon: Dec 1 - Jan 6, across the year.
        foreach (var hat in new[] { HolidayItemCatalog.WitchHat, HolidayItemCatalog.PumpkinHead })
        {
            Assert.Equal(HolidayItemCatalog.GrayrhinoGrocery, hat.ShopId);
            Assert.True(HolidayItemCatalog.InShop(hat, new DateTime(2025, 10, 1)));
            Assert.True(HolidayItemCatalog.InShop(hat, new DateTime(2025, 11, 15, 23, 59, 0)));
            Assert.False(HolidayItemCatalog.InShop(hat, new DateTime(2025, 9, 30)));
            Assert.False(HolidayItemCatalog.InShop(hat, new DateTime(2025, 11, 16)));
        }
        foreach (var hat in new[] { HolidayItemCatalog.BranchAntlers, HolidayItemCatalog.RibbonBow })
        {
            Assert.True(HolidayItemCatalog.InShop(hat, new DateTime(2025, 12, 1)));
            Assert.True(HolidayItemCatalog.InShop(hat, new DateTime(2026, 1, 6)));
            Assert.False(HolidayItemCatalog.InShop(hat, new DateTime(2026, 1, 7)));
            Assert.False(HolidayItemCatalog.InShop(hat, new DateTime(2025, 11, 30)));
        }
        Assert.False(HolidayItemCatalog.InShop((HolidayItemCatalog.Item)null, new DateTime(2025, 10, 31)));
    }
}
