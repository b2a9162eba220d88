/*
 * Wraps ClientWebSocket behind the link contract. SendAsync and ReceiveAsync both first await
 * 确保连上, which connects once under a semaphore. If the connect fails, it swaps in a fresh socket so
 * a later call can retry. ReceiveAsync joins fragments into one message. Errors pass through 转
 * into NetworkException, using the same split between caller cancel and timeout as the HTTP
 * transport.
 */
using System.Net.WebSockets;
using System.Text;
using DradaVo.Core.Contracts;
namespace DradaVo.App.Composition;

/// IWebSocketLink 的 .NET 实现 —— `ClientWebSocket`，第一次收发时才连（懒连）。
///
/// ★ 帧解析：一条消息可能跨多帧（`EndOfMessage == false`），这里攒完才推给上层。
public sealed class WebSocket连接 : IWebSocketLink, IAsyncDisposable
{
    /// <summary>
    /// Not readonly because a failed connect replaces it.
    /// </summary>
    private ClientWebSocket _ws;
    private readonly Uri _url;
    private readonly IReadOnlyDictionary<string, string> _headers;
    private readonly SemaphoreSlim _连接锁 = new(1, 1);
    /// <summary>
    /// Null means no connect has been tried yet or the last one failed. A successfully completed
    /// task means connected.
    /// </summary>
    private Task? _连接中;

    public WebSocket连接(Uri url, IReadOnlyDictionary<string, string> headers)
    {
        _url = url ?? throw new ArgumentNullException(nameof(url));
        if (headers == null) throw new ArgumentNullException(nameof(headers));
        _headers = headers;
        _ws = NewSocket();
    }

    /// <summary>A ClientWebSocket connects only once, so each connect attempt gets a fresh one with the same headers.</summary>
    private ClientWebSocket NewSocket()
    {
        var ws = new ClientWebSocket();
        foreach (var kv in _headers) ws.Options.SetRequestHeader(kv.Key, kv.Value);
        return ws;
    }

    private async Task 确保连上(CancellationToken ct)
    {
        // Once connected, later calls skip the lock entirely.
        if (_连接中?.IsCompletedSuccessfully == true) return;
        await _连接锁.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The connect runs with the token of whichever caller started it. Callers waiting on
            // the lock find it finished or reset.
            _连接中 ??= _ws.ConnectAsync(_url, ct);
            await _连接中.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A ClientWebSocket cannot connect a second time, so the task is cleared and the
            // socket rebuilt before the error is rethrown.
            _连接中 = null;
            _ws.Dispose();
            _ws = NewSocket();
            throw 转(ex, ct);
        }
        finally { _连接锁.Release(); }
    }

    public async Task SendAsync(string text, CancellationToken ct = default)
    {
        await 确保连上(ct).ConfigureAwait(false);
        // Null text is sent as an empty text message.
        var bytes = Encoding.UTF8.GetBytes(text ?? "");
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { throw 转(ex, ct); }
    }

    public async Task<WsMessage> ReceiveAsync(CancellationToken ct = default)
    {
        await 确保连上(ct).ConfigureAwait(false);
        // Reads are 16 KiB at a time. For example, a 40 KiB message takes three reads appended to
        // 攒.
        var 缓冲 = new byte[16 * 1024];
        using var 攒 = new MemoryStream();
        WebSocketMessageType 类型;
        try
        {
            WebSocketReceiveResult r;
            do
            {
                r = await _ws.ReceiveAsync(new ArraySegment<byte>(缓冲), ct).ConfigureAwait(false);
                // A Close frame ends the receive as NetworkException 其他 carrying the status and
                // description. 转 then returns it unchanged.
                if (r.MessageType == WebSocketMessageType.Close)
                    throw new NetworkException(NetworkErrorKind.其他,
                        $"对端关闭：{(int?)r.CloseStatus} {r.CloseStatusDescription}", null);
                攒.Write(缓冲, 0, r.Count);
            } while (!r.EndOfMessage);   // ★ 跨帧攒满

            类型 = r.MessageType;
        }
        catch (Exception ex) { throw 转(ex, ct); }

        var bytes = 攒.ToArray();
        // Any type other than Text is returned as Binary.
        return 类型 == WebSocketMessageType.Text
            ? new WsMessage.Text(Encoding.UTF8.GetString(bytes))
            : new WsMessage.Binary(bytes);
    }

    public void Close(int code)
    {
        // Starts the close handshake without waiting for it. Exceptions thrown synchronously are
        // ignored, and the int code is cast directly to a close status.
        try { _ws.CloseOutputAsync((WebSocketCloseStatus)code, null, CancellationToken.None); }
        catch { }
    }

    private static NetworkException 转(Exception ex, CancellationToken 原始)
    {
        if (ex is NetworkException n) return n;
        if (ex is OperationCanceledException)
            return 原始.IsCancellationRequested
                ? new NetworkException(NetworkErrorKind.预取消, "调用方取消", ex)
                : new NetworkException(NetworkErrorKind.超时, "WebSocket 超时", ex);
        // A dropped connection or a refused handshake surfaces as WebSocketException and maps to
        // 连不上.
        if (ex is WebSocketException wse)
            return new NetworkException(NetworkErrorKind.连不上, "WebSocket 断了：" + wse.Message, ex);
        return new NetworkException(NetworkErrorKind.其他, ex.Message, ex);
    }

    public async ValueTask DisposeAsync()
    {
        // The socket is disposed on the thread pool with errors ignored. The lock is disposed
        // afterwards, so the link cannot be used again.
        try { await Task.Run(() => _ws.Dispose()).ConfigureAwait(false); } catch { }
        _连接锁.Dispose();
    }
}
