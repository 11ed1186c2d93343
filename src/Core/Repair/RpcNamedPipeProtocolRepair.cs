/*
 * Checks and sets the printer RPC policy value RpcUseNamedPipeProtocol under the HKLM Policies
 * key. IsEnabled treats only a DWORD exactly equal to 1 as set. When it is not set, CheckAsync
 * returns an Info issue. RepairAsync requires an administrator and backs up the raw prior value
 * and its existence in a RegistryValue session entry. It then writes 1, saves the session, and
 * re-reads through IsEnabled to choose success or failure.
 */
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 跨网段 / 域环境 / 老客户端连接共享打印机时，
    /// 强制打印后台处理程序的 RPC 走命名管道更稳（RpcUseNamedPipeProtocol=1）。
    /// </summary>
    public class RpcNamedPipeProtocolRepair : RepairItemBase
    {
        private const string RpcPath = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers\RPC";
        private const string RpcValue = "RpcUseNamedPipeProtocol";

        public override string Id { get { return "SHARE_RPC_NAMEDPIPE"; } }
        public override string Name { get { return "打印机 RPC 传输未设为命名管道"; } }
        public override string Description
        {
            get { return "部分环境下（跨网段、域环境、老客户端）将打印后台处理程序的 RPC 改为走命名管道（RpcUseNamedPipeProtocol=1）可提升共享打印的连接稳定性，避免 RPC 类错误。系统默认不强制，需要时可启用。"; }
        }
        public override string Impact
        {
            get { return "将写入策略 HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\Printers\\RPC\\RpcUseNamedPipeProtocol = 1（强制 RPC over 命名管道）。原值已备份，可在「设置与备份」页回滚。"; }
        }
        public override RepairCategory Category { get { return RepairCategory.Share; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        public static bool IsEnabled()
        {
            int? v = RegistryApi.GetDword(RegHive.HKLM, RpcPath, RpcValue);
            // Example: absent gives false, 0 false, 2 false, and 1 true. Any value other than 1 is
            // reported and would be overwritten with 1.
            return v.HasValue && v.Value == 1;
        }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            // No severity escalation here: a missing or different value is only ever reported as
            // Info.
            if (IsEnabled()) return Task.FromResult<IssueItem>(null);
            return Task.FromResult<IssueItem>(Issue(Name,
                "当前未强制 RPC 命名管道（默认随系统），跨网段 / 老客户端共享打印可能不稳定，可启用。",
                IssueSeverity.Info));
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            if (!AdminHelper.IsAdministrator())
                return Task.FromResult<RepairOutcome>(Failed("需要管理员权限：请右键以「管理员身份运行」本程序后再执行"));

            // There is no early return when the value is already 1, so running the repair again
            // records another backup entry and rewrites the same value.
            EnsureSession(context);
            var oldRaw = RegistryApi.GetValue(RegHive.HKLM, RpcPath, RpcValue);
            context.Session
                .Add("RegistryValue", "注册表 HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\Printers\\RPC:RpcUseNamedPipeProtocol")
                .Set("hive", "HKLM")
                .Set("path", RpcPath)
                .Set("name", RpcValue)
                .Set("kind", RegKind.DWord)
                .Set("value", oldRaw)
                .Set("existed", oldRaw != null);

            // The write's result is ignored; the outcome is decided by IsEnabled after the session
            // is saved.
            RegistryApi.SetValue(RegHive.HKLM, RpcPath, RpcValue, 1, RegKind.DWord);
            BackupManager.Save(context.Session);

            return Task.FromResult<RepairOutcome>(IsEnabled()
                ? Done("已设置打印机 RPC 走命名管道（RpcUseNamedPipeProtocol=1）", false)
                : Failed("设置未生效，请确认以管理员运行后重试"));
        }
    }
}
