/*
 * Base class for repair pages. Subclasses supply check items through ScanItems. ScanAsync runs
 * every item's check in parallel on a background thread, then replaces Issues with the sorted
 * rows. RunRepairsAsync and RunSingleAsync first pass admin, license and optional confirmation
 * gates, then repair on a background thread under a backup session, and RunRepairsAsync checks
 * each row again afterwards. IsBusy blocks overlapping runs and enables CancelCommand, and each
 * run creates the CancellationTokenSource that Cancel signals. Entries from Logger and from Log
 * are added to Logs on the UI thread, capped at MaxLogLines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Core.Repair;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.Services.Auth;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.ViewModels
{
    /// <summary>
    /// 修复模块页面基类：统一处理「扫描 → 展示问题 → 勾选 → 备份 → 修复 → 二次校验 → 写日志」流程，
    /// 各模块仅需实现 ScanItems() 并按需覆盖显示字段。
    /// </summary>
    public abstract class RepairPageViewModel : ObservableObject
    {
        /// <summary>
        /// Trim keeps the log panel at this many entries by dropping the oldest ones first.
        /// </summary>
        private const int MaxLogLines = 400;
        private bool _isBusy;
        private bool _progressVisible;
        /// <summary>
        /// A new source is created at the start of every scan or repair, so Cancel always acts on
        /// the latest run. Before the first run it is null, and the try/catch in Cancel absorbs
        /// that case.
        /// </summary>
        private CancellationTokenSource _cts;

        protected RepairPageViewModel()
        {
            Issues = new ObservableCollection<IssueRow>();
            Logs = new ObservableCollection<LogEntry>();

            ScanCommand = new AsyncRelayCommand(_ => ScanAsync());
            // SelectedRows is evaluated when the command executes. RepairAllCommand copies Issues
            // with ToList, so the repair loop never walks the live collection.
            RepairSelectedCommand = new AsyncRelayCommand(_ => RunRepairsAsync(SelectedRows()));
            RepairAllCommand = new AsyncRelayCommand(_ => RunRepairsAsync(Issues.ToList()));
            // CancelCommand can run only while IsBusy is true. The IsBusy setter calls
            // RaiseCanExecuteChanged so the button's enabled state follows.
            CancelCommand = new RelayCommand(_ => Cancel(), _ => IsBusy);
            ClearLogCommand = new RelayCommand(_ => Logs.Clear());

            // Every entry written through Logger is passed to OnLogEntry, so this page's Logs also
            // shows entries from other sources.
            Logger.Subscribe(OnLogEntry);
        }

        #region 通用属性

        public ObservableCollection<IssueRow> Issues { get; private set; }
        public ObservableCollection<LogEntry> Logs { get; private set; }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (Set(ref _isBusy, value))
                {
                    // Cursor is computed from IsBusy and is raised here. The cast holds because
                    // the constructor always assigns a RelayCommand to CancelCommand.
                    Raise("Cursor");
                    ((RelayCommand)CancelCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public string Cursor { get { return IsBusy ? "Wait" : "Arrow"; } }

        private string _statusMessage = "就绪";
        public string StatusMessage
        {
            get { return _statusMessage; }
            set { Set(ref _statusMessage, value); }
        }

        public bool ProgressVisible
        {
            get { return _progressVisible; }
            set { Set(ref _progressVisible, value); }
        }

        /// <summary>
        /// HasIssues and SelectedCount are computed and are raised by ScanAsync after Issues is
        /// refilled. For example, 5 rows with 2 ticked give a SelectedCount of 2.
        /// </summary>
        public bool HasIssues { get { return Issues.Count > 0; } }

        public int SelectedCount { get { return Issues.Count(i => i.IsSelected); } }

        public ICommand ScanCommand { get; private set; }
        public ICommand RepairSelectedCommand { get; private set; }
        public ICommand RepairAllCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ClearLogCommand { get; private set; }

        #endregion

        #region 子类需要覆盖的成员

        /// <summary>子类提供本模块的检测项列表。</summary>
        protected abstract IEnumerable<IRepairItem> ScanItems();

        /// <summary>子类可覆盖此方法在扫描完成后刷新模块专属的显示属性。</summary>
        protected virtual void OnScanFinished()
        {
        }

        /// <summary>子类可覆盖此方法在修复完成后刷新模块专属的显示属性。</summary>
        protected virtual void OnRepairFinished()
        {
        }

        /// <summary>目标共享服务器（若模块支持）。</summary>
        public virtual string TargetServer { get; set; }

        #endregion

        #region 流程

        public List<IssueRow> SelectedRows()
        {
            // Returns a new list, so later changes to selection or to Issues do not affect a batch
            // already running.
            return Issues.Where(i => i.IsSelected).ToList();
        }

        public virtual async Task ScanAsync()
        {
            // A second scan or repair while one is running returns silently.
            if (IsBusy) return;
            IsBusy = true;
            ProgressVisible = true;
            _cts = new CancellationTokenSource();
            StatusMessage = "正在扫描...";

            try
            {
                // ScanItems runs on the calling thread, before Task.Run. Only the checks
                // themselves run in the background.
                List<IRepairItem> items = ScanItems().ToList();
                await Task.Run(() =>
                {
                    // Progress is created on a thread-pool thread, which has no synchronization
                    // context, so its callback also runs off the UI thread. BeginInvoke moves the
                    // status update onto the UI thread.
                    var progress = new Progress<string>(m => UiDispatcher.BeginInvoke(() => StatusMessage = m));
                    var results = new List<IssueRow>();
                    // Parallelism is the processor count capped at 6 and at least 1. For example,
                    // 4 cores give 4 workers and 16 cores give 6.
                    var parallelOptions = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = Math.Min(6, Math.Max(1, Environment.ProcessorCount)),
                        CancellationToken = _cts.Token
                    };
                    // If the token is cancelled, Parallel.ForEach throws
                    // OperationCanceledException out of Task.Run. The general catch then reports
                    // it, and Issues is left as it was.
                    Parallel.ForEach(items, parallelOptions, item =>
                    {
                        try
                        {
                            _cts.Token.ThrowIfCancellationRequested();
                            var ctx = NewContext(progress, _cts.Token);
                            // Each worker blocks on the async check. A null result means the item
                            // found nothing, and no row is made for it.
                            var issue = item.CheckAsync(ctx).GetAwaiter().GetResult();
                            if (issue != null)
                            {
                                issue.RepairId = item.Id;
                                // Workers add to the shared list at the same time, so each Add is
                                // locked.
                                lock (results)
                                {
                                    results.Add(new IssueRow(issue, item));
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception ex)
                        {
                            // A check that throws is logged and skipped. It produces no row, and
                            // the other items keep running.
                            Logger.Warn("检测项失败 " + item.Id + ": " + ex.Message);
                        }
                    });
                    // Invoke is synchronous, so Issues is already refilled when Task.Run completes
                    // and the count below sees the new rows.
                    UiDispatcher.Invoke(() =>
                    {
                        Issues.Clear();
                        foreach (var row in SortRows(results))
                        {
                            Issues.Add(row);
                        }
                        Raise("HasIssues", "SelectedCount");
                    });
                });

                // Only rows with no Issue, or whose Issue is not Satisfied, are counted. For
                // example, 3 rows with one Satisfied give "发现 2 个问题".
                int bad = Issues.Count(x => x.Issue == null || !x.Issue.Satisfied);
                StatusMessage = bad == 0 ? "扫描完成，未发现问题" : string.Format("扫描完成，发现 {0} 个问题", bad);
                // OnScanFinished runs only when the scan did not throw.
                OnScanFinished();
            }
            catch (Exception ex)
            {
                Logger.Error("扫描失败", ex);
                StatusMessage = "扫描失败：" + ex.Message;
            }
            finally
            {
                ProgressVisible = false;
                IsBusy = false;
            }
        }

        protected virtual List<IssueRow> SortRows(List<IssueRow> rows)
        {
            // Rows are ordered by Severity, highest first, and ties by Risk, ascending. Every row
            // must have a non-null Issue, which ScanAsync always supplies.
            return rows.OrderByDescending(r => r.Issue.Severity).ThenBy(r => r.Issue.Risk).ToList();
        }

        public virtual async Task RunRepairsAsync(List<IssueRow> rows)
        {
            // The empty-list prompt is checked before IsBusy, so it appears even while another run
            // is in progress.
            if (rows == null || rows.Count == 0)
            {
                AppServices.Dialogs.ShowInfo("提示", "请先勾选要修复的项目");
                return;
            }
            if (IsBusy) return;
            // The gates run in order: admin rights, then license, which may report status through
            // the callback, then optional confirmation. A refusal at any gate returns before
            // IsBusy is set.
            if (!AdminGate()) return;
            if (!await LicenseGate.AllowAsync(m => StatusMessage = m)) return;

            if (SettingsService.Current.ConfirmBeforeRepair && !ConfirmRisk(rows))
            {
                StatusMessage = "已取消修复";
                return;
            }

            IsBusy = true;
            ProgressVisible = true;
            _cts = new CancellationTokenSource();

            try
            {
                // One backup session covers the whole batch, labelled with the page type name
                // minus "ViewModel" and the number of rows. It is saved after the loop, or when the
                // batch is cancelled.
                BackupSession session = BackupManager.Create(GetType().Name.Replace("ViewModel", string.Empty) + " · 批量修复 " + rows.Count + " 项");
                var progress = new Progress<string>(m => UiDispatcher.BeginInvoke(() => StatusMessage = m));
                // Unlike scanning, repairs run one after another on a single background thread.
                await Task.Run(() =>
                {
                    foreach (IssueRow row in rows)
                    {
                        // Cancelling between rows saves the changes already made in this batch to
                        // the backup, then throws out of Task.Run.
                        if (_cts.Token.IsCancellationRequested) BackupManager.Save(session);
                        _cts.Token.ThrowIfCancellationRequested();
                        var ctx = NewContext(progress, _cts.Token);
                        // Each row gets a new context, but all rows share the same session.
                        ctx.Session = session;
                        try
                        {
                            RepairOutcome outcome = row.Item.RepairAsync(ctx).GetAwaiter().GetResult();
                            // Invoke sets the row's bound properties on the UI thread before the
                            // recheck begins.
                            UiDispatcher.Invoke(() => { row.IsFixed = outcome.Success; row.Result = outcome.Message; });

                            // After each repair the item is checked again. The row counts as fixed
                            // only if that check finds nothing, even when the repair itself
                            // reported success.
                            IssueItem recheck = row.Item.CheckAsync(NewContext(progress, _cts.Token)).GetAwaiter().GetResult();
                            UiDispatcher.Invoke(() => row.IsFixed = recheck == null);
                        }
                        catch (Exception ex)
                        {
                            // An exception from the repair or from the recheck marks the row as
                            // failed with the exception message, and the loop moves on. A repair
                            // cancelled mid-row lands here, and the cancellation is then seen at
                            // the top of the next row.
                            Logger.Error("修复失败 " + row.RepairId, ex);
                            UiDispatcher.Invoke(() => { row.IsFixed = false; row.Result = ex.Message; });
                        }
                    }
                    BackupManager.Save(session);
                });

                // The count uses the final IsFixed value, which the recheck sets. For example, 5
                // rows with 3 clean rechecks give "成功 3 / 5", and the dialog reports 2 failures.
                int fixedCount = rows.Count(r => r.IsFixed);
                StatusMessage = string.Format("修复完成：成功 {0} / {1}", fixedCount, rows.Count);
                OnRepairFinished();
                AppServices.Dialogs.ShowInfo(
                    "修复完成",
                    string.Format("成功 {0} 项，失败 {1} 项。\n\n本次改动已备份到：\n{2}\n\n如需还原，请在「设置与备份」页点「一键回滚」。",
                        fixedCount, rows.Count - fixedCount, AppPaths.Backups));
            }
            catch (OperationCanceledException)
            {
                // A cancelled batch skips OnRepairFinished and the summary dialog. The backup was
                // already saved inside the loop.
                StatusMessage = "已取消";
            }
            catch (Exception ex)
            {
                Logger.Error("批量修复失败", ex);
                StatusMessage = "修复失败：" + ex.Message;
            }
            finally
            {
                ProgressVisible = false;
                IsBusy = false;
            }
        }

        /// <summary>执行单个修复项（供账户页「一键修复」等快捷入口使用）。</summary>
        public async Task RunSingleAsync(IRepairItem item, string targetPrinter = null)
        {
            // This checks IsBusy before the other gates and never shows the empty-selection prompt
            // that RunRepairsAsync can show.
            if (IsBusy) return;
            if (!AdminGate()) return;
            if (!await LicenseGate.AllowAsync(m => StatusMessage = m)) return;

            if (SettingsService.Current.ConfirmBeforeRepair)
            {
                // A temporary row built from the item's name and risk lets ConfirmRisk list it in
                // the same way as scanned issues.
                if (!ConfirmRisk(new[] { new IssueRow(new IssueItem { Title = item.Name, Risk = item.Risk }, item) })) return;
            }

            IsBusy = true;
            ProgressVisible = true;
            _cts = new CancellationTokenSource();
            try
            {
                var progress = new Progress<string>(m => UiDispatcher.BeginInvoke(() => StatusMessage = m));
                await Task.Run(() =>
                {
                    var ctx = NewContext(progress, _cts.Token);
                    // The printer passes to the item only through the context and is null when not
                    // given.
                    ctx.TargetPrinter = targetPrinter;
                    RepairOutcome outcome = item.RepairAsync(ctx).GetAwaiter().GetResult();
                    // The item creates its own backup session in ctx.Session, and it is saved
                    // here.
                    BackupManager.Save(ctx.Session);
                    UiDispatcher.Invoke(() => StatusMessage = outcome.Message);
                    // A failed outcome is logged as a warning only. OnRepairFinished still runs,
                    // and no summary dialog is shown. Cancellation has no separate catch here, so
                    // it ends as "执行失败".
                    if (!outcome.Success)
                    {
                        Logger.Warn(outcome.Message);
                    }
                });
                OnRepairFinished();
            }
            catch (Exception ex)
            {
                Logger.Error("执行失败", ex);
                StatusMessage = "执行失败：" + ex.Message;
            }
            finally
            {
                ProgressVisible = false;
                IsBusy = false;
            }
        }

        private bool ConfirmRisk(IEnumerable<IssueRow> rows)
        {
            List<IssueRow> all = rows.ToList();
            // Any risk level other than Safe counts as risky. Those rows are listed a second time
            // with their item's Impact text and get the stronger confirmation dialog.
            List<IssueRow> risky = all.Where(r => r.Issue.Risk != RiskLevel.Safe).ToList();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("即将修复 " + all.Count + " 项问题：");
            foreach (IssueRow row in all)
            {
                sb.AppendLine(" · " + row.Title + "（" + row.RiskText + "）");
            }
            if (risky.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("其中包含会影响系统安全性的改动：");
                foreach (IssueRow row in risky)
                {
                    sb.AppendLine();
                    sb.AppendLine("【" + row.Title + "】");
                    // The Impact text is added only when the row has an item.
                    if (row.Item != null) sb.AppendLine(row.Item.Impact);
                }
                sb.AppendLine();
                sb.AppendLine("所有改动都会先备份，可在「设置与备份」页一键回滚。");
                return AppServices.Dialogs.Confirm("危险操作确认", "确定要继续执行吗？", sb.ToString());
            }

            sb.AppendLine().AppendLine("改动前会自动备份，可随时回滚。");
            return AppServices.Dialogs.Confirm("确认修复", "确定执行这些修复吗？", sb.ToString());
        }

        protected bool AdminGate()
        {
            // Unlike the MainViewModel, the admin check runs again on every call.
            if (AdminHelper.IsAdministrator()) return true;
            // The error dialog is not awaited, so the gate returns false at once.
            AppServices.Dialogs.ShowErrorAsync("修改系统设置需要管理员权限，请右键以「管理员身份运行」本程序。");
            return false;
        }

        protected RepairContext NewContext(IProgress<string> progress, CancellationToken token)
        {
            // A blank or whitespace-only server becomes null, and any other value is trimmed. For
            // example, "  PRINT-SRV  " becomes "PRINT-SRV".
            return new RepairContext
            {
                TargetServer = string.IsNullOrWhiteSpace(TargetServer) ? null : TargetServer.Trim(),
                Progress = progress,
                Token = token
            };
        }

        #endregion

        #region 日志

        public void Log(string message)
        {
            // The entry is added at Info level with the local time, on the UI thread, so Log can
            // be called from any thread.
            UiDispatcher.BeginInvoke(() =>
            {
                Logs.Add(new LogEntry { Time = DateTime.Now, Level = LogLevel.Info, Message = message });
                Trim();
            });
        }

        private void OnLogEntry(LogEntry entry)
        {
            // Logger may call this from any thread, so the add and trim are posted to the UI
            // dispatcher.
            UiDispatcher.BeginInvoke(() =>
            {
                Logs.Add(entry);
                Trim();
            });
        }

        private void Trim()
        {
            // Entries are removed from the front until at most MaxLogLines remain. For example, a
            // 401st entry causes the oldest one to be removed.
            while (Logs.Count > MaxLogLines)
            {
                Logs.RemoveAt(0);
            }
        }

        private void Cancel()
        {
            // Any exception from Cancel, including a null source before the first run, is ignored,
            // and the status message is updated either way.
            try { _cts.Cancel(); } catch { }
            StatusMessage = "正在取消...";
        }

        #endregion
    }
}
