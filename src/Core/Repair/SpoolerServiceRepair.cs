/*
 * Checks that the Spooler service exists, is running and starts automatically, and restores that
 * state. CheckAsync reads the service status through ServiceApi. RepairAsync records the old start
 * mode in the shared backup session, sets the mode to Auto, starts the service with a 30000 ms
 * limit and saves the session.
 */
using System.Text;
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>打印服务（Spooler）服务未启动 或 启动类型非自动。</summary>
    public class SpoolerServiceRepair : RepairItemBase
    {
        public override string Id { get { return "SERVICE_SPOOLER"; } }
        public override string Name { get { return "打印后台处理程序服务未就绪"; } }
        public override string Description { get { return "Print Spooler（假脱机打印服务）应设为自动启动并处于运行中，否则所有打印与共享连接都会失败。"; } }
        public override string Impact { get { return "将把 Spooler 服务启动类型设为「自动」，并在未运行时启动它。"; } }
        public override RepairCategory Category { get { return RepairCategory.Service; } }
        public override RiskLevel Risk { get { return RiskLevel.Safe; } }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            ServiceStatusInfo s = ServiceApi.Get("Spooler");
            // A missing service is reported as its own Critical issue with a separate title, and
            // the repair path is not tried.
            if (!s.Exists) return Task.FromResult(Issue("未找到打印后台服务", "系统缺少 Spooler 服务，可能被精简版系统移除。", IssueSeverity.Critical));
            // Both conditions are required, so a running service set to manual, or a stopped
            // automatic one, is reported.
            if (s.Running && s.StartMode == StartMode.Auto) return Task.FromResult((IssueItem)null);

            StringBuilder detail = new StringBuilder();
            detail.AppendLine("当前状态：" + s.StatusText + "，启动类型：" + s.StartModeText);
            return Task.FromResult(Issue(Name, detail.ToString().Trim(), IssueSeverity.Critical));
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            EnsureSession(context);
            ServiceStatusInfo s = ServiceApi.Get("Spooler");
            // The old start mode is recorded before the change so that rollback can restore it.
            context.Session.Add("ServiceStart", "Spooler 启动类型").Set("name", "Spooler").Set("oldMode", s.StartMode);
            ServiceApi.SetStartMode("Spooler", StartMode.Auto);
            bool running = ServiceApi.Start("Spooler", 30000);
            context.Report("打印服务已恢复" + (running ? "（运行中）" : "（启动失败）"));
            BackupManager.Save(context.Session);
            // Success depends only on whether the service is running after Start; the result of
            // the start-mode change is not checked.
            return Task.FromResult(running ? Done("打印服务已设为自动并启动", false) : Failed("打印服务启动失败，请检查是否被组策略禁用"));
        }
    }
}
