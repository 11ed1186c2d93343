/*
 * Checks and repairs the access control list of localspl.dll in the System32 folder. CheckAsync
 * only reads the file's ACL and turns a read failure into an issue. RepairAsync requires
 * administrator rights and first records an icacls reset command as the undo entry in the shared
 * backup session. It then runs takeown and icacls and saves the session; success needs both
 * commands to succeed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 工具箱「系统权限」的实现 —— localspl.dll 访问控制核对。
    /// 第三方软件/病毒可能改坏该系统文件的 ACL，导致打印后台处理程序无法启动或 0x00000002。
    /// </summary>
    public class LocalsplPermissionRepair : RepairItemBase
    {
        private static string DllPath
        {
            get
            {
                // Prefers the SystemRoot environment variable and falls back to the Windows
                // special folder when the variable is unset.
                string sysRoot = Environment.GetEnvironmentVariable("SystemRoot")
                                 ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                return Path.Combine(sysRoot, "System32\\localspl.dll");
            }
        }

        public override string Id { get { return "SERVICE_LOCALSPL_PERM"; } }
        public override string Name { get { return "localspl.dll 权限可能已损坏"; } }
        public override string Description
        {
            get
            {
                return "打印后台处理程序核心组件 localspl.dll 的 ACL 被第三方软件改坏时，会出现 0x00000002 / 打印后台处理程序无法启动等错误。";
            }
        }
        public override string Impact
        {
            get { return "将用 takeown 取得所有权，再以 icacls 授予 Administrators 完全控制（回滚会重置为默认 ACL）。"; }
        }
        public override RepairCategory Category { get { return RepairCategory.Service; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        /// <summary>检测：File.GetAccessControl 抛异常通常即说明 ACL 已损坏或不可访问。</summary>
        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            try
            {
                FileInfo fi = new FileInfo(DllPath);
                // A missing file is not reported as an issue; only an ACL that cannot be read is.
                if (!fi.Exists) return Task.FromResult((IssueItem)null);
                fi.GetAccessControl();   // 读 ACL；损坏/无权限会抛
                return Task.FromResult((IssueItem)null);
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied while reading the ACL is Critical. Any other exception becomes a
                // Warning that carries the exception message.
                return Task.FromResult(Issue(Name, "无法读取 " + DllPath + " 的访问控制列表，权限可能已损坏。",
                    IssueSeverity.Critical));
            }
            catch (Exception ex)
            {
                return Task.FromResult(Issue(Name, "检查权限异常：" + ex.Message, IssueSeverity.Warning));
            }
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            if (!AdminHelper.IsAdministrator())
                return Task.FromResult(Failed("修复系统文件权限需要管理员权限：请右键以「管理员身份运行」本程序后再执行"));
            EnsureSession(context);
            // The undo entry is added before either command runs, so a rollback can reset the ACL
            // to inherited defaults even if a command fails later.
            context.Session.Add("Command", "修复 localspl.dll 权限")
                .Set("undo", "icacls.exe \"" + DllPath + "\" /reset /C /Q");
            context.Report("正在修复 localspl.dll 权限（takeown + icacls）...");
            // takeown runs first so that the grant below is made as the file's owner. The grant
            // runs even if takeown fails, and both commands have a 120000 ms limit.
            CommandResult own = ProcessRunner.Run("takeown.exe", "/f \"" + DllPath + "\"", 120000, true, true);
            CommandResult grant = ProcessRunner.Run("icacls.exe", "\"" + DllPath + "\" /grant \"administrators\":F", 120000, true, true);
            BackupManager.Save(context.Session);
            // On failure the message joins the full output of both commands so the cause can be
            // read from it.
            return Task.FromResult(own.Success && grant.Success ? Done("已修复 localspl.dll 权限（管理员完全控制）", false)
                : Failed("takeown/icacls 执行失败：" + own.All + grant.All));
        }
    }
}
