/*
 * Fixed settings for the local Whisper server: the expected model file with its exact byte size
 * and SHA-256, the loopback host and launch arguments, the port range, and the timings for startup
 * probing, inference, restart and the rapid-exit cutoff.
 */
using System;

namespace DradaVo.Core.Asr
{
    internal static class WhisperConstants
    {
        public const string ModelFileName = "ggml-large-v3-turbo-q5_0.bin";
        public const long ModelBytes = 574041195L;
        public const string ModelSha256 = "394221709cd5ad1f40c46e6031ca61bce88931e6e088c188294c6d5a55ffa7e2";
        /// <summary>
        /// Ports are drawn from 42000 up to 48999; the end bound is exclusive.
        /// </summary>
        public const int PortRangeStartInclusive = 42000;
        public const int PortRangeEndExclusive = 49000;
        public const string ServerHost = "127.0.0.1";
        public const string ServerLanguage = "en";
        public const string ServerThreads = "4";
        public const int RapidDeathLimit = 3;
        public const double MinLatinLetterRatio = 0.7;
        /// <summary>
        /// Matches "[" or "(", then up to 30 characters that are neither "]" nor ")", then "]" or
        /// ")".
        /// </summary>
        public const string JunkMarkerPattern = "[\\[(][^\\])]{0,30}[\\])]";
        public const int WhisperSampleRate = 16000;
        public const int WhisperChannels = 1;
        public const int WhisperBitsPerSample = 16;
        public const string LogTag = "[Whisper]";

        /// <summary>
        /// Tried in array order; a failed download or check moves to the next entry, and running
        /// out fails the engine.
        /// </summary>
        public static readonly string[] ModelUrls =
        {
            "https://mirror.example/downloads/models/ggml-large-v3-turbo-q5_0.bin",
            "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo-q5_0.bin",
        };

        public static readonly TimeSpan StartupDeadline = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan HealthProbeTimeout = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan HealthProbeInterval = TimeSpan.FromMilliseconds(500);
        public static readonly TimeSpan InferenceTimeout = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan RapidDeathWindow = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(2);
    }
}
