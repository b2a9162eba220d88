// Stand-in for the upstream realtime transcription WebSocket, reached through IWebSocketFactory.
// A link whose bearer secret the session stand-in issued gets session.created (others get a fatal
// invalid_api_key error). It keeps the audio appended in each turn; input_audio_buffer.commit
// answers committed, deltas and completed for a new item whose transcript the speech stand-in
// computes from that audio, with usage.seconds; input_audio_buffer.clear answers cleared.
using System.Text.Json;
using System.Threading.Channels;
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class RealtimeSockets : IWebSocketFactory
{
    private readonly RealtimeSessionServer _sessions;
    private int _items;

    public RealtimeSockets(RealtimeSessionServer sessions) => _sessions = sessions;

    public List<Link> Links { get; } = [];

    public IWebSocketLink Open(Uri url, IReadOnlyDictionary<string, string> headers)
    {
        var secret = headers.TryGetValue("Authorization", out var auth) && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..] : "";
        var link = new Link(this, url);
        link.Push(_sessions.Knows(secret)
            ? new { type = "session.created" }
            : new { type = "error", error = new { code = "invalid_api_key", message = "Invalid API key" } });
        lock (Links) Links.Add(link);
        return link;
    }

    /// <summary>The server reports an error on every open link.</summary>
    public void SendError(string code, string message)
    {
        lock (Links) foreach (var link in Links) link.Push(new { type = "error", error = new { code, message } });
    }

    public sealed class Link : IWebSocketLink
    {
        private readonly RealtimeSockets _owner;
        private readonly Channel<WsMessage> _out = Channel.CreateUnbounded<WsMessage>();
        private readonly List<byte> _turnAudio = [];

        public Link(RealtimeSockets owner, Uri url)
        {
            _owner = owner;
            Url = url;
        }

        public Uri Url { get; }

        /// <summary>The type of every client event received, in order.</summary>
        public List<string> Received { get; } = [];

        public void Push(object evt) => _out.Writer.TryWrite(new WsMessage.Text(JsonSerializer.Serialize(evt)));

        public Task SendAsync(string text, CancellationToken ct = default)
        {
            var evt = JsonMap.Parse(text);
            var type = JsonMap.String(evt, "type") ?? "";
            lock (Received) Received.Add(type);
            switch (type)
            {
                case "input_audio_buffer.append":
                    _turnAudio.AddRange(Convert.FromBase64String(JsonMap.String(evt, "audio") ?? ""));
                    break;
                case "input_audio_buffer.clear":
                    _turnAudio.Clear();
                    Push(new { type = "input_audio_buffer.cleared" });
                    break;
                case "input_audio_buffer.commit":
                    Commit();
                    break;
            }
            return Task.CompletedTask;
        }

        private void Commit()
        {
            var item = "item_" + Interlocked.Increment(ref _owner._items);
            var samples = SpeechStandIn.FromPcm16(_turnAudio.ToArray());
            _turnAudio.Clear();
            var transcript = SpeechStandIn.Describe(samples, 24000);
            Push(new { type = "input_audio_buffer.committed", item_id = item });
            foreach (var word in transcript.Split(' ')) Push(new { type = "conversation.item.input_audio_transcription.delta", item_id = item, delta = word + " " });
            Push(new { type = "conversation.item.input_audio_transcription.completed", item_id = item, transcript, usage = new { seconds = samples.Length / 24000.0 } });
        }

        public async Task<WsMessage> ReceiveAsync(CancellationToken ct = default)
        {
            try { return await _out.Reader.ReadAsync(ct); }
            catch (ChannelClosedException) { throw new NetworkException(NetworkErrorKind.其他, "对端关闭：1000"); }
        }

        public void Close(int code) => _out.Writer.TryComplete();

        public ValueTask DisposeAsync()
        {
            _out.Writer.TryComplete();
            return ValueTask.CompletedTask;
        }
    }
}
