/*
 * Backs the service and queue page: each repair command looks up a repair item by its id in
 * RepairItemRegistry and hands it to the inherited RunSingleAsync, while two commands only launch
 * explorer.exe. LoadStatusAsync gathers printers and print-related services on a worker thread,
 * then swaps them into the bound collections on the UI thread and raises the two status
 * properties. Those properties keep no state of their own: each read queries the Spooler service
 * or counts spool files afresh, so what the view shows changes only when a load raises them.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Core.Repair;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.ViewModels
{
    /// <summary>服务与队列页视图模型。</summary>
    public class ServiceQueueViewModel : RepairPageViewModel
    {
        public ServiceQueueViewModel()
        {
            Printers = new ObservableCollection<PrinterRow>();
            Services = new ObservableCollection<ServiceRow>();

            RestoreSpoolerCommand = new AsyncRelayCommand(o =>
                RunSingleAsync(Find("SERVICE_SPOOLER"), null));
            RestartCommand = new AsyncRelayCommand(o =>
                RunSingleAsync(Find("SERVICE_RESTART"), null));
            ClearQueueCommand = new AsyncRelayCommand(o =>
                RunSingleAsync(Find("SERVICE_QUEUE"), null));
            PermissionCommand = new AsyncRelayCommand(o =>
                RunSingleAsync(Find("SERVICE_PERMISSION"), null));
            OnlineCommand = new AsyncRelayCommand(o =>
                RunSingleAsync(Find("SERVICE_OFFLINE_PRINTER"), null));

            OpenSpoolFolderCommand = new RelayCommand(o => OpenFolder(SpoolApi.PrintersPath));
            OpenPrintersWindowCommand = new RelayCommand(o =>
                OpenFolder("shell:::{A8A91A66-3A7D-4424-8D24-04E180695C7A}"));

            RefreshStatusCommand = new AsyncRelayCommand(o => LoadStatusAsync());

            // This call is not awaited. The constructor returns at once while printers and
            // services load on a worker thread, so both lists start out empty. A failed load is
            // logged, as the refresh command logs it.
            LoadStatusAsync().ContinueWith(t => Logger.Error("加载打印机与服务状态失败", t.Exception.GetBaseException()),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        public ObservableCollection<PrinterRow> Printers { get; private set; }
        public ObservableCollection<ServiceRow> Services { get; private set; }

        public ICommand RestoreSpoolerCommand { get; private set; }
        public ICommand RestartCommand { get; private set; }
        public ICommand ClearQueueCommand { get; private set; }
        public ICommand PermissionCommand { get; private set; }
        public ICommand OnlineCommand { get; private set; }
        public ICommand OpenSpoolFolderCommand { get; private set; }
        public ICommand OpenPrintersWindowCommand { get; private set; }
        public ICommand RefreshStatusCommand { get; private set; }

        public string SpoolerStatusText
        {
            get
            {
                // Queried on every read, not cached. A missing service yields the fixed not-found
                // text instead of status and start mode.
                var s = ServiceApi.Get("Spooler");
                return s.Exists
                    ? string.Format("{0}（{1}）", s.StatusText, s.StartModeText)
                    : "未找到服务";
            }
        }

        public string QueueText
        {
            // Counts spool files at the moment of reading, so the shown number stays stale until
            // LoadStatusAsync raises this property again.
            get { return SpoolApi.QueueFileCount() + " 个后台文件"; }
        }

        protected override System.Collections.Generic.IEnumerable<IRepairItem> ScanItems()
        {
            // Only items in the Service category are scanned. Where is deferred, so the registry
            // is filtered again each time the sequence is enumerated.
            return RepairItemRegistry.All()
                .Where(x => x.Category == RepairCategory.Service);
        }

        public Task LoadStatusAsync()
        {
            return Task.Run(() =>
            {
                var printers = WmiApi.GetPrinters();
                // ToList forces every ServiceApi.Get lookup to run here on the worker thread
                // instead of later on the UI thread.
                var services = ServiceApi.PrintAndSharingServices()
                    .Select(ServiceApi.Get).ToList();

                // The bound collections are changed only on the UI thread. Clearing both first
                // makes each load replace the rows rather than append to them.
                UiDispatcher.Invoke(() =>
                {
                    Printers.Clear();
                    Services.Clear();
                    foreach (var p in printers) Printers.Add(new PrinterRow(p));
                    foreach (var s in services) Services.Add(new ServiceRow(s));
                    Raise("SpoolerStatusText", "QueueText");
                });
            });
        }

        private static IRepairItem Find(string id)
        {
            return RepairItemRegistry.Find(id);
        }

        /// <summary>
        /// Opens the path with explorer.exe and disposes the returned process handle at once; Start
        /// may return null, hence the ?. operator, and explorer keeps running. Any launch error is
        /// logged and the path is shown in an info dialog instead, so no exception leaves this
        /// method.
        /// </summary>
        private static void OpenFolder(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = path })?.Dispose();
            }
            catch (System.Exception ex)
            {
                Logger.Warn("打开失败: " + ex.Message);
                PrinterRepairAssistant.Services.AppServices.Dialogs.ShowInfo("打开目录", path);
            }
        }
    }
}
