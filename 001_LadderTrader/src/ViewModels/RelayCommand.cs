/*
 * Wraps a delegate as a WPF ICommand. Execute casts the parameter to T and calls the action, and
 * CanExecute asks the predicate. CanExecuteChanged is tied to CommandManager.RequerySuggested, so
 * WPF queries CanExecute again whenever it suggests a requery.
 */
using System;
using System.Windows.Input;

namespace LadderTrader.ViewModels
{
    /// <summary>
    /// A command that runs the given action; without a canExecute predicate it can always run.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Predicate<T> canExecute;

        public RelayCommand(Action<T> execute, Predicate<T> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// The parameter is cast to T, so a parameter of another type throws InvalidCastException,
        /// and null for a value-type T throws as well.
        /// </summary>
        public bool CanExecute(object parameter) => canExecute == null || canExecute((T)parameter);

        public void Execute(object parameter) => execute((T)parameter);
    }

    public class RelayCommand : RelayCommand<object>
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute) : base(execute, canExecute)
        {
        }
    }
}
