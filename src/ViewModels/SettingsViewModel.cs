/*
 * Drives the settings and about page: theme choice, the confirm-before-repair option, the backup
 * list with rollback and delete, knowledge-base reload, and read-only paths and version text.
 * Backup work runs on worker threads, and every change it makes to Backups or StatusMessage goes
 * back through UiDispatcher. ConfirmBeforeRepair reaches SettingsService only when the save
 * command runs. The constructor starts a backup load without awaiting it, so Backups fills shortly
 * after creation.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Core.Knowledge;
using PrinterRepairAssistant.Core.Repair;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.Services.Auth;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.ViewModels
{
    /// <summary>设置 / 关于页视图模型。</summary>
    public class SettingsViewModel : ObservableObject
    {
        private BackupSessionSummary _selectedBackup;
        private bool _confirmBeforeRepair;
        private string _statusMessage = string.Empty;

        public SettingsViewModel()
        {
            Backups = new ObservableCollection<BackupSessionSummary>();
            // A copy of the stored value. Toggling the property changes only this field until
            // SaveSettings writes it back.
            _confirmBeforeRepair = SettingsService.Current.ConfirmBeforeRepair;

            SetThemeCommand = new RelayCommand(o =>
                AppServices.Theme.Apply(Convert.ToString(o)));
            LoadBackupsCommand = new AsyncRelayCommand(o => LoadBackupsAsync());
            RollbackCommand = new AsyncRelayCommand(o => RollbackAsync(),
                o => SelectedBackup != null);
            DeleteBackupCommand = new AsyncRelayCommand(o => DeleteBackupAsync(),
                o => SelectedBackup != null);
            OpenFolderCommand = new RelayCommand(o => OpenFolder(Convert.ToString(o)));
            ReloadKnowledgeCommand = new RelayCommand(o => ReloadKnowledge());
            SaveSettingsCommand = new RelayCommand(o => SaveSettings());

            LoadBackupsAsync();
        }

        public ObservableCollection<BackupSessionSummary> Backups { get; private set; }

        public BackupSessionSummary SelectedBackup
        {
            get { return _selectedBackup; }
            set { Set(ref _selectedBackup, value); }
        }

        public bool IsDark
        {
            // Compared without regard to case, so "dark" also counts. Any other theme name, or
            // null, makes IsLight true.
            get { return string.Equals(AppServices.Theme.Current, "Dark", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsLight
        {
            get { return !IsDark; }
        }

        public bool ConfirmBeforeRepair
        {
            get { return _confirmBeforeRepair; }
            set { Set(ref _confirmBeforeRepair, value); }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set { Set(ref _statusMessage, value); }
        }

        /// <summary>
        /// Tries three sources in turn and swallows each one's exceptions. It uses the entry
        /// assembly's location when that is non-empty, then the main module's file name, and
        /// finally the base directory, which is a folder rather than the executable.
        /// </summary>
        public string ExePath
        {
            get
            {
                try
                {
                    var asm = System.Reflection.Assembly.GetEntryAssembly();
                    if (asm != null && !String.IsNullOrEmpty(asm.Location))
                        return asm.Location;
                }
                catch { }
                try
                {
                    return System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                }
                catch { }
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        public string ExeFolderPath
        {
            get
            {
                // When ExePath has fallen back to the base directory, this returns that directory
                // itself: C:\App\ gives C:\App, because only the part after the last separator is
                // dropped. Any path error yields null.
                try { return Path.GetDirectoryName(ExePath); }
                catch { return null; }
            }
        }

        public string KnowledgeSource
        {
            get { return ErrorCodeRepository.Source ?? "未加载"; }
        }

        public string KnowledgeCount
        {
            get { return ErrorCodeRepository.Entries.Count + " 条"; }
        }

        public string VersionText
        {
            get { return VersionInfo.Display; }
        }

        public string AppDataPath
        {
            get { return AppPaths.Root; }
        }

        public ICommand SetThemeCommand { get; private set; }
        public ICommand LoadBackupsCommand { get; private set; }
        public ICommand RollbackCommand { get; private set; }
        public ICommand DeleteBackupCommand { get; private set; }
        public ICommand OpenFolderCommand { get; private set; }
        public ICommand ReloadKnowledgeCommand { get; private set; }
        public ICommand SaveSettingsCommand { get; private set; }

        public Task LoadBackupsAsync()
        {
            return Task.Run(() =>
            {
                // Fetched on the worker thread. Only the copy into Backups and the count message
                // run on the UI thread.
                var list = BackupManager.List();
                UiDispatcher.Invoke(() =>
                {
                    Backups.Clear();
                    foreach (var b in list) Backups.Add(b);
                    StatusMessage = string.Format("共 {0} 条备份记录", list.Count);
                });
            });
        }

        private async Task RollbackAsync()
        {
            // The selection is captured before the awaits, so changing SelectedBackup while the
            // license check or dialog is open does not change which session is rolled back.
            var session = SelectedBackup;
            if (session == null) return;

            // The gate reports its own messages through StatusMessage. A false result ends the
            // rollback before any confirmation is asked.
            if (!await LicenseGate.AllowAsync(m => StatusMessage = m)) return;

            if (!AppServices.Dialogs.Confirm("一键回滚",
                    "确定把系统还原到该备份记录之前的状态吗？",
                    session.Display))
                return;

            await Task.Run(() =>
            {
                // Runs off the UI thread. The dialog appends at most the first 30 result lines
                // after a blank line, so a long log is cut short.
                var result = RestoreEngine.Rollback(session.Id);
                UiDispatcher.Invoke(() =>
                {
                    StatusMessage = result.Message;
                    AppServices.Dialogs.ShowInfo("回滚结果",
                        result.Message + Environment.NewLine + Environment.NewLine +
                        string.Join(Environment.NewLine, result.Lines.Take(30)));
                });
            });
        }

        private Task DeleteBackupAsync()
        {
            var session = SelectedBackup;
            // With no selection this returns an already completed task, so the async command
            // finishes without doing any work.
            if (session == null) return Task.FromResult(0);
            return Task.Run(() =>
            {
                BackupManager.Delete(session.Id);
                // The reload goes through LoadBackupsCommand and is not awaited, so this task
                // completes before the refreshed list arrives.
                UiDispatcher.Invoke(() => LoadBackupsCommand.Execute(null));
            });
        }

        private void ReloadKnowledge()
        {
            // Both stores are reloaded before the raise, so the bound text and the status message
            // show the new source and entry count.
            ErrorCodeRepository.Reload();
            RepairItemRegistry.Reload();
            Raise("KnowledgeSource", "KnowledgeCount");
            StatusMessage = string.Format("知识库已重载：{0}（{1}）", KnowledgeSource, KnowledgeCount);
        }

        private void SaveSettings()
        {
            // The page value is copied into SettingsService.Current before Save is called; until
            // then the stored setting keeps its old value.
            SettingsService.Current.ConfirmBeforeRepair = ConfirmBeforeRepair;
            SettingsService.Save();
            StatusMessage = "设置已保存";
        }

        /// <summary>
        /// A null or empty path does nothing, and Convert.ToString turns a null command parameter
        /// into an empty string. A missing directory is created before explorer opens it, and any
        /// failure is only logged.
        /// </summary>
        private static void OpenFolder(string path)
        {
            try
            {
                if (String.IsNullOrEmpty(path)) return;
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = path })?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Warn("打开目录失败: " + ex.Message);
            }
        }
    }
}
