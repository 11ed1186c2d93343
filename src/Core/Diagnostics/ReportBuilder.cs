/*
 * Renders a DiagnosticReport as plain text and wraps that text in HTML for export. BuildText is
 * the single source of content: a header with time, version, OS, .NET, admin rights, target server
 * and health score, then the issue list. In full mode it adds printers, services, connectivity,
 * print events and error-code explanations. BuildHtml encodes that same text inside a styled page,
 * and Save writes either form under the reports directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using PrinterRepairAssistant.Utils;
using PrinterRepairAssistant.Core.Knowledge;

namespace PrinterRepairAssistant.Core.Diagnostics
{
    /// <summary>报告生成器：支持文本（简/完整）和 HTML 报告。</summary>
    public static class ReportBuilder
    {
        public static string BuildText(DiagnosticReport report, bool full)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=================================================");
            sb.AppendLine(" 元来打印机修复助手 —— 诊断报告");
            sb.AppendLine("=================================================");
            sb.AppendLine("生成时间: " + report.ScannedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("程序版本: " + VersionInfo.Display);
            sb.AppendLine("操作系统: " + report.OsSummary);
            sb.AppendLine(".NET Framework: " + report.DotNetVersion);
            sb.AppendLine("管理员权限: " + (report.IsAdmin ? "是" : "否"));
            // The server line appears only when a server was given or detected during the scan.
            if (!string.IsNullOrEmpty(report.TargetServer))
                sb.AppendLine("目标共享服务器: " + report.TargetServer);
            sb.AppendLine(string.Format("健康度: {0} 分（{1}）", report.HealthScore, report.Grade));
            sb.AppendLine();

            sb.AppendLine("【一、发现的问题】");
            if (report.Issues.Count == 0) sb.AppendLine("未发现异常。");
            // Each issue prints as bracketed severity, risk and category tags plus its title. Its
            // non-blank detail lines follow, indented four spaces.
            foreach (var i in report.Issues)
            {
                sb.AppendLine(string.Format("[{0}][{1}][{2}] {3}", i.SeverityText, i.RiskText, i.CategoryText, i.Title));
                foreach (var line in SplitLines(i.Detail))
                    sb.AppendLine("    " + line);
            }
            sb.AppendLine();

            if (full)
            {
                sb.AppendLine("【二、打印机清单】");
                foreach (var p in report.Printers)
                    sb.AppendLine(string.Format(" · {0} ({1}) 端口={2} 驱动={3} 状态={4}",
                        p.Name, p.TypeText, p.PortName, p.DriverName, p.StateText));
                sb.AppendLine();

                sb.AppendLine("【三、相关服务】");
                foreach (var s in report.Services)
                    sb.AppendLine(string.Format(" · {0} ({1}) 状态={2} 启动类型={3}",
                        s.DisplayName, s.Name, s.StatusText, s.StartModeText));
                sb.AppendLine();

                // The connectivity section appears only when a ping was taken, which the scan does
                // only with a target server. The port list is also skipped when it is null.
                if (report.ServerPing != null)
                {
                    sb.AppendLine("【四、网络连通性】");
                    sb.AppendLine(" · ping " + report.TargetServer + ": " + report.ServerPing);
                    if (report.ServerPorts != null)
                        foreach (var pr in report.ServerPorts) sb.AppendLine(" · " + pr);
                    sb.AppendLine();
                }

                // The heading counts every event, but at most 30 are listed.
                sb.AppendLine("【五、打印服务日志（最近 " + report.RecentErrors.Count + " 条）】");
                foreach (var e in report.RecentErrors.Take(full ? 30 : 10))
                    sb.AppendLine(" · " + e);
                sb.AppendLine();

                // This section is left out entirely when no log error code matched a known entry.
                if (report.Suggestions.Count > 0)
                {
                    sb.AppendLine("【六、日志错误码解读】");
                    foreach (var s in report.Suggestions)
                        sb.AppendLine(string.Format(" · {0} {1}：{2}", s.Id, s.Name, s.Cause));
                    sb.AppendLine();
                }
            }
            else
            {
                // The short form replaces sections two to six with a note that the full export
                // contains the printer list, service states and log details.
                sb.AppendLine("（简版报告：导出完整报告可包含打印机清单、服务状态、日志明细）");
            }

            sb.AppendLine("=================================================");
            sb.AppendLine("日志与备份目录: " + AppPaths.Root);
            return sb.ToString();
        }

        public static string BuildHtml(DiagnosticReport report, bool full)
        {
            // Reusing the text keeps both formats identical in content. Encoding makes characters
            // such as < and & from printer names or log lines display as text inside the pre
            // block.
            string text = BuildText(report, full);
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"/>");
            sb.AppendLine("<title>打印故障诊断报告</title>");
            sb.AppendLine("<style>body{font-family:'Microsoft YaHei',Segoe UI,Arial;background:#f5f6f8;color:#222;padding:24px}");
            sb.AppendLine("h1{font-size:20px}.card{background:#fff;border-radius:10px;padding:16px 20px;margin-bottom:16px;box-shadow:0 1px 3px rgba(0,0,0,.1)}");
            sb.AppendLine("pre{white-space:pre-wrap;word-break:break-all;font-family:Consolas,Menlo,monospace;line-height:1.6;margin:0}");
            sb.AppendLine("</style></head><body>");
            sb.AppendLine("<div class='card'><h1>元来打印机修复助手 —— 诊断报告</h1>");
            sb.AppendLine("<pre>" + WebUtility.HtmlEncode(text) + "</pre></div>");
            sb.AppendLine("<div class='card'>版权所有 " + VersionInfo.Product + " " + VersionInfo.Display + "</div>");
            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        /// <summary>保存报告到报告目录，返回文件路径。</summary>
        public static string Save(DiagnosticReport report, bool full, bool html)
        {
            // The directory is created if needed. The file name uses the save time to the second,
            // not ScannedAt, and the html flag picks between .html and .txt.
            Directory.CreateDirectory(AppPaths.Reports);
            string name = string.Format("Report_{0:yyyyMMdd_HHmmss}", DateTime.Now);
            string file = Path.Combine(AppPaths.Reports, name + (html ? ".html" : ".txt"));
            string content = html ? BuildHtml(report, full) : BuildText(report, full);
            // The true argument writes a UTF-8 byte-order mark at the start of the file.
            File.WriteAllText(file, content, new UTF8Encoding(true));
            Logger.Info("已导出诊断报告: " + file);
            return file;
        }

        private static System.Collections.Generic.IEnumerable<string> SplitLines(string text)
        {
            // Null or empty detail yields no lines. Carriage returns are removed before splitting
            // on line feeds, and whitespace-only lines are dropped.
            if (string.IsNullOrEmpty(text)) return new string[0];
            return text.Replace("\r", string.Empty).Split('\n').Where(l => l.Trim().Length > 0);
        }
    }
}
