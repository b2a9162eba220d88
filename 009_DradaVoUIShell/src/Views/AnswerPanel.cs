namespace DradaVo.UI.Shell.Views;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DradaVo.Core.Contracts;
using DradaVo.UI.Shell.Pure;

/// <summary>
/// 答案面板：RichAnswerView 放在滚动区里。流式文本按 StreamRefreshThrottle 节流刷新、经 DisplayText 截顶；
/// 被节流掉的最后一帧由定时器补上，最终一帧立即刷新。顶栏的「复制全部」按 AnswerCopy 取整段。
/// 显示的是编排器状态里最近变了的那一段：题目答案 AnswerText 或截图答案 ScreenshotAnswerText；
/// 对应的分析结束时就是最终一帧。
/// </summary>
public sealed class AnswerPanel : UserControl, IPanelContent
{
    private readonly RichAnswerView _view = new();
    private readonly CopyCodeButton _copyAll = new() { Label = "复制全部", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 6) };
    private readonly StreamRefreshThrottle _throttle = new();
    private readonly DispatcherTimer _pending = new() { Interval = StreamRefreshThrottle.DefaultInterval };
    private string _latest = string.Empty;

    public AnswerPanel(IUiCommands commands)
    {
        var state = commands.State;
        var shown = state.Current;
        state.Changed += () =>
        {
            var now = state.Current;
            if (now.ScreenshotAnswerText != shown.ScreenshotAnswerText) ShowText(now.ScreenshotAnswerText, final: !now.IsScreenshotAnalyzing);
            else if (now.AnswerText != shown.AnswerText || now.IsAnalyzing != shown.IsAnalyzing) ShowText(now.AnswerText, final: !now.IsAnalyzing);
            shown = now;
        };
        var dock = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(_copyAll, Dock.Top);
        dock.Children.Add(_copyAll);
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _view });
        Content = dock;
        _pending.Tick += (_, _) =>
        {
            _pending.Stop();
            Flush();
        };
    }

    public PanelRole Role => PanelRole.Answer;

    public PanelSize? PreferredSize => null;

    /// <param name="final">流式结束的那一帧：不受节流，立即显示。</param>
    public void ShowText(string text, bool final)
    {
        _latest = text ?? string.Empty;
        _copyAll.Payload = AnswerCopy.TextFor(null, _latest);
        if (final) _throttle.ForceNext();
        if (_throttle.ShouldRefresh())
        {
            _pending.Stop();
            Flush();
        }
        else
        {
            _pending.Start();
        }
    }

    private void Flush() => _view.AnswerText = DisplayText.Cap(_latest);

    public void OnAttached() => Flush();

    public void OnDetached() => _pending.Stop();
}
