/*
 * Six repair items diagnose and fix conditions that stop printers from printing or from being
 * shared over the network. Each item's CheckAsync returns a completed task holding null when the
 * condition is absent, or an IssueItem describing it. RepairAsync calls EnsureSession first, so
 * context.Session exists. Most items then record the prior registry value, start mode or right in
 * that session before writing, and call BackupManager.Save so the change can be rolled back.
 * Several repairs read the setting back after writing it, and report Failed when the new state
 * does not show up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>打印机脱机 / 暂停：SetPrinterOffline(false) 恢复联机。</summary>
    public class PrinterOnlineRepair : RepairItemBase
    {
        public override string Id { get { return "SERVICE_OFFLINE_PRINTER"; } }
        public override string Name { get { return "打印机处于脱机或暂停状态"; } }
        public override string Description { get { return "被设为「脱机使用打印机」或「暂停打印」后，所有作业都会停滞（错误 0x00000ba1）。"; } }
        public override string Impact { get { return "将把选中打印机恢复为联机并取消暂停。"; } }
        public override RepairCategory Category { get { return RepairCategory.Service; } }
        public override RiskLevel Risk { get { return RiskLevel.Safe; } }

        /// <summary>
        /// A printer is reported when either WorkOffline or Paused is set. For example, with three
        /// printers of which one is paused, the detail holds a single " · name：state" line, and
        /// Trim drops the line break left by the last AppendLine.
        /// </summary>
        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            var offline = WmiApi.GetPrinters().Where(p => p.WorkOffline || p.Paused).ToList();
            if (offline.Count == 0) return Task.FromResult<IssueItem>(null);
            var sb = new StringBuilder();
            foreach (var p in offline) sb.AppendLine(" · " + p.Name + "：" + p.StateText);
            return Task.FromResult(Issue(Name, sb.ToString().Trim(), IssueSeverity.Warning));
        }

        /// <summary>
        /// The printer list is queried again here instead of reusing the check result, so printers
        /// that changed state in between are handled correctly. No prior state is added to the
        /// session; only EnsureSession and Save are called.
        /// </summary>
        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            EnsureSession(context);
            var offline = WmiApi.GetPrinters().Where(p => p.WorkOffline || p.Paused).ToList();
            foreach (var p in offline)
            {
                // This is called for every selected printer, whether it was selected for
                // WorkOffline or for Paused.
                WmiApi.SetPrinterOffline(p.Name, false);
                context.Report("已恢复联机: " + p.Name);
            }
            BackupManager.Save(context.Session);
            // The count is the number of printers selected before the loop; no per-printer result
            // is checked.
            return Task.FromResult(Done(string.Format("已恢复 {0} 台打印机为联机状态", offline.Count), false));
        }
    }

    /// <summary>打印与共享依赖服务未运行时，将其设为自动并启动。</summary>
    public class SharingDependencyRepair : RepairItemBase
    {
        public override string Id { get { return "SHARE_SERVICES"; } }
        public override string Name { get { return "网络发现依赖服务未启用"; } }
        public override string Description { get { return "fdPHost / FDResPub / SSDPSRV / upnphost / LanmanServer 等服务不运行时，网上邻居看不到共享机，添加共享打印机会失败。"; } }
        public override string Impact { get { return "将把相关依赖服务设为自动（延迟启动）并启动它们。"; } }
        public override RepairCategory Category { get { return RepairCategory.Share; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        /// <summary>
        /// Services that do not exist on this machine are skipped, not reported, so only installed
        /// services that are not running appear, each shown as "name（DisplayName）".
        /// </summary>
        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            var svcs = ServiceApi.PrintAndSharingServices();
            var bad = new System.Collections.Generic.List<string>();
            foreach (var s in svcs)
            {
                var st = ServiceApi.Get(s);
                if (st.Exists && !st.Running) bad.Add(s + "（" + st.DisplayName + "）");
            }
            if (bad.Count == 0) return Task.FromResult<IssueItem>(null);
            return Task.FromResult(Issue(Name, "未运行的服务：" + string.Join("、", bad), IssueSeverity.Warning));
        }

        /// <summary>
        /// For each installed service the old start mode is recorded, the mode is switched to Auto
        /// when it differs, and then the service is started.
        /// </summary>
        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            EnsureSession(context);
            int started = 0;
            foreach (var s in ServiceApi.PrintAndSharingServices())
            {
                var ss = ServiceApi.Get(s);
                if (!ss.Exists) continue;
                // The backup entry is added before any change and even when the mode is already
                // Auto, so rollback can restore oldMode for every service this loop touched.
                context.Session.Add("ServiceStart", s + " 启动类型")
                    .Set("name", s).Set("oldMode", ss.StartMode);
                if (ss.StartMode != StartMode.Auto) ServiceApi.SetStartMode(s, StartMode.Auto);
                // Only services whose Start call returns true are counted. A service that fails to
                // start still keeps the Auto mode set on the line above.
                if (ServiceApi.Start(s, 30000)) started++;
            }
            context.Report(string.Format("已启用 {0} 个依赖服务", started));
            BackupManager.Save(context.Session);
            return Task.FromResult(Done(string.Format("已启用 {0} 个共享依赖服务", started), false));
        }
    }

    /// <summary>「密码保护的共享」开启时，来宾 / 无密码账户访问本机共享会被拒绝。改为"无密码保护的共享"。
    /// 涉及四个值：
    ///   LSA\everyoneincludesanonymous=1；
    ///   LSA\ForceGuest=1；
    ///   LanmanServer\Parameters\RestrictNullSessAccess=0；
    ///   LSA\LimitBlankPasswordUse=0。</summary>
    public class PasswordProtectedSharingRepair : RepairItemBase
    {
        private const string LsaPath = @"SYSTEM\CurrentControlSet\Control\Lsa";
        private const string ServerPath = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
        private const string EveryoneAnonymous = "everyoneincludesanonymous";
        /// <summary>
        /// Windows registry value names are case-insensitive, so this lowercase spelling matches
        /// the value however it is cased on disk.
        /// </summary>
        private const string RestrictNullSession = "restrictnullsessaccess";
        private const string ForceGuestName = "ForceGuest";
        private const string LimitBlankPassword = "LimitBlankPasswordUse";

        public override string Id { get { return "SHARE_PASSWORD_PROTECTED"; } }
        public override string Name { get { return "已开启「密码保护的共享」"; } }
        public override string Description { get { return "控制面板 → 网络和共享中心 → 高级共享设置 →「密码保护的共享」为「有密码保护的共享」时，只有本机已存在的账户和密码才能访问共享打印机，来宾访问会被直接拒绝（访问被拒绝 / 用户名或密码错误）。"; } }
        public override string Impact { get { return "将关闭密码保护的共享：everyoneincludesanonymous=1、restrictnullsessaccess=0、LimitBlankPasswordUse=0、ForceGuest=1，并重启 Server 服务使设置生效；\n原值均写入本次备份，可在「设置与备份」页一键回滚。关闭后同一网段任何人都能访问本机共享，请确认网络可信。"; } }
        public override RepairCategory Category { get { return RepairCategory.Share; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        /// <summary>当前是否开启了密码保护的共享：任何一个关键值不满足即视为开启。</summary>
        public static bool IsProtected()
        {
            // Only these two of the four values are consulted. A missing everyoneincludesanonymous
            // counts as 0 and a missing restrictnullsessaccess counts as 1, so a fresh system with
            // neither value set reads as protected. For example, anon=1 with restrict absent still
            // returns true.
            var anon = RegistryApi.GetDword(RegHive.HKLM, LsaPath, EveryoneAnonymous);
            var restrict = RegistryApi.GetDword(RegHive.HKLM, ServerPath, RestrictNullSession);
            // 允许来宾的关键组合：everyoneincludesanonymous=1 且 restrictnullsessaccess=0
            bool allowedGuest = (anon ?? 0) == 1 && (restrict ?? 1) == 0;
            return !allowedGuest;
        }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            if (!IsProtected()) return Task.FromResult<IssueItem>(null);
            // SafeShares turns any listing failure into an empty list. In that case severity drops
            // to Info unless the guest account is active.
            var shares = SafeShares().Where(IsRealShare).ToList();
            var guestActive = LocalAccountApi.IsAccountActive("guest");
            // IsAccountActive returns a nullable bool; null is shown as "未知" in the detail and
            // counts as not active when choosing severity.
            bool guestOn = guestActive == true;
            var detail = new StringBuilder();
            detail.AppendLine("当前设置：有密码保护的共享（不可用来宾/空密码账户访问本机共享）");
            // At most five share names are listed, to keep the detail short.
            if (shares.Count > 0) detail.AppendLine("本机对外共享：" + string.Join("、", shares.Take(5).ToArray()));
            detail.AppendLine("Guest 账户：" + (guestActive == null ? "未知" : (guestOn ? "已启用" : "已禁用")));
            if (shares.Count == 0 && !guestOn)
                detail.AppendLine("本机暂未发现对外共享，若以后要共享打印机给他人，建议改为「无密码保护的共享」");
            return Task.FromResult(new IssueItem
            {
                RepairId = Id, Title = Name, Detail = detail.ToString().Trim(),
                ErrorCode = "PASSWORD_PROTECTED_SHARING", Category = Category, Risk = Risk,
                Severity = (shares.Count > 0 || guestOn) ? IssueSeverity.Warning : IssueSeverity.Info,
            });
        }

        /// <summary>
        /// All four original values are backed up before any write, so the session always holds
        /// rollback data for every value this method may change.
        /// </summary>
        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            EnsureSession(context);
            BackupValue(context, LsaPath, EveryoneAnonymous);
            BackupValue(context, ServerPath, RestrictNullSession);
            BackupValue(context, LsaPath, ForceGuestName);
            BackupValue(context, LsaPath, LimitBlankPassword);

            RegistryApi.SetValue(RegHive.HKLM, LsaPath, EveryoneAnonymous, 1, RegKind.DWord);
            RegistryApi.SetValue(RegHive.HKLM, ServerPath, RestrictNullSession, 0, RegKind.DWord);
            RegistryApi.SetValue(RegHive.HKLM, LsaPath, ForceGuestName, 1, RegKind.DWord);
            RegistryApi.SetValue(RegHive.HKLM, LsaPath, LimitBlankPassword, 0, RegKind.DWord);

            // The check re-reads only everyoneincludesanonymous and restrictnullsessaccess through
            // IsProtected; ForceGuest and LimitBlankPasswordUse are not verified.
            bool ok = !IsProtected();
            // Save runs before the failure return, so the backup is persisted even when the check
            // fails. Values already written stay in place, and their originals are in the saved
            // session.
            BackupManager.Save(context.Session);
            if (!ok) return Task.FromResult(Failed("设置未生效，可能被组策略锁定（gpedit / 域策略优先于本地设置）"));
            // The Server service is restarted only on the success path, after the new values have
            // been confirmed.
            ServiceApi.Restart("LanmanServer");
            context.Report("已关闭「密码保护的共享」，并重启 Server 服务");
            return Task.FromResult(Done("已改为「无密码保护的共享」，来宾/无密码账户可访问本机共享打印机", false));
        }

        /// <summary>
        /// The kind is always recorded as DWord. A null old value is stored together with
        /// existed=false, so rollback can tell a value that was absent from one that has a value to
        /// restore.
        /// </summary>
        private static void BackupValue(RepairContext context, string path, string name)
        {
            var old = RegistryApi.GetValue(RegHive.HKLM, path, name);
            context.Session.Add("RegistryValue", "注册表 HKLM\\" + path + ":" + name)
                .Set("hive", "HKLM").Set("path", path).Set("name", name)
                .Set("kind", RegKind.DWord).Set("value", old).Set("existed", old != null);
        }

        /// <summary>
        /// Any exception from the share listing yields an empty list, so a listing failure never
        /// aborts the check.
        /// </summary>
        private static List<string> SafeShares()
        {
            try { return LocalAccountApi.Shares(); }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// The share name is the first space-separated token of the trimmed line. Names without a
        /// trailing "$" count as real shares; of the "$" names only print$ counts, ignoring case.
        /// For example, "ADMIN$ Remote Admin" gives false, while "HP1020 ..." and "PRINT$ ..." give
        /// true. A share name containing spaces is cut at its first space.
        /// </summary>
        private static bool IsRealShare(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            var name = line.Trim().Split(' ')[0];
            if (!name.EndsWith("$", StringComparison.Ordinal)) return true;
            return string.Equals(name, "print$", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>SMB1 / CIFS 协议（mrxsmb10 驱动）未启用 → 仅支持 SMB1 的老设备共享无法连接
    /// （"找不到网络路径"）。SMB1 存在已知高危漏洞，只应临时打开，用完建议关闭。</summary>
    public class Smb1ProtocolRepair : RepairItemBase
    {
        private const string ServerPath = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
        private const string ClientPath = @"SYSTEM\CurrentControlSet\Services\mrxsmb10";
        private const string ServerValue = "SMB1";
        private const string ClientValue = "Start";

        public override string Id { get { return "SHARE_SMB1_PROTOCOL"; } }
        public override string Name { get { return "SMB 1.0/CIFS 文件共享支持未启用"; } }
        public override string Description { get { return "「启用或关闭 Windows 功能 → SMB 1.0/CIFS 文件共享支持」关闭时，Windows 无法使用 SMB1 协议，连接 XP / 2003 / 老打印服务器、老 NAS 会提示「找不到网络路径」「找不到网络名」。如果只连接 Win7 及以上系统的共享打印机，保持关闭是更安全的选择。"; } }
        public override string Impact { get { return "将通过 Set-SmbServerConfiguration 与「启用 Windows 功能 SMB1Protocol」开启 SMB1，并写入 LanmanServer\\Parameters\\SMB1 与 mrxsmb10 启动类型；原值已备份可回滚。\nSMB1 存在永恒之蓝等已知高危漏洞，仅在可信内网临时开启，用完建议再次关闭。开启后需要重启电脑才完全生效。"; } }
        public override RepairCategory Category { get { return RepairCategory.Share; } }
        public override RiskLevel Risk { get { return RiskLevel.Dangerous; } }

        /// <summary>SMB1 服务器或客户端任一启用都视为已启用（重启后生效）。</summary>
        public static bool IsEnabled()
        {
            // The server side counts as on only when SMB1 is exactly 1. The client side counts as
            // on when Start exists and is anything but 4. For example, SMB1 absent with Start=3
            // returns true, and SMB1 absent with Start=4 returns false.
            var server = RegistryApi.GetDword(RegHive.HKLM, ServerPath, ServerValue);
            var client = RegistryApi.GetDword(RegHive.HKLM, ClientPath, ClientValue);
            bool serverOn = server.HasValue && server.Value == 1;
            bool clientOn = client.HasValue && client.Value != 4;
            return serverOn || clientOn;
        }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            // When SMB1 is disabled the issue is always Info, because the detail itself advises
            // keeping it off for newer peers.
            if (IsEnabled()) return Task.FromResult<IssueItem>(null);
            var detail = new StringBuilder();
            detail.AppendLine("当前状态：SMB 1.0/CIFS 文件共享支持 = 未启用");
            detail.AppendLine("影响范围：无法连接仅支持 SMB1 的 XP / 2003 / 老打印服务器、老 NAS");
            detail.AppendLine("提示：若共享端是 Win7 及以上系统，无需开启，保持关闭更安全");
            return Task.FromResult(new IssueItem
            {
                RepairId = Id, Title = Name, Detail = detail.ToString().Trim(),
                ErrorCode = "SMB1_DISABLED", Category = Category, Risk = Risk,
                Severity = IssueSeverity.Info,
            });
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            // The administrator check comes before EnsureSession, so a non-admin run creates no
            // session entries and writes nothing.
            if (!PrinterRepairAssistant.Utils.AdminHelper.IsAdministrator())
                return Task.FromResult(Failed("启用 SMB1 需要管理员权限：请退出后右键以「管理员身份运行」本程序，右上角显示「管理员模式」再执行"));

            EnsureSession(context);
            // Both old values are recorded with existed flags before the writes on the following
            // lines, so rollback can delete values that were absent rather than setting them.
            var oldServer = RegistryApi.GetValue(RegHive.HKLM, ServerPath, ServerValue);
            context.Session.Add("RegistryValue", "注册表 " + "HKLM\\" + ServerPath + ":" + ServerValue)
                .Set("hive", "HKLM").Set("path", ServerPath).Set("name", ServerValue)
                .Set("kind", RegKind.DWord).Set("value", oldServer).Set("existed", oldServer != null);
            var oldClient = RegistryApi.GetValue(RegHive.HKLM, ClientPath, ClientValue);
            context.Session.Add("RegistryValue", "注册表 " + "HKLM\\" + ClientPath + ":" + ClientValue)
                .Set("hive", "HKLM").Set("path", ClientPath).Set("name", ClientValue)
                .Set("kind", RegKind.DWord).Set("value", oldClient).Set("existed", oldClient != null);

            RegistryApi.SetValue(RegHive.HKLM, ServerPath, ServerValue, 1, RegKind.DWord);
            // Writing 3 makes the client test in IsEnabled pass, since any value other than 4
            // counts as on.
            RegistryApi.SetValue(RegHive.HKLM, ClientPath, ClientValue, 3, RegKind.DWord);

            context.Report("正在以管理员身份启用 SMB1（Set-SmbServerConfiguration + Windows 功能 / dism）...");
            bool enabled = LocalAccountApi.EnableSmb1();
            // The session is saved whether or not EnableSmb1 succeeded, because the registry
            // writes above have already happened.
            BackupManager.Save(context.Session);
            // Success needs both EnableSmb1 returning true and IsEnabled reading back the values.
            // This is the only outcome in this file that passes true as the second argument of
            // Done.
            if (enabled && IsEnabled())
            {
                context.Report("SMB1 已启用，重启后生效");
                return Task.FromResult(Done("已启用 SMB 1.0/CIFS 文件共享支持，重启电脑后即可连接老共享设备", true));
            }
            return Task.FromResult(Failed("SMB1 启用失败，请用管理员身份在「启用或关闭 Windows 功能」中手动勾选 SMB 1.0/CIFS 文件共享支持"));
        }
    }

    /// <summary>「从网络访问此计算机」（SeNetworkLogonRight）用户权限缺少 Everyone → 其他电脑连接本机共享打印机时
    /// 会被拒绝网络登录（访问被拒绝，错误码 5）。补上 Everyone 即可。</summary>
    public class NetworkLogonRightRepair : RepairItemBase
    {
        public override string Id { get { return "SHARE_NETWORK_LOGON_EVERYONE"; } }
        public override string Name { get { return "「从网络访问此计算机」未包含 Everyone"; } }
        public override string Description { get { return "本地安全策略 → 本地策略 → 用户权限分配 →「从网络访问此计算机」中如果缺少 Everyone，除了显式列出的账户/组，其他电脑用来宾或普通账户连接本机共享打印机会提示访问被拒绝（错误 5）。"; } }
        public override string Impact { get { return "将把 Everyone 加入「从网络访问此计算机」用户权限（LsaAddAccountRights）；\n原状态会写入本次备份，回滚时会再次把 Everyone 从该权限中移除。该权限放开后，同网段任意账户都能发起网络登录，请确认网络可信。"; } }
        public override RepairCategory Category { get { return RepairCategory.Share; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        /// <summary>Everyone(S-1-1-0) 是否已拥有 SeNetworkLogonRight。</summary>
        public static bool HasEveryone()
        {
            return LsaApi.HasRight(LsaApi.EveryoneSid, LsaApi.RightNetworkLogon);
        }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            if (HasEveryone()) return Task.FromResult<IssueItem>(null);
            // Everyone's current rights are listed so the user can see what the account already
            // holds; an empty list is shown as "（无）".
            var rights = LsaApi.GetRights(LsaApi.EveryoneSid);
            var shares = SafeShares().Where(IsRealShare).ToList();
            var guestActive = LocalAccountApi.IsAccountActive("guest");
            bool guestOn = guestActive == true;
            var detail = new StringBuilder();
            detail.AppendLine("当前策略：Everyone 未包含在「从网络访问此计算机」中");
            detail.AppendLine("Everyone 现有权限：" + (rights.Count == 0 ? "（无）" : string.Join("、", rights.ToArray())));
            if (shares.Count > 0) detail.AppendLine("本机对外共享：" + string.Join("、", shares.Take(5).ToArray()));
            detail.AppendLine("Guest 账户：" + (guestActive == null ? "未知" : (guestOn ? "已启用" : "已禁用")));
            detail.AppendLine("影响：其他电脑连接本机共享打印机会提示「访问被拒绝」或「登录失败」");
            return Task.FromResult(new IssueItem
            {
                RepairId = Id, Title = Name, Detail = detail.ToString().Trim(),
                ErrorCode = "0x00000005", Category = Category, Risk = Risk,
                Severity = (shares.Count > 0 || guestOn) ? IssueSeverity.Warning : IssueSeverity.Info,
            });
        }

        /// <summary>
        /// The admin check and the already-present check both return before EnsureSession, so
        /// neither path creates a session or backup.
        /// </summary>
        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            if (!PrinterRepairAssistant.Utils.AdminHelper.IsAdministrator())
                return Task.FromResult(Failed("需要管理员权限：请右键以「管理员身份运行」本程序，右上角显示「管理员模式」后再执行"));
            if (HasEveryone())
                return Task.FromResult(Done("Everyone 已在「从网络访问此计算机」中，无需修改", false));

            EnsureSession(context);
            // existed=false is recorded unconditionally, because HasEveryone was false just above.
            // Rollback therefore removes Everyone from the right again.
            context.Session.Add("LsaRight", "用户权限 从网络访问此计算机 → Everyone")
                .Set("sid", LsaApi.EveryoneSid).Set("right", LsaApi.RightNetworkLogon).Set("existed", false);
            context.Report("正在以管理员身份把 Everyone 加入「从网络访问此计算机」...");
            // Success needs AddRight to return true and a fresh HasEveryone read to confirm the
            // right. Either failing yields Failed, after the session has already been saved.
            bool ok = LsaApi.AddRight(LsaApi.EveryoneSid, LsaApi.RightNetworkLogon);
            BackupManager.Save(context.Session);
            if (ok && HasEveryone())
            {
                context.Report("Everyone 已加入「从网络访问此计算机」");
                return Task.FromResult(Done("已将 Everyone 加入「从网络访问此计算机」，其他电脑可正常访问本机共享打印机", false));
            }
            return Task.FromResult(Failed("添加失败：请以管理员身份运行本工具，或手动在 secpol.msc → 用户权限分配 →「从网络访问此计算机」中添加 Everyone"));
        }

        /// <summary>
        /// This copy is identical to the one in PasswordProtectedSharingRepair: any listing
        /// exception becomes an empty list.
        /// </summary>
        private static List<string> SafeShares()
        {
            try { return LocalAccountApi.Shares(); }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Same rule as the other copy: the first token is the share name, and among names ending
        /// in "$" only print$ is kept.
        /// </summary>
        private static bool IsRealShare(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            var name = line.Trim().Split(' ')[0];
            if (!name.EndsWith("$", StringComparison.Ordinal)) return true;
            return string.Equals(name, "print$", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>本地安全策略 → 安全选项 → 帐户: 使用空密码的本地帐户只允许进行控制台登录 = 已启用 时，
    /// 未设置密码的账户无法通过网络访问本机共享。
    /// 对应的注册表项是 HKLM\SYSTEM\CurrentControlSet\Control\Lsa 下的 LimitBlankPasswordUse（DWORD）。
    /// 改为禁用后允许空密码账户从网络登录，打印机共享即可正常访问。</summary>
    public class BlankPasswordShareRepair : RepairItemBase
    {
        private const string LsaPath = @"SYSTEM\CurrentControlSet\Control\Lsa";
        private const string ValueName = "LimitBlankPasswordUse";

        public override string Id { get { return "SHARE_BLANK_PASSWORD"; } }
        public override string Name { get { return "空密码账户被禁止通过网络访问共享"; } }
        public override string Description { get { return "本地安全策略「帐户: 使用空密码的本地帐户只允许进行控制台登录」启用时，未设置密码的账户无法从网络登录本机，客户端连接本机共享的打印机就会提示用户名或密码错误、登录失败。"; } }
        public override string Impact { get { return "将把该策略改为「已禁用」（LimitBlankPasswordUse=0），允许空密码账户从网络访问共享；\n原值会写入本次备份，可在「设置与备份」页一键回滚恢复安全设置。"; } }
        public override RepairCategory Category { get { return RepairCategory.Share; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        /// <summary>LimitBlankPasswordUse 的当前值（1 → 空密码账户只能本地登录）。</summary>
        public static int? CurrentValue()
        {
            return RegistryApi.GetDword(RegHive.HKLM, LsaPath, ValueName);
        }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            var v = CurrentValue();
            // Only an explicit value of 0 counts as clear, so an absent value and any non-zero
            // value such as 1 are both reported as an issue.
            if (v.HasValue && v.Value == 0) return Task.FromResult<IssueItem>(null);
            var shares = SafeShares().Where(IsRealShare).ToList();
            var guestActive = LocalAccountApi.IsAccountActive("guest");
            bool guestOn = guestActive == true;
            var detail = new StringBuilder();
            detail.AppendLine("当前策略：已启用（空密码账户只能在本机登录，无法通过网络访问共享）");
            if (shares.Count > 0) detail.AppendLine("本机对外共享：" + string.Join("、", shares.Take(5).ToArray()));
            detail.AppendLine("Guest 账户：" + (guestActive == null ? "未知" : (guestOn ? "已启用" : "已禁用")));
            if (shares.Count == 0 && !guestOn)
                detail.AppendLine("本机暂未发现对外共享，若以后要给别人共享打印机，该项需先改为「已禁用」");
            return Task.FromResult(new IssueItem
            {
                RepairId = Id, Title = Name, Detail = detail.ToString().Trim(),
                ErrorCode = "BLANK_PASSWORD_NETWORK", Category = Category, Risk = Risk,
                Severity = (shares.Count > 0 || guestOn) ? IssueSeverity.Warning : IssueSeverity.Info,
            });
        }

        /// <summary>
        /// The old value is backed up, 0 is written, and the result is confirmed by reading the
        /// value back through CurrentValue.
        /// </summary>
        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            EnsureSession(context);
            var old = RegistryApi.GetValue(RegHive.HKLM, LsaPath, ValueName);
            context.Session.Add("RegistryValue", "注册表 HKLM\\" + LsaPath + ":" + ValueName)
                .Set("hive", "HKLM").Set("path", LsaPath).Set("name", ValueName)
                .Set("kind", RegKind.DWord).Set("value", old).Set("existed", old != null);

            // 不改变既有空密码账户本身，只放开"空密码账户可通过网络访问"这一项
            RegistryApi.SetValue(RegHive.HKLM, LsaPath, ValueName, 0, RegKind.DWord);
            var now = CurrentValue();
            // Save runs before either return, so the backup of the original value is kept even
            // when the read-back shows the write did not take.
            BackupManager.Save(context.Session);

            if (now.HasValue && now.Value == 0)
            {
                context.Report("「使用空密码的本地帐户只允许进行控制台登录」已改为已禁用");
                return Task.FromResult(Done("策略已改为「已禁用」，空密码账户可正常通过网络访问共享", false));
            }
            return Task.FromResult(Failed("策略修改未生效，可能被组策略锁定（gpedit 域策略优先于本地设置）"));
        }

        private static List<string> SafeShares()
        {
            try { return LocalAccountApi.Shares(); }
            catch { return new List<string>(); }
        }

        private static bool IsRealShare(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            var name = line.Trim().Split(' ')[0];
            if (!name.EndsWith("$", StringComparison.Ordinal)) return true;
            return string.Equals(name, "print$", StringComparison.OrdinalIgnoreCase);
        }
    }
}
