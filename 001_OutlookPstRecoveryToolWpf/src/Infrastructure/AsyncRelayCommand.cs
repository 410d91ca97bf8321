/*
 * Wraps an asynchronous delegate as a WPF ICommand that disables itself while a run is in
 * progress. Execute sets a busy flag, asks WPF to requery, awaits the delegate and clears the flag
 * in finally. CanExecute therefore reports false for the whole run, and true again afterwards even
 * if the delegate throws. The generic variant does the same with a typed parameter.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace OutlookPstRecoveryTool.Wpf.Infrastructure
{
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<object, Task> _executeAsync;
        private readonly Predicate<object> _canExecute;
        private bool _isExecuting;

        /// <summary>
        /// Adapts parameterless delegates by ignoring the command parameter. A null canExecute
        /// stays null, so the command is enabled whenever it is idle.
        /// </summary>
        public AsyncRelayCommand(Func<Task> executeAsync, Func<bool> canExecute = null)
            : this(
                _ => executeAsync(),
                canExecute == null ? null : _ => canExecute())
        {
        }

        public AsyncRelayCommand(Func<object, Task> executeAsync, Predicate<object> canExecute = null)
        {
            _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Forwards to CommandManager.RequerySuggested, so handlers fire on every global requery
        /// and not only when this command's state changes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter)
        {
            // Execute does not check this flag itself; runs are kept from overlapping because WPF
            // command sources consult CanExecute before invoking.
            if (_isExecuting) return false;
            return _canExecute?.Invoke(parameter) ?? true;
        }

        public async void Execute(object parameter)
        {
            _isExecuting = true;
            CommandManager.InvalidateRequerySuggested();
            try
            {
                // Resuming on the captured context keeps the flag reset and the requery on the UI
                // thread.
                await _executeAsync(parameter).ConfigureAwait(true);
            }
            finally
            {
                _isExecuting = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public class AsyncRelayCommand<T> : ICommand
    {
        private readonly Func<T, Task> _executeAsync;
        private readonly Predicate<T> _canExecute;
        private bool _isExecuting;

        public AsyncRelayCommand(Func<T, Task> executeAsync, Predicate<T> canExecute = null)
        {
            _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter)
        {
            if (_isExecuting) return false;
            // The parameter is cast directly, so it must be a T, or null when T allows null.
            return _canExecute?.Invoke((T)parameter) ?? true;
        }

        public async void Execute(object parameter)
        {
            _isExecuting = true;
            CommandManager.InvalidateRequerySuggested();
            try
            {
                await _executeAsync((T)parameter).ConfigureAwait(true);
            }
            finally
            {
                _isExecuting = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
