/*
 * Builds one view model per page when the main window's view model is created, wraps each in a
 * NavItem, and exposes the selected item as CurrentView, CurrentTitle and CurrentDescription for
 * binding. Navigation by key only changes SelectedNav, and NavigateAndScan then starts a scan when
 * the chosen page derives from RepairPageViewModel. License state changes reach the sidebar badge
 * through LicenseBadgeText and LicenseBadgeKind, refreshed on the UI dispatcher. The constructor
 * also publishes itself through AppServices.MainViewModel and the Diagnostics page. PrinterRow,
 * ServiceRow and DriverRow copy system API info objects into rows for list display.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.Services.Auth;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.ViewModels
{
    /// <summary>主窗口 ViewModel：持有各页面 VM，管理侧边导航。</summary>
    public class MainViewModel : ObservableObject
    {
        private NavItem _selectedNav;

        public MainViewModel()
        {
            // The admin check runs once, here. IsAdmin and AdminText have private setters that
            // raise no notifications, so both stay fixed for the life of this object.
            IsAdmin = AdminHelper.IsAdministrator();
            AdminText = IsAdmin ? "管理员模式" : "非管理员（修复将受限）";

            // Dashboard receives this instance through its constructor. Diagnostics gets it
            // through its MainViewModel property a few lines below.
            Dashboard = new DashboardViewModel(this);
            Share = new ShareRepairViewModel();
            Service = new ServiceQueueViewModel();
            Drivers = new DriverViewModel();
            Diagnostics = new DiagnosticsViewModel();
            Settings = new SettingsViewModel();
            WindowsUpdate = new WindowsUpdateViewModel();
            Diagnostics.MainViewModel = this;
            Account = new AccountViewModel();
            // When no license service exists, no authorization delegate or state handler is set,
            // and the badge properties fall back to "未登录" and "muted".
            if (AppServices.License != null)
            {
                // AuthFlow.AuthorizeAsync becomes the license service's RequestAuthorization
                // delegate, and StateChanged is wired to refresh the badge.
                AppServices.License.RequestAuthorization = Services.Auth.AuthFlow.AuthorizeAsync;
                AppServices.License.StateChanged += OnLicenseStateChanged;
            }

            // Key is what Navigate matches, ignoring case, and ViewModel is the object CurrentView
            // returns. The list order is the sidebar order, and the first item is selected by
            // default.
            NavItems = new ObservableCollection<NavItem>
            {
                new NavItem { Key = "Dashboard", Title = "一键体检", Glyph = "◎", Description = "健康度总览与全量扫描", ViewModel = Dashboard },
                new NavItem { Key = "Share", Title = "共享修复", Glyph = "⇄", Description = "11b / 709 / bbb / 405 等错误码", ViewModel = Share },
                new NavItem { Key = "Service", Title = "服务与队列", Glyph = "⟳", Description = "Spooler 重启与队列清理", ViewModel = Service },
                new NavItem { Key = "Driver", Title = "驱动管理", Glyph = "▤", Description = "驱动盘点、残留清理、组件重置", ViewModel = Drivers },
                new NavItem { Key = "Diagnostics", Title = "诊断分析", Glyph = "⌕", Description = "网络探测、日志分析、报告导出", ViewModel = Diagnostics },
                new NavItem { Key = "WindowsUpdate", Title = "Windows 更新", Glyph = "⛨", Description = "禁用/启用系统自动更新", ViewModel = WindowsUpdate },
                new NavItem { Key = "Settings", Title = "设置与备份", Glyph = "⚙", Description = "主题、备份回滚、关于", ViewModel = Settings },
                new NavItem { Key = "Account", Title = "账户与订阅", Glyph = "☺", Description = "登录、订阅套餐与设备管理", ViewModel = Account }
            };
            // This assignment goes through the setter, so CurrentView, CurrentTitle and
            // CurrentDescription are raised and the dashboard shows first.
            SelectedNav = NavItems[0];

            ToggleThemeCommand = new RelayCommand(_ => ToggleTheme());
            // Convert.ToString turns a null command parameter into an empty string, and OpenFolder
            // then returns without doing anything.
            OpenFolderCommand = new RelayCommand(o => OpenFolder(Convert.ToString(o)));
            OpenBackupFolderCommand = new RelayCommand(_ => OpenFolder(AppPaths.Backups));
            HelpCommand = new RelayCommand(_ => ShowHelp());
            OpenAccountCommand = new RelayCommand(_ => Navigate("Account"));
            // This is published last, so code that reads AppServices.MainViewModel gets an
            // instance whose pages and commands are already set.
            AppServices.MainViewModel = this;
        }

        public DashboardViewModel Dashboard { get; private set; }
        public ShareRepairViewModel Share { get; private set; }
        public ServiceQueueViewModel Service { get; private set; }
        public DriverViewModel Drivers { get; private set; }
        public DiagnosticsViewModel Diagnostics { get; private set; }
        public SettingsViewModel Settings { get; private set; }
        public WindowsUpdateViewModel WindowsUpdate { get; private set; }
        public AccountViewModel Account { get; private set; }

        public ObservableCollection<NavItem> NavItems { get; private set; }

        public NavItem SelectedNav
        {
            get { return _selectedNav; }
            set
            {
                // Notifications go out only when the selection really changed and is not null.
                // Clearing the selection leaves CurrentView, CurrentTitle and CurrentDescription
                // bindings showing the previous page.
                if (Set(ref _selectedNav, value) && value != null)
                {
                    // These three properties are computed from _selectedNav and have no setters,
                    // so they are raised by name whenever the selection changes.
                    Raise("CurrentView", "CurrentTitle", "CurrentDescription");
                }
            }
        }

        /// <summary>
        /// With no selection, the view is null and the title and description are empty strings.
        /// </summary>
        public object CurrentView { get { return _selectedNav != null ? _selectedNav.ViewModel : null; } }
        public string CurrentTitle { get { return _selectedNav != null ? _selectedNav.Title : string.Empty; } }
        public string CurrentDescription { get { return _selectedNav != null ? _selectedNav.Description : string.Empty; } }
        public bool IsAdmin { get; private set; }
        public string AdminText { get; private set; }
        public string VersionText { get { return Utils.VersionInfo.Display; } }

        public ICommand ToggleThemeCommand { get; private set; }
        public ICommand OpenFolderCommand { get; private set; }
        public ICommand OpenBackupFolderCommand { get; private set; }
        public ICommand HelpCommand { get; private set; }
        public ICommand OpenAccountCommand { get; private set; }

        /// <summary>侧边栏底部的授权徽章文案。</summary>
        public string LicenseBadgeText
        {
            get
            {
                var license = AppServices.License;
                // The license service is looked up again on every read, so the text follows
                // whatever AppServices.License holds at that moment.
                return license == null ? "未登录" : license.Current.BadgeText;
            }
        }

        public string LicenseBadgeKind
        {
            get
            {
                var license = AppServices.License;
                if (license == null) return "muted";
                // Active maps to "active". NotSubscribed, OfflineGrace and DeviceLimitReached map
                // to "warning". Expired and Blocked map to "danger". Any other state maps to
                // "muted".
                switch (license.Current.State)
                {
                    case LicenseState.Active: return "active";
                    case LicenseState.NotSubscribed:
                    case LicenseState.OfflineGrace:
                    case LicenseState.DeviceLimitReached: return "warning";
                    case LicenseState.Expired:
                    case LicenseState.Blocked: return "danger";
                    default: return "muted";
                }
            }
        }

        private void OnLicenseStateChanged(object sender, EventArgs e)
        {
            // The notification is posted through UiDispatcher.BeginInvoke. The badge refresh then
            // runs on the UI thread, whichever thread raised StateChanged.
            UiDispatcher.BeginInvoke(() => Raise("LicenseBadgeText", "LicenseBadgeKind"));
        }

        /// <summary>设备被管理员解绑：停用修复并引导重新登录。</summary>
        public void OnDeviceBlocked()
        {
            // Unlike OnLicenseStateChanged, this raises the badge properties directly, without
            // going through UiDispatcher.
            Raise("LicenseBadgeText", "LicenseBadgeKind");
            AppServices.Dialogs.ShowInfo("设备已解绑",
                "当前设备已被解绑，修复功能已停用。请重新登录，或在其他设备上先解绑一台。");
            Navigate("Account");
        }

        public void Navigate(string key)
        {
            // The loop is linear and the first key that matches wins. For example, "driver"
            // selects the item keyed "Driver". "Drivers" matches nothing and leaves the current
            // selection unchanged.
            foreach (var nav in NavItems)
            {
                if (string.Equals(nav.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedNav = nav;
                    return;
                }
            }
        }

        /// <summary>跳转到指定模块并执行一次扫描（供一键体检的快捷入口使用）。</summary>
        public void NavigateAndScan(string key)
        {
            Navigate(key);
            // When the key matched nothing, SelectedNav still holds the previous page, and that
            // page is scanned if it is a repair page. A page whose view model is not a
            // RepairPageViewModel is only shown.
            var repair = SelectedNav.ViewModel as RepairPageViewModel;
            if (repair != null)
            {
                repair.ScanCommand.Execute(null);
            }
        }

        #region 主题

        /// <summary>
        /// The theme name is compared to "Dark" without regard to case. Any other name counts as
        /// light.
        /// </summary>
        public bool IsDark { get { return string.Equals(AppServices.Theme.Current, "Dark", StringComparison.OrdinalIgnoreCase); } }

        private void ToggleTheme()
        {
            // Dark switches to Light, and any other theme switches to Dark. IsDark is read from
            // the theme service, so it is raised by hand after the change.
            AppServices.Theme.Apply(IsDark ? "Light" : "Dark");
            Raise("IsDark");
        }

        #endregion

        private static void OpenFolder(string path)
        {
            try
            {
                // A missing directory is created first, so that explorer always opens an existing
                // folder. A failure to create the folder or start explorer is only logged as a
                // warning.
                if (string.IsNullOrEmpty(path)) return;
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                // Process.Start can return null, which the null-conditional Dispose allows for.
                // Disposing releases only the Process handle and leaves explorer running.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", path))?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Warn("打开目录失败: " + ex.Message);
            }
        }

        private void ShowHelp()
        {
            // The text ends with AppPaths.Root, so the user sees the actual root folder for logs
            // and backups.
            AppServices.Dialogs.ShowInfo(
                "使用说明",
                "1. 左侧「一键体检」→ 点「一键扫描」，等待评分与问题清单；\n" +
                "2. 到对应模块勾选要修复的项目 → 点「修复选中」；\n" +
                "3. 高风险项会弹出改动明细，确认后执行（改动前自动备份）；\n" +
                "4. 需要还原时到「设置与备份」→ 选择备份记录 → 一键回滚。\n\n" +
                "日志与备份目录：" + AppPaths.Root);
        }
    }

    /// <summary>打印机列表行。</summary>
    public class PrinterRow : ObservableObject
    {
        /// <summary>
        /// The info object is copied field by field once. Afterwards only JobCount can change
        /// through its public setter.
        /// </summary>
        public PrinterRow(PrinterRepairAssistant.SystemApi.PrinterInfo info)
        {
            Name = info.Name;
            PortName = info.PortName;
            DriverName = info.DriverName;
            TypeText = info.TypeText;
            StateText = info.StateText;
            Server = info.ShareServer;
            IsDefault = info.IsDefault;
            IsNetwork = info.IsNetwork;
            PrintProcessor = info.PrintProcessor;
            DataType = info.DataType;
            WorkOffline = info.WorkOffline;
            Paused = info.Paused;
            // The field is set directly, not the property, so no change notification is raised
            // during construction.
            _jobCount = info.JobCount;
        }

        public string Name { get; private set; }
        public string PortName { get; private set; }
        public string DriverName { get; private set; }
        public string TypeText { get; private set; }
        public string StateText { get; private set; }
        public string Server { get; private set; }
        public bool IsDefault { get; private set; }
        public bool IsNetwork { get; private set; }
        public string PrintProcessor { get; private set; }
        public string DataType { get; private set; }
        public bool WorkOffline { get; private set; }
        public bool Paused { get; private set; }

        private int _jobCount;
        public int JobCount
        {
            get { return _jobCount; }
            // A real change to the job count also raises StateText2, so bindings on it read again.
            // StateText2 returns the StateText captured in the constructor.
            set { if (Set(ref _jobCount, value)) Raise("StateText2"); }
        }
        public string StateText2 { get { return StateText; } }
    }

    /// <summary>服务状态行。</summary>
    public class ServiceRow : ObservableObject
    {
        public ServiceRow(PrinterRepairAssistant.SystemApi.ServiceStatusInfo info)
        {
            Name = info.Name;
            DisplayName = info.DisplayName;
            StatusText = info.StatusText;
            StartModeText = info.StartModeText;
            Running = info.Running;
            Exists = info.Exists;
        }

        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public string StatusText { get; private set; }
        public string StartModeText { get; private set; }
        public bool Running { get; private set; }
        public bool Exists { get; private set; }

        /// <summary>
        /// A service that is not running gets WarningBrush, whatever Exists holds.
        /// </summary>
        public string StatusBrushKey { get { return Running ? "SuccessBrush" : "WarningBrush"; } }
    }

    /// <summary>驱动行。</summary>
    public class DriverRow : ObservableObject
    {
        public DriverRow(PrinterRepairAssistant.SystemApi.PrinterDriverInfo info)
        {
            Name = info.Name;
            Version = info.Version;
            Environment = info.Environment;
            DriverPath = info.DriverPath;
            IsInUse = info.IsInUse;
        }

        public string Name { get; private set; }
        public string Version { get; private set; }
        public string Environment { get; private set; }
        public string DriverPath { get; private set; }
        public bool IsInUse { get; private set; }

        /// <summary>
        /// A driver that is not in use is labelled as a leftover.
        /// </summary>
        public string UsageText { get { return IsInUse ? "使用中" : "未使用（残留）"; } }
    }
}
