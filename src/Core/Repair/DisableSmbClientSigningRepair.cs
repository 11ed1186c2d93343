/*
 * Checks whether the SMB client's RequireSecuritySignature value under the LanmanWorkstation
 * Parameters key is 0, and sets it to 0 on request. IsFixed is the one test used for both the
 * check and the check after the write. CheckAsync returns null when that test passes and a warning
 * issue when it does not. RepairAsync requires administrator rights. It records the old value in
 * context.Session, writes 0, saves the session and then runs the test again.
 */
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 禁用「Microsoft 网络客户端: 对通信进行数字签名（始终）」。
    ///
    /// 该项（安全策略）开启后，所有 SMB 通信强制签名。Win11 24H2 起该项默认开启，
    /// 会让访问老旧 NAS / 打印共享主机时显著拖慢传输甚至连接失败。
    ///
    /// 对应注册表：HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters
    ///             —— RequireSecuritySignature = 0  （0=不强制，1=强制）。
    /// 属降低安全性的兼容性调整，故仅在内网场景使用；原值已备份，可回滚。
    /// </summary>
    public class DisableSmbClientSigningRepair : RepairItemBase
    {
        /// <summary>
        /// The path is relative, and every read and write here pairs it with RegHive.HKLM.
        /// </summary>
        private const string ParamsPath = @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
        private const string RequireSign = "RequireSecuritySignature";

        public override string Id { get { return "SHARE_DISABLE_SMB_SIGN"; } }

        public override string Name { get { return "SMB 客户端强制数字签名已开启（影响共享速度/兼容性）"; } }

        public override string Description
        {
            get { return "「Microsoft 网络客户端: 对通信进行数字签名（始终）」强制所有 SMB 通信签名。"
                       + "Win11 24H2 起默认开启，访问老旧 NAS / 打印共享主机时会显著拖慢传输甚至连接失败。"
                       + "本修复将其禁用（RequireSecuritySignature=0），客户端不再强制签名。"
                       + "属降低安全性的兼容性调整，适用于可信内网环境。"; }
        }

        public override string Impact
        {
            get { return "将把 HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters\\RequireSecuritySignature 设为 0（禁用强制签名）。原值已备份，可在「设置与备份」页回滚。对应安全策略「Microsoft 网络客户端: 对通信进行数字签名（始终）」→ 已禁用。"; }
        }

        public override RepairCategory Category { get { return RepairCategory.Share; } }

        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        /// <summary>策略是否已关闭（已禁用=0）。未设置时 Win11 24H2+ 默认开启签名。</summary>
        public static bool IsFixed()
        {
            int? v = RegistryApi.GetDword(RegHive.HKLM, ParamsPath, RequireSign);
            // A missing value (null) counts as not fixed, so only an explicit 0 passes, and 1 or
            // any other number fails.
            return v.HasValue && v.Value == 0; // 0=禁用签名
        }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            if (IsFixed()) return Task.FromResult<IssueItem>(null);
            // The value is read again only to build the message, which says "unset" instead of
            // showing a number when the value is absent.
            int? v = RegistryApi.GetDword(RegHive.HKLM, ParamsPath, RequireSign);
            return Task.FromResult<IssueItem>(Issue(Name,
                "RequireSecuritySignature 当前为 " + (v.HasValue ? v.Value.ToString() : "未设置（Win11 24H2+ 默认强制签名）")
                + "；访问老旧 NAS/打印共享主机时会拖慢传输甚至连接失败。",
                IssueSeverity.Warning));
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            // This check runs before EnsureSession and before any registry access, so a non-admin
            // run returns Failed without touching the session or the registry.
            if (!Utils.AdminHelper.IsAdministrator())
                return Task.FromResult(Failed("需要管理员权限：请右键以「管理员身份运行」本程序后再执行"));

            EnsureSession(context);
            // The value is read before the write so the session entry holds the prior raw value,
            // and existed is false when this read returned null.
            object before = RegistryApi.GetValue(RegHive.HKLM, ParamsPath, RequireSign);
            context.Session
                .Add("RegistryValue", "注册表 HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters:RequireSecuritySignature")
                .Set("hive", "HKLM").Set("path", ParamsPath).Set("name", RequireSign)
                .Set("kind", RegKind.DWord).Set("value", before).Set("existed", before != null);
            RegistryApi.SetValue(RegHive.HKLM, ParamsPath, RequireSign, 0, RegKind.DWord);
            // The session is saved after the write, so an exception thrown by SetValue skips the
            // save.
            BackupManager.Save(context.Session);
            // Success is decided by reading the registry again through IsFixed, not by SetValue
            // returning.
            return Task.FromResult(IsFixed()
                ? Done("已禁用 SMB 客户端强制数字签名（RequireSecuritySignature=0）。新建立的共享连接即生效，无需重启；已打开的共享会话需断开重连", false)
                : Failed("写入未生效，请确认以管理员运行后重试"));
        }
    }
}
