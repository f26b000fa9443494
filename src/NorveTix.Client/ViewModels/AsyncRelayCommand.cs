/*
 * Wraps an async delegate as an ICommand. While a run is in progress, CanExecute returns false
 * unless concurrent runs are allowed, and the optional predicate must also allow it. Execute
 * checks this again, then raises CanExecuteChanged before and after awaiting the work.
 */
using System.Windows.Input;

namespace NorveTix.Client.ViewModels;

public sealed class AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null, bool allowConcurrentExecution = false) : ICommand
{
    private readonly Func<Task> _execute = execute;
    private readonly Func<bool>? _canExecute = canExecute;
    private readonly bool _allowConcurrentExecution = allowConcurrentExecution;
    private bool _isRunning;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return (_allowConcurrentExecution || !_isRunning)
            && (_canExecute?.Invoke() ?? true);
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        // The flag is set before the await, so a second invocation during the run is refused
        // unless concurrency is allowed.
        _isRunning = true;
        RaiseCanExecuteChanged();

        try
        {
            // Resumes on the captured context, so the reset and the CanExecuteChanged event in
            // finally run on the caller's thread.
            await _execute().ConfigureAwait(true);
        }
        finally
        {
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
