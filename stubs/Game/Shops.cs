// Stand-in for the game's definition tables (spells, buffs, shop goods, headwear, items) as plain rows, its shops,
// the backpack's spell and headwear lists, the spells' casting and the buffs that run on an actor over time.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

namespace GameDef
{
    public partial class Config
    {
        /// <summary>The heal spell's own recovery buff, and the buffs the spells copy.</summary>
        public const int HealBuff = 10001, BuffTemplate = 86;

        static T Row<T>(Il2CppSystem.Collections.Generic.Dictionary<int, T> table, int id, T fallback)
            => table != null && table.TryGetValue(id, out var row) ? row : fallback;

        /// <summary>The game's tables as it loads them: each row in its list and by its id.</summary>
        public static Config Tables()
        {
            var c = new Config
            {
                Magic = new(), _MagicByID = new(), Buff = new(), _BuffByID = new(), Headwear = new(), _HeadwearByID = new(),
                Item = new(), _ItemByID = new(), _ShopItemInfoByID = new(), Transfer = new(), _TransferByID = new(),
            };
            foreach (var m in new[]
            {
                new MagicDefine { ID = 1, SortID = 1, Type = nameof(MagicType.Attack), NameID = 2011, DescriptionID = 2012, Icon = "icon_magic_bolt", Consumption = "20", nPower = "1", nPowerRogue = "1", NeedMental = "6", Rarity = "1" },
                new MagicDefine { ID = 2, SortID = 2, Type = nameof(MagicType.Heal), NameID = 2001, DescriptionID = 2002, Icon = "icon_magic_heal", Consumption = "30", nPower = "1", nPowerRogue = "1", NeedMental = "8", Rarity = "1" },
                new MagicDefine { ID = 14, SortID = 14, Type = nameof(MagicType.Buff), NameID = 2141, DescriptionID = 2142, Icon = "icon_magic_oath", Consumption = "40", nPower = "1", nPowerRogue = "1", NeedMental = "12", Rarity = "2" },
            })
            {
                c.Magic.Add(m);
                c._MagicByID[m.ID] = m;
            }
            foreach (var b in new[]
            {
                // The heal: a thousandth of the life every 0.04 s for 8 s. The oath: attack and defence up for 30 s.
                new BuffDefine { ID = HealBuff, BuffID = "10001", Name = "Recovery", MyBuffType = nameof(BuffHPRecoverPercent), Time = 8f, Frequency = 0.04f, Value = 0.001f, IsTimeBuff = true, Icon = "icon_buff_hp_recover", Overlap = "0" },
                new BuffDefine { ID = BuffTemplate, BuffID = "86", Name = "Attack and defence up", MyBuffType = nameof(BuffAttackAndDefenceUp), Time = 30f, Value = 1.1f, IsTimeBuff = true, Icon = "icon_buff_attack_up", Overlap = "0" },
                new BuffDefine { ID = PioneerOath.OathBuff, BuffID = "90", Name = "Oath", MyBuffType = nameof(BuffAttackAndDefenceUp), Time = 30f, Value = 1.1f, IsTimeBuff = true, Icon = "icon_buff_attack_up", Overlap = "0" },
            })
            {
                c.Buff.Add(b);
                c._BuffByID[b.ID] = b;
            }
            // A plain helmet; headwear copied from it wears its model.
            var helmet = new HeadwearDefine { ID = 8, NameID = 3008, DescriptionID = 3009, Icon = "icon_headwear_8", Model = "c_Arrisa_Armor18_Hat01" };
            c.Headwear.Add(helmet);
            c._HeadwearByID[helmet.ID] = helmet;
            var potion = new ItemDefine { ID = 1001, NameID = 4001, Type = "Consumable", Icon = "icon_item_1001", MaxCount = "20", SellPrice = "50" };
            c.Item.Add(potion);
            c._ItemByID[potion.ID] = potion;
            // The grocery (shop 1001) sells potions and the helmet.
            foreach (var s in new[]
            {
                new ShopItemInfoDefine { ID = 1001001, ShopID = 1001, GoodsType = ItemType.None, ItemID = potion.ID, ItemCount = -1, Price = 300, PriceItemType = ItemType.Money },
                new ShopItemInfoDefine { ID = 1001002, ShopID = 1001, GoodsType = ItemType.Headwear, ItemID = helmet.ID, ItemCount = 1, Price = 2500, PriceItemType = ItemType.Money },
            })
                c._ShopItemInfoByID[s.ID] = s;
            foreach (var t in Transfers.Rows)
            {
                c.Transfer.Add(t);
                c._TransferByID[t.ID] = t;
            }
            return c;
        }
    }

    public partial class HeadwearDefine
    {
        /// <summary>The name of the renderer its model is drawn with.</summary>
        public string Model;
    }
}

public partial class ShopManager
{
    public int CurrentShopId;

    /// <summary>A new save's shops: each shop's goods from the table as it is loaded.</summary>
    static ArchiveDef.ShopSystemData Stock()
    {
        var data = new ArchiveDef.ShopSystemData { _ShopList = new() };
        var shops = new Dictionary<int, ArchiveDef.Shop>();
        foreach (var kv in GlobalConfig.ConfigData._ShopItemInfoByID)
        {
            if (!shops.TryGetValue(kv.Value.ShopID, out var shop))
                data._ShopList.Add(shops[kv.Value.ShopID] = shop = new ArchiveDef.Shop { _ItemList = new() });
            shop._ItemList.Add(new ArchiveDef.ShopItemInfo { _GoodsDefineId = kv.Key, _ItemDefineId = kv.Value.ItemID, _ShopItemDefine = kv.Value });
        }
        return data;
    }

    /// <summary>The saved shop whose goods belong to shop <paramref name="id"/>.</summary>
    public ArchiveDef.Shop Saved(int id)
    {
        foreach (var shop in ShopSystemData._ShopList)
            foreach (var item in shop._ItemList)
                if (item._ShopItemDefine?.ShopID == id) return shop;
        return null;
    }

    /// <summary>Opens shop <paramref name="id"/> with its saved goods that are not sold out; false when there is no such shop.</summary>
    bool Open(int id)
    {
        var shop = Saved(id);
        if (shop == null) return false;
        CurrentShopId = id;
        CurrentShop = new CurrentShopData { ShopItemsDic = new() };
        foreach (var item in shop._ItemList)
            if (item._ShopItemDefine.ItemCount < 0 || item._BoughtCount < item._ShopItemDefine.ItemCount)
                CurrentShop.ShopItemsDic[item._GoodsDefineId] = item;
        return true;
    }
}

public partial class BackPackManager
{
    /// <summary>The save's spells (the bolt, the heal and the oath from the start) and headwear.</summary>
    public Il2CppSystem.Collections.Generic.List<ArchiveDef.MagicInfo> Magic = new(new[]
    {
        new ArchiveDef.MagicInfo { DefineId = 1, UniqueId = 3, ItemID = 1, ItemCount = 1 },
        new ArchiveDef.MagicInfo { DefineId = 2, UniqueId = 1, ItemID = 2, ItemCount = 1 },
        new ArchiveDef.MagicInfo { DefineId = 14, UniqueId = 2, ItemID = 14, ItemCount = 1 },
    });
    public Il2CppSystem.Collections.Generic.List<ArchiveDef.HeadwearInfo> Headwear = new();
    public int NextUniqueId = 100;
}

public partial class MagicSystem
{
    static bool Owned(int id)
    {
        var magic = BackPackManager.Instance?.GetMagicList();
        if (magic != null)
            foreach (var info in magic)
                if (info.DefineId == id) return true;
        return false;
    }

    /// <summary>The action of the spell being cast, by its kind, on the local player.</summary>
    void Run(GameDef.MagicType type)
    {
        var caster = LocalPlayerController._Instance_k__BackingField?.MainActor;
        if (type == GameDef.MagicType.Heal) new PartReform { _Owner = caster }.UseSuccess();
        else if (type == GameDef.MagicType.Buff) new PioneerOath { _Owner = caster }.UseSuccess();
        else if (type == GameDef.MagicType.Attack && caster) Shoot(caster);
    }

    /// <summary>The last shot fired.</summary>
    public static Transform LastShot;

    /// <summary>A bolt leaves the caster's chest in the game's shot direction.</summary>
    static void Shoot(Player caster)
    {
        var muzzle = caster.transform.position + Vector3.up * 1.4f;
        var dir = new PlayerUtility().GetDefaultShootDir(caster, muzzle, 0f, 30f);
        LastShot = new GameObject("Bolt").AddComponent<Bullet>().transform;
        LastShot.SetPositionAndRotation(muzzle, Quaternion.LookRotation(dir));
    }
}

public partial class MagicBase
{
    public Player _Owner;
}

public partial class PartReform
{
    /// <summary>The heal puts its recovery buff on the caster.</summary>
    public void UseSuccess() => _Owner?._MyBuffController?.AddBuff(GameDef.Config.HealBuff);
}

public partial class PioneerOath
{
    public const int OathBuff = 90;
}

/// <summary>An actor's buffs: each added from its define, run while the game's frames run, gone when its time is up.</summary>
public partial class BuffController
{
    static readonly List<BuffController> Running = new();
    public IActor Owner;

    public BuffController() { }

    public BuffController(IActor owner)
    {
        Owner = owner;
        if (Running.Count == 0) EngineLoop.BeforeUpdate.Add(RunAll);
        Running.Add(this);
    }

    Buff Add(int id)
    {
        var define = GlobalConfig.ConfigData?._BuffByID;
        if (define == null || !define.TryGetValue(id, out var model)) return null;
        Buff buff = model.MyBuffType switch
        {
            nameof(BuffHPRecoverPercent) => new BuffHPRecoverPercent(),
            nameof(BuffHPRecover) => new BuffHPRecover(),
            nameof(BuffAttackAndDefenceUp) => new BuffAttackAndDefenceUp(),
            nameof(BuffPoison) => new BuffPoison(),
            _ => new Buff(),
        };
        buff.Model = model;
        buff.Owner = Owner;
        buff.MaxTime = model.Time.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A buff added again starts over.
        BuffDic[id] = buff;
        return buff;
    }

    void Stop(int id)
    {
        if (BuffDic.TryGetValue(id, out var buff)) buff._IsEnd = "true";
        BuffDic.Remove(id);
    }

    static void RunAll()
    {
        Running.RemoveAll(c => c.Owner is null || !c.Owner);
        foreach (var c in Running.ToArray()) c.Run(Time.deltaTime);
    }

    void Run(float dt)
    {
        var ended = new List<int>();
        // Taken apart first: a buff's refresh may add or stop buffs.
        foreach (var kv in System.Linq.Enumerable.ToList(BuffDic))
        {
            var buff = kv.Value;
            buff.Elapsed += dt;
            var m = buff.Model;
            if (m.Frequency > 0f)
                for (; buff.Ticked + m.Frequency <= Math.Min(buff.Elapsed, m.Time) + 1e-5f; buff.Ticked += m.Frequency)
                    buff.Refresh();
            if (m.IsTimeBuff && buff.Elapsed >= m.Time) ended.Add(kv.Key);
        }
        foreach (var id in ended) Stop(id);
    }
}

public partial class Buff
{
    public IActor Owner;
    public float Elapsed, Ticked;

    /// <summary>The buff's own refresh, on its frequency.</summary>
    internal void Refresh()
    {
        if (this is BuffHPRecoverPercent percent) percent.OnFixedRefresh();
        else if (this is BuffHPRecover flat) flat.OnFixedRefresh();
        else if (this is BuffPoison poison) poison.OnFixedRefresh();
    }

    protected float MaxHp => Owner is Player p ? p.HpMax : Owner is Logic.Monster m ? m.HpMax : 0f;

    /// <summary>Gives the owner <paramref name="hp"/> life, up to its maximum.</summary>
    protected void Heal(float hp)
    {
        if (Owner is Player p) p.Hp = Math.Min(p.HpMax, p.Hp + hp);
        else if (Owner is Logic.Monster m) m.Hp = Math.Min(m.HpMax, m.Hp + hp);
    }
}
