using DradaVo.Core.Contracts;

namespace DradaVo.Core.Realtime;

/// <summary>
/// <see cref="IScheduler"/> decorator that <b>posts</b> scheduled callbacks to the owning
/// service's execution/UI context. The wrapped <see cref="IScheduler"/> decides only WHEN the
/// callback fires — the callback always reaches the service through the post delegate.
/// </summary>
public sealed class UiPostingScheduler : IScheduler
{
    private readonly IScheduler _inner;
    private readonly Action<Action> _post;

    /// <summary>
    /// <paramref name="post"/> dispatches an action to the service's execution/UI context.
    /// </summary>
    public UiPostingScheduler(IScheduler inner, Action<Action> post)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _post = post ?? throw new ArgumentNullException(nameof(post));
    }

    public IDisposable After(TimeSpan delay, Action run)
    {
        if (run is null) throw new ArgumentNullException(nameof(run));
        // The inner scheduler fires the post rather than run, so run never executes on the timer's
        // thread unless post runs inline.
        return _inner.After(delay, () => _post(run));
    }

    public IDisposable Every(TimeSpan interval, TimeSpan tolerance, Action run)
    {
        if (run is null) throw new ArgumentNullException(nameof(run));
        // Each tick is posted separately, so ticks queue behind other work on the target context.
        return _inner.Every(interval, tolerance, () => _post(run));
    }

    /// <summary>
    /// Convenience: captures the current thread's <see cref="SynchronizationContext"/> (if
    /// any) at the moment of the call and posts into it; otherwise runs inline.
    /// </summary>
    public static Action<Action> CaptureCurrentContext(out bool captured)
    {
        var ctx = SynchronizationContext.Current;
        if (ctx is null)
        {
            captured = false;
            // With no context, run executes on whatever thread the inner scheduler fires on.
            return action => action();
        }
        captured = true;
        // The context is captured once, here, and Post returns before the action runs.
        return action => ctx.Post(_ => action(), null);
    }
}
