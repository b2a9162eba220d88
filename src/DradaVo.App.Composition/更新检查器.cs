/*
 * Decides whether a newer app version exists. It fetches a JSON manifest through IHttpTransport,
 * parses it with 解析 and compares the result with IAppInfo.Version via 版本号.比较. 检查一次Async never
 * throws for network, status or parse problems; each outcome becomes a 检查结果 with a conclusion and
 * a message. Only a manifest that parses and has a version records the last-check time in
 * preferences. Without a configured URL, no request is made. 周期 and 容差 are exposed for whoever
 * schedules the checks.
 */
using System.Globalization;
using System.Text.Json;
using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

public sealed class 更新检查器
{
    public static readonly TimeSpan 周期 = TimeSpan.FromHours(12);

    /// 启动后容差 —— 5 分钟
    public static readonly TimeSpan 容差 = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Preference key whose value is stored as unix seconds in a double.
    /// </summary>
    public const string 上次检查时间键 = "com.dradavo.app.lastUpdateCheck";

    private readonly IHttpTransport _http;
    private readonly IClock _clock;
    private readonly IPreferences _prefs;
    private readonly IAppInfo _app;
    private readonly string? _manifestUrl; // null = 未配置
    private readonly Action<string>? _日志;

    public 更新检查器(
        IHttpTransport http,
        IClock clock,
        IPreferences prefs,
        IAppInfo app,
        string? manifestUrl,
        Action<string>? 日志 = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _prefs = prefs ?? throw new ArgumentNullException(nameof(prefs));
        _app = app ?? throw new ArgumentNullException(nameof(app));
        // A blank or whitespace-only URL counts as not configured; any other URL is trimmed.
        _manifestUrl = string.IsNullOrWhiteSpace(manifestUrl) ? null : manifestUrl!.Trim();
        _日志 = 日志;
    }

    /// 配了没有 —— 设置页文案分两种（「自动检查暂未开启」/「当前已是最新版本」）
    public bool 开着 => _manifestUrl != null;

    /// 检查一次。永不抛：网络错一律归到 更新拉取失败。
    /// <param name="交互">用户主动点的才 true；false 是 12 小时定时器那次</param>
    public async Task<检查结果> 检查一次Async(bool 交互, CancellationToken ct = default)
    {
        // 没地址就不发请求；静默 = 只记一行日志，交互 = 弹明确提示。
        if (_manifestUrl == null)
        {
            if (交互) return new 检查结果(更新结论.未配置, null, $"暂未开启在线更新。当前版本 {_app.Version}（{_app.Build}），请从官网 dradavo.tech 下载。");
            _日志?.Invoke("[更新] 未配置 manifest URL，静默跳过（这是正常状态，不是故障）");
            return new 检查结果(更新结论.未配置, null, "未配置，静默跳过");
        }

        HttpResponse 应答;
        try
        {
            // A plain GET with no headers and no body. After 15 seconds the transport raises 超时,
            // which the catch turns into 拉取失败.
            应答 = await _http.SendAsync(
                new HttpRequest("GET", _manifestUrl, new Dictionary<string, string>(), ReadOnlyMemory<byte>.Empty, TimeSpan.FromSeconds(15)), ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Catches everything, including cancellation through ct, so a cancelled check returns
            // 拉取失败 rather than throwing.
            _日志?.Invoke("[更新] 拉取失败：" + e.Message);
            return new 检查结果(更新结论.拉取失败, null, "拉取失败：" + e.Message);
        }

        // Only 2xx is accepted. For example, 304 or 404 both give 拉取失败.
        if (应答.Status is < 200 or > 299)
        {
            _日志?.Invoke($"[更新] HTTP {应答.Status}，放弃本次检查");
            return new 检查结果(更新结论.拉取失败, null, $"HTTP {应答.Status}");
        }

        更新清单? m;
        try
        {
            m = 解析(System.Text.Encoding.UTF8.GetString(应答.Body.Span));
        }
        catch (Exception e)
        {
            _日志?.Invoke("[更新] manifest 解析失败：" + e.Message);
            return new 检查结果(更新结论.拉取失败, null, "manifest 解析失败：" + e.Message);
        }

        // Null also covers a JSON root that is not an object.
        if (m == null)
            return new 检查结果(更新结论.拉取失败, null, "manifest 里没有 version 字段");

        // 成功拉到最新版后记下检查时间（unix 秒）。
        _prefs.SetDouble(上次检查时间键, _clock.UtcNow.ToUnixTimeSeconds());

        // Only a negative result counts as a newer version. Zero or a positive result reports
        // 已是最新.
        var 差 = 版本号.比较(_app.Version, m.Version);
        _日志?.Invoke($"[更新] 本地 {_app.Version} · 线上 {m.Version} → " + (差 < 0 ? "有新版本" : "已是最新"));

        // 线上版本号**小于或等于**当前版 → 已是最新（避免旧 manifest 造成降级误导）
        return 差 < 0
            ? new 检查结果(更新结论.有新版本, m, "发现新版本 " + m.Version)
            : new 检查结果(更新结论.已是最新, m, "已是最新（" + _app.Version + "）");
    }

    /// 解析 manifest.json。字段：version · build · download_url · release_notes · mandatory。
    /// 缺 version 就返回 null；只有 version 也算合法。
    /// 用 JsonDocument 读单个字符串属性，不写 JSON 解析器。
    public static 更新清单? 解析(string json)
    {
        // Malformed JSON throws here and is caught by the caller. The document is disposed because
        // it holds pooled buffers.
        using var 文档 = JsonDocument.Parse(json);
        var 根 = 文档.RootElement;
        if (根.ValueKind != JsonValueKind.Object) return null;

        var version = 取串(根, "version");
        if (string.IsNullOrWhiteSpace(version)) return null;

        string? build = null;
        // build may be a string or a number. For example, 1234 becomes "1234", 12.5 stays as its
        // raw text "12.5", and any other kind becomes null.
        if (根.TryGetProperty("build", out var b))
            build = b.ValueKind switch
            {
                JsonValueKind.String => b.GetString(),
                JsonValueKind.Number => b.TryGetInt64(out var n) ? n.ToString(CultureInfo.InvariantCulture) : b.GetRawText(),
                _ => null,
            };

        // Only a JSON true counts. The string "true" or the number 1 yields false.
        var mandatory = 根.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True;

        // version is trimmed. download_url and release_notes are null when they are missing or not
        // strings.
        return new 更新清单(version.Trim(), build, 取串(根, "download_url"), 取串(根, "release_notes"), mandatory);
    }

    private static string? 取串(JsonElement 根, string 名)
        => 根.TryGetProperty(名, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
