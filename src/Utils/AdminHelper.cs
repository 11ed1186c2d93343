using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

namespace PrinterRepairAssistant.Utils
{
    public static class AdminHelper
    {
        /// <summary>Whether this process runs in the Administrator role; false on any error.</summary>
        public static bool IsAdministrator()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts this exe again elevated ("runas") with the same arguments. A refused prompt is
        /// logged.
        /// </summary>
        public static void RestartElevated()
        {
            try
            {
                var args = Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\"");
                Process.Start(new ProcessStartInfo
                {
                    FileName = Process.GetCurrentProcess().MainModule.FileName,
                    Arguments = string.Join(" ", args),
                    UseShellExecute = true,
                    Verb = "runas"
                });
            }
            catch (Exception ex)
            {
                Logger.Warn("以管理员身份重启被拒绝或失败: " + ex.Message);
            }
        }
    }
}
