using System;
using System.Threading.Tasks;

namespace PrinterRepairAssistant.Services.Auth
{
    /// <summary>修复、连接、回滚等动作执行前的授权关卡。</summary>
    public static class LicenseGate
    {
        /// <summary>
        /// True when the licence allows the action; otherwise reports the licence's message and
        /// returns false.
        /// </summary>
        public static async Task<bool> AllowAsync(Action<string> report)
        {
            var result = await AppServices.License.EnsureCanRepairAsync();
            if (result.Allowed) return true;
            report?.Invoke(result.Message);
            return false;
        }
    }
}
