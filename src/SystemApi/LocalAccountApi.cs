/*
 * Reads and changes local account settings and related sharing options. It runs net, PowerShell,
 * WMIC or dism as child processes and parses their text output, and reads or writes the forceguest
 * registry value directly. The bool? queries return null when the tool fails or the expected
 * Chinese or English line is missing, and the setters return false on failure. Password-expiry
 * reads and writes try PowerShell first and fall back to WMIC. Account names pass through NetArg,
 * PsLiteral or WqlLiteral before they are placed in a command line.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// 本地账户操作
    /// </summary>
    public static class LocalAccountApi
    {
        /// <summary>
        /// 账户是否可用
        /// </summary>
        public static bool? IsAccountActive(string account)
        {
            // The net user output is parsed line by line by its localized label, not by column
            // position.
            var r = ProcessRunner.Run("net", "user " + NetArg(account), 30000, true, false);
            if (!r.Success || string.IsNullOrWhiteSpace(r.Output))
            {
                return null;
            }

            // 中文「帐户启用        Yes」/ 英文「Account active      Yes」
            foreach (var raw in r.Output.Split('\n'))
            {
                var line = raw.Trim();
                // Both the 帐 and 账 spellings of the Chinese label are accepted.
                if (!line.StartsWith("帐户启用", StringComparison.OrdinalIgnoreCase)
                    && !line.StartsWith("账户启用", StringComparison.OrdinalIgnoreCase)
                    && !line.StartsWith("Account active", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The first matching line decides: an ending of Yes or 是 gives true, and any other
                // ending gives false.
                return line.EndsWith("Yes", StringComparison.OrdinalIgnoreCase)
                       || line.EndsWith("是", StringComparison.OrdinalIgnoreCase);
            }

            // The command ran but printed no account-active line.
            return null;
        }

        /// <summary>
        /// 启用 / 禁用账户
        /// </summary>
        public static bool SetAccountActive(string account, bool active)
        {
            var r = ProcessRunner.Run("net", string.Format("user {0} /active:{1}", NetArg(account), active ? "yes" : "no"), 30000, true, false);
            // Success comes only from the process result; the account state is not read back.
            if (r.Success)
            {
                Logger.Info("账户 {0} 已{1}", account, active ? "启用" : "禁用");
            }
            else
            {
                Logger.Warn("设置账户状态失败: " + account + " " + r.Output);
            }
            return r.Success;
        }

        /// <summary>
        /// 密码永不过期（null = 查询失败）
        /// </summary>
        public static bool? GetPasswordNeverExpires(string account)
        {
            // The script prints PNE=True when PasswordExpires is null, meaning there is no expiry
            // date, and prints NONE when the user is not found.
            var r = ProcessRunner.RunPowerShell(
                "$ErrorActionPreference='SilentlyContinue';$u = Get-LocalUser -Name '" + PsLiteral(account) + "' -ErrorAction SilentlyContinue;if ($u -ne $null) { 'PNE=' + ($u.PasswordExpires -eq $null) } else { 'NONE' }",
                60000);
            if (r.Success && !string.IsNullOrWhiteSpace(r.Output))
            {
                foreach (var raw in r.Output.Split('\n'))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("PNE=", StringComparison.OrdinalIgnoreCase))
                    {
                        // 4 is the length of "PNE=".
                        return line.Substring(4).Equals("True", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }

            // PowerShell 无结果时回退到 WMIC
            var wmic = ProcessRunner.Run("wmic", "useraccount where \"name='" + WqlLiteral(account) + "'\" get PasswordExpires /value", 60000, true, false);
            // WMIC is also used when PowerShell printed NONE or no PNE line. If WMIC fails too or
            // prints nothing, the answer is unknown.
            if (!wmic.Success || string.IsNullOrWhiteSpace(wmic.Output))
            {
                return null;
            }
            foreach (var raw in wmic.Output.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("PasswordExpires=", StringComparison.OrdinalIgnoreCase))
                {
                    // WMIC reports whether the password expires, so the value is inverted:
                    // PasswordExpires=TRUE gives false and FALSE gives true.
                    return !line.Substring("PasswordExpires=".Length).Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                }
            }

            return null;
        }

        /// <summary>
        /// 用户不能更改密码（null = 查询失败）
        /// </summary>
        public static bool? GetCannotChangePassword(string account)
        {
            var r = ProcessRunner.Run("net", "user " + NetArg(account), 30000, true, false);
            if (!r.Success || string.IsNullOrWhiteSpace(r.Output))
            {
                return null;
            }

            foreach (var raw in r.Output.Split('\n'))
            {
                var line = raw.Trim();
                // Contains is used, so the label may sit anywhere in the line.
                if (line.Contains("用户可以更改密码") || line.Contains("User may change password"))
                {
                    // The label asks whether the user may change the password, so the answer is
                    // inverted: Yes gives false.
                    return !(line.EndsWith("Yes", StringComparison.OrdinalIgnoreCase)
                             || line.EndsWith("是", StringComparison.OrdinalIgnoreCase));
                }
            }

            return null;
        }

        /// <summary>
        /// 设置密码永不过期
        /// </summary>
        public static bool SetPasswordNeverExpires(string account, bool never)
        {
            // Get-LocalUser runs first so that a missing user prints NONE instead of raising an
            // error from Set-LocalUser.
            var ps = ProcessRunner.RunPowerShell(
                "$ErrorActionPreference='SilentlyContinue';$u = Get-LocalUser -Name '" + PsLiteral(account) + "' -ErrorAction SilentlyContinue;if ($u -ne $null) { Set-LocalUser -Name '" + PsLiteral(account) + "' -PasswordNeverExpires " + (never ? "$true" : "$false") + " -ErrorAction Stop; 'OK' } else { 'NONE' }",
                60000);
            // Any output containing OK counts as success. A NONE result or a Set-LocalUser error,
            // which stops the script before OK, falls back to WMIC.
            var ok = ps.Success && ps.Output.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0;
            if (ok)
            {
                Logger.Info("账户 {0} 密码永不过期={1}", account, never);
                return true;
            }

            // PowerShell 失败时回退到 WMIC
            var r = ProcessRunner.Run("wmic", "useraccount where \"name='" + WqlLiteral(account) + "'\" set PasswordExpires=" + (never ? "FALSE" : "TRUE"), 60000, true, false);
            // WMIC counts as done only if the process succeeds and its output contains SUCCESS.
            // never=true writes PasswordExpires=FALSE.
            ok = r.Success && r.Output.IndexOf("SUCCESS", StringComparison.OrdinalIgnoreCase) >= 0;
            if (ok)
            {
                Logger.Info("账户 {0} 密码永不过期={1}（wmic）", account, never);
            }
            else
            {
                Logger.Warn("设置密码永不过期失败: " + account + " ps=[" + ps.Output + "] wmic=[" + r.Output + "]");
            }

            return ok;
        }

        /// <summary>
        /// 设置用户不能更改密码
        /// </summary>
        public static bool SetCannotChangePassword(string account, bool cannot)
        {
            // The flag is inverted: cannot=true passes /passwordchg:no.
            var arg = string.Format("user {0} /passwordchg:{1}", NetArg(account), cannot ? "no" : "yes");
            var r = ProcessRunner.Run("net", arg, 30000, true, false);
            if (r.Success)
            {
                Logger.Info("账户 {0} 用户不能更改密码={1}", account, cannot);
            }
            else
            {
                Logger.Warn("设置不能更改密码失败: " + account + " " + r.Output);
            }
            return r.Success;
        }

        /// <summary>
        /// 读取 forceguest（读取失败返回 -1）
        /// </summary>
        public static int GetForceGuest()
        {
            try
            {
                // Opened read-only; a missing key gives -1.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa"))
                {
                    if (key == null) return -1;
                    // GetValue falls back to -1 when the value is absent. A value Convert cannot
                    // turn into an int lands in the catch and also gives -1.
                    return Convert.ToInt32(key.GetValue("forceguest", -1));
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// 设置 forceguest
        /// </summary>
        public static void SetForceGuest(int value)
        {
            try
            {
                // Opened writable, and an access failure lands in the catch. A missing key is
                // passed over without logging.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa", true))
                {
                    if (key != null)
                    {
                        key.SetValue("forceguest", value, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the caller gets no result and must call GetForceGuest to
                // confirm the change.
                Logger.Warn("设置 forceguest 失败: " + ex.Message);
            }
        }

        /// <summary>
        /// SMB1 状态（服务器 + 客户端）
        /// </summary>
        public static string Smb1Status()
        {
            // Prints a ServerEnableSMB1Protocol= line and a Feature= line for whichever query
            // returns something. The process result is not checked, only the output.
            var r = ProcessRunner.RunPowerShell(
                "$ErrorActionPreference='SilentlyContinue';$cfg = Get-SmbServerConfiguration;if ($cfg) { 'ServerEnableSMB1Protocol=' + $cfg.EnableSMB1Protocol };$f = Get-WindowsOptionalFeature -Online -FeatureName SMB1Protocol;if ($f) { 'Feature=' + $f.State }",
                120000);
            if (!string.IsNullOrWhiteSpace(r.Output))
            {
                // Lines are joined with "; ". Only Environment.NewLine sequences are replaced, so
                // bare line feeds stay.
                return r.Output.Trim().Replace(Environment.NewLine, "; ");
            }

            // Neither query produced any output.
            return "未知";
        }

        /// <summary>
        /// 启用 SMB1 兼容支持
        /// </summary>
        public static bool EnableSmb1()
        {
            // Checked before any process starts, so without elevation neither PowerShell nor dism
            // runs.
            if (!AdminHelper.IsAdministrator())
            {
                Logger.Warn("启用 SMB1 需要管理员权限，当前进程未提权");
                return false;
            }

            // Turns on the server SMB1 setting and enables the optional feature only if it is not
            // already Enabled. It then allows insecure guest logons on the client. Only the first
            // two steps use -ErrorAction Stop. Timeout is 300000 ms.
            var r = ProcessRunner.RunPowerShell(
                "$ErrorActionPreference='SilentlyContinue';"
                + "Set-SmbServerConfiguration -EnableSMB1Protocol $true -Force -ErrorAction Stop;"
                + "$f = Get-WindowsOptionalFeature -Online -FeatureName SMB1Protocol -ErrorAction SilentlyContinue;"
                + "if ($f -and $f.State -ne 'Enabled') { "
                + " Enable-WindowsOptionalFeature -Online -FeatureName SMB1Protocol -All -NoRestart -ErrorAction Stop | Out-Null;"
                + "};"
                + "$c = Get-SmbClientConfiguration -ErrorAction SilentlyContinue;"
                + "if ($c) { Set-SmbClientConfiguration -EnableInsecureGuestLogons $true -Force -ErrorAction SilentlyContinue }",
                300000);

            // PowerShell 失败时改用 dism.exe（服务器配置或功能启用出错会中止脚本，使其失败）
            if (!r.Success)
            {
                Logger.Info("PowerShell 启用 SMB1 未成功，改用 dism.exe 重试");
                // The fallback only enables the optional feature; it does not repeat the server
                // setting or the guest-logon change from the script.
                var dism = ProcessRunner.Run("dism.exe", "/Online /Enable-Feature /FeatureName:SMB1Protocol /All /NoRestart", 300000, true, true);
                return dism.Success;
            }

            return true;
        }

        /// <summary>
        /// 共享列表
        /// </summary>
        public static List<string> Shares()
        {
            var result = new List<string>();
            // Blank lines, dash separators and header or completion lines (Chinese or English) are
            // dropped. Each remaining row is returned whole, with all its columns.
            var r = ProcessRunner.Run("net", "share", 30000, true, false);
            foreach (var raw in r.Output.Split('\n'))
            {
                var line = raw.Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith("-")
                    || line.StartsWith("共享名", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("Share name", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("命令成功", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("The command completed", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                result.Add(line);
            }
            return result;
        }

        /// <summary>命令行中的账户名（加引号）</summary>
        private static string NetArg(string account)
        {
            // Embedded double quotes are removed, not escaped, so the quoted argument cannot be
            // closed early. Null gives an empty quoted string.
            return "\"" + (account ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }

        /// <summary>PowerShell 单引号字符串中的账户名</summary>
        private static string PsLiteral(string account)
        {
            // Doubling a single quote escapes it inside a PowerShell single-quoted string. The
            // typographic left and right single quotes are doubled too, since PowerShell also
            // treats them as quotes. Example: a'b becomes a''b.
            return (account ?? string.Empty)
                .Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019");
        }

        /// <summary>WQL 单引号字符串中的账户名</summary>
        private static string WqlLiteral(string account)
        {
            // Backslashes are doubled first, so the backslashes added before quotes are not
            // doubled again: a\b'c becomes a\\b\'c. Double quotes are dropped because the where
            // clause sits inside a double-quoted argument.
            return (account ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\"", string.Empty);
        }
    }
}
