// Stand-in for the local whisper-server (http://127.0.0.1:<port>): "/" answers the health probe,
// "/inference" answers text the speech stand-in computes from the posted WAV. It is reachable
// only while its process runs (Online).
using System.Text;
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class WhisperServer : StubServer
{
    public WhisperServer() : base("http://127.0.0.1:")
    {
        Online = false;
    }

    public override HttpResponse Answer(HttpRequest request, string path)
    {
        if (path != "/inference") return Reply(200, "whisper-server");
        var body = request.Body.ToArray();
        var riff = body.AsSpan().IndexOf("RIFF"u8);
        if (riff < 0) return Reply(400, "no audio");
        var (format, data) = SpeechStandIn.ReadWav(body[riff..]);
        return Reply(200, " " + SpeechStandIn.Describe(SpeechStandIn.FromPcm16(data), format.SampleRate) + "\n");
    }
}
