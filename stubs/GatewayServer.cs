// Stand-in for the AI gateway key service (https://gateway.example/api/v1/gateway/token), a
// sign-in service. It opens the sealed request; one that carries a licence token gets a key with
// refresh_after and expires_at in epoch seconds counted from the time of the request. A token keeps
// its key until that key is due for refresh. Without a token the answer is 401.
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class GatewayServer : SealedServer
{
    private readonly IClock _clock;
    private readonly Dictionary<string, (string Key, DateTimeOffset IssuedAt)> _byToken = new(StringComparer.Ordinal);

    public GatewayServer(IClock clock) : base("https://gateway.example")
    {
        _clock = clock;
    }

    public TimeSpan RefreshAfter { get; set; } = TimeSpan.FromHours(1);

    public TimeSpan Lifetime { get; set; } = TimeSpan.FromHours(2);

    /// <summary>Every key handed out; the chat stand-in accepts only these.</summary>
    public HashSet<string> IssuedKeys { get; } = new(StringComparer.Ordinal);

    public bool Issued(string? key)
    {
        lock (_byToken) return key is not null && IssuedKeys.Contains(key);
    }

    public override HttpResponse Answer(HttpRequest request, string path)
    {
        var token = JsonMap.String(Open(request), "token");
        if (path != "/api/v1/gateway/token" || string.IsNullOrEmpty(token)) return Refusal(401, "未授权");

        var now = _clock.UtcNow;
        lock (_byToken)
        {
            if (!_byToken.TryGetValue(token, out var current) || now >= current.IssuedAt + RefreshAfter)
            {
                current = ("gw-" + Guid.NewGuid().ToString("N"), now);
                _byToken[token] = current;
                IssuedKeys.Add(current.Key);
            }

            return Sealed(200, new Dictionary<string, object?>
            {
                ["api_key"] = current.Key,
                ["refresh_after"] = (current.IssuedAt + RefreshAfter).ToUnixTimeSeconds(),
                ["expires_at"] = (current.IssuedAt + Lifetime).ToUnixTimeSeconds(),
            });
        }
    }
}
