/*
 * Backs the driver center page: it loads installed printer drivers and printer-related driver
 * store packages, and runs registry repair items looked up by id through the base class's
 * RunSingleAsync. The constructor starts a load without awaiting it. Component reset and residue
 * cleanup reload the lists once their repair finishes, and INF installation reloads after a file
 * is chosen. OrphanCount and SummaryText are computed on each read, so every reload raises both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PrinterRepairAssistant.Core.Repair;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.ViewModels
{
    /// <summary>驱动中心页: 列出打印驱动, 批量清理残留驱动, 重置打印子系统.</summary>
    public class DriverViewModel : RepairPageViewModel
    {
        public DriverViewModel()
        {
            Drivers = new System.Collections.ObjectModel.ObservableCollection<DriverRow>();
            StorePackages = new System.Collections.ObjectModel.ObservableCollection<string>();

            RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
            ResetProcessorCommand = new AsyncRelayCommand(_ => RunSingleAsync(Find("DRIVER_PROCESSOR")));
            ComponentResetCommand = new AsyncRelayCommand(_ => ComponentResetAsync());
            CleanResidueCommand = new AsyncRelayCommand(_ => CleanResidueAsync());
            InstallDriverCommand = new AsyncRelayCommand(_ => InstallDriverAsync());
            OpenDriverStoreCommand = new RelayCommand(_ => OpenFolder(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "DriverStore", "FileRepository")));

            LoadAsync();
        }

        public System.Collections.ObjectModel.ObservableCollection<DriverRow> Drivers { get; private set; }
        public System.Collections.ObjectModel.ObservableCollection<string> StorePackages { get; private set; }

        public ICommand RefreshCommand { get; private set; }
        public ICommand ResetProcessorCommand { get; private set; }
        public ICommand ComponentResetCommand { get; private set; }
        public ICommand CleanResidueCommand { get; private set; }
        public ICommand InstallDriverCommand { get; private set; }
        public ICommand OpenDriverStoreCommand { get; private set; }

        /// <summary>
        /// Counts rows whose DriverRow reports that no printer uses them; it is recomputed from
        /// Drivers on each read.
        /// </summary>
        public int OrphanCount { get { return Drivers.Count(d => !d.IsInUse); } }

        public string SummaryText
        {
            get { return string.Format("共 {0} 个打印驱动，其中 {1} 个疑似残留（未被任何打印机引用）", Drivers.Count, OrphanCount); }
        }

        /// <summary>
        /// Limits the base class scan to repair items in the Driver category.
        /// </summary>
        protected override IEnumerable<IRepairItem> ScanItems()
        {
            return RepairItemRegistry.All().Where(x => x.Category == Core.RepairCategory.Driver);
        }

        public Task LoadAsync()
        {
            return Task.Run(() =>
            {
                // Ordering by a bool puts false first, so drivers that are not built in come
                // before built-in ones, and each group is sorted by name.
                var list = WmiApi.GetPrinterDrivers().OrderBy(d => Core.Repair.DriverResidueRepair.IsBuiltIn(d.Name)).ThenBy(d => d.Name).ToList();
                var packages = DriverStoreApi.EnumDrivers().Where(p => p.IsPrinterRelated).Select(p => p.ToString()).ToList();
                UiDispatcher.Invoke(() =>
                {
                    Drivers.Clear();
                    foreach (var d in list) Drivers.Add(new DriverRow(d));
                    StorePackages.Clear();
                    foreach (var p in packages) StorePackages.Add(p);
                    Raise("OrphanCount");
                    Raise("SummaryText");
                });
            });
        }

        private async Task ComponentResetAsync()
        {
            var confirm = AppServices.Dialogs.Confirm("高风险操作确认",
                "打印子系统组件重置会删除本机所有打印机对象（驱动会被保留），之后需要重新添加打印机。",
                "确认知道后果并要继续吗？此操作会先备份注册表项。");
            if (!confirm) return;
            // Runs only after the user confirms; the reload afterwards shows the lists as they are
            // after the reset.
            await RunSingleAsync(Find("PRINT_COMPONENT_RESET"));
            await LoadAsync();
        }

        private async Task CleanResidueAsync()
        {
            var item = Find("DRIVER_RESIDUE");
            // If no residue repair item is registered, nothing runs.
            if (item == null) return;
            // Passes the names of unused drivers joined by ";", e.g. unused A and C with B in use
            // gives "A;C"; with no orphans the argument is an empty string.
            await RunSingleAsync(item, string.Join(";", Drivers.Where(d => !d.IsInUse).Select(d => d.Name).ToArray()));
            await LoadAsync();
        }

        private async Task InstallDriverAsync()
        {
            // The license check runs first; a denial message goes to StatusMessage and the method
            // ends.
            if (!await Services.Auth.LicenseGate.AllowAsync(m => StatusMessage = m)) return;
            string inf = null;
            var tcs = new TaskCompletionSource<string>();
            // The WinForms file dialog needs an STA thread, so a dedicated thread hosts it and
            // hands the chosen path, or null on cancel, back through the TaskCompletionSource.
            var t = new System.Threading.Thread(() =>
            {
                try
                {
                    using (var dlg = new System.Windows.Forms.OpenFileDialog())
                    {
                        dlg.Filter = "驱动安装信息|*.inf|所有文件|*.*";
                        dlg.Title = "选择打印机驱动 INF 文件";
                        tcs.SetResult(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.FileName : null);
                    }
                }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            await Task.Run(async () =>
            {
                inf = await tcs.Task.ConfigureAwait(false);
                // A cancelled selection returns here without changing the status or reloading.
                if (string.IsNullOrEmpty(inf)) return;
                bool ok = DriverStoreApi.AddDriver(inf);
                UiDispatcher.Invoke(() => StatusMessage = ok ? "驱动已安装到驱动存储" : "驱动安装失败，请查看日志");
                await LoadAsync();
            });
        }

        private static IRepairItem Find(string id) { return RepairItemRegistry.Find(id); }

        private static void OpenFolder(string path)
        {
            // Unlike the diagnostics page's version, a missing folder is not created, so nothing
            // opens.
            try { if (System.IO.Directory.Exists(path)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = path })?.Dispose(); }
            catch (Exception ex) { Logger.Warn("打开失败: " + ex.Message); }
        }
    }
}
