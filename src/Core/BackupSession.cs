/*
 * Defines what a backup manifest holds. A session keeps its BackupEntry records in order, and each
 * record is a kind plus string key/value data that RestoreEngine reads back per kind.
 * BackupManager.List builds the summary row for each folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core
{
    /// <summary>单条"可撤销"记录，只保存还原所需的最小信息。</summary>
    public class BackupEntry
    {
        public string Kind { get; set; }        // RegistryValue / ServiceStart / FirewallGroup ...
        public string Description { get; set; } // 人类可读
        public DateTime Time { get; set; }
        /// <summary>任意键值对，由各类活动自行约定。</summary>
        public Dictionary<string, string> Data { get; set; }

        public BackupEntry()
        {
            // Keys match case-insensitively, so Get("File") finds a value that was set as "file".
            Data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Time = DateTime.Now;
        }

        public string Get(string key) { string v; return Data.TryGetValue(key, out v) ? v : null; }
        /// <summary>
        /// Values are stored as Convert.ToString text and the entry is returned for chaining.
        /// Set("count", 3) stores "3" and Set("existed", true) stores "True", the spelling
        /// RestoreEngine compares against.
        /// </summary>
        public BackupEntry Set(string key, object value) { Data[key] = value == null ? null : Convert.ToString(value); return this; }
    }

    /// <summary>一次会话 = 一组"本次有效操作"的备份，可整体回滚。</summary>
    public class BackupSession
    {
        public string Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Label { get; set; }
        public string AppVersion { get; set; }
        public List<BackupEntry> Entries { get; set; }

        public BackupSession() { Entries = new List<BackupEntry>(); }

        /// <summary>
        /// Not serialized: the folder path is rebuilt from Id and AppPaths.Backups on each read.
        /// </summary>
        [JsonIgnore] public string RootPath { get { return Path.Combine(AppPaths.Backups, Id); } }
        [JsonIgnore] public int Count { get { return Entries.Count; } }

        public string NewFile(string fileName)
        {
            // Ensures the session folder exists but creates no file; callers write to the returned
            // path themselves.
            Directory.CreateDirectory(RootPath);
            return Path.Combine(RootPath, fileName);
        }

        public BackupEntry Add(string kind, string description)
        {
            var e = new BackupEntry { Kind = kind, Description = description };
            // Entries keep insertion order, and rollback undoes them last to first, so each entry
            // should be added in the order its change is made.
            Entries.Add(e);
            return e;
        }

        public string SummaryText { get { return string.Format("{0:yyyy-MM-dd HH:mm:ss}  {1}  ({2} 项)", CreatedAt, Label, Entries.Count); } }
    }

    public class BackupSessionSummary
    {
        public string Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Label { get; set; }
        public int Count { get; set; }
        public long Size { get; set; }   // 占用字节数
        public string Display { get { return string.Format("{0:yyyy-MM-dd HH:mm:ss} | {1} | {2} 项", CreatedAt, Label, Count); } }
    }
}
