/*
 * Returns the API key for gateway calls. When the feature flag is off it returns the shared global
 * key from secure storage. Otherwise it serves a key that is cached partly in secure storage and
 * partly in preferences, and it fetches a new key once the cached refresh or expiry time has
 * passed. Calls to FetchAsync that overlap share one in-flight task, and a semaphore guards that
 * task. A fetch posts the encrypted license token, reads either an encrypted or a plain JSON
 * reply, and writes the key and both timestamps back to the cache.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DradaVo.Core.Contracts;

namespace DradaVo.Core.License;

/// <summary>
/// Issues and caches the gateway API key for this installation.
///
/// Flow: POST the stored license token, device id and app version (encrypted by
/// <see cref="WireCrypto"/>) and read back the key, either inside an encrypted
/// <c>payload</c> or as plain JSON — <c>{"api_key", "expires_at", "refresh_after"}</c>.
/// Timestamps are epoch SECONDS.
/// </summary>
public sealed class GatewayTokenService : IGatewayTokenService
{
    private readonly IHttpTransport _http;
    private readonly IClock _clock;
    private readonly ISecureStore _secure;
    private readonly IPreferences _prefs;
    private readonly IDeviceIdentityProvider _device;
    private readonly string _appVersion;
    private readonly Action<string>? _log;

    /// <summary>
    /// Holds the fetch that is running now. FetchAsync sets and clears it only while holding _gate,
    /// so callers that overlap await the same task.
    /// </summary>
    private Task<string?>? _inFlight;
    /// <summary>
    /// Holds the most recent task started by RefreshInBackground. Nothing here awaits it.
    /// </summary>
    private Task? _backgroundRefresh;
    /// <summary>
    /// Has a single slot and guards only reads and writes of _inFlight, not the network call
    /// itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public GatewayTokenService(
        IHttpTransport http, IClock clock, ISecureStore secure, IPreferences prefs,
        IDeviceIdentityProvider device, string appVersion, Action<string>? log = null)
    {
        _http = http; _clock = clock; _secure = secure; _prefs = prefs;
        _device = device; _appVersion = appVersion; _log = log;
    }

    /// Feature-flagged off, the shared global key is used instead.
    private bool Enabled => _prefs.TryGetBool(LicenseConstants.PrefGatewayTokenEnabled) ?? LicenseConstants.GatewayTokenDefaultEnabled;

    /// <inheritdoc />
    public async Task<string?> CurrentKeyAsync()
    {
        if (!Enabled)
        {
            return _secure.Read(SecureKey.GlobalApiKey);
        }

        // If the clock is before RefreshAfter, the cached key is returned. Between RefreshAfter
        // and ExpiresAt, the cached key is returned and a background fetch starts. With no cache,
        // or at or after ExpiresAt, the fetch is awaited. Example: with refresh at 1000s, expiry
        // at 2000s and now at 1500s, the cached key comes back and a refresh starts.
        var cached = Cached();
        if (cached != null && _clock.UtcNow < cached.RefreshAfter)
        {
            return cached.Key;
        }
        if (cached != null && _clock.UtcNow < cached.ExpiresAt)
        {
            RefreshInBackground();
            return cached.Key;
        }
        return await FetchAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<string?> ForceRefreshAsync(string? previous)
    {
        if (!Enabled)
        {
            return null;
        }
        // Clearing first means that if the fetch fails, later CurrentKeyAsync calls find no cache
        // and fetch again instead of reusing the old key.
        ClearCache();
        var fresh = await FetchAsync().ConfigureAwait(false);
        // A non-null result is always a key that differs from previous. A failed fetch and an
        // unchanged key both give null.
        return fresh != null && fresh != previous ? fresh : null;
    }

    /// Exposed so callers can await the background refresh deterministically.
    public Task PendingBackgroundRefresh => _backgroundRefresh ?? Task.CompletedTask;

    private void RefreshInBackground()
    {
        // The task is stored and not awaited, so the caller gets the cached key at once. The catch
        // only covers exceptions thrown synchronously.
        try { _backgroundRefresh = FetchAsync(); } catch (Exception) { }
    }

    private async Task<string?> FetchAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        Task<string?> task;
        try
        {
            // An existing fetch is joined rather than duplicated.
            if (_inFlight != null)
            {
                task = _inFlight;
            }
            else
            {
                task = PerformFetchAsync();
                _inFlight = task;
            }
        }
        finally { _gate.Release(); }
        // The await happens outside the gate, so other callers can join this task while it runs.
        try { return await task.ConfigureAwait(false); }
        finally
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            // Every awaiter runs this finally block. The reference check keeps a late awaiter from
            // clearing a newer fetch that was started after this one ended.
            try { if (ReferenceEquals(_inFlight, task)) { _inFlight = null; } }
            finally { _gate.Release(); }
        }
    }

    private async Task<string?> PerformFetchAsync()
    {
        var token = _secure.Read(SecureKey.LicenseToken);
        // Without a license token, no request is sent.
        if (string.IsNullOrEmpty(token))
        {
            return null; // nothing to authenticate with yet
        }
        var request = WireCrypto.Encrypt(new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["token"] = token,
            ["device_id"] = _device.DeviceId,
            ["app_version"] = _appVersion,
        });
        if (request == null)
        {
            return null;
        }
        var http = new HttpRequest(
            "POST",
            "https://gateway.example/api/v1/gateway/token",
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Content-Type"] = "application/json",
            },
            Envelope(request),
            LicenseConstants.GatewayTokenTimeout);

        try
        {
            var response = await _http.SendAsync(http).ConfigureAwait(false);
            // Any non-2xx status gives null. Only 503 goes unlogged.
            if (response.Status < 200 || response.Status >= 300)
            {
                if (response.Status != 503) // 503 is expected and not logged
                {
                    _log?.Invoke($"[GatewayToken] HTTP {response.Status}");
                }
                return null;
            }
            var obj = ParseJsonObject(response.Body);
            IReadOnlyDictionary<string, object?> inner;
            // A string payload field is decrypted and read. Otherwise the top-level object is read
            // directly.
            if (obj.TryGetValue("payload", out var p) && p is string payload)
            {
                // The reply carries an encrypted payload.
                var decrypted = WireCrypto.Decrypt(payload);
                if (decrypted == null)
                {
                    return null;
                }
                inner = decrypted;
            }
            else
            {
                inner = obj; // plain JSON reply
            }

            string apiKey;
            // api_key must be a non-empty string, or nothing is stored.
            if (!(inner.TryGetValue("api_key", out var keyObj) && keyObj is string s && s.Length > 0))
            {
                return null;
            }
            apiKey = s;
            double exp, refresh;
            // ParseJsonObject yields numbers as double. A missing or non-numeric expires_at or
            // refresh_after rejects the whole reply before Store runs.
            if (inner.TryGetValue("expires_at", out var e) && e is double ed) { exp = ed; }
            else { return null; }
            if (inner.TryGetValue("refresh_after", out var r) && r is double rd) { refresh = rd; }
            else { return null; }

            // Seconds become milliseconds: for example, 12.5 becomes 12500 ms.
            Store(apiKey, DateTimeOffset.FromUnixTimeMilliseconds((long)(refresh * 1000)),
                DateTimeOffset.FromUnixTimeMilliseconds((long)(exp * 1000)));
            // Hours until expiry are truncated toward zero. For example, an expiry 5400s after now
            // logs 1h.
            _log?.Invoke($"[GatewayToken] issued, valid for {(int)((exp - _clock.UtcNow.ToUnixTimeMilliseconds() / 1000.0) / 3600)}h");
            return apiKey;
        }
        catch (Exception ex)
        {
            _log?.Invoke("[GatewayToken] fetch failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Wraps the encrypted string as the UTF-8 JSON body {"v":2,"payload":...}.
    /// </summary>
    private static byte[] Envelope(string payload)
        => JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["v"] = 2,
            ["payload"] = payload,
        });

    /// <summary>
    /// Flattens only the top level of the JSON object. Strings stay strings, numbers become double,
    /// and true or false become bool. Nested objects, arrays and JSON null become null.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> ParseJsonObject(ReadOnlyMemory<byte> body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                // A root that is not an object, or a body that fails to parse, gives an empty
                // dictionary. That then fails the api_key check.
                return new Dictionary<string, object?>(StringComparer.Ordinal);
            }
            var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                dict[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Number => property.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                };
            }
            return dict;
        }
        catch (Exception)
        {
            return new Dictionary<string, object?>(StringComparer.Ordinal);
        }
    }

    private Cache? Cached()
    {
        var key = _secure.Read(SecureKey.GatewayApiKey);
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        // A missing refresh time defaults to 0, the Unix epoch, so a stored key falls straight
        // into the background-refresh window.
        var refreshS = _prefs.TryGetDouble(LicenseConstants.PrefGatewayTokenRefreshAfter) ?? 0;
        var expirS = _prefs.TryGetDouble(LicenseConstants.PrefGatewayTokenExpiresAt);
        // Without a positive expiry, the stored key is treated as uncached.
        if (expirS == null || expirS <= 0)
        {
            return null;
        }
        return new Cache(key, DateTimeOffset.FromUnixTimeMilliseconds((long)(refreshS * 1000)),
            DateTimeOffset.FromUnixTimeMilliseconds((long)(expirS.Value * 1000)));
    }

    private void Store(string key, DateTimeOffset refreshAfter, DateTimeOffset expiresAt)
    {
        // Writes the key and both times in seconds, matching what Cached reads back.
        _secure.Write(SecureKey.GatewayApiKey, key);
        _prefs.SetDouble(LicenseConstants.PrefGatewayTokenRefreshAfter, refreshAfter.ToUnixTimeMilliseconds() / 1000.0);
        _prefs.SetDouble(LicenseConstants.PrefGatewayTokenExpiresAt, expiresAt.ToUnixTimeMilliseconds() / 1000.0);
    }

    private void ClearCache()
    {
        // Removes all three entries that Cached depends on.
        _secure.Delete(SecureKey.GatewayApiKey);
        _prefs.Remove(LicenseConstants.PrefGatewayTokenRefreshAfter);
        _prefs.Remove(LicenseConstants.PrefGatewayTokenExpiresAt);
    }

    /// <param name="RefreshAfter">Re-fetch once this passes, while still usable.</param>
    /// <param name="ExpiresAt">Hard stop — the key is no longer used after this.</param>
    private sealed record Cache(string Key, DateTimeOffset RefreshAfter, DateTimeOffset ExpiresAt);
}
