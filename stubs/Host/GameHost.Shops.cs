// The host's lines for the game's shops and spells: the player opens a shop, buys goods, wears headwear and casts
// a spell, each as the game does it.
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Host;

public sealed partial class GameHost
{
    static Player Me() => LocalPlayerController._Instance_k__BackingField?.MainActor;

    BackPackManager Bag() => BackPackManager.Instance ??= _managers.AddComponent<BackPackManager>();

    /// <summary>The player opens shop <paramref name="id"/>; prints its goods: goods id, name and price.</summary>
    string Shop(int id)
    {
        var shops = ShopManager.Instance;
        if (!shops.SetCurrentShop(id)) return $"no shop {id}";
        var sb = new StringBuilder($"shop {id}:\n");
        foreach (var kv in shops.CurrentShop.ShopItemsDic.OrderBy(kv => kv.Key))
            sb.AppendLine($"  {kv.Key} {GoodsName(kv.Value._ShopItemDefine)} {kv.Value._ShopItemDefine.Price}");
        return sb.ToString();
    }

    /// <summary>The goods' name as the game shows it (its text id where the game has no text).</summary>
    static string GoodsName(GameDef.ShopItemInfoDefine goods)
    {
        var c = GlobalConfig.ConfigData;
        int text = goods.GoodsType switch
        {
            GameDef.ItemType.Magic => c._MagicByID.TryGetValue(goods.ItemID, out var m) ? m.NameID : 0,
            GameDef.ItemType.Headwear => c._HeadwearByID.TryGetValue(goods.ItemID, out var h) ? h.NameID : 0,
            _ => c._ItemByID.TryGetValue(goods.ItemID, out var i) ? i.NameID : 0,
        };
        return LocalizationManager.Instance.GetCurLocal(text) ?? "#" + text;
    }

    /// <summary>The player buys goods <paramref name="goods"/> of the open shop: spells and headwear go to the backpack,
    /// the shop's save notes the purchase and the shop is shown again.</summary>
    string Buy(int goods)
    {
        var shops = ShopManager.Instance;
        if (shops.CurrentShop?.ShopItemsDic == null || !shops.CurrentShop.ShopItemsDic.TryGetValue(goods, out var item))
            return $"goods {goods} not on sale";
        var define = item._ShopItemDefine;
        var bag = Bag();
        if (define.GoodsType == GameDef.ItemType.Magic)
            bag.Magic.Add(new ArchiveDef.MagicInfo { DefineId = define.ItemID, ItemID = define.ItemID, ItemCount = 1, UniqueId = bag.NextUniqueId++ });
        else if (define.GoodsType == GameDef.ItemType.Headwear)
            bag.Headwear.Add(new ArchiveDef.HeadwearInfo { DefineId = define.ItemID, ItemID = define.ItemID, ItemCount = 1, UniqueId = bag.NextUniqueId++ });
        item._BoughtCount++;
        var saved = shops.Saved(shops.CurrentShopId)._ItemList;
        if (!saved.Contains(item)) saved.Add(item);
        shops.SetCurrentShop(shops.CurrentShopId);
        return $"bought {goods}: {GoodsName(define)}";
    }

    /// <summary>The player wears headwear <paramref name="id"/> from the backpack (0: takes it off).</summary>
    string Wear(int id)
    {
        var player = Me();
        if (!player) return "no player";
        if (id != 0 && !Bag().Headwear.Any(h => h.DefineId == id)) return $"headwear {id} not owned";
        player.ChangeHead(id, null);
        return $"wearing {id}";
    }

    /// <summary>The player casts spell <paramref name="id"/>: its define is the current spell, the body is in its
    /// use-magic state while the spell's action runs.</summary>
    string Cast(int id)
    {
        var player = Me();
        if (!player) return "no player";
        if (!GlobalConfig.ConfigData._MagicByID.TryGetValue(id, out var define)) return $"no spell {id}";
        Bag();
        if (!MagicSystem.ContainsMagic(id)) return $"spell {id} not owned";
        var magic = _managers.GetComponent<MagicSystem>() ?? _managers.AddComponent<MagicSystem>();
        MagicSystem.CurrentMagicDefine = define;
        var machine = player.Machine;
        var (state, name) = (machine.CurrentState, machine.CurrentStateName);
        (machine.CurrentState, machine.CurrentStateName) = (new PlayerUseMagicState(), nameof(PlayerUseMagicState));
        try { magic.RunMagicAction(Enum.Parse<GameDef.MagicType>(define.Type)); }
        finally { (machine.CurrentState, machine.CurrentStateName) = (state, name); }
        return define.Type == nameof(GameDef.MagicType.Attack) ? $"cast {id}: a bolt flies toward {MagicSystem.LastShot.forward}" : $"cast {id}";
    }
}
