/*
 * Drives one local whisper-server child process through Idle, Downloading, Starting, Ready and
 * Failed, and sends audio to it over HTTP. When the model file has the expected size,
 * EnsureStarted starts the server directly. Otherwise it downloads the model from each source in
 * turn, checks size and SHA-256, moves the file into place and then starts. Background work hands
 * results back through Post, and a download generation counter lets Stop and Dispose make earlier
 * callbacks stale. After a spawn, health probes repeat until the server answers or the deadline
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using DradaVo.Core.Contracts;

namespace DradaVo.Core.Asr
{
    /// 本地 whisper-server 的生命周期：按需下载并校验模型，起子进程并探活到 `Ready`；
    /// 进程意外退出后延迟重启，启动后很快就退出的次数达到上限则熔断为 `Failed`。
    /// 下载进度、下载结果、进程退出与探活结果都经 `IScheduler` 投递；`Dispose` 之后
    /// 投递的回调与 `TranscribeAsync` 都是空操作。
    public sealed class WhisperEngine : ILocalTranscriber, IDisposable
    {
        private readonly IAsrHardwareGate _hardware;
        private readonly IAsrFileStore _store;
        private readonly IModelDownloader _downloader;
        private readonly IChildProcessHost _host;
        private readonly IHttpTransport _http;
        private readonly IClock _clock;
        private readonly IScheduler _scheduler;
        private readonly ILogSink _log;
        private readonly Func<int> _pickPort;

        /// <summary>
        /// Every change goes through SetState so that OnStateChanged fires.
        /// </summary>
        private WhisperState _state = new WhisperState.Idle();
        /// <summary>
        /// This is the current child; exit callbacks and health probes compare against it by
        /// reference so that a replaced process is ignored.
        /// </summary>
        private IChildProcess _process;
        /// <summary>
        /// Picked anew in each StartServer; TranscribeAsync and the health probe read it to build
        /// their URLs.
        /// </summary>
        private int _port;
        /// <summary>
        /// Set at each spawn; an exit within RapidDeathWindow of it counts as a rapid death.
        /// </summary>
        private DateTimeOffset _lastSpawnAt = DateTimeOffset.MinValue;
        private int _rapidDeaths;

        // 下载代号：每轮下载递增，旧回调一律丢弃
        private int _downloadGen;
        private System.Threading.CancellationTokenSource _downloadCts;
        /// <summary>
        /// The exact delegate added to the current process's OnExited, kept so that the same
        /// instance can be removed.
        /// </summary>
        private Action<int> _processExited;
        private bool _disposed;
        /// <summary>
        /// Handle from IScheduler.After for a delayed restart; Stop, Dispose or a newer exit
        /// disposes it before it fires.
        /// </summary>
        private IDisposable _pendingRestart;

        internal bool 已处置 => _disposed;

        public WhisperEngine(
            IAsrHardwareGate hardware,
            IAsrFileStore store,
            IModelDownloader downloader,
            IChildProcessHost host,
            IHttpTransport http,
            IClock clock,
            IScheduler scheduler,
            ILogSink log,
            Func<int> pickPort)
        {
            _hardware = hardware;
            _store = store;
            _downloader = downloader;
            _host = host;
            _http = http;
            _clock = clock;
            _scheduler = scheduler;
            _log = log;
            _pickPort = pickPort;
        }

        public WhisperState State => _state;
        public event Action<WhisperState> OnStateChanged;

        /// 仅 Ready 时可用于识别。
        public bool IsReady => _state is WhisperState.Ready;

        public bool IsSupportedHardware => _hardware.IsSupported;

        /// 幂等：已在 Ready / Starting / Downloading 时不重复触发
        public void EnsureStarted()
        {
            if (_disposed) { return; }

            // The hardware and binary checks run before the state check, so they can turn even a
            // Ready engine into Failed; Idle and Failed both fall through to a new attempt.
            if (!_hardware.IsSupported)
            {
                SetState(new WhisperState.Failed(_hardware.UnsupportedReason));
                return;
            }

            if (_store.ServerBinaryPath == null)
            {
                SetState(new WhisperState.Failed("缺少 whisper-server"));
                return;
            }

            if (_state is WhisperState.Ready || _state is WhisperState.Starting || _state is WhisperState.Downloading)
            {
                return;
            }

            // Only the file size is compared here; the SHA-256 is checked only on a freshly
            // downloaded file.
            if (ModelDownloaded) { StartServer(); }
            else { DownloadModel(sourceIndex: 0); }
        }

        /// 与 `Dispose` 的区别：停止之后还允许 `EnsureStarted` 重新起。
        public void Stop()
        {
            _downloadGen++; // 让在飞的下载回调作废
            // Cancelling signals the download token, and the bumped generation drops whatever
            // result still arrives.
            _downloadCts?.Cancel();
            _downloadCts = null;

            var p = _process;
            _process = null;
            解绑退出回调(p);
            p?.Terminate();

            _pendingRestart?.Dispose();
            _pendingRestart = null;

            SetState(new WhisperState.Idle());
        }

        /// 只在 Ready 时发请求；网络错误、非 2xx、非法 UTF-8 一律返回 null。
        public async Task<string> TranscribeAsync(ReadOnlyMemory<float> samples)
        {
            if (_disposed || !IsReady || samples.Length == 0) { return null; }

            byte[] wav = WavWriter.FromFloat32(samples.Span);
            // A random GUID boundary keeps the delimiter from turning up by chance inside the WAV
            // bytes.
            string boundary = "gi-" + Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);
            var request = new HttpRequest(
                "POST",
                $"http://{WhisperConstants.ServerHost}:{_port}/inference",
                new Dictionary<string, string>
                {
                    ["Content-Type"] = "multipart/form-data; boundary=" + boundary,
                },
                BuildInferenceBody(boundary, wav),
                WhisperConstants.InferenceTimeout);

            HttpResponse response;
            // Only NetworkException becomes null; any other exception from the transport reaches
            // the caller. The continuation may run off the scheduler, and no engine field is read
            // after this await.
            try { response = await _http.SendAsync(request).ConfigureAwait(false); }
            catch (NetworkException) { return null; }

            if (response.Status < 200 || response.Status >= 300) { return null; }

            string text;
            // The strict decoder (no BOM, throw on invalid bytes) turns malformed UTF-8 into an
            // exception instead of replacement characters.
            try { text = new System.Text.UTF8Encoding(false, true).GetString(response.Body.Span); }
            catch (System.Text.DecoderFallbackException) { return null; }

            return HallucinationFilter.Clean(text);
        }

        private bool ModelDownloaded => _store.TryGetFileSize(_store.ModelPath) == WhisperConstants.ModelBytes;

        private void DownloadModel(int sourceIndex)
        {
            // Reaching this index means every source has failed, so the engine ends in Failed.
            if (sourceIndex >= WhisperConstants.ModelUrls.Length)
            {
                SetState(new WhisperState.Failed("模型下载失败"));
                return;
            }

            SetState(new WhisperState.Downloading(0));
            _store.EnsureModelDirectory();

            // Bumping the generation makes callbacks from any earlier attempt stale; this
            // attempt's callbacks carry gen and are ignored once it changes.
            int gen = ++_downloadGen;
            var cts = new System.Threading.CancellationTokenSource();
            _downloadCts = cts;

            // Fire and forget: DownloadOneAsync reports back only through Post, never through the
            // returned task.
            _ = DownloadOneAsync(sourceIndex, gen, cts.Token);
        }

        private async Task DownloadOneAsync(int sourceIndex, int gen, CancellationToken ct)
        {
            string url = WhisperConstants.ModelUrls[sourceIndex];
            string tmp = null;
            try
            {
                tmp = await _downloader.DownloadToTempFileAsync(
                    url,
                    onProgress: p =>
                    {
                        // Progress may arrive on any thread, so each update is posted. It applies
                        // only to the current generation and only while the state is still
                        // Downloading.
                        Post(() =>
                        {
                            if (gen != _downloadGen) { return; }
                            if (_state is WhisperState.Downloading) { SetState(new WhisperState.Downloading(p)); }
                        });
                    },
                    ct).ConfigureAwait(false);
            }
            // 取消与任何异常都按「这一轮下载失败」处理，别让状态停在 Downloading。
            catch (Exception)
            {
                tmp = null;
            }

            // Posted outside the try so that success, failure and cancellation all reach
            // OnDownloadFinished; tmp is null after any exception.
            Post(() => OnDownloadFinished(sourceIndex, gen, tmp));
        }

        private void OnDownloadFinished(int sourceIndex, int gen, string tmp)
        {
            if (gen != _downloadGen)
            {
                // 已经停了；别贴出去再覆盖用户当前的状态
                if (tmp != null) { _store.TryDelete(tmp); }
                return;
            }

            // Example: with two sources, a null result from source 0 tries source 1, and a null
            // from source 1 reaches index 2 and fails.
            if (tmp == null)
            {
                _log.Write($"{WhisperConstants.LogTag} 下载失败(源{sourceIndex})");
                DownloadModel(sourceIndex + 1);
                return;
            }

            // A missing file reads as size 0 and fails the size check like a truncated one.
            long size = _store.TryGetFileSize(tmp) ?? 0;
            if (size != WhisperConstants.ModelBytes)
            {
                FailValidation(sourceIndex, gen, tmp, size);
                return;
            }

            // 计算 SHA-256 较慢——放后台，别卡主线程
            _ = VerifyThenInstallAsync(sourceIndex, gen, tmp, size);
        }

        private async Task VerifyThenInstallAsync(int sourceIndex, int gen, string tmp, long size)
        {
            string sha;
            try { sha = await _store.Sha256Async(tmp, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { sha = null; } // 异常 → 文件异常或校验出错，一并归校验失败

            Post(() =>
            {
                if (gen != _downloadGen) { _store.TryDelete(tmp); return; }

                // A null hash, whether from the store or from the caught exception, never equals
                // the expected value and falls into FailValidation; the hex comparison ignores
                // case.
                if (!string.Equals(sha, WhisperConstants.ModelSha256, StringComparison.OrdinalIgnoreCase))
                {
                    FailValidation(sourceIndex, gen, tmp, size);
                    return;
                }

                // The old model is deleted first so the move has a free target. A non-null TryMove
                // result is an error and ends here without trying another source.
                _store.TryDelete(_store.ModelPath);
                string err = _store.TryMove(tmp, _store.ModelPath);
                if (err != null) { SetState(new WhisperState.Failed("模型保存失败")); return; }
                StartServer();
            });
        }

        private void FailValidation(int sourceIndex, int gen, string tmp, long size)
        {
            // The temp file is deleted in both branches; only the current generation goes on to
            // the next source.
            if (gen != _downloadGen) { _store.TryDelete(tmp); return; }
            _log.Write($"{WhisperConstants.LogTag} 模型校验失败 size={size}");
            _store.TryDelete(tmp);
            DownloadModel(sourceIndex + 1);
        }

        private void StartServer()
        {
            // Read again rather than trusting EnsureStarted's check, since a whole download may
            // have run in between.
            string serverBinary = _store.ServerBinaryPath;
            if (serverBinary == null)
            {
                SetState(new WhisperState.Failed("缺少 whisper-server"));
                return;
            }

            SetState(new WhisperState.Starting());

            // 开新进程前先把上一个停掉。
            var old = _process;
            解绑退出回调(old);
            old?.Terminate();

            // 杀掉命令行里带同一份模型文件名的残留进程
            _host.KillOrphansMatching(WhisperConstants.ModelFileName);

            _port = _pickPort();

            // Launch arguments: model path, loopback host with the chosen port, fixed language,
            // "-nt", and the thread count.
            var args = new List<string>
            {
                "-m", _store.ModelPath,
                "--host", WhisperConstants.ServerHost,
                "--port", _port.ToString(CultureInfo.InvariantCulture),
                "-l", WhisperConstants.ServerLanguage,
                "-nt",
                "-t", WhisperConstants.ServerThreads,
            };

            IChildProcess proc = _host.Start(serverBinary, args, out string error);
            if (proc == null)
            {
                SetState(new WhisperState.Failed("无法启动识别服务: " + error));
                return;
            }

            _process = proc;
            // HandleProcessExit measures the rapid-exit window from this timestamp.
            _lastSpawnAt = _clock.UtcNow;

            // The lambda captures proc, so an exit from a process that has since been replaced is
            // recognised and ignored.
            _processExited = code => Post(() => HandleProcessExit(proc, code));
            proc.OnExited += _processExited;

            // The deadline is fixed once here, and every retry in the probe chain carries the same
            // value.
            WaitUntilHealthy(deadline: _clock.UtcNow + WhisperConstants.StartupDeadline);
        }

        private void HandleProcessExit(IChildProcess proc, int exitCode)
        {
            if (_disposed) { return; }
            if (!ReferenceEquals(_process, proc)) { return; } // 已被替换掉的旧实例
            _process = null;

            // 只有 Ready / Starting 时的退出才算意外退出，需要重启或熔断。
            if (!IsReady && !(_state is WhisperState.Starting)) { return; }

            // Example: exits 1 s, 3 s and 4 s after their spawns give counts 1, 2 and 3, and the
            // third fails the engine. An exit 10 s after its spawn resets the count to 0.
            if (_clock.UtcNow - _lastSpawnAt < WhisperConstants.RapidDeathWindow) { _rapidDeaths++; }
            else { _rapidDeaths = 0; }

            // 启动后 5 s 内退出算快速退出，连续达到上限即熔断为 Failed，不再重启。
            if (_rapidDeaths >= WhisperConstants.RapidDeathLimit)
            {
                _log.Write($"{WhisperConstants.LogTag} server 连续 {_rapidDeaths} 次快速退出(code={exitCode})，熔断");
                SetState(new WhisperState.Failed("识别服务无法在本机运行"));
                return;
            }

            _log.Write($"{WhisperConstants.LogTag} server 退出(code={exitCode})，{WhisperConstants.RestartDelay.TotalSeconds:0} 秒后重启");
            // Going to Idle first lets the delayed EnsureStarted get past its
            // Ready/Starting/Downloading guard.
            SetState(new WhisperState.Idle());
            // A newer exit replaces any restart still waiting, so at most one restart is pending.
            _pendingRestart?.Dispose();
            _pendingRestart = _scheduler.After(WhisperConstants.RestartDelay, () =>
            {
                _pendingRestart = null;
                EnsureStarted();
            });
        }

        private void WaitUntilHealthy(DateTimeOffset deadline)
        {
            // No process means the server exited or was stopped, so the probe chain ends.
            if (_process == null) { return; }
            _ = ProbeOnceAsync(deadline);
        }

        private async Task ProbeOnceAsync(DateTimeOffset deadline)
        {
            bool answered;
            // Captured before awaiting, so the retry below can tell whether this is still the
            // current process.
            var probed = _process;
            string url = $"http://{WhisperConstants.ServerHost}:{_port}/";
            try
            {
                await _http.SendAsync(
                    new HttpRequest("GET", url, new Dictionary<string, string>(),
                        ReadOnlyMemory<byte>.Empty, WhisperConstants.HealthProbeTimeout)).ConfigureAwait(false);
                // Any HTTP response, whatever its status, counts as alive; only NetworkException
                // means no answer.
                answered = true;
            }
            catch (NetworkException) { answered = false; }

            Post(() =>
            {
                // Results that land after Stop, a failure or an earlier Ready are dropped.
                if (!(_state is WhisperState.Starting)) { return; }

                if (answered)
                {
                    SetState(new WhisperState.Ready());
                    _log.Write($"{WhisperConstants.LogTag} ready on :{_port}");
                    return;
                }

                if (_clock.UtcNow < deadline)
                {
                    // This timer is not stored: the state check above ends the chain, and so does a
                    // process started since, which probes on its own chain with its own deadline.
                    _scheduler.After(WhisperConstants.HealthProbeInterval, () => { if (ReferenceEquals(_process, probed)) WaitUntilHealthy(deadline); });
                    return;
                }

                _process?.Terminate(); // 别把一个起不来的进程留着
                SetState(new WhisperState.Failed("识别服务启动超时"));
            });
        }

        // ---------- 工具 ----------

        private void Post(Action action)
        {
            // Every background result re-enters through here. Checking _disposed when the action
            // runs, not when it is posted, drops work queued before Dispose.
            _scheduler.After(TimeSpan.Zero, () =>
            {
                if (!_disposed) { action(); }
            });
        }

        // 先摘掉退出回调再终止，免得主动终止被当成意外退出。
        // `_processExited` 可能为 null（还没成功起过进程，或已经解绑过）。
        private void 解绑退出回调(IChildProcess proc)
        {
            if (proc != null && _processExited != null) { proc.OnExited -= _processExited; }
            _processExited = null;
        }

        public void Dispose()
        {
            if (_disposed) { return; }
            // Set first so that callbacks already queued through Post become no-ops.
            _disposed = true;

            var p = _process;
            _process = null;
            解绑退出回调(p);
            p?.Terminate();

            _pendingRestart?.Dispose();
            _pendingRestart = null;

            // Unlike Stop, this also disposes the token source and leaves the state and
            // OnStateChanged untouched.
            _downloadGen++;
            try { _downloadCts?.Cancel(); }
            catch (ObjectDisposedException) { }   // cancel 可能抛已释放，处置不跟着报错
            _downloadCts?.Dispose();
            _downloadCts = null;
        }

        private void SetState(WhisperState next)
        {
            // An equal state raises no event, so repeated calls with an equal value stay silent.
            if (_state.Equals(next)) { return; }
            _state = next;
            OnStateChanged?.Invoke(next);
        }

        /// 推理请求体（multipart/form-data）：
        /// - 两个纯文本字段：`temperature`（0）、`response_format`（text）；
        ///   `language` 不发（服务端启动时已用 `-l en` 钉死）；
        /// - 文件字段 `file`：filename=`a.wav`、Content-Type=`audio/wav`；
        /// - boundary 由调用方给出，请求的 Content-Type 带上它。
        private static ReadOnlyMemory<byte> BuildInferenceBody(string boundary, byte[] wav)
        {
            var parts = new List<byte>();
            // Boundary and headers are ASCII, so UTF-8 encoding writes them byte for byte.
            void Ascii(string s) => parts.AddRange(System.Text.Encoding.UTF8.GetBytes(s));
            void Field(string name, string value) =>
                Ascii($"--{boundary}\r\nContent-Disposition: form-data; name=\"{name}\"\r\n\r\n{value}\r\n");

            Field("temperature", "0");
            Field("response_format", "text");
            Ascii($"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"a.wav\"\r\n" +
                  $"Content-Type: audio/wav\r\n\r\n");
            // The WAV bytes go in unencoded, between the file part's headers and the closing
            // "--boundary--" delimiter.
            parts.AddRange(wav);
            Ascii($"\r\n--{boundary}--\r\n");
            return parts.ToArray();
        }
    }
}
