// Stand-in for the speaker-audio device (WASAPI loopback cannot run here): plays a WAV file given
// to it as PcmFrames of 20 ms in the file's own format, then raises stream-stopped, as a device
// whose stream ends does. While paused it plays nothing.
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class StubAudioDevice : ISystemAudioCapture
{
    private bool _started;
    private bool _paused;

    public event Action<PcmFrame>? OnFrame;

    public event Action<string?>? OnStreamStopped;

    public string? Start(bool loopback)
    {
        _started = true;
        _paused = false;
        return null;
    }

    public void Stop() => _started = false;

    public void PauseKeepingDevice() => _paused = true;

    public void Resume() => _paused = false;

    /// <param name="endStream">False keeps the stream open after the file, as a meeting that goes on.</param>
    public void Play(byte[] wav, bool endStream = true)
    {
        if (!_started || _paused) return;
        var (format, data) = SpeechStandIn.ReadWav(wav);
        var chunk = format.SampleRate / 50 * format.BytesPerFrame;
        for (var at = 0; at < data.Length; at += chunk)
            OnFrame?.Invoke(new PcmFrame(data.AsMemory(at, Math.Min(chunk, data.Length - at)), format));
        if (!endStream) return;
        _started = false;
        OnStreamStopped?.Invoke("end of file");
    }
}
