/*
 * Adapts a pair of delegates to WPF's ICommand, casting the command parameter to T before either
 * delegate runs.
 */
using System;
using System.Windows.Input;

namespace InstallerUI.Helpers
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Predicate<T> canExecute;

        public RelayCommand(Action<T> execute, Predicate<T> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <summary>Re-queried whenever CommandManager.InvalidateRequerySuggested is called.</summary>
        public event EventHandler CanExecuteChanged
        {
            // CommandManager holds the handlers, so WPF asks CanExecute again each time it
            // suggests a requery.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // A null predicate leaves the command always enabled. A parameter that cannot be cast
            // to T makes the cast throw.
            return canExecute == null || canExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            execute((T)parameter);
        }
    }
}
