// Stand-in for the licence server (https://license-api.example, activate and heartbeat). It
// always refuses, in the server's own reply form: a sealed payload whose detail is the server's
// message, with the status of that refusal. No request is ever granted.
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class LicenseServer : SealedServer
{
    public LicenseServer() : base("https://license-api.example")
    {
    }

    /// <summary>How a heartbeat is refused; by default the session token is unknown.</summary>
    public (int Status, string Detail) HeartbeatRefusal { get; set; } = (401, "令牌无效");

    public override HttpResponse Answer(HttpRequest request, string path)
    {
        if (Open(request) is null) return Refusal(400, "请求解密失败");
        return path switch
        {
            "/api/v1/license/activate" => Refusal(404, "卡密不存在"),
            "/api/v1/license/heartbeat" => Refusal(HeartbeatRefusal.Status, HeartbeatRefusal.Detail),
            _ => Refusal(404, "Not Found"),
        };
    }
}
