using System.Text;
using DradaVo.Core.Contracts;

namespace DradaVo.Core.Realtime;

/// <summary>
/// Session bootstrap over the sealed gateway (<c>/api/realtime-transcribe/*</c>). A 401/403
/// maps straight to <see cref="SessionErrors.Unauthorized"/>.
/// </summary>
public sealed class TranscribeSessionService : ITranscribeSession
{
    private readonly IHttpTransport _http;
    private readonly ISecureStore _secure;
    private readonly IDeviceIdentityProvider _device;
    private readonly IWireCrypto _wire;
    private readonly IPreferences _preferences;
    private readonly IAppInfo _appInfo;
    private readonly ILogSink _log;

    public TranscribeSessionService(
        IHttpTransport http,
        ISecureStore secure,
        IDeviceIdentityProvider device,
        IWireCrypto wire,
        IPreferences preferences,
        IAppInfo appInfo,
        ILogSink log)
    {
        _http = http;
        _secure = secure;
        _device = device;
        _wire = wire;
        _preferences = preferences;
        _appInfo = appInfo;
        _log = log;
    }

    public async Task<RealtimeCredential> CreateSessionAsync(AppLang language)
    {
        var token = _secure.Read(SecureKey.TrialToken);
        // A missing token fails as Unauthorized before any request is sent.
        if (string.IsNullOrEmpty(token)) throw SessionErrors.Unauthorized();

        var body = new Dictionary<string, object?>
        {
            ["token"] = token!,
            ["device_id"] = _device.DeviceId,
            ["language"] = LanguageCode(language),
            ["mode"] = RealtimeConstants.SessionMode,
            ["app_version"] = $"{_appInfo.Version} ({_appInfo.Build})"
        };

        var request = MakeRequest(RealtimeConstants.SessionPath, body,
            RealtimeConstants.CreateSessionTimeout);

        HttpResponse response;
        try
        {
            response = await _http.SendAsync(request, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every transport exception, timeouts included, surfaces as a Network session error.
            throw SessionErrors.Network(ex);
        }

        // The envelope is opened before the status check so sealed error bodies can still supply a
        // detail. An undecryptable payload throws InvalidResponse even on 401 or 403.
        var json = OpenEnvelope(response.Body);
        // Lookup order is "detail", then "message", then empty. Empty falls back to a text such as
        // "HTTP 500".
        var detail = JsonMap.String(json, "detail") ?? JsonMap.String(json, "message") ?? "";
        if (response.Status == 401 || response.Status == 403)
            throw SessionErrors.Unauthorized();
        if (response.Status < 200 || response.Status >= 300)
            throw SessionErrors.Unavailable(detail.Length == 0 ? "HTTP " + response.Status : detail);

        // client_secret is accepted either as a plain string or as an object carrying "value".
        var secret = JsonMap.String(json, "client_secret");
        if (secret is null)
            secret = JsonMap.String(JsonMap.Map(json, "client_secret"), "value");
        var sessionId = JsonMap.String(json, "session_id");
        if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(secret))
            throw SessionErrors.InvalidResponse();

        var websocket = SafeWebSocketUrl(JsonMap.String(json, "websocket_url"));
        return new RealtimeCredential(
            SessionId: sessionId!,
            ClientSecret: secret!,
            Model: JsonMap.String(json, "model") ?? RealtimeConstants.DefaultModel,
            WebSocketUrl: websocket);
    }

    public void EndSession(string sessionId, int secondsUsed, Action? onDone = null)
    {
        // No settlement request without a session_id.
        if (string.IsNullOrEmpty(sessionId))
        {
            onDone?.Invoke();
            return;
        }

        // Persisted BEFORE the attempt resolves so a settlement the app can't land right now
        // is retried later rather than silently lost
        RecordPending(sessionId, secondsUsed);

        // A missing token skips the send, but the pending record written above stays for a later
        // retry.
        var token = _secure.Read(SecureKey.TrialToken);
        if (string.IsNullOrEmpty(token))
        {
            onDone?.Invoke();
            return;
        }

        var body = new Dictionary<string, object?>
        {
            ["token"] = token!,
            ["device_id"] = _device.DeviceId,
            ["session_id"] = sessionId,
            ["seconds_used"] = Math.Max(0, secondsUsed)
        };

        HttpRequest request;
        try
        {
            request = MakeRequest(RealtimeConstants.EndPath, body, RealtimeConstants.EndSessionTimeout);
        }
        catch (TranscribeSessionException)
        {
            // Wire crypto / body serialisation failure: complete without sending
            onDone?.Invoke();
            // The pending record is kept, so SettlePendingIfNeeded can retry this session.
            return;
        }
        // Fire and forget, but the completion fires exactly once.
        // On HTTP 2xx the SendEndAsync continuation clears the persisted pending entry only
        // after the send resolves
        SendEndAsync(request, sessionId, Math.Max(0, secondsUsed), onDone);
    }

    private async Task SendEndAsync(HttpRequest request, string sessionId, int secondsUsed, Action? onDone)
    {
        var shortId = ShortId(sessionId);
        try
        {
            var response = await _http.SendAsync(request, CancellationToken.None).ConfigureAwait(false);
            if (response.Status >= 200 && response.Status < 300)
            {
                _log.Write($"[RealtimeTranscribe] settled {shortId} seconds={secondsUsed}");
                // This clears only the record for this session. A newer session's record is left
                // alone.
                ClearPending(sessionId);
            }
            else
            {
                // Pending entry survives so the next settlement attempt retries
                _log.Write($"[RealtimeTranscribe] end HTTP {response.Status} for {shortId}");
            }
        }
        catch (Exception ex)
        {
            _log.Write($"[RealtimeTranscribe] end failed: {ex.Message}");
        }
        finally
        {
            onDone?.Invoke();
        }
    }

    // ---- pending-settlement persistence --------------------

    private void RecordPending(string sessionId, int secondsUsed)
    {
        var dict = new Dictionary<string, object?>
        {
            ["session_id"] = sessionId,
            ["seconds_used"] = Math.Max(0, secondsUsed)
        };
        // There is a single slot, so recording a new session overwrites an earlier unsettled one.
        _preferences.SetMap(RealtimeConstants.PendingSettlementKey, dict);
    }

    /// <summary>
    /// Removes the persisted pending-settlement entry only if it still references
    /// <paramref name="sessionId"/>. A newer settlement's record (under a different session
    /// id) is left alone so one request's resolution can't wipe another's persisted retry
    /// obligation.
    /// </summary>
    private void ClearPending(string sessionId)
    {
        var existing = _preferences.TryGetMap(RealtimeConstants.PendingSettlementKey);
        if (existing is null) return;
        if (JsonMap.String(existing, "session_id") != sessionId) return;
        _preferences.Remove(RealtimeConstants.PendingSettlementKey);
    }

    /// <summary>
    /// Completes a previous settlement that did not land. The persisted entry is removed only
    /// after the retry's HTTP 2xx; failures keep it for the next attempt.
    /// </summary>
    public void SettlePendingIfNeeded()
    {
        var dict = _preferences.TryGetMap(RealtimeConstants.PendingSettlementKey);
        if (dict is null) return;
        var sessionId = JsonMap.String(dict, "session_id");
        if (string.IsNullOrEmpty(sessionId)) return;
        // A missing value becomes 0, and a fractional number is truncated toward zero.
        var seconds = (int)(JsonMap.Number(dict, "seconds_used") ?? 0);
        _log.Write($"[RealtimeTranscribe] 补发上次未完成的结算 {ShortId(sessionId)} {seconds}s");
        // EndSession writes the same entry again before sending, so a failing retry leaves it in
        // place.
        EndSession(sessionId, seconds);
    }

    // ---- sealed envelope -----------------------------------------------------
    // Every /api/realtime-transcribe/* request/response is sealed:
    //   request:  { "v": 2, "payload": <sealed inner JSON> }
    //   response: the same envelope, OR a plain body without "payload"

    private HttpRequest MakeRequest(
        string path, IReadOnlyDictionary<string, object?> body, TimeSpan timeout)
    {
        // A null result from Encrypt aborts request building, and EndSession then completes
        // without sending.
        var sealedPayload = _wire.Encrypt(body)
            ?? throw SessionErrors.InvalidResponse();
        var envelope = new Dictionary<string, object?> { ["v"] = 2, ["payload"] = sealedPayload };
        return new HttpRequest(
            Method: "POST",
            Url: RealtimeConstants.LicenseBaseUrl + path,
            Headers: new Dictionary<string, string> { ["Content-Type"] = "application/json" },
            Body: Encoding.UTF8.GetBytes(JsonMap.Serialize(envelope)),
            Timeout: timeout);
    }

    private IReadOnlyDictionary<string, object> OpenEnvelope(ReadOnlyMemory<byte> data)
    {
        // An unparseable or empty body becomes an empty map, so the status checks still run.
        var root = JsonMap.Parse(data) ?? new Dictionary<string, object>();
        // A body without a string "payload" is returned as-is, treating it as plain JSON.
        if (JsonMap.String(root, "payload") is not { } payload) return root;
        return _wire.Decrypt(payload) ?? throw SessionErrors.InvalidResponse();
    }

    // ---- websocket url validation --------------------------------------------

    /// <summary>
    /// Credential allowlist: a client secret may travel ONLY to a wss:// WebSocket on OpenAI's
    /// own realtime host. Anything else falls back to the canonical endpoint and is logged.
    /// </summary>
    private Uri SafeWebSocketUrl(string? raw)
    {
        var fallback = new Uri(RealtimeConstants.DefaultWebSocketUrl);
        if (string.IsNullOrEmpty(raw)) return fallback;
        // Only the scheme and host are checked. Path, query and port from the response are kept as
        // given.
        if (Uri.TryCreate(raw, UriKind.Absolute, out var candidate) &&
            string.Equals(candidate.Scheme, "wss", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(candidate.Host, RealtimeConstants.AllowedWebSocketHost, StringComparison.OrdinalIgnoreCase))
        {
            return candidate;
        }
        _log.Write("[RealtimeTranscribe] websocket_url rejected by allowlist: " + raw);
        return fallback;
    }

    /// <summary>
    /// Any language other than En is sent as "zh".
    /// </summary>
    private static string LanguageCode(AppLang language) =>
        language == AppLang.En ? "en" : "zh";

    /// <summary>
    /// Only the first 12 characters are logged.
    /// </summary>
    private static string ShortId(string sessionId) =>
        sessionId.Length > 12 ? sessionId[..12] : sessionId;
}
