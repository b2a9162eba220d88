// Stand-in for the product's realtime session service (https://dradavo.example,
// /api/realtime-transcribe/session and /end). It opens the sealed request; a request carrying a
// licence token gets a session id, a client secret and the upstream WebSocket URL, one without
// gets 401. /end records the seconds settled and answers with EndStatus.
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class RealtimeSessionServer : SealedServer
{
    private int _sessions;

    public RealtimeSessionServer() : base("https://dradavo.example/api/realtime-transcribe/")
    {
    }

    public string WebSocketUrl { get; set; } = "wss://api.openai.com/v1/realtime?intent=transcription";

    public int EndStatus { get; set; } = 200;

    public HashSet<string> Secrets { get; } = new(StringComparer.Ordinal);

    /// <summary>Every settlement received, answered 2xx or not.</summary>
    public List<(string SessionId, int Seconds)> Settled { get; } = [];

    public bool Knows(string secret)
    {
        lock (Secrets) return Secrets.Contains(secret);
    }

    public override HttpResponse Answer(HttpRequest request, string path)
    {
        var opened = Open(request);
        if (string.IsNullOrEmpty(JsonMap.String(opened, "token"))) return Refusal(401, "未授权");
        if (path == "/api/realtime-transcribe/end")
        {
            lock (Settled) Settled.Add((JsonMap.String(opened, "session_id")!, (int)(JsonMap.Number(opened, "seconds_used") ?? 0)));
            return Sealed(EndStatus, new Dictionary<string, object?> { ["ok"] = EndStatus is >= 200 and < 300 });
        }

        var secret = "ek_" + Guid.NewGuid().ToString("N");
        lock (Secrets) Secrets.Add(secret);
        return Sealed(200, new Dictionary<string, object?>
        {
            ["session_id"] = "rt_session_" + Interlocked.Increment(ref _sessions),
            ["client_secret"] = new Dictionary<string, object?> { ["value"] = secret },
            ["model"] = "gpt-live-transcribe",
            ["websocket_url"] = WebSocketUrl,
        });
    }
}
