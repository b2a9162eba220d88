namespace DradaVo.UI.Pages;

/// <summary>
/// 快捷键的默认组合（设置页的快捷键用法与热键宿主共用），以及截图 / 分析组合在本机存放的偏好键。
/// </summary>
public static class HotkeyDefaults
{
    public const string Screenshot = "alt+shift+s";
    public const string Analyze = "alt+shift+a";
    public const string Toggle = "alt+shift+z";
    public const string ForceQuit = "alt+shift+q";

    public const string ScreenshotKey = "com.dradavo.app.screenshotHotkey";
    public const string AnalyzeKey = "com.dradavo.app.analyzeHotkey";
}
