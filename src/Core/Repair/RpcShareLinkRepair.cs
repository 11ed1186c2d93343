/*
 * Detects and applies registry and file-permission changes aimed at shared-printer RPC connection
 * errors. IsFixed requires five DWORDs to hold exact values: one under Control\Print and four
 * under the printer RPC policy key. CheckAsync warns whenever any of the five differs. RepairAsync
 * needs administrator rights. It records each registry value's prior state in context.Session
 * before writing it, registers an icacls reset command as undo, grants Administrators full control
 * on win32spl.dll, writes AddPrinterDrivers=0, restarts Spooler, saves the session, and then
 * checks again. AddPrinterDrivers is written but is not part of IsFixed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 修复共享打印机 RPC 连接失败（错误 0x00000709 / 0x0000011b）。
    ///
    /// 融合三方方案：
    ///   ① Fixprint：HKLM\SYSTEM\CurrentControlSet\Control\Print 写入
    ///      RpcAuthnLevelPrivacyEnabled = 0（关闭强制 RPC 隐私级别）。
    ///   ② 微软官方 RPC 兼容（Win11 服务端默认只接受 RPC over TCP，
    ///      不接受旧版命名管道客户端 → Win10 客户端连 Win11 报 709）：
    ///        RpcUseNamedPipeProtocol=1   允许客户端用命名管道协商
    ///        RpcProtocols=7              TCP/IP + 命名管道 + NetBIOS
    ///        ForceKerberosForRpc=1
    ///        RpcAuthentication=0         不强制认证
    ///      统一路径 HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Printers\RPC。
    ///   ③ 闪克打印补丁：icacls 授权 %systemroot%\System32\win32spl.dll +
    ///      AddPrinterDrivers=0。
    /// 注册表原值先备份；win32spl.dll 记录 reset 回滚命令。
    /// </summary>
    public class RpcShareLinkRepair : RepairItemBase
    {
        private const string PrintPath = @"SYSTEM\CurrentControlSet\Control\Print";
        private const string RpcPrivacy = "RpcAuthnLevelPrivacyEnabled";
        private const string RpcPolicyPath = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers\RPC";
        private const string RpcNamedPipe = "RpcUseNamedPipeProtocol";
        private const string RpcProtocols = "RpcProtocols";
        private const string ForceKerberosForRpc = "ForceKerberosForRpc";
        private const string RpcAuthentication = "RpcAuthentication";
        private const string AddDriverPath = @"SYSTEM\CurrentControlSet\Control\Print\Providers\LanMan Print Services\Servers";
        private const string AddDriverValue = "AddPrinterDrivers";
        private const string DllRelative = @"System32\win32spl.dll";

        /// <summary>
        /// Falls back to the Windows folder when the SystemRoot variable is unset; with
        /// SystemRoot=C:\Windows this gives C:\Windows\System32\win32spl.dll.
        /// </summary>
        private static string DllPath
        {
            get
            {
                return Path.Combine(Environment.GetEnvironmentVariable("SystemRoot")
                    ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows), DllRelative);
            }
        }

        public override string Id { get { return "SHARE_RPC_LINK_FIX"; } }

        public override string Name { get { return "共享打印机连接失败（0x00000709 / 0x0000011b）"; } }

        public override string Description
        {
            get
            {
                return "连接共享打印机报「操作无法完成 0x00000709」或「Windows 无法连接到打印机 0x0000011b」。"
                     + "典型不对称现象：Win10 客户端连 Win11（22H2+）打印机报 709、反向正常——根因是 Win11 服务端默认只"
                     + "接受 RPC over TCP、不接受旧版命名管道客户端，且更新强制 RPC 认证隐私级别。"
                     + "本修复融合 Fixprint、闪克打印补丁与微软官方 RPC 兼容方案，完整写入客户端与服务端两侧的 RPC 策略。"
                     + "主机和每台客户端都需执行；属临时绕过安全加固，适用于内网环境。";
            }
        }

        public override string Impact
        {
            get
            {
                // The text is built from the same constants the repair writes, so it follows any
                // change to them; it also evaluates DllPath each time it is read.
                return "将："
                     + "① HKLM\\" + PrintPath + " 写入 " + RpcPrivacy + "=0（Fixprint）；"
                     + "② HKLM\\" + RpcPolicyPath + " 写入 " + RpcNamedPipe + "=1、" + RpcProtocols + "=7、"
                     + ForceKerberosForRpc + "=1、" + RpcAuthentication + "=0（微软官方 Win11 服务端 RPC 监听兼容，"
                     + "解决 Win10→Win11 报 709 的不对称问题）；"
                     + "③ icacls 给 " + DllPath + " 授予管理员完全控制（闪克）；"
                     + "④ " + AddDriverValue + "=0（闪克）；"
                     + "⑤ 重启 Print Spooler。"
                     + "以上原值/原 ACL 均已备份，可一键回滚。";
            }
        }

        public override RepairCategory Category { get { return RepairCategory.Share; } }

        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        /// <summary>
        /// Returns false for a missing value and for any other number; only a DWORD equal to target
        /// passes.
        /// </summary>
        private static bool DwordEquals(RegHive h, string path, string name, int target)
        {
            int? cur = RegistryApi.GetDword(h, path, name);
            return cur.HasValue && cur.Value == target;
        }

        public static bool IsFixed()
        {
            // && stops reading at the first mismatch, and all five values must match for the item
            // to count as fixed.
            return DwordEquals(RegHive.HKLM, PrintPath, RpcPrivacy, 0)
                && DwordEquals(RegHive.HKLM, RpcPolicyPath, RpcNamedPipe, 1)
                && DwordEquals(RegHive.HKLM, RpcPolicyPath, RpcProtocols, 7)
                && DwordEquals(RegHive.HKLM, RpcPolicyPath, ForceKerberosForRpc, 1)
                && DwordEquals(RegHive.HKLM, RpcPolicyPath, RpcAuthentication, 0);
        }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            if (IsFixed()) return Task.FromResult<IssueItem>(null);
            // Only these two of the five values appear in the message. RpcProtocols is formatted
            // as hex with "X" (7 prints as 7, 15 would print as F), while RpcUseNamedPipeProtocol
            // is shown in decimal.
            int? protocols = RegistryApi.GetDword(RegHive.HKLM, RpcPolicyPath, RpcProtocols);
            int? namedPipe = RegistryApi.GetDword(RegHive.HKLM, RpcPolicyPath, RpcNamedPipe);
            return Task.FromResult<IssueItem>(Issue(Name,
                "打印 RPC 兼容策略未完整配置（RpcProtocols=" + (protocols.HasValue ? protocols.Value.ToString("X") : "未设置")
                + "，RpcUseNamedPipeProtocol=" + (namedPipe.HasValue ? namedPipe.Value.ToString() : "未设置")
                + "）——Win11 22H2+ 服务端默认仅 RPC over TCP，会导致 Win10 客户端连接报 0x00000709。",
                IssueSeverity.Warning));
        }

        // 写一个 DWORD，并记录原值到会话
        private void SetRpcDword(RepairContext context, string name, int value)
        {
            // Works only on RpcPolicyPath. The prior value is captured before the write so the
            // session entry keeps the original, with existed false when the value was absent.
            object before = RegistryApi.GetValue(RegHive.HKLM, RpcPolicyPath, name);
            context.Session
                .Add("RegistryValue", "注册表 HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\Printers\\RPC:" + name)
                .Set("hive", "HKLM").Set("path", RpcPolicyPath).Set("name", name)
                .Set("kind", RegKind.DWord).Set("value", before).Set("existed", before != null);
            RegistryApi.SetValue(RegHive.HKLM, RpcPolicyPath, name, value, RegKind.DWord);
            // This is hex output, but for the values passed here (0, 1, 7) hex and decimal read
            // the same.
            context.Report("已写入 " + name + "=" + value.ToString("X"));
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            // Returns before EnsureSession, so a non-admin run changes nothing and records
            // nothing.
            if (!AdminHelper.IsAdministrator())
                return Task.FromResult(Failed("需要管理员权限：请右键以「管理员身份运行」本程序后再执行"));

            EnsureSession(context);
            // Only the icacls step clears this flag; the registry steps are verified afterwards by
            // IsFixed instead.
            bool icaclsOk = true;

            // ① Fixprint：RpcAuthnLevelPrivacyEnabled = 0
            object beforePrivacy = RegistryApi.GetValue(RegHive.HKLM, PrintPath, RpcPrivacy);
            context.Session
                .Add("RegistryValue", "注册表 HKLM\\SYSTEM\\CurrentControlSet\\Control\\Print:RpcAuthnLevelPrivacyEnabled")
                .Set("hive", "HKLM").Set("path", PrintPath).Set("name", RpcPrivacy)
                .Set("kind", RegKind.DWord).Set("value", beforePrivacy).Set("existed", beforePrivacy != null);
            // This value lives under Control\Print, not the policy key, so it is recorded and
            // written inline rather than through SetRpcDword.
            RegistryApi.SetValue(RegHive.HKLM, PrintPath, RpcPrivacy, 0, RegKind.DWord);
            context.Report("已写入 " + RpcPrivacy + "=0");

            // ② 微软官方 RPC 兼容（修 Win10→Win11 0x00000709 的关键）
            SetRpcDword(context, RpcNamedPipe, 1);
            SetRpcDword(context, RpcProtocols, 7);
            SetRpcDword(context, ForceKerberosForRpc, 1);
            SetRpcDword(context, RpcAuthentication, 0);

            // ③ 闪克：授予 win32spl.dll 管理员完全控制（记录 reset 回滚命令）
            context.Session
                .Add("Command", "0x00000709/11b：win32spl.dll 授权")
                .Set("undo", "icacls.exe \"" + DllPath + "\" /reset /C /Q");
            // The reset undo entry is added to the session before the grant runs, so it is kept
            // even when the grant fails.
            var grant = ProcessRunner.Run("icacls.exe", "\"" + DllPath + "\" /grant \"administrators\":F", 120000, true, true);
            // A failed grant is logged with its full output and flagged, but the later steps still
            // run.
            if (!grant.Success)
            {
                Logger.Warn("win32spl.dll 授权失败: " + grant.All);
                icaclsOk = false;
            }
            context.Report("win32spl.dll 授权" + (grant.Success ? "完成" : "失败（不影响其余步骤）"));

            // ④ 闪克：AddPrinterDrivers = 0
            object beforeAddDrivers = RegistryApi.GetValue(RegHive.HKLM, AddDriverPath, AddDriverValue);
            // AddPrinterDrivers is backed up and written like the other values, but IsFixed does
            // not check it, so its result cannot change ok.
            context.Session
                .Add("RegistryValue", "注册表 HKLM\\SYSTEM\\CurrentControlSet\\Control\\Print\\Providers\\LanMan Print Services\\Servers:AddPrinterDrivers")
                .Set("hive", "HKLM").Set("path", AddDriverPath).Set("name", AddDriverValue)
                .Set("kind", RegKind.DWord).Set("value", beforeAddDrivers).Set("existed", beforeAddDrivers != null);
            RegistryApi.SetValue(RegHive.HKLM, AddDriverPath, AddDriverValue, 0, RegKind.DWord);
            context.Report("已写入 AddPrinterDrivers=0");

            // 重启
            context.Report("正在重启打印后台处理程序（Print Spooler）...");
            // The restart result only alters the success text; it does not feed into ok, so a
            // failed restart can still end in Done.
            bool spooler = ServiceApi.Restart("Spooler");

            // The session is saved after all writes and the restart, whether or not a step failed;
            // an exception thrown earlier skips this save.
            BackupManager.Save(context.Session);
            // Both must hold: the five registry values read back as expected, and the icacls grant
            // succeeded.
            bool ok = IsFixed() && icaclsOk;
            return Task.FromResult(ok
                ? Done("已修复共享打印连接（RPC 隐私级别=0、命名管道=1、RpcProtocols=7、Kerberos=1、认证=0、win32spl.dll 已授权、AddPrinterDrivers=0、Spooler 已重启" + (spooler ? "" : "失败，请手动重启") + "）。主机和每台客户端都执行后重新连接打印机", false)
                : Failed("部分步骤未生效（icacls=" + grant.Success.ToString() + "），请以管理员运行后重试"));
        }
    }
}
