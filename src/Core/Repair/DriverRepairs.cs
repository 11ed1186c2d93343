/*
 * Defines four repair items for the driver and service categories, all built on RepairItemBase.
 * Each RepairAsync calls EnsureSession before using context.Session, writes its backups into that
 * session before changing anything, and ends with BackupManager.Save so the manifest lists what
 * RestoreEngine can undo. Only the print processor item can report an issue from CheckAsync; the
 * other three always return null there.
 */
using System.Linq;
using System.Threading.Tasks;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 数据类型/打印处理器异常会导致 0x0000007c、打印机只出半页、打印乱码等故障。
    /// </summary>
    public class PrintProcessorRepair : RepairItemBase
    {
        public override string Id { get { return "DRIVER_PROCESSOR"; } }
        public override string Name { get { return "打印处理器或数据类型异常"; } }
        public override string Description
        {
            get { return "winprint 处理器丢失或数据类型不是 RAW 时会出现 0x0000007c、打印乱码、只出半页等现象。"; }
        }
        public override string Impact { get { return "将把存在异常的打印机数据类型重置为 RAW（打印处理器由驱动决定）。"; } }
        public override RepairCategory Category { get { return RepairCategory.Driver; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        public override Task<IssueItem> CheckAsync(RepairContext context)
        {
            var printers = WmiApi.GetPrinters();
            var bad = new System.Collections.Generic.List<PrinterInfo>();
            foreach (var p in printers)
            {
                // Flags a printer when the processor is not winprint or the data type is empty or
                // not RAW.
                if (string.IsNullOrEmpty(p.PrintProcessor) || !string.Equals(p.PrintProcessor, "winprint", System.StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(p.DataType, "RAW", System.StringComparison.OrdinalIgnoreCase))
                {
                    bad.Add(p);
                }
            }
            // Returns null when no printer was flagged.
            if (bad.Count == 0) return Task.FromResult<IssueItem>(null);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Writes one line per flagged printer, with a placeholder word standing in for a null
            // processor or data type; Trim drops the trailing newline.
            foreach (var p in bad) sb.AppendLine(string.Format(" · {0}：处理器={1}，数据类型={2}", p.Name, p.PrintProcessor ?? "空", p.DataType ?? "空"));
            return Task.FromResult(Issue(Name, sb.ToString().Trim(), IssueSeverity.Warning));
        }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            EnsureSession(context);
            // Only printers with an empty or non-RAW data type are passed, by name, to
            // ResetPrintProcessor together with context.Report, and the returned count feeds the
            // result message. The spooler is restarted afterwards.
            int fixedCount = WmiApi.ResetPrintProcessor(WmiApi.GetPrinters().Where(p => string.IsNullOrEmpty(p.DataType) || !string.Equals(p.DataType, "RAW", System.StringComparison.OrdinalIgnoreCase)).Select(p => p.Name).ToList(), context.Report);
            ServiceApi.Restart("Spooler");
            BackupManager.Save(context.Session);
            return Task.FromResult(Done(string.Format("已重置 {0} 台打印机的数据类型", fixedCount), false));
        }
    }

    /// <summary>残留打印驱动清理。孤立驱动是驱动重装失败、0x00000bcb 的常见成因。</summary>
    public class DriverResidueRepair : RepairItemBase
    {
        public override string Id { get { return "DRIVER_RESIDUE"; } }
        public override string Name { get { return "存在残留的打印驱动"; } }
        public override string Description
        {
            get
            {
                return "反复安装/卸载驱动会留下大量孤立驱动包，导致 0x00000bcb、0x0000007e、驱动签名冲突等问题。可在「打印驱动」页用「清理残留驱动」按钮手动执行。";
            }
        }
        public override string Impact
        {
            get { return "将删除未被任何打印机使用的第三方打印驱动包。清理前会导出驱动清单快照，可在「备份与回滚」中查看。"; }
        }
        public override RepairCategory Category { get { return RepairCategory.Driver; } }
        public override RiskLevel Risk { get { return RiskLevel.Caution; } }

        public override Task<IssueItem> CheckAsync(RepairContext context) { return Task.FromResult<IssueItem>(null); }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            EnsureSession(context);
            // The driver list is snapshotted before anything is removed. Removal adds no other
            // entry, and DriverSnapshot is a record-only kind in RestoreEngine, so rollback does
            // not reinstall removed drivers.
            BackupManager.SnapshotDriverList(context.Session);
            // An explicit list in context.TargetPrinter takes precedence; the orphan set is
            // computed only when that value is blank or holds no names.
            System.Collections.Generic.List<string> targets = SplitTargets(context.TargetPrinter);
            if (targets == null)
            {
                var orphans = OrphanDrivers();
                targets = new System.Collections.Generic.List<string>();
                foreach (var d in orphans) targets.Add(d.Name);
            }
            int done = 0;
            foreach (var name in targets)
            {
                context.Report("清理驱动: " + name);
                // done counts only removals that report success, so it can be smaller than
                // targets.Count, which is shown as the candidate total.
                if (DriverStoreApi.RemovePrinterDriver(name)) done++;
            }
            BackupManager.Save(context.Session);
            return Task.FromResult(Done(string.Format("已清理 {0} 个打印驱动（共 {1} 个候选）", done, targets.Count), false));
        }

        /// <summary>当前未被任何打印机使用的非系统自带驱动（安全候选集）。</summary>
        public static System.Collections.Generic.List<PrinterDriverInfo> OrphanDrivers()
        {
            // Driver names are compared case-insensitively by the part before the first comma, so
            // a driver listed as "X,3,Windows x64" matches a printer whose DriverName is "x".
            var used = new System.Collections.Generic.HashSet<string>(
                WmiApi.GetPrinters().Where(p => !string.IsNullOrEmpty(p.DriverName))
                    .Select(p => p.DriverName.Split(new[] { ',' })[0]),
                System.StringComparer.OrdinalIgnoreCase);

            var all = WmiApi.GetPrinterDrivers();
            var result = new System.Collections.Generic.List<PrinterDriverInfo>();
            foreach (var d in all)
            {
                // A driver counts as an orphan only if it has a name, is not built-in and no
                // printer uses its base name.
                if (string.IsNullOrEmpty(d.Name)) continue;
                // 系统自带/虚拟打印机：这些绝不能当成残留处理
                if (IsBuiltIn(d.Name)) continue;
                if (used.Contains(d.Name.Split(new[] { ',' })[0])) continue;
                result.Add(d);
            }
            return result;
        }

        internal static System.Collections.Generic.List<string> SplitTargets(string raw)
        {
            // Splits on ';' or '|' and trims each piece, so " A ; B|" gives ["A", "B"]. Null comes
            // back for blank input or input of only separators and spaces, and the caller reads
            // that as "no explicit target".
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var list = new System.Collections.Generic.List<string>();
            foreach (var piece in raw.Split(new[] { ';', '|' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string n = piece.Trim();
                if (n.Length > 0) list.Add(n);
            }
            return list.Count == 0 ? null : list;
        }

        internal static bool IsBuiltIn(string name)
        {
            // An empty name counts as built-in, so it is never a removal candidate. Matching uses
            // a lowercase prefix or substring: "Microsoft Print to PDF" matches by prefix and
            // "Office Fax 2" by the fax substring.
            if (string.IsNullOrEmpty(name)) return true;
            string n = name.ToLowerInvariant();
            return n.StartsWith("microsoft") || n.Contains("xps") || n.Contains("pdf")
                || n.StartsWith("generic / text only") || n.Contains("传真") || n.Contains("fax")
                || n.Contains("onenote") || n.Contains("remote desktop");
        }
    }

    /// <summary>
    /// 当所有常规修复都无效时的兜底手段：重建 Spooler 的逻辑后端。
    /// 导出并清空 HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers 下的打印机对象注册表。
    /// 这是破坏性操作，务必先备份、并在界面上清楚标注。
    /// </summary>
    public class PrintComponentResetRepair : RepairItemBase
    {
        public override string Id { get { return "PRINT_COMPONENT_RESET"; } }
        public override string Name { get { return "打印子系统组件重置"; } }
        public override string Description
        {
            get { return "当打印对象/后台数据损坏且常规修复无效时，清空全部打印机对象让系统自愈。"; }
        }
        public override string Impact
        {
            get
            {
                return "将停止 Spooler、导出并清空 HKLM\\SYSTEM\\CurrentControlSet\\Control\\Print\\Printers 注册表项、清空后台队列，然后重启服务。执行后本机所有打印机都会被删除，需要重新添加共享打印机。可在备份管理中回滚。";
            }
        }
        public override RepairCategory Category { get { return RepairCategory.Driver; } }
        public override RiskLevel Risk { get { return RiskLevel.Dangerous; } }

        public override Task<IssueItem> CheckAsync(RepairContext context) { return Task.FromResult<IssueItem>(null); }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            EnsureSession(context);
            BackupManager.SnapshotDriverList(context.Session);

            // The Printers key is exported to a .reg file in the session before the spooler stops
            // or anything is deleted. It is recorded as RegistryImport so that rollback re-imports
            // that file.
            string rootFile = context.Session.NewFile("HKLM_Control_Print_Printers.reg");
            RegistryApi.Export(RegHive.HKLM, @"SYSTEM\CurrentControlSet\Control\Print\Printers", rootFile);
            context.Session.Add("RegistryImport", "打印机对象注册表备份").Set("file", rootFile);

            ServiceApi.Stop("Spooler", 60000);
            bool cleared = false;
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers", true))
                {
                    // A missing Printers key leaves nothing to delete and still counts as cleared;
                    // each subkey is removed with its whole tree, while the key itself is kept.
                    if (k != null)
                    {
                        foreach (var name in k.GetSubKeyNames()) k.DeleteSubKeyTree(name);
                    }
                }
                context.Report("已清空所有打印机对象");
                cleared = true;
            }
            catch (System.Exception ex)
            {
                // On failure the exception is logged and cleared stays false. The spool clearing
                // and Save below still run, so the registry export entry is kept for rollback.
                Logger.Error("清空打印机对象失败", ex);
            }

            StepExecutor.ClearSpoolInternal(context);
            BackupManager.Save(context.Session);
            return Task.FromResult(cleared ? Done("打印子系统已重置，请重新添加打印机", true) : Failed("清空打印机对象失败，打印子系统未重置"));
        }
    }

    /// <summary>重启打印服务，作为一个可独立选择的修复项。</summary>
    public class RestartSpoolerRepair : RepairItemBase
    {
        public override string Id { get { return "SERVICE_RESTART"; } }
        public override string Name { get { return "重启打印后台服务"; } }
        public override string Description { get { return "打印没反应、任务卡住时，重启 Spooler 是最安全的第一步操作。"; } }
        public override string Impact { get { return "停止并重新启动 Print Spooler 服务，不影响任何配置。"; } }
        public override RepairCategory Category { get { return RepairCategory.Service; } }
        public override RiskLevel Risk { get { return RiskLevel.Safe; } }

        public override Task<IssueItem> CheckAsync(RepairContext context) { return Task.FromResult<IssueItem>(null); }

        public override Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            EnsureSession(context);
            // This method adds no entries of its own; the session is saved anyway, and the outcome
            // follows the restart's return value.
            bool ok = ServiceApi.Restart("Spooler");
            context.Report("打印服务已重启");
            BackupManager.Save(context.Session);
            return Task.FromResult(ok ? Done("打印服务已重启", false) : Failed("重启打印服务失败"));
        }
    }
}
