/*
 * Applies a two-part fix for printer connection error 0x00000709. Part one grants Administrators
 * full control of win32spl.dll; part two writes AddPrinterDrivers = 0 under the LanMan Print
 * Services Servers key in HKLM. CheckAsync looks only at the registry value. RepairAsync needs
 * administrator rights and records an icacls reset undo plus the old registry value in the shared
 * backup session before changing anything. It then applies both parts, saves the session and
 * re-reads the value to decide success.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>打印补丁（错误 0x00000709）。
    /// 客户端报 0x00000709（连接指定的打印机失败）且设置/连接打印机异常时：
    ///   1. 以 icacls 授予 Administrators 对 win32spl.dll（客户端打印 DLL）的完全控制；
    ///   2. 把「允许打印服务器下载打印驱动」设为 0（AddPrinterDrivers=0）。
    /// </summary>
    public class PrintPatchRepair : RepairItemBase
    {
        /// <summary>
        /// Relative to the Windows folder. DllPath joins it to SystemRoot, or to the Windows
        /// special folder when SystemRoot is unset.
        /// </summary>
        private const string DllRelative = "System32\\win32spl.dll";
        private const string AddDriverPath = @"SYSTEM\CurrentControlSet\Control\Print\Providers\LanMan Print Services\Servers";
        private const string AddDriverValue = "AddPrinterDrivers";

        private static string DllPath
        {
            get
            {
                string sys = Environment.GetEnvironmentVariable("SystemRoot") ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                return Path.Combine(sys, DllRelative);
            }
        }

        public override string Id { get { return "SERVICE_PRINT_PATCH_709"; } }
        public override string Name { get { return "打印补丁（错误 0x00000709）"; } }
        public override string Description
        {
            get
            {
                return "设置/连接网络打印机时提示「操作无法完成（错误 0x00000709）」，常因 win32spl.dll 客户端打印 DLL 权限异常，或客户端被允许自动下载打印驱动所致。";
            }
        }
        public override string Impact
        {
            get
            {
                return "将：① 以 icacls 授予 Administrators 对 " + DllPath + " 的完全控制（回滚用 icacls /reset 还原默认 ACL）；② 把 AddPrinterDrivers 设为 0（回滚恢复原值）。此两项复刻自闪克「打印补丁」。";
            }
        }
        public override RepairCategory Category { get { return RepairCategory.Service; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            int? addPrinterDrivers = RegistryApi.GetDword(RegHive.HKLM, AddDriverPath, AddDriverValue);
            // 未配置（null）或 != 0 都视为可补丁（未配置时默认允许下载驱动 → 易触发 0x00000709）
            if (addPrinterDrivers.HasValue && addPrinterDrivers.Value == 0) return Task.FromResult((IssueItem)null);
            // Only a stored 0 suppresses the issue, and the DLL's ACL is not examined here.
            // Example: a value of 1 gives "AddPrinterDrivers 当前为1…"; a missing value gives the
            // not-set text.
            return Task.FromResult(Issue(Name,
                "AddPrinterDrivers 当前为" + (addPrinterDrivers.HasValue ? addPrinterDrivers.Value.ToString() : "未设置（默认允许）")
                + "；win32spl.dll 权限可能异常。建议应用打印补丁。", IssueSeverity.Warning));
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            if (!AdminHelper.IsAdministrator())
                return Task.FromResult(Failed("修复需要管理员权限：请右键以「管理员身份运行」本程序后再执行"));
            EnsureSession(context);
            string dllPath = DllPath;
            // On rollback, the undo command resets the DLL's ACL to inherited defaults.
            context.Session.Add("Command", "0x00000709 打印补丁：win32spl.dll 授权")
                .Set("undo", "icacls.exe \"" + dllPath + "\" /reset /C /Q");

            // 记录 AddPrinterDrivers 修改前原值（回滚用）
            object addOld = RegistryApi.GetValue(RegHive.HKLM, AddDriverPath, AddDriverValue);
            // Stores hive, path, name, DWord kind, the old value and whether it existed. Rollback
            // can then restore the old value, or see that none existed before.
            context.Session.Add("RegistryValue", "注册表 HKLM\\SYSTEM\\CurrentControlSet\\Control\\Print\\Providers\\LanMan Print Services\\Servers:AddPrinterDrivers")
                .Set("hive", "HKLM").Set("path", AddDriverPath).Set("name", AddDriverValue)
                .Set("kind", RegKind.DWord).Set("value", addOld).Set("existed", addOld != null);

            context.Report("正在修复 0x00000709：授权 win32spl.dll ...");
            CommandResult grant = ProcessRunner.Run("icacls.exe", "\"" + dllPath + "\" /grant \"administrators\":F", 120000, true, true);
            // A failed grant is only logged here; the registry step still runs, and the failure
            // shows in the final outcome.
            if (!grant.Success) Logger.Warn("win32spl.dll 授权失败: " + grant.All);

            context.Report("正在修复 0x00000709：设置 AddPrinterDrivers=0 ...");
            // Written whatever the previous value was, including when the value was absent.
            RegistryApi.SetValue(RegHive.HKLM, AddDriverPath, AddDriverValue, 0, RegKind.DWord);
            BackupManager.Save(context.Session);

            // 核对
            int? now = RegistryApi.GetDword(RegHive.HKLM, AddDriverPath, AddDriverValue);
            // Success needs both the icacls grant and a read-back of exactly 0. Otherwise the
            // message shows the icacls result and the value read back, or "未写入" when the value is
            // absent.
            return Task.FromResult(grant.Success && now.HasValue && now.Value == 0
                ? Done("已应用打印补丁（win32spl.dll 已授权管理员完全控制；AddPrinterDrivers=0）。如仍报 0x00000709，请重启打印后台处理程序或重连打印机", false)
                : Failed("打印补丁未完全生效：icacls=" + grant.Success + "，AddPrinterDrivers=" + (now.HasValue ? now.Value.ToString() : "未写入")));
        }
    }
}
