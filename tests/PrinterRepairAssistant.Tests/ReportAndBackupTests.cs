/*
 * Checks the HTML and text reports built from a small diagnostic report, and the lifecycle of
 * backup sessions. Report() builds a fresh report for each call, so the brief and full text never
 * share state. The backup test saves two sessions one after the other. It then reads them back
 * through Load, List and Delete, and removes both folders in finally so later runs start clean.
 */
using System;
using System.IO;
using System.Linq;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Core.Diagnostics;
using PrinterRepairAssistant.SystemApi;
using Xunit;

namespace PrinterRepairAssistant.Tests
{
    public class ReportAndBackupTests
    {
        /// <summary>
        /// The title carries &lt;, &amp; and &gt; to exercise HTML encoding. The detail has an
        /// empty line between two lines, which the brief text is expected to drop.
        /// </summary>
        private static DiagnosticReport Report()
        {
            var report = new DiagnosticReport { ScannedAt = DateTime.Now, HealthScore = 75, OsSummary = "test" };
            report.Issues.Add(new IssueItem { Title = "打印机 <HP & Co>", Detail = "第一行\r\n\r\n第二行", Severity = IssueSeverity.Warning });
            report.Printers.Add(new PrinterInfo { Name = "HP1020", WorkOffline = true });
            return report;
        }

        [Fact]
        public void Save_WritesHtmlEncodedReportFile()
        {
            // Save returns the path of the file it wrote, so the finally block can remove exactly
            // that file even when an assertion fails.
            string file = ReportBuilder.Save(Report(), true, true);
            try
            {
                Assert.EndsWith(".html", file);
                string html = File.ReadAllText(file);
                // The encoded form must appear and the raw form must not, so a report that left
                // the title unescaped fails.
                Assert.Contains("&lt;HP &amp; Co&gt;", html);
                Assert.DoesNotContain("<HP & Co>", html);
                Assert.Contains("HP1020", html);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void BuildText_BriefLeavesOutTheListsAndBlankDetailLines()
        {
            string full = ReportBuilder.BuildText(Report(), true);
            string brief = ReportBuilder.BuildText(Report(), false);
            // The full text lists each printer with empty port and driver fields, and
            // WorkOffline=true shows as the offline state.
            Assert.Contains("HP1020 (本地打印机) 端口= 驱动= 状态=脱机", full);
            Assert.DoesNotContain("【二、打印机清单】", brief);
            Assert.Contains("健康度: 75 分（良好）", brief);
            // In the brief text each detail line is indented by four spaces, and the empty line
            // between them is gone.
            Assert.Contains("    第一行" + Environment.NewLine + "    第二行", brief);
        }

        [Fact]
        public void Backups_AreListedNewestFirstAndDeleted()
        {
            // The older session is saved first, so it must sort after the second one in List.
            var older = BackupManager.Create("较早的备份");
            older.Add("Info", "较早的记录");
            BackupManager.Save(older);
            // Created within the same second, the second session still gets a folder of its own.
            var session = BackupManager.Create("列表测试");
            try
            {
                session.Add("Info", "一条记录");
                BackupManager.Save(session);
                Assert.NotEqual(older.Id, session.Id);
                Assert.Equal("较早的记录", BackupManager.Load(older.Id).Entries.Single().Description);
                var ids = BackupManager.List().Select(b => b.Id).ToList();
                // List orders sessions newest first, so the later session has the smaller index.
                Assert.True(ids.IndexOf(session.Id) < ids.IndexOf(older.Id));
                var listed = BackupManager.List().Single(b => b.Id == session.Id);
                // Count is the number of entries added before saving (one here), and Size is
                // positive once the session is on disk.
                Assert.Equal(1, listed.Count);
                Assert.Equal("列表测试", listed.Label);
                Assert.True(listed.Size > 0);

                Assert.True(BackupManager.Delete(session.Id));
                Assert.DoesNotContain(BackupManager.List(), b => b.Id == session.Id);
                // Deleting a session that is already gone still returns true.
                Assert.True(BackupManager.Delete(session.Id));
            }
            finally { BackupManager.Delete(session.Id); BackupManager.Delete(older.Id); }
        }
    }
}
