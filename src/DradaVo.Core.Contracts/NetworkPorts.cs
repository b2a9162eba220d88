using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DradaVo.Core.Contracts;

/// <summary>
/// Every outside HTTP call goes through this port. Failures surface as NetworkException; any HTTP
/// status, error statuses included, comes back as a response.
/// </summary>
public interface IHttpTransport
{
    Task<HttpResponse> SendAsync(HttpRequest request, CancellationToken ct = default);

    /// <summary>
    /// Returns once the headers arrive; the body is then read line by line.
    /// </summary>
    Task<(int Status, IAsyncEnumerable<string> Lines)> StreamAsync(HttpRequest request, CancellationToken ct = default);
}

public interface IWebSocketFactory
{
    IWebSocketLink Open(Uri url, IReadOnlyDictionary<string, string> headers);
}

/// <summary>
/// One WebSocket connection, whole messages in and out.
/// </summary>
public interface IWebSocketLink : IAsyncDisposable
{
    Task SendAsync(string text, CancellationToken ct = default);

    Task<WsMessage> ReceiveAsync(CancellationToken ct = default);

    void Close(int code);
}

public enum NetworkErrorKind
{
    预取消,
    超时,
    连不上,
    TLS,
    其他,
}

public enum ApiErrorKind
{
    Http,
    Unauthorized,
}
