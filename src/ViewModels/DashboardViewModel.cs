/*
 * Drives the dashboard page: four category cards, a health score with grade and colour, a text
 * summary and environment details. ScanAsync runs the diagnostics engine against TargetServer and
 * scores the report. It keeps only issues whose repair id is registered, then on the UI dispatcher
 * refills Issues, the score, the summary and the cards. After a successful scan, OnScanFinished
 * appends the environment text to a file next to the program, but only when the score is exactly
 * 100 and no headless switch was given. The environment texts are read once in the constructor and
 * never refreshed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Core.Diagnostics;
using PrinterRepairAssistant.Core.Repair;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.ViewModels
{
    /// <summary>模块状态卡片项。</summary>
    public class ModuleState : ObservableObject
    {
        /// <summary>
        /// Count drives the displayed text and colour; State is a separate label that UpdateModules
        /// sets with matching thresholds.
        /// </summary>
        private int _count;
        private string _state = "正常";

        public ModuleState(string key, string title, RepairCategory category)
        {
            Key = key;
            Title = title;
            Category = category;
        }

        public string Key { get; private set; }
        public string Title { get; private set; }
        public RepairCategory Category { get; private set; }

        public int Count
        {
            get => _count;
            // UpdateModules sets State right after Count, and the State setter raises
            // StateBrushKey.
            set { if (Set(ref _count, value)) Raise(nameof(StateText)); }
        }

        public string State
        {
            get => _state;
            set { if (Set(ref _state, value)) Raise(nameof(StateText), nameof(StateBrushKey)); }
        }

        public string StateText => Count == 0 ? "正常" : $"{Count} 个问题";

        /// <summary>
        /// Thresholds: 0 issues green, 1 to 2 amber, 3 or more red; e.g. Count 3 gives DangerBrush,
        /// the same cut UpdateModules uses for the severe label.
        /// </summary>
        public string StateBrushKey => Count == 0 ? "SuccessBrush" : Count <= 2 ? "WarningBrush" : "DangerBrush";
    }

    /// <summary>工作台 ViewModel：体检概览 + 一键修复。</summary>
    public class DashboardViewModel : RepairPageViewModel
    {
        private readonly MainViewModel _main;
        private DiagnosticReport _report;
        private int _healthScore = 100;
        private string _healthText = "尚未扫描";
        private string _summary = "点击右侧「一键扫描」开始体检";

        public DashboardViewModel(MainViewModel main)
        {
            _main = main;
            // UpdateModules matches each card to issues by Category; issues in any other category
            // appear on no card.
            ModuleStates = new ObservableCollection<ModuleState>
            {
                new ModuleState("Share", "共享连接", RepairCategory.Share),
                new ModuleState("Service", "服务与队列", RepairCategory.Service),
                new ModuleState("Driver", "打印驱动", RepairCategory.Driver),
                new ModuleState("Diagnostics", "系统诊断", RepairCategory.Diagnostic)
            };
            // The command parameter is the navigation key; Convert.ToString turns a null parameter
            // into an empty string.
            GoCommand = new RelayCommand(o => _main.Navigate(Convert.ToString(o)));

            OsText = OsInfo.Description;
            DotNetText = OsInfo.DotNetVersionText;
            // Read once here; none of these four texts is recomputed later.
            AdminText = AdminHelper.IsAdministrator() ? "管理员模式" : "未以提升权限运行";
            HostText = "计算机名：" + OsInfo.ComputerName + "　本地 IP：" + OsInfo.LocalIpText;
        }

        public ObservableCollection<ModuleState> ModuleStates { get; private set; }

        /// <summary>体检完成且健康度为满分时，将环境信息追加到程序目录「系统信息.txt」。</summary>
        protected override void OnScanFinished()
        {
            // Skipped when headless, and for any score below 100.
            if (IsHeadlessRun())
                return;
            if (HealthScore != 100)
                return;
            try
            {
                string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "系统信息.txt");
                var sb = new StringBuilder();
                // A leading blank line separates this entry from earlier ones when the file
                // already exists.
                if (System.IO.File.Exists(file))
                    sb.AppendLine();
                sb.AppendLine("==== 检测时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ====");
                sb.AppendLine(SystemInfoText);
                sb.AppendLine("----------------------------------------");
                // Appends rather than overwrites, so every full-score scan adds one timestamped
                // block; any failure is only logged.
                System.IO.File.AppendAllText(file, sb.ToString(), Encoding.UTF8);
                Logger.Info("系统信息已追加导出：" + file);
            }
            catch (Exception ex)
            {
                Logger.Warn("导出系统信息失败：" + ex.Message);
            }
        }

        protected override void OnRepairFinished()
        {
        }

        /// <summary>以 /check 或 /smoke 参数运行时不导出系统信息。</summary>
        private static bool IsHeadlessRun()
        {
            // GetCommandLineArgs also includes the program path; only whole arguments equal to
            // /check or /smoke, in any case, match.
            return Environment.GetCommandLineArgs().Any(a =>
                string.Equals(a, "/check", StringComparison.OrdinalIgnoreCase)
                || string.Equals(a, "/smoke", StringComparison.OrdinalIgnoreCase));
        }

        public int HealthScore
        {
            get => _healthScore;
            // GradeText and HealthBrushKey derive from the score, so both are raised when it
            // changes.
            set { if (Set(ref _healthScore, value)) Raise(nameof(GradeText), nameof(HealthBrushKey)); }
        }

        public string HealthText { get => _healthText; set => Set(ref _healthText, value); }

        public string Summary
        {
            get => _summary;
            // SystemInfoText ends with Summary, so it is raised with it.
            set { if (Set(ref _summary, value)) Raise(nameof(SystemInfoText)); }
        }

        /// <summary>概览下方单独展示的系统环境信息。</summary>
        public string SystemInfoText => OsText + Environment.NewLine
            + HostText + Environment.NewLine
            + ".NET Framework：" + DotNetText + Environment.NewLine
            + "运行权限：" + AdminText + Environment.NewLine
            + Summary;

        public string GradeText
        {
            get
            {
                // Example: a score of 85 falls in the second band and 49 in the last.
                if (HealthScore >= 90) return "优秀";
                if (HealthScore >= 70) return "良好";
                if (HealthScore >= 50) return "一般";
                return "较差";
            }
        }

        /// <summary>健康度对应颜色资源键（0-49 红 / 50-69 黄 / 70-100 绿）。</summary>
        public string HealthBrushKey
        {
            get
            {
                // The colour uses only two cuts, so 70 to 89 is green like 90 and above.
                if (HealthScore >= 70) return "SuccessBrush";
                if (HealthScore >= 50) return "WarningBrush";
                return "DangerBrush";
            }
        }

        public string OsText { get; private set; }
        public string DotNetText { get; private set; }
        public string AdminText { get; private set; }
        public string HostText { get; private set; }

        /// <summary>最近一次体检统计到的打印机总数。</summary>
        public string PrinterCountText => _report == null ? "--" : $"{_report.Printers.Count} 台";

        /// <summary>最近一次体检统计到的网络打印机数。</summary>
        public string SharePrinterText => _report == null ? "--" : $"{_report.Printers.Count(p => p.IsNetwork)} 台网络";

        /// <summary>最近一次扫描时间（概览展示用）。</summary>
        public string LastScanText => _report == null ? "尚未扫描" : _report.ScannedAt.ToString("MM-dd HH:mm");

        /// <summary>最近一次完整体检报告。</summary>
        public DiagnosticReport LastReport { get; private set; }
        public ICommand GoCommand { get; private set; }

        // 体检扫描全部修复项
        protected override IEnumerable<IRepairItem> ScanItems()
        {
            return RepairItemRegistry.All();
        }

        /// <summary>重写扫描：用体检引擎取得全局报告并更新概览。</summary>
        public override async System.Threading.Tasks.Task ScanAsync()
        {
            // Further scan requests are dropped while one is running.
            if (IsBusy)
                return;
            IsBusy = true;
            ProgressVisible = true;
            StatusMessage = "正在体检...";
            try
            {
                // Progress messages may arrive on another thread, so each is pushed to
                // StatusMessage through the UI dispatcher.
                var progress = new Progress<string>(m => UiDispatcher.Invoke(() => StatusMessage = m));
                using (var cts = new System.Threading.CancellationTokenSource())
                {
                    LastReport = await DiagnosticsEngine.ScanAsync(TargetServer, progress, cts.Token);
                }

                var report = LastReport;
                _report = report;
                // The score computed here overwrites any score already in the report; it is the
                // value shown and the one OnScanFinished checks.
                report.HealthScore = DiagnosticsEngine.CalcScore(report);

                var rows = new List<IssueRow>();
                foreach (var issue in report.Issues)
                {
                    // Issues whose RepairId is not registered get no row, but they are still
                    // counted in the summary, the cards and the status line.
                    var item = RepairItemRegistry.Find(issue.RepairId);
                    if (item != null)
                        rows.Add(new IssueRow(issue, item));
                }

                UiDispatcher.Invoke(() =>
                {
                    // The dispatcher call runs synchronously, so the collection and bound values
                    // change on the UI thread and are done before OnScanFinished runs.
                    Issues.Clear();
                    foreach (var r in SortRows(rows))
                        Issues.Add(r);
                    HealthScore = report.HealthScore;
                    HealthText = $"{report.HealthScore} 分 · {report.Grade}";
                    Summary = BuildSummary(report);
                    UpdateModules(report);
                    // These are computed properties that read Issues or _report, so they need
                    // explicit notifications after the refill.
                    Raise(nameof(HasIssues), nameof(SelectedCount), nameof(PrinterCountText), nameof(SharePrinterText), nameof(LastScanText));
                });

                StatusMessage = $"体检完成：健康度 {report.HealthScore} 分，发现 {report.Issues.Count} 个问题";
                // OnScanFinished reads HealthScore, which was already updated in the dispatcher
                // call.
                OnScanFinished();
            }
            catch (Exception ex)
            {
                Logger.Error("体检失败", ex);
                // A failed scan leaves the previous issues and score in place; only the status
                // message changes.
                StatusMessage = "体检失败：" + ex.Message;
            }
            finally
            {
                ProgressVisible = false;
                IsBusy = false;
            }
        }

        private void UpdateModules(DiagnosticReport report)
        {
            foreach (var m in ModuleStates)
            {
                // Example: 3 issues in the Driver category give Count 3 and the severe label; 1 or
                // 2 give the warning label.
                int cnt = report.Issues.Count(i => i.Category == m.Category);
                m.Count = cnt;
                m.State = cnt == 0 ? "正常" : (cnt > 2 ? "严重" : "警告");
            }
        }

        private static string BuildSummary(DiagnosticReport report)
        {
            // With no issues, a fixed all-clear sentence is returned and suggestions are not
            // listed.
            if (report.Issues.Count == 0)
                return "未发现共享打印相关异常，打印机、服务、防火墙与策略配置均正常。";

            var sb = new StringBuilder();
            sb.AppendLine($"共发现 {report.Issues.Count} 个问题，其中严重 {report.Issues.Count(i => i.Severity == IssueSeverity.Critical)} 项：");
            // At most five titles are listed; e.g. 7 issues list five titles followed by an
            // ellipsis line.
            foreach (var i in report.Issues.Take(5))
                sb.AppendLine(" · " + i.Title);
            if (report.Issues.Count > 5)
                sb.AppendLine(" · ...");

            if (report.Suggestions.Count > 0)
            {
                sb.AppendLine();
                // Suggestion ids are joined with the Chinese enumeration comma.
                sb.AppendLine("系统日志提示可能的问题：" + string.Join("、", report.Suggestions.Select(s => s.Id).ToArray()));
            }
            // Trim drops the trailing line break left by the last AppendLine.
            return sb.ToString().Trim();
        }
    }
}
