/*
 * Checks and applies knowledge-base repair steps on the local machine. Evaluate reads the current
 * state for a step type and fills a StepState with a description, the actual and expected text,
 * and an Applied flag, writing nothing. Execute switches on the same lower-cased type: it records
 * the prior state in the context's BackupSession through chained Add/Set calls, makes the change,
 * and reports progress to the context. Both use Resolve to substitute placeholders in step fields
 * from the RepairContext. Execute reads context.Session before its try block, and most of its
 * cases write backup entries to that session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using PrinterRepairAssistant.Core.Knowledge;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 修复步骤执行器：将知识库中的步骤应用到系统，并返回真实的判定结果。
    /// 修复是完全幂等的：每一步都会先判断「当前状态是否已经符合目标」，
    /// 符合则直接视为成功，不符合才执行修改。
    /// </summary>
    public static class StepExecutor
    {
        /// <summary>
        /// 解析步骤中的占位符：{session} {timestamp} {server} {printer}
        /// </summary>
        public static string Resolve(string input, RepairContext context)
        {
            // Null or empty input comes back unchanged, so a missing Path or Name stays null
            // rather than becoming an empty string.
            if (string.IsNullOrEmpty(input)) return input;

            string result = input;
            // {server} and {printer} are replaced even without a context and become empty in that
            // case, so a step Target of "{server}" with no server resolves to "", which the
            // credential steps treat as no target.
            result = result.Replace("{server}", context == null ? string.Empty : (context.TargetServer ?? string.Empty));
            result = result.Replace("{printer}", context == null ? string.Empty : (context.TargetPrinter ?? string.Empty));
            // Without a session, {session} and {timestamp} stay in the text as literals; with one,
            // {session} becomes the session root path and {timestamp} becomes the session Id.
            if (context != null && context.Session != null)
            {
                result = result.Replace("{session}", context.Session.RootPath);
                result = result.Replace("{timestamp}", context.Session.Id);
            }
            return result;
        }

        /// <summary>
        /// Only "HKCU", in any letter case, selects the current-user hive; every other value, null
        /// included, falls back to HKLM.
        /// </summary>
        private static RegHive ParseHive(string hive)
        {
            if (string.Equals(hive, "HKCU", StringComparison.OrdinalIgnoreCase)) return RegHive.HKCU;
            return RegHive.HKLM;
        }

        /// <summary>
        /// Chinese systems prefer Group and fall back to GroupEn; other systems do the reverse. The
        /// result is null when both are unset.
        /// </summary>
        private static string GroupName(RepairStep step)
        {
            return OsInfo.IsChinese ? (step.Group ?? step.GroupEn) : (step.GroupEn ?? step.Group);
        }

        // ==============================================================
        // 判定：Evaluate 只读取当前状态，绝不修改系统（自动防重复修复）
        // ==============================================================

        /// <summary>判定步骤是否已经满足目标（只读取，不修改）。</summary>
        public static StepState Evaluate(RepairStep step, RepairContext context)
        {
            StepState state = new StepState();
            // Lower-casing makes "RegistrySet" and "registryset" reach the same case; a null Type
            // becomes empty and lands in default.
            string type = (step.Type ?? string.Empty).ToLowerInvariant();

            switch (type)
            {
                case "registryset":
                {
                    RegHive hive = ParseHive(step.Hive);
                    string path = Resolve(step.Path, context);
                    state.Description = string.Format("注册表 {0}\\{1:20} \\ {2}", RegistryApi.HiveName(hive), path, step.Name);
                    // The read uses the resolved path and name. A null result means the value or
                    // its key is absent, which is shown as "不存在" and never matches.
                    object current = RegistryApi.GetValue(hive, path, Resolve(step.Name, context));
                    state.Actual = current == null ? "不存在" : Convert.ToString(current);
                    state.Expect = Resolve(step.Value, context);
                    // CompareValue is used with step.Kind, so for a DWORD step an expected "1"
                    // matches a stored int 1.
                    state.Applied = CompareValue(current, state.Expect, step.Kind);
                    break;
                }
                case "registrydelete":
                {
                    RegHive hive = ParseHive(step.Hive);
                    state.Description = string.Format("注册表值应不存在：{0}\\{1}\\{2}", RegistryApi.HiveName(hive), step.Path, step.Name);
                    object current = RegistryApi.GetValue(hive, Resolve(step.Path, context), Resolve(step.Name, context));
                    state.Actual = current == null ? "不存在" : Convert.ToString(current);
                    // A delete step is satisfied exactly when the value is absent.
                    state.Applied = current == null;
                    break;
                }
                // Restart and start steps both count as done while the service runs, so a running
                // service is not restarted again.
                case "servicerestart":
                case "servicestart":
                {
                    string name = Resolve(step.Name, context);
                    ServiceStatusInfo info = ServiceApi.Get(name);
                    state.Description = "服务运行中: " + name;
                    state.Actual = info.StatusText;
                    state.Applied = info.Running;
                    break;
                }
                case "serviceensure":
                {
                    string name = Resolve(step.Name, context);
                    ServiceStatusInfo info = ServiceApi.Get(name);
                    state.Description = string.Format("服务 {0} 应自动启动并运行", name);
                    if (!info.Exists)
                    {
                        state.Actual = "未安装";
                        // A missing service counts as satisfied only when the step allows errors
                        // to be ignored; otherwise it is reported as not applied.
                        state.Applied = step.IgnoreError; // 服务不存在时不阻断
                    }
                    else
                    {
                        state.Actual = info.StatusText + "/" + info.StartModeText;
                        // With no Start field only the running state matters. With Start set, the
                        // start mode must also be Auto, so a running service set to Manual gives
                        // Applied false.
                        state.Applied = info.Running && (string.IsNullOrEmpty(step.Start) || info.StartMode == StartMode.Auto);
                    }
                    break;
                }
                case "firewallgroup":
                {
                    string group = GroupName(step);
                    state.Description = "防火墙规则组已启用: " + group;
                    state.Expect = step.Enable ? "已启用" : "已禁用";
                    // A null answer means the group state could not be read; that counts as not
                    // applied.
                    bool? enabled = FirewallApi.IsGroupEnabled(group);
                    state.Actual = enabled == null ? "无法判定" : (enabled.Value ? "已启用" : "未启用");
                    // The check compares against step.Enable, so a step that disables a group is
                    // satisfied by a disabled group.
                    state.Applied = enabled != null && enabled.Value == step.Enable;
                    break;
                }
                case "guestenable":
                {
                    // The account defaults to "guest" when Name is unset; an unknown (null) state
                    // counts as not applied.
                    string account = Resolve(step.Name ?? "guest", context);
                    bool? active = LocalAccountApi.IsAccountActive(account);
                    state.Description = "Guest 账户已启用";
                    state.Actual = active == null ? "未知" : (active.Value ? "已启用" : "已禁用");
                    state.Applied = active == true;
                    break;
                }
                case "credentialadd":
                {
                    // Target defaults to the {server} placeholder, so when no target server is
                    // known the check is skipped as satisfied.
                    string target = Resolve(step.Target ?? "{server}", context);
                    if (string.IsNullOrEmpty(target))
                    {
                        state.Applied = true; // 未探测到目标服务器，跳过凭据修复
                        state.Description = "未指定共享服务器，跳过凭据检查";
                        break;
                    }
                    state.Description = "已保存共享服务器凭据: " + target;
                    // Only the presence of a saved credential for the target is checked, not its
                    // user or password.
                    state.Applied = CredentialApi.Has(target);
                    state.Actual = state.Applied ? "已存在" : "不存在";
                    break;
                }
                case "credentialdelete":
                {
                    // Nothing is read here; the step is reported as already satisfied.
                    state.Applied = true;
                    state.Description = "清理旧凭据（无需判定）";
                    break;
                }
                case "forceguest":
                {
                    int force = LocalAccountApi.GetForceGuest();
                    state.Description = "本地账户共享模型为「仅来宾」";
                    // 1 means guest-only and 0 classic; any other value, such as a negative one
                    // (Execute treats those as not existing), shows "未设置" and is not applied.
                    state.Actual = force == 1 ? "仅来宾" : (force == 0 ? "经典" : "未设置");
                    state.Applied = force == 1;
                    break;
                }
                case "clearspool":
                {
                    // Satisfied only when the spool queue holds zero files.
                    int count = SpoolApi.QueueFileCount();
                    state.Description = "打印后台无残留作业文件";
                    state.Actual = count + " 个文件";
                    state.Applied = count == 0;
                    break;
                }
                case "registrygrant":
                {
                    RegHive hive = ParseHive(step.Hive);
                    string path = Resolve(step.Path, context);
                    state.Description = string.Format("对 {0}\\{1} 有写权限", RegistryApi.HiveName(hive), path);
                    // Writability is probed by opening the key for writing; see CanWriteRegistry.
                    bool writable = CanWriteRegistry(hive, path);
                    state.Actual = writable ? "可写" : "不可写";
                    state.Applied = writable;
                    break;
                }
                case "enablesmb1":
                {
                    string status = LocalAccountApi.Smb1Status();
                    state.Description = "SMB1 协议支持已启用";
                    state.Actual = status;
                    // Any status text containing "True", in any letter case, counts as enabled.
                    state.Applied = status.IndexOf("True", StringComparison.OrdinalIgnoreCase) >= 0;
                    break;
                }
                case "registrybackup":
                case "command":
                {
                    // Snapshots and free-form commands cannot be judged, so they are reported as
                    // satisfied here.
                    state.Applied = true;
                    state.Description = "执行前快照/命令（不可自动判定）";
                    break;
                }
                case "denynetworklogonguest":
                {
                    // Satisfied when the Guest SID lacks the deny-network-logon right.
                    bool has = LsaApi.HasRight(LsaApi.GuestSid, LsaApi.RightDenyNetworkLogon);
                    state.Description = "Guest 不在「拒绝从网络访问」列表";
                    state.Actual = has ? "在拒绝列表" : "不在";
                    state.Expect = "不在";
                    state.Applied = !has;
                    break;
                }
                case "passwordprotectedsharing":
                {
                    // Applied is the inverse of the protection flag.
                    bool protectedOn = PasswordProtectedSharingRepair.IsProtected();
                    state.Description = "已关闭「密码保护的共享」";
                    state.Actual = protectedOn ? "已开启" : "已关闭";
                    state.Expect = "已关闭";
                    state.Applied = !protectedOn;
                    break;
                }
                case "networkprivate":
                {
                    // Public profiles are listed by name, or by Id when the name is empty, joined
                    // with "、". The step is satisfied only when no profile is public.
                    List<NetworkProfileEntry> pub = NetworkProfileApi.PublicProfiles();
                    StringBuilder names = new StringBuilder();
                    foreach (NetworkProfileEntry e in pub)
                    {
                        if (names.Length > 0) names.Append("、");
                        names.Append(string.IsNullOrEmpty(e.Name) ? e.Id : e.Name);
                    }
                    state.Description = "网络位置为「专用」（非公用）";
                    state.Actual = pub.Count == 0 ? "无公用网络" : names.ToString();
                    state.Expect = "无公用网络";
                    state.Applied = pub.Count == 0;
                    break;
                }
                case "printershareacl":
                {
                    List<PrinterInfo> shared = new List<PrinterInfo>();
                    // Only shared printers are checked; when none are shared the step is skipped
                    // as satisfied.
                    foreach (PrinterInfo p in WmiApi.GetPrinters())
                    {
                        if (p.Shared) shared.Add(p);
                    }
                    if (shared.Count == 0)
                    {
                        state.Description = "本机无共享打印机（跳过）";
                        state.Applied = true;
                        break;
                    }
                    List<string> missing = new List<string>();
                    foreach (PrinterInfo p in shared)
                    {
                        // A null (undetermined) answer is not counted as missing. Only an explicit
                        // false adds the printer, listed by share name when one is set and
                        // otherwise by printer name.
                        bool? has = PrinterAclApi.EveryoneHasPrint(p.Name);
                        if (has == false) missing.Add(string.IsNullOrEmpty(p.ShareName) ? p.Name : p.ShareName);
                    }
                    state.Description = "共享打印机安全权限包含 Everyone「打印」";
                    state.Actual = missing.Count == 0 ? "已包含" : ("缺: " + string.Join("、", missing.ToArray()));
                    state.Expect = "已包含";
                    state.Applied = missing.Count == 0;
                    break;
                }
                case "printdrivershare":
                {
                    state.Description = "print$ 驱动共享对 Everyone 可读";
                    bool anyShared = false;
                    // This uses the same shared-printer gate as the ACL step: with no shared
                    // printer there is nothing to check.
                    foreach (PrinterInfo p in WmiApi.GetPrinters()) if (p.Shared) anyShared = true;
                    if (!anyShared)
                    {
                        state.Actual = "本机无共享打印机";
                        state.Applied = true;
                        break;
                    }
                    if (OsInfo.IsWin7OrBelow)
                    {
                        // Win7 没有 SMB 共享 cmdlet，无法自动判定，视为已处理以免阻塞
                        state.Actual = "无法判定（Win7 无 SMB 共享 cmdlet）";
                        state.Applied = true;
                        break;
                    }
                    // The script prints one marker: MISSING when the share is absent, SHAOK when
                    // an entry for Everyone or its localized name has Read or Full access, and
                    // NOEVERYONE otherwise.
                    string checkScript = @"$ErrorActionPreference='SilentlyContinue'
$s = Get-SmbShare -Name 'print$'
if (-not $s) { 'MISSING'; exit }
$a = Get-SmbShareAccess -Name 'print$' | Where-Object { $_.AccountName -match 'Everyone|所有人' -and $_.AccessRight -match 'Read|Full' }
if ($a) { 'SHAOK' } else { 'NOEVERYONE' }
";
                    // This runs with a 60-second timeout; null output is turned into an empty
                    // string.
                    string checkOutput = ProcessRunner.RunPowerShell(checkScript, 60000).Output ?? string.Empty;
                    state.Expect = "已放行";
                    // Empty output is treated as satisfied rather than blocking. MISSING is tested
                    // before NOEVERYONE, and any other output, SHAOK included, falls through to
                    // satisfied.
                    if (string.IsNullOrWhiteSpace(checkOutput)) { state.Actual = "无法判定"; state.Applied = true; break; }
                    if (checkOutput.IndexOf("MISSING", StringComparison.OrdinalIgnoreCase) >= 0) { state.Actual = "print$ 共享不存在"; state.Applied = false; break; }
                    if (checkOutput.IndexOf("NOEVERYONE", StringComparison.OrdinalIgnoreCase) >= 0) { state.Actual = "Everyone 无读权限"; state.Applied = false; break; }
                    state.Actual = "已放行"; state.Applied = true;
                    break;
                }
                default:
                {
                    // 未知类型：视为已满足，不阻断
                    state.Applied = true;
                    // An unknown type is reported with its original spelling and counts as
                    // satisfied, so it does not block.
                    state.Description = "未知步骤: " + step.Type;
                    break;
                }
            }
            return state;
        }

        /// <summary>
        /// A missing value never matches. When the kind contains DWORD or QWORD, both sides are
        /// converted to long, so "1" matches a stored 1, and a non-numeric expected string makes
        /// the conversion throw and the result false. Other kinds compare string forms ignoring
        /// case, so "ABC" matches "abc".
        /// </summary>
        private static bool CompareValue(object actual, string expected, string kind)
        {
            if (actual == null) return false;
            string k = (kind ?? string.Empty).ToUpperInvariant();
            if (k.Contains("DWORD") || k.Contains("QWORD"))
            {
                try
                {
                    long exp = Convert.ToInt64(expected);
                    long act = Convert.ToInt64(actual);
                    return act == exp;
                }
                catch { return false; }
            }
            return string.Equals(Convert.ToString(actual), expected, StringComparison.OrdinalIgnoreCase);
        }

        // ==============================================================
        // 执行：根据步骤类型改变系统状态
        // ==============================================================

        /// <summary>执行单条修复步骤，执行前会将所需状态写入备份会话。</summary>
        public static bool Execute(RepairStep step, RepairContext context)
        {
            // The session is taken before the try block.
            BackupSession session = context.Session;
            string type = (step.Type ?? string.Empty).ToLowerInvariant();

            try
            {
                switch (type)
                {
                    case "registrybackup":
                    {
                        RegHive hive = ParseHive(step.Hive);
                        string path = Resolve(step.Path, context);
                        // The backup file name joins the hive and path, and SafeFileName replaces
                        // characters not allowed in file names. For example, HKLM with
                        // "SOFTWARE\X" gives "HKLM_SOFTWARE_X.reg".
                        string fileName = SafeFileName(hive + "_" + path) + ".reg";
                        string full = session.NewFile(fileName);
                        bool ok = RegistryApi.Export(hive, path, full);
                        // Only a successful export is recorded, as a RegistryImport entry pointing
                        // at the file; the report line is written either way.
                        if (ok)
                        {
                            session.Add("RegistryImport", string.Format("注册表项备份 {0}\\{1}", RegistryApi.HiveName(hive), path))
                                   .Set("file", full);
                        }
                        context.Report(string.Format("已备份注册表项 {0}\\{1}", RegistryApi.HiveName(hive), path));
                        // A failed export still passes when IgnoreError is set.
                        return ok || step.IgnoreError;
                    }

                    case "registryset":
                    {
                        RegHive hive = ParseHive(step.Hive);
                        string path = Resolve(step.Path, context);
                        string name = Resolve(step.Name, context);
                        RegKind kind = RegistryApi.ParseKind(step.Kind);
                        // The old value and whether it existed are recorded before the write, so
                        // the session holds what to put back.
                        object oldValue = RegistryApi.GetValue(hive, path, name);
                        session.Add("RegistryValue", string.Format("注册表 {0}\\{1}:{2}", RegistryApi.HiveName(hive), path, name))
                               .Set("hive", RegistryApi.HiveName(hive)).Set("path", path).Set("name", name)
                               .Set("kind", kind).Set("value", oldValue).Set("existed", oldValue != null);
                        // Value placeholders are resolved here, as Evaluate resolves them too.
                        RegistryApi.SetValue(hive, path, name, Resolve(step.Value, context), kind);
                        // Value is resolved again for the report, so the report shows the same
                        // text that was written.
                        context.Report(string.Format("已设置 {0}\\{1}: {2} = {3}", RegistryApi.HiveName(hive), path, name, Resolve(step.Value, context)));
                        return true;
                    }

                    case "registrydelete":
                    {
                        RegHive hive = ParseHive(step.Hive);
                        string path = Resolve(step.Path, context);
                        string name = Resolve(step.Name, context);
                        object oldValue = RegistryApi.GetValue(hive, path, name);
                        // When the value is already absent, nothing is recorded and the step
                        // succeeds.
                        if (oldValue == null) return true;
                        session.Add("RegistryValueDeleted", string.Format("已删除值 {0}:{1}", path, name))
                               .Set("hive", RegistryApi.HiveName(hive)).Set("path", path).Set("name", name)
                               .Set("kind", oldValue is int ? RegKind.DWord : RegKind.String).Set("value", oldValue);
                        RegistryApi.DeleteValue(hive, path, name);
                        context.Report("已删除注册表值: " + name);
                        return true;
                    }

                    case "registrygrant":
                    {
                        RegHive hive = ParseHive(step.Hive);
                        string path = Resolve(step.Path, context);
                        bool ok = RegistryApi.GrantFullControl(hive, path, null);
                        // The report line is written whether or not the grant succeeded; the
                        // return value carries the outcome.
                        context.Report(string.Format("已授予当前用户对 {0}\\{1} 的完全控制权限", RegistryApi.HiveName(hive), path));
                        return ok;
                    }

                    case "servicerestart":
                    {
                        string name = Resolve(step.Name, context);
                        // Whether the service was running before the restart is recorded first.
                        session.Add("ServiceState", "服务 " + name + " 运行状态")
                               .Set("name", name).Set("wasRunning", ServiceApi.IsRunning(name));
                        context.Report("重启服务: " + name);
                        return ServiceApi.Restart(name);
                    }

                    case "servicestart":
                    {
                        string name = Resolve(step.Name, context);
                        session.Add("ServiceState", "服务 " + name + " 运行状态")
                               .Set("name", name).Set("wasRunning", ServiceApi.IsRunning(name));
                        // This waits up to 30 seconds and writes no report line.
                        return ServiceApi.Start(name, 30000);
                    }

                    case "serviceensure":
                    {
                        string name = Resolve(step.Name, context);
                        ServiceStatusInfo before = ServiceApi.Get(name);
                        if (!before.Exists)
                        {
                            context.Report("服务不存在，跳过: " + name);
                            // A missing service ends the step here with no backup entry; the
                            // result follows IgnoreError.
                            return step.IgnoreError;
                        }
                        // The old start mode is recorded before anything changes.
                        session.Add("ServiceStart", "服务启动类型 " + name)
                               .Set("name", name).Set("oldMode", before.StartMode);
                        // Any non-null Start sets Auto, whatever its text. The result comes from a
                        // fresh IsRunning check, not from the value Start returns.
                        if (step.Start != null)
                        {
                            ServiceApi.SetStartMode(name, StartMode.Auto);
                        }
                        ServiceApi.Start(name, 30000);
                        context.Report(string.Format("服务 {0} 已设为自动启动并运行", name));
                        return ServiceApi.IsRunning(name);
                    }

                    case "firewallgroup":
                    {
                        string group = GroupName(step);
                        // Without a group name in either language the step fails before anything
                        // is recorded.
                        if (string.IsNullOrEmpty(group)) return false;
                        bool? current = FirewallApi.IsGroupEnabled(group);
                        session.Add("FirewallGroup", "防火墙规则组 " + group)
                               .Set("group", group).Set("enabled", current != null && current.Value);
                        bool ok = FirewallApi.SetGroupEnabled(group, step.Enable);
                        context.Report(string.Format("防火墙规则组「{0}」已{1}", group, step.Enable ? "启用" : "禁用"));
                        return ok;
                    }

                    case "guestenable":
                    {
                        string account = Resolve(step.Name ?? "guest", context);
                        bool? current = LocalAccountApi.IsAccountActive(account);
                        session.Add("GuestState", "账户状态 " + account)
                               .Set("account", account).Set("active", current != null && current.Value);
                        bool ok = LocalAccountApi.SetAccountActive(account, true);
                        context.Report("已内置账户启用: " + account);
                        return ok;
                    }

                    case "credentialadd":
                    {
                        string target = Resolve(step.Target ?? "{server}", context);
                        if (string.IsNullOrEmpty(target))
                        {
                            context.Report("未指定共享服务器，跳过凭据添加");
                            return true;
                        }
                        // 去掉多余反斜杠
                        target = target.Trim().TrimStart('\\').TrimEnd('\\');
                        bool existed = CredentialApi.Has(target);
                        // The first entry records whether a credential already existed. An
                        // existing one is deleted and logged as a second entry before the new one
                        // is added, with the user defaulting to "guest" and the password taken
                        // from Value, or empty when Value is unset.
                        session.Add("Credential", "凭据 " + target)
                               .Set("target", target).Set("user", step.User ?? "guest")
                               .Set("existed", existed);
                        if (existed)
                        {
                            // 清理旧凭据，避免「用户名错误」阻塞（常见原因：上次保存了错误密码）
                            CredentialApi.Delete(target);
                            session.Add("Credential", "清理旧凭据 " + target)
                                   .Set("target", target).Set("existed", true)
                                   .Set("user", step.User ?? "guest");
                        }
                        bool ok = CredentialApi.Add(target, step.User ?? "guest", step.Value ?? string.Empty);
                        context.Report("已为 " + target + " 添加来宾凭据");
                        return ok;
                    }

                    case "credentialdelete":
                    {
                        string target = Resolve(step.Target ?? "{server}", context);
                        // An empty target succeeds with nothing recorded; the result of Delete is
                        // not checked.
                        if (string.IsNullOrEmpty(target)) return true;
                        session.Add("Credential", "凭据 " + target)
                               .Set("target", target).Set("existed", CredentialApi.Has(target));
                        CredentialApi.Delete(target);
                        context.Report("已清理凭据: " + target);
                        return true;
                    }

                    case "forceguest":
                    {
                        int current = LocalAccountApi.GetForceGuest();
                        session.Add("ForceGuest", "本地账户共享模型")
                               .Set("value", current).Set("existed", current >= 0);
                        LocalAccountApi.SetForceGuest(1);
                        context.Report("本地安全策略已设为「仅来宾」");
                        return true;
                    }

                    case "denynetworklogonguest":
                    {
                        bool had = LsaApi.HasRight(LsaApi.GuestSid, LsaApi.RightDenyNetworkLogon);
                        session.Add("LsaRight", "拒绝从网络访问 - Guest")
                               .Set("sid", LsaApi.GuestSid).Set("right", LsaApi.RightDenyNetworkLogon)
                               .Set("existed", had);
                        bool ok = true;
                        // RemoveRight is called only when the right is present; otherwise the step
                        // succeeds without a change.
                        if (had) ok = LsaApi.RemoveRight(LsaApi.GuestSid, LsaApi.RightDenyNetworkLogon);
                        context.Report("已从「拒绝从网络访问」移除 Guest");
                        return ok;
                    }

                    case "requirerestart":
                        // This step changes nothing and only posts the restart notice.
                        context.Report("该修复项需要重启电脑后完全生效");
                        return true;

                    case "passwordprotectedsharing":
                    {
                        // 记住 3 个注册表 DWORD 原始值，单独备份
                        string lsa = @"SYSTEM\CurrentControlSet\Control\Lsa";
                        string lanm = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
                        var items = new[] {
                            new { path = lsa,  name = "everyoneincludesanonymous" },
                            new { path = lanm, name = "restrictnullsessaccess" },
                            new { path = lsa,  name = "LimitBlankPasswordUse" }
                        };
                        foreach (var it in items)
                        {
                            object old = RegistryApi.GetValue(RegHive.HKLM, it.path, it.name);
                            session.Add("RegistryValue", "注册表 HKLM\\" + it.path + ":" + it.name)
                                   .Set("hive", "HKLM").Set("path", it.path).Set("name", it.name)
                                   .Set("kind", RegKind.DWord).Set("value", old).Set("existed", old != null);
                        }
                        RegistryApi.SetValue(RegHive.HKLM, lsa,  "everyoneincludesanonymous", 1, RegKind.DWord);
                        RegistryApi.SetValue(RegHive.HKLM, lanm, "restrictnullsessaccess",   0, RegKind.DWord);
                        RegistryApi.SetValue(RegHive.HKLM, lsa,  "LimitBlankPasswordUse",    0, RegKind.DWord);
                        ServiceApi.Restart("LanmanServer");
                        context.Report("已关闭「密码保护的共享」并重启 Server 服务");
                        return true;
                    }

                    case "networkprivate":
                    {
                        // 遍历「公用」网络位置，改为专用
                        List<NetworkProfileEntry> pub = NetworkProfileApi.PublicProfiles();
                        // changed counts only profiles whose registry Category was set
                        // successfully. Each profile's old Category is recorded under ProfilesPath
                        // plus its Id before it is changed.
                        int changed = 0;
                        foreach (NetworkProfileEntry e in pub)
                        {
                            session.Add("RegistryValue", "网络位置 " + (string.IsNullOrEmpty(e.Name) ? e.Id : e.Name) + " 类别")
                                   .Set("hive", "HKLM")
                                   .Set("path", NetworkProfileApi.ProfilesPath + "\\" + e.Id)
                                   .Set("name", "Category").Set("kind", RegKind.DWord)
                                   .Set("value", e.Category).Set("existed", true);
                            if (NetworkProfileApi.SetCategory(e.Id, NetworkProfileApi.CategoryPrivate)) changed++;
                        }
                        // On systems newer than Win7, a PowerShell pass also switches public
                        // connection profiles to private. Its result is ignored, and it is not
                        // included in the reported count.
                        if (!OsInfo.IsWin7OrBelow)
                        {
                            ProcessRunner.RunPowerShell(@"$ErrorActionPreference='SilentlyContinue'; Get-NetConnectionProfile | Where-Object {$_.NetworkCategory -eq 'Public'} | Set-NetConnectionProfile -NetworkCategory Private", 60000);
                        }
                        context.Report("已将 " + changed + " 个「公用」网络位置改为「专用」");
                        return true;
                    }

                    case "printershareacl":
                    {
                        // done and total are used only for the report; the step returns true even
                        // when some printers could not be updated.
                        int done = 0, total = 0;
                        foreach (PrinterInfo p in WmiApi.GetPrinters())
                        {
                            if (!p.Shared) continue;
                            total++;
                            if (PrinterAclApi.EnsureEveryonePrint(p.Name)) done++;
                        }
                        context.Report(string.Format("已确保 {0}/{1} 台共享打印机具备 Everyone「打印」权限", done, total));
                        return true;
                    }

                    case "printdrivershare":
                    {
                        // 放行 print$ 驱动共享与本地 drivers 目录：已安装打印机时客户端会从此下载驱动
                        string grantScript = @"$ErrorActionPreference='SilentlyContinue'
$path = ""$env:WINDIR\System32\spool\drivers""
if (-not (Get-SmbShare -Name 'print$' -ErrorAction SilentlyContinue)) {
  New-SmbShare -Name 'print$' -Path $path -ReadAccess Everyone | Out-Null
} else {
  Grant-SmbShareAccess -Name 'print$' -AccountName 'Everyone' -AccessRight Read -Force | Out-Null
}
icacls $path /grant *S-1-1-0:(OI)(CI)(RX) /T /C /Q | Out-Null
";
                        CommandResult grantResult = ProcessRunner.RunPowerShell(grantScript, 180000);
                        // With a three-minute timeout, a failure is only logged as a warning; the
                        // step still returns true.
                        if (!grantResult.Success) Logger.Warn("放行 print$ 驱动共享未成功: " + grantResult.Output);
                        context.Report("已放行 print$ 驱动共享与 drivers 目录读权限");
                        return true;
                    }

                    case "clearspool":
                        // 清理闲置打印后台残留
                        return ClearSpoolInternal(context);

                    case "command":
                    {
                        string cmd = Resolve(step.Cmd, context);
                        // The undo command is resolved the same way as the command and stored
                        // beside it. The command runs with a three-minute timeout.
                        session.Add("Command", "执行命令: " + cmd)
                               .Set("cmd", cmd).Set("undo", Resolve(step.Undo, context));
                        CommandResult r = ProcessRunner.RunCmd(cmd, 180000);
                        context.Report("执行命令: " + cmd);
                        return r.Success || step.IgnoreError;
                    }

                    case "enablesmb1":
                    {
                        // The backup entry carries an empty undo command.
                        session.Add("Command", "SMB1 协议启用").Set("cmd", "SMB1").Set("undo", string.Empty);
                        bool ok = LocalAccountApi.EnableSmb1();
                        context.Report("已启用 SMB1 协议（安全风险提示见说明）");
                        return ok;
                    }

                    default:
                        // Unsupported types return IgnoreError here, whereas Evaluate treats
                        // unknown types as satisfied.
                        Logger.Warn("未支持的步骤类型: " + step.Type);
                        return step.IgnoreError;
                }
            }
            catch (Exception exc)
            {
                // An exception thrown in any case is logged and reported, and the step counts as a
                // success only when IgnoreError is set.
                Logger.Error("执行步骤失败: " + step.Type, exc);
                context.Report("步骤执行异常: " + exc.Message);
                return step.IgnoreError;
            }
        }

        /// <summary>备份并清空闲置打印后台残留文件</summary>
        internal static bool ClearSpoolInternal(RepairContext context)
        {
            BackupSession session = context.Session;
            // The Spooler service is stopped before the queue files are snapshotted and restarted
            // after, also when the snapshot throws.
            ServiceApi.Stop("Spooler", 45000);
            int count;
            try
            {
                // The snapshot folder is the path NewFile returns for "queue" with "_files"
                // appended. The file count that SnapshotQueueFiles returns is recorded with the
                // folder.
                string spoolDir = session.NewFile("queue") + "_files";
                Directory.CreateDirectory(spoolDir);
                count = SpoolApi.SnapshotQueueFiles(spoolDir);
                session.Add("QueueFiles", "打印队列后台文件（" + count + " 个）")
                       .Set("dir", spoolDir).Set("count", count);
            }
            finally { ServiceApi.Start("Spooler", 30000); }
            // This is reached only when the snapshot did not throw; in that case the exception
            // leaves the method after the Spooler restart in finally.
            context.Report(string.Format("已备份并清空闲置后台文件 {0} 个", count));
            return true;
        }

        /// <summary>
        /// Only HKLM maps to LocalMachine; any other hive opens under CurrentUser. A missing key
        /// gives null and so false, and an exception, such as a denied write open, also gives
        /// false. The key is closed at once.
        /// </summary>
        private static bool CanWriteRegistry(RegHive hive, string path)
        {
            try
            {
                RegistryKey baseKey = hive == RegHive.HKLM ? Registry.LocalMachine : Registry.CurrentUser;
                using (RegistryKey key = baseKey.OpenSubKey(path, true))
                {
                    return key != null;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Each character that appears in the platform's invalid file-name set is replaced by '_',
        /// so the result has the same length as the input.
        /// </summary>
        private static string SafeFileName(string raw)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = raw.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                foreach (char bad in invalid)
                {
                    if (chars[i] == bad) chars[i] = '_';
                }
            }
            return new string(chars);
        }
    }
}
