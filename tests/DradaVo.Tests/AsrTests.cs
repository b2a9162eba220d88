/*
 * Tests the local speech-recognition path. WhisperRig registers the three ports a machine with
 * local recognition needs: a hardware gate that says yes, a file store holding a model file of the
 * expected size, and a process host whose processes only switch the WhisperServer's Online flag.
 * The tests then drive ILocalTranscriber through start-up, transcription and repeated crashes, and
 * check the filter that cleans raw recognition text.
 */
using DradaVo.Core.Asr;
using DradaVo.Core.Contracts;
using DradaVo.Stubs;
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo.Tests;

/// <summary>
/// The local recognition ports of a machine where it is switched on: a model file of the expected
/// size on disk, and a process host whose "whisper-server" is the Whisper stand-in.
/// </summary>
internal static class WhisperRig
{
    /// <summary>
    /// Registered after TestApp's defaults, these three singletons are the ones resolved, which
    /// turns local recognition on for the test.
    /// </summary>
    public static void Ports(IServiceCollection s)
    {
        s.AddSingleton<IAsrHardwareGate>(new SupportedGate());
        s.AddSingleton<IAsrFileStore>(new ModelOnDisk(TempDir.Create()));
        // Resolved from the container so that the host works on the container's WhisperServer;
        // starting a process is what makes that server reachable.
        s.AddSingleton<IChildProcessHost>(sp => new ProcessHost(sp.GetRequiredService<WhisperServer>()));
    }

    internal sealed class SupportedGate : IAsrHardwareGate
    {
        public bool IsSupported => true;

        public string UnsupportedReason => "";
    }

    internal sealed class ModelOnDisk : IAsrFileStore
    {
        public ModelOnDisk(string dir)
        {
            ModelPath = Path.Combine(dir, WhisperConstants.ModelFileName);
            using var model = File.Create(ModelPath);
            // Sizes the empty file to WhisperConstants.ModelBytes without writing content, so
            // TryGetFileSize reports exactly the expected length.
            model.SetLength(WhisperConstants.ModelBytes);
            ServerBinaryPath = Path.Combine(dir, "whisper-server.exe");
        }

        public string ServerBinaryPath { get; }

        public string ModelPath { get; }

        public void EnsureModelDirectory() { }

        public long? TryGetFileSize(string path) => File.Exists(path) ? new FileInfo(path).Length : null;

        public void TryDelete(string path) => File.Delete(path);

        public string TryMove(string from, string to) => "not used";

        public Task<string> Sha256Async(string path, CancellationToken ct) => Task.FromResult<string>(null!);
    }

    internal sealed class ProcessHost(WhisperServer server) : IChildProcessHost
    {
        public List<Process> Started { get; } = [];

        public void KillOrphansMatching(string commandLineFragment) { }

        public IChildProcess Start(string executablePath, IReadOnlyList<string> arguments, out string error)
        {
            // Start here never fails, so no error text is given back.
            error = null!;
            server.Online = true;
            var process = new Process(server);
            Started.Add(process);
            return process;
        }

        internal sealed class Process(WhisperServer server) : IChildProcess
        {
            public event Action<int>? OnExited;

            /// <summary>
            /// Terminate takes the server offline without raising OnExited; only Exit reports an
            /// exit code to listeners.
            /// </summary>
            public void Terminate() => server.Online = false;

            public void Exit(int code)
            {
                server.Online = false;
                OnExited?.Invoke(code);
            }
        }
    }
}

public sealed class AsrTests
{
    [Fact]
    public void With_the_default_ports_local_recognition_fails_with_the_gates_reason()
    {
        using var app = new TestApp();
        var whisper = app.Get<ILocalTranscriber>();

        whisper.EnsureStarted();

        // Without WhisperRig the default gate refuses, so EnsureStarted goes straight to Failed
        // carrying the gate's reason, with nothing scheduled.
        Assert.Equal(new WhisperState.Failed("本机未启用本地识别（默认关闭，走云端）"), whisper.State);
    }

    [Fact]
    public async Task With_the_model_on_disk_the_server_starts_answers_the_probe_and_transcribes()
    {
        using var app = new TestApp(WhisperRig.Ports);
        var whisper = app.Get<ILocalTranscriber>();
        var states = new List<WhisperState>();
        whisper.OnStateChanged += states.Add;

        whisper.EnsureStarted();
        // Runs the work EnsureStarted scheduled; the recorded states show this is where Starting
        // turns into Ready.
        app.Scheduler.RunDue();
        // There are 16000 samples, one second at 16 kHz, which is why the reply reports 1000
        // milliseconds.
        var samples = Enumerable.Range(0, 16000).Select(i => (float)(0.5 * Math.Sin(i / 5.0))).ToArray();
        var text = await whisper.TranscribeAsync(samples);

        Assert.Equal([new WhisperState.Starting(), new WhisperState.Ready()], states);
        Assert.StartsWith("heard 1000 milliseconds of sound at 35 percent loudness", text);
    }

    [Fact]
    public void Three_quick_exits_in_a_row_stop_the_restarts()
    {
        using var app = new TestApp(WhisperRig.Ports);
        var whisper = app.Get<ILocalTranscriber>();
        var host = (WhisperRig.ProcessHost)app.Get<IChildProcessHost>();
        whisper.EnsureStarted();
        app.Scheduler.RunDue();

        for (var exits = 1; exits <= 3; exits++)
        {
            Assert.IsType<WhisperState.Ready>(whisper.State);
            // Each pass makes the newest process exit with code 1 and lets two seconds pass. The
            // Ready check at the top shows that the first two exits were followed by a restart.
            host.Started[^1].Exit(1);
            app.Scheduler.Advance(TimeSpan.FromSeconds(2));
        }

        Assert.Equal(new WhisperState.Failed("识别服务无法在本机运行"), whisper.State);
        // Three processes means the first start plus two restarts; the third quick exit gives up
        // instead of starting a fourth.
        Assert.Equal(3, host.Started.Count);
    }

    /// <summary>
    /// Bracketed and parenthesised markers are removed and the remaining words joined with single
    /// spaces. Text containing non-Latin script becomes empty even with Latin words mixed in, while
    /// a bare number survives.
    /// </summary>
    [Theory]
    [InlineData("[Music]", "")]
    [InlineData(" (applause)\n Tell me about [BLANK_AUDIO] yourself ", "Tell me about yourself")]
    [InlineData("请介绍一下你自己 ok", "")]
    [InlineData("2024", "2024")]
    public void Background_noise_markers_and_non_latin_text_are_dropped(string raw, string cleaned)
    {
        Assert.Equal(cleaned, HallucinationFilter.Clean(raw));
    }
}
