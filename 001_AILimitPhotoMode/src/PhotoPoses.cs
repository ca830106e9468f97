/*
 * Lists the game's own animation clips offered as poses, each with display names, a clip name, a
 * moment and an armed flag. The clip name must match a clip in the character's animator; otherwise
 * PoseHold.Set returns false and changes nothing. The moment is a fraction from 0 to 1 that
 * PoseHold multiplies by the clip's length. NameOf and LabelOf index this array with bounds checks
 * and return an empty string when the index is out of range.
 */
using UnityEngine;

namespace AILimitPhotoMode
{
    /// <summary>
    /// The game's own clips offered as poses: an English and a Chinese name,
    /// the clip, the moment of it to hold and whether the pose is armed.
    /// </summary>
    internal static class PhotoPoses
    {
        /// <summary>
        /// A pose's index is its position in this array. For example, Kneel's moment of 0.9 on a
        /// 2-second clip samples 1.8 s in PoseHold.Tick. The Kneel entry omits armed, so it takes
        /// the constructor's default of false.
        /// </summary>
        public static readonly Pose[] All =
        {
            new Pose("Stand", "站立", "Idle", 0.3f, armed: true),
            new Pose("Stand, no weapon", "空手站立", "UnarmedIdle", 0.3f, armed: false),

            new Pose("Look round", "环顾", "SpecialIdle2", 0.3f, armed: true),
            new Pose("Hand to head", "扶额", "SpecialIdle3", 0.65f, armed: true),
            new Pose("Arms crossed", "抱臂", "StoryAlert", 0.3f, armed: false),
            new Pose("Look out", "远眺", "Survey", 0.5f, armed: false),
            new Pose("Hand raised", "举手", "CallStone", 0.6f, armed: false),

            new Pose("Offer", "递出", "GiveItem", 0.5f, armed: false),
            new Pose("Hand on heart", "抚胸", "Trade", 0.5f, armed: false),
            new Pose("Show", "展示", "ShowItem", 0.5f, armed: false),

            new Pose("Embrace", "拥抱", "Hug", 0.6f, armed: false),
            new Pose("Press", "按压", "PressButton", 0.5f, armed: false),

            new Pose("Enchant", "附魔", "Enchantment", 0.5f, armed: true),
            new Pose("Empower", "强化", "MagicBuff", 0.5f, armed: true),

            new Pose("Kneel", "跪下", "RestOn", 0.9f),
            new Pose("Pray", "祈祷", "Blessed_Idle", 0.5f, armed: false),
            new Pose("Bow in prayer", "俯首祈祷", "Blessed", 0.4f, armed: false),
            new Pose("Kneel, cupped hands", "跪地捧手", "Branch_Breed", 0.35f, armed: false),
            new Pose("Kneel, hand down", "跪地按手", "Branch_Link", 0.5f, armed: false),
            new Pose("Crouch", "蹲下", "Branch_Rest", 0.5f, armed: false),
            new Pose("Bound", "被缚", "BeTied", 0.5f, armed: false),
            new Pose("Weary", "疲惫", "Weak", 0.8f, armed: true),
            new Pose("Fall to the knees", "跪倒", "Death", 0.4f, armed: false),
            new Pose("Rising", "升起", "Reborn", 0.3f, armed: false),

            new Pose("Sword stance", "持剑架势", "SwordHeavyHoldAttack1Ready", 0.9f, armed: true),
            new Pose("Katana stance", "太刀架势", "TachiSkillAttack3_Idle", 0.5f, armed: true),
            new Pose("Strike", "斩击", "SwordSkillAttack1", 0.35f, armed: true),
            new Pose("Lunge", "突刺", "SwordLightAttack3", 0.4f, armed: true),
            new Pose("Leap strike", "跃斩", "SwordFallAttack", 0.5f, armed: true),
            new Pose("Dodge", "闪避", "DodgeForward", 0.4f, armed: true),
            new Pose("Lightning", "雷击", "MagicLightning", 0.45f, armed: true),
        };

        /// <summary>
        /// NameOf returns the pose's position out of the total, not its name. Index 0 gives "1/31",
        /// while -1 or 31 gives "".
        /// </summary>
        public static string NameOf(int i)
        {
            return i >= 0 && i < All.Length
                ? (i + 1) + "/" + All.Length
                : "";
        }

        /// Name of the pose at i.
        public static string LabelOf(int i)
        {
            // Only the English Name is returned here; the Chinese field is not used.
            return i >= 0 && i < All.Length ? All[i].Name : "";
        }

        /// <summary>
        /// An immutable value whose fields are set once by the constructor.
        /// </summary>
        public readonly struct Pose
        {
            public readonly string Name;
            public readonly string Chinese;
            public readonly string Clip;
            public readonly float Moment;
            public readonly bool Armed;

            /// <summary>
            /// Armed defaults to false when left out.
            /// </summary>
            public Pose(string name, string chinese, string clip, float moment, bool armed = false)
            {
                Name = name;
                Chinese = chinese;
                Clip = clip;
                Moment = moment;
                Armed = armed;
            }
        }
    }
}
