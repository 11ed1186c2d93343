/*
 * Switches firewall rule groups on or off and reports whether every rule in a group is enabled.
 * SetGroupEnabled and IsGroupEnabled are the two entry points. Each maps the name through
 * IndirectGroup, tries the PowerShell path, then walks the Candidates names against netsh. A netsh
 * change is accepted only after IsGroupEnabled reads the group again and finds the requested
 * state. Two static caches, one per path, keep results for 20 seconds and are dropped after each
 * successful set command, so the next read goes back to the system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// 防火墙规则管理
    /// </summary>
    /// <remarks>
    /// 使用 NetSecurity（PowerShell）与 netsh 两条路径。
    ///
    /// 注意：按显示名的本地化组名会随系统语言变化
    /// （例如网络发现在中文系统上是「网络发现」，
    ///  英文系统上是「Network Discovery」）。
    /// netsh show rule 输出的启用属性还可能被截断，造成把已启用的规则组误判为已禁用。
    ///
    /// 对于这些内置规则，显示名只是给用户看的，
    /// 真正的不随语言变化的组标识是资源指针形式的字符串：
    ///   @FirewallAPI.dll,-32752   网络发现
    ///   @FirewallAPI.dll,-28502   文件和打印机共享
    /// 因此这里首先通过 NetSecurity 按该标识设置并回读；失败时再用 netsh 按中/英文组名设置，并通过重新查询结果进行校验。
    /// 资源指针形式的组名仅适用于 Windows 内置的规则组。
    /// </remarks>
    public static class FirewallApi
    {
        /// <summary>
        /// netsh 枚举结果缓存（分组 → 各规则是否启用），20 秒内有效
        /// </summary>
        private static Dictionary<string, List<bool>> _cache;
        /// <summary>
        /// Time _cache was filled; once it is 20 seconds old, QueryRuleStates runs netsh again.
        /// </summary>
        private static DateTime _cacheTime;

        /// <summary>
        /// NetSecurity(PowerShell) 查询与设置的规则组结果缓存（键=rawGroup）。
        /// 20 秒内有效，避免同一规则组被重复查询时反复启动 PowerShell 进程。
        /// </summary>
        private static Dictionary<string, bool?> _psCache;
        /// <summary>
        /// One timestamp covers all _psCache entries, so each CachePs write restarts the 20-second
        /// window for every cached group, not only the one written.
        /// </summary>
        private static DateTime _psCacheTime;

        /// <summary>
        /// 防火墙规则组的资源指针标识，netsh 与 NetSecurity 均接受
        /// </summary>
        private const string NdRaw = "@FirewallAPI.dll,-32752";
        private const string FsRaw = "@FirewallAPI.dll,-28502";

        /// <summary>切换防火墙规则组的启用状态</summary>
        public static bool SetGroupEnabled(string groupName, bool enable)
        {
            // Null or empty names return false before any process is started.
            if (string.IsNullOrEmpty(groupName))
            {
                return false;
            }

            // Only the two built-in groups get a resource string; any other name skips straight to
            // the netsh loop.
            var raw = IndirectGroup(groupName);

            // 先走 NetSecurity（按资源指针组名设置并回读）
            if (raw != null && SetViaPowerShell(raw, enable))
            {
                // Both caches are dropped, including the entry SetViaPowerShell just stored, so
                // the next query reads the system again.
                _psCache = null;
                _cache = null;
                Logger.Info("防火墙规则组已{0}（NetSecurity，已复核）: {1}", enable ? "启用" : "禁用", groupName);
                return true;
            }

            // 依次尝试中英文名称，由于本地化差异，名称解析结果不稳定
            foreach (var candidate in Candidates(groupName))
            {
                // Double quotes are stripped so the name cannot close the quoted group= argument
                // early.
                var args = string.Format("advfirewall firewall set rule group=\"{0}\" new enable={1}",
                    candidate.Replace("\"", string.Empty), enable ? "Yes" : "No");
                var result = ProcessRunner.Run("netsh.exe", args, 120000, true, true);
                if (!result.Success)
                {
                    Logger.Warn("防火墙规则组设置失败 [{0}]: {1}", candidate, result.All);
                    continue;
                }

                // Caches are cleared before the re-read; otherwise IsGroupEnabled could answer
                // from a state cached before this change.
                _psCache = null;
                _cache = null;
                // For built-in groups IsGroupEnabled may answer from NetSecurity. A null or a
                // mismatch counts as not done and moves on to the next name.
                var actual = IsGroupEnabled(groupName);
                if (actual.HasValue && actual.Value == enable)
                {
                    Logger.Info("防火墙规则组已{0}（netsh，已复核）: {1}", enable ? "启用" : "禁用", candidate);
                    return true;
                }

                Logger.Warn("防火墙规则组设置后复核未通过 [{0}]，尝试其他组名", candidate);
            }

            // Reached when NetSecurity failed or did not apply, and no candidate name both ran and
            // passed the re-read.
            return false;
        }

        /// <summary>
        /// 查询规则组是否已启用（组内全部启用才算启用，解析不到返回 null）
        /// 查询走 NetSecurity(PowerShell) → netsh，
        /// netsh show rule 的属性截断会造成将已启用误判为已禁用，因此仅作为备用。
        /// </summary>
        public static bool? IsGroupEnabled(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
            {
                return null;
            }

            var raw = IndirectGroup(groupName);
            if (raw != null)
            {
                // A null from NetSecurity (no rules, an error or unreadable output) falls through
                // to netsh instead of being returned.
                var byPs = QueryViaPowerShell(raw);
                if (byPs.HasValue)
                {
                    return byPs;
                }
            }

            // netsh show rule 的输出随系统语言变化，
            // 属性值有可能被截断，不得作为首选方案。
            var states = QueryRuleStates();
            if (states == null)
            {
                return null;
            }

            foreach (var candidate in Candidates(groupName))
            {
                List<bool> rules;
                // Names are looked up trimmed and case-insensitively, since the dictionary uses
                // OrdinalIgnoreCase. A group found with zero rules is treated as not found.
                if (states.TryGetValue(candidate.Trim(), out rules) && rules.Count != 0)
                {
                    Logger.Debug("防火墙规则组 {0}: 启用 {1} / 共 {2} 条",
                        candidate,
                        rules.Count(v => v),
                        rules.Count);
                    // Every rule must be on: 4 of 4 enabled gives true, and 3 of 4 gives false.
                    return rules.All(v => v);
                }
            }

            // None of the candidate names appears as a grouping in the netsh output.
            return null;
        }

        //============================================================
        //  NetSecurity(PowerShell) — 查询与设置均走该路径。
        //  规则组按资源指针形式的字符串（indirect string）指定，而不是显示名（中/英）。
        //============================================================

        /// <summary>资源指针形式的分组字符串；仅内置规则组有对应值，其他组名返回 null</summary>
        private static string IndirectGroup(string groupName)
        {
            // Null becomes empty and surrounding spaces are removed; null or unknown names then
            // return null.
            var name = (groupName ?? string.Empty).Trim();
            if (name.Equals("网络发现", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Network Discovery", StringComparison.OrdinalIgnoreCase))
            {
                return NdRaw;
            }

            if (name.Equals("文件和打印机共享", StringComparison.OrdinalIgnoreCase)
                || name.Equals("File and Printer Sharing", StringComparison.OrdinalIgnoreCase))
            {
                return FsRaw;
            }

            return null;
        }

        /// <summary>
        /// NetSecurity 查询：统计组内已启用的规则数 n/m，全部启用才算启用。
        /// 区别于 netsh，该查询不受属性截断的影响，也不受系统语言的影响。
        /// 无结果时返回 null。结果带有 20 秒缓存。
        /// </summary>
        private static bool? QueryViaPowerShell(string rawGroup)
        {
            // A hit needs both a fresh timestamp and an entry for this group. Only non-null values
            // are ever stored, so a cached hit is always a definite answer.
            if (_psCache != null && (DateTime.Now - _psCacheTime).TotalSeconds < 20
                && _psCache.TryGetValue(rawGroup, out bool? cachedState))
            {
                return cachedState;
            }

            // rawGroup comes only from IndirectGroup here, so it is NdRaw or FsRaw. The script
            // prints RESULT:NONE for an empty group, otherwise enabled/total, for example
            // RESULT:3/4.
            var script = "$ErrorActionPreference='SilentlyContinue'\n"
                + "$r=@(Get-NetFirewallRule -Group '" + rawGroup + "' -ErrorAction SilentlyContinue)\n"
                + "if($r.Count -eq 0){'RESULT:NONE'}else{'RESULT:{0}/{1}' -f @($r|Where-Object{$_.Enabled -eq 'True'}).Count,$r.Count}\n";
            var r = ProcessRunner.RunPowerShell(script, 60000);
            var value = ParseResultLine(r.Output);
            // Failed lookups are logged and not cached, so the next call starts PowerShell again.
            if (value == null)
            {
                Logger.Warn("NetSecurity 查询无结果 [{0}]: {1}", rawGroup, r.All);
                return null;
            }

            CachePs(rawGroup, value);
            return value;
        }

        /// <summary>
        /// NetSecurity 设置并回读实际状态，这比 netsh 的返回值可靠
        /// </summary>
        private static bool SetViaPowerShell(string rawGroup, bool enable)
        {
            // The same literal is passed to Set-NetFirewallRule and used as the comparison on
            // read-back, so n counts the rules now in the requested state.
            var literal = enable ? "True" : "False";
            // With Stop, any failing cmdlet jumps to the catch. The catch prints RESULT:ERR, which
            // ParseResultLine turns into null and this method into false.
            var script = "$ErrorActionPreference='Stop'\n"
                + "try{\n"
                + "  $r=@(Get-NetFirewallRule -Group '" + rawGroup + "' -ErrorAction Stop)\n"
                + "  if($r.Count -eq 0){'RESULT:NONE'}else{\n"
                + "    $r | Set-NetFirewallRule -Enabled " + literal + " -ErrorAction Stop\n"
                + "    $r2=@(Get-NetFirewallRule -Group '" + rawGroup + "' -ErrorAction Stop)\n"
                + "    'RESULT:{0}/{1}' -f @($r2|Where-Object{$_.Enabled -eq '" + literal + "'}).Count,$r2.Count\n"
                + "  }\n"
                + "}catch{'RESULT:ERR'}\n";
            var result = ProcessRunner.RunPowerShell(script, 120000);

            var value = ParseResultLine(result.Output);
            if (value == null)
            {
                Logger.Warn("NetSecurity 设置失败 [{0}]: {1}", rawGroup, result.All);
                return false;
            }

            // n/m counts the rules in the requested state, so true means the group is now in that
            // state; otherwise its state is unknown and no cached state is kept for it.
            if (value == true) CachePs(rawGroup, enable); else _psCache?.Remove(rawGroup);
            return value == true;
        }

        /// <summary>从输出中解析 RESULT:n/m 形式的行，ERR/NONE/格式异常返回 null</summary>
        private static bool? ParseResultLine(string output)
        {
            if (string.IsNullOrEmpty(output))
            {
                return null;
            }

            // Only the first line starting with RESULT: decides; any later ones are ignored.
            foreach (var raw in output.Split('\n'))
            {
                var line = raw.Trim();
                if (!line.StartsWith("RESULT:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // 7 is the length of "RESULT:".
                var payload = line.Substring(7).Trim();
                if (payload.Equals("ERR", StringComparison.OrdinalIgnoreCase)
                    || payload.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                var parts = payload.Split('/');
                // For example, 4/4 gives true and 2/4 gives false. 0/0 or a non-number gives null,
                // because total must be positive.
                if (parts.Length == 2
                    && int.TryParse(parts[0], out int enabled)
                    && int.TryParse(parts[1], out int total)
                    && total > 0)
                {
                    return enabled == total;
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// Creates the case-insensitive cache on first use and stamps the shared _psCacheTime.
        /// </summary>
        private static void CachePs(string rawGroup, bool? value)
        {
            if (_psCache == null)
            {
                _psCache = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
            }

            _psCache[rawGroup] = value;
            _psCacheTime = DateTime.Now;
        }

        /// <summary>
        /// 枚举规则属性：规则分组 → 各规则是否已启用
        /// </summary>
        private static Dictionary<string, List<bool>> QueryRuleStates()
        {
            // A cached dictionary is returned even if empty. A failed netsh run returns null
            // without caching, so the next call retries.
            if (_cache != null && (DateTime.Now - _cacheTime).TotalSeconds < 20)
            {
                return _cache;
            }

            var result = new Dictionary<string, List<bool>>(StringComparer.OrdinalIgnoreCase);
            // verbose 能够显示 Grouping
            var r = ProcessRunner.Run("netsh.exe", "advfirewall firewall show rule name=all verbose", 180000, true, false);
            if (!r.Success || string.IsNullOrWhiteSpace(r.Output))
            {
                return null;
            }

            // Holds the Enabled value of the rule block being read. A blank line ends the block
            // and resets it, so a Grouping line counts only after an Enabled line in the same
            // block.
            bool? currentEnabled = null;
            foreach (var raw in r.Output.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0)
                {
                    currentEnabled = null;
                    continue;
                }

                // Example block: "Enabled: Yes" then "Grouping: Network Discovery" appends true to
                // that group's list. Because Enabled is tested first, an Enabled line is never
                // read as a grouping.
                if (StartsWith(line, "Enabled", "已启用"))
                {
                    currentEnabled = ParseYes(ValueAfter(line, ':'));
                }
                else if (StartsWith(line, "Grouping", "分组", "组"))
                {
                    var group = ValueAfter(line, ':');
                    if (!string.IsNullOrEmpty(group) && currentEnabled != null)
                    {
                        if (!result.TryGetValue(group, out List<bool> list))
                        {
                            list = new List<bool>();
                            result[group] = list;
                        }
                        list.Add(currentEnabled.Value);
                    }
                }
            }

            _cache = result;
            _cacheTime = DateTime.Now;
            return result;
        }

        /// <summary>候选组名：原名，以及对应的中文名或英文名</summary>
        private static IEnumerable<string> Candidates(string groupName)
        {
            // The given name is always tried first, unchanged. At most one translation follows,
            // matched untrimmed and case-insensitively.
            yield return groupName;

            const string network = "网络发现";
            const string filePrinter = "文件和打印机共享";
            if (string.Equals(groupName, network, StringComparison.OrdinalIgnoreCase))
            {
                yield return "Network Discovery";
            }
            else if (string.Equals(groupName, filePrinter, StringComparison.OrdinalIgnoreCase))
            {
                yield return "File and Printer Sharing";
            }
            else if (string.Equals(groupName, "Network Discovery", StringComparison.OrdinalIgnoreCase))
            {
                yield return network;
            }
            else if (string.Equals(groupName, "File and Printer Sharing", StringComparison.OrdinalIgnoreCase))
            {
                yield return filePrinter;
            }
        }

        /// <summary>
        /// Case-insensitive prefix test against several localized labels; returns true on the first
        /// match.
        /// </summary>
        private static bool StartsWith(string line, params string[] prefixes)
        {
            foreach (var p in prefixes)
            {
                if (line.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool ParseYes(string value)
        {
            // Only yes (any case) or 是 counts as enabled; any other value, including empty, gives
            // false.
            var v = (value ?? string.Empty).Trim();
            return string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "是", StringComparison.Ordinal);
        }

        private static string ValueAfter(string line, char separator)
        {
            // Splits at the first separator only: "Grouping: a:b" gives "a:b". A line without the
            // separator gives empty, which QueryRuleStates skips for groups and reads as false for
            // Enabled.
            var idx = line.IndexOf(separator);
            return idx < 0 ? string.Empty : line.Substring(idx + 1).Trim();
        }

        /// <summary>网络发现规则组名</summary>
        public static string NetworkDiscoveryGroupName
        {
            // Both group-name properties read from OsInfo, not from the Chinese/English pairs used
            // in this class.
            get { return OsInfo.NetworkDiscoveryGroup; }
        }

        /// <summary>文件和打印机共享规则组名</summary>
        public static string FileSharingGroupName
        {
            get { return OsInfo.FileAndPrinterSharingGroup; }
        }
    }
}
