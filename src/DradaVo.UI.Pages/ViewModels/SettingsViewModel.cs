/*
 * Backs the settings page, which mixes three kinds of storage. Interview context writes go
 * straight to IInterviewContextStore, and display and answer-input toggles save as soon as they
 * change. Language picks and hotkey edits wait in fields until SaveAsync, which writes them
 * locally and then sends them to the server. LoadAsync rereads the local languages and overlays
 * remote values. The constructor subscribes to context and hotkey-status events, and Dispose
 * removes those same handlers.
 */
using System.Windows.Input;
using DradaVo.Core.Contracts;

namespace DradaVo.UI.Pages.ViewModels;

/// <summary>
/// 设置页的 VM：界面 / 监听 / AI 输出三种语言、面试准备（经 IInterviewContextStore，改了即存）、AI Provider、截图与分析快捷键。
/// BeginLoad 拉服务端上的 RemoteSettings；保存时语言与快捷键先落本地，再把 RemoteSettings 经
/// UpdateAsync 发给服务端——服务端报错时语言仍已保存在本地，状态行照实说。
/// 快捷键注册失败（被别的程序占着）的原因来自 IHotkeyStatus；防录屏一节列出 IThreatDetector 看到的软件，
/// 答案窗手动输入的开关存偏好并交给 IPanelHost。
/// </summary>
public sealed class SettingsViewModel : PageViewModel
{
    /// <summary>
    /// Preference key for the experimental answer-box input; when the key is missing the value
    /// counts as false.
    /// </summary>
    public const string AnswerManualInputKey = "com.dradavo.app.answerManualInput";

    private readonly IRemoteSettingsGateway _gateway;
    private readonly IUiCommands _commands;
    private readonly IPreferences _prefs;
    private readonly ILogSink? _log;
    private readonly IHotkeyStatus? _hotkeys;
    private readonly IThreatDetector? _threats;
    private readonly IInterviewContextStore _context;
    private readonly IPanelHost? _panels;
    /// <summary>
    /// Pending language picks: the groups write here, only SaveAsync copies them to Lang, and
    /// ReadLocalLanguages throws away unsaved picks.
    /// </summary>
    private AppLang _ui;
    private AppLang _listen;
    private AppLang _response;
    private string _aiProvider = string.Empty;
    /// <summary>
    /// Starts from the stored preference or the default; a non-empty remote value can later replace
    /// it in LoadAsync.
    /// </summary>
    private string _screenshotHotkey;
    private string _analyzeHotkey;
    private string _hotkeyFeedback = string.Empty;
    private string _status = string.Empty;
    private bool _busy;

    public SettingsViewModel(ILanguagePreferences lang,
                             IRemoteSettingsGateway gateway,
                             IUiCommands commands,
                             IPreferences prefs,
                             IInterviewContextStore context,
                             IUiLanguageObservable? uiLangEvents = null,
                             ILogSink? log = null,
                             IHotkeyStatus? hotkeys = null,
                             IThreatDetector? threats = null,
                             IPanelHost? panels = null)
        : base(lang, uiLangEvents)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        // OnContextChanged reraises the context-backed properties, because their setters write to
        // the store without raising anything themselves.
        _context.PropertyChanged += OnContextChanged;
        _panels = panels;
        _hotkeys = hotkeys;
        _threats = threats;
        // Whenever registration status changes, the feedback line is recomputed.
        if (_hotkeys is not null) _hotkeys.Changed += RefreshHotkeyFeedback;
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _prefs = prefs ?? throw new ArgumentNullException(nameof(prefs));
        _log = log;
        _screenshotHotkey = prefs.TryGetString(HotkeyDefaults.ScreenshotKey) ?? HotkeyDefaults.Screenshot;
        _analyzeHotkey = prefs.TryGetString(HotkeyDefaults.AnalyzeKey) ?? HotkeyDefaults.Analyze;
        // Must run before ReadLocalLanguages, which refreshes these groups and would otherwise
        // find them null.
        BuildLanguageGroups();
        ReadLocalLanguages();
        // Each option uses its string as both label and value; a pick goes straight into the
        // context store.
        CodingLanguageOptions = new InlineOptionGroup<string>("GiSetCoding", InterviewConstants.CodingOptions.Select(o => (o, o)),
            () => _context.State.CodingLanguage, _context.SetCodingLanguage);

        // Resumes on the captured context so Status is set there; OnContextChanged reraises
        // CanExecute when the import flag flips.
        UploadResumeCommand = new AsyncRelayCommand(async () => Status = await _context.ImportResumeAsync().ConfigureAwait(true),
            onError: ex => Status = ex.Message, canRun: () => !_context.State.IsImportingResume);
        ClearResumeCommand = new RelayCommand(() =>
        {
            _context.ClearResume();
            Status = Tx.SetResumeCleared;
        });
        // Disabled while Busy; the Busy setter raises CanExecuteChanged so the button follows.
        SaveCommand = new AsyncRelayCommand(SaveAsync, onError: ex => Status = ex.Message, canRun: () => !_busy);
        CloseCommand = new RelayCommand(() => _commands.DismissPanel(PanelRole.Settings));
    }

    public InlineOptionGroup<AppLang> UiLanguageOptions { get; private set; }

    public InlineOptionGroup<AppLang> ListenLanguageOptions { get; private set; }

    public InlineOptionGroup<AppLang> ResponseLanguageOptions { get; private set; }

    public string TargetCompany
    {
        get => _context.State.TargetCompany;
        // Null becomes an empty string; no change notice is raised here, so the UI updates only
        // when the store reports a change.
        set => _context.SetTargetCompany(value ?? string.Empty);
    }

    public string InterviewPremise
    {
        get => _context.State.InterviewPremise;
        set => _context.SetInterviewPremise(value ?? string.Empty);
    }

    /// <summary>代码语言，按 InterviewConstants.CodingOptions 的次序。</summary>
    public InlineOptionGroup<string> CodingLanguageOptions { get; }

    /// <summary>
    /// An import in progress takes priority over an existing resume, so a re-import shows
    /// "extracting" and not the old file name.
    /// </summary>
    public string ResumeLine => _context.State switch
    {
        { IsImportingResume: true } => Tx.SetResumeExtracting,
        { HasResume: true } s => Tx.SetResumeImported(s.ResumeFileName),
        _ => Tx.SetResumeNone,
    };

    public ICommand UploadResumeCommand { get; }

    public ICommand ClearResumeCommand { get; }

    public string AiProvider
    {
        get => _aiProvider;
        // Like the hotkey setters below, this only changes the in-memory value; nothing is stored
        // until SaveAsync.
        set => Set(ref _aiProvider, value ?? string.Empty);
    }

    public string ScreenshotHotkey
    {
        get => _screenshotHotkey;
        set => Set(ref _screenshotHotkey, value ?? string.Empty);
    }

    public string AnalyzeHotkey
    {
        get => _analyzeHotkey;
        set => Set(ref _analyzeHotkey, value ?? string.Empty);
    }

    public string ToggleHotkey => HotkeyDefaults.Toggle;

    public string ForceQuitHotkey => HotkeyDefaults.ForceQuit;

    /// <summary>快捷键摘要：全部可用，或逐条说哪里不对。</summary>
    public string HotkeyFeedback
    {
        get => _hotkeyFeedback;
        private set => Set(ref _hotkeyFeedback, value);
    }

    /// <summary>工具栏与答案窗放到副屏（远程软件只推主屏时用）。</summary>
    public bool UseSecondaryDisplay
    {
        // Reads the live command state, so the setter raises its own notice after passing the
        // value on.
        get => _commands.State.Current.UseSecondaryDisplay;
        set
        {
            _commands.SetUseSecondaryDisplay(value);
            Raise();
        }
    }

    /// <summary>答案窗底部的提问框（实验）。</summary>
    public bool AnswerManualInput
    {
        get => _prefs.TryGetBool(AnswerManualInputKey) ?? false;
        set
        {
            // Stored first, then pushed to the panel host if one is present, then raised.
            _prefs.SetBool(AnswerManualInputKey, value);
            _panels?.SetAnswerManualInput(value);
            Raise();
        }
    }

    /// <summary>检测到的录屏 / 共享 / 远程软件；没有时为空。</summary>
    public string ThreatLine => _threats is { ThreatNames.Count: > 0 } t ? Tx.SetThreatDetected(t.ThreatNames) : string.Empty;

    /// <summary>载入 / 保存的状态行。</summary>
    public string Status
    {
        get => _status;
        private set => Set(ref _status, value ?? string.Empty);
    }

    public bool Busy
    {
        get => _busy;
        private set
        {
            // Set returns false when the value is unchanged, and then the label and the command
            // are left alone.
            if (!Set(ref _busy, value)) return;
            Raise(nameof(SaveLabel));
            ((AsyncRelayCommand)SaveCommand).RaiseCanExecuteChanged();
        }
    }

    public string SaveLabel => _busy ? Tx.Saving : Tx.SaveSettings;

    public ICommand SaveCommand { get; }

    public ICommand CloseCommand { get; }

    /// <summary>每次挂上页面都重新载入：语言读本地，其余取服务端。</summary>
    public void BeginLoad() => _ = LoadAsync();

    /// <summary>
    /// Awaited by nobody when started from BeginLoad, so the fetch failures inside are caught and
    /// shown rather than thrown.
    /// </summary>
    internal async Task LoadAsync()
    {
        ReadLocalLanguages();
        Raise(nameof(ThreatLine));
        try
        {
            // Resumes on the captured context because the property sets below raise binding
            // notices.
            var remote = await _gateway.FetchAsync().ConfigureAwait(true);
            // The provider is taken even when empty, but a hotkey is replaced only when the server
            // sent a non-empty chord.
            AiProvider = remote.AiProvider;
            if (remote.ScreenshotHotkey.Length > 0) ScreenshotHotkey = remote.ScreenshotHotkey;
            if (remote.AnalyzeHotkey.Length > 0) AnalyzeHotkey = remote.AnalyzeHotkey;
        }
        catch (Exception ex)
        {
            // The log gets only the exception type; the user-facing message goes to Status.
            _log?.Write($"[Settings] 载入远程设置失败：{ex.GetType().Name}");
            Status = ex.Message;
        }
        // Runs after success and failure alike, so the feedback always matches the chords now
        // shown.
        RefreshHotkeyFeedback();
    }

    /// <summary>按 HotkeyChordPolicy 判两个组合：格式不对的报格式无效，含保留修饰键的报回落到默认值。</summary>
    public void RefreshHotkeyFeedback()
    {
        var problems = new List<string>();
        Judge(Tx.SetScreenshotHotkeyField, ScreenshotHotkey, HotkeyDefaults.Screenshot, problems);
        Judge(Tx.SetAnalyzeHotkeyField, AnalyzeHotkey, HotkeyDefaults.Analyze, problems);
        HotkeyFeedback = problems.Count == 0 ? Tx.SetHotkeyReady : Tx.SetHotkeyErrors(problems);
    }

    /// <summary>
    /// Sorts one chord into a problem or nothing. KeepCurrent reports an invalid format. A fallback
    /// with a non-empty normalized input reports the input and the default that was applied; an
    /// empty field that falls back is not listed. Otherwise, if IHotkeyStatus has a registration
    /// failure for the resolved chord, that failure is listed.
    /// </summary>
    private void Judge(string name, string raw, string fallback, List<string> problems)
    {
        switch (HotkeyChordPolicy.Judge(raw, fallback, out var resolved))
        {
            case ChordOutcome.KeepCurrent:
                problems.Add(Tx.SetHotkeyInputInvalid(name));
                return;
            case ChordOutcome.FallBackToDefault when HotkeyChordPolicy.Normalize(raw).Length > 0:
                problems.Add(Tx.SetHotkeyBindingFailed(name, HotkeyChordPolicy.Normalize(raw), Tx.SetHotkeyApplied(resolved)));
                return;
        }
        if (_hotkeys?.FailureOf(resolved) is { } reason) problems.Add(Tx.SetHotkeyBindingFailed(name, resolved, reason));
    }

    internal async Task SaveAsync()
    {
        // Set before any work, so SaveCommand is disabled during the await; the finally block
        // clears it on every path.
        Busy = true;
        Status = Tx.Saving;
        try
        {
            // An exception in these local writes propagates to SaveCommand's onError, which puts
            // the message in Status.
            Lang.UiLanguage = _ui;
            Lang.ListenLanguage = _listen;
            Lang.ResponseLanguage = _response;
            _prefs.SetString(HotkeyDefaults.ScreenshotKey, ScreenshotHotkey);
            _prefs.SetString(HotkeyDefaults.AnalyzeKey, AnalyzeHotkey);
            // The chords are stored before Reapply, and the feedback is recomputed after it so it
            // reflects the chords just written.
            _hotkeys?.Reapply();
            RefreshHotkeyFeedback();

            string? serverError;
            try
            {
                // Sends the UI language as preferred_language and the response language; the
                // listen language is kept only locally.
                serverError = await _gateway.UpdateAsync(new RemoteSettings(AiProvider, Raw(_ui), Raw(_response), ScreenshotHotkey, AnalyzeHotkey)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A transport exception is reported the same way as a server refusal, so the
                // status still says the local save happened.
                serverError = ex.Message;
            }
            Status = serverError is null ? Tx.Saved : Tx.SetSavedLocallyWithServerError(serverError);
        }
        finally
        {
            Busy = false;
        }
    }

    private void ReadLocalLanguages()
    {
        _ui = Lang.UiLanguage;
        _listen = Lang.ListenLanguage;
        _response = Lang.ResponseLanguage;
        UiLanguageOptions.Refresh();
        ListenLanguageOptions.Refresh();
        ResponseLanguageOptions.Refresh();
    }

    /// <summary>选项的文字随界面语言：语言一变就按新的 Tx 重建三组。</summary>
    private void BuildLanguageGroups()
    {
        // Each call creates new group instances, so the raises below are needed for bindings to
        // pick up the new objects.
        UiLanguageOptions = LanguageGroup("GiSetUi", () => _ui, v => _ui = v);
        ListenLanguageOptions = LanguageGroup("GiSetListen", () => _listen, v => _listen = v);
        ResponseLanguageOptions = LanguageGroup("GiSetResponse", () => _response, v => _response = v);
        Raise(nameof(UiLanguageOptions));
        Raise(nameof(ListenLanguageOptions));
        Raise(nameof(ResponseLanguageOptions));
    }

    private void OnContextChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Raise(nameof(TargetCompany));
        Raise(nameof(InterviewPremise));
        Raise(nameof(ResumeLine));
        CodingLanguageOptions.Refresh();
        ((AsyncRelayCommand)UploadResumeCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The group captures itself so that a pick refreshes its own selection; group! is valid
    /// because the setter runs only after the assignment.
    /// </summary>
    private InlineOptionGroup<AppLang> LanguageGroup(string name, Func<AppLang> read, Action<AppLang> write)
    {
        InlineOptionGroup<AppLang>? group = null;
        group = new InlineOptionGroup<AppLang>(name, [(Tx.LangLabelZh, AppLang.Zh), (Tx.LangLabelEn, AppLang.En)], read, v =>
        {
            write(v);
            group!.Refresh();
        });
        return group;
    }

    /// <summary>
    /// En gives "en"; every other value gives "zh".
    /// </summary>
    private static string Raw(AppLang lang) => lang == AppLang.En ? "en" : "zh";

    /// <summary>
    /// The option labels are read from Tx when the groups are built, so a language change must
    /// rebuild them to relabel.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        BuildLanguageGroups();
        Raise(nameof(ResumeLine));
        Raise(nameof(SaveLabel));
        Raise(nameof(ThreatLine));
        RefreshHotkeyFeedback();
    }

    public override void Dispose()
    {
        if (_hotkeys is not null) _hotkeys.Changed -= RefreshHotkeyFeedback;
        _context.PropertyChanged -= OnContextChanged;
        base.Dispose();
    }
}
