/*
 * Runs the HTTP and WebSocket transports against a real HttpListener on a loopback port, so
 * requests cross an actual socket. Each test instance picks a port and starts the listener in the
 * constructor, then closes it along with the shared Http传输 in Dispose. Server sides run as
 * Task.Run bodies that serve one context; the test drives the client and then awaits the server
 * task, so server-side failures surface in the test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DradaVo.App.Composition;
using DradaVo.Core.Contracts;

namespace DradaVo.Tests;

/// <summary>
/// Http传输 and WebSocket连接 against servers the test runs on 127.0.0.1.
/// </summary>
public sealed class TransportTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _base;
    private readonly Http传输 _http = new();

    public TransportTests()
    {
        _base = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(_base);
        _listener.Start();
    }

    public void Dispose()
    {
        _http.Dispose();
        _listener.Close();
    }

    /// <summary>
    /// Binds to port 0 so the system picks an unused port, reads it and releases it; the port then
    /// either hosts a listener or serves as one nothing answers on.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Every request carries an X-Probe header that the echo test sends back, and the body is UTF-8
    /// so non-ASCII text can be checked end to end.
    /// </summary>
    private HttpRequest Request(string method, string path, string body = "", double timeoutSeconds = 5)
        => new(method, _base + path, new Dictionary<string, string> { ["Content-Type"] = "text/plain", ["X-Probe"] = "1" },
            Encoding.UTF8.GetBytes(body), TimeSpan.FromSeconds(timeoutSeconds));

    [Fact]
    public async Task A_request_and_its_answer_make_the_round_trip()
    {
        var served = Task.Run(async () =>
        {
            var ctx = await _listener.GetContextAsync();
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            ctx.Response.StatusCode = 201;
            ctx.Response.Headers["X-Echo"] = ctx.Request.Headers["X-Probe"];
            var bytes = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + " " + body);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        });

        var response = await _http.SendAsync(Request("POST", "echo", "你好"));
        await served;

        Assert.Equal(201, response.Status);
        // The server set X-Echo but the lookup uses x-echo, so response headers must be found
        // regardless of case.
        Assert.Equal("1", response.Headers["x-echo"]);
        Assert.Equal("POST 你好", Encoding.UTF8.GetString(response.Body.Span));
    }

    [Fact]
    public async Task A_streamed_body_arrives_line_by_line_before_it_ends()
    {
        var firstLineSeen = new TaskCompletionSource();
        var served = Task.Run(async () =>
        {
            var ctx = await _listener.GetContextAsync();
            ctx.Response.SendChunked = true;
            var writer = new StreamWriter(ctx.Response.OutputStream) { AutoFlush = true };
            await writer.WriteAsync("data: one\n");
            // The second line is only written once the client has read the first.
            await firstLineSeen.Task.WaitAsync(TimeSpan.FromSeconds(5));
            await writer.WriteAsync("data: two\n");
            ctx.Response.Close();
        });

        var (status, lines) = await _http.StreamAsync(Request("GET", "sse"));
        var got = new List<string>();
        await foreach (var line in lines)
        {
            got.Add(line);
            // Releasing the server only after a line has been read proves StreamAsync yields lines
            // before the body ends; had it waited for the end, the server's 5 s wait would time
            // out and the served task would fail.
            firstLineSeen.TrySetResult();
        }
        await served;

        Assert.Equal(200, status);
        // Lines arrive without their trailing newline.
        Assert.Equal(["data: one", "data: two"], got);
    }

    [Fact]
    public async Task A_server_slower_than_the_timeout_is_a_timeout_and_a_closed_port_cannot_be_reached()
    {
        _ = _listener.GetContextAsync();   // accepted but never answered

        // A 0.3 s timeout on a request that is accepted but never answered must map to 超时, not
        // 连不上.
        var slow = await Assert.ThrowsAsync<NetworkException>(() => _http.SendAsync(Request("GET", "slow", timeoutSeconds: 0.3)));
        // FreePort's probe has already released this port, so the connection is refused.
        var closed = new HttpRequest("GET", $"http://127.0.0.1:{FreePort()}/", new Dictionary<string, string>(),
            ReadOnlyMemory<byte>.Empty, TimeSpan.FromSeconds(5));
        var refused = await Assert.ThrowsAsync<NetworkException>(() => _http.SendAsync(closed));

        Assert.Equal(NetworkErrorKind.超时, slow.Kind);
        Assert.Equal(NetworkErrorKind.连不上, refused.Kind);
    }

    [Fact]
    public async Task A_websocket_link_connects_on_first_send_and_gets_whole_messages_back()
    {
        var served = Task.Run(async () =>
        {
            var ctx = await _listener.GetContextAsync();
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[64];
            var got = await ws.ReceiveAsync(buffer, CancellationToken.None);
            var text = Encoding.UTF8.GetString(buffer, 0, got.Count);
            // The answer goes out in two frames; the link must join them.
            var reply = Encoding.UTF8.GetBytes("echo:" + text);
            await ws.SendAsync(reply.AsMemory(0, 3), System.Net.WebSockets.WebSocketMessageType.Text, false, CancellationToken.None);
            await ws.SendAsync(reply.AsMemory(3), System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None);
        });

        await using var link = new WebSocket工厂().Open(new Uri(_base.Replace("http", "ws")), new Dictionary<string, string>());
        await link.SendAsync("hello");
        var message = await link.ReceiveAsync();
        await served;

        // The reply went out in two frames, so one Text message holding the whole string shows the
        // frames were joined.
        Assert.Equal("echo:hello", Assert.IsType<WsMessage.Text>(message).Value);
    }

    [Fact]
    public async Task A_websocket_link_whose_first_connect_failed_connects_on_the_next_send()
    {
        var port = FreePort();
        await using var link = new WebSocket工厂().Open(new Uri($"ws://127.0.0.1:{port}/"), new Dictionary<string, string>());
        // Nothing listens on the port yet, so this first send fails with 连不上.
        var refused = await Assert.ThrowsAsync<NetworkException>(() => link.SendAsync("early"));

        using var late = new HttpListener();
        late.Prefixes.Add($"http://127.0.0.1:{port}/");
        late.Start();
        var served = Task.Run(async () =>
        {
            var ws = (await (await late.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[64];
            return Encoding.UTF8.GetString(buffer, 0, (await ws.ReceiveAsync(buffer, CancellationToken.None)).Count);
        });
        // The listener now on the same port receives this send, showing that a failed first
        // connect leaves the link able to connect later.
        await link.SendAsync("again");

        Assert.Equal(NetworkErrorKind.连不上, refused.Kind);
        Assert.Equal("again", await served.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
