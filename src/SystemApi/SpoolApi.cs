using System;
using System.IO;
using System.Linq;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// The spooler's job folder: counting, moving out and back the job files, and resetting the
    /// folder's permissions.
    /// </summary>
    public static class SpoolApi
    {
        private static string SystemRoot
        {
            get { return Environment.GetEnvironmentVariable("SystemRoot") ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows); }
        }

        public static string PrintersPath { get { return Path.Combine(SystemRoot, "System32", "spool", "PRINTERS"); } }

        /// <summary>Job files (*.SPL and *.SHD) in the spool folder; 0 when it is missing.</summary>
        public static int QueueFileCount()
        {
            return JobFiles(PrintersPath).Length;
        }

        /// <summary>Moves the job files into dir and returns how many were moved.</summary>
        public static int SnapshotQueueFiles(string dir)
        {
            Directory.CreateDirectory(dir);
            return Move(PrintersPath, dir);
        }

        /// <summary>Moves the job files kept in dir back into the spool folder.</summary>
        public static int RestoreQueueFiles(string dir)
        {
            Directory.CreateDirectory(PrintersPath);
            return Move(dir, PrintersPath);
        }

        /// <summary>icacls &lt;SystemRoot&gt;\System32\spool /reset /T /C /Q.</summary>
        public static bool ResetSpoolPermissions()
        {
            string spool = Path.Combine(SystemRoot, "System32", "spool");
            return ProcessRunner.Run("icacls.exe", "\"" + spool + "\" /reset /T /C /Q", 120000, true).Success;
        }

        private static int Move(string from, string to)
        {
            int moved = 0;
            foreach (string file in JobFiles(from))
            {
                try
                {
                    string dest = Path.Combine(to, Path.GetFileName(file));
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(file, dest);
                    moved++;
                }
                catch (Exception ex) { Logger.Warn("移动后台文件失败 " + file + ": " + ex.Message); }
            }
            return moved;
        }

        private static string[] JobFiles(string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return new string[0];
                return Directory.GetFiles(dir).Where(f =>
                    string.Equals(Path.GetExtension(f), ".SPL", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetExtension(f), ".SHD", StringComparison.OrdinalIgnoreCase)).ToArray();
            }
            catch (Exception ex)
            {
                Logger.Warn("读取后台文件失败: " + ex.Message);
                return new string[0];
            }
        }
    }
}
