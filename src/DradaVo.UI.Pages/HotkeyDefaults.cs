/*
 * Holds the default key chords that the settings page and the hotkey host both use, and the
 * preference keys under which the user's screenshot and analyze chords are stored. Choose asks
 * HotkeyChordPolicy.Judge for a verdict. Only on KeepCurrent does it return the chord that is
 * already registered, or the normalized fallback when there is none; every other verdict returns
 * the chord the policy resolved.
 */
namespace DradaVo.UI.Pages;

/// <summary>
/// 快捷键的默认组合（设置页的快捷键用法与热键宿主共用），以及截图 / 分析组合在本机存放的偏好键。
/// </summary>
public static class HotkeyDefaults
{
    public const string Screenshot = "alt+shift+s";
    public const string Analyze = "alt+shift+a";
    /// <summary>
    /// Toggle and ForceQuit are fixed here; the settings page only displays them.
    /// </summary>
    public const string Toggle = "alt+shift+z";
    public const string ForceQuit = "alt+shift+q";

    /// <summary>
    /// SettingsViewModel reads these keys at construction and writes them again in SaveAsync.
    /// </summary>
    public const string ScreenshotKey = "com.dradavo.app.screenshotHotkey";
    public const string AnalyzeKey = "com.dradavo.app.analyzeHotkey";

    /// <summary>
    /// 热键宿主真正要注册的组合（按 HotkeyChordPolicy 判）：能用就用；为空或含保留修饰键回落默认；
    /// 格式不对就保留当前已注册的那个（还没有就用默认）。
    /// </summary>
    public static string Choose(string? configured, string fallback, string? current)
        => HotkeyChordPolicy.Judge(configured, fallback, out var resolved) == ChordOutcome.KeepCurrent
            ? current ?? HotkeyChordPolicy.Normalize(fallback)
            : resolved;
}
