/*
 * Keeps backup sessions on disk as one folder per session under AppPaths.Backups, named by the
 * session id and holding manifest.json plus files that repair steps write there. Create makes the
 * folder, callers add entries to the in-memory BackupSession, and Save writes them to the
 * manifest. Load and List read manifests back, RestoreEngine uses Load to replay a session, and
 * Delete drops the whole folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core
{
    public static class BackupManager
    {
        public static BackupSession Create(string label)
        {
            // The id is the local time to the second, e.g. "20240102_030405"; a second session
            // created in the same second gets a "_2", "_3", ... suffix and a folder of its own.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss"), id = stamp;
            for (int n = 2; Directory.Exists(Path.Combine(AppPaths.Backups, id)); n++) id = stamp + "_" + n;
            // CreatedAt reads the clock a second time, so it can fall one second after the stamp
            // used in the id.
            var session = new BackupSession
            {
                Id = id,
                CreatedAt = DateTime.Now,
                Label = label,
                AppVersion = VersionInfo.Display
            };
            Directory.CreateDirectory(session.RootPath);
            Logger.Info("创建备份会话: {0} -> {1}", session.Id, session.RootPath);
            return session;
        }

        public static void Save(BackupSession session)
        {
            // A null session is ignored rather than throwing; otherwise the folder is recreated if
            // it was removed, and the manifest is overwritten with every entry so far.
            if (session == null) return;
            Directory.CreateDirectory(session.RootPath);
            File.WriteAllText(Path.Combine(session.RootPath, "manifest.json"),
                JsonConvert.SerializeObject(session, Formatting.Indented));
        }

        public static BackupSession Load(string id)
        {
            string manifest = Path.Combine(AppPaths.Backups, id, "manifest.json");
            // Returns null both when the manifest is missing and when it cannot be parsed;
            // Rollback reports either case as a missing or damaged session.
            if (!File.Exists(manifest)) return null;
            try { return JsonConvert.DeserializeObject<BackupSession>(File.ReadAllText(manifest)); }
            catch (Exception ex) { Logger.Error("读取备份清单失败: " + manifest, ex); return null; }
        }

        public static List<BackupSessionSummary> List()
        {
            var result = new List<BackupSessionSummary>();
            try
            {
                // If enumeration throws, the warning is logged and whatever was collected so far
                // is returned, which is empty when the backups folder is missing.
                foreach (var dir in Directory.GetDirectories(AppPaths.Backups))
                {
                    string manifest = Path.Combine(dir, "manifest.json");
                    BackupSession s = null;
                    if (File.Exists(manifest))
                    {
                        // A broken manifest is swallowed, so the folder still appears with its
                        // folder creation time, its folder name as label and a count of 0.
                        try { s = JsonConvert.DeserializeObject<BackupSession>(File.ReadAllText(manifest)); } catch {}
                    }
                    DirectoryInfo di = new DirectoryInfo(dir);
                    result.Add(new BackupSessionSummary
                    {
                        Id = di.Name,
                        CreatedAt = s == null ? di.CreationTime : s.CreatedAt,
                        Label = s == null ? di.Name : s.Label,
                        Count = s == null ? 0 : s.Entries.Count,
                        Size = DirectorySize(dir)
                    });
                }
            }
            catch (Exception ex) { Logger.Warn("枚举备份失败: " + ex.Message); }
            return result.OrderByDescending(x => x.CreatedAt).ToList();
        }

        public static bool Delete(string id)
        {
            try
            {
                string dir = Path.Combine(AppPaths.Backups, id);
                // Returns true also when the folder does not exist; false only when deletion
                // throws.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Logger.Info("已删除备份: " + id);
                return true;
            }
            catch (Exception ex) { Logger.Warn("删除备份失败: " + ex.Message); return false; }
        }

        /// <summary>把当前打印驱动清单快照落盘，作为驱动类操作前的备份。</summary>
        public static string SnapshotDriverList(BackupSession session)
        {
            // Writes one tab-separated line per driver: name, version, environment, driver path.
            // The result is logged as a DriverSnapshot entry with the full file path and line
            // count, which RestoreEngine treats as a record only, and it reaches disk only when
            // the caller later calls Save.
            string file = session.NewFile("drivers_before.txt");
            var lines = WmiApi.GetPrinterDrivers()
                .Select(d => string.Format("{0}\t{1}\t{2}\t{3}", d.Name, d.Version, d.Environment, d.DriverPath))
                .ToList();
            File.WriteAllLines(file, lines.ToArray());
            session.Add("DriverSnapshot", "驱动清单快照")
                .Set("file", file).Set("count", lines.Count);
            return file;
        }

        private static long DirectorySize(string dir)
        {
            // Sums file lengths recursively, manifest included; any IO or access error makes the
            // size 0 rather than a partial total.
            try { return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
            catch { return 0; }
        }
    }
}
