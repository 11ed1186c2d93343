/*
 * Drives the shared-printer repair page. The user pastes an error message, and DiagnoseAsync pulls
 * a 0x token out of it with ExtractCode. It asks ErrorCodeRepository for matching entries, or the
 * fallback entry, and fills Matches. AddMatchAsync turns a chosen entry into a KnowledgeRepair,
 * checks it against the host from ServerHost, and puts an IssueRow at the top of the inherited
 * Issues list. ConnectAsync tests a UNC share and installs it through printui; on failure it
 * writes a diagnostic text into ErrorInput and reruns DiagnoseAsync. The credential commands pass
 * LicenseGate, then add or remove a guest credential for the same host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Core.Knowledge;
using PrinterRepairAssistant.Core.Repair;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.Services.Auth;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.ViewModels
{
    /// <summary>「共享打印机修复」：贴报错 → 命中错误码/套餐 → 逐项执行。</summary>
    public class ShareRepairViewModel : RepairPageViewModel
    {
        private string _errorInput;
        private string _matchHint;
        private string _targetServer;

        /// <summary>
        /// TargetServer is restored from the saved LastServer. LoadPrintersAsync is started without
        /// being awaited, so the Printers list fills in later and any exception from it is not
        /// observed here.
        /// </summary>
        public ShareRepairViewModel()
        {
            Printers = new ObservableCollection<PrinterRow>();
            Matches = new ObservableCollection<ErrorCodeEntry>();

            DiagnoseCommand = new AsyncRelayCommand(o => DiagnoseAsync());
            AddMatchCommand = new AsyncRelayCommand(o => AddMatchAsync(o as ErrorCodeEntry));
            RefreshCommand = new AsyncRelayCommand(o => LoadPrintersAsync());
            UseServerCommand = new RelayCommand(o => UseServer(o as PrinterRow));
            AddCredentialCommand = new AsyncRelayCommand(o => AddCredentialAsync());
            RemoveCredentialCommand = new AsyncRelayCommand(o => RemoveCredentialAsync());
            ConnectCommand = new AsyncRelayCommand(o => ConnectAsync());

            TargetServer = SettingsService.Current.LastServer;
            LoadPrintersAsync();
        }

        public ObservableCollection<PrinterRow> Printers { get; private set; }
        public ObservableCollection<ErrorCodeEntry> Matches { get; private set; }

        public override string TargetServer
        {
            get { return _targetServer; }
            set { Set(ref _targetServer, value); }
        }

        /// <summary>用户粘贴的原始报错文案（可含错误码或文案）。</summary>
        public string ErrorInput
        {
            get { return _errorInput; }
            set { Set(ref _errorInput, value); }
        }

        public string MatchHint
        {
            get { return _matchHint; }
            set { Set(ref _matchHint, value); }
        }

        public ICommand DiagnoseCommand { get; private set; }
        public ICommand AddMatchCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }
        public ICommand UseServerCommand { get; private set; }
        public ICommand AddCredentialCommand { get; private set; }
        public ICommand RemoveCredentialCommand { get; private set; }
        public ICommand ConnectCommand { get; private set; }

        private string ServerHost()
        {
            var t = string.IsNullOrWhiteSpace(TargetServer) ? string.Empty : TargetServer.Trim();
            if (t.Length == 0) return null;
            if (t.StartsWith(@"\\")) t = t.Substring(2);
            int i = t.IndexOf('\\');
            if (i > 0) t = t.Substring(0, i);
            return string.IsNullOrWhiteSpace(t) ? null : t;
        }

        private async Task ConnectAsync()
        {
            var target = string.IsNullOrWhiteSpace(TargetServer) ? string.Empty : TargetServer.Trim();
            // Needs the full form \\host\share, with another backslash at index 2 or later. A bare
            // "\\host" is rejected before the license check.
            if (!target.StartsWith(@"\\") || target.IndexOf('\\', 2) < 0)
            {
                UiDispatcher.Invoke(() => { StatusMessage = "请填写完整的共享路径，例如 \\\\192.168.1.100\\HP-LaserJet"; });
                return;
            }

            // 连接共享打印机前先做授权校验
            if (!await LicenseGate.AllowAsync(m => StatusMessage = m)) return;

            UiDispatcher.Invoke(() => { StatusMessage = "正在连接 " + target + " ..."; });
            // The path is saved before the connection is tried, so a target that fails is still
            // remembered.
            SettingsService.Current.LastServer = target;
            SettingsService.Save();

            // Runs on the thread pool. Property updates go through UiDispatcher.Invoke.
            // DiagnoseAsync and LoadPrintersAsync are blocked on synchronously here.
            await Task.Run(() =>
            {
                try
                {
                    // 第一步：先试共享名是否存在
                    int rc = WnetApi.TestPrinterShare(target);
                    // A nonzero code is a failure. It is written as 0x plus eight hex digits into
                    // ErrorInput, so the following DiagnoseAsync has a code token to look for.
                    if (rc != 0)
                    {
                        var msg = WnetApi.MessageOf(rc);
                        var diag = string.Format("连接共享打印机失败，错误码 0x{0:x8}：{1}（{2}）", rc, msg, target);
                        UiDispatcher.Invoke(() =>
                        {
                            ErrorInput = diag;
                            StatusMessage = "连接失败，已自动诊断：" + msg;
                        });
                        DiagnoseAsync().GetAwaiter().GetResult();
                        // Returning here skips the LoadPrintersAsync at the end, so the printer
                        // list is not refreshed after a failed share test.
                        return;
                    }

                    // 第二步：UNC 安装
                    var pr = ProcessRunner.Run("rundll32.exe",
                        "printui.dll,PrintUIEntry /in /n \"" + target + "\"",
                        180000, true, false);
                    // Exit code 0 from rundll32 counts as success. Any other value is reported as
                    // a driver or port problem. The call waits at most 180000 ms (three minutes).
                    Logger.Info("连接共享打印机 {0}，ExitCode={1}", target, pr.ExitCode);
                    if (pr.ExitCode != 0)
                    {
                        UiDispatcher.Invoke(() =>
                        {
                            ErrorInput = "连接共享打印机失败，无法安装驱动或端口异常，路径：" + target;
                            StatusMessage = "连接失败（驱动/端口问题），已自动诊断";
                        });
                        DiagnoseAsync().GetAwaiter().GetResult();
                        LoadPrintersAsync().GetAwaiter().GetResult();
                        return;
                    }

                    UiDispatcher.Invoke(() =>
                    {
                        StatusMessage = "已连接：" + target + "，请在下方「本机打印机」中确认";
                    });
                }
                catch (Exception ex)
                {
                    Logger.Error("连接共享打印机失败", ex);
                    UiDispatcher.Invoke(() =>
                    {
                        ErrorInput = "连接共享打印机失败：" + ex.Message;
                        StatusMessage = "连接失败，已自动诊断";
                    });
                    DiagnoseAsync().GetAwaiter().GetResult();
                }

                // Reached after a successful install or after an exception. The install-failure
                // branch has already refreshed and returned.
                LoadPrintersAsync().GetAwaiter().GetResult();
            });
        }

        /// <summary>共享相关修复项（用于扫描与授权校验）。</summary>
        protected override IEnumerable<IRepairItem> ScanItems() =>
            RepairItemRegistry.All().Where(x => x.Category == RepairCategory.Share);

        /// <summary>刷新本机打印机列表。</summary>
        public Task LoadPrintersAsync()
        {
            // WMI is queried off the UI thread. The bound collection is then cleared and refilled
            // on the UI thread.
            return Task.Run(() =>
            {
                var list = WmiApi.GetPrinters();
                UiDispatcher.Invoke(() =>
                {
                    Printers.Clear();
                    foreach (var p in list) Printers.Add(new PrinterRow(p));
                });
            });
        }

        /// <summary>根据用户粘贴的报错信息匹配错误码 / 套餐，并给出提示。</summary>
        public Task DiagnoseAsync()
        {
            // Works synchronously and hands back an already completed task. Empty or whitespace
            // input only sets a hint and leaves Matches as it was.
            var text = string.IsNullOrWhiteSpace(ErrorInput) ? string.Empty : ErrorInput.Trim();
            if (text.Length == 0)
            {
                MatchHint = "请粘贴报错内容或错误码，例如：0x0000011b / 无法连接到打印机";
                return Task.FromResult(0);
            }

            string code = ExtractCode(text);
            // The extracted code may be null. The full trimmed text is passed as well, for keyword
            // matching.
            var matches = ErrorCodeRepository.Resolve(code, MatchByTextKeywords(text));

            // For non-empty input, Matches never ends up empty: the repository's fallback entry
            // takes the place of an empty result.
            if (matches.Count == 0)
            {
                var fallback = ErrorCodeRepository.Fallback();
                matches = new List<ErrorCodeEntry> { fallback };
                MatchHint = "未匹配到已知错误码，已给出「通用修复套餐」";
            }
            else
            {
                // When no code was extracted, the hint shows "无" in place of the code, e.g. "匹配到 2
                // 条修复方案（错误码：无）".
                MatchHint = string.Format("匹配到 {0} 条修复方案（错误码：{1}）", matches.Count, code ?? "无");
            }

            UiDispatcher.Invoke(() =>
            {
                Matches.Clear();
                foreach (var m in matches) Matches.Add(m);
                Raise("MatchHint");
            });
            return Task.FromResult(0);
        }

        /// <summary>按文案关键词匹配时使用的文本（原样返回）。</summary>
        private string MatchByTextKeywords(string text)
        {
            return text;
        }

        /// <summary>从文案里提取形如 0x00000011 的错误码。</summary>
        private static string ExtractCode(string text)
        {
            // 按常见分隔符拆分，查找 0x 开头的令牌
            var tokens = text.Split(new[] { ' ', '\t', '，', ',', '。', '\n', '\r' });
            // Tokens are split on spaces, tabs, ASCII and full-width commas, full-width periods
            // and line breaks. Brackets, colons, quotes and periods are trimmed only from token
            // ends. The first token that then starts with 0x in either case and is longer than
            // "0x" wins. For example, "错误 (0x0000011b)" yields "0x0000011b". Null means no such
            // token.
            foreach (var t in tokens)
            {
                var s = t.Trim('(', ')', '：', ':', '"', '\'', '。');
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && s.Length >= 3)
                    return s;
            }
            return null;
        }

        /// <summary>将单条错误码条目加入修复清单。</summary>
        public Task AddMatchAsync(ErrorCodeEntry entry)
        {
            // A null entry, e.g. a command parameter of the wrong type, does nothing.
            if (entry == null) return Task.FromResult(0);
            var item = new KnowledgeRepair(entry);

            return Task.Run(() =>
            {
                IssueRow row;
                try
                {
                    // The host may be null when TargetServer is empty.
                    var ctx = new RepairContext { TargetServer = ServerHost() };
                    var plan = item.CheckAsync(ctx).GetAwaiter().GetResult();
                    // 该方案不需处理 → 至少保留一条可审阅项
                    if (plan == null)
                    {
                        plan = new IssueItem
                        {
                            RepairId = entry.Id,
                            Title = entry.Name,
                            Detail = "当前配置已满足该修复要求，无需处理。",
                            ErrorCode = entry.Id,
                            Category = RepairCategory.Share,
                            Risk = entry.Risk,
                            Severity = IssueSeverity.Info,
                        };
                    }
                    // Only Info-severity plans start out marked as fixed.
                    row = new IssueRow(plan, item) { IsFixed = plan.Severity == IssueSeverity.Info };
                }
                catch (Exception ex)
                {
                    // If the check throws, a Warning row is built from the entry's cause text, so
                    // the entry can still be reviewed and selected.
                    Logger.Warn("加载修复方案失败: " + ex.Message);
                    row = new IssueRow(new IssueItem
                    {
                        RepairId = entry.Id,
                        Title = entry.Name,
                        Detail = entry.Cause,
                        Category = RepairCategory.Share,
                        Risk = entry.Risk,
                        Severity = IssueSeverity.Warning,
                    }, item);
                }
                UiDispatcher.Invoke(() =>
                {
                    // The duplicate check runs on the UI thread right before the insert. It
                    // compares RepairId without case, so adding the same entry twice keeps one
                    // row. New rows go to the top.
                    if (Issues.Any(x => string.Equals(x.RepairId, entry.Id, StringComparison.OrdinalIgnoreCase))) return;
                    Issues.Insert(0, row);
                    Raise("HasIssues", "SelectedCount");
                });
            });
        }

        private void UseServer(PrinterRow row)
        {
            // Rows with no server name are ignored.
            if (row == null || string.IsNullOrEmpty(row.Server)) return;
            TargetServer = row.Server;
            // The property is raised again explicitly after the setter, and the choice is saved at
            // once, like a connect.
            Raise("TargetServer");
            SettingsService.Current.LastServer = TargetServer;
            SettingsService.Save();
            StatusMessage = "已指定共享服务器：" + TargetServer;
        }

        private async Task AddCredentialAsync()
        {
            // Gated like ConnectAsync; a denial message goes to StatusMessage.
            if (!await LicenseGate.AllowAsync(m => StatusMessage = m)) return;

            await Task.Run(() =>
            {
                var server = ServerHost();
                if (string.IsNullOrEmpty(server))
                {
                    UiDispatcher.Invoke(() => { StatusMessage = "请先填写共享服务器名称/IP"; });
                    return;
                }
                // Before the credential changes, the backup records the target, whether a
                // credential already existed, and the user "guest". Saving happens after the add,
                // whether or not it succeeded.
                var backup = BackupManager.Create("手动添加凭据 " + server);
                Logger.Info("为 {0} 备份凭据状态", server);
                var target = @"\\" + server;
                backup.Add("Credential", "凭据 " + target)
                    .Set("target", target)
                    .Set("existed", CredentialApi.Has(target))
                    .Set("user", "guest");
                // Any existing credential for \\host is deleted first, then replaced by guest with
                // an empty password.
                if (CredentialApi.Has(target)) CredentialApi.Delete(target);
                bool ok = CredentialApi.Add(target, "guest", string.Empty);
                BackupManager.Save(backup);
                UiDispatcher.Invoke(() => { StatusMessage = ok ? "已为 " + server + " 添加来宾凭据" : "添加凭据失败，请查看日志"; });
            });
        }

        private async Task RemoveCredentialAsync()
        {
            if (!await LicenseGate.AllowAsync(m => StatusMessage = m)) return;

            await Task.Run(() =>
            {
                var server = ServerHost();
                // With no host this returns without a message, and unlike adding it takes no
                // backup.
                if (string.IsNullOrEmpty(server)) return;
                CredentialApi.Delete(@"\\" + server);
                UiDispatcher.Invoke(() => { StatusMessage = "已清理凭据: " + server; });
            });
        }

        /// <summary>
        /// Fixed three-step usage text, rebuilt on each read.
        /// </summary>
        public string HintText
        {
            get
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("使用方式：");
                sb.AppendLine("1. 粘贴报错文案或错误码（如 0x0000011b、访问被拒绝），点「智能诊断」；");
                sb.AppendLine("2. 在结果里点「加入修复」把方案加入下方清单；");
                sb.AppendLine("3. 勾选后点「修复选中」，高危项会二次确认并自动备份。");
                return sb.ToString();
            }
        }
    }
}
