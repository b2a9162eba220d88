/*
 * Sends interview screenshots, interview transcripts and raw resume text to an OpenAI-style
 * chat-completions endpoint and returns the model's reply text. The analysis methods build a
 * system prompt from the interview context and session stores, wrap it with the user content in a
 * messages array, and pass it to StreamChatAsync. StreamChatAsync gets a key from the gateway
 * service, reads the server-sent event lines, and gathers the content deltas into the answer.
 * While it reads, it pushes throttled snapshots of the text to an optional onPartial callback
 * through Emit. A 401, a non-2xx status or an empty stream hands the same messages to
 * NonStreamChatAsync, which resume polishing calls directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DradaVo.Core.Contracts;

namespace DradaVo.Core.Chat;

/// <summary>
/// SelviDex 的 /v1（OpenAI 兼容）/chat/completions 客户端：面试文本分析、截图分析、简历整理。
/// 网关取钥 + 401 刷新重试、SSE 流式、非流式回退、长文截断提示。
/// </summary>
public sealed partial class SelviDexService : IAIChat, ICancellableAnalysis
{
    private readonly IHttpTransport _http;
    private readonly IGatewayTokenService _gateway;
    private readonly ISecureStore _secure;
    private readonly IPreferences _preferences;
    private readonly ILanguagePreferences _language;
    private readonly IInterviewContextStore _context;
    private readonly IInterviewSessionStore _session;
    private readonly IImageRecompressor _recompressor;
    private readonly IClock _clock;
    private readonly ILogSink _log;
    /// <summary>
    /// When set, partial-text callbacks are queued through this delegate; when null they run on
    /// whichever thread is reading the stream.
    /// </summary>
    private readonly Action<Action>? _post;
    /// <summary>
    /// Set on the first Emit that has a callback, so the posting-mode message is logged once per
    /// instance; it is not synchronized.
    /// </summary>
    private bool _loggedPostMode;

    public SelviDexService(
        IHttpTransport http,
        IGatewayTokenService gateway,
        ISecureStore secure,
        IPreferences preferences,
        ILanguagePreferences language,
        IInterviewContextStore context,
        IInterviewSessionStore session,
        IImageRecompressor recompressor,
        IClock clock,
        ILogSink? log = null,
        Action<Action>? post = null)
    {
        _post = post;
        _http = http;
        _gateway = gateway;
        _secure = secure;
        _preferences = preferences;
        _language = language;
        _context = context;
        _session = session;
        _recompressor = recompressor;
        _clock = clock;
        // Falls back to the null sink so every later _log.Write needs no null check.
        _log = log ?? NullLogSink.Instance;
    }

    // 可用网关 token（网关开关打开时）或已有 SelviDex 密钥直接调用。
    public bool IsConfigured
    {
        get
        {
            // A missing preference counts as the default constant.
            var gatewayEnabled = _preferences.TryGetBool(ChatConstants.PrefKeyGatewayTokenEnabled).GetValueOrDefault(ChatConstants.GatewayTokenDefaultEnabled);
            var hasKey = !string.IsNullOrEmpty(_secure.Read(SecureKey.SelviDexApiKey));
            // With the gateway switch on, either a stored gateway token or a direct key is enough;
            // with it off, only the direct key counts.
            if (gatewayEnabled)
                return !string.IsNullOrEmpty(_secure.Read(SecureKey.GatewayToken)) | hasKey;
            return hasKey;
        }
    }

    private string ModelName()
    {
        var stored = _secure.Read(SecureKey.SelviDexModel) ?? "";
        // An empty stored model, or one listed in StaleModels, is replaced by PinnedModel; any
        // other stored name is sent as is.
        return (stored.Length == 0 || ChatConstants.StaleModels.Contains(stored)) ? ChatConstants.PinnedModel : stored;
    }

    private string SystemPrompt(AppLang lang, string? liveNote)
    {
        var ctx = _context.PromptContextBlock(lang);
        var codingLang = _context.State.CodingLanguage;
        var sessionBlock = _session.ContextBlockForAI(includeActiveCode: true);
        // The prompt sections are joined in a fixed order: core rules, interview context, session
        // block including the active code, then the live note section.
        return Prompts.Core(codingLang, lang) + Prompts.ContextBlock(ctx, lang) + Prompts.SessionBlock(sessionBlock) +
               Prompts.LiveBlock(liveNote, lang);
    }

    public Task<AnalyzeResult> AnalyzeScreenshotAsync(ReadOnlyMemory<byte> imageJpeg, string? language, string? liveNote, Action<string>? onPartial = null) =>
        AnalyzeScreenshotAsync(imageJpeg, language, liveNote, onPartial, CancellationToken.None);

    public async Task<AnalyzeResult> AnalyzeScreenshotAsync(ReadOnlyMemory<byte> imageJpeg, string? language, string? liveNote,
                                                           Action<string>? onPartial, CancellationToken ct)
    {
        var parsed = AppLangExtensions.Parse(language);
        // A null language uses the user's response-language preference; any other string is used
        // as AppLangExtensions.Parse reads it.
        var resolved = language == null ? _language.ResponseLanguage : parsed;
        var codingLang = _context.State.CodingLanguage;
        // The image is shrunk to the vision size and quality limits when recompression succeeds;
        // otherwise the caller's original bytes are sent.
        var image = _recompressor.TryRecompress(imageJpeg, ChatConstants.VisionMaxSide, ChatConstants.VisionQuality, out var recompressed, out var recompressError)
            ? recompressed
            : imageJpeg;
        // The error is logged whenever one is reported, even if the original bytes are then used.
        if (recompressError != null) _log.Write("[SelviDex] recompress failed, use original: " + recompressError);
        var base64 = Convert.ToBase64String(image.Span);
        var messages = new JsonArray
        {
            new JsonObject { ["role"] = "system", ["content"] = SystemPrompt(resolved, liveNote) },
            new JsonObject
            {
                ["role"] = "user",
                ["content"] = new JsonArray
                {
                    new JsonObject { ["type"] = "text", ["text"] = Prompts.ScreenshotAsk(codingLang, resolved) },
                    new JsonObject
                    {
                        ["type"] = "image_url",
                        ["image_url"] = new JsonObject { ["url"] = "data:image/jpeg;base64," + base64, ["detail"] = ChatConstants.VisionDetail }
                    }
                }
            }
        };
        var text = await StreamChatAsync(messages, ChatConstants.MaxTokensScreenshot, onPartial, ct).ConfigureAwait(false);
        // The result carries the language that was actually used, so the caller can tell what a
        // null input resolved to.
        return new AnalyzeResult(text, resolved.RawValue(), null);
    }

    public Task<AnalyzeResult> AnalyzeInterviewTextAsync(string transcript, string? liveNote, Action<string>? onPartial = null) =>
        AnalyzeInterviewTextAsync(transcript, liveNote, onPartial, CancellationToken.None);

    public async Task<AnalyzeResult> AnalyzeInterviewTextAsync(string transcript, string? liveNote,
                                                              Action<string>? onPartial, CancellationToken ct)
    {
        // Transcript analysis takes no language argument and always answers in the
        // response-language preference.
        var resolved = _language.ResponseLanguage;
        var codingLang = _context.State.CodingLanguage;
        var messages = new JsonArray
        {
            new JsonObject { ["role"] = "system", ["content"] = SystemPrompt(resolved, liveNote) },
            new JsonObject { ["role"] = "user", ["content"] = Prompts.TranscriptAsk(transcript, codingLang, resolved) }
        };
        var text = await StreamChatAsync(messages, ChatConstants.MaxTokensTranscript, onPartial, ct).ConfigureAwait(false);
        return new AnalyzeResult(text, resolved.RawValue(), null);
    }

    public Task<string> PolishResumeTextAsync(string raw)
    {
        // Raw resume text is cut to ResumeRawLimitForPolish units before it is sent.
        var clipped = TextUnits.Prefix(raw, ChatConstants.ResumeRawLimitForPolish);
        var messages = new JsonArray
        {
            new JsonObject
            {
                ["role"] = "system",
                ["content"] = Prompts.PolishResumeSystem
            },
            new JsonObject { ["role"] = "user", ["content"] = clipped }
        };
        // Polishing does not stream: it allows the retry path, cannot be cancelled and uses no key
        // override.
        return NonStreamChatAsync(messages, ChatConstants.MaxTokensPolishResume, true, CancellationToken.None, null);
    }

    /// <summary>流式 chat/completions；401 → 刷新网关 token 后以非流式重试一次；
    /// 非 2xx 或空流 → 非流式整段。</summary>
    private async Task<string> StreamChatAsync(JsonArray messages, int maxTokens, Action<string>? onPartial, CancellationToken ct)
    {
        var tokenStart = _clock.UtcNow;
        var apiKey = await _gateway.CurrentKeyAsync().ConfigureAwait(false);
        var tokenElapsed = _clock.UtcNow - tokenStart;
        // Without a key the call fails as Unauthorized before any request is built or timed.
        if (string.IsNullOrEmpty(apiKey)) throw new ApiException(ApiErrorKind.Unauthorized, "unauthorized");

        var request = BuildRequest(apiKey, messages, maxTokens, stream: true);
        var sendStart = _clock.UtcNow;
        _log.Write($"[SelviDex] stream request sent (token {Secs(tokenElapsed)}s)");

        int status;
        IAsyncEnumerable<string> lines;
        try
        {
            (status, lines) = await _http.StreamAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only the failure category is logged before the original exception is rethrown.
            _log.Write($"[SelviDex] stream headers failed {Since(sendStart)} {SafeFailure(ex)}");
            throw;
        }

        _log.Write($"[SelviDex] stream headers {Since(sendStart)} HTTP {status}");

        if (status == 401)
        {
            // The rejected key is passed in; a non-null result is a different key to try.
            var refreshed = await _gateway.ForceRefreshAsync(apiKey).ConfigureAwait(false);
            if (refreshed != null)
            {
                _log.Write("[SelviDex] 401 → refreshed gateway token, retry once; fallback to non-stream reason=http 401");
                // allowRetry is false, so a second 401 from the non-stream call cannot set off
                // another refresh.
                return await NonStreamChatAsync(messages, maxTokens, allowRetry: false, ct, keyOverride: refreshed).ConfigureAwait(false);
            }
            // No refreshed key means the failure is reported as an invalid API key.
            throw new ApiException(ApiErrorKind.Http, "http 401", 401, "INVALID_API_KEY");
        }
        if (status is < 200 or >= 300)
        {
            _log.Write($"[SelviDex] fallback to non-stream reason=http {status}");
            // The stream body is never read here; the whole answer comes from one non-stream
            // request that may still retry.
            return await NonStreamChatAsync(messages, maxTokens, allowRetry: true, ct).ConfigureAwait(false);
        }

        var acc = new StringBuilder();
        // MinValue makes the first non-blank piece always pass the throttle check.
        var lastEmit = DateTimeOffset.MinValue;
        string? finish = null;
        var dataLines = 0;
        try
        {
            await foreach (var raw in lines.WithCancellation(ct).ConfigureAwait(false))
            {
                var line = raw.Trim();
                // Only SSE data lines matter; event names, comments and blank keep-alive lines are
                // skipped.
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                if (dataLines++ == 0) _log.Write($"[SelviDex] stream first data {Since(sendStart)}");
                // Removes the five-character "data:" prefix, so "data: {..}" becomes "{..}".
                var data = line[5..].Trim();
                if (data == "[DONE]") break;
                JsonObject? chunk;
                try { chunk = JsonNode.Parse(data) as JsonObject; }
                catch (JsonException) { continue; } // 半截 JSON：跳过
                if (chunk is null) continue;
                if (chunk["error"] is JsonObject err) // 流式错误帧（非 [DONE]）
                {
                    var errMsg = err["message"]?.GetValue<string>() ?? "upstream error";
                    if (acc.ToString().Trim().Length == 0)
                    {
                        // 出文前错误 → 抛 Http
                        _log.Write($"[SelviDex] stream error frame before any content {Since(sendStart)}");
                        // Here status is the 2xx from the headers, and the upstream message
                        // becomes the error detail.
                        throw new ApiException(ApiErrorKind.Http, $"http {status}", status, errMsg);
                    }
                    _log.Write($"[SelviDex] stream error after {acc.Length} chars, upstream error msgLen={errMsg.Length}");
                    // After content has arrived, an error frame ends the read and the partial text
                    // is kept as the answer.
                    break;
                }
                // Chunks with no choices, such as usage-only frames, add nothing.
                if (chunk["choices"] is not JsonArray choices || choices.Count == 0) continue;
                if (choices[0] is not JsonObject first) continue;
                // finish_reason 最后非空记录（reasoning/tool/tail 帧的 null 用 last-non-null 规则忽略）
                if (first["finish_reason"] is JsonNode fr && fr.GetValueKind() == JsonValueKind.String)
                {
                    var fv = fr.GetValue<string>();
                    if (fv.Length > 0) finish = fv;
                }
                string piece = "";
                // Streaming chunks carry text in delta.content; message.content is used when a
                // server sends whole-message chunks.
                if (first["delta"] is JsonObject delta && delta["content"] is { } dc && dc.GetValueKind() == JsonValueKind.String)
                    piece = delta["content"]!.GetValue<string>();
                else if (first["message"] is JsonObject msg && msg["content"] is { } mc && mc.GetValueKind() == JsonValueKind.String)
                    piece = msg["content"]!.GetValue<string>();
                if (piece.Length > 0)
                {
                    acc.Append(piece);
                    var now = _clock.UtcNow;
                    var current = acc.ToString();
                    // A snapshot is sent when it is non-blank and either the throttle interval has
                    // passed since the last one or the text is still shorter than
                    // PartialNoThrottleChars units, so short openings show at once.
                    if (current.Trim().Length > 0 &&
                        (now - lastEmit >= ChatConstants.PartialThrottle || TextUnits.Count(current) < ChatConstants.PartialNoThrottleChars))
                    {
                        lastEmit = now;
                        Emit(onPartial, current);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not ApiException)
        {
            _log.Write($"[SelviDex] stream read failed {Since(sendStart)} {SafeFailure(ex)} after {TextUnits.Count(acc.ToString())} chars");
            throw;
        }

        var final = acc.ToString();
        var finalTrimmed = final.Trim();
        _log.Write($"[SelviDex] stream end {Since(sendStart)} finish={finish ?? "none"} chars={TextUnits.Count(finalTrimmed)} dataLines={dataLines}");
        // This last untrimmed snapshot delivers any pieces the throttle held back.
        if (finalTrimmed.Length > 0) Emit(onPartial, final);
        // An all-whitespace stream makes a non-stream request; onPartial has not yet received
        // anything in that case.
        if (finalTrimmed.Length == 0)
        {
            _log.Write($"[SelviDex] fallback to non-stream reason=empty stream (dataLines={dataLines})");
            return await NonStreamChatAsync(messages, maxTokens, allowRetry: true, ct).ConfigureAwait(false);
        }
        // A finish_reason of "length" means the model hit max_tokens, so a hint in the UI
        // language, not the answer language, is appended.
        if (finish == "length")
        {
            _log.Write($"[SelviDex] stream finished by token length after {finalTrimmed.Length} chars");
            return finalTrimmed + Prompts.LengthHint(_language.UiLanguage);
        }
        return finalTrimmed;
    }

    /// <summary>
    /// Each call passes a full snapshot of the accumulated text, not just the new piece.
    /// </summary>
    private void Emit(Action<string>? onPartial, string text)
    {
        if (onPartial is null) return;
        if (!_loggedPostMode)
        {
            _loggedPostMode = true;
            _log.Write(_post == null
                ? "[SelviDex] ⚠️ post 未传入 → onPartial 在线程池线程上回调；调用方若在回调里碰 UI 对象会抛「调用线程无法访问此对象」"
                : "[SelviDex] onPartial 经投递器回调（投递器已就位）");
        }
        if (_post == null)
        {
            onPartial(text); // 无投递器：直接同步回调
            return;
        }
        // The lambda captures the current string, so a callback that runs later still sees the
        // snapshot taken at this point.
        _post(() => onPartial(text)); // 经投递器回调
    }

    /// <summary>
    /// Two decimals in invariant culture, e.g. 1.234 seconds gives "1.23".
    /// </summary>
    private static string Secs(TimeSpan t) => t.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Used for the log offsets from send time, e.g. 0.5 seconds later gives "+0.50s".
    /// </summary>
    private string Since(DateTimeOffset start) => "+" + Secs(_clock.UtcNow - start) + "s";

    // 网关响应体属敏感数据，只记分类。
    private static string SafeFailure(Exception ex) => ex switch
    {
        NetworkException nw => $"NetworkException {nw.Kind}",
        ApiException api => $"ApiException {api.Kind}{(api.StatusCode is { } c ? $" status={c}" : "")}",
        _ => ex.GetType().Name
    };

    /// <summary>
    /// Builds one POST for either mode; the stream flag only changes the body.
    /// </summary>
    private HttpRequest BuildRequest(string apiKey, JsonArray messages, int maxTokens, bool stream)
    {
        var body = new JsonObject
        {
            ["model"] = ModelName(),
            ["messages"] = (JsonNode)messages.DeepClone(),
            ["temperature"] = ChatConstants.Temperature
        };
        // stream is left out rather than set false for non-stream bodies; max_tokens is always
        // sent.
        if (stream) body["stream"] = true;
        body["max_tokens"] = maxTokens;
        // Header names are matched case-insensitively, and Accept asks for an event stream
        // whatever the stream flag is.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Authorization"] = "Bearer " + apiKey,
            ["Content-Type"] = "application/json",
            ["Accept"] = "text/event-stream"
        };
        // The URL is always the pinned base plus the completions path; the body is UTF-8 JSON and
        // the timeout is a fixed constant.
        return new HttpRequest(
            "POST",
            ChatConstants.PinnedBaseUrl + ChatConstants.ChatCompletionsPath,
            headers,
            System.Text.Encoding.UTF8.GetBytes(body.ToJsonString()),
            ChatConstants.RequestTimeout);
    }
}
