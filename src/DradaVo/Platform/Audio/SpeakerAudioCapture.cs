using System;
using DradaVo.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace DradaVo.Platform.Audio
{
    /// <summary>
    /// ISystemAudioCapture：WASAPI 采集。loopback=true 录默认播放设备正在放的声音（会议扬声器，不是麦克风）。
    /// 帧与断流都在 WASAPI 采集线程上到达，经投递器送出。暂停时设备保持打开，只是不再送帧。
    /// </summary>
    public sealed class SpeakerAudioCapture : ISystemAudioCapture, IDisposable
    {
        private readonly Action<Action> _post;
        private WasapiCapture? _capture;
        private PcmFormat? _format;
        private volatile bool _paused;

        public SpeakerAudioCapture(Action<Action> post)
        {
            _post = post;
        }

        public event Action<PcmFrame>? OnFrame;

        public event Action<string?>? OnStreamStopped;

        public string? Start(bool loopback)
        {
            if (_capture != null) return null;
            WasapiCapture? capture = null;
            try
            {
                capture = loopback ? new WasapiLoopbackCapture() : new WasapiCapture();
                var wf = capture.WaveFormat;
                if (wf.BitsPerSample is not (16 or 32))
                {
                    capture.Dispose();
                    return $"不支持的采样格式：{wf.BitsPerSample} 位";
                }

                _format = new PcmFormat(wf.SampleRate, wf.Channels, wf.BitsPerSample == 32 ? PcmSampleType.Float32 : PcmSampleType.Int16);
                capture.DataAvailable += OnData;
                capture.RecordingStopped += OnStopped;
                _paused = false;
                capture.StartRecording();
                _capture = capture;
                return null;
            }
            catch (Exception ex)
            {
                capture?.Dispose();
                return ex.Message;
            }
        }

        public void Stop()
        {
            var capture = _capture;
            // Cleared first, so the stop this causes is not reported as a broken stream.
            _capture = null;
            if (capture == null) return;
            capture.StopRecording();
            capture.Dispose();
        }

        public void PauseKeepingDevice() => _paused = true;

        public void Resume() => _paused = false;

        private void OnData(object? sender, WaveInEventArgs e)
        {
            if (_paused || !ReferenceEquals(sender, _capture) || e.BytesRecorded == 0) return;
            var frame = new PcmFrame(e.Buffer.AsSpan(0, e.BytesRecorded).ToArray(), _format!);
            _post(() => OnFrame?.Invoke(frame));
        }

        private void OnStopped(object? sender, StoppedEventArgs e)
        {
            if (!ReferenceEquals(sender, _capture)) return;
            _capture = null;
            (sender as IDisposable)?.Dispose();
            var reason = e.Exception?.Message ?? "设备停止了采集";
            _post(() => OnStreamStopped?.Invoke(reason));
        }

        public void Dispose() => Stop();
    }

    public static class AudioServiceCollectionExtensions
    {
        /// <param name="post">帧与断流事件的投递器（它们发生在 WASAPI 采集线程上）。</param>
        public static IServiceCollection AddAudio(this IServiceCollection services, Action<Action> post)
        {
            services.AddSingleton<ISystemAudioCapture>(new SpeakerAudioCapture(post));
            return services;
        }
    }
}
