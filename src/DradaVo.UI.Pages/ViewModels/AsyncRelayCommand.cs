/*
 * Wraps an async delegate as an ICommand that runs one call at a time, passes exceptions from that
 * call to the error callback, and raises CanExecuteChanged before and after each run.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DradaVo.UI.Pages.ViewModels;

/// <summary>异步命令。</summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _run;
    private readonly Action<Exception> _onError;
    private readonly Func<bool>? _canRun;
    /// <summary>
    /// True while a run is in progress, so CanExecute returns false and a second Execute returns
    /// early.
    /// </summary>
    private bool _running;
    private readonly 订阅线程回调表 _canExecuteChanged = new();

    public AsyncRelayCommand(Func<Task> run, Action<Exception> onError, Func<bool>? canRun = null)
    {
        _run = run ?? throw new ArgumentNullException(nameof(run));
        _onError = onError ?? throw new ArgumentNullException(nameof(onError));
        _canRun = canRun;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => _canExecuteChanged.Add(value);
        remove => _canExecuteChanged.Remove(value);
    }

    public bool CanExecute(object? parameter)
    {
        if (_running)
        {
            return false;
        }

        // With no predicate, an idle command can always execute.
        return _canRun?.Invoke() ?? true;
    }

    /// <summary>
    /// async void, so exceptions from _run must be caught here.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        _running = true;
        RaiseCanExecuteChanged();
        try
        {
            // ConfigureAwait(true) resumes on the captured context, where the error callback and
            // finally block run.
            await _run().ConfigureAwait(true);
        }
        catch (System.Exception ex)
        {
            _onError(ex);
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        _canExecuteChanged.Raise(this);
    }
}
