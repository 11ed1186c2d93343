/*
 * Groups the Windows Update related service names. Through ServiceApi it answers two questions
 * about them: whether all are disabled and whether any is protected.
 */
using PrinterRepairAssistant.SystemApi;

namespace PrinterRepairAssistant.Core
{
    /// <summary>
    /// Windows Update 相关服务清单与工具函数：
    ///   wuauserv / WaaSMedicSvc / UsoSvc / dosvc / BITS。
    /// </summary>
    public static class WindowsUpdateServices
    {
        public static readonly string[] All = new[] { "wuauserv", "WaaSMedicSvc", "UsoSvc", "dosvc", "BITS" };

        /// <summary>
        /// 每个服务的"无数据备份时"的兜底默认启动方式：
        ///   dosvc 为 Automatic；其余为 Manual。
        /// </summary>
        public static StartMode DefaultMode(string serviceName)
        {
            // Matching ignores case, so "DoSvc" also gets Auto.
            return string.Equals(serviceName, "dosvc", System.StringComparison.OrdinalIgnoreCase)
                ? StartMode.Auto
                : StartMode.Manual;
        }

        /// <summary>是否"全部已禁用"（不存在的服务不计）。</summary>
        public static bool AllDisabled()
        {
            foreach (string name in All)
            {
                ServiceStatusInfo s = ServiceApi.Get(name);
                // Services reported as not existing are skipped, so the result is also true when
                // none of them exists.
                if (s.Exists && s.StartMode != StartMode.Disabled) return false;
            }
            return true;
        }

        /// <summary>是否存在受保护的服务。</summary>
        public static bool AnyProtected()
        {
            foreach (string name in All)
            {
                // Returns at the first protected service, and false if none is protected.
                if (ServiceApi.IsServiceProtected(name)) return true;
            }
            return false;
        }
    }
}
