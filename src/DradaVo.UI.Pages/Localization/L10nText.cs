using DradaVo.Core.Contracts;

namespace DradaVo.UI.Pages.Localization;

public static class L10nText
{
    private static readonly IReadOnlyDictionary<L10nKey, (string Zh, string En)> Table =
        new Dictionary<L10nKey, (string Zh, string En)>
        {
            [L10nKey.PageSettingsTitle] = ("设置", "Settings"),
            [L10nKey.PageSettingsSubtitle] = ("SelviDex · 模型 · 语言 · 快捷键", "SelviDex · Model · Language · Hotkeys"),
            [L10nKey.PageSettingsClose] = ("关闭", "Close"),
            [L10nKey.PageSettingsLanguageHeader] = ("语言", "Language"),
            [L10nKey.PageSettingsUiLanguageLabel] = ("界面语言", "Interface language"),
            [L10nKey.PageSettingsListenLanguageLabel] = ("监听语言", "Listening language"),
            [L10nKey.PageSettingsResponseLanguageLabel] = ("AI 输出语言", "AI output language"),
            [L10nKey.CompactScreenshotChip] = ("截图", "Screenshot"),
            [L10nKey.CompactListenChip] = ("扬声器", "Speaker"),
            [L10nKey.CompactEllipsis] = ("拖这里移动", "Drag to move"),
            [L10nKey.CompactAnalyzeVerb] = ("分析", "Analyze"),
            [L10nKey.CompactAnalyzeBusy] = ("分析中…", "Analyzing…"),
            [L10nKey.CompactHistoryButton] = ("历史", "History"),
            [L10nKey.CompactClickThruOn] = ("穿透:开", "ClickThru:ON"),
            [L10nKey.CompactClickThruOff] = ("穿透:关", "ClickThru:OFF"),
            [L10nKey.PageSettingsSaved] = ("已保存", "Saved"),
            [L10nKey.PageSettingsSaveButton] = ("保存设置", "Save settings"),
            [L10nKey.PageSettingsSaveBusy] = ("保存中…", "Saving…"),
        };

    public static string Of(L10nKey key, AppLang lang)
    {
        if (!Table.TryGetValue(key, out var pair))
        {
            throw new ArgumentOutOfRangeException(nameof(key), key, "L10nKey 缺文案：本表必须覆盖全部键");
        }

        return lang switch
        {
            AppLang.Zh => pair.Zh,
            _ => pair.En,
        };
    }

    internal static IReadOnlyDictionary<L10nKey, (string Zh, string En)> All => Table;
}
