namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// One installed printer driver as Win32_PrinterDriver reports it.
    /// </summary>
    public class PrinterDriverInfo
    {
        /// <summary>As WMI gives it, e.g. "X,3,Windows x64"; callers split on ','.</summary>
        public string Name { get; set; }
        public string Version { get; set; }
        public string Environment { get; set; }
        public string DriverPath { get; set; }
        /// <summary>Some printer's DriverName equals the part of Name before the first ','.</summary>
        public bool IsInUse { get; set; }
    }
}
