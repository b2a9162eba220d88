/*
 * Splits answer text into segments by scanning it line by line and treating any line that starts
 * with three backticks as a fence that toggles between text and code. Each toggle flushes the
 * buffered lines as one segment. A code segment carries the language named after the opening
 * backticks.
 */
namespace DradaVo.UI.Shell.Pure;

/// <summary>
/// AI 回答里的代码围栏切分：```...``` 围栏内的行独立成代码段，
/// 围栏外的行合并为文本段；空白段丢弃。
/// </summary>
public static class MarkdownCodeSplitter
{
    /// <summary>把回答文本切成段。</summary>
    public static IReadOnlyList<AnswerSegment> Segments(string text)
    {
        var source = text ?? string.Empty;
        var outSegs = new List<AnswerSegment>();
        var buffer = new List<string>();
        var inCode = false;
        CodeLanguage? pendingLanguage = null;
        var nextId = 0;

        void Flush(bool isCode, CodeLanguage? language)
        {
            var joined = string.Join("\n", buffer);
            buffer.Clear();
            // A blank or whitespace-only buffer is dropped without using an id, so the kept
            // segments are numbered 0, 1, 2 in order.
            if (joined.Trim().Length == 0) return;
            outSegs.Add(new AnswerSegment(nextId, isCode, joined, isCode ? language : null));
            nextId++;
        }

        foreach (var rawLine in source.Split('\n'))
        {
            var line = rawLine.Trim(' ', '\t');
            if (line.StartsWith("```", StringComparison.Ordinal))
            {
                if (inCode)
                {
                    Flush(true, pendingLanguage);
                    inCode = false;
                    pendingLanguage = null;
                }
                else
                {
                    Flush(false, null);
                    // "```py" gives Python, while a bare "```" passes an empty tag and leaves the
                    // language null.
                    pendingLanguage = CodeLanguages.FromTag(line[3..]);
                    inCode = true;
                }
                continue;
            }
            buffer.Add(rawLine);
        }
        // If the text ends inside an unclosed fence, the remaining lines are still emitted as a
        // code segment.
        Flush(inCode, pendingLanguage);
        return outSegs;
    }
}
