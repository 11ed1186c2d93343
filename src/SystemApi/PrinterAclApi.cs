/*
 * Checks and repairs whether the Everyone group may print to a local printer by working on its
 * security descriptor through the spooler API. ReadSd opens the printer, fetches the level 3 info
 * and copies the descriptor into a managed RawSecurityDescriptor; HasEveryonePrint scans its DACL.
 * EnsureEveryonePrint appends an allow ACE and writes the descriptor back through the same open
 * handle. ReadSd hands the printer handle and unmanaged buffer back to its caller, which must
 * close and free them in a finally block even when null is returned.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// 打印机本地 ACL 操作：缺少 Everyone「打印」权限会导致客户端打印被拒绝。
    /// 本类用 OpenPrinter(PRINTER_ALL_ACCESS) +
    /// GetPrinter(Level 3) + SetPrinter(Level 3) 读取并补回安全描述符中缺失的 ACE。
    /// </summary>
    public static class PrinterAclApi
    {
        private const uint PRINTER_ALL_ACCESS = 0x000F000C;
        private const uint PRINTER_ACCESS_USE = 0x00000008;
        private const uint READ_CONTROL = 0x00020000;

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int command);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public uint DesiredAccess;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PRINTER_INFO_3
        {
            public IntPtr pSecurityDescriptor;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int GetSecurityDescriptorLength(IntPtr pSecurityDescriptor);

        /// <summary>
        /// Returns null on any failure; hPrinter and buffer are out parameters so the caller can
        /// release whatever was allocated before the failure.
        /// </summary>
        private static RawSecurityDescriptor ReadSd(string printerName, out IntPtr hPrinter, out IntPtr buffer)
        {
            hPrinter = IntPtr.Zero;
            buffer = IntPtr.Zero;

            // Full access is requested because the same handle is later used by SetPrinter to
            // write the descriptor, not just to read it.
            var defaults = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ALL_ACCESS };
            var pDefaults = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PRINTER_DEFAULTS)));
            try
            {
                Marshal.StructureToPtr(defaults, pDefaults, false);
                if (!OpenPrinter(printerName, out hPrinter, pDefaults))
                {
                    Logger.Warn("打开打印机失败: {0} err={1}", printerName, Marshal.GetLastWin32Error());
                    hPrinter = IntPtr.Zero;
                    return null;
                }
            }
            finally { Marshal.FreeHGlobal(pDefaults); }

            int needed;
            // Size query: this first call passes no buffer and only fills needed; a needed of zero
            // means the spooler returned nothing usable.
            GetPrinter(hPrinter, 3, IntPtr.Zero, 0, out needed);
            if (needed <= 0) return null;

            buffer = Marshal.AllocHGlobal(needed);
            if (!GetPrinter(hPrinter, 3, buffer, needed, out needed))
            {
                Logger.Warn("读取打印机安全描述符失败: {0} err={1}", printerName, Marshal.GetLastWin32Error());
                return null;
            }

            var info = (PRINTER_INFO_3)Marshal.PtrToStructure(buffer, typeof(PRINTER_INFO_3));
            if (info.pSecurityDescriptor == IntPtr.Zero) return null;

            // PRINTER_INFO_3 holds just a pointer, so the descriptor's own length is read to know
            // how many bytes to copy.
            int sdLen = GetSecurityDescriptorLength(info.pSecurityDescriptor);
            if (sdLen <= 0) return null;

            var sdBytes = new byte[sdLen];
            Marshal.Copy(info.pSecurityDescriptor, sdBytes, 0, sdLen);
            // The copy lets the managed descriptor outlive the unmanaged buffer that the caller
            // frees.
            return new RawSecurityDescriptor(sdBytes, 0);
        }

        private static bool HasEveryonePrint(RawSecurityDescriptor sd)
        {
            if (sd == null) return false;
            var dacl = sd.DiscretionaryAcl;
            // No DACL grants everyone full access, printing included.
            if (dacl == null) return true;
            var world = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            for (int i = 0; i < dacl.Count; i++)
            {
                // Only allow ACEs for the world SID are counted, and the mask must contain every
                // PRINTER_ACCESS_USE bit; other ACE kinds are passed over.
                var ace = dacl[i] as CommonAce;
                if (ace == null) continue;
                if (ace.AceType == AceType.AccessAllowed
                    && ace.SecurityIdentifier.Equals(world)
                    && (ace.AccessMask & PRINTER_ACCESS_USE) == PRINTER_ACCESS_USE)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 检测 Everyone 是否对指定打印机拥有「打印」权限。
        /// 返回 true=已有，false=缺失，null=无法读取（权限不足/打印机不存在）
        /// </summary>
        public static bool? EveryoneHasPrint(string printerName)
        {
            // Both pointers start at zero so the finally block can tell which resources ReadSd
            // actually allocated.
            IntPtr ph = IntPtr.Zero, buf = IntPtr.Zero;
            try
            {
                var sd = ReadSd(printerName, out ph, out buf);
                if (sd == null) return null;
                return HasEveryonePrint(sd);
            }
            catch (Exception ex)
            {
                Logger.Warn("检测打印机 ACL 异常: " + ex.Message);
                return null;
            }
            finally
            {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                if (ph != IntPtr.Zero) ClosePrinter(ph);
            }
        }

        /// <summary>
        /// 确保 Everyone 对指定打印机拥有「打印」权限（在现有 DACL 上追加缺失的 ACE）。
        /// 返回 true=已修复或本就存在，false=失败。
        /// </summary>
        public static bool EnsureEveryonePrint(string printerName)
        {
            if (string.IsNullOrEmpty(printerName)) return false;

            IntPtr ph = IntPtr.Zero, buf = IntPtr.Zero, mem = IntPtr.Zero, pi = IntPtr.Zero;
            try
            {
                var sd = ReadSd(printerName, out ph, out buf);
                if (sd == null) return false;

                if (HasEveryonePrint(sd)) return true;

                // A descriptor without a DACL already grants printing and returned above.
                var dacl = sd.DiscretionaryAcl ?? new RawAcl(GenericAcl.AclRevision, 4);
                var world = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                var newAce = new CommonAce(
                    AceFlags.None,
                    AceQualifier.AccessAllowed,
                    (int)(PRINTER_ACCESS_USE | READ_CONTROL),
                    world,
                    false, null);
                // Inserting at index Count appends the ACE after all existing entries, leaving
                // their order untouched.
                dacl.InsertAce(dacl.Count, newAce);
                sd.DiscretionaryAcl = dacl;

                // SetPrinter expects an unmanaged self-relative descriptor, so the edited
                // descriptor is serialized into bytes and copied into native memory referenced by
                // a fresh PRINTER_INFO_3.
                byte[] binary = new byte[sd.BinaryLength];
                sd.GetBinaryForm(binary, 0);
                mem = Marshal.AllocHGlobal(binary.Length);
                Marshal.Copy(binary, 0, mem, binary.Length);

                var info3 = new PRINTER_INFO_3 { pSecurityDescriptor = mem };
                pi = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PRINTER_INFO_3)));
                Marshal.StructureToPtr(info3, pi, false);

                if (!SetPrinter(ph, 3, pi, 0))
                {
                    Logger.Warn("写入打印机 ACL 失败: {0} err={1}", printerName, Marshal.GetLastWin32Error());
                    return false;
                }

                Logger.Info("已为打印机补充 Everyone「打印」权限: " + printerName);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("设置打印机 ACL 异常: " + ex.Message);
                return false;
            }
            finally
            {
                // Every allocation made on any path is released here, and the printer handle is
                // closed last.
                if (pi != IntPtr.Zero) Marshal.FreeHGlobal(pi);
                if (mem != IntPtr.Zero) Marshal.FreeHGlobal(mem);
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                if (ph != IntPtr.Zero) ClosePrinter(ph);
            }
        }
    }
}
