/*
 * Holds the result of one diagnostic scan as plain settable data: system facts, a 0-100 health
 * score, and lists of issues, printers, services, recent errors, matched knowledge entries and
 * notes. The constructor pre-creates the lists so consumers can add to them or iterate them
 * without null checks. Grade and IssueCountByCategory are recomputed from HealthScore and Issues
 * on every read.
 */
using System;
using System.Collections.Generic;
using PrinterRepairAssistant.Core.Knowledge;
using PrinterRepairAssistant.SystemApi;

namespace PrinterRepairAssistant.Core.Diagnostics
{
    /// <summary>一次诊断扫描的完整结果，供仪表盘与向导使用。</summary>
    public class DiagnosticReport
    {
        public DateTime ScannedAt { get; set; }
        public string OsSummary { get; set; }          // 如 "Windows 10 (x64)"
        public string DotNetVersion { get; set; }
        public bool IsAdmin { get; set; }

        public string TargetServer { get; set; }       // 扫描时选择的目标共享主机（空=全部）

        public int HealthScore { get; set; }           // 0-100
        public List<IssueItem> Issues { get; set; }    // 检测到的异常
        public List<PrinterInfo> Printers { get; set; }
        public List<ServiceStatusInfo> Services { get; set; }
        public List<PrintEventInfo> RecentErrors { get; set; }
        public List<ErrorCodeEntry> Suggestions { get; set; }  // 根据错误码匹配的知识条目
        public List<string> Notes { get; set; }        // 额外提示
        public PingResult ServerPing { get; set; }     // 目标主机 ping
        public List<PortProbeResult> ServerPorts { get; set; }  // 目标主机端口探测

        /// <summary>
        /// Creates empty lists for all six collections; ServerPing and ServerPorts stay null until
        /// a scan sets them, so readers must check them first.
        /// </summary>
        public DiagnosticReport()
        {
            Issues = new List<IssueItem>();
            Printers = new List<PrinterInfo>();
            this.Services = new List<ServiceStatusInfo>();
            RecentErrors = new List<PrintEventInfo>();
            Suggestions = new List<ErrorCodeEntry>();
            Notes = new List<string>();
        }

        /// <summary>健康分等级描述。</summary>
        public string Grade
        {
            // Thresholds are tested from the top down. A score of 90 or more gets the first grade,
            // 70-89 the second and 50-69 the third. Anything lower, including a negative value,
            // falls through to the last grade.
            get
            {
                if (HealthScore >= 90) return "优秀";
                if (HealthScore >= 70) return "良好";
                if (HealthScore >= 50) return "一般";
                return "较差";
            }
        }

        /// <summary>按分类统计异常。</summary>
        public int IssueCountByCategory(RepairCategory category)
        {
            // Linear count over Issues, so the counts for all categories add up to Issues.Count.
            int n = 0;
            foreach (var i in Issues) if (i.Category == category) n++;
            return n;
        }
    }
}
