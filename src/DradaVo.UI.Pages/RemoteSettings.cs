namespace DradaVo.UI.Pages;

// RemoteSettings（远程设置）——纯数据；字符串原样保存，不做归一化。
public sealed record RemoteSettings(
    string AiProvider,
    string PreferredLanguage,
    string ResponseLanguage,
    string ScreenshotHotkey,
    string AnalyzeHotkey);
