using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// Opens a shared printer by its UNC path to tell whether it can be reached.
    /// </summary>
    public static class WnetApi
    {
        private const int ErrorNotSupported = 50;

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);

        /// <summary>0 when the shared printer opens, else the Win32 error code.</summary>
        public static int TestPrinterShare(string unc)
        {
            try
            {
                IntPtr handle;
                if (!OpenPrinter(unc, out handle, IntPtr.Zero)) return Marshal.GetLastWin32Error();
                ClosePrinter(handle);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Warn("打开共享打印机失败 " + unc + ": " + ex.Message);
                return ErrorNotSupported;
            }
        }

        /// <summary>The system's text for a Win32 error code.</summary>
        public static string MessageOf(int code)
        {
            try { return new Win32Exception(code).Message; }
            catch { return "错误 " + code; }
        }
    }
}
