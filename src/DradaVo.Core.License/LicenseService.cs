/*
 * Manages a license key's lifecycle against a remote license API: activation exchanges a trimmed
 * code for a session token, a periodic and wake-triggered heartbeat renews it, and Logout tears it
 * down. Every request goes through PostAsync, which encrypts the body, sends it, unwraps an
 * optionally encrypted reply and maps force-quit markers and status codes to LicenseException
 * kinds; Apply then stores the token and refreshes card type and expiry. The heartbeat paths share
 * three pieces of state: the auth-failure counter, the last sync time used for the offline grace
 * check, and an in-flight flag that stops heartbeats from overlapping. Property and event
 * notifications go through Post, so they stop after Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using DradaVo.Core.Contracts;
using LicenseException = DradaVo.Core.Contracts.LicenseException;

namespace DradaVo.Core.License;

/// <summary>
/// 卡密服务（Core），同时实现 <see cref="ILicenseQuery"/>。
/// </summary>
public sealed class LicenseService : ILicenseService, ILicenseQuery, INotifyPropertyChanged, IDisposable
{
    private readonly IHttpTransport _http;
    private readonly IClock _clock;
    private readonly IScheduler _scheduler;
    private readonly ISecureStore _secure;
    private readonly IPreferences _prefs;
    private readonly IDeviceIdentityProvider _device;
    private readonly IIntegrityGuard _integrity;
    private readonly ISystemWakeNotifier _wake;
    /// <summary>
    /// Called on each Logout to obtain the settlement that must finish before the session token is
    /// dropped.
    /// </summary>
    private readonly Func<ISessionSettlement> _settlement;
    private readonly string _appVersion;
    private readonly Action<string>? _log;
    /// <summary>
    /// Dispatcher for notifications; when no post delegate is given, the constructor substitutes
    /// one that runs the action inline on the calling thread.
    /// </summary>
    private readonly Action<Action> _post;
    private bool _disposed;
    private IDisposable? _heartbeatTimer;
    private IDisposable? _wakeFollowUp;
    /// <summary>
    /// Guards against subscribing HandleWake twice and tells Dispose whether to unsubscribe.
    /// </summary>
    private bool _wakeObserved;
    /// <summary>
    /// Set for the duration of a heartbeat, so a timer tick, wake follow-up or validation arriving
    /// meanwhile returns the current IsLicensed instead of sending a second request.
    /// </summary>
    private bool _heartbeatInFlight;
    /// <summary>
    /// Counts 401 outcomes since the last successful Apply or activation; a value of 1 is tolerated
    /// outside validation, and 2 or more logs out.
    /// </summary>
    private int _consecutiveAuthFailures;
    /// <summary>
    /// Baseline for the offline grace check in LocalLockReason; Apply, soft restore and HandleWake
    /// set it, and Logout clears it.
    /// </summary>
    private DateTimeOffset? _lastSuccessfulSync;
    /// <summary>
    /// Parsed form of ExpireAt; it is null when the value is missing or unparseable, which disables
    /// both local expiry checks.
    /// </summary>
    private DateTimeOffset? _expireAtDate;
    /// <summary>
    /// Holds the last unparseable ExpireAt already logged, so the same value is reported only once.
    /// </summary>
    private string? _上次抱怨过的ExpireAt;
    private bool _isLicensed;
    private string? _cardType;
    private string? _expireAt;
    private string? _lastError;

    public LicenseService(IHttpTransport http, IClock clock, IScheduler scheduler, ISecureStore secure,
        IPreferences prefs, IDeviceIdentityProvider device, IIntegrityGuard integrity,
        ISystemWakeNotifier wake, Func<ISessionSettlement> settlement, string appVersion,
        Action<string>? log = null, Action<Action>? post = null)
    {
        _http = http;
        _clock = clock;
        _scheduler = scheduler;
        _secure = secure;
        _prefs = prefs;
        _device = device;
        _integrity = integrity;
        _wake = wake;
        _settlement = settlement;
        _appVersion = appVersion;
        _log = log;
        _post = post ?? (a => a());
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised through Post after Logout when expiry is detected locally, a local lock applies, or
    /// repeated 401s end the session.
    /// </summary>
    public event Action? LicenseExpired;

    /// <summary>
    /// Raised through Post after Logout when the server signals force-quit, either on heartbeat or
    /// on silent re-activation.
    /// </summary>
    public event Action? LicenseForceQuit;

    public bool IsLicensed { get => _isLicensed; private set => Set(ref _isLicensed, value); }

    public string? CardType { get => _cardType; private set => Set(ref _cardType, value); }

    public string? ExpireAt { get => _expireAt; private set => Set(ref _expireAt, value); }

    public string? LastError { get => _lastError; private set => Set(ref _lastError, value); }

    // 属性变更通知经 _post 投递。
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Skipping equal values keeps heartbeats that return unchanged data from raising
        // PropertyChanged.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Post(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
    }

    // 停止之后不再投递。
    private void Post(Action notification)
    {
        if (_disposed) return;
        _post(() =>
        {
            // Checked again when the queued action runs, so notifications queued just before
            // Dispose are dropped too.
            if (_disposed) return;
            notification();
        });
    }

    /// <summary>
    /// <see cref="RemainingDays"/>、<see cref="ExpiryStatus"/> 与 <see cref="HasSession"/> 是计算属性，
    /// 没有自己的 setter，状态变化后在这里统一发出通知。
    /// </summary>
    private void 通知计算属性()
    {
        Post(() =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemainingDays)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExpiryStatus)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSession)));
        });
    }

    /// <summary>
    /// 本地存有会话令牌或卡密即为 true，与心跳是否在跑无关。
    /// </summary>
    public bool HasSession =>
        !string.IsNullOrEmpty(_secure.Read(SecureKey.LicenseSession)) ||
        !string.IsNullOrEmpty(_secure.Read(SecureKey.LicenseCode));

    public bool IsHeartbeatRunning => _heartbeatTimer != null;

    private void Store(SecureKey key, string value)
    {
        // Write reports failure as a non-null message instead of throwing, so a failed save is
        // only logged and the caller carries on.
        string? error = _secure.Write(key, value);
        if (error != null)
            _log?.Invoke($"[LicenseService] 安全存储写入失败 {key}: {error}");
        else
            _log?.Invoke($"[LicenseService] 已保存 {key}");
    }

    private void Drop(SecureKey key)
    {
        string? error = _secure.Delete(key);
        if (error != null)
            _log?.Invoke($"[LicenseService] 安全存储删除失败 {key}: {error}");
    }

    public async Task ActivateAsync(string code)
    {
        // The trimmed code is both sent and later stored, so re-activation reuses exactly what the
        // server accepted.
        string trimmedCode = code.Trim();
        var payload = new Dictionary<string, object?>
        {
            ["code"] = trimmedCode,
            ["device_id"] = _device.DeviceId,
            ["device_name"] = _device.DeviceName,
            ["app_version"] = _appVersion,
            ["integrity_ok"] = _integrity.IntegrityOk,
            ["platform"] = LicenseConstants.PlatformLiteral(_device.Platform),
            ["client"] = "",
        };

        try
        {
            IReadOnlyDictionary<string, object?> data =
                await PostAsync("/api/v1/license/activate", payload).ConfigureAwait(false);
            // Apply runs before the code is stored, so a rejected or tokenless response never
            // persists the code.
            Apply(data);
            Store(SecureKey.LicenseCode, trimmedCode);
            // A successful activation, including silent re-activation after a 401, resets the
            // failure counter.
            _consecutiveAuthFailures = 0;
            LastError = null;
        }
        catch (LicenseException ex)
        {
            // Every LicenseException kind, transport failures included, sets a localized LastError
            // before propagating to the caller.
            LastError = Describe(ex);
            throw;
        }
    }

    public async Task<bool> ValidateSessionAsync()
    {
        // Startup order: try the stored token with a strict heartbeat, fall back to a soft
        // restore, then to re-activating the saved code.
        if (HasSession)
        {
            if (await PerformHeartbeatAsync(isValidation: true).ConfigureAwait(false)) return true;

            // The rejection and expiry paths in the heartbeat all call Logout and drop the token,
            // so a token still present alongside LastError generally follows a transport or server
            // failure; the user stays licensed, and the grace clock starts now if no sync was
            // recorded.
            if (LastError != null && !string.IsNullOrEmpty(_secure.Read(SecureKey.LicenseSession)))
            {
                IsLicensed = true;
                _lastSuccessfulSync ??= _clock.UtcNow;
                _log?.Invoke("[LicenseService] soft restore after heartbeat network/error: " + LastError);
                return true;
            }
        }

        // Logout leaves LicenseCode in place, so this path also runs when the heartbeat logged out
        // or no token was stored.
        if (!string.IsNullOrEmpty(_secure.Read(SecureKey.LicenseCode)))
        {
            try
            {
                await ActivateAsync(_secure.Read(SecureKey.LicenseCode)!).ConfigureAwait(false);
                _log?.Invoke("[LicenseService] silent re-activate with saved code OK");
                return true;
            }
            catch (LicenseException ex)
            {
                _log?.Invoke($"[LicenseService] silent re-activate failed: {ex.Kind}");
                LastError = Describe(ex);
            }
        }

        IsLicensed = false;
        return false;
    }

    public void Logout()
    {
        // The timer is stopped first so no new tick is scheduled against a session being torn
        // down.
        StopHeartbeat();
        // 同步阻塞结算，确保结果落盘后再清会话。
        _settlement().SettleBlocking(LicenseConstants.LogoutSettleTimeout);
        // Only the session token is removed; LicenseCode stays, so HasSession can remain true
        // after Logout and ValidateSessionAsync may re-activate.
        Drop(SecureKey.LicenseSession);
        IsLicensed = false;
        CardType = null;
        ExpireAt = null;
        _expireAtDate = null;
        _lastSuccessfulSync = null;
        _consecutiveAuthFailures = 0;
        通知计算属性();
    }

    public void StartHeartbeat(bool immediate = true)
    {
        // Calling again while a timer exists does nothing.
        if (_heartbeatTimer != null) return;

        // Wake observation persists across StopHeartbeat; only Dispose removes it.
        ObserveWake();

        _heartbeatTimer = _scheduler.Every(LicenseConstants.HeartbeatInterval, LicenseConstants.HeartbeatTolerance,
            () => PerformHeartbeatAsync());
        // The immediate run is not awaited; its outcome surfaces through IsLicensed and the
        // events.
        if (immediate) PerformHeartbeatAsync();
    }

    public void StopHeartbeat()
    {
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;
    }

    public void Dispose()
    {
        // 已经排进队列的通知在 _disposed 置位后不会再投出去（Post）。
        _disposed = true;
        if (_wakeObserved)
        {
            _wake.OnWake -= HandleWake;
            _wakeObserved = false;
        }
        _wakeFollowUp?.Dispose();
        _wakeFollowUp = null;
        StopHeartbeat();
    }

    private void ObserveWake()
    {
        if (_wakeObserved) return;
        _wakeObserved = true;
        _wake.OnWake += HandleWake;
    }

    private void HandleWake()
    {
        // Treating wake time as a fresh sync keeps time spent asleep from counting toward
        // OfflineGrace, but only while licensed.
        if (IsLicensed) _lastSuccessfulSync = _clock.UtcNow;
        // Replacing any pending follow-up means several wakes in quick succession lead to one
        // delayed heartbeat.
        _wakeFollowUp?.Dispose();
        _wakeFollowUp = _scheduler.After(LicenseConstants.WakeHeartbeatDelay, () => PerformHeartbeatAsync());
    }

    /// <param name="isValidation">
    /// 为 true 时（启动时的会话校验），401 不享受「第一次失败保留会话」的容忍。
    /// </param>
    private async Task<bool> PerformHeartbeatAsync(bool isValidation = false)
    {
        // Overlap guard: the caller gets the current state, not the result of a fresh request.
        if (_heartbeatInFlight) return IsLicensed;

        string? session = _secure.Read(SecureKey.LicenseSession);
        // Without a token no request is made; during validation the caller then falls back to the
        // saved code.
        if (string.IsNullOrEmpty(session))
        {
            IsLicensed = false;
            return false;
        }

        _heartbeatInFlight = true;
        try
        {
            // Raised before the request so RemainingDays and ExpiryStatus reflect elapsed time
            // even if the request fails.
            通知计算属性();

            var @params = new Dictionary<string, object?>
            {
                ["token"] = session,
                ["device_id"] = _device.DeviceId,
                ["integrity_ok"] = _integrity.IntegrityOk,
            };
            try
            {
                IReadOnlyDictionary<string, object?> data = await PostAsync("/api/v1/license/heartbeat", @params).ConfigureAwait(false);
                Apply(data);
                _consecutiveAuthFailures = 0;

                // 本地判定卡密已过期
                if (_expireAtDate is DateTimeOffset exp && _clock.UtcNow >= exp)
                {
                    _log?.Invoke("[LicenseService] 本地判定卡密已到期");
                    Logout();
                    Post(() => LicenseExpired?.Invoke());
                    return false;
                }

                return true;
            }
            catch (LicenseException ex) when (ex.Kind == LicenseErrorKind.ForceQuit)
            {
                Logout();
                Post(() => LicenseForceQuit?.Invoke());
                return false;
            }
            catch (LicenseException ex) when (ex.Kind == LicenseErrorKind.AuthFailed)
            {
                // Incremented before re-activation; a successful re-activation resets it to 0
                // through ActivateAsync.
                _consecutiveAuthFailures++;

                // 401 先用本地保存的卡密静默重激活，换到新会话就继续，不退出。
                string? savedCode = _secure.Read(SecureKey.LicenseCode);
                if (!string.IsNullOrEmpty(savedCode))
                {
                    try
                    {
                        await ActivateAsync(savedCode!).ConfigureAwait(false);
                        _log?.Invoke("[LicenseService] 401 → 静默重激活成功，会话已自愈");
                        return true;
                    }
                    catch (LicenseException ex2) when (ex2.Kind == LicenseErrorKind.ForceQuit)
                    {
                        // 重激活时被强制下线
                        Logout();
                        Post(() => LicenseForceQuit?.Invoke());
                        return false;
                    }
                    catch (LicenseException ex2)
                    {
                        _log?.Invoke($"[LicenseService] 401 → 静默重激活失败: {ex2.Kind}");
                    }
                }

                // 非校验场景下第一次 401 保留会话，连续失败才退出。
                if (_consecutiveAuthFailures <= 1 && !isValidation)
                    return IsLicensed;

                Logout();
                Post(() => LicenseExpired?.Invoke());
                return false;
            }
            catch (LicenseException ex)
            {
                // Because this catch follows the filtered ones, only kinds other than ForceQuit
                // and AuthFailed reach it, such as Transport and Server.
                LastError = Describe(ex);

                string? lockedReason = LocalLockReason();
                if (lockedReason != null)
                {
                    _log?.Invoke("[LicenseService] 本地锁定：" + lockedReason);
                    Logout();
                    Post(() => LicenseExpired?.Invoke());
                    return false;
                }

                return IsLicensed; // 瞬时失败时授权状态不变
            }
        }
        finally
        {
            // Cleared in finally, so an exception of any other type cannot leave later heartbeats
            // permanently short-circuited.
            _heartbeatInFlight = false;
        }
    }

    private void Apply(IReadOnlyDictionary<string, object?> data)
    {
        // Checked before anything is stored, so a response without a non-empty string token leaves
        // the prior session untouched and surfaces as a Server error.
        if (!data.TryGetValue("token", out object? tokenObj) || tokenObj is not string token || token.Length == 0)
            throw new LicenseException(LicenseErrorKind.Server, "服务器响应异常");

        Store(SecureKey.LicenseSession, token);
        // Missing or non-string values become null, which clears any previous card type or expiry.
        CardType = data.TryGetValue("cardType", out object? ct) ? ct as string : null;
        ExpireAt = data.TryGetValue("expireAt", out object? ea) ? ea as string : null;
        _expireAtDate = ParseServerDate(ExpireAt);
        // A non-blank expiry that fails to parse leaves _expireAtDate null, so the card is treated
        // as non-expiring locally; the log fires once per distinct value.
        if (!string.IsNullOrWhiteSpace(ExpireAt) && _expireAtDate == null &&
            !string.Equals(ExpireAt, _上次抱怨过的ExpireAt, StringComparison.Ordinal))
        {
            _上次抱怨过的ExpireAt = ExpireAt;
            _log?.Invoke("[LicenseService] expireAt 解析失败，当成永久卡处理（界面上看不出区别）：" + ExpireAt);
        }
        _lastSuccessfulSync = _clock.UtcNow;
        IsLicensed = true;
        通知计算属性();
    }

    /// <summary>
    /// Computed on each read from ExpireAt and the current clock, which is why 通知计算属性 is raised
    /// whenever time or state moves on.
    /// </summary>
    public int? RemainingDays => ExpiryStatus.Days;

    /// <inheritdoc cref="DradaVo.Core.Contracts.LicenseExpiry.StatusOf"/>
    public LicenseExpiry.LicenseExpiryStatus ExpiryStatus => LicenseExpiry.StatusOf(IsLicensed, ExpireAt, _clock.UtcNow);

    /// <remarks>解析见 <see cref="DradaVo.Core.Contracts.LicenseExpiry.TryParseServerDate"/>。</remarks>
    internal static DateTimeOffset? ParseServerDate(string? raw) =>
        LicenseExpiry.TryParseServerDate(raw, out DateTimeOffset value) ? value : null;

    /// <summary>
    /// 心跳失败时的本地锁定判据：卡密已到期，或离线超过 <see cref="LicenseConstants.OfflineGrace"/>。
    /// </summary>
    private string? LocalLockReason()
    {
        DateTimeOffset now = _clock.UtcNow;
        // Expiry is checked first; when both dates are null the method returns null and no lock
        // applies.
        if (_expireAtDate is DateTimeOffset exp && now >= exp) return "卡密已到期";

        // Example: with the last sync at T, a check at T plus OfflineGrace plus one second locks,
        // while exactly T plus OfflineGrace does not, because the comparison is strict; the
        // message shows the grace in whole minutes, truncated.
        if (_lastSuccessfulSync is DateTimeOffset lastSync && now - lastSync > LicenseConstants.OfflineGrace)
            return $"已离线超过 {(int)LicenseConstants.OfflineGrace.TotalMinutes} 分钟，无法验证授权";

        return null;
    }

    private string Describe(LicenseException ex) => LicenseErrorText.Describe(ex, LicenseErrorText.IsEnglish(_prefs));

    /// <summary>
    /// 用 <see cref="WireCrypto"/> 加密请求体后 POST，解析响应并按状态码映射为 <see cref="LicenseException"/>。
    /// </summary>
    private async Task<IReadOnlyDictionary<string, object?>> PostAsync(string path, IReadOnlyDictionary<string, object?> body)
    {
        string? encrypted = WireCrypto.Encrypt(body);
        // A null from Encrypt aborts before any network call.
        if (encrypted == null) throw new LicenseException(LicenseErrorKind.Server, "本地加密失败");

        var request = new HttpRequest(
            "POST",
            "https://license-api.example" + path,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Content-Type"] = "application/json" },
            JsonSerializer.SerializeToUtf8Bytes(
                new Dictionary<string, object?> { ["v"] = 2, ["payload"] = encrypted }),
            LicenseConstants.LicenseRequestTimeout);

        HttpResponse resp;
        try
        {
            resp = await _http.SendAsync(request).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception from the transport becomes a Transport LicenseException, which the
            // heartbeat handles as a transient failure.
            throw new LicenseException(LicenseErrorKind.Transport, ex.Message, ex);
        }

        // 响应可能是加密的 { "payload": "..." }——先解外层再解内层。
        IReadOnlyDictionary<string, object?> outer = ParseJsonObject(resp.Body);
        // Falls back to the outer object when there is no string payload or decryption returns
        // null, so plain error bodies are still read.
        IReadOnlyDictionary<string, object?> json =
            outer.TryGetValue("payload", out object? inner) && inner is string sealedPayload &&
            WireCrypto.Decrypt(sealedPayload) is { } decrypted ? decrypted : outer; // 解不开回退外层

        // detail takes precedence over message; non-string values are skipped, and the result
        // defaults to empty.
        string detail = (json.TryGetValue("detail", out object? d) ? d as string : null)
            ?? (json.TryGetValue("message", out object? m) ? m as string : null)
            ?? "";

        // Force-quit is checked before the status code, so even a 2xx reply with the marker or a
        // JSON true forceQuit throws; ParseJsonObject maps JSON true to a boolean, which makes the
        // pattern match.
        if (detail.ToUpperInvariant().Contains("FORCE_QUIT", StringComparison.Ordinal) ||
            json.TryGetValue("forceQuit", out object? fqObj) && fqObj is true)
            throw new LicenseException(LicenseErrorKind.ForceQuit, detail);

        if (resp.Status == 401)
            throw new LicenseException(LicenseErrorKind.AuthFailed, detail);

        // A 403 escalates to ForceQuit only when detail contains one of the listed markers;
        // otherwise it is handled like a 401.
        if (resp.Status == 403)
        {
            // 禁用/设备不匹配/一机一码——视为需要退出
            if (detail.Contains("禁用", StringComparison.Ordinal) || detail.Contains("一机一码", StringComparison.Ordinal) || detail.Contains("设备", StringComparison.Ordinal))
                throw new LicenseException(LicenseErrorKind.ForceQuit, detail);

            throw new LicenseException(LicenseErrorKind.AuthFailed, detail);
        }

        // Example: status 500 with no detail or message yields a Server error whose text is HTTP
        // 500.
        if (resp.Status < 200 || resp.Status >= 300)
            throw new LicenseException(LicenseErrorKind.Server, detail.Length == 0 ? "HTTP " + resp.Status : detail);

        return json;
    }

    /// <summary>
    /// 把 JSON 根对象逐成员读成字典：字符串、数字（<c>double</c>）、布尔，其余为 null；
    /// 根不是对象或解析失败时返回空字典。
    /// </summary>
    private static IReadOnlyDictionary<string, object?> ParseJsonObject(ReadOnlyMemory<byte> body)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            // A non-object root such as an array yields an empty dictionary, so callers find no
            // detail and the status code alone decides.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return new Dictionary<string, object?>(StringComparer.Ordinal);

            var result = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (JsonProperty property in doc.RootElement.EnumerateObject())
            {
                // Nested objects, arrays and JSON null all map to null; every number becomes a
                // double.
                result[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Number => property.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                };
            }
            return result;
        }
        catch (Exception)
        {
            // Malformed or empty bodies also yield an empty dictionary instead of an exception.
            return new Dictionary<string, object?>(StringComparer.Ordinal);
        }
    }
}
