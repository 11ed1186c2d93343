/*
 * Reads and controls Windows services. Status and start type come from ServiceController, and
 * start and stop wait for the target state. Start type and security descriptors go through sc.exe
 * run by ProcessRunner, and the protection flag is read from the registry. Each public method
 * turns failure into a plain return value and logs the cause.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// Windows services through ServiceController and sc.exe. Nothing here throws: a missing
    /// service or any failure gives Exists=false, false or null.
    /// </summary>
    public static class ServiceApi
    {
        /// <summary>
        /// These are the names PrintAndSharingServices returns; callers only ever get a copy, so
        /// they cannot change this array.
        /// </summary>
        private static readonly string[] PrintAndSharing =
            { "Spooler", "LanmanServer", "LanmanWorkstation", "fdPHost", "FDResPub", "SSDPSRV", "upnphost" };

        public static ServiceStatusInfo Get(string name)
        {
            // These defaults cover a missing service: the display name falls back to the requested
            // name and the start mode stays Unknown.
            var info = new ServiceStatusInfo { Name = name, DisplayName = name, StartMode = StartMode.Unknown };
            try
            {
                using (var sc = new ServiceController(name))
                {
                    // Reading Status is the step that fails for a service that does not exist, so
                    // Exists is set only after it succeeds.
                    ServiceControllerStatus status = sc.Status;
                    info.Exists = true;
                    info.DisplayName = sc.DisplayName;
                    info.Running = status == ServiceControllerStatus.Running;
                    info.RawStatus = status.ToString();
                    // Read last. If it throws, the catch still marks the service as missing and
                    // not running, while DisplayName and RawStatus keep the values already read.
                    info.StartMode = ReadStartMode(sc);
                }
            }
            catch (Exception ex)
            {
                info.Exists = false;
                info.Running = false;
                Logger.Debug("读取服务失败 {0}: {1}", name, ex.Message);
            }
            return info;
        }

        /// <summary>Starts the service and waits for Running; true when it is reached.</summary>
        public static bool Start(string name, int timeoutMs)
        {
            return Control(name, ServiceControllerStatus.Running, timeoutMs, sc => sc.Start());
        }

        /// <summary>Stops the service and waits for Stopped; true when it is reached.</summary>
        public static bool Stop(string name, int timeoutMs)
        {
            return Control(name, ServiceControllerStatus.Stopped, timeoutMs, sc => sc.Stop());
        }

        public static bool Restart(string name)
        {
            // The stop result is ignored, so a failed or timed-out stop still leads to a start
            // attempt, and only the start decides the return value. Each step waits up to 30
            // seconds.
            Stop(name, 30000);
            return Start(name, 30000);
        }

        public static bool IsRunning(string name) { return Get(name).Running; }

        /// <summary>sc.exe config &lt;name&gt; start= auto|demand|disabled.</summary>
        public static bool SetStartMode(string name, StartMode mode)
        {
            string start;
            switch (mode)
            {
                case StartMode.Auto: start = "auto"; break;
                case StartMode.Manual: start = "demand"; break;
                case StartMode.Disabled: start = "disabled"; break;
                // Unknown and any other value are refused without running sc.exe.
                default: return false;
            }
            // sc.exe expects "start=" followed by a space and then the keyword; the service name
            // is quoted.
            var r = ProcessRunner.Run("sc.exe", string.Format("config \"{0}\" start= {1}", name, start), 30000, true);
            if (!r.Success) Logger.Warn("设置服务启动类型失败 " + name + ": " + r);
            return r.Success;
        }

        public static string[] PrintAndSharingServices() { return (string[])PrintAndSharing.Clone(); }

        /// <summary>LaunchProtected under the service's registry key is non-zero.</summary>
        public static bool IsServiceProtected(string name)
        {
            int? v = RegistryApi.GetDword(RegHive.HKLM, @"SYSTEM\CurrentControlSet\Services\" + name, "LaunchProtected");
            // A missing value reads as not protected.
            return v.HasValue && v.Value != 0;
        }

        /// <summary>The service's security descriptor (sc.exe sdshow); null on failure.</summary>
        public static string GetServiceSddl(string name)
        {
            var r = ProcessRunner.Run("sc.exe", "sdshow \"" + name + "\"", 30000, true);
            if (!r.Success || string.IsNullOrWhiteSpace(r.Output)) return null;
            // Takes the first non-empty line of the output, with Trim removing the carriage return
            // left by splitting on "\n".
            return r.Output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        }

        public static bool SetServiceSddl(string name, string sddl)
        {
            var r = ProcessRunner.Run("sc.exe", string.Format("sdset \"{0}\" {1}", name, sddl), 30000, true);
            if (!r.Success) Logger.Warn("写入服务安全描述符失败 " + name + ": " + r);
            return r.Success;
        }

        private static bool Control(string name, ServiceControllerStatus target, int timeoutMs, Action<ServiceController> action)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    // The action is skipped when the service already has the target status, so
                    // stopping a stopped service just returns true. WaitForStatus throws when the
                    // timeout passes, and the catch turns that into false.
                    if (sc.Status != target) action(sc);
                    sc.WaitForStatus(target, TimeSpan.FromMilliseconds(timeoutMs));
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(string.Format("服务 {0} 未能{1}: {2}", name, target == ServiceControllerStatus.Running ? "启动" : "停止", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Kept apart from Get so that a runtime without ServiceController.StartType (Mono) fails
        /// here, inside Get's try, and not when Get itself is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static StartMode ReadStartMode(ServiceController sc)
        {
            // Boot, System and any other start type map to Unknown.
            switch (sc.StartType)
            {
                case ServiceStartMode.Automatic: return StartMode.Auto;
                case ServiceStartMode.Manual: return StartMode.Manual;
                case ServiceStartMode.Disabled: return StartMode.Disabled;
                default: return StartMode.Unknown;
            }
        }
    }
}
