/*
 * Thin helpers over the Windows registry for HKLM and HKCU: reading values with null for anything
 * missing or unreadable, writing typed values, deleting values, exporting and importing through
 * reg.exe, and taking ownership with full control of a key. RegKind values are mapped to
 * RegistryValueKind, and string kind names are parsed, by the helpers at the bottom. Reads swallow
 * errors and return null, while SetValue lets its exceptions reach the caller.
 */
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// 注册表操作封装
    /// 同时支持 HKLM / HKCU
    /// </summary>
    public static class RegistryApi
    {
        public static RegistryKey GetHive(RegHive hive)
        {
            // Any hive value other than HKLM maps to HKCU.
            return hive == RegHive.HKLM ? Registry.LocalMachine : Registry.CurrentUser;
        }

        public static string HiveName(RegHive hive)
        {
            return hive == RegHive.HKLM ? "HKLM" : "HKCU";
        }

        public static bool KeyExists(RegHive hive, string path)
        {
            try
            {
                using (var k = GetHive(hive).OpenSubKey(path))
                {
                    return k != null;
                }
            }
            catch { return false; }
        }

        /// <summary>读取值，不存在返回 null</summary>
        public static object GetValue(RegHive hive, string path, string name)
        {
            try
            {
                using (var k = GetHive(hive).OpenSubKey(path))
                {
                    return k == null ? null : k.GetValue(name);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("读取注册表失败 {0}\\{1}\\{2}: {3}", HiveName(hive), path, name, ex.Message);
                return null;
            }
        }

        public static int? GetDword(RegHive hive, string path, string name)
        {
            var v = GetValue(hive, path, name);
            if (v == null) return null;
            // Values that do not fit an int are retried as unsigned and wrapped: a string
            // "4294967295" fails ToInt32, converts to uint, and the cast yields -1.
            try { return Convert.ToInt32(v); }
            catch
            {
                try { return (int)Convert.ToUInt32(v); }
                catch { return null; }
            }
        }

        public static string GetString(RegHive hive, string path, string name)
        {
            var v = GetValue(hive, path, name);
            return v == null ? null : Convert.ToString(v);
        }

        public static void SetValue(RegHive hive, string path, string name, object value, RegKind? kind)
        {
            // CreateSubKey builds any missing part of the path, so writing never depends on the
            // key existing beforehand.
            using (var k = GetHive(hive).CreateSubKey(path, true))
            {
                if (k == null)
                {
                    throw new InvalidOperationException("无法打开或创建注册表项: " + path);
                }
                if (kind.HasValue)
                {
                    k.SetValue(name, ConvertValue(value, kind.Value), ToNative(kind.Value));
                }
                else
                {
                    // 自动推断
                    k.SetValue(name, ConvertValue(value, GuessKind(value)), ToNative(GuessKind(value)));
                }
            }
        }

        public static void DeleteValue(RegHive hive, string path, string name)
        {
            try
            {
                using (var k = GetHive(hive).OpenSubKey(path, true))
                {
                    if (k == null) return;
                    // The name is looked up case-insensitively first, so deleting a value that
                    // does not exist is a silent no-op.
                    if (k.GetValueNames().ContainsInvariant(name))
                    {
                        k.DeleteValue(name, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("删除注册表值失败: " + ex.Message);
            }
        }

        /// <summary>导出整个子项到 .reg 文件</summary>
        public static bool Export(RegHive hive, string path, string file)
        {
            string full = HiveName(hive) + "\\" + path;
            // The path is prefixed with the short hive name that reg.exe expects, for example
            // HKLM\Software\X; /y overwrites an existing file.
            var r = ProcessRunner.Run("reg.exe", string.Format("export \"{0}\" \"{1}\" /y", full, file));
            return r.Success;
        }

        /// <summary>导入 .reg 文件</summary>
        public static bool Import(string file)
        {
            var r = ProcessRunner.Run("reg.exe", string.Format("import \"{0}\"", file));
            return r.Success;
        }

        /// <summary>为指定账户（默认当前用户）授予对某项的完全控制（带继承）并设为所有者，返回是否成功</summary>
        public static bool GrantFullControl(RegHive hive, string path, string account)
        {
            try
            {
                // The key is opened with just the rights needed to read and rewrite its DACL and
                // owner; without TakeOwnership, SetOwner would fail.
                using (var key = GetHive(hive).OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree,
                    RegistryRights.ReadKey | RegistryRights.ReadPermissions | RegistryRights.ChangePermissions | RegistryRights.TakeOwnership))
                {
                    if (key == null) return false;
                    // An empty account means the current process user; an account name that cannot
                    // be mapped throws, which is caught and reported as false.
                    var sid = string.IsNullOrEmpty(account)
                        ? WindowsIdentity.GetCurrent().User
                        : (new NTAccount(account)).Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;

                    // Only the sections that are changed are read; the audit section would need
                    // a privilege that is not requested.
                    var ac = key.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
                    var rule = new RegistryAccessRule(sid, RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow);
                    // ResetAccessRule first removes every existing rule for that SID, allow or
                    // deny, then adds the full-control rule.
                    ac.ResetAccessRule(rule);
                    ac.SetOwner(sid);
                    // Clearing protection lets the key keep inheriting entries from its parent
                    // rather than relying on the new rule alone.
                    ac.SetAccessRuleProtection(false, false);
                    key.SetAccessControl(ac);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("授予注册表权限失败: " + ex.Message);
                return false;
            }
        }

        #region 辅助

        public static RegKind ParseKind(string s)
        {
            // Blank input defaults to DWORD, whereas an unrecognized name falls back to String.
            if (string.IsNullOrWhiteSpace(s)) return RegKind.DWord;
            switch (s.Trim().ToUpperInvariant())
            {
                case "STRING": case "SZ": return RegKind.String;
                case "EXPANDSTRING": case "EXPAND_SZ": return RegKind.ExpandString;
                case "DWORD": case "DWORD32": return RegKind.DWord;
                case "QWORD": return RegKind.QWord;
                case "MULTISTRING": return RegKind.MultiString;
                case "BINARY": return RegKind.Binary;
                default: return RegKind.String;
            }
        }

        public static RegistryValueKind ToNative(RegKind k)
        {
            switch (k)
            {
                case RegKind.String: return RegistryValueKind.String;
                case RegKind.ExpandString: return RegistryValueKind.ExpandString;
                case RegKind.DWord: return RegistryValueKind.DWord;
                case RegKind.QWord: return RegistryValueKind.QWord;
                case RegKind.MultiString: return RegistryValueKind.MultiString;
                default: return RegistryValueKind.Binary;
            }
        }

        private static RegKind GuessKind(object v)
        {
            if (v is int || v is uint) return RegKind.DWord;
            if (v is long || v is ulong) return RegKind.QWord;
            if (v is byte[]) return RegKind.Binary;
            if (v is string[]) return RegKind.MultiString;
            return RegKind.String;
        }

        private static object ConvertValue(object v, RegKind kind)
        {
            switch (kind)
            {
                case RegKind.DWord: return Convert.ToInt32(v);
                case RegKind.QWord: return Convert.ToInt64(v);
                case RegKind.MultiString:
                    // A plain string is split on semicolons, so "a;b" is stored as the two strings
                    // "a" and "b".
                    return v as string[] ?? Convert.ToString(v).Split(new[] { ';' });
                case RegKind.Binary:
                    return v as byte[] ?? (object)Convert.ToString(v);
                default: return Convert.ToString(v);
            }
        }

        #endregion
    }

    static class StringArrayExt
    {
        /// <summary>
        /// Used for registry value names, which Windows compares without regard to case.
        /// </summary>
        public static bool ContainsInvariant(this string[] array, string value)
        {
            foreach (var x in array)
                if (string.Equals(x, value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
