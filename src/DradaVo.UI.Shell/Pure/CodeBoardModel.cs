/*
 * Builds the display model for a code block. It detects the language when none is given,
 * highlights through the cached parser, and falls back to plain text when the parse has too many
 * lines.
 */
namespace DradaVo.UI.Shell.Pure;

public sealed class CodeBoardModel
{
    private CodeBoardModel(bool isPlainText, string plainText, ParsedCode parsed, CodeLanguage language)
    {
        IsPlainText = isPlainText;
        PlainText = plainText;
        Parsed = parsed;
        Language = language;
    }

    public bool IsPlainText { get; }
    public string PlainText { get; }
    public ParsedCode Parsed { get; }
    public CodeLanguage Language { get; }

    public const int DefaultMaxHighlightedLines = 600;

    public const int InAnswerMaxHighlightedLines = 250;

    public static CodeBoardModel Build(string code, CodeLanguage? language = null, int maxHighlightedLines = DefaultMaxHighlightedLines)
    {
        code ??= string.Empty;
        var resolved = language ?? CodeLanguages.Detect(code);
        var parsed = CodeHighlighter.Parse(code, resolved);
        // The full parse runs before the limit check because the line count comes from it: 251
        // lines with InAnswerMaxHighlightedLines give IsPlainText with Parsed null.
        if (parsed.Lines.Count > maxHighlightedLines)
            return new CodeBoardModel(true, code, null, resolved);
        return new CodeBoardModel(false, code, parsed, resolved);
    }
}
