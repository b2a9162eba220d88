// The "speech model" of the transcription stand-ins: it cannot understand audio, so it describes
// the audio it got in words — how long it lasted and how loud it was — which is enough for a run
// to see that its audio came through, and differs when the audio differs.
using System.Buffers.Binary;
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public static class SpeechStandIn
{
    public static string Describe(ReadOnlySpan<float> samples, int sampleRate)
    {
        var ms = (int)Math.Round(samples.Length * 1000.0 / sampleRate);
        var percent = (int)Math.Round(PcmConverter.Level(samples.ToArray()) * 100);
        return $"heard {ms} milliseconds of sound at {percent} percent loudness";
    }

    public static float[] FromPcm16(ReadOnlySpan<byte> pcm)
    {
        var samples = new float[pcm.Length / 2];
        for (var i = 0; i < samples.Length; i++) samples[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm[(i * 2)..]) / 32768f;
        return samples;
    }

    /// <summary>Reads a PCM (16-bit) or IEEE-float (32-bit) WAV file: its format and its data bytes.</summary>
    public static (PcmFormat Format, byte[] Data) ReadWav(byte[] wav)
    {
        PcmFormat? format = null;
        for (var at = 12; at + 8 <= wav.Length;)
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, at, 4);
            var size = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(at + 4));
            var body = wav.AsSpan(at + 8, Math.Min(size, wav.Length - at - 8));
            if (id == "fmt ")
            {
                var type = BinaryPrimitives.ReadUInt16LittleEndian(body) == 3 ? PcmSampleType.Float32 : PcmSampleType.Int16;
                format = new PcmFormat(BinaryPrimitives.ReadInt32LittleEndian(body[4..]), BinaryPrimitives.ReadUInt16LittleEndian(body[2..]), type);
            }
            else if (id == "data" && format is not null)
            {
                return (format, body.ToArray());
            }
            at += 8 + size + (size & 1);
        }
        throw new InvalidDataException("not a PCM WAV file");
    }
}
