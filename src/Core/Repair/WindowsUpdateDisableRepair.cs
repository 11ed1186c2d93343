/*
 * Detects and repairs enabled automatic Windows updates. The state counts as disabled only when
 * the NoAutoUpdate policy DWORD is 1 and the update service set reports all services disabled.
 * CheckAsync reports an informational issue in any other state. RepairAsync requires admin rights
 * and records the original policy value, service start modes and service security descriptors in
 * the session before changing anything. It then writes the policy, disables and stops each
 * existing service, saves the backup and re-checks the result.
 */
using System;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 禁用 Windows 系统自动更新（管理员）。
    /// 写入注册表 HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU
    /// →NoAutoUpdate=1，
    /// 并将 wuauserv、WaaSMedicSvc、UsoSvc、dosvc、BITS 服务全部设为
    /// 禁用并停止，使系统完全停止自动更新
    /// （自动更新可能自动替换打印驱动/重置打印服务，导致共享突然失效）。
    /// </summary>
    public class WindowsUpdateDisableRepair : RepairItemBase
    {
        private const string AuPath = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
        private const string NoAutoUpdate = "NoAutoUpdate";
        private const string Wuauserv = "wuauserv";

        public override string Id { get { return "SYS_WINDOWS_UPDATE_OFF"; } }
        public override string Name { get { return "禁用 Windows 系统自动更新（管理员）"; } }
        public override string Description
        {
            get
            {
                return "Windows 自动更新可能自动升级/替换打印驱动、重置打印服务，导致原本正常的共享打印突然失效。" +
                       "本项以管理员身份禁用系统自动更新：写入策略 NoAutoUpdate=1 并将 Windows Update 服务（wuauserv）设为禁用。";
            }
        }
        public override string Impact
        {
            get
            {
                return "将执行以下改动：\n" +
                       "· 策略注册表 HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU → NoAutoUpdate = 1（对应「Windows 更新设置 → 禁用更新」）\n" +
                       "· 更新相关服务全部禁用并停止：wuauserv、WaaSMedicSvc、UsoSvc、dosvc、BITS\n" +
                       "原值已写入本次备份，可在「设置与备份」页一键回滚。\n" +
                       "注意：禁用期间系统不再自动下载安全补丁，建议定期手动检查更新。";
            }
        }
        public override RepairCategory Category { get { return RepairCategory.Share; } }
        public override RiskLevel Risk { get { return RiskLevel.Dangerous; } }

        /// <summary>
        /// Both conditions must hold. A policy set to 1 while any service is still enabled still
        /// counts as enabled, so CheckAsync reports it again and RepairAsync runs again.
        /// </summary>
        public static bool IsDisabled()
        {
            var nau = RegistryApi.GetDword(RegHive.HKLM, AuPath, NoAutoUpdate);
            return nau == 1 && WindowsUpdateServices.AllDisabled();
        }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            // Returning null means no issue. The dashboard shows nothing for this item once
            // updates are fully disabled.
            if (IsDisabled()) return Task.FromResult<IssueItem>(null);

            var nau = RegistryApi.GetDword(RegHive.HKLM, AuPath, NoAutoUpdate);
            var svc = ServiceApi.Get(Wuauserv);
            var sb = new StringBuilder();
            sb.AppendLine("当前状态：Windows 自动更新处于开启状态");
            // A null value means the policy value is absent, which is reported as updates enabled
            // by default.
            sb.AppendLine("· 策略 NoAutoUpdate = " + (nau != null ? nau.ToString() : "未设置（默认启用更新）"));
            sb.AppendLine("· 服务 wuauserv：" + (svc.Exists ? "启动类型 " + svc.StartModeText : "不存在"));
            sb.AppendLine("· 更新相关服务：wuauserv、WaaSMedicSvc、UsoSvc、dosvc、BITS");
            sb.AppendLine("影响：系统更新可能自动替换打印驱动、重置打印服务，导致共享打印突然失效");
            return Task.FromResult<IssueItem>(new IssueItem
            {
                RepairId = Id,
                Title = Name,
                Detail = sb.ToString().Trim(),
                Category = Category,
                Risk = Risk,
                Severity = IssueSeverity.Info
            });
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            if (!AdminHelper.IsAdministrator())
                return Task.FromResult(Failed("需要管理员权限：请右键以「管理员身份运行」本程序，右上角显示「管理员模式」后再执行"));

            // Exits before EnsureSession and before any backup is recorded, so a no-op run leaves
            // the session untouched.
            if (IsDisabled())
                return Task.FromResult(Done("Windows 自动更新已是禁用状态，无需修改"));

            EnsureSession(context);

            // 记录原始值
            object oldValue = RegistryApi.GetValue(RegHive.HKLM, AuPath, NoAutoUpdate);
            // The existed flag lets rollback tell a value that must be deleted apart from one that
            // must be restored to its old DWORD.
            context.Session.Add("RegistryValue", @"注册表 HKLM\" + AuPath + @":NoAutoUpdate")
                .Set("hive", "HKLM").Set("path", AuPath).Set("name", NoAutoUpdate)
                .Set("kind", RegKind.DWord).Set("value", oldValue).Set("existed", oldValue != null);

            // Only services that exist are backed up and later changed. A service missing on this
            // system is skipped in both loops.
            foreach (string name in WindowsUpdateServices.All)
            {
                var svcState = ServiceApi.Get(name);
                if (svcState.Exists)
                {
                    context.Session.Add("ServiceStart", "服务启动类型 " + name)
                        .Set("name", name).Set("oldMode", svcState.StartMode);
                    string sddl = ServiceApi.GetServiceSddl(name);
                    if (sddl != null)
                        context.Session.Add("ServiceSd", "服务安全描述符 " + name)
                            .Set("name", name).Set("sddl", sddl);
                }
            }

            context.Report("正在以管理员身份禁用 Windows 自动更新...");
            RegistryApi.SetValue(RegHive.HKLM, AuPath, NoAutoUpdate, 1, RegKind.DWord);

            // Only failures to set the start type clear this flag. A stop timeout is reported, but
            // the repair can still succeed, because the disabled start type keeps the service from
            // starting again.
            bool allSet = true;
            foreach (string name in WindowsUpdateServices.All)
            {
                if (ServiceApi.Get(name).Exists)
                {
                    if (!ServiceApi.SetStartMode(name, StartMode.Disabled))
                    {
                        allSet = false;
                        Logger.Warn(name + " 启动类型写入失败");
                    }
                    // The 15000 is passed to ServiceApi.Stop as its wait limit; the loop goes on
                    // to the next service even if this one does not stop.
                    if (!ServiceApi.Stop(name, 15000))
                        context.Report(name + " 服务停止超时/被占用，禁用启动类型后不影响策略生效");
                }
            }

            // Saved after the changes, whatever their outcome, so a partial run can still be
            // rolled back from the backup page.
            BackupManager.Save(context.Session);
            // Re-reads the registry and service states rather than trusting the write calls. The
            // policy write has no return check of its own, so this is where a failed write shows
            // up.
            if (IsDisabled() && allSet)
            {
                context.Report("Windows 自动更新已禁用");
                return Task.FromResult(Done("已禁用 Windows 自动更新（策略 NoAutoUpdate=1；wuauserv、WaaSMedicSvc、UsoSvc、dosvc、BITS 已全部禁用）。恢复请在「设置与备份」页回滚，或到「Windows 更新」页选「启用更新」"));
            }
            return Task.FromResult(Failed("禁用未完全生效：策略与服务需都以管理员身份写入成功。请确认以管理员运行后重试，或手动在「Windows 更新设置」中选择禁用"));
        }
    }
}
