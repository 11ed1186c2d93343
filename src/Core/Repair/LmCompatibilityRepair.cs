/*
 * Checks and lowers the LAN Manager authentication level, a DWORD under the HKLM Lsa key.
 * CurrentLevel reads the value and treats a missing value as 3. CheckAsync reports an Info issue
 * whenever the level is above 1, with a detail built from LevelText and up to five real shares.
 * RepairAsync backs up the raw prior value and whether it existed in a RegistryValue session
 * entry, then writes 1 and re-reads the level. It saves the session and succeeds only if the
 * read-back equals 1.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// LmCompatibilityLevel 过严会让老设备 (XP/2003/早期 NAS/部分 Mac) 认证失败。
    /// </summary>
    public class LmCompatibilityRepair : RepairItemBase
    {
        private const string LsaPath = @"SYSTEM\CurrentControlSet\Control\Lsa";
        private const string ValueName = "LmCompatibilityLevel";
        /// <summary>
        /// Both the value RepairAsync writes and the threshold CheckAsync uses: levels 0 and 1
        /// pass, and 2 through 5 are reported.
        /// </summary>
        private const int CompatLevel = 1; // 发送 LM 和 NTLM 响应（若协商则 NTLMv2）

        public override string Id { get { return "SHARE_LM_COMPAT_LEVEL"; } }
        public override string Name { get { return "LAN 管理器身份验证级别过严（老设备认证失败）"; } }
        public override string Description
        {
            get
            {
                return "本地安全策略 → 安全选项 →「网络安全: LAN 管理器身份验证级别」被设为「仅发送 NTLM 响应」及以上时，只支持 LM / NTLM 的老 NAS、XP/2003 打印服务器无法通过身份验证，连接共享会提示「用户名或密码错误」「登录失败」。";
            }
        }
        public override string Impact
        {
            get
            {
                return "将把身份验证级别改为 1「发送 LM 和 NTLM 响应（如果已协商，则使用 NTLMv2 会话安全）」（LmCompatibilityLevel=1），并在下次网络登录时生效；\n原值已写入本次备份，可在「设置与备份」页回滚。降低级别会让 LM/NTLM 响应重新可用，存在被中间人抓取哈希的风险，仅在可信内网使用。";
            }
        }
        public override RepairCategory Category { get { return RepairCategory.Share; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        public static int CurrentLevel()
        {
            // Example: value absent gives 3, which exceeds 1 and is reported; a stored 0 gives 0,
            // which passes.
            int? value = RegistryApi.GetDword(RegHive.HKLM, LsaPath, ValueName);
            // 未设置时按 3 处理
            return value ?? 3;
        }

        public static string LevelText(int level)
        {
            switch (level)
            {
                case 0: return "0 - 发送 LM 和 NTLM 响应";
                case 1: return "1 - 发送 LM 和 NTLM 响应（若协商则使用 NTLMv2 会话安全）";
                case 2: return "2 - 仅发送 NTLM 响应";
                case 3: return "3 - 仅发送 NTLMv2 响应";
                case 4: return "4 - 仅发送 NTLMv2 响应，拒绝 LM";
                case 5: return "5 - 仅发送 NTLMv2 响应，拒绝 LM 和 NTLM";
                // Out-of-range values such as 7 are labelled "7 - " plus the unknown-level text
                // instead of throwing.
                default: return level + " - 未知级别";
            }
        }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            int level = CurrentLevel();
            // Level 0 also passes even though it differs from the value the repair would write.
            if (level <= CompatLevel)
                return Task.FromResult<IssueItem>(null);

            // Same share filtering as the other repairs: the listing is read without throwing, and
            // hidden $ names are dropped except print$.
            var shares = SafeShares().Where(IsRealShare).ToList();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("当前级别：" + LevelText(level));
            sb.AppendLine("建议级别：1 - 发送 LM 和 NTLM 响应（若协商则使用 NTLMv2 会话安全）");
            if (shares.Count > 0)
                sb.AppendLine("本机对外共享：" + string.Join("、", shares.Take(5).ToArray()));
            sb.AppendLine("影响：只支持 LM/NTLM 的老 NAS、XP/2003 打印服务器无法连接，客户端提示用户名或密码错误");
            sb.AppendLine("提示：若共享端全部是 Win7 及以上系统，保持当前级别更安全");

            var item = new IssueItem
            {
                RepairId = Id,
                Title = Name,
                Detail = sb.ToString().Trim(),
                ErrorCode = "0x0000052e",
                Category = Category,
                Risk = Risk,
                Severity = IssueSeverity.Info
            };
            return Task.FromResult<IssueItem>(item);
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            EnsureSession(context);
            // Read as a raw object, not through GetDword, so the backup holds whatever was stored;
            // existed is false when this read returns null.
            var oldRaw = RegistryApi.GetValue(RegHive.HKLM, LsaPath, ValueName);
            context.Session
                .Add("RegistryValue", "注册表 HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa:LmCompatibilityLevel")
                .Set("hive", "HKLM")
                .Set("path", LsaPath)
                .Set("name", ValueName)
                .Set("kind", RegKind.DWord)
                .Set("value", oldRaw)
                .Set("existed", oldRaw != null);

            // The write's result is not checked; success is judged only by the read-back that
            // follows.
            RegistryApi.SetValue(RegHive.HKLM, LsaPath, ValueName, CompatLevel, RegKind.DWord);
            // Goes through CurrentLevel, so if the value is still absent after the write it reads
            // as 3 and the repair is reported as failed.
            int now = CurrentLevel();
            BackupManager.Save(context.Session);

            if (now == CompatLevel)
            {
                context.Report("LAN 管理器身份验证级别已改为 1（兼容 LM/NTLM）");
                return Task.FromResult<RepairOutcome>(
                    Done("已将身份验证级别改为「发送 LM 和 NTLM 响应」，重新登录或重启后可连接老设备", true));
            }
            return Task.FromResult<RepairOutcome>(
                Failed("设置未生效，可能被组策略锁定（gpedit / 域策略优先于本地设置）"));
        }

        private static System.Collections.Generic.List<string> SafeShares()
        {
            try { return LocalAccountApi.Shares(); }
            catch { return new System.Collections.Generic.List<string>(); }
        }

        /// <summary>
        /// First space-separated token of the line; names ending in $ are dropped unless the name
        /// is print$, compared case-insensitively.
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
