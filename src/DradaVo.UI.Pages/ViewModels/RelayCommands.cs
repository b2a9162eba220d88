/*
 * Command support. RelayCommand wraps an action and an optional enable check. It stores
 * CanExecuteChanged subscribers in 订阅线程回调表, which records each subscriber's SynchronizationContext
 * and thread id. When raised, a handler subscribed on the current thread, or one with no context,
 * is called directly, and the others are posted back to their own context.
 */
using System.Windows.Input;

namespace DradaVo.UI.Pages.ViewModels;

/// <summary>订阅线程回调表——记下每个订阅者的同步上下文与线程</summary>
internal sealed class 订阅线程回调表
{
    private readonly object _gate = new();
    /// <summary>
    /// Copy-on-write array: Add and Remove replace it under the lock, so Raise can iterate a
    /// snapshot without locking.
    /// </summary>
    private (EventHandler handler, SynchronizationContext? context, int subscriberThreadId)[] _subs = [];

    public void Add(EventHandler? h)
    {
        if (h is null) return;
        lock (_gate)
        {
            // The array grows by one. The context and thread id are captured on the subscribing
            // thread.
            var next = new (EventHandler, SynchronizationContext?, int)[_subs.Length + 1];
            Array.Copy(_subs, next, _subs.Length);
            // 第三字段——CurrentManagedThreadId——落地于订阅瞬间
            next[^1] = (h, SynchronizationContext.Current, Environment.CurrentManagedThreadId);
            _subs = next;
        }
    }

    public void Remove(EventHandler? h)
    {
        if (h is null) return;
        lock (_gate)
        {
            // Searching from the end removes only the most recent registration of a handler that
            // was added more than once, matching ordinary delegate removal.
            var idx = Array.FindLastIndex(_subs, s => s.handler == h);
            if (idx < 0) return;
            var next = new (EventHandler, SynchronizationContext?, int)[_subs.Length - 1];
            Array.Copy(_subs, 0, next, 0, idx);
            Array.Copy(_subs, idx + 1, next, idx, _subs.Length - idx - 1);
            _subs = next;
        }
    }

    public void Raise(object sender)
    {
        // The array is read once, so handlers added or removed during the raise do not affect this
        // pass.
        var subs = _subs;
        int currentThreadId = Environment.CurrentManagedThreadId;
        // A handler whose context is null runs on the raising thread. A posted handler runs later,
        // after Raise has returned.
        foreach (var (handler, context, subscriberThreadId) in subs)
        {
            // 无上下文或同一线程时直接调用；否则 Post 回订阅时的上下文
            if (context is null || subscriberThreadId == currentThreadId) handler(sender, EventArgs.Empty);
            else context.Post(_ => handler(sender, EventArgs.Empty), null);
        }
    }
}

/// <summary>唯一的 ICommand 小巢。</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _run;
    private readonly Func<bool>? _canRun;
    // CanExecuteChanged 按订阅线程派发，由订阅线程回调表统一做。
    private readonly 订阅线程回调表 _canExecuteChanged = new();

    public RelayCommand(Action run, Func<bool>? canRun = null)
    {
        _run = run ?? throw new ArgumentNullException(nameof(run));
        _canRun = canRun;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => _canExecuteChanged.Add(value);
        remove => _canExecuteChanged.Remove(value);
    }

    /// <summary>
    /// With no enable check the command is always executable. The parameter is ignored by both
    /// methods.
    /// </summary>
    public bool CanExecute(object? parameter) => _canRun?.Invoke() ?? true;

    public void Execute(object? parameter) => _run();

    /// <summary>
    /// View models call this after state that canRun reads has changed.
    /// </summary>
    public void RaiseCanExecuteChanged() => _canExecuteChanged.Raise(this);
}
