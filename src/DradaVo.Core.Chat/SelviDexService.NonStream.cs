using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DradaVo.Core.Contracts;

namespace DradaVo.Core.Chat;

public sealed partial class SelviDexService
{
    /// <summary>非流式 chat/completions：同一端点、同一取钥规则（keyOverride 优先），取第一个 choice 的文本。
    /// 401 且允许重试 → 刷新网关 token 后再试一次；其余失败按流式那边的口径抛 ApiException / NetworkException；
    /// 停在 max_tokens 上时追加截断提示。</summary>
    private async Task<string> NonStreamChatAsync(JsonArray messages, int maxTokens, bool allowRetry, CancellationToken ct,
                                                  string? keyOverride = null)
    {
        var apiKey = keyOverride ?? await _gateway.CurrentKeyAsync().ConfigureAwait(false);
        // Same rule as streaming: no key fails as Unauthorized before any request.
        if (string.IsNullOrEmpty(apiKey)) throw new ApiException(ApiErrorKind.Unauthorized, "unauthorized");

        var request = BuildRequest(apiKey, messages, maxTokens, stream: false);
        var sendStart = _clock.UtcNow;
        HttpResponse response;
        try
        {
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Write($"[SelviDex] non-stream failed {Since(sendStart)} {SafeFailure(ex)}");
            throw;
        }

        _log.Write($"[SelviDex] non-stream HTTP {response.Status} {Since(sendStart)}");
        var body = Encoding.UTF8.GetString(response.Body.Span);
        if (response.Status == 401)
        {
            var refreshed = allowRetry ? await _gateway.ForceRefreshAsync(apiKey).ConfigureAwait(false) : null;
            if (refreshed != null)
            {
                _log.Write("[SelviDex] 401 → refreshed gateway token, retry once (non-stream)");
                return await NonStreamChatAsync(messages, maxTokens, allowRetry: false, ct, keyOverride: refreshed).ConfigureAwait(false);
            }
            throw new ApiException(ApiErrorKind.Http, "http 401", 401, "INVALID_API_KEY");
        }
        if (response.Status is < 200 or >= 300) throw new ApiException(ApiErrorKind.Http, $"http {response.Status}", response.Status, body);

        JsonObject? root;
        try { root = JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { root = null; }
        if (root?["error"] is JsonObject err)
            throw new ApiException(ApiErrorKind.Http, $"http {response.Status}", response.Status, err["message"]?.GetValue<string>() ?? "upstream error");

        var first = root?["choices"] is JsonArray { Count: > 0 } choices ? choices[0] as JsonObject : null;
        var text = first?["message"] is JsonObject msg && msg["content"] is { } content && content.GetValueKind() == JsonValueKind.String
            ? content.GetValue<string>().Trim()
            : "";
        // An empty answer is a failure, so callers never take "" for a result.
        if (text.Length == 0) throw new ApiException(ApiErrorKind.Http, "empty answer", response.Status, body);
        if (first?["finish_reason"] is JsonNode fr && fr.GetValueKind() == JsonValueKind.String && fr.GetValue<string>() == "length")
        {
            _log.Write($"[SelviDex] non-stream finished by token length after {text.Length} chars");
            return text + Prompts.LengthHint(_language.UiLanguage);
        }
        return text;
    }
}
