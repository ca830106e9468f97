using System.Reflection;
using AILimitCoop.Util;

namespace AILimitCoop.Game;

public static partial class HolidayItems
{
    /// <summary>
    /// Adds each catalog hat to the game's headwear table as a copy of its base headwear (same
    /// stats and model; its own id, texts and icon), and its row in the shop table, then the treats.
    /// Each row is written only when its id is missing, so the two-second calls add it once. A hat
    /// whose base headwear is not loaded yet is skipped and tried again on a later call.
    /// </summary>
    private static void EnsureDefines()
    {
        var cfg = GlobalConfig.ConfigData;
        if (cfg == null) return;
        // A replaced config starts over, so a base still missing from it is reported again.
        if (cfg.Pointer != _config)
        {
            _config = cfg.Pointer;
            _missingBase = 0;
        }
        var heads = cfg._HeadwearByID;
        var shopItems = cfg._ShopItemInfoByID;
        if (heads == null || shopItems == null) return;

        int missing = 0;
        foreach (var item in HolidayItemCatalog.All)
        {
            if (!heads.ContainsKey(item.Id))
            {
                if (!heads.ContainsKey(item.BaseId)) { missing++; continue; }
                var def = new GameDef.HeadwearDefine();
                CopyDefine(heads[item.BaseId], def);
                def.ID = item.Id;
                def.NameID = item.NameTextId;
                def.DescriptionID = item.DescriptionTextId;
                def.MemoryDescriptionID = item.MemoryTextId;
                def.Icon = item.IconName;
                // Both the ID dictionary and the list get the row, so lookups through either see it.
                heads[item.Id] = def;
                cfg.Headwear?.Add(def);
                DefinesAdded++;
                Log.Info($"[Holiday items] {item.Name} added to the headwear table as {item.Id} (a copy of {item.BaseId})");
            }
            // The shop row sells one hat for Price in money; Stock puts it on sale within its season.
            if (!shopItems.ContainsKey(item.ShopItemId))
            {
                shopItems[item.ShopItemId] = new GameDef.ShopItemInfoDefine
                {
                    ID = item.ShopItemId, ShopID = item.ShopId, GoodsType = GameDef.ItemType.Headwear,
                    ItemID = item.Id, ItemCount = 1, Price = item.Price, AdditionalItemId = 0,
                    PriceItemType = GameDef.ItemType.Money, PriceItemID = 0, PriceItemCount = 0,
                    AddEvent = new GameDef.ShopEventInfo { EventId = 0, EventState = 0 },
                    RemoveEvent = new GameDef.ShopEventInfo { EventId = 0, EventState = 0 },
                };
            }
        }
        EnsureTreats(cfg);

        // Logged when more bases are missing than last time, not on every retry.
        if (missing > _missingBase)
            Log.Warn($"[Holiday items] {missing} hat(s) wait for their base headwear to load");
        _missingBase = missing;
    }

    /// <summary>Copies every field of a define the game declares onto another of the same type.</summary>
    private static void CopyDefine(object from, object to)
    {
        const BindingFlags own = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        var type = from.GetType();
        foreach (var p in type.GetProperties(own))
            if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0) p.SetValue(to, p.GetValue(from));
        foreach (var f in type.GetFields(own))
            if (!f.IsInitOnly) f.SetValue(to, f.GetValue(from));
    }
}
