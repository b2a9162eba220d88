/*
 * Checks how AnswerComposer lays out the transcript text: the question being answered comes first
 * with a placeholder answer, then the history blocks, then the numbered queue. It also checks that
 * empty parts add no separators, that new history goes above old, and that the length cap never
 * splits a character cluster.
 */
using DradaVo.Core.Contracts;
using DradaVo.Core.Orchestration;

namespace DradaVo.Tests;

public sealed class AnswerComposerTests
{
    [Fact]
    public void The_transcript_shows_the_answer_in_flight_then_history_then_the_numbered_queue()
    {
        var history = AnswerComposer.AppendHistory("", AnswerComposer.FormatQABlock(1, "Q1", "A1"), 10_000);

        var text = AnswerComposer.Compose(AppLang.Zh, history, ["Q3", "Q4"], "Q2", 2, null, "  ", 10_000);

        Assert.Equal("【题 2】\nQ: Q2\nA: 生成中…\n\n【题 1】\nQ: Q1\nA: A1\n\n排队中：\n题 1. Q3\n题 2. Q4", text);
    }

    [Fact]
    public void Empty_parts_leave_no_separators_and_the_cap_cuts_on_a_grapheme_boundary()
    {
        Assert.Equal("", AnswerComposer.Compose(AppLang.En, "", [], null, null, null, "", 100));

        // The string is 8 UTF-16 units and the cap is 4. Keeping "ab" would leave room for two
        // more units, but the thumbs-up with skin tone is one grapheme of four units, so it is
        // dropped whole and nothing after it is kept.
        var capped = AnswerComposer.Compose(AppLang.En, "ab👍🏽cd", [], null, null, null, "", 4);

        Assert.Equal("ab", capped);
        Assert.Equal("【题 3】\nQ: q\nA: x\n\nold", AnswerComposer.AppendHistory("old", AnswerComposer.FormatQABlock(3, "q", "x"), 100));
    }
}
