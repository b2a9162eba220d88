/*
 * Limits refresh rate. ShouldRefresh returns true and records the current time only when at least
 * the interval has passed since the last true result, so repeated calls give at most one true per
 * interval. ForceNext clears that record, so the next call passes.
 */
using DradaVo.Core.Contracts;

namespace DradaVo.UI.Shell.Pure;

/// <summary>
/// 节流：首包立即，之后限制刷新频率（默认 0.35 秒），最终一帧可强制立即刷新。
/// </summary>
public sealed class StreamRefreshThrottle
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(0.35);

    private readonly Func<DateTimeOffset> _now;
    private readonly TimeSpan _interval;
    /// <summary>
    /// Starting at MinValue makes the first call pass; with 0.35 s, calls at 0, 0.2 and 0.4 s
    /// return true, false and true.
    /// </summary>
    private DateTimeOffset _last = DateTimeOffset.MinValue;

    public StreamRefreshThrottle(Func<DateTimeOffset>? now = null, TimeSpan? interval = null)
    {
        _now = now ?? (static () => DateTimeOffset.UtcNow);
        _interval = interval ?? DefaultInterval;
    }

    /// <summary>该不该立刻刷新渲染：首次立即，之后用节流间隔。</summary>
    public bool ShouldRefresh()
    {
        var current = _now();
        if (current - _last < _interval)
        {
            return false;
        }

        _last = current;
        return true;
    }

    /// <summary>强制下一次立即刷新（最终一帧要确保渲染）。</summary>
    public void ForceNext() => _last = DateTimeOffset.MinValue;
}
