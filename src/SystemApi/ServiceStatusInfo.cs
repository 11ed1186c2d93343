/*
 * Holds the state of a single Windows service and turns it into Chinese labels for display.
 * StatusText checks Exists before Running, so a missing service is never shown as stopped.
 * StartModeText covers automatic, manual and disabled; any other start mode is shown as unknown.
 */
using System.Management;
using System.ServiceProcess;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.SystemApi
{
    public class ServiceStatusInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool Exists { get; set; }
        public bool Running { get; set; }
        public StartMode StartMode { get; set; }
        public string RawStatus { get; set; }

        public string StartModeText
        {
            get
            {
                switch (StartMode)
                {
                    case StartMode.Auto: return "自动";
                    case StartMode.Manual: return "手动";
                    case StartMode.Disabled: return "禁用";
                    default: return "未知";
                }
            }
        }

        public string StatusText
        {
            get
            {
                if (!Exists) return "不存在";
                return Running ? "运行中" : "已停止";
            }
        }
    }
}
