/*
 * Wraps cmdkey.exe to list, look up, add and delete stored Windows credentials. List runs cmdkey
 * /list and turns its English or Chinese labelled text into CredentialInfo records. It gathers
 * Target, Type and User lines and emits a record at each new Target and at the end. Has matches a
 * host against that list after Normalize. Add and Delete pass a target reduced by Bare straight to
 * cmdkey and never consult List. Every call starts a new cmdkey process, and success comes from
 * its exit code.
 */
using System;
using System.Collections.Generic;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.SystemApi
{
    public class CredentialInfo
    {
        public string Target { get; set; }
        public string Type { get; set; }
        public string User { get; set; }
        public override string ToString() { return $"{Target} [{Type}] {User}"; }
    }

    // 基于 cmdkey.exe 的凭据管理器封装。
    public static class CredentialApi
    {
        // 列出所有 Windows 凭据（Generic / DomainPassword / Certificate ...）
        public static List<CredentialInfo> List()
        {
            var list = new List<CredentialInfo>();
            // The last argument, false, keeps Run from writing the command line and its result to
            // the debug log.
            CommandResult r = ProcessRunner.Run("cmdkey.exe", "/list", 30000, true, false);
            if (string.IsNullOrWhiteSpace(r.Output)) return list;
            string cur = null, type = null, user = null;
            foreach (string raw in r.Output.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("目标:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("Target:", StringComparison.OrdinalIgnoreCase))
                {
                    // A new Target line closes the previous entry, so Type and User lines seen
                    // before the first Target are discarded by this Flush.
                    Flush(list, ref cur, ref type, ref user);
                    cur = ValueAfter(line, ':');
                    // A value such as "Domain:target=SRV01" becomes "SRV01": the marker sits at
                    // index 7, and everything from index 14 on is kept. Values without the marker
                    // stay whole.
                    int a = cur.IndexOf("target=", StringComparison.OrdinalIgnoreCase);
                    if (!string.IsNullOrEmpty(cur) && a >= 0)
                        cur = cur.Substring(a + 7).Trim();
                }
                else if (line.StartsWith("类型:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("Type:", StringComparison.OrdinalIgnoreCase))
                    type = ValueAfter(line, ':');
                else if (line.StartsWith("用户:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("User:", StringComparison.OrdinalIgnoreCase))
                    user = ValueAfter(line, ':');
            }
            // Emits the last entry, which no later Target line would close.
            Flush(list, ref cur, ref type, ref user);
            return list;
        }

        // 指定主机名是否存在匹配的凭据（按 Domain\Name Name）
        public static bool Has(string target)
        {
            string key = Normalize(target);
            // Runs cmdkey /list again on every call. \host\ and host both normalize to HOST and
            // match case-insensitively.
            return List().Exists(c => string.Equals(Normalize(c.Target), key, StringComparison.OrdinalIgnoreCase));
        }

        // 规范化凭据目标：无论输入 "host" 还是 "\host"，都只返回 "host"。
        // 去掉首尾空白与首尾反斜杠。
        private static string Bare(string target)
        {
            if (string.IsNullOrEmpty(target)) return string.Empty;
            return target.Trim().TrimStart('\\').TrimEnd('\\');
        }

        // 新增 Windows 凭据：cmdkey /add:host /user:head\user /pass:pwd
        public static bool Add(string target, string user, string password)
        {
            string t = Bare(target);
            if (string.IsNullOrEmpty(t)) return false;
            // The user and the password are quoted, so a user name with spaces stays one argument.
            string args = $"/add:{t} /user:\"{user}\" /pass:\"{(password ?? string.Empty)}\"";
            // Success means cmdkey exited with 0 within 30 seconds. On failure, cmdkey's message
            // from r.Output is logged.
            CommandResult r = ProcessRunner.Run("cmdkey.exe", args, 30000, true, false);
            if (r.Success) Logger.Info("已添加凭据: {0} ({1})", t, user);
            else Logger.Warn("添加凭据失败: " + t + " -> " + r.Output);
            return r.Success;
        }

        // 删除 Windows 凭据：cmdkey /delete:host
        public static bool Delete(string target)
        {
            string t = Bare(target);
            if (string.IsNullOrEmpty(t)) return false;
            CommandResult r = ProcessRunner.Run("cmdkey.exe", "/delete:" + t, 30000, true, false);
            if (r.Success) Logger.Info("已删除凭据: " + t);
            return r.Success;
        }

        // 规范化目标，方便比较：去掉反斜杠、转大写
        public static string Normalize(string target)
        {
            if (string.IsNullOrEmpty(target)) return string.Empty;
            // Unlike Bare, this folds case and does not trim whitespace, e.g. \srv01\ gives SRV01.
            return target.TrimStart('\\').TrimEnd('\\').ToUpperInvariant();
        }

        private static void Flush(List<CredentialInfo> list, ref string target, ref string type, ref string user)
        {
            // Entries without a target are dropped. All three fields are cleared so the next entry
            // starts empty.
            if (!string.IsNullOrEmpty(target))
                list.Add(new CredentialInfo { Target = target, Type = type, User = user });
            target = null; type = null; user = null;
        }

        private static string ValueAfter(string line, char c)
        {
            int i = line.IndexOf(c);
            // Returns the trimmed text after the first separator, so later colons survive. A line
            // without one yields an empty string, never null.
            return i >= 0 ? line.Substring(i + 1).Trim() : string.Empty;
        }
    }
}
