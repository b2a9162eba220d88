using System.Globalization;
using DradaVo.Core.Chat;
using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// ILanguagePreferences 的真值实现，同时是 IUiLanguageObservable。
///
/// ★ 三种语言存在 IPreferences 里（"zh" / "en"），键是 uiLanguage / listenLanguage / responseLanguage。
/// 没存过时跟系统界面语言：中文系统为中文，其余为英文（与授权错误文案的回退同一口径）。
/// 真变了才发通知。
public sealed class 语言偏好 : ILanguagePreferences, IUiLanguageObservable
{
    public const string 界面键 = "com.dradavo.app.uiLanguage";
    public const string 监听键 = "com.dradavo.app.listenLanguage";
    public const string 回答键 = "com.dradavo.app.responseLanguage";

    private readonly IPreferences _prefs;

    public 语言偏好(IPreferences prefs) => _prefs = prefs;

    public event Action<AppLang>? OnUiLanguageChanged;

    public event Action<AppLang>? OnListenLanguageChanged;

    public AppLang UiLanguage
    {
        get => 读(界面键);
        set => 写(界面键, value, OnUiLanguageChanged);
    }

    public AppLang ListenLanguage
    {
        get => 读(监听键);
        set => 写(监听键, value, OnListenLanguageChanged);
    }

    public AppLang ResponseLanguage
    {
        get => 读(回答键);
        set => 写(回答键, value, null);
    }

    private AppLang 读(string 键) =>
        AppLangExtensions.Parse(_prefs.TryGetString(键) ?? (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? "zh" : "en"));

    private void 写(string 键, AppLang 值, Action<AppLang>? 通知)
    {
        if (读(键) == 值) return;
        _prefs.SetString(键, 值.RawValue());
        通知?.Invoke(值);
    }
}
