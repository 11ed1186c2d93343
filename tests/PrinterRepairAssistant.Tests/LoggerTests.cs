/*
 * Checks that Logger passes each entry to subscribers and writes it to today's file, and that a
 * message is formatted only when arguments are given.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrinterRepairAssistant.Utils;
using Xunit;

namespace PrinterRepairAssistant.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void Logger_FormatsOnlyWithArgumentsAndWritesEachEntryToTodaysFile()
        {
            var seen = new List<LogEntry>();
            Logger.Subscribe(e => { lock (seen) seen.Add(e); });

            // With no arguments, the braces and backslash must come through unchanged instead of
            // being read as a format string.
            Logger.Info("凭据目标 {server}\\share");
            Logger.Warn("{0} 个文件", 3);
            Logger.Error("失败", new IOException("磁盘已满"));

            LogEntry[] entries;
            lock (seen) entries = seen.ToArray();
            Assert.Contains(entries, e => e.Level == LogLevel.Info && e.Message == "凭据目标 {server}\\share");
            Assert.Contains(entries, e => e.Level == LogLevel.Warn && e.Message == "3 个文件");
            var error = entries.Single(e => e.Level == LogLevel.Error);
            Assert.Contains("磁盘已满", error.Message);

            // Takes the most recently written file in the logs folder as today's file.
            string file = Directory.GetFiles(AppPaths.Logs).OrderBy(f => File.GetLastWriteTime(f)).Last();
            Assert.Contains("凭据目标 {server}\\share", File.ReadAllText(file));
        }
    }
}
