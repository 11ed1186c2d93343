/*
 * Detects and enables the LPR port monitor optional Windows feature through PowerShell. IsEnabled
 * queries the feature state; CheckAsync uses it, and RepairAsync uses it again to confirm the
 * result. RepairAsync needs administrator rights and records a Disable-WindowsOptionalFeature
 * command as undo in the shared backup session. It then enables the feature without a restart and
 * saves the session.
 */
using System;
using System.Threading.Tasks;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 工具箱「LPR 服务」的实现 —— LPR 端口监视器 Windows 功能。
    /// 没有它，无法添加基于 LPR/LPD 协议的打印机（打印服务器 / 老 Unix）。
    /// </summary>
    public class LprPortMonitorRepair : RepairItemBase
    {
        /// <summary>
        /// One feature name is used by the query, the enable command and the undo command, so all
        /// three act on the same feature.
        /// </summary>
        private const string Feature = "Printing-Foundation-LPRPortMonitor";

        public override string Id { get { return "SERVICE_LPR_MONITOR"; } }
        public override string Name { get { return "LPR 端口监视器功能未启用"; } }
        public override string Description
        {
            get
            {
                return "连接基于 LPR/LPD 协议的打印服务器或老 Unix 打印队列需要「LPR 端口监视器」Windows 功能；未启用时添加 LPR 端口会报错。";
            }
        }
        public override string Impact
        {
            get { return "将通过「启用 Windows 功能」开启 Printing-Foundation-LPRPortMonitor（通常无需重启）。回滚会关闭该功能。"; }
        }
        public override RepairCategory Category { get { return RepairCategory.Service; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        /// <summary>检测 LPR 端口监视器功能是否已启用（PowerShell 同步查询）。</summary>
        public static bool IsEnabled()
        {
            var r = ProcessRunner.RunPowerShell(
                "Get-WindowsOptionalFeature -Online -FeatureName " + Feature + " | Select-Object -ExpandProperty State", 120000);
            // A failed query counts as not enabled, which makes CheckAsync report the issue.
            if (!r.Success) return false;
            // Looks for "Enabled" anywhere in the state output, ignoring case.
            return r.Output.IndexOf("Enabled", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            bool enabled = IsEnabled();
            if (enabled) return Task.FromResult((IssueItem)null);
            // Reported only as Info, because the feature matters only for LPR/LPD printers.
            return Task.FromResult(Issue(Name, "当前 LPR 端口监视器功能未启用；如需连接 LPR/LPD 打印服务器请开启。",
                IssueSeverity.Info));
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            if (!AdminHelper.IsAdministrator())
                return Task.FromResult(Failed("启用 Windows 功能需要管理员权限：请右键以「管理员身份运行」本程序后再执行"));
            EnsureSession(context);
            context.Session.Add("Command", "启用 LPR 端口监视器功能")
                .Set("undo", "powershell.exe -NoProfile -ExecutionPolicy Bypass -Command \"Disable-WindowsOptionalFeature -Online -FeatureName " + Feature + " -NoRestart\"");
            context.Report("正在启用 LPR 端口监视器功能...");
            var r = ProcessRunner.RunPowerShell(
                "Enable-WindowsOptionalFeature -Online -FeatureName " + Feature + " -NoRestart -All", 300000);
            BackupManager.Save(context.Session);
            // Success needs both a successful command and a fresh IsEnabled check that finds the
            // feature on.
            return Task.FromResult(r.Success && IsEnabled() ? Done("已启用 LPR 端口监视器功能", false) : Failed("启用失败，请在「启用或关闭 Windows 功能」中手动勾选 LPR 端口监视器"));
        }
    }
}
