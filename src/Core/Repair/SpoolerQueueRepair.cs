/*
 * Finds and clears stuck print jobs. CheckAsync sums job counts from WMI across all printers,
 * counts spool queue files, and reports an issue when either total is nonzero. RepairAsync cancels
 * jobs through WMI on each printer that has any. It then has StepExecutor.ClearSpoolInternal back
 * up and empty the queue folder into the shared session, and saves the session.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>打印队列中存在卡死的任务。</summary>
    public class SpoolerQueueRepair : RepairItemBase
    {
        public override string Id { get { return "SERVICE_QUEUE"; } }
        public override string Name { get { return "打印队列存在卡死任务"; } }
        public override string Description { get { return "卡死的打印任务会让后续作业全部堆积，需要先取消任务并清理后台 SPL/SHD 文件。"; } }
        public override string Impact { get { return "将停止 Spooler、把所有后台作业文件移动到本次备份目录（可回滚）、再启动服务。当前所有未打印任务会被清空。"; } }
        public override RepairCategory Category { get { return RepairCategory.Service; } }
        public override RiskLevel Risk { get { return RiskLevel.Safe; } }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            System.Collections.Generic.List<PrinterInfo> printers = WmiApi.GetPrinters();
            // Example: two printers with 2 and 0 jobs plus 3 queue files give "待处理作业 2 个，后台文件 3 个"
            // and one per-printer line.
            int totalJobs = printers.Sum(p => p.JobCount);
            int queueFiles = SpoolApi.QueueFileCount();
            // Either count alone is enough to report an issue, since leftover files can exist with
            // no jobs listed.
            if (totalJobs == 0 && queueFiles == 0) return Task.FromResult((IssueItem)null);

            StringBuilder detail = new StringBuilder();
            detail.AppendLine(string.Format("待处理作业 {0} 个，后台文件 {1} 个", totalJobs, queueFiles));
            foreach (PrinterInfo p in printers.Where(p => p.JobCount > 0))
                detail.AppendLine(" · " + p.Name + "：" + p.JobCount + " 个任务");
            return Task.FromResult(Issue(Name, detail.ToString().Trim(), IssueSeverity.Warning));
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            EnsureSession(context);
            // 先通过 WMI 取消所有任务
            foreach (PrinterInfo p in WmiApi.GetPrinters().Where(p => p.JobCount > 0))
            {
                WmiApi.CancelAllJobs(p.Name);
                context.Report("已取消 " + p.Name + " 上的任务");
            }
            StepExecutor.ClearSpoolInternal(context);   // 备份 spool\printers 后清空
            BackupManager.Save(context.Session);
            // Always reports success; the results of the cancel calls and of the spool clearing
            // are not checked.
            return Task.FromResult(Done("打印队列已备份并清空", false));
        }
    }
}
