using System;
using System.IO;
using Newtonsoft.Json;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Services
{
    /// <summary>用户设置（settings.json）。</summary>
    public class AppSettings
    {
        public bool ConfirmBeforeRepair { get; set; } = true;
        public string LastServer { get; set; }
        public string LastProbeHost { get; set; }
        public string LastLoginAccount { get; set; }
        public string Theme { get; set; } = "Light";

        /// <summary>授权服务器地址。</summary>
        public string ApiBaseUrl { get; set; } = "http://localhost:5080/";

        /// <summary>
        /// The licence check is always on: this is neither read from nor written to the file.
        /// </summary>
        [JsonIgnore]
        public bool LicenseEnabled { get { return true; } }
    }

    /// <summary>
    /// Loads settings.json under AppPaths.Root on first read; a missing or broken file gives the
    /// defaults.
    /// </summary>
    public static class SettingsService
    {
        private static readonly object _sync = new object();
        private static AppSettings _current;

        private static string FilePath { get { return Path.Combine(AppPaths.Root, "settings.json"); } }

        public static AppSettings Current
        {
            get { lock (_sync) { return _current ?? (_current = Load()); } }
        }

        /// <summary>Writes the current settings; failures are logged, never thrown.</summary>
        public static void Save()
        {
            try
            {
                string json = JsonConvert.SerializeObject(Current, Formatting.Indented);
                lock (_sync) { File.WriteAllText(FilePath, json); }
            }
            catch (Exception ex) { Logger.Warn("保存设置失败: " + ex.Message); }
        }

        private static AppSettings Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new AppSettings();
                return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            }
            catch (Exception ex)
            {
                Logger.Warn("读取设置失败，使用默认设置: " + ex.Message);
                return new AppSettings();
            }
        }
    }
}
