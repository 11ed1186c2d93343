/*
 * Holds one printer's properties for display, with two computed captions for its kind and its
 * current state.
 */
namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// One printer as Win32_Printer reports it, with the pending job count.
    /// </summary>
    public class PrinterInfo
    {
        public string Name { get; set; }
        public string PortName { get; set; }
        public string DriverName { get; set; }
        public string ShareName { get; set; }
        /// <summary>Host of a network printer's \\server\share, without backslashes.</summary>
        public string ShareServer { get; set; }
        public bool Shared { get; set; }
        public bool IsDefault { get; set; }
        public bool IsNetwork { get; set; }
        public string PrintProcessor { get; set; }
        public string DataType { get; set; }
        public bool WorkOffline { get; set; }
        public bool Paused { get; set; }
        public int JobCount { get; set; }

        public string TypeText
        {
            get
            {
                // Network is checked first, so a shared network printer reads as a network
                // printer.
                if (IsNetwork) return "网络打印机";
                return Shared ? "共享打印机" : "本地打印机";
            }
        }

        public string StateText
        {
            get
            {
                // The checks run in priority order: offline, then paused, then pending jobs. An
                // offline printer with 3 jobs therefore shows "脱机", not "3 个任务".
                if (WorkOffline) return "脱机";
                if (Paused) return "已暂停";
                if (JobCount > 0) return JobCount + " 个任务";
                return "就绪";
            }
        }
    }
}
