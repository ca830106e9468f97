/*
 * Defines the two ally spells, a heal over time and an Attack and Defense buff, as static data,
 * along with the formulas that scale them by spell power. It also holds the lookups that recognise
 * them by spell id, kind, shop item id, icon name, buff id or text id. Every lookup scans the
 * two-entry All array and returns the first match, or null or false when nothing matches.
 */
using System;
using AILimitCoop.Net;
using AILimitCoop.Util;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AILimitCoop.Game
{
    public static class AllySpellCatalog
    {
        /// <summary>
        /// Radius in world units; InRange compares squared distances against 12 * 12 = 144, so no
        /// square root is taken.
        /// </summary>
        public const float Range = 12f;
        public const int Shop = 1001;

        /// <summary>
        /// Backed by a byte so the kind fits AllySpellMsg.Kind and can be cast straight back when a
        /// message arrives.
        /// </summary>
        public enum Kind : byte
        {
            Heal = 1,
            Buff = 2,
        }

        /// <summary>
        /// Id is the new spell define and BaseId the existing one it is copied from; BuffId is the
        /// buff with the real effect, LookBuffId the copy put on other players' characters, and
        /// BuffTemplateId the existing buff both are copied from.
        /// </summary>
        public sealed class Spell
        {
            public Kind Kind;
            public string Key;
            public string Name;
            public string NameZh;
            public string Description;
            public string DescriptionZh;
            public string IconName;
            public int Id;
            public int BaseId;
            public int NameTextId;
            public int DescriptionTextId;
            public int MemoryTextId;
            public int BuffId;
            public int BuffTemplateId;
            public int LookBuffId;
            public int ShopId;
            public int ShopItemId;
            public int Price;
        }

        /// <summary>
        /// Default heal: a tick every 0.04 s for 8 s, 0.0016 per tick; GiveBuff replaces the
        /// per-tick value with HealPerTickFor on each cast.
        /// </summary>
        public const float HealPerTick = 0.0016f;
        public const float HealSeconds = 8f;
        public const float HealTickSeconds = 0.04f;
        public const float BuffMultiplier = 1.10f;
        public const float BuffSeconds = 30f;
        public const int OathBuffId = 90;
        /// <summary>
        /// Upper bound for ClampPower, which every power formula below goes through.
        /// </summary>
        public const float MaxSpellPower = 400f;

        public static readonly Spell Heal = new Spell
        {
            Kind = Kind.Heal,
            Key = "kindred-mending",
            Id = 990401,
            BaseId = 2,
            IconName = "icon_mod_kindred_mending",
            Name = "Kindred Mending",
            NameZh = "同袍修复",
            Description = "A Blader healing art, reworked so it no longer stops at the caster. Burns Mud energy to close wounds slowly, restoring Life over time to the caster and to allies nearby.",
            DescriptionZh = "刃者的治疗术式，经改良后不再只作用于施术者。燃烧原浆能量缓慢愈合伤口，使施术者与附近的同伴逐渐回复生命。",
            NameTextId = 900094001,
            DescriptionTextId = 900094002,
            MemoryTextId = 900094003,
            BuffId = 990411,
            BuffTemplateId = 10001,
            LookBuffId = 990413,
            ShopId = Shop,
            ShopItemId = 9904011,
            Price = 4000,
        };

        public static readonly Spell Buff = new Spell
        {
            Kind = Kind.Buff,
            Key = "kindred-oath",
            Id = 990402,
            BaseId = 14,
            IconName = "icon_mod_kindred_oath",
            Name = "Kindred Oath",
            NameZh = "同袍之誓",
            Description = "A Trailblazer oath, spoken for everyone standing close. For a short time, the caster and allies nearby gain Attack and Defense.",
            DescriptionZh = "先驱者的誓约，为身旁的每一个人立下。短时间内，施术者与附近的同伴提升攻击力与防御力。",
            NameTextId = 900094004,
            DescriptionTextId = 900094005,
            MemoryTextId = 900094006,
            BuffId = 990412,
            BuffTemplateId = 86,
            LookBuffId = 990414,
            ShopId = Shop,
            ShopItemId = 9904021,
            Price = 6000,
        };

        /// <summary>
        /// 8 / 0.04 = 200 ticks, times 0.0016 = 0.32 in total at the default per-tick value.
        /// </summary>
        public static float HealTotal { get { return HealPerTick * (HealSeconds / HealTickSeconds); } }

        public static readonly Spell[] All = { Heal, Buff };

        /// <summary>
        /// NaN and infinities become 0; anything else is held to 0..400, e.g. 650 gives 400 and -3
        /// gives 0.
        /// </summary>
        public static float ClampPower(float power) { return float.IsFinite(power) ? Math.Clamp(power, 0f, MaxSpellPower) : 0f; }
        /// <summary>
        /// Total heal share grows linearly from 0.20 at power 0 to 0.40 at power 400; power 200
        /// gives 0.30.
        /// </summary>
        public static float HealShare(float power) { return 0.20f + ClampPower(power) / 2000f; }
        /// <summary>
        /// Spreads the share over the 200 ticks, e.g. power 200 gives 0.30 / 200 = 0.0015 per tick.
        /// </summary>
        public static float HealPerTickFor(float power) { return HealShare(power) / (HealSeconds / HealTickSeconds); }
        /// <summary>
        /// Multiplier from 1.05 at power 0 up to 1.15 at power 400; power 200 gives 1.10, the
        /// default BuffMultiplier.
        /// </summary>
        public static float BuffMultiplierFor(float power) { return 1.05f + ClampPower(power) / 4000f; }

        public static Spell ById(int id)
        {
            foreach (Spell spell in All)
                if (spell.Id == id) return spell;
            return null;
        }

        public static Spell ByKind(Kind kind)
        {
            foreach (Spell spell in All)
                if (spell.Kind == kind) return spell;
            return null;
        }

        public static Spell ByShopItem(int shopItemId)
        {
            foreach (Spell spell in All)
                if (spell.ShopItemId == shopItemId) return spell;
            return null;
        }

        public static Spell ByIcon(string icon)
        {
            foreach (Spell spell in All)
                if (spell.IconName == icon) return spell;
            return null;
        }

        /// <summary>
        /// True for both the real and the look buff id of either spell.
        /// </summary>
        public static bool IsModBuff(int buffId)
        {
            foreach (Spell spell in All)
                if (spell.BuffId == buffId || spell.LookBuffId == buffId) return true;
            return false;
        }

        /// <summary>
        /// False whenever the two points are on different levels, or the squared distance is NaN,
        /// infinite or negative; exactly 12 units (144) still counts as in range.
        /// </summary>
        public static bool InRange(float sqrDistance, bool sameLevel)
        {
            return sameLevel && float.IsFinite(sqrDistance) && sqrDistance >= 0f && sqrDistance <= Range * Range;
        }

        /// <summary>
        /// A name text id gives the name; the description and memory text ids both give the same
        /// description; any other id gives null.
        /// </summary>
        public static string Text(int id, bool chinese)
        {
            foreach (Spell spell in All)
            {
                if (id == spell.NameTextId) return chinese ? spell.NameZh : spell.Name;
                if (id == spell.DescriptionTextId || id == spell.MemoryTextId)
                    return chinese ? spell.DescriptionZh : spell.Description;
            }
            return null;
        }
    }
}
