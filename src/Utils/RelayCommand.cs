using System;
using System.Windows.Input;

namespace PrinterRepairAssistant.Utils
{
    /// <summary>
    /// Synchronous ICommand over a delegate, with an optional CanExecute test.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            if (execute == null) throw new ArgumentNullException("execute");
            _execute = execute;
            _canExecute = canExecute;
        }

        public RelayCommand(Action execute) : this(_ => execute()) { }

        private EventHandler _canExecuteChanged;

        /// <summary>
        /// Bound controls are told both by WPF's requery and by RaiseCanExecuteChanged.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; _canExecuteChanged += value; }
            remove { CommandManager.RequerySuggested -= value; _canExecuteChanged -= value; }
        }

        public bool CanExecute(object parameter) { return _canExecute == null || _canExecute(parameter); }

        public void Execute(object parameter) { _execute(parameter); }

        /// <summary>
        /// Tells bound controls to query CanExecute again, e.g. after a busy flag changed.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            var handler = _canExecuteChanged;
            if (handler != null) UiDispatcher.BeginInvoke(() => handler(this, EventArgs.Empty));
        }
    }
}
