/*
 * ICommand implementations for the view models. SimpleCommand runs a synchronous action,
 * AsyncCommand awaits a task; both take an optional CanExecute predicate over the typed command
 * parameter, and RaiseCanExecuteChanged tells bound controls to ask it again. A parameter that is
 * not a T (the placeholder item WPF hands a row while the list is cleared) cannot execute and is ignored.
 */
using System.Windows.Input;

namespace DigitalniZapisnik.App.ViewModels
{
    public class SimpleCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool>? _canExecute;

        public SimpleCommand(Action<T> execute, Func<T, bool>? canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => parameter is T t && (_canExecute == null || _canExecute(t));

        public void Execute(object? parameter)
        {
            if (parameter is T t) _execute(t);
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class AsyncCommand<T> : ICommand
    {
        private readonly Func<T, Task> _execute;
        private readonly Func<T, bool>? _canExecute;

        public AsyncCommand(Func<T, Task> execute, Func<T, bool>? canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => parameter is T t && (_canExecute == null || _canExecute(t));

        public async void Execute(object? parameter)
        {
            if (parameter is T t) await _execute(t);
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
