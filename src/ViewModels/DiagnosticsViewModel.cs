/*
 * Backs a diagnostics page that probes a print server's reachability, reads recent print event log
 * entries, exports a scan report and lists local shares. The background work runs inside Task.Run,
 * and each change to bound collections or StatusMessage is sent through UiDispatcher.Invoke.
 * ProbeLines gathers the text output, and ProbeText is rebuilt from it and re-raised whenever
 * lines change. Server holds a normalized bare host name that is persisted to settings. GoFix
 * hands a matched event to the Share page of MainViewModel, so that property has to be assigned
 * first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PrinterRepairAssistant.Core.Diagnostics;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.ViewModels
{
    public class DiagnosticsViewModel : ObservableObject
    {
        public DiagnosticsViewModel()
        {
            Events = new System.Collections.ObjectModel.ObservableCollection<PrintEventInfo>();
            ProbeLines = new System.Collections.ObjectModel.ObservableCollection<string>();
            // Prefers the last probed host and falls back to the last used server when it is
            // blank; the assignment passes through the setter, so the value is normalized.
            Server = string.IsNullOrWhiteSpace(SettingsService.Current.LastProbeHost)
                ? SettingsService.Current.LastServer : SettingsService.Current.LastProbeHost;

            ProbeCommand = new AsyncRelayCommand(_ => ProbeAsync());
            AnalyzeCommand = new AsyncRelayCommand(_ => AnalyzeAsync());
            ExportTextCommand = new RelayCommand(_ => Export(false));
            ExportHtmlCommand = new RelayCommand(_ => Export(true));
            ShareListCommand = new AsyncRelayCommand(_ => ListSharesAsync());
            OpenReportsCommand = new RelayCommand(_ => OpenFolder(AppPaths.Reports));
        }

        /// <summary>
        /// Assigned from outside; GoFix returns without doing anything while this is null.
        /// </summary>
        public MainViewModel MainViewModel { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<PrintEventInfo> Events { get; private set; }
        public System.Collections.ObjectModel.ObservableCollection<string> ProbeLines { get; private set; }

        /// <summary>
        /// Rebuilt by joining the lines on each read and has no backing field, so AddLine and
        /// ClearLines raise its change notification by hand.
        /// </summary>
        public string ProbeText { get { return string.Join(Environment.NewLine, ProbeLines); } }

        private bool _isBusy;
        public bool IsBusy { get { return _isBusy; } set { Set(ref _isBusy, value); } }

        private string _server;
        public string Server { get { return _server; } set
        {
            // 去掉用户误填的反斜杠/分隔符, 只保留主机名
            var norm = NormalizeHost(value);
            // Settings are written only when Set reports a change, so assigning the same
            // normalized host again writes nothing.
            if (Set(ref _server, norm))
            {
                SettingsService.Current.LastProbeHost = norm;
            }
        } }

        /// <summary>
        /// Reduces input to a host name, e.g. "  \\srv01\Office Printer " is trimmed, loses the
        /// leading "\\" and is cut at the next backslash, giving "srv01"; "srv01/x" gives "srv01";
        /// null or whitespace gives an empty string.
        /// </summary>
        private static string NormalizeHost(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var s = value.Trim();
            if (s.StartsWith(@"\\")) s = s.Substring(2);
            int idx = s.IndexOf('\\');
            if (idx >= 0) s = s.Substring(0, idx);
            idx = s.IndexOf('/');
            if (idx >= 0) s = s.Substring(0, idx);
            return s.Trim();
        }

        private string _statusMessage = "就绪";
        public string StatusMessage { get { return _statusMessage; } set { Set(ref _statusMessage, value); } }

        public ICommand ProbeCommand { get; private set; }
        public ICommand AnalyzeCommand { get; private set; }
        public ICommand ExportTextCommand { get; private set; }
        public ICommand ExportHtmlCommand { get; private set; }
        public ICommand ShareListCommand { get; private set; }
        public ICommand OpenReportsCommand { get; private set; }

        /// <summary>
        /// Clears the earlier output, then writes sections one line at a time; each line is
        /// dispatched to the UI separately, so output appears while the probe runs.
        /// </summary>
        public Task ProbeAsync()
        {
            return Task.Run(() =>
            {
                ClearLines();
                AddLine("== 网络连通性探测 ==");
                AddLine("本机工作组/域：" + NetworkProbe.LocalWorkgroup());
                // With no server, the remote ping, port and share checks are skipped and only the
                // local sections run.
                if (string.IsNullOrWhiteSpace(Server))
                {
                    AddLine("未指定共享服务器，仅检测本机环境。");
                }
                else
                {
                    AddLine("目标服务器：" + Server);
                    var ping = NetworkProbe.Ping(Server, 3000);
                    // A null result concatenates as an empty string, so the label is printed with
                    // nothing after it.
                    AddLine("  ping: " + (ping == null ? null : ping.ToString()));
                    foreach (var port in NetworkProbe.ProbePrintPorts(Server))
                    {
                        AddLine("  " + (port == null ? null : port.ToString()));
                    }
                    var shares = NetworkProbe.RemoteShares(Server);
                    // The count is the full total, while at most 20 shares are listed below it.
                    AddLine("  可见共享 " + shares.Count + " 项：");
                    foreach (var s in shares.Take(20)) AddLine("    · " + s);
                }
                AddLine(string.Empty);
                AddLine("== 本机共享 ==");
                foreach (var s in LocalAccountApi.Shares().Take(20)) AddLine("  · " + s);
                AddLine("  SMB1 支持状态：" + LocalAccountApi.Smb1Status());
                // Reached only if every probe call returns without throwing; otherwise the
                // returned task faults and the status is left unchanged.
                UiDispatcher.Invoke(() => StatusMessage = "探测完成");
            });
        }

        /// <summary>
        /// Clears Events on the UI thread first, reads the log off the UI thread, sorts newest
        /// first, then fills Events and sets the status in a single dispatched step.
        /// </summary>
        public Task AnalyzeAsync()
        {
            return Task.Run(() =>
            {
                UiDispatcher.Invoke(() => Events.Clear());
                var events = WmiApi.GetRecentPrintEvents(30);
                var recent = events.OrderByDescending(e => e.Time).ToList();
                var codes = new System.Collections.Generic.List<string>();
                foreach (var e in recent)
                {
                    // Keeps distinct non-empty codes in newest-first order, e.g. events coded "A",
                    // "", "B", "A" give ["A", "B"], which the status joins with "、".
                    if (!string.IsNullOrEmpty(e.ErrorCode) && !codes.Contains(e.ErrorCode)) codes.Add(e.ErrorCode);
                }
                UiDispatcher.Invoke(() =>
                {
                    foreach (var e in recent) Events.Add(e);
                    StatusMessage = codes.Count == 0 ? string.Format("读取到 {0} 条打印日志，未发现已知错误码", recent.Count)
                        : string.Format("发现错误码：{0}", string.Join("、", codes.ToArray()));
                });
            });
        }

        public void GoFix(PrintEventInfo info)
        {
            if (info == null || MainViewModel == null) return;
            // Matches on the exact error code first and falls back to the first text match on the
            // message.
            var entry = Core.Knowledge.ErrorCodeRepository.FindByCode(info.ErrorCode)
                ?? Core.Knowledge.ErrorCodeRepository.MatchByText(info.Message).FirstOrDefault();
            if (entry == null)
            {
                AppServices.Dialogs.ShowInfo("未匹配", "该日志暂未收录对应修复方案，可执行共享页的通用修复套餐。");
                return;
            }
            // The Share page inputs are filled before AddMatchCommand runs with the entry, and
            // navigation happens last.
            MainViewModel.Share.ErrorInput = info.Message;
            MainViewModel.Share.TargetServer = Server;
            MainViewModel.Share.AddMatchCommand.Execute(entry);
            MainViewModel.Navigate("Share");
        }

        private void Export(bool html)
        {
            StatusMessage = "正在生成报告...";
            // Captured on the calling thread, so the scan uses the server as it was when the
            // export started.
            var server = Server;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var report = DiagnosticsEngine.Scan(server, null, System.Threading.CancellationToken.None);
                    var file = ReportBuilder.Save(report, true, html);
                    UiDispatcher.Invoke(() =>
                    {
                        StatusMessage = "报告已导出: " + file;
                        // A failure to open the file is only logged; the status still shows the
                        // exported path.
                        try { Process.Start(new ProcessStartInfo { FileName = file, UseShellExecute = true }); }
                        catch (Exception openEx) { Logger.Warn("打开报告失败: " + openEx.Message); }
                    });
                }
                catch (Exception ex)
                {
                    Logger.Error("导出报告失败", ex);
                    UiDispatcher.Invoke(() => StatusMessage = "导出失败：" + ex.Message);
                }
            });
        }

        /// <summary>
        /// Replaces the probe output with the complete local share list, without the 20-item cap
        /// used in ProbeAsync.
        /// </summary>
        private Task ListSharesAsync()
        {
            return Task.Run(() =>
            {
                ClearLines();
                AddLine("== 本机共享列表 ==");
                foreach (var s in LocalAccountApi.Shares()) AddLine("  · " + s);
                UiDispatcher.Invoke(() => StatusMessage = "已刷新本机共享列表");
            });
        }

        private void AddLine(string line)
        {
            UiDispatcher.Invoke(() =>
            {
                ProbeLines.Add(line);
                Raise("ProbeText");
            });
            // Logged from the calling thread, so every line written to the page also goes to the
            // log.
            Logger.Info(line);
        }

        private void ClearLines()
        {
            UiDispatcher.Invoke(() =>
            {
                ProbeLines.Clear();
                Raise("ProbeText");
            });
        }

        private static void OpenFolder(string path)
        {
            try
            {
                // Created first so that explorer opens an existing folder; the process handle is
                // disposed immediately and errors are only logged.
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = path })?.Dispose();
            }
            catch (Exception ex) { Logger.Warn("打开目录失败: " + ex.Message); }
        }
    }
}
