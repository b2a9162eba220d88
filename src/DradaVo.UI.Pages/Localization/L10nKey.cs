/*
 * Lists the text keys for the settings page and the compact toolbar. L10nText maps a key plus a UI
 * language to a string, so every key added here needs an entry in that table.
 */
namespace DradaVo.UI.Pages.Localization;

/// <summary>
/// 页面与工具栏的文案键；L10nText 的表必须覆盖全部键。
/// </summary>
public enum L10nKey
{
    PageSettingsTitle,
    PageSettingsSubtitle,
    PageSettingsClose,
    PageSettingsLanguageHeader,
    PageSettingsUiLanguageLabel,
    PageSettingsListenLanguageLabel,
    PageSettingsResponseLanguageLabel,
    CompactScreenshotChip,
    CompactListenChip,
    CompactEllipsis,
    CompactAnalyzeVerb,
    CompactAnalyzeBusy,
    CompactHistoryButton,
    /// <summary>
    /// ToolbarViewModel picks this On/Off pair from the orchestrator's ClickThroughEnabled flag.
    /// </summary>
    CompactClickThruOn,
    CompactClickThruOff,
    PageSettingsSaved,
    PageSettingsSaveButton,
    PageSettingsSaveBusy,
}
