/*
 * Manages driver store packages and installed printer drivers through pnputil.exe, PowerShell and
 * printui. EnumDrivers runs pnputil's enumeration and parses its block-per-package text, with
 * English or Chinese labels, into DriverPackageInfo records. It then flags the ones that look
 * printer-related. Deleting and adding a package try the current pnputil syntax first and fall
 * back to the legacy switches on failure. RemovePrinterDriver tries the Remove-PrinterDriver
 * cmdlet on Windows 8 and later, and falls back to printui, which is the only path on older
 * systems.
 */
using System;
using System.Collections.Generic;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.SystemApi
{
    public class DriverPackageInfo
    {
        public string PublishedName { get; set; }    // oem12.inf
        public string OriginalName { get; set; }     // xxx.inf（原始文件）
        public string Provider { get; set; }         // 提供程序
        public string ClassName { get; set; }        // 类（Printer 等）
        public string Version { get; set; }
        public string Signer { get; set; }
        public bool IsPrinterRelated { get; set; }
        public override string ToString() { return $"{PublishedName}  {Provider}  {ClassName}"; }
    }

    // 驱动存储（DriverStore）与打印机驱动管理封装。
    // - 枚举：pnputil（Win7/8/10/11 通用）
    // - 删除驱动存储包：pnputil /delete-driver（Win7: /F /Force）
    // - 删除打印机驱动：优先 Remove-PrinterDriver（有时 Win7 无该 cmdlet），失败则 printui 兜底
    public static class DriverStoreApi
    {
        public static List<DriverPackageInfo> EnumDrivers()
        {
            var list = new List<DriverPackageInfo>();
            string args = OsInfo.IsWin7OrBelow ? "-e" : "/enum-drivers";
            CommandResult r = ProcessRunner.Run("pnputil.exe", args, 180000, true, true);
            // The legacy -e switch is tried when the first run failed, e.g. printing the usage text
            // of a utility without /enum-drivers, or printed nothing.
            if (!r.Success || string.IsNullOrWhiteSpace(r.Output))
                r = ProcessRunner.Run("pnputil.exe", "-e", 180000, true, true);
            // Empty output from both attempts means an empty list, not an error.
            if (string.IsNullOrWhiteSpace(r.Output)) return list;

            // 兼容中英文字段名，按第一个冒号分割取后半截
            DriverPackageInfo cur = null;
            // Each Published Name line starts a new record and flushes the previous one. Lines
            // before the first such line are skipped because cur is still null.
            foreach (string raw in r.Output.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // Prefixes are tested in this order. A bare "Class" prefix would also match "Class
                // GUID" lines, hence the exclusion on the class branch.
                if (StartsWithAny(line, "Published Name", "发布的名称"))
                {
                    Flush(list, cur);
                    // "Published Name: oem12.inf" gives "oem12.inf", because Value splits only at
                    // the first colon.
                    cur = new DriverPackageInfo { PublishedName = Value(line, ':') };
                }
                else if (cur == null) continue;
                else if (StartsWithAny(line, "Driver Package Provider", "驱动程序包提供程序", "Provider Name"))
                    cur.Provider = Value(line, ':');
                else if (StartsWithAny(line, "Class Name", "类名", "Class") && !StartsWithAny(line, "Class GUID"))
                    cur.ClassName = Value(line, ':');
                else if (StartsWithAny(line, "Driver Version", "驱动程序版本"))
                    cur.Version = Value(line, ':');
                else if (StartsWithAny(line, "Signer Name", "签名者名称"))
                    cur.Signer = Value(line, ':');
                else if (StartsWithAny(line, "Original Name", "原始名称"))
                    cur.OriginalName = Value(line, ':');
            }
            // Closes the final block. Flagging runs only after every record has all of its fields.
            Flush(list, cur);
            foreach (var d in list) d.IsPrinterRelated = IsPrinterClass(d);
            return list;
        }

        public static bool DeleteDriver(string publishedName)
        {
            if (string.IsNullOrEmpty(publishedName)) return false;
            // Win8+ 用 pnputil；Win7 不支持 /uninstall 也没问题（有 /F 强删）
            var r = ProcessRunner.Run("pnputil.exe", $"/delete-driver \"{publishedName}\" /uninstall /force", 300000, true, true);
            if (r.Success) return true;
            r = ProcessRunner.Run("pnputil.exe", $"-d \"{publishedName}\" /f", 300000, true, true);   // 兼容老命令
            return r.Success;
        }

        public static bool AddDriver(string infPath)
        {
            // A missing file returns false before any process is started.
            if (string.IsNullOrEmpty(infPath) || !System.IO.File.Exists(infPath)) return false;
            // This form stages and installs the package. On failure the legacy -i -a form is tried
            // with the same quoted path.
            var r = ProcessRunner.Run("pnputil.exe", $"/add-driver \"{infPath}\" /install", 300000, true, true);
            if (r.Success) return true;
            r = ProcessRunner.Run("pnputil.exe", $"-i -a \"{infPath}\"", 300000, true, true);
            return r.Success;
        }

        // 删除已安装的打印机驱动（Print Management 里显示的那种）
        public static bool RemovePrinterDriver(string driverName)
        {
            if (string.IsNullOrEmpty(driverName)) return false;
            if (!OsInfo.IsWin7OrBelow)
            {
                // Win8+ 正常可用 cmdlet
                CommandResult ps = ProcessRunner.RunPowerShell(
                    $"$ErrorActionPreference='Stop'; Remove-PrinterDriver -Name '{driverName.Replace("'", "''")}' " +
                    "-ErrorAction Stop; Write-Output 'OK'", 180000);
                // Success is judged by the printed OK, not the exit code: with
                // ErrorActionPreference set to Stop, a failure ends the script before Write-Output
                // runs. Single quotes are doubled for the PowerShell literal, so Lab's Printer
                // becomes 'Lab''s Printer'.
                if (ps.Output != null && ps.Output.Contains("OK")) return true;
                Logger.Warn("Remove-PrinterDriver 失败，改用 printui 兜底: " + driverName);
            }
            // printui 兜底（也是最兼容 Win7 的常规方案）
            string n = driverName.Split(',')[0].Trim();
            // Only the text before the first comma is passed, e.g. "Model X,3,Windows x64" becomes
            // "Model X". /dd deletes the driver named by /m, and /q suppresses dialogs.
            string arg = $"printui.dll,PrintUIEntry /dd /m \"{n}\" /q";
            var r = ProcessRunner.Run("rundll32.exe", arg, 60000, true, true);
            if (!r.Success) Logger.Warn("printui 删除驱动失败: " + n);
            return r.Success;
        }

        private static bool IsPrinterClass(DriverPackageInfo d)
        {
            string c = (d.ClassName ?? string.Empty).ToLowerInvariant();
            string p = (d.Provider ?? string.Empty).ToLowerInvariant();
            // Class names are lowercased first, so Printer and PrintQueue both match.
            if (c.Contains("printer") || c.Contains("printqueue")) return true;
            string[] vendors = { "hp", "canon", "epson", "brother", "xerox", "fuji", "kyocera", "lexmark", "lenovo", "ricoh", "panasonic", "sharp" };
            // Otherwise, a provider whose lowercased name contains any listed brand as a substring
            // counts as printer-related.
            foreach (var v in vendors) if (p.Contains(v)) return true;
            return false;
        }

        private static void Flush(List<DriverPackageInfo> list, DriverPackageInfo current)
        {
            // Blocks that never received a published name are not added.
            if (current != null && !string.IsNullOrEmpty(current.PublishedName)) list.Add(current);
        }

        private static bool StartsWithAny(string line, params string[] prefixes)
        {
            foreach (var p in prefixes)
                if (line.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string Value(string line, char sep)
        {
            int i = line.IndexOf(sep);
            return i >= 0 ? line.Substring(i + 1).Trim() : string.Empty;
        }
    }
}
