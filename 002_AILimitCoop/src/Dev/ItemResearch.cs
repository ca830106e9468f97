/*
 * Developer console commands that read and change the game's live item data. Items formats each
 * loaded item definition as one line and keeps those matching a filter. Clone copies an existing
 * definition under a new id into both the id lookup and the item list. Slots can equip a backpack
 * item, then reports the six item slots and how many of each treat in HolidayItemCatalog the
 * player holds. Buffs lists the local player's active buffs. Every command returns its report as a
 * string, and localized names go through Text, which falls back to the numeric id.
 */
using System.Text;
using AILimitCoop.Game;
using AILimitCoop.Util;
using GameDef;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AILimitCoop.Dev;

/// <summary>Runtime item definition / backpack research.</summary>
internal static class ItemResearch
{
    /// <summary>`itemtab`: dump every UTAB item definition from the game's loaded config.</summary>
    public static string Items(string? filter)
    {
        Config? cfg = GlobalConfig.ConfigData;
        // A missing config and a missing item list both end here, before any output is built.
        if (cfg?.Item == null)
            return "iteminfo: config not loaded";
        var sb = new StringBuilder();
        int shown = 0, total = 0;
        foreach (ItemDefine it in cfg.Item)
        {
            if (it == null)
                continue;
            total++;
            // The filter searches this whole formatted line, so it can match any field, including
            // the localized name and description text.
            string line =
                $"ITEM id={it.ID} type={it.Type} sort={it.SortType} name='{Text(it.NameID)}' icon={it.Icon} max={it.MaxCount} store={it.MaxStorageCount} " +
                $"infinite={it.IsInfinite} rarity={it.RarityLevel} sell={it.SellPrice} effect='{Text(it.EffectDescriptionID)}' desc='{Text(it.DescriptionID)}'";
            // An empty or null filter keeps every item; otherwise the match is a case-insensitive
            // substring test, so filter "rarity=3" also matches "rarity=30".
            if (string.IsNullOrEmpty(filter) || line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                sb.Append('\n').Append(line);
                shown++;
            }
        }
        // The header is inserted at the front only after the loop, because the shown and total
        // counts are known only then; total leaves out null entries.
        sb.Insert(0, $"iteminfo: shown {shown} of {total}");
        AILimitCoop.Util.Log.Info("[Item research] " + sb);
        return sb.ToString();
    }
    /// <summary>`itemclone src newId`: register a vanilla item definition under a fresh Coop id.</summary>
    public static string Clone(int src, int id)
    {
        Config? cfg = GlobalConfig.ConfigData;
        var by = cfg?._ItemByID;
        // The source must exist and the new id must be free; an existing id is reported and left
        // untouched, not overwritten.
        if (by == null || !by.ContainsKey(src))
            return $"itemclone: no such source";
        if (by.ContainsKey(id))
            return $"itemclone: {id} exists";
        ItemDefine from = by[src];
        // Only the fields set here carry over from the source, and ID takes the new id.
        var c = new ItemDefine
        {
            ID = id,
            SortID = from.SortID,
            NameID = from.NameID,
            SortType = from.SortType,
            RarityLevel = from.RarityLevel,
            SellPrice = from.SellPrice,
            SellPrice2 = from.SellPrice2,
            SellPrice3 = from.SellPrice3,
            Icon = from.Icon,
            MaxCount = from.MaxCount,
            IsInfinite = from.IsInfinite,
            MaxStorageCount = from.MaxStorageCount,
            CannotStore = from.CannotStore,
            AutoSupplyFromStorage = from.AutoSupplyFromStorage,
            NotInheriting = from.NotInheriting,
            FragmentDisplaceCount = from.FragmentDisplaceCount,
            IsCloseView = from.IsCloseView,
            Type = from.Type,
            PaperInfo = from.PaperInfo,
            MemoryDescriptionID = from.MemoryDescriptionID,
            EffectDescriptionID = from.EffectDescriptionID,
            DescriptionID = from.DescriptionID
        };
        by[id] = c;
        // The clone goes into both the id dictionary and the item list, so lookups by id and loops
        // over the list, such as Items, both see it.
        cfg!.Item?.Add(c);
        return $"itemclone {src} -> {id} type={c.Type}";
    }
    /// <summary>`itemslots equip item slot`: equip the first backpack item with the given id into the given item slot, then
    /// report the runtime backpack item slot table and the held count of each treat.</summary>
    public static string Slots(string arg)
    {
        BackPackManager? bp = BackPackManager.Instance;
        if (bp == null)
            return "itemslots: no backpack";
        // The expected form is "equip <itemId> <slot>"; any other argument skips equipping and
        // only reports.
        string[] f = (arg ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder();
        try
        {
            Il2CppSystem.Collections.Generic.List<ArchiveDef.ItemInfo>? items = bp.GetItemList();
            if (f.Length > 2 && f[0] == "equip")
            {
                // A non-numeric id or slot throws here, and the catch below turns it into an error
                // message.
                int wantItem = int.Parse(f[1]), slot = int.Parse(f[2]);
                foreach (ArchiveDef.ItemInfo? it in items!.Each())
                {
                    if (it != null && it.ItemID == wantItem)
                    {
                        // Slot numbers are 1-based: slot 1 maps to SlotPart.Item1 and slot 3 to
                        // Item1 + 2. Only the first backpack entry with that item id is equipped.
                        bp.ChangeEquip((BackPackManager.SlotPart)(BackPackManager.SlotPart.Item1 + (slot - 1)), it.UniqueId, false);
                        sb.Append($"equipped {wantItem} (u{it.UniqueId}) in item slot {slot}. ");
                        break;
                    }
                }
            }
            sb.Append("slots=[");
            Il2CppSystem.Collections.Generic.Dictionary<BackPackManager.SlotPart, int>? sl = bp.SlotList;
            for (int k = 0; k < 6; k++)
            {
                var part = (BackPackManager.SlotPart)(BackPackManager.SlotPart.Item1 + k);
                // -99 marks a slot part that is absent from SlotList. The item id stays -1 when no
                // backpack entry has that unique id.
                int u = sl != null && sl.ContainsKey(part) ? sl[part] : -99;
                int def = -1;
                foreach (ArchiveDef.ItemInfo? it in items!.Each())
                    if (it != null && it.UniqueId == u)
                    { def = it.ItemID; break; }
                sb.Append($" I{k + 1}:u{u}=d{def}");
            }
            sb.Append(" ] treats=");
            foreach (HolidayItemCatalog.Treat t in HolidayItemCatalog.Treats)
            {
                int n = 0;
                // A treat held in several backpack entries is summed, so stacks of 3 and 2 report
                // 5.
                foreach (ArchiveDef.ItemInfo? it in items!.Each())
                    if (it != null && it.ItemID == t.Id)
                        n += it.ItemCount;
                sb.Append($"{t.Key}:{n} ");
            }
        }
        catch (Exception e)
        {
            sb.Append(" error " + e.Message);
        }
        return sb.ToString();
    }
    /// <summary>`itembuffs`: the local Player's live buff list.</summary>
    public static string Buffs()
    {
        Player? p = GameState.LocalPlayer;
        if (p == null)
            return "itembuffs: no local player";
        var sb = new StringBuilder($"hp={p._ActorModel.HP.Value:0.#}/{p.GetHPMax():0.#} state={GameState.SafeStateName(p)} buffs=[");
        try
        {
            var dic = p._MyBuffController?.BuffDic;
            if (dic != null)
                foreach (var kv in dic)
                {
                    Buff b = kv.Value;
                    if (b == null)
                        continue;
                    string body = "";
                    // If reading one buff's model fails, its body stays empty and the rest of the
                    // list is still printed.
                    try
                    {
                        body = $"{b.Model?.ID}/{b.Model?.MyBuffType}/v{b.Model?.Value}/t{b.Model?.Time}/f{b.Model?.Frequency}";
                    }
                    catch
                    {
                    }
                    sb.Append($" {kv.Key}:{b.GetIl2CppType().Name}({body} left={b.LastTime:0.0})");
                }
        }
        catch (Exception e)
        {
            sb.Append(" error " + e.Message);
        }
        return sb.Append(" ]").ToString();
    }

    private static string Text(int id)
    {
        try
        {
            string? s = LocalizationManager.Instance?.GetCurLocal(id);
            // Newlines become spaces so each dumped definition stays on one output line. Empty
            // text falls back to the id number.
            return string.IsNullOrEmpty(s) ? id.ToString() : s.Replace('\n', ' ');
        }
        catch
        {
            return id.ToString();
        }
    }
}
