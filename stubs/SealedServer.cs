// Common ground of the stand-ins for the product's own servers: requests and replies travel in
// the sealed envelope { "v": 2, "payload": … }, opened and sealed with the client's own WireCrypto.
using System.Text;
using DradaVo.Core.Contracts;
using DradaVo.Core.License;

namespace DradaVo.Stubs;

public abstract class SealedServer : StubServer
{
    protected SealedServer(string baseUrl) : base(baseUrl)
    {
    }

    /// <summary>Every request payload opened, in order.</summary>
    public List<IReadOnlyDictionary<string, object?>> Received { get; } = [];

    /// <summary>The request's sealed payload, or null when it cannot be opened.</summary>
    protected IReadOnlyDictionary<string, object?>? Open(HttpRequest request)
    {
        var payload = JsonMap.String(JsonMap.Parse(request.Body), "payload");
        var opened = payload is null ? null : WireCrypto.Decrypt(payload);
        if (opened is not null) lock (Received) Received.Add(opened);
        return opened;
    }

    protected static HttpResponse Sealed(int status, IReadOnlyDictionary<string, object?> body)
        => Reply(status, JsonMap.Serialize(new Dictionary<string, object?> { ["v"] = 2, ["payload"] = WireCrypto.Encrypt(body) }));

    protected static HttpResponse Refusal(int status, string detail)
        => Sealed(status, new Dictionary<string, object?> { ["detail"] = detail });
}
