/*
 * Reads and writes the user's remote settings through one sealed POST path. PostAsync adds the
 * license token and device id to the caller's fields, encrypts them, wraps the result as version
 * 2, sends it and parses the reply. A reply that carries a string payload is decrypted; otherwise
 * the plain JSON is used. FetchAsync throws on any non-2xx status, while UpdateAsync returns the
 * server's reason instead.
 */
using System.Text;
using DradaVo.Core.Contracts;

namespace DradaVo.UI.Pages;

/// <summary>
/// IRemoteSettingsGateway：产品服务端上的远程设置。调用口径与授权模块一致——
/// 请求体 { "v": 2, "payload": 密封(token, device_id, …) }，令牌取本机授权会话；应答可密封也可明文。
/// </summary>
public sealed class RemoteSettingsGateway : IRemoteSettingsGateway
{
    /// <summary>
    /// Each request path, such as "/fetch", is appended to this base.
    /// </summary>
    private const string BaseUrl = "https://dradavo.example/api/v1/settings";
    /// <summary>
    /// A 12-second limit that is handed to the transport with every request.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(12);

    private readonly IHttpTransport _http;
    private readonly ISecureStore _secure;
    private readonly IDeviceIdentityProvider _device;
    private readonly IWireCrypto _wire;

    public RemoteSettingsGateway(IHttpTransport http, ISecureStore secure, IDeviceIdentityProvider device, IWireCrypto wire)
    {
        _http = http;
        _secure = secure;
        _device = device;
        _wire = wire;
    }

    /// <summary>拉取失败（网络、非 2xx）时抛出，消息即原因。</summary>
    public async Task<RemoteSettings> FetchAsync()
    {
        // Sends an empty field set, so the sealed body carries only the token and device_id.
        var (status, body) = await PostAsync("/fetch", new Dictionary<string, object?>()).ConfigureAwait(false);
        if (status is < 200 or >= 300) throw new InvalidOperationException(Detail(status, body));
        // Missing fields become empty strings; SettingsViewModel treats an empty hotkey as "keep
        // the local one".
        return new RemoteSettings(
            JsonMap.String(body, "ai_provider") ?? string.Empty,
            JsonMap.String(body, "preferred_language") ?? string.Empty,
            JsonMap.String(body, "response_language") ?? string.Empty,
            JsonMap.String(body, "screenshot_hotkey") ?? string.Empty,
            JsonMap.String(body, "analyze_hotkey") ?? string.Empty);
    }

    /// <summary>成功返回 null；服务端拒绝时返回它给的原因。网络错误照常抛出。</summary>
    public async Task<string> UpdateAsync(RemoteSettings settings)
    {
        var (status, body) = await PostAsync("/update", new Dictionary<string, object?>
        {
            ["ai_provider"] = settings.AiProvider,
            ["preferred_language"] = settings.PreferredLanguage,
            ["response_language"] = settings.ResponseLanguage,
            ["screenshot_hotkey"] = settings.ScreenshotHotkey,
            ["analyze_hotkey"] = settings.AnalyzeHotkey,
        }).ConfigureAwait(false);
        // Null means success; for any status outside 200–299 the caller gets Detail's message.
        return status is >= 200 and < 300 ? null! : Detail(status, body);
    }

    private async Task<(int Status, IReadOnlyDictionary<string, object?>? Body)> PostAsync(string path, Dictionary<string, object?> fields)
    {
        // Writes into the caller's dictionary; with no stored license the token is an empty string
        // rather than absent.
        fields["token"] = _secure.Read(SecureKey.LicenseToken) ?? string.Empty;
        fields["device_id"] = _device.DeviceId;
        // A failed encryption throws here, before any network traffic.
        var sealedPayload = _wire.Encrypt(fields) ?? throw new InvalidOperationException("本地加密失败");
        var request = new HttpRequest(
            "POST",
            BaseUrl + path,
            new Dictionary<string, string> { ["Content-Type"] = "application/json" },
            Encoding.UTF8.GetBytes(JsonMap.Serialize(new Dictionary<string, object?> { ["v"] = 2, ["payload"] = sealedPayload })),
            Timeout);
        var response = await _http.SendAsync(request).ConfigureAwait(false);
        var outer = JsonMap.Parse(response.Body);
        // If the payload is present but cannot be decrypted (null), the outer JSON is used, so an
        // error body in plaintext still reaches Detail.
        var body = JsonMap.String(outer, "payload") is { } inner ? _wire.Decrypt(inner) ?? outer : outer;
        return (response.Status, body);
    }

    /// <summary>
    /// Takes "detail" first, then "message", and only then the status code; for example a bare 503
    /// gives "HTTP 503".
    /// </summary>
    private static string Detail(int status, IReadOnlyDictionary<string, object?>? body)
        => JsonMap.String(body, "detail") ?? JsonMap.String(body, "message") ?? "HTTP " + status;
}
