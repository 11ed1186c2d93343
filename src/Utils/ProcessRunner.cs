/*
 * Runs external programs with both output streams captured and returns a CommandResult holding the
 * exit code, the text and a timeout flag. Run is the core. RunCmd wraps a command for cmd.exe, and
 * RunPowerShell writes a script to a temporary .ps1 file, runs it and deletes it. Start failures
 * are not thrown; they are reported as exit code -1 with the exception message in Error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PrinterRepairAssistant.Utils
{
    public class CommandResult
    {
        public int ExitCode { get; set; }
        public string Output { get; set; }
        public string Error { get; set; }
        public bool TimedOut { get; set; }
        /// <summary>
        /// A killed process counts as failed even if it reported exit code 0.
        /// </summary>
        public bool Success => ExitCode == 0 && !TimedOut;
        public string All => Output + Environment.NewLine + Error;
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("ExitCode=" + ExitCode);
            if (!string.IsNullOrWhiteSpace(Output)) sb.AppendLine(Output.Trim());
            if (!string.IsNullOrWhiteSpace(Error)) sb.AppendLine("ERR: " + Error.Trim());
            return sb.ToString().Trim();
        }
    }

    public static class ProcessRunner
    {
        public static CommandResult Run(string file, string args)
        {
            return Run(file, args, 60000, true, true);
        }

        public static CommandResult Run(string file, string args, int timeoutMs, bool hidden, bool log = true)
        {
            // UseShellExecute must be false for redirection. Both streams are decoded with the
            // system default encoding.
            var psi = new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                CreateNoWindow = hidden,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                StandardOutputEncoding = Encoding.Default,
                StandardErrorEncoding = Encoding.Default
            };
            if (log) Logger.Debug("执行: " + file + " " + args);
            var result = new CommandResult();
            try
            {
                using (var p = new Process { StartInfo = psi })
                {
                    var stdout = new StringBuilder();
                    var stderr = new StringBuilder();
                    // Both streams drain asynchronously, so a child that fills one pipe cannot
                    // stall while the other is being read.
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // A timeout of zero or less means 60 seconds.
                    if (!p.WaitForExit(timeoutMs <= 0 ? 60000 : timeoutMs))
                    {
                        result.TimedOut = true;
                        try { p.Kill(); } catch { }
                        // If the process still has not exited after this wait, reading ExitCode
                        // below throws, and the catch reports -1 while TimedOut stays true.
                        p.WaitForExit(3000);
                    }
                    // 异步事件完成后再读取输出，避免尾部日志丢失；超时后不再无限等待，
                    // 因为仍持有输出管道的子进程会让它永不返回
                    else p.WaitForExit();
                    result.ExitCode = p.ExitCode;
                    result.Output = stdout.ToString();
                    result.Error = stderr.ToString();
                }
            }
            catch (Exception ex)
            {
                result.ExitCode = -1;
                // Output stays null here; callers that check with IsNullOrWhiteSpace treat that as
                // no output.
                result.Error = ex.Message;
            }
            if (log) Logger.Debug("结果: " + result);
            return result;
        }

        public static CommandResult RunCmd(string command, int timeoutMs = 60000)
        {
            // cmd /c strips the outer quotes and keeps the inner ones as they are.
            return Run("cmd.exe", "/c \"" + command + "\"", timeoutMs, true);
        }

        public static CommandResult RunPowerShell(string script, int timeoutMs = 180000)
        {
            string f = Path.Combine(AppPaths.Scripts, $"ps_{DateTime.Now:HHmmss_fff}.ps1");
            // The script is written as UTF-8 with a byte order mark so that Windows PowerShell
            // reads non-ASCII text correctly. The file name carries the time down to milliseconds.
            File.WriteAllText(f, script, new UTF8Encoding(true));
            CommandResult r = Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + f + "\"", timeoutMs, true);
            // The script file is removed whether or not the run succeeded, and a failed delete is
            // ignored.
            try { File.Delete(f); } catch { }
            return r;
        }
    }
}
