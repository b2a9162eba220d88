/*
 * Tests IAIChat against the app's stub servers, and InterviewSessionStore on its own. The chat
 * tests check what goes into the request body (a system prompt with the target company, earlier
 * turns and extra instructions, or an image data URI). They also check how the client reacts to a
 * rejected key, a failing or erroring stream, a truncated answer and a missing licence. The store
 * tests check how recorded turns are condensed for the prompt, how code in an answer is extracted,
 * and how many turns are kept.
 */
using System.Text;
using System.Text.Json.Nodes;
using DradaVo.Core.Chat;
using DradaVo.Core.Contracts;
using DradaVo.Core.License;

namespace DradaVo.Tests;

public sealed class ChatTests : IDisposable
{
    /// <summary>
    /// WithSession gives each test a licence session so that a key can be obtained; the last test
    /// deletes it to see the opposite.
    /// </summary>
    private readonly TestApp _app = new TestApp().WithSession();

    public void Dispose() => _app.Dispose();

    private IAIChat Chat => _app.Get<IAIChat>();

    /// <summary>
    /// Parses the body of the most recent request sent through the stub transport.
    /// </summary>
    private JsonObject LastBody => (JsonObject)JsonNode.Parse(_app.Http.Requests[^1].Body.Span)!;

    [Fact]
    public async Task An_interview_question_streams_back_with_the_context_and_the_session_in_the_prompt()
    {
        _app.Get<IInterviewContextStore>().SetTargetCompany("Acme");
        _app.Get<IInterviewSessionStore>().RecordTurn(1, "What is a heap?", "A tree with an order.");
        var partials = new List<string>();

        var result = await Chat.AnalyzeInterviewTextAsync("Tell me about yourself", "keep it short", partials.Add);

        Assert.StartsWith("Answer to: ", result.Answer);
        Assert.EndsWith("Tell me about yourself", result.Answer);
        Assert.True(partials.Count > 2);
        // Each partial extends the one before it, so the callback receives the growing answer
        // rather than separate pieces.
        Assert.All(partials.Zip(partials.Skip(1)), p => Assert.StartsWith(p.First, p.Second));
        // The last partial carries a trailing newline that the returned answer does not.
        Assert.Equal(result.Answer + "\n", partials[^1]);
        var system = (string)LastBody["messages"]![0]!["content"]!;
        Assert.Contains("Acme", system);
        Assert.Contains("SESSION CONTINUITY", system);
        Assert.Contains("What is a heap?", system);
        Assert.Contains("keep it short", system);
        Assert.Equal(true, (bool?)LastBody["stream"]);
    }

    [Fact]
    public async Task A_screenshot_travels_as_a_data_uri_and_is_answered_in_the_asked_language()
    {
        // The bytes start with the JPEG start marker, and the data URI in the request is labelled
        // image/jpeg.
        var image = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };

        var result = await Chat.AnalyzeScreenshotAsync(image, "zh", null);

        var content = LastBody["messages"]![1]!["content"]!.AsArray();
        // The image is the second element of the content array of message 1, the message after the
        // system prompt.
        Assert.Equal("data:image/jpeg;base64," + Convert.ToBase64String(image), (string)content[1]!["image_url"]!["url"]!);
        Assert.Contains("[1 image(s)]", result.Answer);
        Assert.Equal("zh", result.Language);
    }

    [Fact]
    public async Task A_rejected_key_is_refreshed_once_and_the_question_asked_again_without_streaming()
    {
        // The stored key's refresh and expiry times both lie in the future, so it is sent as is,
        // and the first request carries it.
        _app.Secure.Write(SecureKey.GatewayApiKey, "stale-key");
        _app.Prefs.SetDouble(LicenseConstants.PrefGatewayTokenRefreshAfter, _app.Clock.UtcNow.AddHours(1).ToUnixTimeSeconds());
        _app.Prefs.SetDouble(LicenseConstants.PrefGatewayTokenExpiresAt, _app.Clock.UtcNow.AddHours(2).ToUnixTimeSeconds());

        var result = await Chat.AnalyzeInterviewTextAsync("Why us?", null);

        Assert.EndsWith("Why us?", result.Answer);
        Assert.Equal("Bearer stale-key", _app.Http.Requests[0].Headers!["Authorization"]);
        // The second request fetches a new key; the question is then asked again, and that final
        // body has no stream flag.
        Assert.StartsWith("https://gateway.example", _app.Http.Requests[1].Url);
        Assert.Null(LastBody["stream"]);
    }

    [Fact]
    public async Task A_failing_stream_falls_back_to_one_whole_answer()
    {
        // A 503 on the streaming call makes the chat ask once more with a plain request, whose
        // body carries no stream flag.
        _app.Chat.StreamStatus = 503;

        var result = await Chat.AnalyzeInterviewTextAsync("Why us?", null);

        Assert.EndsWith("Why us?", result.Answer);
        Assert.Null(LastBody["stream"]);
    }

    [Fact]
    public async Task An_error_frame_before_any_text_is_an_api_error()
    {
        // The stream sends an error frame before any text; it surfaces as an ApiException of kind
        // Http whose body is the frame's message.
        _app.Chat.StreamError = "upstream overloaded";

        var ex = await Assert.ThrowsAsync<ApiException>(() => Chat.AnalyzeInterviewTextAsync("Why us?", null));

        Assert.Equal(ApiErrorKind.Http, ex.Kind);
        Assert.Equal("upstream overloaded", ex.Body);
    }

    [Fact]
    public async Task An_answer_cut_by_the_token_limit_says_so_in_the_interface_language()
    {
        _app.Get<ILanguagePreferences>().UiLanguage = AppLang.Zh;

        // A 2000-character question draws an answer cut by the token limit. The hint appended to
        // it follows the UI language set above.
        var result = await Chat.AnalyzeInterviewTextAsync(new string('x', 2000), null);

        Assert.EndsWith(Prompts.LengthHint(AppLang.Zh), result.Answer);
    }

    [Fact]
    public async Task Without_a_licence_token_there_is_no_key_and_nothing_is_sent()
    {
        // With the licence session gone, no key can be had, so the call fails as Unauthorized
        // before any request is made.
        _app.Secure.Delete(SecureKey.LicenseSession);

        var ex = await Assert.ThrowsAsync<ApiException>(() => Chat.AnalyzeInterviewTextAsync("Why us?", null));

        Assert.Equal(ApiErrorKind.Unauthorized, ex.Kind);
        Assert.Empty(_app.Http.Requests);
    }
}

public sealed class SessionStoreTests
{
    private readonly InterviewSessionStore _store = new(new ManualClock());

    [Fact]
    public void The_ai_context_keeps_five_turns_whole_summarises_ten_and_names_the_rest()
    {
        // With 17 turns, the newest five (13 to 17) stay whole, the ten before them (3 to 12) are
        // summarised, and the oldest two appear as a single question → answer line each. The
        // sections run from oldest to newest.
        for (var i = 1; i <= 17; i++) _store.RecordTurn(i, "Question " + i, "Answer " + i + " " + new string('a', 200));

        var block = _store.ContextBlockForAI();

        var earliest = block.IndexOf("EARLIEST", StringComparison.Ordinal);
        var earlier = block.IndexOf("EARLIER (", StringComparison.Ordinal);
        var recent = block.IndexOf("RECENT", StringComparison.Ordinal);
        Assert.True(earliest >= 0 && earliest < earlier && earlier < recent);
        Assert.Contains("[Turn 2] Question 2 → Answer 2", block[earliest..earlier]);
        Assert.Contains("[Turn 3] Q: Question 3 | A: Answer 3", block[earlier..recent]);
        Assert.Contains("[Turn 13]\nQ: Question 13\nA: Answer 13", block[recent..]);
        Assert.DoesNotContain("Turn 13", block[..recent]);
    }

    [Fact]
    public void The_longest_code_block_becomes_the_active_code_and_its_signature_is_kept()
    {
        // There are two python blocks. The second is longer, so it becomes CodeExtract, and its
        // first line becomes the signature. The short answer is the leading "Short." line.
        _store.RecordTurn(1, "two sum", "Short.\n```python\nx = 1\n```\nThen:\n```python\ndef two_sum(nums, target):\n    return []\n```");

        var turn = Assert.Single(_store.Turns);

        Assert.Equal("def two_sum(nums, target):\n    return []", turn.CodeExtract);
        Assert.Equal("def two_sum(nums, target):", turn.CodeSignature);
        Assert.Equal("Short.", turn.ShortAnswer);
        Assert.StartsWith("CURRENT PROBLEM CODE", _store.ContextBlockForAI());
        Assert.DoesNotContain("CURRENT PROBLEM CODE", _store.ContextBlockForAI(includeActiveCode: false));
    }

    [Fact]
    public void The_session_keeps_forty_turns_and_the_history_the_newest_forty()
    {
        // After 45 turns, Turns holds turns 6 to 45 oldest first, while LocalHistory holds the
        // same forty newest first.
        for (var i = 1; i <= 45; i++) _store.RecordTurn(i, "Q" + i, "A" + i);

        Assert.Equal(40, _store.Turns.Count);
        Assert.Equal(6, _store.Turns[0].Index);
        Assert.Equal(40, _store.LocalHistory.Count);
        Assert.Equal(45, _store.LocalHistory[0].Index);
    }
}
