namespace DradaVo.UI.Shell.Views;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DradaVo.UI.Shell.Pure;
using DradaVo.UI.Shell.Theme;

/// <summary>
/// 代码块：CodeBoardModel 按记号着色显示（超过行数上限时退成纯文本），右上角一个复制按钮。
/// 颜色取主题的 Code.* 令牌；属性在挂上树之后变了才重画。
/// </summary>
public sealed class CodeBoardView : UserControl
{
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(0, 0, 48, 0) };
    private readonly CopyCodeButton _copy = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
    private string _code = string.Empty;
    private CodeLanguage? _lang;
    private bool _showLineNumbers;
    private int _maxHighlightedLines = CodeBoardModel.DefaultMaxHighlightedLines;

    public CodeBoardView()
    {
        var grid = new Grid();
        grid.Children.Add(_text);
        grid.Children.Add(_copy);
        Content = grid;
        Loaded += (_, _) => Render();
    }

    public string Code
    {
        get => _code;
        set { _code = value ?? string.Empty; RenderIfLoaded(); }
    }

    public CodeLanguage? CodeLang
    {
        get => _lang;
        set { _lang = value; RenderIfLoaded(); }
    }

    public bool ShowLineNumbers
    {
        get => _showLineNumbers;
        set { _showLineNumbers = value; RenderIfLoaded(); }
    }

    public int MaxHighlightedLines
    {
        get => _maxHighlightedLines;
        set { _maxHighlightedLines = value; RenderIfLoaded(); }
    }

    private void RenderIfLoaded()
    {
        if (IsLoaded) Render();
    }

    private void Render()
    {
        var theme = RichAnswerView.Theme;
        var model = CodeBoardModel.Build(_code, _lang, _maxHighlightedLines);
        _copy.Payload = _code;
        _text.FontFamily = theme?.Tokens[ThemeManager.FontPrefix + "Mono"] as FontFamily ?? new FontFamily("Consolas");
        _text.FontSize = theme?.SizeOf("MonoSmall") ?? 13;
        _text.Foreground = Brush(CodeTokenKind.Plain);
        _text.Inlines.Clear();
        if (model.IsPlainText)
        {
            _text.Text = model.PlainText;
            return;
        }

        foreach (var line in model.Parsed.Lines)
        {
            if (line.Number > 1) _text.Inlines.Add(new LineBreak());
            if (_showLineNumbers)
                _text.Inlines.Add(new Run(line.Number.ToString(CultureInfo.InvariantCulture).PadLeft(3) + "  ") { Foreground = Brush(CodeTokenKind.Comment) });
            foreach (var run in line.Runs)
                _text.Inlines.Add(new Run(line.Text.Substring(run.Start, run.Length)) { Foreground = Brush(run.Kind) });
        }
    }

    private static Brush Brush(CodeTokenKind kind) => RichAnswerView.Theme?.BrushOf("Code." + kind) ?? Brushes.Gray;
}
