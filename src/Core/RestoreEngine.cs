/*
 * Undoes a saved backup session. Rollback loads the manifest through BackupManager.Load, walks its
 * entries from last to first and hands each one to ApplyRollback, which dispatches on Kind and
 * reads the strings that BackupEntry.Set stored. A failing or throwing entry does not stop the
 * walk; it goes into the result lines and makes Success false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core
{
    public class RestoreResult
    {
        public bool Success { get; set; }
        public List<string> Lines { get; set; }
        public bool RequiresRestart { get; set; }
        public string Message { get; set; }
        public RestoreResult() { Lines = new List<string>(); }
    }

    public static class RestoreEngine
    {
        /// <summary>按条目逆序回滚一个会话。返回分行的执行结果。</summary>
        public static RestoreResult Rollback(string sessionId)
        {
            var result = new RestoreResult();
            var session = BackupManager.Load(sessionId);
            if (session == null)
            {
                result.Success = false;
                result.Message = "备份会话不存在或清单已损坏";
                return result;
            }

            Logger.Info("开始回滚会话 {0}（{1}）：共 {2} 项", session.Id, session.Label, session.Entries.Count);

            bool allOk = true;
            // Reverse order lets the oldest recorded state win when several entries touch the same
            // thing. If entry 0 saved old value 1 before setting 2, and entry 1 saved 2 before
            // setting 3, the walk restores 2 and then 1, ending at 1.
            for (int i = session.Entries.Count - 1; i >= 0; i--)
            {
                var entry = session.Entries[i];
                string line = "[" + entry.Kind + "] " + entry.Description;
                try
                {
                    bool ok = ApplyRollback(entry, session);
                    // &= keeps allOk false once any entry has failed.
                    allOk &= ok;
                    result.Lines.Add(line + (ok ? "  -> 已还原" : "  -> 失败"));
                }
                catch (Exception ex)
                {
                    Logger.Warn("回滚异常: " + ex.Message);
                    result.Lines.Add(line + "  -> 异常: " + ex.Message);
                    allOk = false;
                }
            }
            result.Success = allOk;
            // Set even when every entry is record-only or the session is empty.
            result.RequiresRestart = true;
            result.Message = allOk
                ? string.Format("已回滚 {0} 项改动，建议重启电脑或重启打印服务", session.Entries.Count)
                : "部分项目回滚失败，请查看日志";
            Logger.Info(result.Message);
            return result;
        }

        private static bool ApplyRollback(BackupEntry entry, BackupSession session)
        {
            switch (entry.Kind)
            {
                case "RegistryImport":
                {
                    string file = Resolve(session, entry.Get("file"));
                    // A missing file name gives a null path, for which File.Exists is false, so
                    // the entry fails without calling Import.
                    return File.Exists(file) && RegistryApi.Import(file);
                }
                case "RegistryValue":
                {
                    RegHive hive = ParseHive(entry.Get("hive"));
                    string path = entry.Get("path");
                    string name = entry.Get("name");
                    // An existed value other than "True" means the value was absent before the
                    // change, so undoing it deletes the value instead of writing one back.
                    if (!string.Equals(entry.Get("existed"), "True", StringComparison.OrdinalIgnoreCase))
                    {
                        RegistryApi.DeleteValue(hive, path, name);
                        return true;
                    }
                    RegistryApi.SetValue(hive, path, name, entry.Get("value"), RegistryApi.ParseKind(entry.Get("kind")));
                    return true;
                }
                case "RegistryValueDeleted":
                    RegistryApi.SetValue(ParseHive(entry.Get("hive")), entry.Get("path"), entry.Get("name"),
                        entry.Get("value"), RegistryApi.ParseKind(entry.Get("kind")));
                    return true;
                case "ServiceStart":
                {
                    StartMode m;
                    // The stored old mode is parsed case-insensitively into StartMode; a missing
                    // or unparsable value fails the entry without touching the service.
                    if (!Enum.TryParse(entry.Get("oldMode"), true, out m)) return false;
                    return ServiceApi.SetStartMode(entry.Get("name"), m);
                }
                case "ServiceState":
                {
                    string name = entry.Get("name");
                    // Returns the service to its recorded state, started if it was running and
                    // stopped otherwise, with 30000 as the wait argument.
                    if (!string.Equals(entry.Get("wasRunning"), "True", StringComparison.OrdinalIgnoreCase))
                        return ServiceApi.Stop(name, 30000);
                    return ServiceApi.Start(name, 30000);
                }
                case "ServiceSd":
                {
                    string name = entry.Get("name");
                    string sddl = entry.Get("sddl");
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(sddl)) return false;
                    return ServiceApi.SetServiceSddl(name, sddl);
                }
                case "FirewallGroup":
                {
                    // Any value other than "True", including a missing one, restores the group as
                    // disabled.
                    bool enabled = string.Equals(entry.Get("enabled"), "True", StringComparison.OrdinalIgnoreCase);
                    return FirewallApi.SetGroupEnabled(entry.Get("group"), enabled);
                }
                case "GuestState":
                {
                    string acct = entry.Get("account");
                    bool active = string.Equals(entry.Get("active"), "True", StringComparison.OrdinalIgnoreCase);
                    bool ok = LocalAccountApi.SetAccountActive(acct, active);
                    string exp = entry.Get("expires");
                    // The two password flags are applied only when recorded, skipping empty or
                    // "Unknown". Each result is folded into ok, so any failed call fails the
                    // entry.
                    if (!string.IsNullOrEmpty(exp) && !string.Equals(exp, "Unknown", StringComparison.OrdinalIgnoreCase))
                        ok &= LocalAccountApi.SetPasswordNeverExpires(acct, string.Equals(exp, "True", StringComparison.OrdinalIgnoreCase));
                    string pc = entry.Get("passwordchg");
                    if (!string.IsNullOrEmpty(pc) && !string.Equals(pc, "Unknown", StringComparison.OrdinalIgnoreCase))
                        ok &= LocalAccountApi.SetCannotChangePassword(acct, string.Equals(pc, "True", StringComparison.OrdinalIgnoreCase));
                    return ok;
                }
                case "ForceGuest":
                    if (!ExistedFlag(entry))
                    {
                        RegistryApi.DeleteValue(RegHive.HKLM, @"SYSTEM\CurrentControlSet\Control\Lsa", "forceguest");
                        return true;
                    }
                    // A non-numeric value makes Convert.ToInt32 throw, which Rollback catches and
                    // reports for this entry; a missing value converts to 0.
                    LocalAccountApi.SetForceGuest(Convert.ToInt32(entry.Get("value")));
                    return true;
                case "Credential":
                    if (ExistedFlag(entry))
                        return CredentialApi.Add(entry.Get("target"), entry.Get("user"), string.Empty);
                    CredentialApi.Delete(entry.Get("target"));
                    return true;
                case "LsaRight":
                {
                    // 只撤销我们主动授予的权限；原本就有的那条要补回去
                    string sid = entry.Get("sid");
                    string right = entry.Get("right");
                    if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(right)) return false;
                    if (!ExistedFlag(entry)) return LsaApi.RemoveRight(sid, right);
                    return LsaApi.AddRight(sid, right);
                }
                case "QueueFiles":
                    SpoolApi.RestoreQueueFiles(Resolve(session, entry.Get("dir")));
                    return true;
                case "Command":
                    // Runs the stored undo command line with a 120 second limit; the entry
                    // succeeds when the run reports success.
                    return ProcessRunner.RunCmd(entry.Get("undo"), 120 * 1000).Success;
                case "DriverSnapshot":
                case "Info":
                    return true; // 纯记录，无需还原
                default:
                    // Unknown kinds are only logged and count as restored, so they never make
                    // Success false.
                    Logger.Warn("未知回滚类型: " + entry.Kind);
                    return true;
            }
        }

        private static bool ExistedFlag(BackupEntry entry)
        {
            return string.Equals(entry.Get("existed"), "True", StringComparison.OrdinalIgnoreCase);
        }

        private static string Resolve(BackupSession session, string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            // Absolute paths, such as those built by NewFile, are used as they are when the file
            // exists. Any other value is joined to the session folder, so "a.reg" becomes
            // Backups\<id>\a.reg.
            return File.Exists(file) ? file : Path.Combine(session.RootPath, file);
        }

        public static RegHive ParseHive(string hive)
        {
            // Only "HKCU", in any case, selects HKCU; every other value, null included, falls back
            // to HKLM.
            return string.Equals(hive, "HKCU", StringComparison.OrdinalIgnoreCase) ? RegHive.HKCU : RegHive.HKLM;
        }
    }
}
