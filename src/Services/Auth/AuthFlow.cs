using System;
using System.Threading.Tasks;
using System.Windows;
using PrinterRepairAssistant.Utils;
using PrinterRepairAssistant.Views;

namespace PrinterRepairAssistant.Services.Auth
{
    /// <summary>登录与订阅窗口的打开流程。</summary>
    public static class AuthFlow
    {
        /// <summary>Opens the login window over the main window; true when the user logged in.</summary>
        public static bool ShowLogin()
        {
            return ShowDialog(new AuthWindow());
        }

        /// <summary>Opens the subscription window over the main window; true when a plan was paid.</summary>
        public static bool ShowSubscribe()
        {
            return ShowDialog(new SubscribeWindow());
        }

        /// <summary>
        /// Handed to License.RequestAuthorization. On the UI thread: login first when not
        /// authenticated, then the subscription window when the licence still refuses. Returns
        /// whether the user completed them.
        /// </summary>
        public static Task<bool> AuthorizeAsync()
        {
            var done = new TaskCompletionSource<bool>();
            UiDispatcher.BeginInvoke(async () =>
            {
                try { done.TrySetResult(await AuthorizeOnUiThreadAsync()); }
                catch (Exception ex) { done.TrySetException(ex); }
            });
            return done.Task;
        }

        private static async Task<bool> AuthorizeOnUiThreadAsync()
        {
            var license = AppServices.License;
            if (!license.Current.IsAuthenticated && !ShowLogin()) return false;
            if ((await license.RefreshAsync()).Allowed) return true;
            return ShowSubscribe();
        }

        private static bool ShowDialog(Window window)
        {
            Window main = Application.Current == null ? null : Application.Current.MainWindow;
            if (main != null && main != window && main.IsVisible) window.Owner = main;
            return window.ShowDialog() == true;
        }
    }
}
