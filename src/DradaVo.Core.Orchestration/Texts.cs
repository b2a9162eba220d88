using DradaVo.Core.Contracts;

namespace DradaVo.Core.Orchestration;

/// <summary>
///     Bilingual fragments of the answer-window transcript.
/// </summary>
public static class Texts
{
    /// <summary>
    ///     Placeholder answer while the in-flight question has no text yet.
    /// </summary>
    public static string Generating(AppLang ui)
    {
        return ui == AppLang.En ? "Generating…" : "生成中…";
    }

    public static string QueueHeader(AppLang ui)
    {
        return ui == AppLang.En ? "Queued:" : "排队中：";
    }

    /// <summary>
    ///     The answer shown for a question the AI could not answer.
    /// </summary>
    public static string Failed(AppLang ui, string reason)
    {
        return (ui == AppLang.En ? "⚠ Answer failed: " : "⚠ 回答失败：") + reason;
    }

    /// <summary>
    ///     One queued question, numbered from 1.
    /// </summary>
    public static string QueuedLine(AppLang ui, int number, string question)
    {
        return (ui == AppLang.En ? "Q" : "题 ") + number + ". " + question;
    }
}
