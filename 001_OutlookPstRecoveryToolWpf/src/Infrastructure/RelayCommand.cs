/*
 * Wraps delegates as WPF ICommand objects: the generic class casts the command parameter to T for
 * both the action and the optional predicate, and the non-generic one adapts parameterless
 * delegates by discarding the parameter.
 */
using System;
using System.Windows.Input;

namespace OutlookPstRecoveryTool.Wpf.Infrastructure
{
    /// <summary>
    /// Command that runs a synchronous action; like AsyncRelayCommand it is requeried through
    /// CommandManager.RequerySuggested.
    /// </summary>
    public class RelayCommand : RelayCommand<object>
    {
        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : base(
                _ => execute(),
                canExecute == null ? null : _ => canExecute())
        {
            // Checked after the base call because the wrapping lambda is never null, so the base
            // constructor's own null check cannot catch a null execute.
            if (execute == null) throw new ArgumentNullException(nameof(execute));
        }
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T> _canExecute;

        public RelayCommand(Action<T> execute, Predicate<T> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// No predicate means the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke((T)parameter) ?? true;

        public void Execute(object parameter) => _execute((T)parameter);
    }
}
