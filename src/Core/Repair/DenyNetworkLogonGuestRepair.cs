/*
 * Detects Guest in the deny-network-logon user right and removes it. CheckAsync asks LsaApi
 * whether the Guest SID holds the right, and only if it does builds an issue whose detail shows
 * Guest account state and up to five real shares. Severity rises to Warning when real shares exist
 * or Guest is active. RepairAsync requires an administrator and re-checks the right. It then
 * records an LsaRight entry in the context session, removes the right and saves the session.
 * Success is judged by reading the right again after the change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 「拒绝从网络访问这台计算机」(SeDenyNetworkLogonRight) 中如果包含 Guest,
    /// deny rights 覆盖 allow rights,任何网络来宾登录都会先被拒绝。
    /// </summary>
    public class DenyNetworkLogonGuestRepair : RepairItemBase
    {
        /// <summary>
        /// LSA right name passed both to the query and to the removal, so the check and the repair
        /// act on the same right.
        /// </summary>
        private const string DenyNetworkLogonRight = "SeDenyNetworkLogonRight";

        public override string Id { get { return "SHARE_DENY_NETWORK_LOGON_GUEST"; } }
        public override string Name { get { return "「拒绝从网络访问这台计算机」包含 Guest"; } }
        public override string Description
        {
            get { return "本地安全策略 → 本地策略 → 用户权限分配 →「拒绝从网络访问这台计算机」中如果存在 Guest，来宾优先于允许规则，无论「从网络访问此计算机」怎么设置，其他电脑都无法以来宾身份连接本机共享打印机。"; }
        }
        public override string Impact
        {
            get { return "将把 Guest 从「拒绝从网络访问这台计算机」用户权限中移除（LsaRemoveAccountRights）；\n原状态写入本次备份，回滚时会再把 Guest 加回该权限。移除后来宾身份可参与网络登录，请确认已关闭不必要的来宾访问或网段可信。"; }
        }
        public override RepairCategory Category { get { return RepairCategory.Share; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        /// <summary>
        /// Used by both CheckAsync and RepairAsync; RepairAsync calls it again after removal to
        /// confirm the change actually took.
        /// </summary>
        public static bool GuestDenied()
        {
            return LsaApi.HasRight(LsaApi.GuestSid, DenyNetworkLogonRight);
        }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            // A null IssueItem means there is nothing to report for this item.
            if (!GuestDenied())
                return Task.FromResult<IssueItem>(null);

            var shares = SafeShares().Where(IsRealShare).ToList();
            // Kept as bool? so an unreadable state stays distinct: null is shown as unknown, and
            // through == true it does not raise the severity.
            var guestActive = LocalAccountApi.IsAccountActive("guest");
            var guestRunning = guestActive == true;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("当前策略：Guest 在「拒绝从网络访问这台计算机」列表中");
            sb.AppendLine("Guest 账户：" + (guestActive.HasValue ? (guestActive.Value ? "已启用" : "已禁用") : "未知"));
            if (shares.Count > 0)
                sb.AppendLine("本机对外共享：" + string.Join("、", shares.Take(5).ToArray()));
            sb.AppendLine("影响：来宾身份无法连接本机共享打印机，客户端会提示「访问被拒绝 / 登录失败」");

            var item = new IssueItem
            {
                RepairId = Id,
                Title = Name,
                Detail = sb.ToString().Trim(),
                ErrorCode = "0x00000005",
                Category = Category,
                Risk = Risk,
                Severity = (shares.Count > 0 || guestRunning) ? IssueSeverity.Warning : IssueSeverity.Info
            };
            return Task.FromResult<IssueItem>(item);
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            if (!AdminHelper.IsAdministrator())
                return Task.FromResult<RepairOutcome>(
                    Failed("需要管理员权限：请右键以「管理员身份运行」本程序，右上角显示「管理员模式」后再执行"));

            if (!GuestDenied())
            {
                return Task.FromResult<RepairOutcome>(
                    Done("Guest 不在「拒绝从网络访问这台计算机」中，无需修改", false));
            }

            // The session must exist before entries are added. The entry is written with
            // existed=true before the right is touched, so the prior state is on record whatever
            // the removal does.
            EnsureSession(context);
            context.Session
                .Add("LsaRight", "用户权限 拒绝从网络访问这台计算机 ← Guest")
                .Set("sid", LsaApi.GuestSid)
                .Set("right", DenyNetworkLogonRight)
                .Set("existed", true);

            context.Report("正在以管理员身份把 Guest 从「拒绝从网络访问这台计算机」中移除...");
            bool removed = LsaApi.RemoveRight(LsaApi.GuestSid, DenyNetworkLogonRight);
            // Saved after the removal attempt whether it succeeded or not, so the recorded state
            // persists in both outcomes.
            BackupManager.Save(context.Session);

            // The API result and a fresh read must agree; a true return while Guest still holds
            // the right is reported as a failure.
            if (removed && !GuestDenied())
            {
                context.Report("Guest 已从「拒绝从网络访问这台计算机」中移除");
                return Task.FromResult<RepairOutcome>(
                    Done("已将 Guest 从「拒绝从网络访问这台计算机」中移除，来宾可正常访问本机共享打印机", false));
            }
            return Task.FromResult<RepairOutcome>(
                Failed("移除失败：请以管理员身份运行本工具，或手动在 secpol.msc → 用户权限分配 →「拒绝从网络访问这台计算机」中删除 Guest"));
        }

        private static System.Collections.Generic.List<string> SafeShares()
        {
            try { return LocalAccountApi.Shares(); }
            catch { return new System.Collections.Generic.List<string>(); }
        }

        /// <summary>
        /// Takes the first space-separated token of a share listing line. Names ending in $ are
        /// excluded except print$. For example, a blank line gives false, "C$ ..." false, "print$
        /// ..." true and "HP1020 ..." true.
        /// </summary>
        private static bool IsRealShare(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            string name = line.Trim().Split(' ')[0];
            if (name.EndsWith("$", StringComparison.Ordinal))
                return string.Equals(name, "print$", StringComparison.OrdinalIgnoreCase);
            return true;
        }
    }
}
