// Stand-in for the remote settings service on the product's server
// (https://dradavo.example/api/v1/settings, /fetch and /update). Behind the licence: a request
// without a licence token is refused; with one, it keeps the settings it was given for that token
// and returns them. UpdateRefusal makes updates fail the way a server in maintenance answers.
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class SettingsServer : SealedServer
{
    private static readonly string[] Fields = ["ai_provider", "preferred_language", "response_language", "screenshot_hotkey", "analyze_hotkey"];
    private readonly Dictionary<string, Dictionary<string, object?>> _byToken = new(StringComparer.Ordinal);

    public SettingsServer() : base("https://dradavo.example/api/v1/settings/")
    {
    }

    public (int Status, string Detail)? UpdateRefusal { get; set; }

    /// <summary>The settings kept for a token, or null.</summary>
    public IReadOnlyDictionary<string, object?>? For(string token)
    {
        lock (_byToken) return _byToken.GetValueOrDefault(token);
    }

    public override HttpResponse Answer(HttpRequest request, string path)
    {
        var opened = Open(request);
        var token = JsonMap.String(opened, "token");
        if (string.IsNullOrEmpty(token)) return Refusal(401, "未授权");
        lock (_byToken)
        {
            if (!_byToken.TryGetValue(token, out var kept)) _byToken[token] = kept = Fields.ToDictionary(f => f, _ => (object?)"");
            if (path.EndsWith("/update", StringComparison.Ordinal))
            {
                if (UpdateRefusal is { } refusal) return Refusal(refusal.Status, refusal.Detail);
                foreach (var field in Fields) kept[field] = JsonMap.String(opened, field) ?? "";
            }
            return Sealed(200, kept);
        }
    }
}
