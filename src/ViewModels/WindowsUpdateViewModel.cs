/*
 * Drives a page that turns Windows automatic update off and back on. Disabling runs the registered
 * repair item through the base class. Enabling deletes the NoAutoUpdate policy value and returns
 * each update service to a start mode taken from earlier backups, recording every change in a new
 * backup session. RefreshAsync reads the policy and service states on a worker thread and then
 * publishes them to the bound properties and the Services collection on the UI thread. It runs at
 * construction, after any repair and after enabling.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Core.Repair;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.Services.Auth;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.ViewModels
{
    /// <summary>「Windows 更新」页：禁用 / 启用系统自动更新。</summary>
    public class WindowsUpdateViewModel : RepairPageViewModel
    {
        /// <summary>
        /// Id of the repair item that disables updates. DisableCommand and ScanItems both look it
        /// up, so it must match the id in the registry.
        /// </summary>
        private const string ItemId = "SYS_WINDOWS_UPDATE_OFF";
        private const string AuPath = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
        private const string NoAutoUpdate = "NoAutoUpdate";

        private bool _isDisabled;
        private bool _hasProtected;

        public WindowsUpdateViewModel()
        {
            Services = new ObservableCollection<ServiceRow>();
            DisableCommand = new AsyncRelayCommand(o => RunSingleAsync(RepairItemRegistry.Find(ItemId)));
            EnableCommand = new AsyncRelayCommand(o => EnableAsync());
            RefreshCommand = new AsyncRelayCommand(o => RefreshAsync());
            // Starts the first read without waiting for it, so the page appears before the state
            // is known and fills in when the worker finishes.
            RefreshAsync();
        }

        public ObservableCollection<ServiceRow> Services { get; private set; }

        public ICommand DisableCommand { get; private set; }
        public ICommand EnableCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }

        /// <summary>策略与全部更新服务均已禁用。</summary>
        public bool IsDisabled
        {
            get { return _isDisabled; }
            // StateText is derived from IsDisabled, so its change is raised only when Set reports
            // that the value really changed.
            private set { if (Set(ref _isDisabled, value)) Raise("StateText"); }
        }

        public string StateText { get { return IsDisabled ? "系统自动更新：已禁用" : "系统自动更新：已启用"; } }

        /// <summary>存在受保护的更新服务（如 WaaSMedicSvc），其启动类型可能无法修改。</summary>
        public bool HasProtected
        {
            get { return _hasProtected; }
            private set { Set(ref _hasProtected, value); }
        }

        public string ProtectedNote
        {
            get { return "部分更新服务受系统保护（如 WaaSMedicSvc），其启动类型可能无法修改，系统仍可能自行恢复更新。"; }
        }

        protected override IEnumerable<IRepairItem> ScanItems()
        {
            return RepairItemRegistry.All().Where(x => x.Id == ItemId);
        }

        protected override void OnRepairFinished()
        {
            RefreshAsync();
        }

        /// <summary>重新读取策略与服务状态。</summary>
        public Task RefreshAsync()
        {
            return Task.Run(() =>
            {
                bool disabled = WindowsUpdateDisableRepair.IsDisabled();
                bool anyProtected = WindowsUpdateServices.AnyProtected();
                var rows = WindowsUpdateServices.All.Select(ServiceApi.Get).ToList();
                // The bound properties and collection are changed inside the dispatcher call.
                // Services is cleared and rebuilt, not updated in place.
                UiDispatcher.Invoke(() =>
                {
                    IsDisabled = disabled;
                    HasProtected = anyProtected;
                    Services.Clear();
                    foreach (var s in rows) Services.Add(new ServiceRow(s));
                });
            });
        }

        /// <summary>
        /// 启用更新：删除 NoAutoUpdate 策略，并把每个更新服务恢复为最近一次备份记录的启动类型
        /// （无记录时用 WindowsUpdateServices.DefaultMode）；每项改动都写入备份，可回滚。
        /// </summary>
        public async Task EnableAsync()
        {
            // The gates run in order and each one returns quietly: already busy, AdminGate, the
            // license check (whose message goes to StatusMessage), then the confirmation, which
            // appears only when the setting asks for it.
            if (IsBusy) return;
            if (!AdminGate()) return;
            if (!await LicenseGate.AllowAsync(m => StatusMessage = m)) return;
            if (SettingsService.Current.ConfirmBeforeRepair && !AppServices.Dialogs.Confirm("启用 Windows 自动更新",
                    "将删除禁用更新的策略，并把更新相关服务恢复为原来的启动类型。",
                    "改动前会自动备份，可在「设置与备份」页回滚。"))
                return;

            IsBusy = true;
            ProgressVisible = true;
            try
            {
                // Enable blocks on registry and service calls, so it runs on the thread pool. If
                // it throws, the exception is logged and its message is shown instead of the
                // summary.
                string message = await Task.Run(() => Enable());
                StatusMessage = message;
            }
            catch (Exception ex)
            {
                Logger.Error("启用 Windows 自动更新失败", ex);
                StatusMessage = "启用失败：" + ex.Message;
            }
            finally
            {
                ProgressVisible = false;
                IsBusy = false;
            }
            // This runs after the finally block, so the page reloads whether enabling succeeded,
            // partly failed or threw.
            await RefreshAsync();
        }

        private static string Enable()
        {
            var recorded = RecordedModes();
            BackupSession session = BackupManager.Create("启用 Windows 自动更新");

            // The knowledge base's registry-delete step backs the value up before deleting it.
            StepExecutor.Execute(new Core.Knowledge.RepairStep { Type = "RegistryDelete", Hive = "HKLM", Path = AuPath, Name = NoAutoUpdate },
                new RepairContext { Session = session });

            int failed = 0;
            foreach (string name in WindowsUpdateServices.All)
            {
                ServiceStatusInfo s = ServiceApi.Get(name);
                if (!s.Exists) continue;
                StartMode target;
                // Example: when a backup recorded a service as Manual, Manual is restored. When
                // there is no usable record, the service falls back to
                // WindowsUpdateServices.DefaultMode.
                if (!recorded.TryGetValue(name, out target)) target = WindowsUpdateServices.DefaultMode(name);
                // The entry is added before the mode is written, with the service's current mode
                // as oldMode, so a rollback can return it to the mode it has now. A write that
                // fails still leaves its entry in the session.
                session.Add("ServiceStart", "服务启动类型 " + name).Set("name", name).Set("oldMode", s.StartMode);
                if (!ServiceApi.SetStartMode(name, target)) failed++;
            }
            BackupManager.Save(session);

            Logger.Info("已启用 Windows 自动更新（{0} 个服务启动类型写入失败）", failed);
            // Example: two failed writes give the partial message with 2 in it. The policy
            // deletion is reported as done in both messages.
            return failed == 0
                ? "已启用 Windows 自动更新：已删除 NoAutoUpdate 策略并恢复更新服务启动类型"
                : "已删除 NoAutoUpdate 策略，但有 " + failed + " 个服务启动类型未能恢复，请以管理员身份重试";
        }

        /// <summary>
        /// The newest start mode that a backup recorded for each update service, leaving out
        /// "Disabled", since restoring it would not enable anything.
        /// </summary>
        private static Dictionary<string, StartMode> RecordedModes()
        {
            var modes = new Dictionary<string, StartMode>(StringComparer.OrdinalIgnoreCase);
            foreach (var summary in BackupManager.List())
            {
                BackupSession backup = BackupManager.Load(summary.Id);
                if (backup == null) continue;
                // A session's entries are walked from the end and the first usable one is kept, so
                // the last entry for a service within that session wins. Across sessions, the
                // first session returned by List that has a usable entry wins.
                foreach (var entry in Enumerable.Reverse(backup.Entries))
                {
                    string name = entry.Get("name");
                    StartMode mode;
                    if (entry.Kind != "ServiceStart" || name == null || modes.ContainsKey(name)) continue;
                    if (!WindowsUpdateServices.All.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                    // Disabled and Unknown are skipped without claiming the key, so an earlier
                    // entry can still supply the mode. Example: entries Manual then Disabled for
                    // one service are read as Disabled (skipped) and then Manual (kept).
                    if (Enum.TryParse(entry.Get("oldMode"), true, out mode) && mode != StartMode.Disabled && mode != StartMode.Unknown)
                        modes[name] = mode;
                }
            }
            return modes;
        }
    }
}
