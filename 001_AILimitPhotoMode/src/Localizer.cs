/*
 * Translates the mod's English interface strings to Chinese by exact lookup. Get returns the
 * Chinese text only when GameView.Chinese is true and the English string is a key; otherwise it
 * returns its argument unchanged. Keys are matched exactly, so "Time keeps running in a session"
 * and the same text ending in a full stop need separate entries, as do "Pose" and "pose". Any text
 * built at run time, such as a pose name followed by a number, has no entry and stays in English.
 */
using System.Collections.Generic;

namespace AILimitPhotoMode
{
    /// <summary>
    /// English strings and their Chinese translations, used while the game
    /// runs in Chinese.
    /// </summary>
    internal static class Localizer
    {
        /// <summary>
        /// The Chinese text when the game is in Chinese and one exists,
        /// otherwise the English.
        /// </summary>
        public static string Get(string en) => GameView.Chinese && Zh.TryGetValue(en, out string chinese) ? chinese : en;

        /// <summary>
        /// Keys use the default ordinal comparer, so callers must pass the literal character for
        /// character, including trailing punctuation and spaces such as the colon and space in
        /// "Photo saved: ". The initializer uses indexer assignment, so a key written twice does
        /// not throw; the later value silently replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, string> Zh = new Dictionary<string, string>
        {
            ["PHOTO MODE"] = "拍照模式",
            ["Time stopped"] = "时间已停止",
            ["Slow motion"] = "慢动作",
            ["Time running"] = "时间流动中",
            ["Time keeps running in a session"] = "联机中时间不会停止",
            ["Time keeps running in a session."] = "联机中时间不会停止。",
            ["Time can't be stopped with this input setting."] = "此输入设置下无法停止时间。",
            ["Load a save first."] = "请先读取存档。",
            ["Not while down."] = "倒地时无法使用。",
            ["Controls capture unavailable; see the log."] = "无法接管操作，请查看日志。",
            ["The game's camera isn't ready."] = "游戏镜头尚未就绪。",
            ["Photo mode is off: update AI LIMIT Together."] = "拍照模式已关闭：请更新 AI LIMIT Together。",
            ["Photo saved: "] = "照片已保存：",
            ["The photo could not be saved; see the log."] = "照片保存失败，请查看日志。",

            ["move"] = "移动",
            ["look"] = "视角",
            ["down / up"] = "下降 / 上升",
            ["faster"] = "加速",
            ["slower"] = "减速",
            ["zoom"] = "缩放",
            ["tilt"] = "倾斜",
            ["brightness"] = "亮度",
            ["take photo"] = "拍照",
            ["depth of field"] = "景深",
            ["filter"] = "滤镜",
            ["focus"] = "对焦距离",
            ["aperture"] = "光圈",
            ["Auto focus"] = "自动对焦",
            ["Character focus"] = "对焦角色",
            ["Manual focus"] = "手动对焦",
            ["character"] = "角色",
            ["time"] = "时间",
            ["reset view"] = "重置视角",
            ["reset effects"] = "重置效果",
            ["hide this panel"] = "隐藏面板",
            ["back to your character"] = "返回角色",

            ["Mouse"] = "鼠标",
            ["Wheel"] = "滚轮",
            ["Left stick"] = "左摇杆",
            ["Right stick"] = "右摇杆",
            ["D-pad"] = "十字键",
            ["Focus"] = "对焦",
            ["Filter"] = "滤镜",
            ["Brightness"] = "亮度",
            ["Tilt"] = "倾斜",
            ["off"] = "关",
            ["hidden"] = "已隐藏",
            ["Character"] = "角色",
            ["or hold"] = "或长按",
            ["hold"] = "长按",
            ["tap"] = "轻按",
            ["Pose"] = "姿势",
            ["pose"] = "姿势",
            ["moment"] = "时刻",
            ["none"] = "无",
            ["Weapon"] = "武器",
            ["weapon"] = "武器",
            ["by pose"] = "随姿势",
            ["in hand"] = "手持",
            ["put away"] = "收起",

            ["Not while in combat."] = "战斗中无法使用。",
            ["The character can't pose right now."] = "角色现在无法摆姿势。",
            ["The pose was dropped: you were hit."] = "姿势已取消：你受到了攻击。",
            ["The pose was dropped: in combat."] = "姿势已取消：进入战斗。"
        };
    }
}
