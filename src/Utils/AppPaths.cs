/*
 * Builds the program's folder paths under the machine-wide application data folder. Every getter
 * passes its path through Ensure, so reading a path also creates that folder, and each subfolder
 * getter reads Root first, which creates the parent too.
 */
using System;
using System.IO;

namespace PrinterRepairAssistant.Utils
{
    /// <summary>
    /// The program's folders under the common application data folder; each is created when read.
    /// </summary>
    public static class AppPaths
    {
        public static string Root
        {
            get { return Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrinterRepairAssistant")); }
        }

        public static string Logs { get { return Ensure(Path.Combine(Root, "Logs")); } }
        public static string Backups { get { return Ensure(Path.Combine(Root, "Backups")); } }
        public static string Reports { get { return Ensure(Path.Combine(Root, "Reports")); } }
        public static string Scripts { get { return Ensure(Path.Combine(Root, "Scripts")); } }
        public static string Data { get { return Ensure(Path.Combine(Root, "Data")); } }

        private static string Ensure(string dir)
        {
            // CreateDirectory does nothing when the folder already exists, so every read can
            // safely call it again.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
