/*
 * Sets up process-wide startup and error handling for the WPF application. At startup it hooks a
 * logger for non-UI thread exceptions, builds the shared services into AppServices and static
 * fields, logs environment details, applies the saved theme and shows the main window. It then
 * starts the device heartbeat and runs license initialization on a thread-pool task. Heartbeat
 * Blocked notifications are sent back to the UI thread before they reach the main view model.
 * UI-thread exceptions are logged, shown to the user and marked handled, so the process keeps
 * running.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.Services.Auth;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant
{
    public partial class App : Application
    {
        /// <summary>
        /// Created in InitServices and also published as AppServices.License; initialized
        /// asynchronously only after the main window is shown.
        /// </summary>
        private static LicenseService _license;
        private static DeviceHeartbeatService _heartbeat;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Hooked before services are built, so later exceptions on non-UI threads reach the
            // log.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            // Must come before the theme is applied and the window is created, because both read
            // AppServices entries that are filled in here.
            InitServices();

            Logger.Info("=================================================");
            Logger.Info("元来打印机修复助手 启动");
            Logger.Info("版本 {0}  OS: {1}  .NET: {2}  x64: {3}",
                VersionInfo.Display, OsInfo.ProductName, OsInfo.DotNetVersionText, Environment.Is64BitOperatingSystem);
            Logger.Info("管理员权限: {0}", AdminHelper.IsAdministrator());

            // Binds UiDispatcher to the application dispatcher, so later BeginInvoke calls from
            // background work run on the UI thread.
            UiDispatcher.Init(Application.Current.Dispatcher);
            AppServices.Theme.Apply(SettingsService.Current.Theme);

            var window = new MainWindow();
            MainWindow = window;
            window.Show();

            // Subscribed before Start so no Blocked notification is missed; the null-conditional
            // call does nothing while no main view model is registered.
            _heartbeat.Blocked += (s, args) =>
            {
                UiDispatcher.BeginInvoke(() =>
                {
                    AppServices.MainViewModel?.OnDeviceBlocked();
                });
            };
            _heartbeat.Start();

            // Fire-and-forget: the window is already up, and any failure is caught and logged as a
            // warning instead of surfacing as an unobserved task exception.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try { await _license.InitializeAsync(); }
                catch (Exception ex) { Logger.Warn("授权初始化异常: " + ex.Message); }
            });
        }

        private static void InitServices()
        {
            AppServices.Dialogs = new DialogService();
            AppServices.Theme = new ThemeService();

            _license = new LicenseService();
            AppServices.License = _license;
            _heartbeat = new DeviceHeartbeatService();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            Logger.Info("程序退出");
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Error("未处理异常: " + e.Exception);
            var sb = new StringBuilder();
            sb.AppendLine("程序出现未预期的错误：");
            sb.AppendLine(e.Exception.Message);
            sb.AppendLine();
            sb.AppendLine("详细信息已写入日志目录：");
            sb.AppendLine(AppPaths.Logs);
            MessageBox.Show(sb.ToString(), "元来打印机修复助手", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application alive after the message box
            // closes.
            e.Handled = true;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not guaranteed to be an Exception; in that case the raw object is
            // logged instead of a message.
            var ex = e.ExceptionObject as Exception;
            Logger.Error("非 UI 线程异常: " + (ex == null ? e.ExceptionObject : ex.Message));
        }
    }
}
