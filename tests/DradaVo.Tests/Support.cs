using System.Collections.Concurrent;
using DradaVo.Core.Contracts;

namespace DradaVo.Tests;

/// <summary>A fresh folder under /tmp for one test's data directory.</summary>
internal static class TempDir
{
    public static string Create()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dradavo-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>A clock the test moves by hand.</summary>
internal sealed class ManualClock : IClock
{
    public DateTimeOffset UtcNow { get; set; } = new(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);

    public void Advance(TimeSpan by) => UtcNow += by;
}

internal sealed class FixedAppInfo(string version, string build = "4") : IAppInfo
{
    public string Version => version;

    public string Build => build;
}

/// <summary>
/// Timers that fire only when the test moves time on, in due order, on the test's own thread.
/// </summary>
internal sealed class ManualScheduler(ManualClock clock) : IScheduler
{
    private readonly List<Timer> _timers = [];

    public IDisposable After(TimeSpan delay, Action run) => Add(delay, null, run);

    public IDisposable Every(TimeSpan interval, TimeSpan tolerance, Action run) => Add(interval, interval, run);

    /// <summary>Runs what is due now, including what those runs schedule for now.</summary>
    public void RunDue() => Advance(TimeSpan.Zero);

    public void Advance(TimeSpan by)
    {
        var end = clock.UtcNow + by;
        while (true)
        {
            Timer? next;
            DateTimeOffset at;
            lock (_timers)
            {
                next = _timers.Where(t => t.Due <= end).MinBy(t => t.Due);
                if (next is null) break;
                at = next.Due;
                if (next.Period is { } period) next.Due += period;
                else _timers.Remove(next);
            }
            if (at > clock.UtcNow) clock.UtcNow = at;
            next.Run();
        }
        clock.UtcNow = end;
    }

    private Timer Add(TimeSpan delay, TimeSpan? period, Action run)
    {
        if (period <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(period));
        var timer = new Timer(this, clock.UtcNow + delay, period, run);
        lock (_timers) _timers.Add(timer);
        return timer;
    }

    private sealed class Timer(ManualScheduler owner, DateTimeOffset due, TimeSpan? period, Action run) : IDisposable
    {
        public DateTimeOffset Due { get; set; } = due;

        public TimeSpan? Period { get; } = period;

        public Action Run { get; } = run;

        public void Dispose()
        {
            lock (owner._timers) owner._timers.Remove(this);
        }
    }
}

internal sealed class TestWake : ISystemWakeNotifier
{
    public event Action? OnWake;

    public void Raise() => OnWake?.Invoke();
}

/// <summary>Test audio: a sine tone, then silence, as 16-bit PCM WAV bytes.</summary>
internal static class Wav
{
    public static byte[] Tone(double seconds, double frequency = 440, double amplitude = 0.5, int rate = 48000, int channels = 2, double silenceSeconds = 0)
    {
        var frames = (int)(seconds * rate);
        var total = frames + (int)(silenceSeconds * rate);
        var data = new byte[total * channels * 2];
        for (var f = 0; f < frames; f++)
        {
            var v = (short)(Math.Sin(2 * Math.PI * frequency * f / rate) * amplitude * 32767);
            for (var c = 0; c < channels; c++) BitConverter.TryWriteBytes(data.AsSpan((f * channels + c) * 2), v);
        }
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate);
        w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("data"u8); w.Write(data.Length); w.Write(data);
        return ms.ToArray();
    }
}

/// <summary>
/// A UI thread for a test: async continuations and posted actions run one at a time on the test's
/// own thread, as on the app's dispatcher.
/// </summary>
internal sealed class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<Action> _queue = new();

    public void Post(Action action)
    {
        // Work posted after the test body ended has no UI thread left to run on.
        try { _queue.Add(action); }
        catch (InvalidOperationException) { }
    }

    public override void Post(SendOrPostCallback d, object? state) => Post(() => d(state));

    public void Run(Func<Task> body)
    {
        var previous = Current;
        SetSynchronizationContext(this);
        try
        {
            var task = body();
            task.ContinueWith(_ => _queue.CompleteAdding(), TaskScheduler.Default);
            foreach (var action in _queue.GetConsumingEnumerable()) action();
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SetSynchronizationContext(previous);
        }
    }
}
