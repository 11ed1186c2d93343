/*
 * Reports facts about the running Windows system. Version checks come from Environment.OSVersion,
 * product and build strings from the CurrentVersion registry key, and the installed .NET Framework
 * from its Release value. It also lists local IPv4 addresses and switches UI text between Chinese
 * and English. Every property is recomputed on each read, so registry and network lookups repeat.
 * Description and Summary assemble these values into display text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;

namespace PrinterRepairAssistant.Utils
{
    public static class OsInfo
    {
        public static Version Version => Environment.OSVersion.Version;
        public static int Major => Version.Major;
        public static int Minor => Version.Minor;
        /// <summary>
        /// Major and minor are joined and parsed with the invariant culture, so 6.1 gives 6.1f
        /// whatever the user's decimal separator. The version checks below compare against this
        /// value.
        /// </summary>
        public static float MajorMinor => float.Parse(Major + "." + Minor, CultureInfo.InvariantCulture);

        public static string ProductName => GetRegValue("ProductName");
        public static string BuildLabEx => GetRegValue("BuildLabEx");
        public static string ReleaseId => GetRegValue("ReleaseId");
        public static string CurrentBuild => GetRegValue("CurrentBuild");

        public static bool IsWin7OrBelow => MajorMinor < 6.2f;
        public static bool IsWin8Or81 => MajorMinor >= 6.2f && MajorMinor < 10.0f;
        public static bool IsWin10Or11 => MajorMinor >= 10.0f;
        /// <summary>
        /// Windows 11 keeps major version 10, so build 22000 or above is what tells it apart.
        /// </summary>
        public static bool IsWin11 => MajorMinor >= 10.0f && Version.Build >= 22000;

        public static bool IsChinese
        {
            get
            {
                // Culture names such as zh-CN or zh-TW select Chinese. If reading the culture
                // throws, Chinese is assumed.
                try { return CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase); }
                catch { return true; }
            }
        }

        public static string Description
        {
            get
            {
                string s = ProductName;
                // Builds ProductName, then " (Build n)" when CurrentBuild is known, then the OS
                // bitness, which is independent of this process's bitness.
                if (!string.IsNullOrEmpty(CurrentBuild)) s += " (Build " + CurrentBuild + ")";
                s += Environment.Is64BitOperatingSystem ? "  x64" : "  x86";
                return s;
            }
        }

        public static string ComputerName => Environment.MachineName;
        public static string LocalIpText
        {
            get
            {
                try
                {
                    // Keeps distinct IPv4 unicast addresses of interfaces that are up, excluding
                    // loopback, tunnel and 169.254 self-assigned addresses. An empty result and an
                    // exception give different fallback texts.
                    var ips = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                    n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                        .Select(a => a.Address)
                        .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                        .Where(a => !IsLinkLocal(a.ToString()))
                        .Select(a => a.ToString())
                        .Distinct()
                        .ToList();
                    return ips.Count > 0 ? string.Join("、", ips.ToArray()) : "未获取到";
                }
                catch { return "未知"; }
            }
        }

        private static bool IsLinkLocal(string ip)
        {
            return ip.StartsWith("169.254.", StringComparison.Ordinal);
        }
        public static string DotNetVersionText
        {
            get
            {
                int rel = GetDword(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release");
                string v = DotNetReleaseToVersion(rel);
                // Release 528040 prints ".NET Framework 4.8 (Release 528040)". A missing key reads
                // as 0, and both parts then say not detected.
                return $"{v} ({(rel > 0 ? "Release " + rel : "未知")})";
            }
        }

        /// <summary>
        /// Uses the same threshold as the 4.8 entry below, so 4.8.1 also counts.
        /// </summary>
        public static bool HasDotNet48 => GetDword(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release") >= 528040;

        private static string DotNetReleaseToVersion(int release)
        {
            // Thresholds are checked from highest down, so the first match is the newest version
            // reached. Any positive value below 393295 is reported only as 4.x.
            if (release >= 533320) return ".NET Framework 4.8.1+";
            if (release >= 528040) return ".NET Framework 4.8";
            if (release >= 461808) return ".NET Framework 4.7.2";
            if (release >= 461308) return ".NET Framework 4.7.1";
            if (release >= 460798) return ".NET Framework 4.7";
            if (release >= 394802) return ".NET Framework 4.6.2";
            if (release >= 394254) return ".NET Framework 4.6.1";
            if (release >= 393295) return ".NET Framework 4.6";
            if (release > 0)       return ".NET Framework 4.x";
            return "未检测到";
        }

        public static string Localized(string chinese, string english)
        {
            return IsChinese ? chinese : english;
        }

        /// <summary>
        /// These display names follow the UI language through Localized.
        /// </summary>
        public static string NetworkDiscoveryGroup => Localized("网络发现", "Network Discovery");
        public static string FileAndPrinterSharingGroup => Localized("文件和打印机共享", "File and Printer Sharing");

        private static string GetRegValue(string name)
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // A missing key falls back to the full OSVersion string. A missing value gives
                    // an empty string, which Description and Summary test for.
                    return k == null ? Environment.OSVersion.VersionString : Convert.ToString(k.GetValue(name));
                }
            }
            catch { return Environment.OSVersion.VersionString; }
        }

        private static int GetDword(string path, string name)
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (k == null) return 0;
                    object v = k.GetValue(name);
                    // Returns 0 for a missing key, a missing value, or any read or conversion
                    // error; callers treat 0 as not installed.
                    return v == null ? 0 : Convert.ToInt32(v);
                }
            }
            catch { return 0; }
        }

        public static string Summary()
        {
            var sb = new StringBuilder();
            sb.AppendLine("操作系统: " + Description);
            if (!string.IsNullOrEmpty(BuildLabEx))
                sb.AppendLine("内部版本: " + BuildLabEx);
            sb.AppendLine(".NET Framework: " + DotNetVersionText);
            // Reports process bitness, unlike the OS bitness in Description, so a 32-bit process
            // on 64-bit Windows shows both.
            sb.AppendLine("架构: " + (Environment.Is64BitProcess ? "64 位进程" : "32 位进程"));
            sb.AppendLine("计算机名: " + Environment.MachineName);
            sb.AppendLine("当前用户: " + Environment.UserDomainName + "\\" + Environment.UserName);
            return sb.ToString();
        }
    }
}
