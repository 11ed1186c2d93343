/*
 * Detects a damaged spool folder with a write test and repairs it by resetting permissions.
 * CheckAsync creates, writes and deletes a probe file in SpoolApi.PrintersPath. RepairAsync opens
 * the shared backup session, calls SpoolApi.ResetSpoolPermissions and saves the session.
 */
using System.IO;
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>spool 目录的 NTFS 权限与系统默认值不一致（常见于被第三方软件改坏）。</summary>
    public class SpoolerPermissionRepair : RepairItemBase
    {
        public override string Id { get { return "SERVICE_PERMISSION"; } }
        public override string Name { get { return "spool 目录权限异常"; } }
        public override string Description { get { return "spool 目录 ACL 被第三方软件改坏时，会出现无法假脱机、0x00000020 / 0x00000006 等错误。"; } }
        public override string Impact { get { return "将使用 icacls 把 %SystemRoot%\\System32\\spool 及其子目录权限重置为系统默认。"; } }
        public override RepairCategory Category { get { return RepairCategory.Service; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            // 这里仅做「目录可写性」快速探测；icacls 全量 ACL 比对成本高，交由修复阶段统一重置
            string path = SpoolApi.PrintersPath;
            bool ok;
            try
            {
                // Creates the folder if it is absent, so a missing folder is not by itself counted
                // as a failure.
                Directory.CreateDirectory(path);
                string test = Path.Combine(path, ".pr_write_test");
                File.WriteAllText(test, "test");
                File.Delete(test);
                ok = true;
            }
            catch { ok = false; }
            // Any exception during create, write or delete marks the check failed, and the result
            // is a Critical issue naming the folder path.
            return Task.FromResult(ok ? null : Issue(Name, "无法写入 " + path + "，权限可能已损坏。", IssueSeverity.Critical));
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            EnsureSession(context);
            // The outcome depends only on the boolean returned by ResetSpoolPermissions.
            bool ok = SpoolApi.ResetSpoolPermissions();
            BackupManager.Save(context.Session);
            return Task.FromResult(ok ? Done("spool 权限已重置", false) : Failed("icacls 重置失败"));
        }
    }
}
