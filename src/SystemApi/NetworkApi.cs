/*
 * Wraps network checks used when diagnosing shared printing: ping, TCP port probes, listing a
 * host's shares by parsing `net view` output, and reading the local workgroup or domain through
 * PowerShell. The async variants only push the blocking versions onto the thread pool. The second
 * class in the file reads and rewrites the Category value of each network profile under HKLM;
 * failures are logged and turned into an empty list or false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// 网络 / 打印验证相关接口
    /// </summary>
    public static class NetworkProbe
    {
        /// <summary>同步 Ping</summary>
        public static PingResult Ping(string host, int timeoutMs = 3000)
        {
            // Any exception, such as an unresolvable host name, becomes a failed result carrying
            // the exception message instead of propagating to the caller.
            try
            {
                using (var p = new Ping())
                {
                    var reply = p.Send(host, timeoutMs);
                    if (reply == null) return new PingResult { Success = false, Message = "无响应" };
                    // Message holds the status name even on success, so callers can always show
                    // it; RoundTrip is only meaningful when Success is true.
                    return new PingResult
                    {
                        Success = reply.Status == IPStatus.Success,
                        RoundTrip = reply.RoundtripTime,
                        Address = reply.Address == null ? null : reply.Address.ToString(),
                        Message = reply.Status.ToString()
                    };
                }
            }
            catch (Exception ex)
            {
                return new PingResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>异步 Ping（后台线程，不阻塞 UI）</summary>
        public static Task<PingResult> PingAsync(string host, int timeoutMs = 3000)
        {
            // The same blocking Ping runs on a thread-pool thread, so its timeout and error
            // handling are unchanged.
            return Task.Run(() => Ping(host, timeoutMs));
        }

        /// <summary>端口探测（带超时）</summary>
        public static bool IsPortOpen(string host, int port, int timeoutMs = 2000)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    var ar = c.BeginConnect(host, port, null, null);
                    // WaitOne returns false once the timeout elapses without the connect
                    // finishing; disposing the client then abandons the pending attempt.
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                    // A refused connection still signals the wait handle, so Connected is checked
                    // before EndConnect to report it as closed without relying on the exception.
                    if (!c.Connected) return false;
                    c.EndConnect(ar);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>异步端口探测</summary>
        public static Task<bool> IsPortOpenAsync(string host, int port, int timeoutMs = 2000)
        {
            return Task.Run(() => IsPortOpen(host, port, timeoutMs));
        }

        /// <summary>探测常见打印端口（SMB 445 / NetBIOS 139 / RPC 135）</summary>
        public static List<PortProbeResult> ProbePrintPorts(string host)
        {
            var ports = new[]
            {
                new PortProbeResult { Port = 445, Service = "SMB 文件/打印共享" },
                new PortProbeResult { Port = 139, Service = "NetBIOS 会话" },
                new PortProbeResult { Port = 135, Service = "RPC 终结点映射" }
            };
            // Ports are probed one after another, so an unreachable host can take up to three
            // timeouts, about 6 seconds, before the list returns.
            foreach (var p in ports) p.Open = IsPortOpen(host, p.Port, 2000);
            return ports.ToList();
        }

        /// <summary>连通主机上的共享列表（通过 net view）</summary>
        public static List<string> RemoteShares(string host)
        {
            // Accepts either "host" or "\\host"; quotes are stripped so the name cannot break out
            // of the quoted argument.
            var unc = host.StartsWith(@"\\") ? host : @"\\" + host;
            var r = ProcessRunner.Run("net", "view \"" + unc.Replace("\"", "") + "\"", 60000, true, false);
            var list = new List<string>();
            if (!r.Success || string.IsNullOrWhiteSpace(r.Output)) return list;
            foreach (var raw in r.Output.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (string.IsNullOrWhiteSpace(line)) continue;
                // 标题行/表头/分隔线/总结行
                if (line.StartsWith("Shared resources at", StringComparison.OrdinalIgnoreCase) || line.StartsWith("在 \\\\")) continue;
                if (line.StartsWith("共享名", StringComparison.OrdinalIgnoreCase)) continue;
                if (line.StartsWith("Share name", StringComparison.OrdinalIgnoreCase)) continue;
                if (line.StartsWith("命令成功", StringComparison.OrdinalIgnoreCase)) continue;
                if (line.StartsWith("The command completed", StringComparison.OrdinalIgnoreCase)) continue;
                if (line.StartsWith("-")) continue;
                list.Add(line.Trim());
            }
            return list;
        }

        /// <summary>本机是否能读取到工作组/域信息</summary>
        public static bool IsSameWorkgroup()
        {
            // 用 PowerShell 简单判定：检查本机是否属于域还是工作组
            return !string.IsNullOrEmpty(LocalWorkgroup());
        }

        /// <summary>读取本机工作组名</summary>
        public static string LocalWorkgroup()
        {
            var r = ProcessRunner.RunPowerShell(
                "$ErrorActionPreference='SilentlyContinue';(Get-WmiObject Win32_ComputerSystem).Workgroup;$cs = Get-WmiObject Win32_ComputerSystem; if ($cs.PartOfDomain) { 'Domain:' + $cs.Domain } else { 'Workgroup:' + $cs.Workgroup }", 60000);
            // The script prints the workgroup, then a "Domain:" or "Workgroup:" line; only the
            // last non-empty line is returned, so the prefixed form wins. No output at all yields
            // null, which IsSameWorkgroup reports as false.
            var lines = r.Output.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            if (lines.Length == 0) return null;
            return lines[lines.Length - 1];
        }
    }

    /// <summary>
    /// 网络位置（Network Profile）读写
    /// 注册表路径：HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Profiles\{id}\Category
    ///  0 = 公用， 1 = 专用， 2 = 域
    /// </summary>
    public class NetworkProfileEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Category { get; set; }
        /// <summary>
        /// Only 1 and 2 have their own labels; 0 and any other stored number are shown as public.
        /// </summary>
        public string CategoryText
        {
            get
            {
                switch (Category)
                {
                    case NetworkProfileApi.CategoryPrivate: return "专用";
                    case NetworkProfileApi.CategoryDomain: return "域";
                    default: return "公用";
                }
            }
        }
    }

    public static class NetworkProfileApi
    {
        public const string ProfilesPath =
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Profiles";

        public const int CategoryPublic = 0;
        public const int CategoryPrivate = 1;
        public const int CategoryDomain = 2;

        /// <summary>列出所有网络位置</summary>
        public static List<NetworkProfileEntry> All()
        {
            var list = new List<NetworkProfileEntry>();
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(ProfilesPath))
                {
                    if (key == null) return list;
                    // Subkeys with no Category value or one that does not convert to an int are
                    // skipped rather than failing the whole listing.
                    foreach (var sub in key.GetSubKeyNames())
                    {
                        using (var k = key.OpenSubKey(sub))
                        {
                            if (k == null) continue;
                            var catVal = k.GetValue("Category");
                            if (catVal == null) continue;
                            int cat;
                            try { cat = Convert.ToInt32(catVal); } catch { continue; }
                            list.Add(new NetworkProfileEntry
                            {
                                Id = sub,
                                Name = Convert.ToString(k.GetValue("ProfileName")),
                                Category = cat
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure partway through, for example lacking read access, still returns the
                // entries already collected.
                Logger.Warn("读取网络位置失败: " + ex.Message);
            }
            return list;
        }

        /// <summary>返回当前为公用的网络</summary>
        public static List<NetworkProfileEntry> PublicProfiles()
        {
            var all = All();
            var list = new List<NetworkProfileEntry>();
            foreach (var p in all)
                if (p.Category == CategoryPublic) list.Add(p);
            return list;
        }

        /// <summary>将指定网络设为目标分类（0/1/2）</summary>
        public static bool SetCategory(string id, int category)
        {
            if (string.IsNullOrEmpty(id)) return false;
            try
            {
                // Opening the key writable needs administrator rights to HKLM; a missing profile
                // id gives a null key and false.
                using (var key = Registry.LocalMachine.OpenSubKey(ProfilesPath + "\\" + id, true))
                {
                    if (key == null) return false;
                    // The category is stored as a DWORD exactly as passed, with no check against
                    // the three known values.
                    key.SetValue("Category", category, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("设置网络位置失败(" + id + "): " + ex.Message);
                return false;
            }
        }
    }
}
