// Stand-in for the internet: an IHttpTransport that hands each request to the stand-in server
// whose base URL it starts with. A URL no stand-in serves fails the way a refused connection does.
using System.Text;
using System.Text.Json;
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class StubTransport : IHttpTransport
{
    private readonly List<StubServer> _servers;

    public StubTransport(params StubServer[] servers) => _servers = [.. servers];

    /// <summary>Every request sent, in order.</summary>
    public List<HttpRequest> Requests { get; } = [];

    public Task<HttpResponse> SendAsync(HttpRequest request, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (Requests) Requests.Add(request);
        return Task.FromResult(ServerFor(request).Answer(request, PathOf(request)));
    }

    public Task<(int Status, IAsyncEnumerable<string> Lines)> StreamAsync(HttpRequest request, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (Requests) Requests.Add(request);
        return Task.FromResult(ServerFor(request).Stream(request, PathOf(request)));
    }

    /// <summary>A server that is offline cannot be reached, like one that does not exist.</summary>
    private StubServer ServerFor(HttpRequest request)
        => _servers.FirstOrDefault(s => s.Online && request.Url.StartsWith(s.BaseUrl, StringComparison.OrdinalIgnoreCase))
           ?? throw new NetworkException(NetworkErrorKind.连不上, "连不上：" + request.Url);

    private static string PathOf(HttpRequest request) => new Uri(request.Url).AbsolutePath;
}

/// <summary>
/// One outside server, answering from the request it gets.
/// </summary>
public abstract class StubServer
{
    protected StubServer(string baseUrl) => BaseUrl = baseUrl;

    public string BaseUrl { get; }

    public bool Online { get; set; } = true;

    public abstract HttpResponse Answer(HttpRequest request, string path);

    /// <summary>A server that does not stream sends its whole answer as lines.</summary>
    public virtual (int Status, IAsyncEnumerable<string> Lines) Stream(HttpRequest request, string path)
    {
        var response = Answer(request, path);
        return (response.Status, Lines(Encoding.UTF8.GetString(response.Body.Span).Split('\n')));
    }

    protected static async IAsyncEnumerable<string> Lines(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            await Task.Yield();
            yield return line;
        }
    }

    public static HttpResponse Reply(int status, string body)
        => new(status, new Dictionary<string, string>(), Encoding.UTF8.GetBytes(body));

    public static HttpResponse Json(int status, object body) => Reply(status, JsonSerializer.Serialize(body));
}
