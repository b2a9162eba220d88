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
