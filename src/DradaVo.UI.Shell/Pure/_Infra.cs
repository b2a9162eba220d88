/*
 * Provides view-model plumbing: Bindable raises PropertyChanged from setters that change a value,
 * and RelayCommand wraps an action and an optional predicate as an ICommand. RelayCommand keeps
 * its CanExecuteChanged handlers in 订阅线程回调表, so RaiseCanExecuteChanged may be called from any
 * thread. Each handler is then invoked directly or posted to the context it subscribed on.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;

namespace DradaVo.UI.Shell.Pure;

/// <summary>可绑定基类。</summary>
public abstract class Bindable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void Raise([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // Compares through object.Equals, so an equal value raises nothing and returns false; the
        // result tells callers whether anything changed.
        if (Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}

/// <summary>
/// 按订阅线程回调的 <see cref="EventHandler"/> 表。
/// Add 时快照 <see cref="SynchronizationContext.Current"/> 和当时的线程。
/// Raise 时若无上下文，或触发线程就是订阅线程，直接调用；
/// 否则走 <see cref="SynchronizationContext.Post"/>。
/// </summary>
internal sealed class 订阅线程回调表
{
    private readonly object _gate = new();
    /// <summary>
    /// The array is replaced under the lock and never changed in place, so Raise can read it
    /// without locking.
    /// </summary>
    private (EventHandler 函数, SynchronizationContext 目标线程, int 订阅线程)[] _subs = Array.Empty<(EventHandler, SynchronizationContext, int)>();

    public void Add(EventHandler h)
    {
        if (h is null) return;
        lock (_gate)
        {
            var next = new (EventHandler, SynchronizationContext, int)[_subs.Length + 1];
            Array.Copy(_subs, next, _subs.Length);
            next[^1] = (h, SynchronizationContext.Current, Environment.CurrentManagedThreadId);
            _subs = next;
        }
    }

    public void Remove(EventHandler h)
    {
        if (h is null) return;
        lock (_gate)
        {
            // Only the most recent matching registration is removed, so a handler added twice
            // needs two removals.
            var idx = Array.FindLastIndex(_subs, s => s.函数 == h);
            if (idx < 0) return;
            var next = new (EventHandler, SynchronizationContext, int)[_subs.Length - 1];
            Array.Copy(_subs, 0, next, 0, idx);
            Array.Copy(_subs, idx + 1, next, idx, _subs.Length - idx - 1);
            _subs = next;
        }
    }

    public void Raise(object sender)
    {
        // Raise works on the array current at its start; handlers added or removed during the loop
        // affect only later raises.
        var subs = _subs;
        var tid = Environment.CurrentManagedThreadId;
        foreach (var (h, ui, subTid) in subs)
        {
            if (ui is null || subTid == tid) h(sender, EventArgs.Empty);
            else ui.Post(_ => h(sender, EventArgs.Empty), null);
        }
    }
}

public sealed class RelayCommand : ICommand
{
    private readonly Action _run;
    private readonly Func<bool> _can;

    private readonly 订阅线程回调表 _canExecuteChanged = new();

    public RelayCommand(Action run, Func<bool> can = null)
    {
        _run = run ?? throw new ArgumentNullException(nameof(run));
        _can = can;
    }

    public event EventHandler CanExecuteChanged
    {
        add => _canExecuteChanged.Add(value);
        remove => _canExecuteChanged.Remove(value);
    }

    public bool CanExecute(object parameter)
    {
        // Without a predicate the command is always enabled.
        return _can?.Invoke() ?? true;
    }

    public void Execute(object parameter)
    {
        // Execute checks CanExecute itself, so a direct call while disabled does nothing.
        if (!CanExecute(parameter)) return;
        _run();
    }

    public void RaiseCanExecuteChanged()
    {
        _canExecuteChanged.Raise(this);
    }
}
