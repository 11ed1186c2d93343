/*
 * Checks and enables two Windows Firewall rule groups: network discovery, and file and printer
 * sharing. Their localized names come from OsInfo. CheckAsync reports a Warning only when a group
 * reads as definitely disabled; an unknown state counts as enabled. RepairAsync requires an
 * administrator. For each group in turn it records the prior state in a FirewallGroup session
 * entry and enables the group. It then saves the session once and fails if any group did not
 * enable.
 */
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 启用防火墙 "网络发现" 与 "文件和打印机共享" 规则组。
    /// </summary>
    public class NetworkDiscoveryFirewallRepair : RepairItemBase
    {
        public override string Id { get { return "SHARE_FIREWALL_GROUPS"; } }
        public override string Name { get { return "网络发现 / 打印共享防火墙规则未启用"; } }
        public override string Description
        {
            get { return "防火墙里「网络发现」「文件和打印机共享」规则组若被关闭，网上邻居看不到共享机、添加网络打印机失败、客户端连接被拦截。"; }
        }
        public override string Impact
        {
            get { return "将把「网络发现」与「文件和打印机共享」防火墙规则组整体启用（按系统语言自动匹配组名）。原状态已备份可回滚。"; }
        }
        public override RepairCategory Category { get { return RepairCategory.Share; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            var nd = FirewallApi.IsGroupEnabled(OsInfo.NetworkDiscoveryGroup);
            var fps = FirewallApi.IsGroupEnabled(OsInfo.FileAndPrinterSharingGroup);

            // GetValueOrDefault(true) means an unreadable (null) group is not reported. Only an
            // explicit false produces an issue, so the detail below has at least one line.
            if (nd.GetValueOrDefault(true) && fps.GetValueOrDefault(true))
                return Task.FromResult<IssueItem>(null);

            var sb = new System.Text.StringBuilder();
            // Each line is added only for an explicit false; a group that reads null is silently
            // omitted from the detail.
            if (nd == false) sb.AppendLine("· 网络发现 规则组：存在未启用的规则");
            if (fps == false) sb.AppendLine("· 文件和打印机共享 规则组：存在未启用的规则");
            return Task.FromResult<IssueItem>(Issue(Name, sb.ToString().Trim(), IssueSeverity.Warning));
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            if (!AdminHelper.IsAdministrator())
                return Task.FromResult<RepairOutcome>(Failed("需要管理员权限：请右键以「管理员身份运行」本程序后再执行"));

            EnsureSession(context);
            bool ok = true;
            // Every group is attempted even after an earlier failure, and &= keeps ok false once
            // any call returns false. Example: first group succeeds and second fails, so ok is
            // false.
            foreach (var group in new[] { OsInfo.NetworkDiscoveryGroup, OsInfo.FileAndPrinterSharingGroup })
            {
                var wasEnabled = FirewallApi.IsGroupEnabled(group);
                context.Session
                    .Add("FirewallGroup", "防火墙规则组 " + group)
                    .Set("group", group)
                    .Set("enabled", wasEnabled.HasValue ? wasEnabled.Value.ToString() : "True");
                context.Report("正在启用防火墙规则组: " + group);
                ok &= FirewallApi.SetGroupEnabled(group, true);
            }
            // One save after both groups, so a single session holds both FirewallGroup entries.
            BackupManager.Save(context.Session);
            return Task.FromResult<RepairOutcome>(ok
                ? Done("已启用网络发现与文件和打印机共享防火墙规则组，重启后建议验证共享连通性", true)
                : Failed("部分防火墙规则组启用失败，请检查 Windows 防火墙设置"));
        }
    }
}
