using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace PrinterRepairAssistant.Utils
{
    /// <summary>
    /// ICommand that starts an asynchronous action. An exception from the task is logged and not
    /// rethrown on the UI thread.
    /// </summary>
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<object, Task> _execute;
        private readonly Func<object, bool> _canExecute;

        public AsyncRelayCommand(Func<object, Task> execute, Func<object, bool> canExecute = null)
        {
            if (execute == null) throw new ArgumentNullException("execute");
            _execute = execute;
            _canExecute = canExecute;
        }

        public AsyncRelayCommand(Func<Task> execute) : this(_ => execute()) { }

        /// <summary>WPF asks CanExecute again whenever it requeries commands.</summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) { return _canExecute == null || _canExecute(parameter); }

        public async void Execute(object parameter)
        {
            try
            {
                var task = _execute(parameter);
                if (task != null) await task;
            }
            catch (Exception ex)
            {
                Logger.Error("命令执行异常", ex);
            }
        }
    }
}
