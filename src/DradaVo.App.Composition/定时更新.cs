/*
 * Runs update checks at startup on demand and then on a schedule, passing each result to a
 * presenter callback. The constructor registers a repeating job with the scheduler only when the
 * checker is enabled. Each run goes to the thread pool, so the presenter is called off the
 * caller's thread. Exceptions are logged and swallowed. Dispose cancels the schedule once.
 */
using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// <summary>
/// 「检查更新」的定时器：可在启动时查一次，之后按周期查；结果交给呈现方。
/// 功能关着时不挂定时器。
/// </summary>
public sealed class 定时更新 : IDisposable
{
    private readonly 更新检查器 _检查器;
    private readonly Action<检查结果> _呈现;
    private readonly Action<string>? _日志;
    private readonly IDisposable? _句柄;
    private int _已停;

    public 定时更新(IScheduler 调度, 更新检查器 检查器, Action<检查结果> 呈现, Action<string>? 日志 = null)
    {
        if (调度 is null) throw new ArgumentNullException(nameof(调度));
        _检查器 = 检查器 ?? throw new ArgumentNullException(nameof(检查器));
        _呈现 = 呈现 ?? throw new ArgumentNullException(nameof(呈现));
        _日志 = 日志;

        // When disabled, _句柄 stays null, so 挂上了 reports false and Dispose has nothing to cancel.
        if (!检查器.开着)
        {
            _日志?.Invoke("[更新] 功能关着（没配 manifest URL），不挂定时器。这是正常状态。");
            return;
        }

        _句柄 = 调度.Every(更新检查器.周期, 更新检查器.容差, () => 跑一次("定时"));
        _日志?.Invoke($"[更新] 定时器已挂，周期 {更新检查器.周期.TotalHours} 小时。");
    }

    public bool 挂上了 => _句柄 is not null;

    public bool 停了 => Volatile.Read(ref _已停) != 0;

    /// <summary>启动时查一次。</summary>
    public void 首查() => 跑一次("启动");

    private void 跑一次(string 因为) =>
        _ = Task.Run(async () =>
        {
            try
            {
                var 结果 = await _检查器.检查一次Async(false, default).ConfigureAwait(false);
                _日志?.Invoke($"[更新] {因为}检查：{结果.结论} —— {结果.说明}");
                _呈现(结果);
            }
            catch (Exception ex)
            {
                _日志?.Invoke($"[更新] {因为}检查抛了（已吞掉，不影响使用）：{ex.GetType().Name} {ex.Message}");
            }
        });

    public void Dispose()
    {
        // Exchange makes any second Dispose a no-op, even under concurrent calls.
        if (Interlocked.Exchange(ref _已停, 1) != 0) return;
        _句柄?.Dispose();
        if (_句柄 is not null) _日志?.Invoke("[更新] 定时器已停。");
    }
}
