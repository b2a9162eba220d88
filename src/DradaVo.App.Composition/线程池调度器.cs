/*
 * Runs delayed and repeating callbacks on System.Threading.Timer. Each call returns a handle whose
 * Dispose stops that timer. Every callback runs through 跑, which catches and logs any exception.
 */
using System;
using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// IScheduler 的真值实现。底下是 System.Threading.Timer。
///
/// ★ 回调**吞掉异常不往外抛** —— 定时器回调里抛出去没人接。
/// 吞掉 + 写一行日志是对的方向。
public sealed class 线程池调度器 : IScheduler
{
    private readonly Action<string>? _日志;

    public 线程池调度器(Action<string>? 日志 = null) => _日志 = 日志;

    public IDisposable After(TimeSpan delay, Action run)
    {
        if (run == null) throw new ArgumentNullException(nameof(run));
        var 壳 = new 定时器句柄();
        // An infinite period makes the timer fire exactly once, after delay.
        var t = new System.Threading.Timer(_ => 跑(run, _日志), null, delay, System.Threading.Timeout.InfiniteTimeSpan);
        壳.挂上(t);
        return 壳;
    }

    /// tolerance 这一版**不搞抖动** —— Timer 设计上就允许回调晚几秒；第一次回调在一个 interval 之后。
    public IDisposable Every(TimeSpan interval, TimeSpan tolerance, Action run)
    {
        if (run == null) throw new ArgumentNullException(nameof(run));
        var 壳 = new 定时器句柄();
        // Due time and period are both interval, and tolerance is not used. A run that lasts
        // longer than interval can overlap the next one, since the timer does not wait for
        // callbacks.
        var t = new System.Threading.Timer(_ => 跑(run, _日志), null, interval, interval);
        壳.挂上(t);
        return 壳;
    }

    private static void 跑(Action run, Action<string>? 日志)
    {
        try { run(); }
        catch (Exception ex)
        {
            // 吞就吞，但**必须**留一行让人能查 —— 吞异常不打日志 = 最难查的 bug。
            日志?.Invoke("[App] ★ 定时器回调抛异常：" + ex);
        }
    }

    private sealed class 定时器句柄 : IDisposable
    {
        private System.Threading.Timer? _t;
        public void 挂上(System.Threading.Timer t) => _t = t;
        /// <summary>
        /// Dispose can be called repeatedly, because clearing the reference makes a second call a
        /// no-op.
        /// </summary>
        public void Dispose() { _t?.Dispose(); _t = null; }
    }
}
