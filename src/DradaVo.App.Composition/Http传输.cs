/*
 * Adapts the core HTTP contract to HttpClient over SocketsHttpHandler. SendAsync buffers the whole
 * body and returns the status, the merged headers and the bytes. StreamAsync returns the status as
 * soon as the headers arrive, together with a lazy line enumerator that takes over the response.
 * Both build the message with 组装 and bound the work with a per-request timer linked to the
 * caller's token. Both route every failure through 翻译, so callers only ever see NetworkException
 * tagged with a kind.
 */
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// IHttpTransport 的**真值**实现 —— SocketsHttpHandler（.NET 8 自带）。
///
/// ★ 超时语义：用 **`request.Timeout`**（CancelAfter）而非 `HttpClient.Timeout`（设为无限）。
///   超时 → NetworkErrorKind 超时；调用方取消 → 预取消（非超时）。
///
/// ★ SSE 流式分块不经缓冲：`StreamAsync` 读到响应头就返回，枚举里**每读到一行就 yield** —— 不攒。
public sealed class Http传输 : IHttpTransport, IDisposable
{
    /// <summary>
    /// One client is shared by all calls so its handler can pool connections. It lives until
    /// Dispose.
    /// </summary>
    private readonly HttpClient _http;

    public Http传输()
    {
        var handler = new SocketsHttpHandler
        {
            // 连接最长存活 2 分钟，到期换新，服务端半关闭的僵死连接会被清理。
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };

        // HttpClient.Timeout 设为无限 —— 超时由 SendAsync 里的 CancelAfter 管。
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// 中间产物（请求、CancelAfter 定时器）一律 Dispose。
    public async Task<HttpResponse> SendAsync(HttpRequest request, CancellationToken ct = default)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        // Cancels when either the caller's token fires or the timer below fires. A Timeout of zero
        // or less sets no timer, leaving only ct. For example, 15s cancels 15 seconds from here,
        // covering both sending and reading the body.
        using var 超时 = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (request.Timeout > TimeSpan.Zero) 超时.CancelAfter(request.Timeout);

        using var 请求 = 组装(request);
        try
        {
            // ResponseContentRead buffers the full body before returning. A non-2xx status is not
            // thrown; it comes back as an ordinary response.
            using var 应答 = await _http.SendAsync(请求, HttpCompletionOption.ResponseContentRead, 超时.Token)
                                       .ConfigureAwait(false);
            var body = await 应答.Content.ReadAsByteArrayAsync(超时.Token).ConfigureAwait(false);
            return new HttpResponse((int)应答.StatusCode, 头(应答), body);
        }
        catch (Exception ex) { throw 翻译(ex, ct); }
    }

    public async Task<(int Status, IAsyncEnumerable<string> Lines)> StreamAsync(
        HttpRequest request, CancellationToken ct = default)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        using var 连接超时 = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (request.Timeout > TimeSpan.Zero) 连接超时.CancelAfter(request.Timeout);

        // The message only needs to live until the headers arrive; the finally below releases it
        // either way.
        var 请求 = 组装(request);
        HttpResponseMessage 应答;
        try
        {
            // HttpCompletionOption.ResponseHeadersRead —— SSE **必须**读头就返回，不能等整个流攒满。
            应答 = await _http.SendAsync(请求, HttpCompletionOption.ResponseHeadersRead, 连接超时.Token)
                              .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            请求.Dispose();
            连接超时.Dispose();
            throw 翻译(ex, ct);
        }
        finally
        {
            请求.Dispose();
        }
        // 连接已建立，连接超时定时器不再需要 —— 之后只靠 ct 取消，
        // 不让旧定时器把合法长流当连接超时砍掉。
        连接超时.Dispose();
        // The response is not disposed here. The enumerator takes ownership, and its using
        // releases the response only once enumeration has started. From here on, only ct can stop
        // the stream.
        return ((int)应答.StatusCode, 逐行(应答, ct));
    }

    private static async IAsyncEnumerable<string> 逐行(
        HttpResponseMessage 应答, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // ★ 不加这层 using ⇒ 消费方提前 break/return 时应答与 reader 永远不会 Dispose。
        using var 应答持有 = 应答;
        // Reading uses ct alone, since the connect timer is already gone, so a long-lived stream
        // is never cut by request.Timeout.
        var 流 = await 应答.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var 读者 = new StreamReader(流, System.Text.Encoding.UTF8);

        while (true)
        {
            string? 一行;
            // Failures in the middle of the stream are translated too, so the consumer sees
            // NetworkException while iterating.
            try { 一行 = await 读者.ReadLineAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) { throw 翻译(ex, ct); }
            // Null means the server ended the stream, which finishes the enumeration normally.
            // Blank lines arrive as empty strings, so SSE event boundaries stay visible.
            if (一行 == null) yield break;
            yield return 一行;                     // ★ 每行即时 yield，分块不缓冲
        }
    }

    private static HttpRequestMessage 组装(HttpRequest r)
    {
        var m = new HttpRequestMessage(new HttpMethod(r.Method), r.Url);
        // An empty body creates no Content. Content headers such as Content-Type then have nowhere
        // to go, and the ?. below drops them. For example, a GET with Content-Type is sent without
        // it.
        if (!r.Body.IsEmpty) m.Content = new ReadOnlyMemoryContent(r.Body);
        foreach (var (k, v) in r.Headers)
        {
            // 先试请求头，不行再进内容头（Content-Type/Content-Length 属于内容）
            if (!m.Headers.TryAddWithoutValidation(k, v))
                m.Content?.Headers.TryAddWithoutValidation(k, v);
        }
        return m;
    }

    private static IReadOnlyDictionary<string, string> 头(HttpResponseMessage r)
    {
        // Keys ignore case. A content header with the same name as a response header overwrites
        // it, and multiple values are joined as "a, b".
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in r.Headers) d[kv.Key] = string.Join(", ", kv.Value);
        foreach (var kv in r.Content.Headers) d[kv.Key] = string.Join(", ", kv.Value);
        return d;
    }

    private static NetworkException 翻译(Exception ex, CancellationToken 原始)
    {
        // Exceptions that are already translated pass through unchanged.
        if (ex is NetworkException n) return n;
        // ★ 区分「超时」和「调用方取消」—— 两者都是 OperationCanceledException，
        //   只能靠调用方的 token 有没有 IsCancellationRequested 区分。
        if (ex is OperationCanceledException)
            return 原始.IsCancellationRequested
                ? new NetworkException(NetworkErrorKind.预取消, "调用方取消", ex)
                : new NetworkException(NetworkErrorKind.超时, "请求超时", ex);
        // TLS 握手失败 · .NET 会把内层包成 AuthenticationException
        if (ex is HttpRequestException hre)
        {
            if (hre.InnerException is AuthenticationException)
                return new NetworkException(NetworkErrorKind.TLS, "TLS 握手失败", ex);
            // Any other HttpRequestException, such as a DNS failure or a refused or reset
            // connection, becomes 连不上.
            return new NetworkException(NetworkErrorKind.连不上, "连不上：" + hre.Message, ex);
        }
        return new NetworkException(NetworkErrorKind.其他, ex.Message, ex);
    }

    /// <summary>
    /// Disposing the client also disposes the handler it was given, closing the pooled connections.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
