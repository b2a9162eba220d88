// Stand-in for the release-manifest server: serves the manifest text it is given, with the
// status it is given, at its URL.
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class ManifestServer : StubServer
{
    public ManifestServer(string url, string manifest, int status = 200) : base(url)
    {
        Manifest = manifest;
        Status = status;
    }

    public string Manifest { get; set; }

    public int Status { get; set; }

    public override HttpResponse Answer(HttpRequest request, string path) => Reply(Status, Manifest);
}
