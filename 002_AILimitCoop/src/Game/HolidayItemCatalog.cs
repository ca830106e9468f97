/*
 * Holds a fixed catalog of four holiday cosmetics and an empty list of treats, and looks entries
 * up by define id, shop item id, icon name or text id. Every lookup is a linear scan of All or
 * Treats that returns the first match, or null. Each item carries its placement on the head
 * (scale, height, forward offset, then yaw and pitch) and a lining region that InLining tests
 * points against. InShop decides sale by the yearly window. InSeason compares month-and-day
 * numbers, so a window may wrap past the year's end.
 */
using System;

namespace AILimitCoop.Game
{
    // Holiday cosmetics. They are defines built from a base helmet, with their own
    // attachment pose, the base renderers to hide, a lining area on the head, and a
    // yearly shop window.
    public static class HolidayItemCatalog
    {
        /// <summary>
        /// One cosmetic entry, filled in by object initializers below; fields left unset keep their
        /// defaults, so Yaw and Pitch are 0 unless given.
        /// </summary>
        public sealed class Item
        {
            public int Id;
            public int BaseId;
            public string Key;
            public string IconName;
            public int NameTextId, DescriptionTextId, MemoryTextId;
            public string Name;
            public string Description;
            public string Memory;
            public string NameZh, DescriptionZh, MemoryZh;
            public string[] HideRenderers;  // renderer-name filter for the base hat
            public bool HideAll;
            public float Scale;             // uniform scale for the attachment
            public float Height;            // y above the head bone
            public float Forward;           // local +z along the head
            public float Yaw;               // about y
            public float Pitch;             // about x, after Yaw
            /// <summary>
            /// Negative infinity by default, so any finite y passes the height test in InLining.
            /// </summary>
            public float LiningMinY = float.NegativeInfinity;
            public float LiningX;
            public float LiningZ;
            // a radius of 0 keeps the whole column
            public float LiningRadius;
            public float LiningInset = 0.006f;
            /// <summary>
            /// The lining colour as three bytes, each 0 to 255.
            /// </summary>
            public byte LiningR = 24;
            public byte LiningG = 19;
            public byte LiningB = 30;
            /// <summary>
            /// True by default; each item below except WitchHat sets it false.
            /// </summary>
            public bool Lined = true;

            public int ShopId;
            public int ShopItemId;
            public int Price;
            public int StartMonth;
            public int StartDay;
            public int EndMonth;
            public int EndDay;
            /// <summary>
            /// True only when the item is lined, y is strictly above LiningMinY, and the point's
            /// x-z distance from (LiningX, LiningZ) is strictly less than LiningRadius. With
            /// WitchHat, (0.3, 0, 0) gives dx 0.272 and dz 0.009, and 0.0741 is less than 0.2704,
            /// so it is in. Any point with y at or below -0.44 is out.
            /// </summary>
            public bool InLining(float x, float y, float z)
            {
                if (!Lined || y <= LiningMinY) return false;
                // Skips the distance check, so every point above LiningMinY counts.
                if (LiningRadius <= 0f) return true;
                float dx = x - LiningX, dz = z - LiningZ;
                // Squared distance is compared with squared radius, which avoids a square root.
                return dx * dx + dz * dz < LiningRadius * LiningRadius;
            }
        }

        /// <summary>
        /// The shop id that every catalog item below is sold in.
        /// </summary>
        public const int GrayrhinoGrocery = 1001;

        /// <summary>
        /// The only lined item, with a window of Oct 1 to Nov 15. That window does not wrap, since
        /// 1001 is at most 1115.
        /// </summary>
        public static readonly Item WitchHat = new Item
        {
            Id = 990301,
            BaseId = 8,
            Key = "witch-hat",
            IconName = "icon_mod_witchhat",
            NameTextId = 900093001, DescriptionTextId = 900093002, MemoryTextId = 900093003,
            Name = "Witch Hat",
            Description = "A wide, crooked hat, patched many times over. A small crystal is sewn into the band.",
            Memory = "Sewn from weathered scraps for a forgotten night of masks from the Old World. " +
                     "Even now, the crystal on its band gives off a faint, stubborn light.\n\n" +
                     "A seasonal item from AI LIMIT Together.",
            NameZh = "女巫帽",
            DescriptionZh = "一顶宽檐歪斜的帽子，补过很多次。帽带上缝着一小块晶体。",
            MemoryZh = "以风化的碎布缝成，为了旧世界一个早已被遗忘的面具之夜。直到如今，帽带上的晶体仍固执地发着微光。\n\n" +
                       "来自 AI LIMIT Together 的节日物品。",
            HideRenderers = new[] { "c_Arrisa_Armor18_Hat01" },
            Scale = 0.26f,
            Height = 0.19f,
            Forward = 0.0f,
            LiningMinY = -0.44f,
            LiningX = 0.028f,
            LiningZ = -0.0090f,
            LiningRadius = 0.52f,
            LiningInset = 0.006f,
            LiningR = 24,
            LiningG = 19,
            LiningB = 30,
            ShopId = GrayrhinoGrocery, ShopItemId = 9903011, Price = 1500,
            StartMonth = 10, StartDay = 1,
            EndMonth = 11, EndDay = 15,
        };

        /// <summary>
        /// Sold over the same window as WitchHat.
        /// </summary>
        public static readonly Item PumpkinHead = new Item
        {
            Id = 990302,
            BaseId = 8,
            Key = "pumpkin-head",
            IconName = "icon_mod_pumpkinhead",
            NameTextId = 900093004, DescriptionTextId = 900093005, MemoryTextId = 900093006,
            Name = "Pumpkin Head",
            Description = "A rounded helm shaped like an Old World pumpkin, with a jagged face cut through the front.",
            Memory = "Molded from hardened Mud and scrap, then painted a faded orange to mimic a crop that no longer grows. " +
                     "The maker meant the face to be frightening, though most who see it simply laugh.\n\n" +
                     "A seasonal item from AI LIMIT Together.",
            NameZh = "南瓜头",
            DescriptionZh = "一顶圆形头盔，形似旧世界的南瓜，正面刻穿了一张参差的脸。",
            MemoryZh = "以硬化的原浆与废料塑成，再涂上褪色的橙色，模仿一种早已不再生长的作物。制作者本想让这张脸显得吓人，可大多数见到它的人只是笑了。\n\n" +
                       "来自 AI LIMIT Together 的节日物品。",
            HideRenderers = new[] { "c_Arrisa_Armor18_Hat01" },
            Lined = false,
            Scale = 0.18f,
            Height = 0.11f,
            Forward = 0.02f,
            ShopId = GrayrhinoGrocery, ShopItemId = 9903021, Price = 1500,
            StartMonth = 10, StartDay = 1,
            EndMonth = 11, EndDay = 15,
        };

        /// <summary>
        /// Its window of Dec 1 to Jan 6 crosses the new year: start 1201 is greater than end 106,
        /// so InSeason takes its wrapping branch.
        /// </summary>
        public static readonly Item BranchAntlers = new Item
        {
            Id = 990303,
            BaseId = 8,
            Key = "branch-antlers",
            IconName = "icon_mod_branchantlers",
            NameTextId = 900093010, DescriptionTextId = 900093011, MemoryTextId = 900093012,
            Name = "Crystal Antlers",
            Description = "A black headband with antlers of pale blue crystal, hung with little baubles and holly berries.",
            Memory = "Found in the rubble of the Old World, still fixed to a black headband. Nobody knows what they were for, "
                   + "only that someone wore them through the longest night of the year, so the story goes. The pale crystal "
                   + "catches what little light reaches the ruins, which is how they were found at all.\n\n"
                   + "A seasonal item from AI LIMIT Together.",
            NameZh = "晶石鹿角",
            DescriptionZh = "一条黑色发箍，上面是淡蓝色晶体的鹿角，挂着小小的彩球和冬青果。",
            MemoryZh = "在旧世界的瓦砾中被找到，仍固定在一条黑色发箍上。没有人知道它们的用途，只听说曾有人在一年中最长的夜里戴着它们。淡色的晶体映着废墟里仅有的一点光，它们才得以被发现。\n\n"
                     + "来自 AI LIMIT Together 的节日物品。",
            HideRenderers = new[] { "c_Arrisa_Armor18_Hat01" },
            Lined = false,
            Scale = 0.18f,
            Height = 0.16f,
            Forward = 0.0f,
            ShopId = GrayrhinoGrocery, ShopItemId = 9903031, Price = 1500,
            StartMonth = 12, StartDay = 1,
            EndMonth = 1, EndDay = 6,
        };

        /// <summary>
        /// A Forward of -0.115 moves it toward the head's local -z. A Yaw of 180 turns it about y,
        /// then a Pitch of 20 tilts it about x.
        /// </summary>
        public static readonly Item RibbonBow = new Item
        {
            Id = 990304,
            BaseId = 8,
            Key = "ribbon-bow",
            IconName = "icon_mod_ribbonbow",
            NameTextId = 900093013, DescriptionTextId = 900093014, MemoryTextId = 900093015,
            Name = "Patchwork Ribbon",
            Description = "A big red bow sewn from scraps, worn at the back of the head. A little bell hangs from its knot.",
            Memory = "Stitched together from whatever red cloth could still be found, patch over patch, with a sprig of holly "
                   + "and a bell that has lost most of its shine. Whoever made it never learned what the ribbon was for, "
                   + "only that it was once tied around gifts.\n\n"
                   + "A seasonal item from AI LIMIT Together.",
            NameZh = "拼布蝴蝶结",
            DescriptionZh = "用碎布缝成的大红蝴蝶结，戴在脑后。结上挂着一只小铃铛。",
            MemoryZh = "用还能找到的红布一块块缝补而成，缀着一枝冬青和一只几乎失去光泽的铃铛。做它的人从不知道丝带原本的用途，只知道它曾被系在礼物上。\n\n"
                     + "来自 AI LIMIT Together 的节日物品。",
            HideRenderers = new[] { "c_Arrisa_Armor18_Hat01" },
            Lined = false,
            Scale = 0.11f,
            Height = 0.13f,
            Forward = -0.115f,
            Yaw = 180f,
            Pitch = 20f,
            ShopId = GrayrhinoGrocery, ShopItemId = 9903041, Price = 1500,
            StartMonth = 12, StartDay = 1,
            EndMonth = 1, EndDay = 6,
        };

        /// <summary>
        /// Every item lookup and Text scan this array in this order. An item missing here can't be
        /// found, and where ids repeat, the earlier entry wins.
        /// </summary>
        public static readonly Item[] All = { WitchHat, PumpkinHead, BranchAntlers, RibbonBow };

        /// <summary>
        /// Like Item but with no placement or lining. AllYear lets InShop ignore the dates.
        /// </summary>
        public sealed class Treat
        {
            public int Id;
            public int BaseId;
            public string Key;
            public string IconName;
            public int NameTextId, DescriptionTextId, MemoryTextId;
            public string Name;
            public string Description;
            public string Memory;
            public string NameZh, DescriptionZh, MemoryZh;
            public int ShopId;
            public int ShopItemId;
            public int Price;
            public int StartMonth;
            public int StartDay;
            public int EndMonth;
            public int EndDay;
            public bool AllYear;
        }

        /// <summary>
        /// Empty, so the treat lookups always return null and Text only resolves item text.
        /// </summary>
        public static readonly Treat[] Treats = Array.Empty<Treat>();

        public static Treat TreatById(int id)
        {
            // The first treat with the id wins; null if none has it.
            foreach (var t in Treats) if (t.Id == id) return t;
            return null;
        }

        public static Treat TreatByShopItem(int id)
        {
            // Matches on ShopItemId, not Id.
            foreach (var t in Treats) if (t.ShopItemId == id) return t;
            return null;
        }

        public static Treat TreatByIcon(string name)
        {
            // A null or empty name returns null before the scan, so a treat can't match on an
            // empty IconName.
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var t in Treats) if (t.IconName == name) return t;
            return null;
        }

        public static bool InShop(Treat treat, DateTime localDate)
        {
            // Null is never in the shop. An AllYear treat always is, whatever the date.
            return treat != null && (treat.AllYear ||
                InSeason(localDate, treat.StartMonth, treat.StartDay, treat.EndMonth, treat.EndDay));
        }

        public static Item ByDefine(int id)
        {
            // Matches on the define id (Id), not BaseId.
            foreach (var item in All) if (item.Id == id) return item;
            return null;
        }

        public static Item ByShopItem(int id)
        {
            foreach (var item in All) if (item.ShopItemId == id) return item;
            return null;
        }

        public static Item ByIcon(string name)
        {
            // As with treats, a null or empty name never matches.
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var item in All) if (item.IconName == name) return item;
            return null;
        }

        // the text one of the catalog's text ids resolves to, or null when the id
        // isn't one of the catalog's
        public static string Text(int id, bool chinese)
        {
            // Items are scanned before treats, and within an entry the name id is checked before
            // the description and memory ids. So an id shared by two fields resolves to the first
            // checked.
            foreach (var item in All)
            {
                // chinese picks the Zh string; otherwise the English one.
                if (id == item.NameTextId) return chinese ? item.NameZh : item.Name;
                if (id == item.DescriptionTextId) return chinese ? item.DescriptionZh : item.Description;
                if (id == item.MemoryTextId) return chinese ? item.MemoryZh : item.Memory;
            }
            foreach (var t in Treats)
            {
                if (id == t.NameTextId) return chinese ? t.NameZh : t.Name;
                if (id == t.DescriptionTextId) return chinese ? t.DescriptionZh : t.Description;
                if (id == t.MemoryTextId) return chinese ? t.MemoryZh : t.Memory;
            }
            return null;
        }

        /// <summary>
        /// Unlike the treat overload, items have no all-year flag, so the window always applies.
        /// </summary>
        public static bool InShop(Item item, DateTime localDate)
        {
            return item != null && InSeason(localDate, item.StartMonth, item.StartDay, item.EndMonth, item.EndDay);
        }

        /// <summary>
        /// Encodes each date as month times 100 plus day, so Jan 3 is 103 and Dec 1 is 1201. Only
        /// month and day are read; the year and time of day are ignored. Both ends of the window
        /// are inclusive.
        /// </summary>
        private static bool InSeason(DateTime localDate, int startMonth, int startDay, int endMonth, int endDay)
        {
            int date = localDate.Month * 100 + localDate.Day;
            int start = startMonth * 100 + startDay;
            int end = endMonth * 100 + endDay;
            // When start is at most end, the date must lie between them. Otherwise the window
            // wraps the year, so either side matches. For BranchAntlers, Jan 3 gives 103, which is
            // at most 106, so it is in season; Jun 1 gives 601, which is neither at least 1201 nor
            // at most 106, so it is not.
            return start <= end ? date >= start && date <= end : date >= start || date <= end;
        }
    }
}
