/*
 * Dialog abstraction. Info messages and confirmations are shown synchronously, while errors are
 * shown through an awaitable call.
 */
using System.Threading.Tasks;

namespace PrinterRepairAssistant.Services
{
    /// <summary>
    /// 对话框抽象服务。
    /// </summary>
    public interface IDialogService
    {
        void ShowInfo(string title, string message);
        Task ShowErrorAsync(string message);
        /// <summary>返回用户是否点击「确定」。</summary>
        bool Confirm(string title, string message, string detail = null);
    }
}
