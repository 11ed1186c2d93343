/*
 * Exercises the page view models against the real registry, the backup store and Windows tools
 * replaced by TestEnv.FakeCommand. Each test instance clears the stored sign-in and installs fresh
 * dialog and licence services into the static AppServices, so the licence starts anonymous. Pages
 * that load by themselves when created are awaited with SpinWait before the test triggers its own
 * load, so two loads never overlap. Any registry value or backup session a test creates is removed
 * in finally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Core.Knowledge;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.Services.Auth;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.ViewModels;
using Xunit;

namespace PrinterRepairAssistant.Tests
{
    /// <summary>Records what the pages ask of the user and answers every confirmation with yes.</summary>
    internal sealed class RecordingDialogs : IDialogService
    {
        /// <summary>
        /// Holds every title and message in the order the pages showed them, for later assertions.
        /// </summary>
        public readonly List<string> Shown = new List<string>();
        public void ShowInfo(string title, string message) { Shown.Add(title + ": " + message); }
        public Task ShowErrorAsync(string message) { Shown.Add(message); return Task.FromResult(0); }
        /// <summary>
        /// Only the title is recorded, and the answer is always yes, so no repair ever stops at a
        /// confirmation.
        /// </summary>
        public bool Confirm(string title, string message, string detail = null) { Shown.Add(title); return true; }
    }

    public class ViewModelTests
    {
        private readonly RecordingDialogs _dialogs = new RecordingDialogs();

        public ViewModelTests()
        {
            Assert.NotNull(TestEnv.SystemRoot);
            // Clearing the stored token keeps the licence anonymous; the refused-repair test
            // depends on this.
            new AuthTokenStore().Clear();
            // AppServices is static, so every test replaces the dialogs and licence to avoid
            // seeing another test's state.
            AppServices.Dialogs = _dialogs;
            AppServices.License = new LicenseService();
        }

        [Fact]
        public async Task Dashboard_ScanFillsIssuesScoreAndModuleCounts()
        {
            var vm = new DashboardViewModel(null);
            await vm.ScanAsync();

            var report = vm.LastReport;
            Assert.NotEmpty(vm.Issues);
            Assert.Equal(report.Issues.Count, vm.Issues.Count);
            Assert.Equal(report.HealthScore, vm.HealthScore);
            Assert.Equal(report.HealthScore + " 分 · " + report.Grade, vm.HealthText);
            // Each module tile must show the report's issue count for its own category.
            foreach (var module in vm.ModuleStates)
                Assert.Equal(report.IssueCountByCategory(module.Category), module.Count);
        }

        [Fact]
        public async Task SharePage_DiagnosisMatchesCodeFallsBackAndHintsOnEmptyInput()
        {
            var vm = new ShareRepairViewModel();

            // The pasted message contains an error code, which must select exactly the knowledge
            // entry with that id.
            vm.ErrorInput = "Windows 无法连接到打印机，操作失败，错误为 0x0000011b。";
            await vm.DiagnoseAsync();
            Assert.Equal("0x0000011b", vm.Matches.Single().Id);
            Assert.Equal("匹配到 1 条修复方案（错误码：0x0000011b）", vm.MatchHint);

            await vm.AddMatchAsync(vm.Matches[0]);
            Assert.Equal("0x0000011b", vm.Issues[0].RepairId);
            // AddMatchAsync puts the match on the issue list as a row that is not yet fixed.
            Assert.False(vm.Issues[0].IsFixed);

            // Text without a known code falls back to the single GENERAL entry.
            vm.ErrorInput = "打印出来全是空白页";
            await vm.DiagnoseAsync();
            Assert.Equal("GENERAL", vm.Matches.Single().Id);
            Assert.Equal("未匹配到已知错误码，已给出「通用修复套餐」", vm.MatchHint);

            vm.ErrorInput = "  ";
            // Input made only of whitespace counts as empty: the hint asks for input, and the
            // GENERAL entry is still offered.
            await vm.DiagnoseAsync();
            Assert.StartsWith("请粘贴报错内容或错误码", vm.MatchHint);
            Assert.Equal("GENERAL", vm.Matches.Single().Id);
        }

        [Fact]
        public async Task Repair_RefusedByTheLicenceLeavesTheSystemUnchanged()
        {
            const string lsa = @"SYSTEM\CurrentControlSet\Control\Lsa";
            try
            {
                // Setting the value to 1 makes the blank-password check report an issue, so the
                // row is a real candidate for repair.
                TestEnv.SetDword(lsa, "LimitBlankPasswordUse", 1);
                var item = Core.Repair.RepairItemRegistry.Find("SHARE_BLANK_PASSWORD");
                var row = new IssueRow(await item.CheckAsync(new RepairContext()), item);
                var vm = new ServiceQueueViewModel();
                // The backup count is taken beforehand to prove that a refused repair saves no
                // session.
                int backups = BackupManager.List().Count;

                await vm.RunRepairsAsync(new List<IssueRow> { row });

                // An anonymous licence refuses the repair: the status asks the user to sign in,
                // and the registry, the backups and the row all stay as they were.
                Assert.Equal("登录后即可使用修复功能", vm.StatusMessage);
                Assert.Equal(1, RegistryApi.GetDword(RegHive.HKLM, lsa, "LimitBlankPasswordUse"));
                Assert.Equal(backups, BackupManager.List().Count);
                Assert.False(row.IsFixed);
                Assert.Equal(LicenseState.Anonymous, AppServices.License.Current.State);
            }
            finally { TestEnv.DeleteValue(lsa, "LimitBlankPasswordUse"); }
        }

        [Fact]
        public async Task DriverPage_ListsThePrinterPackagesOfTheDriverStore()
        {
            // A stand-in pnputil.exe first on PATH prints two printer packages and one other.
            string packages = "cat <<'EOF'\nMicrosoft PnP Utility\n\n" +
                "Published Name:     oem1.inf\nOriginal Name:      hpprn.inf\nProvider Name:      HP\nClass Name:         Printers\n\n" +
                "Published Name:     oem2.inf\nOriginal Name:      cnscan.inf\nProvider Name:      Canon\nClass Name:         Imaging devices\n\n" +
                "Published Name:     oem3.inf\nOriginal Name:      netwifi.inf\nProvider Name:      Intel\nClass Name:         Net\nEOF\n";
            // Only the Printers and Imaging devices packages are kept, each shown as published
            // name, provider and class separated by two spaces; the Net package is dropped.
            var expected = new[] { "oem1.inf  HP  Printers", "oem2.inf  Canon  Imaging devices" };
            DriverViewModel vm;
            using (TestEnv.FakeCommand("pnputil.exe", packages))
            {
                // The page loads once by itself when created; that load ends before the refresh.
                vm = new DriverViewModel();
                // Waits for the load that runs on creation, so it cannot interleave with the
                // explicit LoadAsync.
                Assert.True(SpinWait.SpinUntil(() => vm.StorePackages.Count == 2, 10000));
                await vm.LoadAsync();
                // After the reload there are still two entries, so LoadAsync replaces the list
                // rather than appending to it.
                Assert.Equal(expected, vm.StorePackages);
            }
            // An older pnputil prints its usage for /enum-drivers and lists the packages with -e.
            using (TestEnv.FakeCommand("pnputil.exe", "[ \"$1\" = -e ] || { echo 'Usage: pnputil.exe -e'; exit 1; }\n" + packages))
            {
                // Clearing first proves the second load refilled the list through the -e fallback.
                vm.StorePackages.Clear();
                await vm.LoadAsync();
                Assert.Equal(expected, vm.StorePackages);
            }
        }

        [Fact]
        public async Task WindowsUpdatePage_ReportsTheDisableAndItsRollback()
        {
            const string au = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
            var item = Core.Repair.RepairItemRegistry.Find("SYS_WINDOWS_UPDATE_OFF");
            var ctx = new RepairContext();
            try
            {
                // Removing the value first means the policy starts out enabled, whatever an
                // earlier run left behind.
                TestEnv.DeleteValue(au, "NoAutoUpdate");
                // The page refreshes once by itself when created; that refresh ends before the repair.
                var vm = new WindowsUpdateViewModel();
                // The automatic refresh is done once every known update service has been listed.
                Assert.True(SpinWait.SpinUntil(() => vm.Services.Count == WindowsUpdateServices.All.Length, 10000));
                // The repair writes NoAutoUpdate=1 and records the old state in ctx.Session for
                // the rollback.
                var outcome = await item.RepairAsync(ctx);
                Assert.True(outcome.Success, outcome.Message);
                Assert.Equal(1, RegistryApi.GetDword(RegHive.HKLM, au, "NoAutoUpdate"));

                await vm.RefreshAsync();
                Assert.True(vm.IsDisabled);
                Assert.Equal("系统自动更新：已禁用", vm.StateText);

                Assert.True(RestoreEngine.Rollback(ctx.Session.Id).Success);
                // The value did not exist before the repair, so the rollback deletes it instead of
                // writing 0.
                Assert.Null(RegistryApi.GetValue(RegHive.HKLM, au, "NoAutoUpdate"));
                await vm.RefreshAsync();
                Assert.False(vm.IsDisabled);
                Assert.Equal("系统自动更新：已启用", vm.StateText);
            }
            finally
            {
                TestEnv.DeleteValue(au, "NoAutoUpdate");
                // ctx.Session can be null if the repair stopped before creating a session.
                if (ctx.Session != null) BackupManager.Delete(ctx.Session.Id);
            }
        }

        [Fact]
        public void DiagnosticsPage_GoFixOpensTheSharePageWithTheEventsFix()
        {
            // MainViewModel owns the dashboard, diagnostics and share pages and starts with the
            // dashboard as the current view.
            var main = new MainViewModel();
            var diagnostics = main.Diagnostics;
            diagnostics.Server = "print-host";

            // An event with no error code matches nothing: an info dialog is shown, the view stays
            // on the dashboard and no issue is added.
            diagnostics.GoFix(new PrintEventInfo { ErrorCode = "", Message = "未知的打印事件" });
            Assert.Contains("未匹配: 该日志暂未收录对应修复方案，可执行共享页的通用修复套餐。", _dialogs.Shown);
            Assert.Same(main.Dashboard, main.CurrentView);
            Assert.Empty(main.Share.Issues);

            var message = "连接打印机失败，错误 0x00000709。";
            // A known code copies the message and the diagnostics server into the share page and
            // switches to it. The matching issue is added in the background, so the test polls for
            // it.
            diagnostics.GoFix(new PrintEventInfo { ErrorCode = "0x00000709", Message = message });
            Assert.Equal(message, main.Share.ErrorInput);
            Assert.Equal("print-host", main.Share.TargetServer);
            Assert.Same(main.Share, main.CurrentView);
            Assert.True(SpinWait.SpinUntil(() => main.Share.Issues.Any(r => r.RepairId == "0x00000709"), 10000));
        }

        [Fact]
        public void SettingsPage_ListsBackupsAndReloadsTheKnowledgeBase()
        {
            var session = BackupManager.Create("设置页测试");
            try
            {
                session.Add("Info", "记录");
                BackupManager.Save(session);
                // The page loads its backup list by itself when it is created.
                var vm = new SettingsViewModel();
                // The automatic load is finished once the status message reports the backup total.
                Assert.True(SpinWait.SpinUntil(() => vm.StatusMessage.StartsWith("共"), 10000));
                Assert.Contains(vm.Backups, b => b.Id == session.Id && b.Count == 1);
                Assert.Equal("共 " + vm.Backups.Count + " 条备份记录", vm.StatusMessage);

                vm.ReloadKnowledgeCommand.Execute(null);
                // After reloading, the count text equals the repository's entry count.
                Assert.Equal(ErrorCodeRepository.Entries.Count + " 条", vm.KnowledgeCount);
                Assert.Equal("知识库已重载：" + vm.KnowledgeSource + "（" + vm.KnowledgeCount + "）", vm.StatusMessage);
                // Error-code entries from the knowledge base can be found through the repair
                // registry by their code.
                Assert.NotNull(Core.Repair.RepairItemRegistry.Find("0x00000bcb"));
            }
            finally { BackupManager.Delete(session.Id); }
        }
    }
}
