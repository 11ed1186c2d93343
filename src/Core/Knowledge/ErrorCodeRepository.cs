/*
 * Loads a list of error-code entries from XML and matches incoming error codes or message text
 * against it. Each entry carries its repair steps. Entries is filled lazily under a lock on first
 * access: the first candidate file that parses wins, then the embedded resource, then an empty
 * list, so lookups work without a data file. FindByCode compares canonical hex forms and
 * MatchByText does case-insensitive keyword substring matching. Resolve merges the two results.
 * Fallback supplies a general recovery entry when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Knowledge
{
    /// <summary>
    /// 修复步骤（来自知识库 ErrorCodes.xml 的 Step）。
    /// Type 如 ServiceEnsure / ServiceRestart / FirewallGroup 等。
    /// </summary>
    public class RepairStep
    {
        /// <summary>
        /// Which of the other fields a step uses depends on Type. Unset XML attributes stay null
        /// here, except the two booleans, which get defaults during parsing.
        /// </summary>
        public string Type { get; set; }
        // 注册表
        public string Hive { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }     // String | DWord | ExpandString
        public string Value { get; set; }
        // 命令
        public string Cmd { get; set; }
        public string Undo { get; set; }
        public string Args { get; set; }
        // 防火墙分组
        public string Group { get; set; }
        public string GroupEn { get; set; }  // 英文分组名
        // 服务
        public string Target { get; set; }
        public string User { get; set; }
        public string Start { get; set; }    // Auto / DelayedAuto / Demand / Disabled
        // 通用
        public bool Enable { get; set; }
        public bool IgnoreError { get; set; }
        public string Note { get; set; }

        public RepairStep() { }
    }

    /// <summary>知识库中的一个错误码条目。</summary>
    public class ErrorCodeEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public RiskLevel Risk { get; set; }
        public RepairCategory Category { get; set; }
        public bool AutoScan { get; set; }
        public List<string> Keywords { get; set; }
        public string Symptom { get; set; }
        public string Cause { get; set; }
        public string Note { get; set; }
        public string Alternative { get; set; }  // 更安全的手动替代方案
        public List<RepairStep> Steps { get; set; }

        /// <summary>
        /// These defaults apply to entries built in code; Parse overwrites Risk, Category and
        /// AutoScan from the XML attributes.
        /// </summary>
        public ErrorCodeEntry()
        {
            Keywords = new List<string>();
            Steps = new List<RepairStep>();
            Risk = RiskLevel.Caution;
            Category = RepairCategory.Share;
            AutoScan = true;
        }

        /// <summary>
        /// 规范化错误码用于匹配：
        /// 十六进制（"0x..."）与十进制数值统一为 "0x" + 8 位大写十六进制；
        /// 其他字符串按原文小写比较（"ERROR_xxx"）。
        /// </summary>
        public string CanonicalCode { get { return Canonicalize(Id); } }
        /// <summary>
        /// A value with a "0x" prefix is parsed as hex, and a plain unsigned decimal is parsed as
        /// an integer; both become "0x" plus eight uppercase hex digits. For example, "0x6ba" and
        /// "1722" both give "0x000006BA". Invalid or overflowing hex throws, and the exception is
        /// swallowed. That case, negative numbers and symbolic names fall back to the trimmed text
        /// in lowercase. Null or empty input returns null.
        /// </summary>
        public static string Canonicalize(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            string s = code.Trim();
            try
            {
                uint val;
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    val = uint.Parse(s.Substring(2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture);
                    return "0x" + val.ToString("X8");
                }
                if (uint.TryParse(s, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out val))
                    return "0x" + val.ToString("X8");
            }
            catch { }
            return s.ToLowerInvariant();
        }
        public override string ToString() { return string.Format("{0} {1}", Id, Name); }
    }

    /// <summary>
    /// 错误码知识库：优先加载程序目录/Data/ErrorCodes.xml，缺失时使用内嵌资源版，
    /// 保证离线可用。
    /// </summary>
    public static class ErrorCodeRepository
    {
        /// <summary>
        /// Guards both the lazy first load and Reload, so two threads cannot parse at the same
        /// time. The returned list itself is shared without locking.
        /// </summary>
        private static readonly object _sync = new object();
        private static List<ErrorCodeEntry> _entries;
        private static string _source;

        public static List<ErrorCodeEntry> Entries
        {
            // The first access triggers Load. Later calls return the same list instance until
            // Reload replaces it.
            get { lock (_sync) { if (_entries == null) Load(); return _entries; } }
        }

        /// <summary>加载来源说明（文件路径或"内嵌资源"）。</summary>
        public static string Source { get { return _source; } }

        /// <summary>
        /// Load does not clear _entries first. If no candidate file or resource parses, the
        /// previously loaded list and Source stay in place.
        /// </summary>
        public static void Reload() { lock (_sync) { Load(); } }

        private static void Load()
        {
            // Candidates are tried in this order, and the first existing file that parses
            // successfully wins.
            string[] candidates = new string[]
            {
                System.IO.Path.Combine(AppPaths.Data, "ErrorCodes.xml"),
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "ErrorCodes.xml"),
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorCodes.xml")
            };
            foreach (var path in candidates)
            {
                if (System.IO.File.Exists(path))
                {
                    try { _entries = Parse(XDocument.Load(path)); _source = path; Logger.Info("已加载错误码知识库: {0}（{1} 条）", path, _entries.Count); }
                    catch (Exception ex) { Logger.Error("解析知识库失败 " + path, ex); continue; }
                    return;
                }
            }
            try
            {
                using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("PrinterRepairAssistant.Data.ErrorCodes.xml"))
                {
                    if (s != null)
                    {
                        _entries = Parse(XDocument.Load(s)); _source = "内嵌资源";
                        Logger.Info("已加载内置知识库（{0} 条）", _entries.Count);
                    }
                }
            }
            catch (Exception ex) { Logger.Error("加载内置知识库失败", ex); }
            // 兜底空表
            if (_entries == null) _entries = new List<ErrorCodeEntry>();
        }

        /// <summary>
        /// Reads each Code element under the root into an entry. Attributes and child-element text
        /// are trimmed, and a missing attribute or element becomes null. Keywords come from
        /// Keywords/K and steps from Steps/Step, in document order. A document without a root gives
        /// an empty list.
        /// </summary>
        private static List<ErrorCodeEntry> Parse(XDocument doc)
        {
            var list = new List<ErrorCodeEntry>();
            var root = doc.Root;
            if (root == null) return list;
            foreach (var code in root.Elements("Code"))
            {
                var entry = new ErrorCodeEntry
                {
                    Id = Attr(code, "id"),
                    Name = Attr(code, "name"),
                    Risk = ParseRisk(Attr(code, "risk")),
                    Category = ParseCategory(Attr(code, "category")),
                    AutoScan = BoolAttr(code, "scan", true),
                    Symptom = Value(code, "Symptom"),
                    Cause = Value(code, "Cause"),
                    Note = Value(code, "Note"),
                    Alternative = Value(code, "Alternative")
                };
                var kws = code.Element("Keywords");
                if (kws != null)
                {
                    foreach (var k in kws.Elements("K"))
                        if (!string.IsNullOrWhiteSpace(k.Value)) entry.Keywords.Add(k.Value.Trim());
                }
                var steps = code.Element("Steps");
                if (steps != null)
                {
                    foreach (var st in steps.Elements("Step"))
                    {
                        entry.Steps.Add(new RepairStep
                        {
                            Type = Attr(st, "type"),
                            Hive = Attr(st, "hive"),
                            Path = Attr(st, "path"),
                            Name = Attr(st, "name"),
                            Kind = Attr(st, "kind"),
                            Value = Attr(st, "value"),
                            Cmd = Attr(st, "cmd"),
                            Undo = Attr(st, "undo"),
                            Args = Attr(st, "args"),
                            Group = Attr(st, "group"),
                            GroupEn = Attr(st, "groupEn"),
                            Target = Attr(st, "target"),
                            User = Attr(st, "user"),
                            Start = Attr(st, "start"),
                            Enable = BoolAttr(st, "enable", true),
                            IgnoreError = BoolAttr(st, "ignoreError", false),
                            Note = Attr(st, "note")
                        });
                    }
                }
                // An entry without an id is discarded, so every loaded entry has a non-null
                // CanonicalCode.
                if (!string.IsNullOrEmpty(entry.Id)) list.Add(entry);
            }
            return list;
        }

        /// <summary>按错误码规范值匹配。找不到返回 null。</summary>
        public static ErrorCodeEntry FindByCode(string code)
        {
            // The input goes through the same canonical form as the entry ids, so "1722", "0x6BA"
            // and "0x000006ba" all find the same entry. Null or empty input returns null at once.
            string canonical = ErrorCodeEntry.Canonicalize(code);
            if (canonical == null) return null;
            // Both lookups compare the same canonical value. The first entry in file order wins
            // when ids collide.
            return Entries.FirstOrDefault(e => string.Equals(e.CanonicalCode, canonical, StringComparison.OrdinalIgnoreCase))
                   ?? Entries.FirstOrDefault(e => string.Equals(ErrorCodeEntry.Canonicalize(e.Id), canonical, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>按事件/消息文本关键词匹配。返回所有匹配条目（按风险排序，安全优先）。</summary>
        public static List<ErrorCodeEntry> MatchByText(string text)
        {
            var result = new List<ErrorCodeEntry>();
            if (string.IsNullOrWhiteSpace(text)) return result;
            // Both the text and each keyword are lowercased, so matching is case-insensitive
            // substring search. An entry matches if any one of its keywords appears.
            string lower = text.ToLowerInvariant();
            foreach (var e in Entries
                .Where(e => e.Keywords.Any(k => lower.IndexOf(k.ToLowerInvariant(), StringComparison.Ordinal) >= 0))
                .OrderBy(e => e.Risk))
                result.Add(e);
            return result;
        }

        /// <summary>综合：优先用错误码匹配；找不到再用文本关键词；都没有返回空列表。</summary>
        public static List<ErrorCodeEntry> Resolve(string errorCode, string message)
        {
            // The code match, if any, comes first. Keyword matches follow in risk order. Contains
            // uses reference equality, which works here because both lookups return instances from
            // the same Entries list, so an entry found both ways appears once.
            var list = new List<ErrorCodeEntry>();
            var byCode = FindByCode(errorCode);
            if (byCode != null) list.Add(byCode);
            foreach (var e in MatchByText(message))
                if (!list.Contains(e)) list.Add(e);
            return list;
        }

        /// <summary>
        /// 当没有任何匹配时，构造一个通用的"共享恢复套餐"。
        /// 说明：内置知识库已经包含 GENERAL 条目，这里只是兜底。
        /// </summary>
        public static ErrorCodeEntry Fallback()
        {
            // An entry loaded with id GENERAL (compared case-insensitively) takes precedence over
            // the built-in recipe.
            var e = Entries.FirstOrDefault(x => string.Equals(x.Id, "GENERAL", StringComparison.OrdinalIgnoreCase));
            if (e != null) return e;
            // A new instance is built on every call and never added to Entries. It ensures
            // Spooler, opens the two firewall groups, ensures the discovery services and then
            // restarts Spooler, in that order.
            return new ErrorCodeEntry
            {
                Id = "GENERAL",
                Name = "共享连通性通用修复套餐",
                Risk = RiskLevel.Caution,
                Category = RepairCategory.Share,
                Cause = "多项共享依赖未满足，无法确定具体错误码",
                Steps = new List<RepairStep>
                {
                    new RepairStep { Type="ServiceEnsure", Name="Spooler", Start="Auto" },
                    new RepairStep { Type="FirewallGroup", Group=OsInfo.NetworkDiscoveryGroup,
                                     GroupEn="Network Discovery", Enable=true },
                    new RepairStep { Type="FirewallGroup", Group=OsInfo.FileAndPrinterSharingGroup,
                                     GroupEn="File and Printer Sharing", Enable=true },
                    new RepairStep { Type="ServiceEnsure", Name="fdPHost", Start="Auto" },
                    new RepairStep { Type="ServiceEnsure", Name="FDResPub", Start="Auto" },
                    new RepairStep { Type="ServiceRestart", Name="Spooler" }
                }
            };
        }

        // ---------------- XML 辅助 ----------------

        private static string Attr(XElement e, string name)
        {
            var a = e.Attribute(name);
            // Trimming here means attribute values with surrounding spaces still match in the
            // comparisons that follow.
            return a == null ? null : a.Value.Trim();
        }
        private static bool BoolAttr(XElement e, string name, bool def)
        {
            string v = Attr(e, name);
            if (string.IsNullOrEmpty(v)) return def;
            // A missing, empty or unparseable value such as "yes" or "1" yields the caller's
            // default; only "true"/"false" in any case are accepted.
            bool b; return bool.TryParse(v, out b) ? b : def;
        }
        private static string Value(XElement e, string name)
        {
            var c = e.Element(name);
            return c == null ? null : c.Value.Trim();
        }
        private static RiskLevel ParseRisk(string s)
        {
            // Unknown, missing or misspelled values fall back to Caution, the middle level.
            if (string.Equals(s, "Safe", StringComparison.OrdinalIgnoreCase)) return RiskLevel.Safe;
            if (string.Equals(s, "Dangerous", StringComparison.OrdinalIgnoreCase)) return RiskLevel.Dangerous;
            return RiskLevel.Caution;
        }
        private static RepairCategory ParseCategory(string s)
        {
            // Anything not recognised, including a missing attribute, is treated as a Share entry.
            if (string.Equals(s, "Service", StringComparison.OrdinalIgnoreCase)) return RepairCategory.Service;
            if (string.Equals(s, "Driver", StringComparison.OrdinalIgnoreCase)) return RepairCategory.Driver;
            if (string.Equals(s, "Diagnostic", StringComparison.OrdinalIgnoreCase)) return RepairCategory.Diagnostic;
            return RepairCategory.Share;
        }
    }
}
