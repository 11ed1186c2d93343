using System;

namespace PrinterRepairAssistant.Utils
{
    /// <summary>One log line, as written to the file and shown in the pages' log panels.</summary>
    public class LogEntry
    {
        public DateTime Time { get; set; }
        public LogLevel Level { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", Time, Level, Message);
        }
    }
}
