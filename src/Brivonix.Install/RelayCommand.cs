/*
 * Adapts a delegate pair to WPF's ICommand: Execute passes the parameter to the action, and
 * CanExecute asks the predicate. CommandManager's requery event drives CanExecuteChanged, so
 * CanExecute is re-asked whenever WPF suggests a requery.
 */
using System;
using System.Windows.Input;

namespace Brivonix.Install
{
    public class RelayCommand : ICommand
    {
        readonly Action<object> execute_;
        readonly Predicate<object> canExecute_;

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            execute_ = execute;
            canExecute_ = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate, the command is always enabled.
            if (canExecute_ == null)
                return true;
            return canExecute_(parameter);
        }

        public void Execute(object parameter)
        {
            execute_(parameter);
        }
    }
}
