using System;
using System.Buffers.Binary;
using System.Threading.Tasks;

namespace DradaVo.Core.Contracts;

public enum PcmSampleType
{
    Int16,
    Float32,
}

public sealed record PcmFormat(int SampleRate, int Channels, PcmSampleType SampleType)
{
    public int BytesPerFrame => Channels * (SampleType == PcmSampleType.Int16 ? 2 : 4);
}

/// <summary>Interleaved little-endian samples in the device's own format.</summary>
public sealed record PcmFrame(ReadOnlyMemory<byte> Data, PcmFormat Format);

/// <summary>
/// What the default playback device plays. Frames and stream stops arrive on the capture thread.
/// </summary>
public interface ISystemAudioCapture
{
    event Action<PcmFrame>? OnFrame;

    /// <summary>The stream ended; the text says why.</summary>
    event Action<string?>? OnStreamStopped;

    /// <summary>Null when capture started, else why it could not.</summary>
    string? Start(bool loopback);

    void Stop();

    /// <summary>Stops delivering frames but keeps the device open.</summary>
    void PauseKeepingDevice();

    void Resume();
}

/// <summary>
/// Sample conversions for the listener.
/// </summary>
public static class PcmConverter
{
    /// <summary>Averages the channels of each frame into one float sample in [-1, 1].</summary>
    public static float[] ToMono(ReadOnlySpan<byte> data, PcmFormat format)
    {
        var frames = data.Length / format.BytesPerFrame;
        var mono = new float[frames];
        var width = format.BytesPerFrame / format.Channels;
        for (var f = 0; f < frames; f++)
        {
            var sum = 0f;
            for (var c = 0; c < format.Channels; c++)
            {
                var at = data.Slice((f * format.Channels + c) * width, width);
                sum += format.SampleType == PcmSampleType.Int16
                    ? BinaryPrimitives.ReadInt16LittleEndian(at) / 32768f
                    : BinaryPrimitives.ReadSingleLittleEndian(at);
            }
            mono[f] = sum / format.Channels;
        }
        return mono;
    }

    /// <summary>Root mean square of the samples, capped at 1; 0 for no samples.</summary>
    public static float Level(float[] mono)
    {
        if (mono.Length == 0) return 0;
        double sum = 0;
        foreach (var s in mono) sum += s * (double)s;
        return (float)Math.Min(1, Math.Sqrt(sum / mono.Length));
    }

    /// <summary>Clamps to [-1, 1] and scales to 16-bit little-endian PCM.</summary>
    public static byte[] MonoFloatToInt16Le(float[] mono)
    {
        var bytes = new byte[mono.Length * 2];
        for (var i = 0; i < mono.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), (short)(Math.Clamp(mono[i], -1f, 1f) * 32767));
        return bytes;
    }
}

/// <summary>
/// The local Whisper server's lifecycle. Value equality: states with the same data are equal.
/// </summary>
public abstract record WhisperState
{
    public sealed record Idle : WhisperState;

    public sealed record Downloading(double Progress) : WhisperState;

    public sealed record Starting : WhisperState;

    public sealed record Ready : WhisperState;

    public sealed record Failed(string Reason) : WhisperState;
}

/// <summary>
/// English transcription on this machine.
/// </summary>
public interface ILocalTranscriber
{
    WhisperState State { get; }

    event Action<WhisperState> OnStateChanged;

    bool IsReady { get; }

    bool IsSupportedHardware { get; }

    void EnsureStarted();

    void Stop();

    /// <summary>16 kHz mono samples; null when the text cannot be had.</summary>
    Task<string> TranscribeAsync(ReadOnlyMemory<float> samples);
}
