using System.Collections.Generic;
using System.Text;
using DradaVo.Core.Contracts;

namespace DradaVo.Core.Orchestration;

/// <summary>
///     Pure string builders that present a three-part answer-window transcript.
/// </summary>
public static class AnswerComposer
{
    /// <summary>
    ///     A single settled Q&amp;A block:
    ///     <code>
    ///     【题 1】
    ///     Q: …
    ///     A: …
    ///     </code>
    /// </summary>
    public static string FormatQABlock(int index, string question, string answer)
    {
        return "【题 " + index + "】\n" + "Q: " + question + "\n" + "A: " + answer;
    }

    /// <summary>
    ///     Prepends a finished block to the existing history (newest first), then
    ///     caps the result with <paramref name="cap" />.
    /// </summary>
    public static string AppendHistory(string existing, string block, int cap)
    {
        // An empty history takes the block alone, so no trailing blank-line separator is left
        // behind.
        return GraphemeText.CapUtf16(existing.Length == 0 ? block : block + "\n\n" + existing, cap);
    }

    /// <summary>
    ///     Composes the three-part transcript. Parts are omitted when empty and the
    ///     result is capped with <paramref name="cap" />.
    /// </summary>
    public static string Compose(AppLang ui, string history, IReadOnlyList<string> queue,
        string? generatingQuestion, int? index, string? generatingAnswer, string currentGeneratingAnswer, int cap)
    {
        List<string> parts = new List<string>(3);
        // The in-flight block appears only when both the question and its index are present.
        if (generatingQuestion is not null && index is not null)
        {
            // ?? falls back only on null, so a non-null but blank generatingAnswer is still chosen
            // and shown as the placeholder below.
            string raw = generatingAnswer ?? currentGeneratingAnswer;
            string display = raw.Trim().Length == 0 ? Texts.Generating(ui) : raw;
            parts.Add(FormatQABlock(index.Value, generatingQuestion, display));
        }

        if (history.Length > 0)
        {
            parts.Add(history);
        }

        if (queue.Count > 0)
        {
            StringBuilder queueLines = new StringBuilder();
            queueLines.Append(Texts.QueueHeader(ui)).Append('\n');
            for (int i = 0; i < queue.Count; i++)
            {
                if (i > 0)
                {
                    queueLines.Append('\n');
                }

                // Queue numbering is 1-based: queue[0] is shown as item 1.
                queueLines.Append(Texts.QueuedLine(ui, i + 1, queue[i]));
            }

            parts.Add(queueLines.ToString());
        }

        // Order is in-flight, history, queue; skipped parts add no extra separators.
        return GraphemeText.CapUtf16(string.Join("\n\n", parts), cap);
    }
}
