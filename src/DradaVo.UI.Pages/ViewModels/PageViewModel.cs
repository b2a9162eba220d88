/*
 * Base for page view models. It provides property-change helpers and a PageStrings instance for
 * the current UI language. It subscribes to a language-change source, either the one passed in or
 * the preferences object itself. On a change it replaces the strings, raises Tx, and then calls
 * the OnLanguageChanged hook so subclasses can re-raise dependent labels. Dispose removes the
 * subscription.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DradaVo.Core.Contracts;
using DradaVo.UI.Pages.Localization;

namespace DradaVo.UI.Pages.ViewModels;

/// <summary>
/// 页面 VM 基类 —— 持 PageStrings（按当前 UI 语言构造，语言变更时换实例并广播 Tx）。
/// </summary>
public abstract class PageViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IUiLanguageObservable? _uiLangEvents;
    private PageStrings _tx;

    protected PageViewModel(ILanguagePreferences lang, IUiLanguageObservable? uiLangEvents = null)
    {
        Lang = lang ?? throw new ArgumentNullException(nameof(lang));
        // The initial strings come from the language that is current at construction time.
        _tx = new PageStrings(lang.UiLanguage);
        // 未单独传入事件源时，若 lang 自身实现 IUiLanguageObservable 就订它
        _uiLangEvents = uiLangEvents ?? lang as IUiLanguageObservable;
        if (_uiLangEvents is not null) _uiLangEvents.OnUiLanguageChanged += OnUiLanguageChanged;
    }

    public ILanguagePreferences Lang { get; }

    public PageStrings Tx => _tx;

    /// <summary>
    /// The strings are replaced before the notifications, so handlers reading Tx get the new
    /// language.
    /// </summary>
    private void OnUiLanguageChanged(AppLang lang)
    {
        _tx = new PageStrings(lang);
        Raise(nameof(Tx));
        OnLanguageChanged();
    }

    protected virtual void OnLanguageChanged() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A null name is sent as empty, which bindings treat as "all properties changed".
    /// </summary>
    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name ?? string.Empty));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returning false on an equal value lets callers skip their dependent notifications.
        if (Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    public virtual void Dispose()
    {
        // Overrides must call this, or the language source keeps a reference to the view model.
        if (_uiLangEvents is not null) _uiLangEvents.OnUiLanguageChanged -= OnUiLanguageChanged;
        GC.SuppressFinalize(this);
    }
}
