/*
 * Reads printers, drivers, queued jobs and print-service events, and changes printer settings,
 * through WMI queries on Win32_Printer, Win32_PrinterDriver and Win32_PrintJob and through the
 * event log reader. GetPrinters joins each printer with its count from JobCounts, and
 * GetPrinterDrivers calls GetPrinters in turn to mark which drivers are in use. The write methods
 * find a printer with FindPrinter, change its properties and Put them back. Str and Bool wrap each
 * property read, so one missing or unconvertible property gives null or false instead of ending
 * the enumeration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// Printers, drivers, jobs and print-service events through WMI and the event log. A failure
    /// gives an empty list, false or 0 and a log line; nothing throws.
    /// </summary>
    public static class WmiApi
    {
        private const string PrintServiceLog = "Microsoft-Windows-PrintService/Admin";
        /// <summary>
        /// Matches the first "0x" followed by eight hex digits in an event message; a longer hex
        /// run still matches just its first eight digits.
        /// </summary>
        private static readonly Regex CodePattern = new Regex(@"0x[0-9a-fA-F]{8}");

        public static List<PrinterInfo> GetPrinters()
        {
            var list = new List<PrinterInfo>();
            try
            {
                // Job counts are read once before the loop, so every printer shares one snapshot.
                // If that query fails the dictionary is empty and every printer shows 0 jobs.
                var jobs = JobCounts();
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        // Each WMI object is disposed once its fields are copied out.
                        using (mo)
                        {
                            string name = Str(mo, "Name");
                            var p = new PrinterInfo
                            {
                                Name = name,
                                PortName = Str(mo, "PortName"),
                                DriverName = Str(mo, "DriverName"),
                                ShareName = Str(mo, "ShareName"),
                                Shared = Bool(mo, "Shared"),
                                IsDefault = Bool(mo, "Default"),
                                IsNetwork = Bool(mo, "Network"),
                                PrintProcessor = Str(mo, "PrintProcessor"),
                                DataType = Str(mo, "PrintJobDataType"),
                                WorkOffline = Bool(mo, "WorkOffline"),
                                // PrinterState carries the PRINTER_STATUS flags; 1 is paused.
                                Paused = (Convert.ToUInt32(mo["PrinterState"] ?? 0u) & 1u) != 0
                            };
                            // ServerName wins; a network printer without one falls back to its own
                            // name, so Name "\\srv01\laser" gives ShareServer "srv01". A local
                            // printer with no ServerName gets null.
                            p.ShareServer = ServerOf(Str(mo, "ServerName")) ?? (p.IsNetwork ? ServerOf(name) : null);
                            int n;
                            // The lookup is case-insensitive through the dictionary's comparer; a
                            // printer with no jobs, or with a null name, gets 0.
                            p.JobCount = name != null && jobs.TryGetValue(name, out n) ? n : 0;
                            list.Add(p);
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Warn("枚举打印机失败: " + ex.Message); }
            return list;
        }

        public static List<PrinterDriverInfo> GetPrinterDrivers()
        {
            var list = new List<PrinterDriverInfo>();
            try
            {
                // Collects the driver names used by current printers, ignoring case. This runs a
                // full GetPrinters, job counts included. If listing printers fails the set is
                // empty and every driver reads as not in use.
                var used = new HashSet<string>(GetPrinters().Where(p => !string.IsNullOrEmpty(p.DriverName))
                    .Select(p => p.DriverName), StringComparer.OrdinalIgnoreCase);
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PrinterDriver"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        using (mo)
                        {
                            string name = Str(mo, "Name");
                            // Only the part of the driver name before the first comma is compared,
                            // so "Foo Driver,3,Windows x64" is in use when a printer names "Foo
                            // Driver".
                            list.Add(new PrinterDriverInfo
                            {
                                Name = name,
                                Version = Str(mo, "Version"),
                                Environment = Str(mo, "SupportedPlatform"),
                                DriverPath = Str(mo, "DriverPath"),
                                IsInUse = !string.IsNullOrEmpty(name) && used.Contains(name.Split(',')[0])
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Warn("枚举打印驱动失败: " + ex.Message); }
            return list;
        }

        /// <summary>Newest events of the print service's Admin log first, at most max.</summary>
        public static List<PrintEventInfo> GetRecentPrintEvents(int max)
        {
            // Any failure, including a missing log, gives an empty list; events read before the
            // failure are dropped.
            try { return ReadPrintEvents(max); }
            catch (Exception ex)
            {
                Logger.Warn("读取打印服务日志失败: " + ex.Message);
                return new List<PrintEventInfo>();
            }
        }

        /// <summary>
        /// Kept apart so that a runtime without the event log reader (Mono) fails inside the
        /// caller's try, and not when the caller is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<PrintEventInfo> ReadPrintEvents(int max)
        {
            var list = new List<PrintEventInfo>();
            // ReverseDirection reads newest first, so stopping at max keeps the most recent
            // events.
            var query = new EventLogQuery(PrintServiceLog, PathType.LogName) { ReverseDirection = true };
            using (var reader = new EventLogReader(query))
            {
                EventRecord record;
                // A max of zero or less returns an empty list without reading anything; otherwise
                // the loop also ends when the log runs out.
                while (list.Count < max && (record = reader.ReadEvent()) != null)
                {
                    using (record)
                    {
                        string message = SafeDescription(record);
                        Match m = CodePattern.Match(message);
                        // An event with no creation time gets DateTime.MinValue, and ErrorCode
                        // stays empty when the message has no match.
                        list.Add(new PrintEventInfo
                        {
                            Time = record.TimeCreated ?? DateTime.MinValue,
                            Level = SafeLevel(record),
                            ErrorCode = m.Success ? m.Value : string.Empty,
                            Message = message
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>Sets or clears "use printer offline"; going online also resumes a paused printer.</summary>
        public static bool SetPrinterOffline(string name, bool offline)
        {
            try
            {
                using (var mo = FindPrinter(name))
                {
                    // An unknown or empty name returns false with nothing changed.
                    if (mo == null) return false;
                    mo["WorkOffline"] = offline;
                    mo.Put();
                    // Put writes WorkOffline first; Resume runs only when going online, and its
                    // return value is ignored.
                    if (!offline) mo.InvokeMethod("Resume", null);
                    return true;
                }
            }
            catch (Exception ex) { Logger.Warn("设置打印机联机状态失败 " + name + ": " + ex.Message); return false; }
        }

        public static bool CancelAllJobs(string name)
        {
            try
            {
                using (var mo = FindPrinter(name))
                {
                    if (mo == null) return false;
                    object rc = mo.InvokeMethod("CancelAllJobs", null);
                    // A null or zero return value counts as success; any other code gives false.
                    return rc == null || Convert.ToInt32(rc) == 0;
                }
            }
            catch (Exception ex) { Logger.Warn("取消打印任务失败 " + name + ": " + ex.Message); return false; }
        }

        /// <summary>
        /// Sets data type RAW and processor winprint on each named printer, reports each and
        /// returns how many were changed.
        /// </summary>
        public static int ResetPrintProcessor(List<string> names, Action<string> report)
        {
            int changed = 0;
            // A null list is treated as empty, so the result is 0.
            foreach (var name in names ?? new List<string>())
            {
                try
                {
                    using (var mo = FindPrinter(name))
                    {
                        // Unknown names are skipped without a log line and are not counted.
                        if (mo == null) continue;
                        mo["PrintJobDataType"] = "RAW";
                        mo["PrintProcessor"] = "winprint";
                        // Both properties go back in one Put, and the count and report follow only
                        // a successful Put. A failure on one printer is logged and the loop moves
                        // on.
                        mo.Put();
                        changed++;
                        if (report != null) report("已重置打印处理器: " + name + " → winprint / RAW");
                    }
                }
                catch (Exception ex) { Logger.Warn("重置打印处理器失败 " + name + ": " + ex.Message); }
            }
            return changed;
        }

        private static Dictionary<string, int> JobCounts()
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PrintJob"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        using (mo)
                        {
                            // A job's Name is "<printer>, <job id>".
                            string jobName = Str(mo, "Name") ?? string.Empty;
                            // LastIndexOf keeps commas inside the printer name, so "Office, 2nd
                            // floor, 17" gives "Office, 2nd floor". A name with no comma, or with
                            // a comma only at the start, is used whole.
                            int comma = jobName.LastIndexOf(',');
                            string printer = comma > 0 ? jobName.Substring(0, comma) : jobName;
                            int n;
                            counts[printer] = counts.TryGetValue(printer, out n) ? n + 1 : 1;
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Warn("枚举打印任务失败: " + ex.Message); }
            return counts;
        }

        private static ManagementObject FindPrinter(string name)
        {
            // An empty name returns null without running the query.
            if (string.IsNullOrEmpty(name)) return null;
            // WQL takes no parameters, so the name is matched here rather than in the query text.
            ManagementObject found = null;
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject mo in results)
                {
                    // The first case-insensitive match is returned undisposed, and the caller must
                    // dispose it. Every other object, later duplicates included, is disposed here.
                    if (found == null && string.Equals(Str(mo, "Name"), name, StringComparison.OrdinalIgnoreCase)) found = mo;
                    else mo.Dispose();
                }
            }
            return found;
        }

        /// <summary>"\\server\share" or "\\server" gives "server"; anything else gives null.</summary>
        private static string ServerOf(string unc)
        {
            if (string.IsNullOrEmpty(unc) || !unc.StartsWith(@"\\")) return null;
            // Takes the text up to the next backslash, so "\\srv01\laser" gives "srv01", while
            // "\\\laser" leaves an empty host and returns null.
            string host = unc.Substring(2).Split('\\')[0].Trim();
            return host.Length == 0 ? null : host;
        }

        private static string Str(ManagementBaseObject mo, string property)
        {
            // Any error reading the property, such as one the class does not define, gives null.
            try { object v = mo[property]; return v == null ? null : Convert.ToString(v); }
            catch { return null; }
        }

        private static bool Bool(ManagementBaseObject mo, string property)
        {
            // Non-boolean values go through Convert.ToBoolean; if that throws, the result is
            // false.
            try { object v = mo[property]; return v != null && Convert.ToBoolean(v); }
            catch { return false; }
        }

        private static string SafeDescription(EventRecord record)
        {
            // A failed or null description becomes an empty string, so CodePattern always gets a
            // string to search.
            try { return record.FormatDescription() ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static string SafeLevel(EventRecord record)
        {
            // Falls back to the numeric level, such as "2", when the display name is null or
            // cannot be read.
            try { return record.LevelDisplayName ?? Convert.ToString(record.Level); }
            catch { return Convert.ToString(record.Level); }
        }
    }
}
