/*
 * Builds a complete in-memory WAV file: a fixed 44-byte RIFF header for 16 kHz mono 16-bit PCM,
 * then each sample clamped and scaled to a little-endian Int16. Rate, channel and bit fields come
 * from WhisperConstants, while byte rate and block align are written for two bytes per frame.
 */
using System;
using System.Buffers.Binary;

namespace DradaVo.Core.Asr
{
    /// 16 kHz / 单声道 / 16 位 PCM 的 44 字节头 WAV。
    internal static class WavWriter
    {
        public static byte[] FromFloat32(System.ReadOnlySpan<float> samples)
        {
            int pcmBytes = samples.Length * 2;
            var wav = new byte[44 + pcmBytes];
            var span = wav.AsSpan();

            WriteAscii(span[..4], "RIFF");
            // The RIFF size counts everything after these 8 bytes. One second is 16000 samples and
            // 32000 data bytes, which makes a 32044-byte file and writes 36 + 32000 = 32036 here.
            BinaryPrimitives.WriteUInt32LittleEndian(span[4..8], (uint)(36 + pcmBytes));
            WriteAscii(span[8..12], "WAVE");
            WriteAscii(span[12..16], "fmt ");
            BinaryPrimitives.WriteUInt32LittleEndian(span[16..20], 16);
            BinaryPrimitives.WriteUInt16LittleEndian(span[20..22], 1);                                    // PCM
            BinaryPrimitives.WriteUInt16LittleEndian(span[22..24], (ushort)WhisperConstants.WhisperChannels); // 单声道
            BinaryPrimitives.WriteUInt32LittleEndian(span[24..28], (uint)WhisperConstants.WhisperSampleRate);
            BinaryPrimitives.WriteUInt32LittleEndian(span[28..32], (uint)(WhisperConstants.WhisperSampleRate * 2)); // 字节/秒
            BinaryPrimitives.WriteUInt16LittleEndian(span[32..34], 2);                                    // 块对齐
            BinaryPrimitives.WriteUInt16LittleEndian(span[34..36], (ushort)WhisperConstants.WhisperBitsPerSample);
            WriteAscii(span[36..40], "data");
            BinaryPrimitives.WriteUInt32LittleEndian(span[40..44], (uint)pcmBytes);

            for (var i = 0; i < samples.Length; i++)
            {
                // 超界值与 ±Inf 先夹到 [-1, 1] 再转，NaN 落到 1。
                BinaryPrimitives.WriteInt16LittleEndian(span.Slice(44 + i * 2, 2), ToPcm16(samples[i]));
            }
            return wav;
        }

        private static short ToPcm16(float s)
        {
            float clamped = s < 1f ? (s >= -1f ? s : -1f) : 1f;
            // Scaling by 32767 maps ±1 to ±32767, and the cast truncates toward zero, so 0.5
            // becomes 16383.
            return (short)(clamped * 32767);
        }

        private static void WriteAscii(System.Span<byte> dst, string ascii)
        {
            for (int i = 0; i < ascii.Length; i++) { dst[i] = (byte)ascii[i]; }
        }
    }
}
