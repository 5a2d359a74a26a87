using System;
using System.Windows.Input;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    /// <summary>
    /// Basic ICommand Implementation 
    /// Following the MVVM Pattern.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<Object> execute;
        private readonly Predicate<Object> canExecute;

        /// <summary>
        /// Create a Simple RelayCommand
        /// Execute is an Action to be performed when execuited.
        /// </summary>
        /// <param name="execute"></param>
        public RelayCommand(Action<Object> execute) : this(execute, null) { }

        /// <summary>
        /// Create a Simple RelayCommand
        /// Execute is an Action to be performed when execuited.
        /// No action will be performed if the canExecute predicatte returns false
        /// </summary>
        /// <param name="execute"></param>
        /// <param name="canExecute"></param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // With a null execute both fields stay null, so any canExecute passed in is ignored as
            // well.
            if (execute != null)
            {
                this.execute = execute;
                this.canExecute = canExecute;
            }
        }

        /// <summary>
        /// Is the Action allowed to be performed
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public bool CanExecute(Object parameters)
        {
            // A null predicate means the command can always execute.
            return (this.canExecute == null || this.canExecute(parameters));
        }

        /// <summary>
        /// If the state of the parameters changed in someway then need to indicate to change can execute.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Forwarded to CommandManager.RequerySuggested, which WPF raises on input and focus
            // changes to re-query CanExecute. That event holds its handlers weakly.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// To be executed
        /// </summary>
        /// <param name="parameters"></param>
        public void Execute(Object parameters)
        {
            this.execute(parameters);
        }
    }
}
