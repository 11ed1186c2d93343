/*
 * Shows message boxes and a confirm dialog through UiDispatcher so they can be requested from any
 * thread. Info and confirm hold the caller until the user answers, while an error box is queued
 * and its dismissal is awaited through a task.
 */
using System.Threading.Tasks;
using System.Windows;
using PrinterRepairAssistant.Utils;
using PrinterRepairAssistant.Views;

namespace PrinterRepairAssistant.Services
{
    /// <summary>消息框与确认对话框。</summary>
    public class DialogService : IDialogService
    {
        private const string Caption = "元来打印机修复助手";

        public void ShowInfo(string title, string message)
        {
            // An empty or null title falls back to the application caption.
            UiDispatcher.Invoke(() => MessageBox.Show(message, string.IsNullOrEmpty(title) ? Caption : title,
                MessageBoxButton.OK, MessageBoxImage.Information));
        }

        public Task ShowErrorAsync(string message)
        {
            // The task completes only after the user closes the box, so awaiting it waits for
            // dismissal without blocking the calling thread.
            var done = new TaskCompletionSource<bool>();
            UiDispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
                done.TrySetResult(true);
            });
            return done.Task;
        }

        public bool Confirm(string title, string message, string detail = null)
        {
            bool result = false;
            UiDispatcher.Invoke(() =>
            {
                var dialog = new ConfirmDialog();
                Window main = Application.Current == null ? null : Application.Current.MainWindow;
                // The main window becomes the owner only when it exists, is visible and is not the
                // dialog itself, so the dialog is never parented to a hidden window or to itself.
                if (main != null && main != dialog && main.IsVisible) dialog.Owner = main;
                // result is set inside the delegate and read after Invoke returns; it stays false
                // if the delegate never assigns it.
                result = dialog.Show(title, message, detail);
            });
            return result;
        }
    }
}
