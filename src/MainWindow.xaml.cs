/*
 * Hosts the main view model and decides, once on first load, what the run does. Without admin
 * rights it offers an elevated restart. The /check and /smoke flags run a headless diagnostic or
 * page smoke test and then shut down. Otherwise it starts the dashboard scan. The /check path
 * dumps netsh firewall rules to the log directory, queries firewall group state, then looks up
 * repair items by ID, runs each check synchronously and logs the item's raw current value next to
 * the verdict. The /smoke path selects every navigation item in turn and logs which view appeared.
 */
using System;
using System.Windows;
using PrinterRepairAssistant.Utils;
using PrinterRepairAssistant.ViewModels;

namespace PrinterRepairAssistant
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;

        public MainWindow()
        {
            InitializeComponent();
            UiDispatcher.Init(Dispatcher);
            _viewModel = new MainViewModel();
            DataContext = _viewModel;
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first because WPF can raise Loaded more than once; the startup
            // decisions below must run only once.
            Loaded -= OnLoaded;

            // Answering Yes restarts elevated and shuts this instance down; answering No keeps
            // running in detection-only mode and falls through to the flag checks.
            if (!_viewModel.IsAdmin &&
                PrinterRepairAssistant.Services.AppServices.Dialogs.Confirm(
                    "需要管理员权限",
                    "修改注册表、服务与防火墙需要管理员权限。是否现在以提升权限重新启动？",
                    "选择「否」可以继续浏览检测结果，但无法执行修复。"))
            {
                AdminHelper.RestartElevated();
                Application.Current.Shutdown();
                return;
            }

            // Only one mode runs per launch: /check is tested before /smoke, and both come after
            // the admin prompt.
            if (HasCommandLineFlag("/check"))
            {
                RunFirewallCheck();
                Application.Current.Shutdown();
                return;
            }

            if (HasCommandLineFlag("/smoke"))
            {
                // ConfigureAwait(true) resumes on the UI thread, which Application.Shutdown
                // requires.
                await RunSmokeTestAsync().ConfigureAwait(true);
                Application.Current.Shutdown();
                return;
            }

            _viewModel.Dashboard.ScanCommand.Execute(null);
        }

        /// <summary>
        /// Case-insensitive exact match, so "/CHECK" counts but "/check:x" does not; the executable
        /// path, which is the first argument, is compared too.
        /// </summary>
        private static bool HasCommandLineFlag(string flag)
        {
            foreach (var arg in System.Environment.GetCommandLineArgs())
            {
                if (string.Equals(arg, flag, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs synchronously on the UI thread, so the window is unresponsive until every step
        /// finishes; netsh gets up to 180000 ms (3 minutes).
        /// </summary>
        private static void RunFirewallCheck()
        {
            Logger.Info("=== 防火墙判定自诊断开始 ===");
            try
            {
                var result = ProcessRunner.Run(
                    "netsh.exe", "advfirewall firewall show rule name=all verbose", 180000,
                    true, false);
                // An OutputLength of -1 means netsh returned no output at all, which is distinct
                // from an empty string of length 0.
                Logger.Info("netsh ExitCode={0}, OutputLength={1}, ContainsGrouping={2}",
                    result.ExitCode,
                    result.Output == null ? -1 : result.Output.Length,
                    result.Output != null && result.Output.IndexOf("Grouping", System.StringComparison.OrdinalIgnoreCase) >= 0);

                // A failed dump write is ignored so the group and item checks still run.
                try
                {
                    var dump = System.IO.Path.Combine(AppPaths.Logs, "netsh_dump.txt");
                    System.IO.File.WriteAllText(dump, result.Output ?? string.Empty, System.Text.Encoding.UTF8);
                    Logger.Info("原始输出已保存: " + dump);
                }
                catch { }

                // Each group is queried under both its Chinese and English display name; a null
                // result is logged as undeterminable rather than as false.
                foreach (var g in new[] { "文件和打印机共享", "File and Printer Sharing", "网络发现", "Network Discovery" })
                {
                    var judged = PrinterRepairAssistant.SystemApi.FirewallApi.IsGroupEnabled(g);
                    Logger.Info("IsGroupEnabled({0}) = {1}", g, judged == null ? "null(无法判定)" : judged.Value.ToString());
                }

                // Every block below follows one pattern: find the item by ID, warn if it is not
                // registered, otherwise run its check with a fresh RepairContext and log the raw
                // state. A null issue means healthy; otherwise the Detail is logged with line
                // breaks replaced by " | " to keep one log line per item.
                var blankPasswordItem = PrinterRepairAssistant.Core.Repair.RepairItemRegistry.Find("SHARE_BLANK_PASSWORD");
                if (blankPasswordItem == null)
                {
                    Logger.Warn("检测项 SHARE_BLANK_PASSWORD 未注册");
                }
                else
                {
                    // GetAwaiter().GetResult() rethrows the check's own exception; any throw jumps
                    // to the outer catch and skips all remaining items.
                    var blankPasswordIssue = blankPasswordItem.CheckAsync(new PrinterRepairAssistant.Core.RepairContext()).GetAwaiter().GetResult();
                    Logger.Info("SHARE_BLANK_PASSWORD: LimitBlankPasswordUse={0}，检测结果={1}",
                        PrinterRepairAssistant.Core.Repair.BlankPasswordShareRepair.CurrentValue(),
                        blankPasswordIssue == null ? "正常（无需修复）" : blankPasswordIssue.Detail.Replace(System.Environment.NewLine, " | "));
                }

                var passwordProtectedItem = PrinterRepairAssistant.Core.Repair.RepairItemRegistry.Find("SHARE_PASSWORD_PROTECTED");
                if (passwordProtectedItem == null)
                {
                    Logger.Warn("检测项 SHARE_PASSWORD_PROTECTED 未注册");
                }
                else
                {
                    var passwordProtectedIssue = passwordProtectedItem.CheckAsync(new PrinterRepairAssistant.Core.RepairContext()).GetAwaiter().GetResult();
                    Logger.Info("SHARE_PASSWORD_PROTECTED: 密码保护={0}，检测结果={1}",
                        PrinterRepairAssistant.Core.Repair.PasswordProtectedSharingRepair.IsProtected() ? "已开启" : "已关闭",
                        passwordProtectedIssue == null ? "正常（无需修复）" : passwordProtectedIssue.Detail.Replace(System.Environment.NewLine, " | "));
                }

                var smb1Item = PrinterRepairAssistant.Core.Repair.RepairItemRegistry.Find("SHARE_SMB1_PROTOCOL");
                if (smb1Item == null)
                {
                    Logger.Warn("检测项 SHARE_SMB1_PROTOCOL 未注册");
                }
                else
                {
                    var smb1Issue = smb1Item.CheckAsync(new PrinterRepairAssistant.Core.RepairContext()).GetAwaiter().GetResult();
                    Logger.Info("SHARE_SMB1_PROTOCOL: SMB1={0}，检测结果={1}",
                        PrinterRepairAssistant.Core.Repair.Smb1ProtocolRepair.IsEnabled() ? "已启用" : "未启用",
                        smb1Issue == null ? "正常（无需修复）" : smb1Issue.Detail.Replace(System.Environment.NewLine, " | "));
                }

                var networkLogonItem = PrinterRepairAssistant.Core.Repair.RepairItemRegistry.Find("SHARE_NETWORK_LOGON_EVERYONE");
                if (networkLogonItem == null)
                {
                    Logger.Warn("检测项 SHARE_NETWORK_LOGON_EVERYONE 未注册");
                }
                else
                {
                    var networkLogonIssue = networkLogonItem.CheckAsync(new PrinterRepairAssistant.Core.RepairContext()).GetAwaiter().GetResult();
                    Logger.Info("SHARE_NETWORK_LOGON_EVERYONE: Everyone={0}，检测结果={1}",
                        PrinterRepairAssistant.Core.Repair.NetworkLogonRightRepair.HasEveryone() ? "已包含" : "未包含",
                        networkLogonIssue == null ? "正常（无需修复）" : networkLogonIssue.Detail.Replace(System.Environment.NewLine, " | "));
                }

                var denyGuestItem = PrinterRepairAssistant.Core.Repair.RepairItemRegistry.Find("SHARE_DENY_NETWORK_LOGON_GUEST");
                if (denyGuestItem == null)
                {
                    Logger.Warn("检测项 SHARE_DENY_NETWORK_LOGON_GUEST 未注册");
                }
                else
                {
                    var denyGuestIssue = denyGuestItem.CheckAsync(new PrinterRepairAssistant.Core.RepairContext()).GetAwaiter().GetResult();
                    Logger.Info("SHARE_DENY_NETWORK_LOGON_GUEST: GuestSid={0}，Guest在拒绝列表={1}，检测结果={2}",
                        PrinterRepairAssistant.SystemApi.LsaApi.GuestSid,
                        PrinterRepairAssistant.Core.Repair.DenyNetworkLogonGuestRepair.GuestDenied() ? "是" : "否",
                        denyGuestIssue == null ? "正常（无需修复）" : denyGuestIssue.Detail.Replace(System.Environment.NewLine, " | "));
                }

                var lmCompatItem = PrinterRepairAssistant.Core.Repair.RepairItemRegistry.Find("SHARE_LM_COMPAT_LEVEL");
                if (lmCompatItem == null)
                {
                    Logger.Warn("检测项 SHARE_LM_COMPAT_LEVEL 未注册");
                }
                else
                {
                    var lmCompatIssue = lmCompatItem.CheckAsync(new PrinterRepairAssistant.Core.RepairContext()).GetAwaiter().GetResult();
                    Logger.Info("SHARE_LM_COMPAT_LEVEL: 当前级别={0}，检测结果={1}",
                        PrinterRepairAssistant.Core.Repair.LmCompatibilityRepair.CurrentLevel(),
                        lmCompatIssue == null ? "正常（无需修复）" : lmCompatIssue.Detail.Replace(System.Environment.NewLine, " | "));
                }

                var ntlmItem = PrinterRepairAssistant.Core.Repair.RepairItemRegistry.Find("SHARE_NTLM_128BIT");
                if (ntlmItem == null)
                {
                    Logger.Warn("检测项 SHARE_NTLM_128BIT 未注册");
                }
                else
                {
                    var ntlmIssue = ntlmItem.CheckAsync(new PrinterRepairAssistant.Core.RepairContext()).GetAwaiter().GetResult();
                    // MinSec returns a nullable number formatted as eight hex digits (for example
                    // 255 becomes "000000FF"); a null value is logged as not set.
                    Logger.Info("SHARE_NTLM_128BIT: NtlmMinClientSec={0}，NtlmMinServerSec={1}，已128位={2}，检测结果={3}",
                        PrinterRepairAssistant.Core.Repair.NtlmMinSecRepair.MinSec("NtlmMinClientSec")?.ToString("X8") ?? "未设置",
                        PrinterRepairAssistant.Core.Repair.NtlmMinSecRepair.MinSec("NtlmMinServerSec")?.ToString("X8") ?? "未设置",
                        PrinterRepairAssistant.Core.Repair.NtlmMinSecRepair.Has128Bit() ? "是" : "否",
                        ntlmIssue == null ? "正常（无需修复）" : ntlmIssue.Detail.Replace(System.Environment.NewLine, " | "));
                }

                var windowsUpdateItem = PrinterRepairAssistant.Core.Repair.RepairItemRegistry.Find("SYS_WINDOWS_UPDATE_OFF");
                if (windowsUpdateItem == null)
                {
                    Logger.Warn("检测项 SYS_WINDOWS_UPDATE_OFF 未注册");
                }
                else
                {
                    var windowsUpdateIssue = windowsUpdateItem.CheckAsync(new PrinterRepairAssistant.Core.RepairContext()).GetAwaiter().GetResult();
                    Logger.Info("SYS_WINDOWS_UPDATE_OFF: 已禁用={0}，检测结果={1}",
                        PrinterRepairAssistant.Core.Repair.WindowsUpdateDisableRepair.IsDisabled() ? "是" : "否",
                        windowsUpdateIssue == null ? "正常（无需修复）" : windowsUpdateIssue.Detail.Replace(System.Environment.NewLine, " | "));
                }
            }
            catch (System.Exception ex)
            {
                // Reached by a netsh failure or any check failure; the end marker below is still
                // written.
                Logger.Error("防火墙自诊断异常", ex);
            }
            Logger.Info("=== 防火墙判定自诊断结束 ===");
        }

        /// <summary>
        /// Selects each navigation item and waits 400 ms plus a Yield so bindings and templates can
        /// build the page before MainContent is read. The per-item try/catch lets one failing page
        /// be logged without stopping the rest.
        /// </summary>
        private async System.Threading.Tasks.Task RunSmokeTestAsync()
        {
            Logger.Info("=== 页面冒烟测试开始 ===");
            foreach (var nav in _viewModel.NavItems)
            {
                try
                {
                    _viewModel.SelectedNav = nav;
                    await System.Threading.Tasks.Task.Delay(400).ConfigureAwait(true);
                    await System.Threading.Tasks.Task.Yield();
                    // Null if MainContent is missing or is not a ContentControl, or if it holds no
                    // content; this is logged as a view that was not generated.
                    var content = ContentControl?.Content;
                    Logger.Info("页面 {0} 已加载 {1}", nav.Title, content == null ? "(未生成视图)" : content.GetType().Name);
                }
                catch (Exception ex)
                {
                    Logger.Error("页面加载失败: " + nav.Title, ex);
                }
            }
            Logger.Info("=== 页面冒烟测试结束 ===");
        }

        private System.Windows.Controls.ContentControl ContentControl
        {
            // Looked up by name on every access instead of being cached; the as-cast yields null
            // when the element has a different type.
            get { return FindName("MainContent") as System.Windows.Controls.ContentControl; }
        }
    }
}
