/*
 * Renders answer text as a vertical stack, with read-only text boxes for prose and bordered code
 * boards for code, and updates it in place as AnswerText changes. Refresh splits the capped text
 * into segments and asks AnswerRefresh for a plan against the segments already shown. It then
 * patches the matching elements, drops trailing ones and builds the rest. _shown mirrors
 * _stack.Children one to one. Brushes are set once, when elements are built, so theme changes and
 * reattaching discard everything and rebuild.
 */
namespace DradaVo.UI.Shell.Views;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DradaVo.UI.Shell.Pure;
using DradaVo.UI.Shell.Theme;

public sealed class RichAnswerView : UserControl
{
    /// <summary>
    /// The callback runs on every change of the value, loaded or not, so the tree is kept in step
    /// even while detached.
    /// </summary>
    public static readonly DependencyProperty AnswerTextProperty =
        DependencyProperty.Register(
            nameof(AnswerText),
            typeof(string),
            typeof(RichAnswerView),
            new PropertyMetadata(string.Empty, (d, _) => ((RichAnswerView)d).Refresh()));

    public string AnswerText
    {
        get => (string)GetValue(AnswerTextProperty);
        set => SetValue(AnswerTextProperty, value);
    }

    public static ThemeManager? Theme { get; set; }

    private readonly StackPanel _stack = new() { Orientation = Orientation.Vertical };
    // 已在树中的段，和模型平行。差量刷新是有状态的。
    private readonly List<Shown> _shown = new();
    private readonly MountedSubscription<ThemeManager> _themeSub;
    private bool _wasDetached;

    public RichAnswerView()
    {
        Content = _stack;
        _themeSub = new MountedSubscription<ThemeManager>(
            () => Theme,
            t => t.VariantChanged += OnVariantChanged,
            t => t.VariantChanged -= OnVariantChanged);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // ---------- 生命周期 ----------

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _themeSub.OnLoaded();
        if (_wasDetached)
        {
            _wasDetached = false;
            Rebuild();
        }
        else
        {
            Refresh();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _themeSub.OnUnloaded();
        // Unloading removes the theme subscription, so variant changes while detached are missed;
        // the rebuild this flag forces on the next load picks them up.
        _wasDetached = true;
    }

    private void OnVariantChanged(ThemeVariant _) => Rebuild();

    // ---------- 主题 ----------

    private Brush TokenBrush(string token) => Theme?.BrushOf(token) ?? Brushes.Gray;
    private double Size(string token) => Theme?.SizeOf(token) ?? 13;

    /// <summary>
    /// A missing key makes the indexer return null, so without a theme or a Mono font, Consolas is
    /// used.
    /// </summary>
    private FontFamily MonoFamily =>
        Theme?.Tokens["Gi.Font.Mono"] is FontFamily f ? f : new FontFamily("Consolas");

    // ---------- 刷新 ----------

    private void Rebuild()
    {
        _stack.Children.Clear();
        _shown.Clear();
        Refresh();
    }

    /// <summary>
    /// 把模型 diff 成对 UI 树的最小改动。尾段的 extend 对应 TextBox 的
    /// 追加，代码段的内容对应 CodeBoardView.Code 的变更。
    /// Rebuild 在主题变化和重新挂上树时做。
    /// </summary>
    private void Refresh()
    {
        var segments = MarkdownCodeSplitter.Segments(DisplayText.Cap(AnswerText, DisplayText.MaxDisplayChars));
        // These are the segments currently on screen, in order, and form the old side of the diff.
        var old = new List<AnswerSegment>(_shown.Count);
        foreach (var s in _shown)
        {
            old.Add(s.Segment);
        }

        var plan = AnswerRefresh.Plan(old, segments);
        foreach (var u in plan.Updates)
        {
            // Update indexes point into _shown, so they must be below its current count. After
            // patching, the stored segment is replaced so the next diff compares against what is
            // now displayed.
            var shown = _shown[u.Index];
            switch (u.Action)
            {
                case SegmentAction.AppendProse:
                    // AppendText adds only u.Text to what the box already holds, instead of
                    // resetting its whole text.
                    shown.Prose?.AppendText(u.Text);
                    break;
                case SegmentAction.ReplaceProse:
                    // 收缩或同长改写：整段重填。
                    if (shown.Prose != null)
                    {
                        shown.Prose.Text = u.Text;
                    }
                    break;
                case SegmentAction.ReplaceCode:
                    if (shown.Code != null)
                    {
                        shown.Code.Code = u.Text;
                    }
                    break;
            }

            shown.Segment = segments[u.Index];
        }

        // Everything from RebuildFrom onward is discarded from the tail: with 4 shown and
        // RebuildFrom 2, indices 3 and then 2 are removed from both lists, and segments 2 onward
        // are built fresh. Removing from both lists together relies on one stack child per shown
        // segment.
        while (_shown.Count > plan.RebuildFrom)
        {
            _shown.RemoveAt(_shown.Count - 1);
            _stack.Children.RemoveAt(_stack.Children.Count - 1);
        }

        for (var i = plan.RebuildFrom; i < segments.Count; i++)
        {
            var s = new Shown { Segment = segments[i] };
            _stack.Children.Add(segments[i].IsCode ? BuildCodeBlock(segments[i], s) : BuildProse(segments[i], s));
            _shown.Add(s);
        }
    }

    private UIElement BuildProse(AnswerSegment segment, Shown shown)
    {
        // 不用 TextBlock：TextBlock 没有选区。
        // 只读 TextBox 自带选区和 Ctrl+C，换行靠 TextWrapping。
        var box = new TextBox
        {
            Text = segment.Text,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = false,
            IsUndoEnabled = false,
            IsInactiveSelectionHighlightEnabled = true,
            TextWrapping = TextWrapping.Wrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            FocusVisualStyle = null,
            FontFamily = MonoFamily,
            FontSize = Size("MonoSmall"),
            Foreground = TokenBrush("TextPrimary"),
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Line height is the font size plus 6; without a theme, that is 13 + 6 = 19.
        box.SetValue(TextBlock.LineHeightProperty, Size("MonoSmall") + 6);
        InputMethod.SetIsInputMethodEnabled(box, false);

        // 鼠标滚轮转交给外层 ScrollViewer：在 _stack 上重新抛出 MouseWheel。
        box.PreviewMouseWheel += (sender, e) =>
        {
            if (e.Handled)
            {
                return;
            }

            // Marking the original handled keeps the box from consuming the wheel itself; the copy
            // is raised on _stack so it bubbles up from there to the enclosing scroller.
            e.Handled = true;

            var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender,
            };
            _stack.RaiseEvent(forwarded);
        };

        // 整块进视野的请求（TargetRect 为空）不往上传。
        box.RequestBringIntoView += (_, e) =>
        {
            // Requests for a specific rectangle still propagate.
            if (e.TargetRect.IsEmpty)
            {
                e.Handled = true;
            }
        };

        box.ContextMenu = BuildCopyMenu(box);

        shown.Prose = box;
        return box;
    }

    // 右键菜单：复制；菜单打开时按选区改写标题。
    private static ContextMenu BuildCopyMenu(TextBox box)
    {
        var copy = new MenuItem { Header = AnswerCopy.MenuLabel(null) };
        copy.Click += (_, _) =>
        {
            try
            {
                // AnswerCopy decides from the selection and the full text what to copy; the header
                // is recomputed on each open so it matches the current selection.
                Clipboard.SetText(AnswerCopy.TextFor(box.SelectedText, box.Text));
            }
            catch (System.Exception)
            {
                // 剪贴板被他方锁着
            }
        };
        var menu = new ContextMenu();
        menu.Items.Add(copy);
        menu.Opened += (_, _) => copy.Header = AnswerCopy.MenuLabel(box.SelectedText);
        return menu;
    }

    private UIElement BuildCodeBlock(AnswerSegment segment, Shown shown)
    {
        var board = new CodeBoardView
        {
            Code = segment.Text,
            CodeLang = segment.Language,
            ShowLineNumbers = false,
            MaxHighlightedLines = CodeBoardModel.InAnswerMaxHighlightedLines,
            Margin = new Thickness(10, 8, 10, 8),
        };

        // The board is recorded so a later ReplaceCode update can set Code on it without
        // rebuilding the block.
        shown.Code = board;

        // 纯 CodeBoardView：竖向由父级滚动，横向自身滚。
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = board,
        };

        // Code block colors are read once here and change only through a Rebuild.
        var block = new Border
        {
            Background = TokenBrush("CodeBlockBackground"),
            BorderBrush = TokenBrush("CodeBlockBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 8),
            Child = scroll,
        };

        return block;
    }

    /// <summary>一段在树里的样子。Prose 与 Code 二选一。</summary>
    private sealed class Shown
    {
        /// <summary>
        /// Set at creation and after each patch; Prose or Code is filled by the build method for
        /// the segment's kind.
        /// </summary>
        public AnswerSegment Segment = null!;
        public TextBox? Prose;
        public CodeBoardView? Code;
    }
}
