/*
 * Installs Harmony hooks that log calls to selected spell and magic-state methods and to four HP
 * methods of Player and ActorUtility, each with the frame number and current spell. On patches
 * only once. It adds a postfix to name-filtered declared methods of five types and a prefix to the
 * HP methods. It returns the count and names of patched methods, listing failures without counting
 * them. Post also logs local HP and keeps up to 400 lines in Seen.
 */
using System.Reflection;
using AILimitCoop.Game;
using AILimitCoop.Util;
using GameDef;
using HarmonyLib;
using UnityEngine;
using Log = AILimitCoop.Util.Log;

namespace AILimitCoop.Dev;

/// <summary>Dev-only: log magic/state method firings and HP changes.</summary>
internal static class MagicWatch
{
    //
    // members
    //
    private static Harmony? _h;
    /// <summary>
    /// Post adds lines only while the list holds fewer than 400; later calls are still written to
    /// the log.
    /// </summary>
    public static readonly List<string> Seen = new();

    //
    // public static
    //
    public static string On()
    {
        // A non-null Harmony instance marks the hooks as installed, so a second call patches
        // nothing.
        if (_h != null)
            return "magicwatch already on";
        _h = new Harmony("com.ailimit.coop.dev.magicwatch");
        var post = new HarmonyMethod(typeof(MagicWatch).GetMethod(nameof(Post), BindingFlags.NonPublic | BindingFlags.Static));
        int n = 0;
        var done = new List<string>();
        foreach (Type t in new[] { typeof(MagicBase), typeof(PartReform), typeof(PioneerOath), typeof(MagicSystem), typeof(PlayerUseMagicState) })
        foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
        {
            // Abstract and generic methods are skipped, as are property accessors,
            // MagicBase.UseSuccess and GetActionType on any of the types.
            if (m.IsAbstract || m.IsGenericMethod)
                continue;
            if (m.Name.StartsWith("get_") || m.Name.StartsWith("set_") || m.Name == "UseSuccess" && t == typeof(MagicBase) || m.Name == "GetActionType")
                continue;
            // MagicSystem and PlayerUseMagicState are each narrowed to the two methods named here.
            if (t == typeof(MagicSystem) && m.Name != "RunMagicAction" && m.Name != "GetConsumption")
                continue;
            if (t == typeof(PlayerUseMagicState) && m.Name != "OnEnter" && m.Name != "OnExit")
                continue;
            // A failed patch is recorded with its message, and the loop goes on with the next
            // method.
            try
            {
                _h.Patch(m, postfix: post);
                n++;
                done.Add(t.Name + "." + m.Name);
            }
            catch (Exception e)
            {
                done.Add(t.Name + "." + m.Name + "(failed " + e.Message + ")");
            }
        }
        // also the HP-change surface
        foreach (MethodInfo? hm in new[] {
            AccessTools.Method(typeof(Player), "IncreaseHp"), AccessTools.Method(typeof(Player), "ChangeHp"),
            AccessTools.Method(typeof(ActorUtility), "IncreaseHpByRate"), AccessTools.Method(typeof(Player), "BigHeal") })
        {
            // AccessTools.Method gives null when no method of that name is found, and that entry
            // is skipped.
            if (hm == null)
                continue;
            try
            {
                // The HP methods get a prefix, so each call is logged with its arguments before
                // its body runs.
                _h.Patch(hm, prefix: new HarmonyMethod(typeof(MagicWatch).GetMethod(nameof(HpPre), BindingFlags.NonPublic | BindingFlags.Static)));
                n++;
                done.Add(hm.DeclaringType!.Name + "." + hm.Name);
            }
            catch (Exception e)
            {
                done.Add(hm.Name + "(failed " + e.Message + ")");
            }
        }
        return $"magicwatch on: {n} methods: {string.Join(", ", done)}";
    }

    //
    // prefixes
    //
    private static void HpPre(MethodBase __originalMethod, object[] __args)
    {
        try
        {
            var spell = "?";
            try
            {
                MagicDefine? d = MagicSystem.CurrentMagicDefine; spell = d == null ? "none" : $"{d.ID}/{d.Type}";
            }
            catch { }
            // Arguments are joined with commas, with null ones shown as "null".
            var args = __args == null ? "" : string.Join(",", Array.ConvertAll(__args, x => x?.ToString() ?? "null"));
            Log.Info($"[Magic watch] {Time.frameCount} HP {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name}({args}) spell={spell} state={GameState.SafeStateName(GameState.LocalPlayer)}");
        }
        catch { }
    }

    //
    // private static
    //
    private static void Post(MethodBase __originalMethod)
    {
        try
        {
            var spell = "?";
            try
            {
                MagicDefine? d = MagicSystem.CurrentMagicDefine;
                spell = d == null ? "none" : $"{d.ID}/{d.Type}";
            }
            catch
            {
            }
            Player? p = GameState.LocalPlayer;
            // HP is rounded to a whole number, or shown as "-" when there is no local player.
            string hp = p == null ? "-" : $"{p._ActorModel.HP.Value:0}";
            string line = $"{Time.frameCount} {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name} spell={spell} hp={hp}";
            Log.Info("[Magic watch] " + line);
            if (Seen.Count < 400)
                Seen.Add(line);
        }
        catch
        {
        }
    }
}
