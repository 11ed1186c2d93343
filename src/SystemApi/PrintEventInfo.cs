using System;

namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// One event of the print service log.
    /// </summary>
    public class PrintEventInfo
    {
        public DateTime Time { get; set; }
        public string Level { get; set; }
        /// <summary>The first 0x plus eight hex digits in the event, else empty.</summary>
        public string ErrorCode { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            string code = string.IsNullOrEmpty(ErrorCode) ? string.Empty : " " + ErrorCode;
            string msg = (Message ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}]{2} {3}", Time, Level, code, msg);
        }
    }
}
