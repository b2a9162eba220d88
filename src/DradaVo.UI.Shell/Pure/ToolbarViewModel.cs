/*
 * Drives the toolbar: each command is a direct call into the orchestrator, and each label is
 * computed on read from orchestrator state and the current UI language. Nothing is cached, so
 * RefreshAll just raises a change notice with an empty property name, which WPF bindings treat as
 * "every property changed". It runs on every orchestrator state change and every UI language
 * change, both subscribed in the constructor.
 */
using System.Windows.Input;
using DradaVo.Core.Contracts;
using DradaVo.Core.Orchestration;
using DradaVo.UI.Pages.Localization;

namespace DradaVo.UI.Shell.Pure;

/// <summary>
/// 工具栏的 VM：每个按钮都是对编排器的一次调用；文案按界面语言取 L10nText 的 Compact* 键。
/// 编排器状态或界面语言一变就全部重读。
/// </summary>
public sealed class ToolbarViewModel : Bindable
{
    private readonly Orchestrator _orchestrator;
    private readonly ILanguagePreferences _lang;
    private bool _isThreatPresent;

    public ToolbarViewModel(Orchestrator orchestrator, ILanguagePreferences lang, IUiLanguageObservable? uiLangEvents = null)
    {
        _orchestrator = orchestrator;
        _lang = lang;
        // Method groups are bound directly; AnalyzeAsync's task is discarded, so its outcome is
        // not observed here.
        ListenCommand = new RelayCommand(orchestrator.ToggleListening);
        AnalyzeCommand = new RelayCommand(() => _ = orchestrator.AnalyzeAsync());
        ScreenshotCommand = new RelayCommand(orchestrator.CaptureScreenshot);
        HistoryCommand = new RelayCommand(orchestrator.ShowHistory);
        ClickThroughCommand = new RelayCommand(orchestrator.ToggleClickThrough);
        SettingsCommand = new RelayCommand(orchestrator.ShowSettings);
        // Either uiLangEvents or lang must implement IUiLanguageObservable; if neither does, the
        // next line throws during construction.
        orchestrator.State.Changed += RefreshAll;
        (uiLangEvents ?? lang as IUiLanguageObservable)!.OnUiLanguageChanged += _ => RefreshAll();
    }

    /// <summary>检测到录屏 / 远程软件时亮警示。</summary>
    public bool IsThreatPresent
    {
        get => _isThreatPresent;
        // Set from outside; it is not derived from orchestrator state.
        set => Set(ref _isThreatPresent, value);
    }

    public ICommand ListenCommand { get; }

    public ICommand AnalyzeCommand { get; }

    public ICommand ScreenshotCommand { get; }

    public ICommand HistoryCommand { get; }

    public ICommand ClickThroughCommand { get; }

    public ICommand SettingsCommand { get; }

    public bool IsListening => _orchestrator.Listening.IsRunning;

    public string ListenLabel => Text(L10nKey.CompactListenChip);

    /// <summary>
    /// Shows the busy text while either question analysis or screenshot analysis runs.
    /// </summary>
    public string AnalyzeLabel => Text(_orchestrator.Current.IsAnalyzing || _orchestrator.Current.IsScreenshotAnalyzing
        ? L10nKey.CompactAnalyzeBusy
        : L10nKey.CompactAnalyzeVerb);

    /// <summary>「截图」，有待分析的截图时带上张数。</summary>
    public string ScreenshotLabel => Text(L10nKey.CompactScreenshotChip)
        + (_orchestrator.Current.PendingScreenshotCount > 0 ? " " + _orchestrator.Current.PendingScreenshotCount : string.Empty);

    public string HistoryLabel => Text(L10nKey.CompactHistoryButton);

    public string ClickThroughLabel => Text(_orchestrator.Current.ClickThroughEnabled ? L10nKey.CompactClickThruOn : L10nKey.CompactClickThruOff);

    public string DragHint => Text(L10nKey.CompactEllipsis);

    /// <summary>
    /// Taken from PageStrings rather than L10nText, unlike the other labels.
    /// </summary>
    public string SettingsLabel => new PageStrings(_lang.UiLanguage).Settings;

    /// <summary>听题状态：识别中 / 待命 / 已截取题目…</summary>
    public string StatusText => _orchestrator.Listening.StatusText;

    /// <summary>面板重新挂上、状态或语言变了时，全部属性重读一遍。</summary>
    public void RefreshAll() => Raise(string.Empty);

    /// <summary>
    /// Looks up the language on every call, so a refresh is enough to relabel.
    /// </summary>
    private string Text(L10nKey key) => L10nText.Of(key, _lang.UiLanguage);
}
