/*
 * Developer commands for inspecting spell and buff data and a player's live buff state. Run dumps
 * the loaded magic or buff definitions as one line each and filters them the same way as the item
 * dump. Test can add or stop a buff or set HP, on the local player or on the first ghost. It then
 * reports HP and every active buff with its timers and, for three buff types, the attached effect
 * object. Text resolves localization ids and falls back to the number.
 */
using System.Text;
using AILimitCoop.Game;
using AILimitCoop.Util;
using GameDef;
using UnityEngine;

namespace AILimitCoop.Dev;

/// <summary>Runtime spell / buff research.</summary>
internal static class MagicResearch
{
    //
    // `magicinfo [magic|buff] [filter]`: dump every UTAB magic or buff definition from the game's own loaded config
    //
    public static string Run(string? arg)
    {
        // Splitting into at most two parts keeps the rest of the argument as one filter, so "magic
        // fire bolt" filters on "fire bolt".
        string[] a = (arg ?? "").Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // With no argument the command dumps magic with no filter. Any first word other than
        // "buff" also dumps magic, though the header shows the word as typed.
        string? kind = a.Length > 0 ? a[0] : "magic", filter = a.Length > 1 ? a[1] : null;
        Config? cfg = GlobalConfig.ConfigData;
        if (cfg == null)
            return "magicinfo: config not loaded";
        var sb = new StringBuilder();
        int shown = 0, total = 0;
        if (kind == "buff")
        {
            foreach (BuffDefine? b in cfg.Buff)
            {
                if (b == null)
                    continue;
                total++;
                // Buff lines print the Name field directly rather than resolving it through Text.
                string line =
                    $"BUFF id={b.ID} buffId={b.BuffID} name={b.Name} type={b.MyBuffType} time={b.Time} dissipate={b.DissipateTime} " +
                    $"freq={b.Frequency} value={b.Value} overlap={b.Overlap} cantAdd={b.CantAdd} detach={b.Detach} timeBuff={b.IsTimeBuff} " +
                    $"canSave={b.CanSave} icon={b.Icon}";
                // Only a null filter keeps everything; otherwise the match is a case-insensitive
                // substring test on the whole line.
                if (filter == null || line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sb.Append('\n').Append(line);
                    shown++;
                }
            }
        }
        else
        {
            foreach (MagicDefine? m in cfg.Magic)
            {
                if (m == null)
                    continue;
                total++;
                string line =
                    $"MAGIC id={m.ID} type={m.Type} faction={m.FactionsType} name='{Text(m.NameID)}' cost={m.Consumption} power={m.nPower} " +
                    $"rogue={m.nPowerRogue} disorder={m.DisorderValue} need={m.NeedStrength}/{m.NeedSkill}/{m.NeedMental} rarity={m.Rarity} " +
                    $"dlc={m.DLCMagic} icon={m.Icon} desc='{Text(m.DescriptionID)}'";
                if (filter == null || line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sb.Append('\n').Append(line);
                    shown++;
                }
            }
        }
        // The counts are known only after the loop, so the header is inserted at the front last.
        sb.Insert(0, $"magicinfo {kind}: shown {shown} of {total}");
        AILimitCoop.Util.Log.Info("[Magic research] " + sb);
        return sb.ToString();
    }

    //
    // `magictest [add id|stop id|hp fraction|fx]` / `ghost <cmd...>`: exercise the LOCAL player's buff machinery live & report state
    //
    public static string Test(string? arg)
    {
        string[] f = (arg ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Player? p = GameState.LocalPlayer;
        // A leading "ghost" switches the target to the first ghost's player component and drops
        // that word, so "ghost add 12" then runs as "add 12".
        if (f.Length > 0 && f[0] == "ghost")
        {
            CoopRuntime rt = CoopRuntime.Instance!;
            p = rt != null && rt.Ghosts.Count > 0 ? rt.Ghosts.All[0]?.PlayerComp : null;
            f = f.Length > 1 ? f[1..] : Array.Empty<string>();
        }
        // The same message is returned whether the local player or the ghost is missing.
        if (p == null)
            return "magictest: no local player";
        var sb = new StringBuilder();
        try
        {
            BuffController? bc = p._MyBuffController;
            // At most one of add, stop and hp applies per call, since each tests the first word.
            // The buff report below is printed in every case.
            if (f.Length > 1 && f[0] == "add")
            {
                Buff? b = bc?.AddBuff(int.Parse(f[1]));
                sb.Append($"added {f[1]}: {b?.GetIl2CppType().Name ?? "null"}. ");
            }
            if (f.Length > 1 && f[0] == "stop")
            {
                bc?.StopBuff(int.Parse(f[1]));
                sb.Append($"stopped {f[1]}. ");
            }
            if (f.Length > 1 && f[0] == "hp")
            {
                // InvariantCulture makes "0.5" parse the same under any system locale. With max HP
                // 200, a fraction of 0.5 sets HP to 100.
                float v = float.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture);
                p._ActorModel.HP.Value = p.GetHPMax() * v;
            }
            sb.Append($"hp={p._ActorModel.HP.Value:0.#}/{p.GetHPMax():0.#}");
            sb.Append(" buffs=[");
            var dic = bc?.BuffDic;
            if (dic != null)
                foreach (var kv in dic)
                {
                    Buff b = kv.Value;
                    if (b == null)
                        continue;
                    string body = "";
                    try
                    {
                        body = $"{b.Model?.ID}/{b.Model?.MyBuffType}/v{b.Model?.Value}";
                    }
                    catch
                    {
                    }
                    string fx = "";
                    try
                    {
                        // The three casts are tried in order and the first non-null effect object
                        // is used. Buffs of other types get no fx part.
                        GameObject? g = b.TryCast<BuffHPRecoverPercent>()?._EffectGO ?? b.TryCast<BuffAttackAndDefenceUp>()?._EffectGO ?? b.TryCast<BuffHPRecover>()?._EffectGO;
                        if (g != null)
                        {
                            // The parent is shown as a path relative to the player's transform
                            // when PathUnder returns one, otherwise by its own name, or as "-"
                            // when there is no parent.
                            fx = $" fx={g!.name} on={g.activeInHierarchy} layer={g.layer} parent={(g.transform.parent == null ? "-" : MonsterFxSync.PathUnder(g.transform.parent, p.transform) ?? g.transform.parent!.name)}";
                            // `magictest fx` : dump the effect object's every child renderer
                            if (f.Length > 0 && f[0] == "fx")
                            {
                                // Passing true includes renderers on inactive objects, so hidden
                                // parts of the effect are listed too.
                                foreach (Renderer? r in g!.GetComponentsInChildren<Renderer>(true).Each())
                                {
                                    if (r == null)
                                        continue;
                                    var ps = "";
                                    try
                                    {
                                        global::UnityEngine.ParticleSystem? pss = r.GetComponent<global::UnityEngine.ParticleSystem>();
                                        if (pss != null)
                                            ps = $" ps(play={pss.isPlaying} n={pss.particleCount} sim={pss.main.simulationSpace})";
                                    }
                                    catch
                                    {
                                    }
                                    // on is true only when the renderer is enabled and its object
                                    // is active in the hierarchy.
                                    fx += $" [{r.name} {r.GetIl2CppType().Name} on={r.enabled && r.gameObject.activeInHierarchy} vis={r.isVisible} layer={r.gameObject.layer} mat={r.sharedMaterial?.shader?.name}{ps}]";
                                }
                            }
                        }
                    }
                    catch (Exception e0)
                    {
                        // An error while inspecting effects is reported inside this buff's entry,
                        // and the loop continues with the next buff.
                        fx = " fx?" + e0.Message;
                    }
                    sb.Append($" {kv.Key}:{b.GetIl2CppType().Name}({body} t={b.LastTime:0.0}/{b.MaxTime:0.0} end={b._IsEnd}{fx})");
                }
            sb.Append(" ]");
        }
        catch (Exception e)
        {
            sb.Append(" error " + e.Message);
        }
        return sb.ToString();
    }

    private static string Text(int id)
    {
        try
        {
            string? s = LocalizationManager.Instance?.GetCurLocal(id);
            // Empty or failed lookups return the id as text. Newlines are flattened so a dump line
            // is never split.
            return string.IsNullOrEmpty(s) ? id.ToString() : s.Replace('\n', ' ');
        }
        catch
        {
            return id.ToString();
        }
    }
}
