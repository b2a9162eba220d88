/*
 * View model for the license-code login window. Code is bound keystroke by keystroke, and every
 * change refreshes TrimmedCode, CanSubmit and the submit command's enabled state. SubmitAsync
 * activates the trimmed code through the license service and tells the UI commands that login
 * succeeded. Failures are shown in ErrorText, and Busy disables input and the button while
 * activation runs. A separate copy flow puts the device id on the clipboard and shows a "copied"
 * label for a short, self-resetting period.
 */
using System.Windows.Input;
using DradaVo.Core.Contracts;

namespace DradaVo.UI.Pages.ViewModels;

/// <summary>
/// 登录窗的 VM。Code 每击键更新；提交时用 TrimmedCode（粘贴常带前后空白）。
/// </summary>
public sealed class CardLoginViewModel : PageViewModel
{
    /// <summary>
    /// The length is checked after trimming: "  ABCD1234  " has 8 characters once trimmed and is
    /// accepted.
    /// </summary>
    public const int MinCodeLength = 8;
    public static readonly TimeSpan CopiedFeedbackDuration = TimeSpan.FromSeconds(1.5);

    private readonly ILicenseService _license;
    private readonly IDeviceIdentityProvider _device;
    private readonly IUiCommands _commands;
    private readonly IClipboard _clipboard;
    private readonly IScheduler _scheduler;
    private readonly ILogSink? _log;

    private bool _busy;
    private string? _errorText;
    private bool _copied;
    /// <summary>
    /// Handle of the pending "copied" reset timer. It is disposed before a new one is scheduled and
    /// in Dispose.
    /// </summary>
    private IDisposable? _copiedReset;
    private string _code = string.Empty;

    public CardLoginViewModel(ILanguagePreferences lang,
                              ILicenseService license,
                              IDeviceIdentityProvider device,
                              IUiCommands commands,
                              IClipboard clipboard,
                              IScheduler scheduler,
                              IUiLanguageObservable? uiLangEvents = null,
                              ILogSink? log = null)
        : base(lang, uiLangEvents)
    {
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        _log = log;

        // Exceptions escaping SubmitAsync land in ErrorText. The command is enabled only while
        // CanSubmit holds.
        SubmitCommand = new AsyncRelayCommand(SubmitAsync,
                                              onError: ex => ErrorText = ex.Message,
                                              canRun: () => CanSubmit);
        ForceQuitCommand = new RelayCommand(() => _commands.ForceQuit());
        CopyMachineCodeCommand = new RelayCommand(CopyMachineCode);
    }

    public string Code
    {
        get => _code;
        set
        {
            // Set returns false when the value is unchanged, which skips the dependent
            // notifications. Null is stored as empty so Trim never sees null.
            if (!Set(ref _code, value ?? string.Empty)) return;
            Raise(nameof(TrimmedCode));
            Raise(nameof(CanSubmit));
            ((AsyncRelayCommand)SubmitCommand).RaiseCanExecuteChanged();
        }
    }

    public string TrimmedCode => _code.Trim();

    /// <summary>
    /// This is recomputed on each read, so both the Code and Busy setters must raise it.
    /// </summary>
    public bool CanSubmit => !_busy && TrimmedCode.Length >= MinCodeLength;

    public bool InputEnabled => !_busy;

    public bool Busy
    {
        get => _busy;
        private set
        {
            // Entering or leaving busy flips CanSubmit, InputEnabled and the button label
            // together, and re-queries the command.
            if (!Set(ref _busy, value)) return;
            Raise(nameof(CanSubmit));
            Raise(nameof(InputEnabled));
            Raise(nameof(SubmitLabel));
            ((AsyncRelayCommand)SubmitCommand).RaiseCanExecuteChanged();
        }
    }

    public string SubmitLabel => _busy ? Tx.LoginVerifying : Tx.LoginActivate;

    public string? ErrorText
    {
        get => _errorText;
        private set
        {
            if (!Set(ref _errorText, value)) return;
            Raise(nameof(HasError));
        }
    }

    /// <summary>
    /// An error that is only whitespace counts as no error.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(_errorText);

    /// <summary>产品名字样</summary>
    public string ProductName => AppIdentity.DisplayName;

    /// <summary>本机机器码，来自注入的 IDeviceIdentityProvider。</summary>
    public string MachineCode => _device.DeviceId;

    /// <summary>「复制」后短时节的视觉反馈位</summary>
    public bool Copied
    {
        get => _copied;
        private set
        {
            if (!Set(ref _copied, value)) return;
            Raise(nameof(CopyLabel));
        }
    }

    public string CopyLabel => _copied ? Tx.LoginCopied : Tx.LoginCopy;

    public ICommand SubmitCommand { get; }
    public ICommand CopyMachineCodeCommand { get; }
    public ICommand ForceQuitCommand { get; }

    /// <summary>
    /// The previous reset is cancelled before a new one is scheduled. After two quick clicks, the
    /// label therefore stays for the full 1.5 s counted from the last click.
    /// </summary>
    private void CopyMachineCode()
    {
        _clipboard.SetText(MachineCode);
        Copied = true;
        _copiedReset?.Dispose();
        _copiedReset = _scheduler.After(CopiedFeedbackDuration, () => Copied = false);
    }

    internal async Task SubmitAsync()
    {
        var code = TrimmedCode;
        // The command can run only when CanSubmit allows it, but SubmitAsync is internal and can
        // be called directly, so the length is checked again.
        if (code.Length < MinCodeLength) return; // 空/过短：CanSubmit 已拦，保险兜底

        // Busy is set before the await, which disables the command and stops a second submit while
        // activation runs.
        Busy = true;
        // An error from an earlier attempt is cleared before the new attempt.
        ErrorText = null;
        try
        {
            _log?.Write("[CardLogin] activate…");
            // ConfigureAwait(true) resumes on the captured context, so later property changes and
            // DidLogin run where the call started.
            await _license.ActivateAsync(code).ConfigureAwait(true);
            _log?.Write("[CardLogin] activate OK");
            _commands.DidLogin();
        }
        catch (Exception ex)
        {
            // Only the exception type is logged. The message goes to the user through ErrorText.
            _log?.Write($"[CardLogin] activate fail: {ex.GetType().Name}");
            ErrorText = ex.Message;
        }
        finally
        {
            // Busy is cleared on success and failure alike, so the form is usable again either
            // way.
            Busy = false;
        }
    }

    /// <summary>
    /// The two labels read Tx and must be re-raised when the language changes. ErrorText holds an
    /// exception message and is left as it was.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        // ErrorText 保持原样，不清
        Raise(nameof(SubmitLabel));
        Raise(nameof(CopyLabel));
    }

    public override void Dispose()
    {
        // Cancelling the pending reset keeps its callback from firing after disposal.
        _copiedReset?.Dispose();
        base.Dispose();
    }
}
