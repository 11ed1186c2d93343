/*
 * Checks and configures three Guest account settings that anonymous share access relies on:
 * enabled, password never expiring, and password not changeable by the user. CheckAsync reads each
 * one through LocalAccountApi as a bool? and lists every setting that is not definitely true. It
 * returns null only when all three read true. RepairAsync requires an administrator and records
 * the three prior values in a GuestState session entry. It then applies all three settings and
 * saves the session. It reports failure with each individual result if any setter returned false.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 当打印共享依赖 Guest 匿名访问时，Guest 账户需要启用且密码永不过期、用户不能更改密码。
    /// </summary>
    public class EnableGuestAccountRepair : RepairItemBase
    {
        public override string Id { get { return "SHARE_GUEST_ENABLE"; } }
        public override string Name { get { return "Guest 账户未正确配置（影响匿名访问共享）"; } }
        public override string Description
        {
            get { return "依赖「匿名 / Guest 共享打印机」时，Guest 账户必须启用且密码永不过期、用户不能更改密码；任一项不满足会导致客户端匿名访问被拒或凭据反复提示。仅使用固定账户共享的环境可以不启用。"; }
        }
        public override string Impact
        {
            get { return "将执行：net user Guest /active:yes（启用）、/expires:never（密码永不过期）、/passwordchg:no（用户不能更改密码）；原状态已备份，可在「设置与备份」页回滚。"; }
        }
        public override RepairCategory Category { get { return RepairCategory.Share; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            bool? active = LocalAccountApi.IsAccountActive("Guest");
            bool? neverExpires = LocalAccountApi.GetPasswordNeverExpires("Guest");
            bool? cannotChange = LocalAccountApi.GetCannotChangePassword("Guest");

            var issues = new List<string>();
            // != true also counts an unreadable (null) value as a problem, so an unknown state
            // still produces an issue.
            if (active != true) issues.Add("未启用");
            if (neverExpires != true) issues.Add("密码会过期");
            if (cannotChange != true) issues.Add("用户可更改密码");

            // Example: Guest enabled but with an expiring password yields a detail naming only
            // that one item; all three true returns null.
            if (issues.Count == 0)
                return Task.FromResult<IssueItem>(null);

            return Task.FromResult<IssueItem>(Issue(Name,
                "Guest 账户" + string.Join("、", issues) + "，客户端可能无法以匿名方式访问共享打印机。",
                IssueSeverity.Warning));
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            if (!AdminHelper.IsAdministrator())
                return Task.FromResult<RepairOutcome>(Failed("配置 Guest 需要管理员权限：请右键以「管理员身份运行」本程序后再执行"));

            // Prior values are read again here rather than taken from CheckAsync, so the backup
            // reflects the state at repair time.
            EnsureSession(context);
            // 备份每项原值
            bool? active = LocalAccountApi.IsAccountActive("Guest");
            bool? expires = LocalAccountApi.GetPasswordNeverExpires("Guest");
            bool? canChange = LocalAccountApi.GetCannotChangePassword("Guest");
            context.Session
                .Add("GuestState", "Guest 账户状态")
                .Set("account", "Guest")
                .Set("active", active.HasValue ? active.Value.ToString() : "False")
                .Set("expires", expires.HasValue ? expires.Value.ToString() : "Unknown")
                .Set("passwordchg", canChange.HasValue ? canChange.Value.ToString() : "Unknown");

            context.Report("正在启用 Guest 账户并设置密码策略...");
            // All three setters run even if an earlier one fails, because each result is kept
            // separately for the failure message.
            bool a = LocalAccountApi.SetAccountActive("Guest", true);
            bool b = LocalAccountApi.SetPasswordNeverExpires("Guest", true);
            bool c = LocalAccountApi.SetCannotChangePassword("Guest", true);
            bool ok = a && b && c;
            // Saved after the changes regardless of outcome.
            BackupManager.Save(context.Session);

            return Task.FromResult<RepairOutcome>(ok
                ? Done("已启用 Guest 账户并设置：密码永不过期、用户不能更改密码（匿名共享访问已恢复；如需收回请回滚）", false)
                : Failed("部分设置未生效（启用=" + a + "，永不过期=" + b + "，不能改密码=" + c + "），请手动执行 net user Guest /active:yes /expires:never /passwordchg:no"));
        }
    }
}
