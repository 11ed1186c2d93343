/*
 * Checks and restores the 128-bit minimum session security flag on both the NTLM client and server
 * values under the MSV1_0 registry key. Has128Bit is the single compliance test: both DWORDs must
 * exist and have the 0x20000000 bit set. CheckAsync returns null when that test passes. Otherwise
 * it builds a detail with both current values via Describe and up to five real shares, and uses
 * Warning when any real share exists. RepairAsync requires an administrator and returns early when
 * already compliant. It backs up both raw values as separate RegistryValue session entries, writes
 * the flag to both, saves the session, and re-runs Has128Bit to decide the outcome.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 高级共享设置 →「文件共享连接」为「为使用 40 或 56 位加密的设备启用文件共享」时,
    /// NtlmMinClientSec / NtlmMinServerSec 为 0 (或不设),会话加密会被降级,存在被嗅探/中间人的风险。
    /// 恢复为「使用 128 位加密帮助保护文件共享连接（推荐）」：NtlmMinClientSec=NtlmMinServerSec=0x20000000。
    /// </summary>
    public class NtlmMinSecRepair : RepairItemBase
    {
        private const string Msv1_0Path = @"SYSTEM\CurrentControlSet\Control\Lsa\MSV1_0";
        private const string ClientValue = "NtlmMinClientSec";
        private const string ServerValue = "NtlmMinServerSec";
        /// <summary>
        /// Used as a bit mask, not an exact match: any value with this bit set counts as compliant,
        /// whatever other bits it carries.
        /// </summary>
        private const int Require128Bit = 0x20000000;

        public override string Id { get { return "SHARE_NTLM_128BIT"; } }
        public override string Name { get { return "「文件共享连接」未使用 128 位加密"; } }
        public override string Description
        {
            get
            {
                return "高级共享设置 → 所有网络 →「文件共享连接」被选为「为使用 40 或 56 位加密的设备启用文件共享」时，SMB 会话加密被降级，存在被嗅探/中间人截获共享凭据与打印数据的风险。";
            }
        }
        public override string Impact
        {
            get
            {
                return "将把 NtlmMinClientSec / NtlmMinServerSec 恢复为 0x20000000（使用 128 位加密帮助保护文件共享连接，推荐档），对之后新建的共享连接立即生效；\n原值已写入本次备份，可在「设置与备份」页回滚。注意：只支持 40/56 位加密的老设备（老 NAS、XP/2003、旧款 Mac）将无法再连接本机共享。";
            }
        }
        public override RepairCategory Category { get { return RepairCategory.Share; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        /// <summary>
        /// Callers treat a null result from GetDword as the value being unset.
        /// </summary>
        public static int? MinSec(string name)
        {
            return RegistryApi.GetDword(RegHive.HKLM, Msv1_0Path, name);
        }

        public static bool Has128Bit()
        {
            var client = MinSec(ClientValue);
            var server = MinSec(ServerValue);
            // Example: client 0x20080000 and server 0x20000000 pass. Client 0x00080000 fails, and
            // a missing server value fails even if the client has the bit.
            return client.HasValue && server.HasValue
                && (client.Value & Require128Bit) != 0
                && (server.Value & Require128Bit) != 0;
        }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            if (Has128Bit())
                return Task.FromResult<IssueItem>(null);

            // Read again only for the detail text; the compliance decision was already made by
            // Has128Bit.
            var client = MinSec(ClientValue);
            var server = MinSec(ServerValue);

            var shares = SafeShares().Where(IsRealShare).ToList();

            var sb = new System.Text.StringBuilder();
            // The same sentence is used whether the values are weak or simply absent; the next
            // line shows which case applies.
            sb.AppendLine("当前状态：文件共享连接加密为「为使用 40 或 56 位加密的设备启用文件共享」或未显式设置");
            sb.AppendLine("NtlmMinClientSec = " + Describe(client) + "，NtlmMinServerSec = " + Describe(server));
            sb.AppendLine("推荐状态：使用 128 位加密帮助保护文件共享连接（0x20000000）");
            if (shares.Count > 0)
                sb.AppendLine("本机对外共享：" + string.Join("、", shares.Take(5).ToArray()));
            sb.AppendLine("影响：共享会话可能被降级为弱加密，凭据与打印数据有被截获的风险");

            var item = new IssueItem
            {
                RepairId = Id,
                Title = Name,
                Detail = sb.ToString().Trim(),
                ErrorCode = "0x0000052e",
                Category = Category,
                Risk = Risk,
                Severity = shares.Count > 0 ? IssueSeverity.Warning : IssueSeverity.Info
            };
            return Task.FromResult<IssueItem>(item);
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            if (!AdminHelper.IsAdministrator())
                return Task.FromResult<RepairOutcome>(
                    Failed("需要管理员权限：请右键以「管理员身份运行」本程序，右上角显示「管理员模式」后再执行"));

            // Early exit before EnsureSession, so an already compliant system adds no backup
            // entry.
            if (Has128Bit())
            {
                return Task.FromResult<RepairOutcome>(
                    Done("文件共享连接已使用 128 位加密，无需修改", false));
            }

            EnsureSession(context);
            // Raw objects keep the exact prior data; existed is set false when a read returns
            // null, separating an absent value from a stored zero.
            var oldClientRaw = RegistryApi.GetValue(RegHive.HKLM, Msv1_0Path, ClientValue);
            var oldServerRaw = RegistryApi.GetValue(RegHive.HKLM, Msv1_0Path, ServerValue);

            context.Session
                .Add("RegistryValue", "注册表 HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa\\MSV1_0:NtlmMinClientSec")
                .Set("hive", "HKLM")
                .Set("path", Msv1_0Path)
                .Set("name", ClientValue)
                .Set("kind", RegKind.DWord)
                .Set("value", oldClientRaw)
                .Set("existed", oldClientRaw != null);
            // Each value gets its own entry with the same set of keys, differing only in name and
            // stored value.
            context.Session
                .Add("RegistryValue", "注册表 HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa\\MSV1_0:NtlmMinServerSec")
                .Set("hive", "HKLM")
                .Set("path", Msv1_0Path)
                .Set("name", ServerValue)
                .Set("kind", RegKind.DWord)
                .Set("value", oldServerRaw)
                .Set("existed", oldServerRaw != null);

            context.Report("正在以管理员身份把文件共享连接加密恢复为 128 位（推荐档）...");
            // The whole DWORD is overwritten with 0x20000000, so any other bits previously set in
            // these values are cleared rather than merged.
            RegistryApi.SetValue(RegHive.HKLM, Msv1_0Path, ClientValue, Require128Bit, RegKind.DWord);
            RegistryApi.SetValue(RegHive.HKLM, Msv1_0Path, ServerValue, Require128Bit, RegKind.DWord);
            BackupManager.Save(context.Session);

            // Re-tested instead of trusting SetValue, whose result is not checked; either value
            // missing the bit afterwards means failure.
            if (Has128Bit())
            {
                context.Report("文件共享连接已恢复为使用 128 位加密");
                return Task.FromResult<RepairOutcome>(
                    Done("已启用「使用 128 位加密帮助保护文件共享连接（推荐）」，对新建共享连接立即生效", false));
            }
            return Task.FromResult<RepairOutcome>(
                Failed("设置未生效，可能被组策略锁定（gpedit / 域策略优先于本地设置），或请在「高级共享设置 → 所有网络 → 文件共享连接」中手动选择推荐档"));
        }

        private static string Describe(int? value)
        {
            if (!value.HasValue) return "（未设置，按系统默认）";
            // Example: 0x20080000 gives "0x20080000" with the 128-bit note, 0x00080000 gives the
            // 40/56-bit note, and null gives the unset text.
            if ((value.Value & Require128Bit) != 0)
                return "0x" + value.Value.ToString("X8") + "（要求 128 位）";
            return "0x" + value.Value.ToString("X8") + "（允许 40/56 位）";
        }

        private static System.Collections.Generic.List<string> SafeShares()
        {
            try { return LocalAccountApi.Shares(); }
            catch { return new System.Collections.Generic.List<string>(); }
        }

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
