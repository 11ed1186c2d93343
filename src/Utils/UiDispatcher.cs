using System;
using System.Runtime.CompilerServices;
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
            if (_dispatcher == null) action();
            else Run(action, true);
        }

        public static void BeginInvoke(Action action)
        {
            if (action == null) return;
            if (_dispatcher == null) action();
            else Run(action, false);
        }

        /// <summary>
        /// Kept apart so that a runtime whose Dispatcher lacks these members (Mono, where no
        /// dispatcher is ever set) never compiles them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(Action action, bool wait)
        {
            if (_dispatcher.CheckAccess()) action();
            else if (wait) _dispatcher.Invoke(action);
            else _dispatcher.BeginInvoke(action);
        }
    }
}
