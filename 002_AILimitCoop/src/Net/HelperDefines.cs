using System.Collections.Generic;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Which monster and summon defines are the players' helpers: the roguelike bladers that the
    /// 3999 abilities (M399901-M399903) call, and the story allies that fight beside a player.
    /// </summary>
    public static class HelperDefines
    {
        /// <summary>The bladers' define band, xx3999yy, after the abilities that call them.</summary>
        private const int BladerBand = 3999;

        /// <summary>
        /// Monster defines of the story allies. None is named anywhere in the mod yet, so no story
        /// ally is shared until its define is listed here.
        /// </summary>
        private static readonly HashSet<int> StoryAllies = new HashSet<int>();

        /// <summary>Any helper: a blader or a story ally.</summary>
        public static bool IsHelper(int define) => IsBlader(define) || IsStoryAlly(define);

        /// <summary>A blader's monster define.</summary>
        public static bool IsBlader(int define) => define > 0 && define % 1000000 / 100 == BladerBand;

        /// <summary>A summon define that calls a blader, for when its monster define cannot be read.</summary>
        public static bool IsBladerSummon(int summonDefine) => summonDefine > 0 && summonDefine % 1000000 / 100 == BladerBand;

        public static bool IsStoryAlly(int define) => define > 0 && StoryAllies.Contains(define);

        /// <summary>
        /// The summon define announced for a story ally: the monster define itself, which tells the
        /// receiving game to spawn its copy through the borrowed story-ally summon.
        /// </summary>
        public static int AllySummon(int define) => define;
    }
}
