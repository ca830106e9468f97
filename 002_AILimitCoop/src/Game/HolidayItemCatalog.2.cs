/*
 * Holds the seasonal head items as static data and answers lookups over them. ByDefine,
 * ByShopItem, ByIcon and Text each scan All in order and return the first match, or null when
 * nothing matches. InShop turns a calendar day and an item's sale window into month*100+day
 * numbers, so the year plays no part. Item carries the text, shop, placement and sale values, plus
 * InLining, a test of a point against the item's lining region.
 */
using System;

namespace AILimitCoop.Game
{
    /// <summary>
    ///     The seasonal items the mod adds: their ids, texts, shop rows, placement
    ///     on the head and the dates they are on sale.
    /// </summary>
    public static class HolidayItemCatalog
    {
        /// <summary>The shop whose sale list carries the items.</summary>
        public const int GrayrhinoGrocery = 1001;

        /// <summary>
        /// The lining values describe a vertical cylinder around (0.028, -0.009) in X/Z with radius
        /// 0.52, cut off below y = -0.44; InLining tests points against it.
        /// </summary>
        public static readonly Item WitchHat = new Item
        {
            Id = 990301,
            BaseId = 8,
            Key = "witch-hat",
            IconName = "icon_mod_witchhat",
            NameTextId = 900093001, DescriptionTextId = 900093002, MemoryTextId = 900093003,
            Name = "Witch Hat",
            Description =
                "A crooked, much-mended witch's hat with a faintly glowing crystal on its band.",
            Memory =
                "Stitched together from scraps by someone who still remembered Halloween. " +
                "However dark the night, the little crystal on its band never quite stops glowing.\n\n" +
                "A seasonal item from AI LIMIT Together.",
            NameZh = "女巫帽",
            DescriptionZh = "一顶歪斜、补丁累累的女巫帽，帽带上的晶体微微发光。",
            MemoryZh = "由仍记得万圣节的人用碎布缝制而成。无论夜有多黑，帽带上的小晶体始终微微发光。" +
                "\n\n来自 AI LIMIT Together 的节日物品。",
            HideRenderers = new [] { "c_Arrisa_Armor18_Hat01" },
            Scale = 0.26f, Height = 0.19f, Forward = 0.000f, Yaw = 0f,
            LiningMinY = -0.440f, LiningX = 0.028f, LiningZ = -0.009f, LiningRadius = 0.52f,
            LiningInset = 0.006f, LiningR = 24, LiningG = 19, LiningB = 30,
            ShopId = GrayrhinoGrocery, ShopItemId = 9903011, Price = 1500,
            StartMonth = 10, StartDay = 1, EndMonth = 11, EndDay = 15,
        };

        /// <summary>
        /// Lined is false here, so InLining returns false for every point and the lining fields
        /// keep their defaults.
        /// </summary>
        public static readonly Item PumpkinHead = new Item
        {
            Id = 990302,
            BaseId = 8,
            Key = "pumpkin-head",
            IconName = "icon_mod_pumpkinhead",
            NameTextId = 900093004, DescriptionTextId = 900093005, MemoryTextId = 900093006,
            Name = "Pumpkin Head",
            Description =
                "A hollowed-out jack-o'-lantern worn over the head. Its carved grin is cut clean through.",
            Memory =
                "Carved for a night when people once hid their faces so the restless dead would pass them by. " +
                "Whatever still walks these ruins does not seem to mind the disguise.\n\n" +
                "A seasonal item from AI LIMIT Together.",
            NameZh = "南瓜头",
            DescriptionZh = "一颗掏空的南瓜灯，可整个套在头上。刻出的狞笑完全镂空。",
            MemoryZh = "为一个夜晚而雕：那一夜，人们曾遮住面孔，让游荡的亡者从身旁走过。如今仍在这片废墟中游走的东西，似乎并不在意这份伪装。" +
                "\n\n来自 AI LIMIT Together 的节日物品。",
            HideRenderers = new [] { "c_Arrisa_Armor18_Hat01" },
            Lined = false,
            Scale= 0.18f, Height = 0.11f, Forward = 0.02f, Yaw = 0f,
            ShopId = GrayrhinoGrocery, ShopItemId = 9903021, Price = 1500,
            StartMonth = 10, StartDay = 1, EndMonth = 11, EndDay = 15,
        };

        /// <summary>
        /// Every lookup and the shop and save code scan only this array, so an item missing from it
        /// is invisible to all of them; on duplicate ids the earlier entry wins.
        /// </summary>
        public static readonly Item[] All = { WitchHat, PumpkinHead };

        /// <summary>One seasonal item.</summary>
        public sealed class Item
        {
            /// <summary>
            /// Matched against the head slot's EquipmentDefineId when dressing, written as the shop
            /// row's item id, and checked against the backpack to tell whether the player owns it.
            /// </summary>
            public int    Id;
            public int    BaseId;
            /// <summary>
            /// Forms the hat object's name ("ModHoliday_" + Key) and, with hyphens removed, the
            /// embedded icon file name: "witch-hat" gives "icon_witchhat.png".
            /// </summary>
            public string Key;
            public string IconName;
            /// <summary>
            /// Text ids answered by Text; each must be distinct from every other item's text ids,
            /// or the first match shadows the rest.
            /// </summary>
            public int    NameTextId;
            public int    DescriptionTextId;
            public int    MemoryTextId;

            public string Name;
            public string Description;
            public string Memory;

            /// <summary>
            /// Returned in place of the English strings when Text is asked for Chinese.
            /// </summary>
            public string NameZh;
            public string DescriptionZh;
            public string MemoryZh;

            public string[] HideRenderers;    // renderers of the worn head piece that the hat takes the place of
            public bool     HideAll;          // hide every other head renderer as well
            /// <summary>
            /// When false, InLining is false for every point whatever the lining values.
            /// </summary>
            public bool     Lined = true;
            /// <summary>
            /// Scale is uniform local scale; Height and Forward are offsets along world up and the
            /// body's horizontal facing; Yaw is in degrees about up. Refit overwrites the first
            /// three.
            /// </summary>
            public float    Scale;
            public float    Height;
            public float    Forward, Yaw;

            /// <summary>
            /// Centre and radius of the lining cylinder in X/Z; a radius of zero or less drops the
            /// radial limit.
            /// </summary>
            public float LiningX, LiningZ, LiningRadius;
            /// <summary>
            /// Negative infinity lets any y pass unless an item sets a floor.
            /// </summary>
            public float LiningMinY = float.NegativeInfinity;
            public float LiningInset = 0.006f;
            public byte  LiningR = 24, LiningG = 19, LiningB = 30;

            /// <summary>
            /// ShopId picks the shop whose opening stocks the item; ShopItemId keys its row in the
            /// sale list and identifies the row when cleaning saves; Price shows up in the stock
            /// log.
            /// </summary>
            public int ShopId;
            public int ShopItemId;
            public int Price;
            public int StartMonth, StartDay, EndMonth, EndDay;   // opens on start date, closes on end date, both inclusive

            /// <summary>
            /// Both comparisons are strict, so boundary points are outside. Example for the witch
            /// hat at (0.3, 0, 0.2): dx 0.272 and dz 0.209 give 0.0740 + 0.0437 = 0.1177 &lt;
            /// 0.2704, so inside; at y = -0.5 the floor test fails.
            /// </summary>
            public bool InLining(float x, float y, float z) =>
                Lined && y > LiningMinY && (LiningRadius <= 0 ||
                                            (x - LiningX) * (x - LiningX) + (z - LiningZ) * (z - LiningZ)
                                            < LiningRadius * LiningRadius);
        }

        /// <summary>
        /// An empty head slot reaches here as -1, which matches no item and yields null.
        /// </summary>
        public static Item ByDefine(int id)
        {
            foreach (Item c in All)
            {
                if (c.Id == id)
                {
                    return c;
                }
            }
            return null;
        }

        public static Item ByShopItem(int id)
        {
            foreach (Item c in All)
            {
                if (c.ShopItemId == id)
                {
                    return c;
                }
            }

            return null;
        }

        public static Item ByIcon(string name)
        {
            // A null or empty name returns null before the scan.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            foreach (Item c in All)
            {
                if (c.IconName == name)
                {
                    return c;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks the name, description and memory ids of each item in turn; null tells the caller
        /// the id is not one of ours.
        /// </summary>
        public static string Text(int id, bool chinese)
        {
            foreach (Item c in All)
            {
                if (id == c.NameTextId)
                {
                    return chinese ? c.NameZh : c.Name;
                }

                if (id == c.DescriptionTextId)
                {
                    return chinese ? c.DescriptionZh : c.Description;
                }

                if (id == c.MemoryTextId)
                {
                    return chinese ? c.MemoryZh : c.Memory;
                }
            }

            return null;
        }

        /// <summary>
        ///     Whether the item is on sale on the given calendar day. A window whose
        ///     start lies after its end wraps over the year end.
        /// </summary>
        public static bool InShop(Item item, DateTime localDate)
        {
            if (item == null)
            {
                return false;
            }

            // Month*100+day keeps calendar order because days never reach 100: October 31 gives
            // 1031, which lies between 1001 and 1115 for the current items.
            int today = localDate.Month * 100 + localDate.Day;
            int start = item.StartMonth * 100 + item.StartDay;
            int end = item.EndMonth * 100 + item.EndDay;
            // Example: a window from 1215 to 115 wraps, so January 3 (103) passes through the end
            // test and December 20 (1220) through the start test.
            if (start > end)
            {
                return today >= start || today <= end;
            }

            return today >= start && today <= end;
        }
    }
}
