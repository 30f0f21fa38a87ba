/*
 * Holds the Simplified Chinese UI string table that UiLanguage.Chinese exposes as its Strings.
 * UiText reads keys here first and takes the English text for any key this table lacks.
 */
using System.Collections.Generic;

namespace RoomTools.Localization;

// Translations are keyed by the same resource keys as English text and compiled into the DLL.
internal static class ChineseText {
    /// <summary>
    /// Keys must match the ones UiText callers request exactly. Entries whose key has no English
    /// counterpart are reached only while this language is active. A duplicate key in this
    /// initializer would throw when the class is first used.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Strings = new Dictionary<string, string> {
        ["description"] = "\n房主用来整理静止中之中游戏之方法\n开/关: <color=#FFD700><b>F8</b></color>\n\n开发bAltetro\n续开发bObsazo\n更新bVeldadex",
        ["pages"] = "各功能页图标",
        ["level"] = "更改层",
        ["loading"] = "地图模块生成b水平可见",
        ["enemies"] = "在",
        ["secondsInLevel"] = "第29层 · 21章在30章已在第2章 · 编",
        ["items"] = "当前地图生成的",
        ["lag"] = "延迟 ",
        ["color"] = "颜色",
        ["selectColor"] = "选择颜色",
        ["rain"] = "F8蒸馏房",
        ["noPermission"] = "-您没有权限-",

        ["spawnTitle"] = "选择生成",
        ["enemiesTab"] = "敌 人",
        ["itemsTab"] = "物 品",
        ["quickAdd"] = "快速添加",
        ["destinationField"] = "生成位置",
        ["destinationHost"] = "房主附近",
        ["destinationCamera"] = "镜头前",
        ["destinationPlayer"] = "玩家附近",
        ["toggleCatalog"] = "表示↓",
        ["toggleSparkle"] = "闪光效果",
        ["toggleFreeze"] = "冰冻",
        ["toggleGroupSpawn"] = "随机生成 (ZalneZo)",
        ["groupSpawnPreview"] = "随机比例𓀋1",
        ["toggleRepeat"] = "重复",
        ["toggleAddToRun"] = "添加到当前路线",
        ["toggleFriendly"] = "友好",
        ["teammateField"] = "敌队来气",
        ["noTeammate"] = "群体",

        ["playersTitle"] = "玩家态快速控制",
        ["groupVolume"] = "音量",
        ["groupVolumeMode"] = "后期数据",
        ["volumeOverlay"] = "音量覆写",
        ["volumeMaximum"] = "最大稀损",
        ["volumePrevent"] = "禁止稀损",
        ["volumeDontHear"] = "各自不听",
        ["volumeClear"] = "恢复默认",
        ["overlayTitle"] = "玩家UI状态",
        ["healthUnknown"] = "满果掉值",
    };
}
