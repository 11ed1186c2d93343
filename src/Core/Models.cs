/*
 * Defines the data passed around during a repair. IssueItem describes one detected problem and
 * turns its category, risk and severity enums into display labels. RepairOutcome collects a
 * repair's success flag, message and performed actions. RepairContext bundles the backup session,
 * the target server and printer, progress and cancellation, and sends every report to both the
 * progress sink and the log. ModelExtensions gives a second set of enum labels, worded differently
 * for categories.
 */
using System;
using System.Collections.Generic;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core
{
    /// <summary>
    /// 问题项模型
    /// </summary>
    public class IssueItem
    {
        public string RepairId { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string ErrorCode { get; set; }
        public RepairCategory Category { get; set; }
        public RiskLevel Risk { get; set; }
        public IssueSeverity Severity { get; set; }
        public bool RequiresRestart { get; set; }
        public bool Satisfied { get; set; }

        /// <summary>
        /// Any category other than Share, Service or Driver, including enum members added later, is
        /// shown with the diagnostics label.
        /// </summary>
        public string CategoryText =>
            Category switch
            {
                RepairCategory.Share => "共享连接",
                RepairCategory.Service => "服务队列",
                RepairCategory.Driver => "打印驱动",
                _ => "系统诊断"
            };

        /// <summary>
        /// Anything that is neither Safe nor Caution is labelled high risk, so an unmapped level is
        /// shown as the most severe.
        /// </summary>
        public string RiskText =>
            Risk switch
            {
                RiskLevel.Safe => "低风险",
                RiskLevel.Caution => "中风险",
                _ => "高风险"
            };

        /// <summary>
        /// Unlisted severities fall back to the informational label.
        /// </summary>
        public string SeverityText =>
            Severity switch
            {
                IssueSeverity.Warning => "警告",
                IssueSeverity.Critical => "严重",
                _ => "提示"
            };
    }

    /// <summary>
    /// 修复结果
    /// </summary>
    public class RepairOutcome
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public bool RequiresRestart { get; set; }
        public List<string> Actions { get; set; }

        public RepairOutcome()
        {
            // Actions starts as an empty list so callers can Add without a null check. The Ok and
            // Fail initialisers run after this constructor, so they keep the list.
            Actions = new List<string>();
        }

        public static RepairOutcome Ok(string message) => new RepairOutcome { Success = true, Message = message };
        public static RepairOutcome Fail(string message) => new RepairOutcome { Success = false, Message = message };
    }

    /// <summary>
    /// 修复上下文
    /// </summary>
    public class RepairContext
    {
        public BackupSession Session { get; set; }
        public string TargetServer { get; set; }
        public string TargetPrinter { get; set; }
        public IProgress<string> Progress { get; set; }
        public System.Threading.CancellationToken Token { get; set; }

        public void Report(string message)
        {
            // The progress sink is optional and is skipped when null, but the logger receives
            // every message.
            Progress?.Report(message);
            Logger.Info(message);
        }
    }

    public static class ModelExtensions
    {
        /// <summary>
        /// These category labels differ in wording from IssueItem.CategoryText, so the two are not
        /// interchangeable in UI text.
        /// </summary>
        public static string Text(this RepairCategory category) =>
            category switch
            {
                RepairCategory.Share => "共享修复",
                RepairCategory.Service => "服务与队列",
                RepairCategory.Driver => "驱动管理",
                _ => "诊断分析"
            };

        public static string Text(this RiskLevel risk) =>
            risk switch
            {
                RiskLevel.Safe => "低风险",
                RiskLevel.Caution => "中风险",
                _ => "高风险"
            };
    }
}
