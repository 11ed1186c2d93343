using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PrinterRepairAssistant.Utils
{
    /// <summary>
    /// Writes each entry as one line to a daily file under AppPaths.Logs and hands it to every
    /// subscriber. Thread-safe, and it never throws.
    /// </summary>
    public static class Logger
    {
        private static readonly object _sync = new object();
        private static readonly List<Action<LogEntry>> _subscribers = new List<Action<LogEntry>>();

        /// <summary>
        /// The format is applied only when arguments are given, so messages that carry braces,
        /// such as "{server}", are written as they are.
        /// </summary>
        public static void Debug(string format, params object[] args) { Write(LogLevel.Debug, Format(format, args)); }
        public static void Info(string format, params object[] args) { Write(LogLevel.Info, Format(format, args)); }
        public static void Warn(string format, params object[] args) { Write(LogLevel.Warn, Format(format, args)); }

        public static void Error(string message, Exception ex = null)
        {
            Write(LogLevel.Error, ex == null ? message : message + ": " + ex);
        }

        public static void Subscribe(Action<LogEntry> subscriber)
        {
            if (subscriber == null) return;
            lock (_sync) { _subscribers.Add(subscriber); }
        }

        private static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0) return format;
            try { return string.Format(format, args); }
            catch (FormatException) { return format + " " + string.Join(" ", args); }
        }

        private static void Write(LogLevel level, string message)
        {
            var entry = new LogEntry { Time = DateTime.Now, Level = level, Message = message };
            Action<LogEntry>[] subscribers;
            lock (_sync)
            {
                try
                {
                    string file = Path.Combine(AppPaths.Logs, string.Format("log_{0:yyyyMMdd}.txt", entry.Time));
                    string line = entry.ToString().Replace("\r", " ").Replace("\n", " ");
                    File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
                subscribers = _subscribers.ToArray();
            }
            foreach (var s in subscribers)
            {
                try { s(entry); } catch { }
            }
        }
    }
}
