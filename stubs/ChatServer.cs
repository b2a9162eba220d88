// Stand-in for the language model behind the OpenAI-compatible chat endpoint
// (https://www.qianyuanapi.top/v1/chat/completions). It accepts only a key the gateway stand-in
// issued (401 otherwise) and answers from the request it gets: the answer repeats the text of the
// last user message (and counts its images), streamed as SSE data chunks ending with [DONE] when
// "stream" is true, one JSON reply otherwise. finish_reason is "length" when that answer is longer
// than max_tokens, and the answer is then cut there.
using System.Text.Json;
using System.Text.Json.Nodes;
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class ChatServer : StubServer
{
    private readonly GatewayServer _gateway;

    public ChatServer(GatewayServer gateway) : base("https://www.qianyuanapi.top") => _gateway = gateway;

    /// <summary>The status streamed requests get, as from an overloaded upstream; null streams.</summary>
    public int? StreamStatus { get; set; }

    /// <summary>An upstream error sent as the first frame of the next stream, before any text.</summary>
    public string? StreamError
    {
        get => _streamError;
        set => _streamError = value;
    }

    private string? _streamError;

    public override HttpResponse Answer(HttpRequest request, string path)
    {
        if (!Authorized(request)) return Json(401, Error("invalid api key"));
        var (text, finish) = Compose(request);
        return Json(200, new { choices = new[] { new { index = 0, message = new { role = "assistant", content = text }, finish_reason = finish } } });
    }

    public override (int Status, IAsyncEnumerable<string> Lines) Stream(HttpRequest request, string path)
    {
        if (!Authorized(request)) return (401, Lines([JsonSerializer.Serialize(Error("invalid api key"))]));
        if (StreamStatus is { } status) return (status, Lines(["upstream unavailable"]));

        var lines = new List<string>();
        if (Interlocked.Exchange(ref _streamError, null) is { } error)
        {
            lines.Add("data: " + JsonSerializer.Serialize(Error(error)));
        }
        else
        {
            var (text, finish) = Compose(request);
            for (var i = 0; i < text.Length; i += 8)
            {
                lines.Add("data: " + JsonSerializer.Serialize(new { choices = new[] { new { index = 0, delta = new { content = text.Substring(i, Math.Min(8, text.Length - i)) }, finish_reason = (string?)null } } }));
                lines.Add("");
            }
            lines.Add("data: " + JsonSerializer.Serialize(new { choices = new[] { new { index = 0, delta = new { }, finish_reason = finish } } }));
        }
        lines.Add("");
        lines.Add("data: [DONE]");
        return (200, Lines(lines));
    }

    private bool Authorized(HttpRequest request)
        => request.Headers is not null && request.Headers.TryGetValue("Authorization", out var auth)
           && auth.StartsWith("Bearer ", StringComparison.Ordinal) && _gateway.Issued(auth[7..]);

    private static object Error(string message) => new { error = new { message } };

    private static (string Text, string Finish) Compose(HttpRequest request)
    {
        var body = (JsonObject)JsonNode.Parse(request.Body.Span)!;
        var lastUser = body["messages"]!.AsArray().Last(m => (string?)m!["role"] == "user")!["content"]!;
        string question;
        if (lastUser is JsonArray parts)
        {
            var texts = parts.Where(p => (string?)p!["type"] == "text").Select(p => (string?)p!["text"]);
            var images = parts.Count(p => (string?)p!["type"] == "image_url");
            question = string.Join(" ", texts) + $" [{images} image(s)]";
        }
        else
        {
            question = (string)lastUser!;
        }

        var text = "Answer to: " + question + "\n";
        var max = (int)body["max_tokens"]!;
        return text.Length > max ? (text[..max], "length") : (text, "stop");
    }
}
