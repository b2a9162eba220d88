/*
 * Shows the streaming answer for whichever text in the orchestrator state changed last. Changes go
 * through ShowText, which records the latest text and updates the copy payload at once, but pushes
 * it to the view only when the throttle allows. A one-shot timer flushes a skipped frame later,
 * and a final frame bypasses the throttle. The optional prompt box sends Enter-submitted text
 * through the commands. It also logs focus events under ManualInputFocusPolicy and steals focus
 * back once when a click's focus is lost.
 */
namespace DradaVo.UI.Shell.Views;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using DradaVo.Core.Contracts;
using DradaVo.UI.Shell.Pure;

/// <summary>
/// 答案面板：RichAnswerView 放在滚动区里（截顶由它按 DisplayText 做）。流式文本按 StreamRefreshThrottle 节流刷新；
/// 被节流掉的最后一帧由定时器补上，最终一帧立即刷新。顶栏的「复制全部」按 AnswerCopy 取整段。
/// 显示的是编排器状态里最近变了的那一段：题目答案 AnswerText 或截图答案 ScreenshotAnswerText；
/// 对应的分析结束时就是最终一帧。
/// 手动输入打开时底部有提问框（ManualPromptBox）：聚焦按 ManualInputFocusPolicy 判、按它的格式记日志，
/// 回车把框里的字经编排器提问，同听到的题一样。
/// </summary>
public sealed class AnswerPanel : UserControl, IPanelContent
{
    private readonly RichAnswerView _view = new();
    private readonly CopyCodeButton _copyAll = new() { Label = "复制全部", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 6) };
    private readonly StreamRefreshThrottle _throttle = new();
    /// <summary>
    /// Uses the throttle's own interval; the Tick handler stops it, so each start gives at most one
    /// delayed flush.
    /// </summary>
    private readonly DispatcherTimer _pending = new() { Interval = StreamRefreshThrottle.DefaultInterval };
    private readonly TextBox _prompt = new() { Name = "ManualPromptBox", Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
    private readonly ILogSink _log;
    /// <summary>
    /// Always the newest text, even when it is not yet shown; Flush and OnAttached display it.
    /// </summary>
    private string _latest = string.Empty;
    private bool _manualInput;
    /// <summary>
    /// True only during the corrective Keyboard.Focus call, so the GotKeyboardFocus log can tell a
    /// recovery from a normal focus.
    /// </summary>
    private bool _restoring;
    /// <summary>
    /// Armed by FocusAnswerInput so the next edit is logged once and then disarmed.
    /// </summary>
    private bool _firstChange;

    public AnswerPanel(IUiCommands commands, ILogSink log)
    {
        _log = log;
        var state = commands.State;
        // A snapshot of the last state handled; each change is compared with it and then replaces
        // it.
        var shown = state.Current;
        state.Changed += () =>
        {
            var now = state.Current;
            // A screenshot-answer change wins. Otherwise a change in answer text or in IsAnalyzing
            // updates the view; for example, IsAnalyzing going from true to false with the same
            // text sends final: true, so the last frame appears at once.
            if (now.ScreenshotAnswerText != shown.ScreenshotAnswerText) ShowText(now.ScreenshotAnswerText, final: !now.IsScreenshotAnalyzing);
            else if (now.AnswerText != shown.AnswerText || now.IsAnalyzing != shown.IsAnalyzing) ShowText(now.AnswerText, final: !now.IsAnalyzing);
            shown = now;
        };
        var dock = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(_copyAll, Dock.Top);
        dock.Children.Add(_copyAll);
        DockPanel.SetDock(_prompt, Dock.Bottom);
        dock.Children.Add(_prompt);
        // Added last so that it fills the space left between the top button and the bottom prompt.
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _view });
        Content = dock;
        _pending.Tick += (_, _) =>
        {
            // Stopped first so that the flush runs once per start.
            _pending.Stop();
            Flush();
        };
        _prompt.PreviewMouseDown += (_, e) => OnPromptClicked(e.OriginalSource is ButtonBase);
        _prompt.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Handled so the Enter key does nothing else; the box is cleared before Ask receives
            // the text.
            e.Handled = true;
            var question = _prompt.Text;
            _prompt.Clear();
            commands.Ask(question);
        };
        _prompt.GotKeyboardFocus += (_, _) => Log(ManualInputFocusPolicy.GotFocusLine(Owner?.IsActive == true, IsForeground, _restoring));
        _prompt.LostKeyboardFocus += (_, e) => Log(ManualInputFocusPolicy.LostFocusLine(e.NewFocus?.GetType().Name, Owner?.IsActive == true, IsForeground));
        _prompt.TextChanged += (_, _) =>
        {
            if (!_firstChange) return;
            _firstChange = false;
            Log(ManualInputFocusPolicy.FirstTextChangeLine(_prompt.Text.Length));
        };
    }

    /// <summary>底部提问框开关（PanelHost 按设置传入）。</summary>
    public bool ManualInput
    {
        set
        {
            // Besides visibility, this flag gates logging, window activation and focus handling.
            _manualInput = value;
            _prompt.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private Window? Owner => Window.GetWindow(this);

    /// <summary>
    /// True when the OS foreground window is the one hosting this panel.
    /// </summary>
    private bool IsForeground => Owner is { } w && GetForegroundWindow() == new WindowInteropHelper(w).Handle;

    private void Log(string line)
    {
        // Every focus log line goes through this gate, so nothing is written while the policy says
        // no.
        if (ManualInputFocusPolicy.ShouldLog(_manualInput)) _log.Write(line);
    }

    private void OnPromptClicked(bool clickedButton)
    {
        // A panel not hosted in a window has nothing to activate, so the click is ignored.
        if (Owner is not { } window) return;
        Log(ManualInputFocusPolicy.ClickLine(IsForeground, window.IsActive, _prompt.IsEnabled, _prompt.IsKeyboardFocused, clickedButton));
        if (ManualInputFocusPolicy.ShouldActivateWindow(_manualInput, window.IsActive))
        {
            var returned = window.Activate();
            Log(ManualInputFocusPolicy.ActivateLine(returned, window.IsActive, IsForeground));
        }
        if (!ManualInputFocusPolicy.ShouldFocusBox(_manualInput, clickedButton, _prompt.IsKeyboardFocused)) return;
        FocusAnswerInput();
    }

    /// <summary>焦点给提问框，稍后复核；被抢走就补救一次。</summary>
    private void FocusAnswerInput()
    {
        Keyboard.Focus(_prompt);
        _firstChange = true;
        Log(ManualInputFocusPolicy.FocusBoxLine("点击提问框", _prompt.IsKeyboardFocused));
        // Runs after pending input has been processed, then checks whether the box really kept
        // focus and restores it at most once.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            Log(ManualInputFocusPolicy.RecheckLine(_prompt.IsKeyboardFocused, Owner?.IsActive == true, IsForeground, Keyboard.FocusedElement?.GetType().Name));
            if (!ManualInputFocusPolicy.ShouldRestoreFocus(_manualInput, _restoring, _prompt.IsKeyboardFocused)) return;
            _restoring = true;
            Keyboard.Focus(_prompt);
            _restoring = false;
            Log(ManualInputFocusPolicy.FocusBoxLine("补救", _prompt.IsKeyboardFocused));
        });
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    public PanelRole Role => PanelRole.Answer;

    public PanelSize? PreferredSize => null;

    /// <param name="final">流式结束的那一帧：不受节流，立即显示。</param>
    public void ShowText(string text, bool final)
    {
        // The copy payload follows every call, even when the on-screen text is throttled.
        _latest = text ?? string.Empty;
        _copyAll.Payload = AnswerCopy.TextFor(null, _latest);
        // The final frame must not be held back by the throttle, so it is forced through.
        if (final) _throttle.ForceNext();
        if (_throttle.ShouldRefresh())
        {
            _pending.Stop();
            Flush();
        }
        else
        {
            // Text skipped by the throttle stays in _latest until the timer flushes it.
            _pending.Start();
        }
    }

    private void Flush() => _view.AnswerText = _latest;

    /// <summary>
    /// Shows whatever arrived while the panel was detached.
    /// </summary>
    public void OnAttached() => Flush();

    /// <summary>
    /// Only the timer stops; the next attach flushes the latest text.
    /// </summary>
    public void OnDetached() => _pending.Stop();
}
