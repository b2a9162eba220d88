/*
 * Checks the shell's pure logic for showing answers and arranging panels. Answer text goes through
 * MarkdownCodeSplitter.Segments, and two such segment lists feed AnswerRefresh.Plan, which decides
 * per index what to keep, append or replace and from where to rebuild. Code blocks go through
 * CodeHighlighter.Parse and are read back through the KindOf helper, while CodeBoardModel chooses
 * between highlighted and plain display. The second class covers panel geometry, the stream
 * refresh throttle, mounted subscriptions and the fixed theme source.
 */
using DradaVo.Core.Contracts;
using DradaVo.UI.Shell.Pure;
using DradaVo.UI.Shell.Theme;

namespace DradaVo.Tests;

public sealed class AnswerViewTests
{
    [Fact]
    public void An_answer_splits_into_prose_and_fenced_code_and_an_open_fence_still_shows_as_code()
    {
        // The java fence is never closed, so the last segment runs to the end of the text; as
        // segments 0 and 1 show, the newline right before a fence belongs to neither side.
        var segments = MarkdownCodeSplitter.Segments("Idea first.\n\n```py\ndef f():\n    return 1\n```\nThat's it.\n```java\nclass A {");

        Assert.Equal(4, segments.Count);
        Assert.Equal(new AnswerSegment(0, false, "Idea first.\n", null), segments[0]);
        Assert.Equal(new AnswerSegment(1, true, "def f():\n    return 1", CodeLanguage.Python), segments[1]);
        Assert.False(segments[2].IsCode);
        Assert.Equal(new AnswerSegment(3, true, "class A {", CodeLanguage.Java), segments[3]);
    }

    [Fact]
    public void A_refresh_keeps_what_is_unchanged_appends_prose_replaces_code_and_rebuilds_from_a_changed_kind()
    {
        var shown = MarkdownCodeSplitter.Segments("Intro\n```py\nx = 1\n```\nMore");
        var next = MarkdownCodeSplitter.Segments("Intro\n```py\nx = 12\n```\nMore text\n```go\nfunc main() {}\n```");

        // Index 0 is the same prose, index 1 the same Python block with a new body, index 2 prose
        // that grew from More to More text, and index 3 exists only in the new list.
        var plan = AnswerRefresh.Plan(shown, next);

        Assert.Equal([SegmentAction.Keep, SegmentAction.ReplaceCode, SegmentAction.AppendProse], plan.Updates.Select(u => u.Action));
        // An append carries only the suffix past the prose already shown.
        Assert.Equal(" text", plan.Updates[2].Text);
        Assert.Equal(3, plan.RebuildFrom);

        var changedKind = AnswerRefresh.Plan(shown, MarkdownCodeSplitter.Segments("Intro\n```go\nx := 1\n```"));
        // Index 1 is still code but now Go rather than Python, which forces a rebuild from there.
        Assert.Equal(1, changedKind.RebuildFrom);
        // Prose that does not continue the shown text is replaced, not appended.
        Assert.Equal(SegmentAction.ReplaceProse, AnswerRefresh.Plan(shown.Take(1).ToList(), MarkdownCodeSplitter.Segments("Outro")).Updates[0].Action);
    }

    /// <summary>
    /// Returns the kind of the run covering the first character of the token's first occurrence, so
    /// a token spread over several runs is judged by its start; a missing token fails the test.
    /// </summary>
    private static CodeTokenKind KindOf(ParsedCode code, string token)
    {
        foreach (var line in code.Lines)
        {
            var at = line.Text.IndexOf(token, StringComparison.Ordinal);
            if (at >= 0) return line.Runs.First(r => r.Start <= at && at < r.Start + r.Length).Kind;
        }
        throw new InvalidOperationException(token + " not in the code");
    }

    [Theory]
    [InlineData("def two(n):\n    # note\n    if n > 2:\n        return \"big\"\n    return 42", CodeLanguage.Python, "def", "if", "# note", "\"big\"", "42")]
    [InlineData("#include <vector>\nint main() {\n    // note\n    for (int i = 0; i < 3; i++) {}\n    return printf(\"x\") + 7;\n}", CodeLanguage.Cpp, "int", "for", "// note", "\"x\"", "7")]
    [InlineData("public class A {\n    /* note */\n    static String s = \"hi\";\n    int f() { while (true) { return 3; } }\n}", CodeLanguage.Java, "class", "while", "/* note */", "\"hi\"", "3")]
    public void Code_is_highlighted_by_token_kind(string code, CodeLanguage language, string keyword, string control, string comment, string text, string number)
    {
        var parsed = CodeHighlighter.Parse(code, language);

        Assert.Contains(KindOf(parsed, keyword), new[] { CodeTokenKind.Keyword, CodeTokenKind.Type });
        Assert.Equal(CodeTokenKind.ControlFlow, KindOf(parsed, control));
        Assert.Equal(CodeTokenKind.Comment, KindOf(parsed, comment));
        Assert.Equal(CodeTokenKind.String, KindOf(parsed, text));
        Assert.Equal(CodeTokenKind.Number, KindOf(parsed, number));
        Assert.Equal(language, CodeLanguages.Detect(code));
    }

    [Fact]
    public void Unknown_code_is_plain_and_a_long_block_falls_back_to_plain_text()
    {
        Assert.Equal(CodeLanguage.Plain, CodeLanguages.Detect("hello world"));
        Assert.Equal(CodeLanguage.Sql, CodeLanguages.Detect("SELECT id FROM users"));
        Assert.Null(CodeLanguages.FromTag("text"));

        var longCode = string.Join("\n", Enumerable.Repeat("x = 1", CodeBoardModel.InAnswerMaxHighlightedLines + 1));
        var board = CodeBoardModel.Build(longCode, CodeLanguage.Python, CodeBoardModel.InAnswerMaxHighlightedLines);
        var shortBoard = CodeBoardModel.Build("x = 1", null);

        // Over the line limit nothing is parsed and the original text is shown unchanged.
        Assert.True(board.IsPlainText);
        Assert.Null(board.Parsed);
        Assert.Equal(longCode, board.PlainText);
        Assert.False(shortBoard.IsPlainText);
        Assert.Equal(CodeLanguage.Plain, shortBoard.Language);
    }
}

public sealed class ShellRulesTests
{
    [Fact]
    public void Panels_are_placed_by_their_anchor_and_the_answer_size_is_kept_within_bounds()
    {
        var toolbar = PanelGeometry.DefaultFor(PanelRole.Toolbar);
        var answer = PanelGeometry.DefaultFor(PanelRole.Answer);

        Assert.Equal((680d, 24d), PanelGeometry.Origin(0, 0, 1920, 1080, toolbar.Size, toolbar.Anchor, toolbar.OffsetX, toolbar.OffsetY));
        Assert.Equal((936d, 270d), PanelGeometry.Origin(0, 0, 1920, 1080, answer.Size, answer.Anchor, answer.OffsetX, answer.OffsetY));
        // The screen's origin at (1920, 0) is added in, so a panel on a second monitor lands
        // inside that monitor: here 410 right of its left edge and 200 below its top.
        Assert.Equal((2330d, 200d), PanelGeometry.Origin(1920, 0, 1280, 1000, PanelGeometry.LoginSize, PanelAnchor.CenterY, 0, 0));
        Assert.Equal(PanelGeometry.HistorySize, PanelGeometry.DefaultFor(PanelRole.History).Size);
        Assert.Equal(new PanelSize(600, 800), PanelGeometry.NormalizeAnswerSize(600, 800));
        // A size out of range is not clamped side by side; the whole size reverts to the default
        // AnswerSize, whether the width is too large (1201) or the height too small (279).
        Assert.Equal(PanelGeometry.AnswerSize, PanelGeometry.NormalizeAnswerSize(1201, 500));
        Assert.Equal(PanelGeometry.AnswerSize, PanelGeometry.NormalizeAnswerSize(800, 279));
        Assert.True(PanelGeometry.AcceptsKeyboard(PanelRole.Answer, answerManualInput: true));
        Assert.False(PanelGeometry.AcceptsKeyboard(PanelRole.Toolbar));
    }

    [Fact]
    public void Streamed_refreshes_are_throttled_after_the_first_and_the_final_frame_is_forced()
    {
        var now = DateTimeOffset.UnixEpoch;
        var throttle = new StreamRefreshThrottle(() => now);

        // The first call passes; one 0.2 s later is refused and one 0.4 s after the first passes,
        // so the required gap lies above 0.2 s and at most 0.4 s.
        Assert.True(throttle.ShouldRefresh());
        now += TimeSpan.FromSeconds(0.2);
        Assert.False(throttle.ShouldRefresh());
        now += TimeSpan.FromSeconds(0.2);
        Assert.True(throttle.ShouldRefresh());
        // ForceNext lets the next call through with no time elapsed, so the final frame is drawn.
        throttle.ForceNext();
        Assert.True(throttle.ShouldRefresh());
    }

    [Fact]
    public void A_mounted_subscription_attaches_once_and_detaches_the_instance_it_attached()
    {
        var first = new FixedThemeSource(ThemeVariant.Light);
        FixedThemeSource? current = null;
        var log = new List<string>();
        var sub = new MountedSubscription<FixedThemeSource>(() => current, s => log.Add("attach " + s.Current), s => log.Add("detach " + s.Current));

        sub.OnLoaded();
        Assert.False(sub.IsAttached);
        current = first;
        sub.OnLoaded();
        sub.OnLoaded();
        current = new FixedThemeSource(ThemeVariant.Dark);
        // The getter now returns a Dark source, yet detach goes to the Light instance that was
        // attached, and the second unload does nothing.
        sub.OnUnloaded();
        sub.OnUnloaded();

        Assert.Equal(["attach Light", "detach Light"], log);
    }

    [Fact]
    public void A_fixed_theme_source_notifies_only_real_switches()
    {
        var source = new FixedThemeSource(ThemeVariant.Light);
        var seen = new List<ThemeVariant>();
        source.Changed += seen.Add;

        // Switching to the variant already current, first Light and later Dark again, raises no
        // Changed event.
        source.Switch(ThemeVariant.Light);
        source.Switch(ThemeVariant.Dark);
        source.Switch(ThemeVariant.Dark);

        Assert.Equal([ThemeVariant.Dark], seen);
        Assert.Equal(ThemeVariant.Dark, source.Current);
        Assert.NotEqual(ThemePalette.Of(ThemeVariant.Light)["PanelBackground"], ThemePalette.Of(ThemeVariant.Dark)["PanelBackground"]);
    }
}
