using System;
using System.Windows.Threading;

namespace PrinterRepairAssistant.Utils
{
    /// <summary>
    /// Runs actions on the UI thread. Without a dispatcher, or when the caller is already on its
    /// thread, the action runs inline.
    /// </summary>
    public static class UiDispatcher
    {
        private static Dispatcher _dispatcher;

        public static void Init(Dispatcher dispatcher) { _dispatcher = dispatcher; }

        public static void Invoke(Action action)
        {
            if (action == null) return;
            if (_dispatcher == null || _dispatcher.CheckAccess()) action();
            else _dispatcher.Invoke(action);
        }

        public static void BeginInvoke(Action action)
        {
            if (action == null) return;
            if (_dispatcher == null || _dispatcher.CheckAccess()) action();
            else _dispatcher.BeginInvoke(action);
        }
    }
}
