using System.Windows.Input;
using DradaVo.Core.Contracts;

namespace DradaVo.UI.Pages.ViewModels;

public sealed class PreInterviewViewModel : PageViewModel
{
    private readonly IInterviewContextStore _context;
    private readonly IUiCommands _commands;
    private bool _busy;
    private readonly IStealthVerifier? _stealthVerifier;
    private bool _verifying;

    public PreInterviewViewModel(
        ILanguagePreferences lang,
        IInterviewContextStore context,
        IUiCommands commands,
        IUiLanguageObservable? uiLangEvents = null,
        IStealthVerifier? stealthVerifier = null)
        : base(lang, uiLangEvents)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        LangSwitch = new LangSwitchViewModel(lang, uiLangEvents);
        UploadResumeCommand = new AsyncRelayCommand(
            UploadResumeAsyncInternal,
            onError: ex => Status = FailureText(ex),
            canRun: () => !_busy && !State.IsImportingResume);
        StartCommand = new RelayCommand(() => _commands.FinishPreInterview());
        SkipCommand = new RelayCommand(() => _commands.FinishPreInterview());
        _stealthVerifier = stealthVerifier;
        VerifyStealthCommand = new AsyncRelayCommand(
            VerifyStealthAsyncInternal,
            onError: _ => Status = Tx.PreVerifyResult(StealthVerdict.Unknown),
            canRun: () => _stealthVerifier != null && !_verifying);
        _context.PropertyChanged += OnContextChanged;
    }

    /// <summary>接线提供了验证器时才有「验证隐身」按钮。</summary>
    public bool CanVerifyStealth => _stealthVerifier != null;

    public ICommand VerifyStealthCommand { get; }

    internal async Task VerifyStealthAsyncInternal()
    {
        if (_stealthVerifier == null)
        {
            return;
        }

        _verifying = true;
        ((AsyncRelayCommand)VerifyStealthCommand).RaiseCanExecuteChanged();
        try
        {
            Status = Tx.PreVerifying;
            var verdict = await _stealthVerifier.VerifyAsync().ConfigureAwait(true);
            Status = Tx.PreVerifyResult(verdict);
        }
        finally
        {
            _verifying = false;
            ((AsyncRelayCommand)VerifyStealthCommand).RaiseCanExecuteChanged();
        }
    }

    public LangSwitchViewModel LangSwitch { get; }

    private InterviewContextState State => _context.State;

    public bool TextInputAllowed
    {
        get => _textInputAllowed;
        set => Set(ref _textInputAllowed, value);
    }

    public bool CanUploadResume => !_busy && !State.IsImportingResume;

    public string TargetCompany
    {
        get => State.TargetCompany;
        set
        {
            _context.SetTargetCompany(value ?? string.Empty);
            Raise(nameof(TargetCompany));
        }
    }

    public string TargetRole
    {
        get => State.TargetRole;
        set
        {
            _context.SetTargetRole(value ?? string.Empty);
            Raise(nameof(TargetRole));
        }
    }

    public string InterviewPremise
    {
        get => State.InterviewPremise;
        set
        {
            _context.SetInterviewPremise(value ?? string.Empty);
            Raise(nameof(InterviewPremise));
        }
    }

    public bool HasResume => State.HasResume;

    public string ResumeLine => State.HasResume
        ? Tx.PreHasResume(State.ResumeFileName)
        : Tx.PreNoResume;

    public bool IsImportingResume => State.IsImportingResume;

    private string _status = string.Empty;
    private bool _textInputAllowed = true;

    public string Status
    {
        get => _status;
        private set
        {
            if (!Set(ref _status, value ?? string.Empty))
            {
                return;
            }

            Raise(nameof(HasStatus));
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(_status);

    public ICommand UploadResumeCommand { get; }

    public ICommand StartCommand { get; }

    public ICommand SkipCommand { get; }

    internal async Task UploadResumeAsyncInternal()
    {
        _busy = true;
        try
        {
            Status = await _context.ImportResumeAsync().ConfigureAwait(true);
        }
        finally
        {
            _busy = false;
        }
    }

    private string FailureText(Exception ex)
    {
        return Lang.UiLanguage == AppLang.Zh ? "导入失败：" + ex.Message : "Import failed: " + ex.Message;
    }

    private void OnContextChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Raise(nameof(TargetCompany));
        Raise(nameof(TargetRole));
        Raise(nameof(InterviewPremise));
        Raise(nameof(HasResume));
        Raise(nameof(ResumeLine));
        Raise(nameof(IsImportingResume));
        Raise(nameof(CanUploadResume));
        ((AsyncRelayCommand)UploadResumeCommand).RaiseCanExecuteChanged();
    }

    protected override void OnLanguageChanged()
    {
        Raise(nameof(ResumeLine));
    }

    public override void Dispose()
    {
        _context.PropertyChanged -= OnContextChanged;
        LangSwitch.Dispose();
        base.Dispose();
    }
}
