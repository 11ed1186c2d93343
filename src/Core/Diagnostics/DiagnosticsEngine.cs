/*
 * Runs a full printer-sharing health scan and turns it into a DiagnosticReport. Scan first gathers
 * system facts, printers and service states, and picks a share server if none was given. It then
 * runs every registered repair item's check in parallel, reads recent print events and maps their
 * error codes to knowledge entries, and probes the server when one is known. Issues are sorted,
 * share entries are downgraded when nothing shows printing actually failing, and the health score
 * is computed last from the final severities. ScanAsync only moves this work onto a pool thread,
 * and MatchingHint is a separate lookup that formats knowledge entries for a code or message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrinterRepairAssistant.Core.Knowledge;
using PrinterRepairAssistant.Core.Repair;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Diagnostics
{
    /// <summary>
    /// 诊断引擎：采集系统信息、服务状态、打印机、错误码，并行执行各检测项，生成诊断报告。
    /// </summary>
    public static class DiagnosticsEngine
    {
        /// <summary>
        /// 在后台线程执行扫描。
        /// </summary>
        public static Task<DiagnosticReport> ScanAsync(string targetServer,
            IProgress<string> progress, CancellationToken token)
        {
            return Task.Run(() => Scan(targetServer, progress, token));
        }

        /// <summary>
        /// 同步扫描。
        /// </summary>
        public static DiagnosticReport Scan(string targetServer, IProgress<string> progress, CancellationToken token)
        {
            var report = new DiagnosticReport
            {
                ScannedAt = DateTime.Now,
                IsAdmin = AdminHelper.IsAdministrator(),
                OsSummary = OsInfo.Description,
                DotNetVersion = OsInfo.DotNetVersionText,
                TargetServer = targetServer
            };

            Report(progress, "正在读取系统信息...");
            report.Notes.Add(OsInfo.Summary());

            Report(progress, "正在枚举打印机与共享...");
            report.Printers = WmiApi.GetPrinters();

            // This runs only when no server was given. The first network printer that has a share
            // server becomes the target, and both the local variable and the report are updated so
            // that later steps use it.
            if (string.IsNullOrWhiteSpace(targetServer))
            {
                var f = report.Printers.FirstOrDefault(p => p.IsNetwork && !string.IsNullOrEmpty(p.ShareServer));
                if (f != null) { targetServer = f.ShareServer; report.TargetServer = targetServer; Report(progress, "已自动识别共享服务器: " + targetServer); }
            }

            Report(progress, "正在检查共享打印依赖服务...");
            report.Services = ServiceApi.PrintAndSharingServices().Select(ServiceApi.Get).ToList();

            // The context is built after server detection so that the checks see the detected
            // server. This one context is shared by every check running in parallel.
            var ctx = new RepairContext { TargetServer = targetServer, Progress = progress, Token = token };

            Report(progress, "正在执行各模块自检...");
            var items = RepairItemRegistry.All();
            var results = new ConcurrentBag<IssueItem>();
            Parallel.ForEach(items, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Min(6, Math.Max(1, Environment.ProcessorCount)),
                CancellationToken = token
            }, item =>
            {
                // A failing check is logged and skipped so the others still run. Cancellation
                // raised inside a check is swallowed here, while the ParallelOptions token stops
                // the loop from starting more items.
                try
                {
                    token.ThrowIfCancellationRequested();
                    Report(progress, "检测: " + item.Name);
                    // The worker thread blocks on the async check. A non-null result is stamped
                    // with the item's Id so that the issue points back to its repair.
                    var issue = item.CheckAsync(ctx).GetAwaiter().GetResult();
                    if (issue != null) { issue.RepairId = item.Id; results.Add(issue); }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Logger.Warn("检测项异常 " + item.Id + ": " + ex.Message); }
            });
            // Critical issues come first, then Warning, then Info. Ties are ordered by ascending
            // Risk (Safe first) and then by Category in enum order.
            report.Issues = SortIssues(results.ToList());

            Report(progress, "正在分析打印服务日志...");
            report.RecentErrors = WmiApi.GetRecentPrintEvents(30);
            foreach (var ev in report.RecentErrors.Where(e => !string.IsNullOrEmpty(e.ErrorCode)))
            {
                var entry = ErrorCodeRepository.FindByCode(ev.ErrorCode);
                // Events without an error code were filtered out above. An entry that Suggestions
                // already contains is not added again.
                if (entry != null && !report.Suggestions.Contains(entry)) report.Suggestions.Add(entry);
            }

            if (!string.IsNullOrWhiteSpace(targetServer))
            {
                Report(progress, "正在探测共享服务器连通性: " + targetServer);
                report.ServerPing = NetworkProbe.Ping(targetServer, 3000);
                report.ServerPorts = NetworkProbe.ProbePrintPorts(targetServer);
            }

            // 无打印失败证据时，共享策略类条目降为提示。
            ApplyEvidenceBasedSeverity(report);

            // The score is computed after the downgrade, so a share issue turned into Info costs 3
            // points instead of 10 or 25.
            report.HealthScore = CalcScore(report);
            Report(progress, string.Format("扫描完成，健康度 {0} 分（{1}）", report.HealthScore, report.Grade));
            return report;
        }

        /// <summary>
        /// Downgrades every Share issue that carries an error code to Info, but only when
        /// HasFailureEvidence finds nothing. It runs after sorting, so the order of Issues is not
        /// recomputed.
        /// </summary>
        private static void ApplyEvidenceBasedSeverity(DiagnosticReport report)
        {
            if (HasFailureEvidence(report))
                return;

            foreach (var it in report.Issues)
            {
                if (it.Category == RepairCategory.Share && !string.IsNullOrEmpty(it.ErrorCode))
                    it.Severity = IssueSeverity.Info;
            }

            Logger.Info("未检测到打印失败证据，共享策略类条目按「建议项」计分");
        }

        /// <summary>
        /// Any one of these counts as evidence: an error-level event within the last seven days, a
        /// printer that is offline, paused or holding jobs, or a Critical issue in the Service
        /// category.
        /// </summary>
        private static bool HasFailureEvidence(DiagnosticReport report)
        {
            var since = DateTime.Now.AddDays(-7);
            if (report.RecentErrors.Any(e =>
                    e.Time >= since && IsErrorLevel(e)))
                return true;

            if (report.Printers.Any(p => p.WorkOffline || p.Paused || p.JobCount > 0))
                return true;

            if (report.Issues.Any(i => i.Category == RepairCategory.Service && i.Severity == IssueSeverity.Critical))
                return true;

            return false;
        }

        /// <summary>
        /// Level matches "Error" case-insensitively, or the Chinese word for error exactly. A null
        /// Level is treated as empty, and any event with an error code counts regardless of its
        /// level.
        /// </summary>
        private static bool IsErrorLevel(PrintEventInfo e)
        {
            var lv = e.Level ?? string.Empty;
            return lv.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   lv.IndexOf("错误", StringComparison.Ordinal) >= 0 ||
                   !string.IsNullOrEmpty(e.ErrorCode);
        }

        /// <summary>根据问题数量与严重程度计算健康度 0-100。</summary>
        public static int CalcScore(DiagnosticReport report)
        {
            // Each Critical issue costs 25 points, each Warning 10 and anything else 3, and the
            // result is clamped to 0–100. For example, 2 Critical, 1 Warning and 2 Info give
            // 100−50−10−6 = 34, and four Critical issues already reach 0.
            int score = 100;
            foreach (var i in report.Issues)
            {
                if (i.Severity == IssueSeverity.Critical) score -= 25;
                else if (i.Severity == IssueSeverity.Warning) score -= 10;
                else score -= 3;
            }
            return Math.Max(0, Math.Min(100, score));
        }

        private static List<IssueItem> SortIssues(List<IssueItem> list)
        {
            return list.OrderByDescending(i => i.Severity)
                       .ThenBy(i => i.Risk)
                       .ThenBy(i => i.Category).ToList();
        }

        /// <summary>
        /// Every message is logged, and it is forwarded only when a progress sink was given. This
        /// is also called from the parallel check threads.
        /// </summary>
        private static void Report(IProgress<string> progress, string message)
        {
            Logger.Info(message);
            if (progress != null) progress.Report(message);
        }

        public static string MatchingHint(string errorCode, string message)
        {
            var sb = new StringBuilder();
            // With no match, the text only suggests the generic share-connectivity repair package.
            // Otherwise each entry shows its id, name and risk text, then its cause, then an
            // alternative when one is set.
            var list = ErrorCodeRepository.Resolve(errorCode, message);
            if (list.Count == 0)
            {
                sb.AppendLine("未匹配到已知错误码，可执行「共享连通性通用修复套餐」。");
                return sb.ToString();
            }
            foreach (var e in list)
            {
                sb.AppendLine(string.Format("{0}  {1}（{2}）", e.Id, e.Name, e.Risk.Text()));
                sb.AppendLine("   病因：" + e.Cause);
                if (!string.IsNullOrEmpty(e.Alternative)) sb.AppendLine("   替代方案：" + e.Alternative);
            }
            return sb.ToString();
        }
    }
}
