/*
 * Wires the local transcriber into dependency injection. Each of the four ASR dependencies is
 * added only when the host has not registered one. The fallback refuses the work: the gate says
 * unsupported, the store has no server binary, the downloader returns no file and the process host
 * cannot start anything. The transcriber is built lazily by a factory from these plus the shared
 * HTTP, clock and scheduler services, and it gets a port picker that is called on each server
 * start.
 */
using System;
using System.Threading;
using DradaVo.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DradaVo.Core.Asr
{
    // 本地识别的注册。
    //
    // 真实现（文件仓、下载器、子进程宿主、硬件门槛）由宿主先注册；
    // 本文件里的 `TryAddSingleton` 只在它们没注册过时才落缺省实现，
    // 缺省实现的含义就是「本地识别不可用」。
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddLocalAsr(this IServiceCollection services)
        {
            if (services == null) { throw new ArgumentNullException(nameof(services)); }

            // 硬件门槛缺省是「不支持」：本地识别需要在机器上显式打开。
            services.TryAddSingleton<IAsrHardwareGate, 默认关闭的硬件门槛>();
            services.TryAddSingleton<IAsrFileStore, 不可用的文件仓>();
            services.TryAddSingleton<IModelDownloader, 不可用的下载器>();
            services.TryAddSingleton<IChildProcessHost, 不可用的子进程宿主>();
            // This is TryAdd as well, so a transcriber registered earlier wins and this factory
            // never runs. GetRequiredService throws when IHttpTransport, IClock or IScheduler is
            // missing, while the log sink is optional.
            services.TryAddSingleton<ILocalTranscriber>(sp =>
            {
                var hardware = sp.GetRequiredService<IAsrHardwareGate>();
                var store = sp.GetRequiredService<IAsrFileStore>();
                var log = sp.GetService<ILogSink>() ?? 不打日志.实例;
                // Only a supported gate paired with the fallback store is flagged. In that case
                // the engine passes the hardware check and then fails on the store's null
                // ServerBinaryPath, so the log points at the registration instead.
                if (hardware.IsSupported && store is 不可用的文件仓)
                {
                    log.Write("[Whisper] 硬件门槛说「支持」，但 IAsrFileStore 仍是缺省的「不可用」实现 —— 多半是打开本地识别时忘了注册真实现。接下来会报「缺少 whisper-server」，**那不是真因**。");
                }
                return new WhisperEngine(
                    hardware,
                    store,
                    sp.GetRequiredService<IModelDownloader>(),
                    sp.GetRequiredService<IChildProcessHost>(),
                    sp.GetRequiredService<IHttpTransport>(),
                    sp.GetRequiredService<IClock>(),
                    sp.GetRequiredService<IScheduler>(),
                    log,
                    随机端口);
            });
            return services;
        }

        /// <summary>
        /// This is passed as a delegate, so each server start draws a fresh port in 42000–48999;
        /// Random.Shared may be used concurrently.
        /// </summary>
        private static int 随机端口()
        {
            return System.Random.Shared.Next(WhisperConstants.PortRangeStartInclusive, WhisperConstants.PortRangeEndExclusive);
        }

        internal sealed class 默认关闭的硬件门槛 : IAsrHardwareGate
        {
            public bool IsSupported => false;
            public string UnsupportedReason => "本机未启用本地识别（默认关闭，走云端）";
        }

        /// <summary>
        /// Its null ServerBinaryPath makes the engine fail with "missing whisper-server" before any
        /// download. TryMove returns an error string, which the engine treats as failure.
        /// </summary>
        internal sealed class 不可用的文件仓 : IAsrFileStore
        {
            public string ServerBinaryPath => null;
            public string ModelPath => string.Empty;
            public void EnsureModelDirectory() { }
            public long? TryGetFileSize(string path) => null;
            public void TryDelete(string path) { }
            public string TryMove(string from, string to) => "本地识别未启用";
            public System.Threading.Tasks.Task<string> Sha256Async(string path, CancellationToken ct)
                => System.Threading.Tasks.Task.FromResult<string>(null);
        }

        internal sealed class 不可用的下载器 : IModelDownloader
        {
            public System.Threading.Tasks.Task<string> DownloadToTempFileAsync(
                string url, Action<double> onProgress, CancellationToken ct)
                => System.Threading.Tasks.Task.FromResult<string>(null);
        }

        internal sealed class 不可用的子进程宿主 : IChildProcessHost
        {
            public void KillOrphansMatching(string commandLineFragment) { }
            public IChildProcess Start(string executablePath, System.Collections.Generic.IReadOnlyList<string> arguments, out string error)
            {
                error = "本地识别未启用";
                return null;
            }
        }

        internal sealed class 不打日志 : ILogSink
        {
            private 不打日志() { }
            public void Write(string line) { }
            public static readonly 不打日志 实例 = new 不打日志();
        }
    }
}
