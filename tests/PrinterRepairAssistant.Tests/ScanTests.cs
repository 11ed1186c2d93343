/*
 * Drives DiagnosticsEngine.Scan against a registry value that TestEnv sets and removes, and checks
 * both the ordering of the issues and the scoring rules. Scan is called with null arguments and no
 * cancellation. Each registry change is undone in finally, so other scans see the default state
 * again.
 */
using System.Linq;
using System.Threading;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Core.Diagnostics;
using Xunit;

namespace PrinterRepairAssistant.Tests
{
    public class ScanTests
    {
        private const string ServersPath = @"SYSTEM\CurrentControlSet\Control\Print\Providers\LanMan Print Services\Servers";

        public ScanTests() { Assert.NotNull(TestEnv.SystemRoot); }

        [Fact]
        public void Scan_ReportsRegistryIssueOnlyWhileTheValueIsWrong()
        {
            try
            {
                // With AddPrinterDrivers set to 1, the scan must report the 709 issue as a warning
                // whose detail names the current value.
                TestEnv.SetDword(ServersPath, "AddPrinterDrivers", 1);
                var wrong = DiagnosticsEngine.Scan(null, null, CancellationToken.None);
                var issue = wrong.Issues.Single(i => i.RepairId == "SERVICE_PRINT_PATCH_709");
                Assert.Equal(IssueSeverity.Warning, issue.Severity);
                Assert.Contains("AddPrinterDrivers 当前为1", issue.Detail);
                // Scan stores the same score that CalcScore computes from its issue list.
                Assert.Equal(DiagnosticsEngine.CalcScore(wrong), wrong.HealthScore);

                TestEnv.SetDword(ServersPath, "AddPrinterDrivers", 0);
                var right = DiagnosticsEngine.Scan(null, null, CancellationToken.None);
                Assert.DoesNotContain(right.Issues, i => i.RepairId == "SERVICE_PRINT_PATCH_709");
                // Setting the value back to 0 removes exactly that one issue and leaves every
                // other finding unchanged.
                Assert.Equal(wrong.Issues.Count - 1, right.Issues.Count);
            }
            finally { TestEnv.DeleteValue(ServersPath, "AddPrinterDrivers"); }
        }

        [Fact]
        public void Scan_SortsBySeverityThenRisk()
        {
            var report = DiagnosticsEngine.Scan(null, null, CancellationToken.None);
            // The key puts higher severity first and, within one severity, lower risk first, as
            // long as Risk stays below 10. For example, severity 2 with risk 1 gives -19, and
            // severity 1 with risk 0 gives -10; since -19 sorts lower, the more severe issue comes
            // first.
            var keys = report.Issues.Select(i => -(int)i.Severity * 10 + (int)i.Risk).ToList();
            Assert.Equal(keys.OrderBy(k => k).ToList(), keys);
        }

        [Fact]
        public void CalcScore_DeductsBySeverityAndClampsAtZero()
        {
            var report = new DiagnosticReport();
            report.Issues.Add(new IssueItem { Severity = IssueSeverity.Critical });
            report.Issues.Add(new IssueItem { Severity = IssueSeverity.Warning });
            report.Issues.Add(new IssueItem { Severity = IssueSeverity.Warning });
            report.Issues.Add(new IssueItem { Severity = IssueSeverity.Info });
            // One critical, two warnings and one info issue give 52, which the Grade property maps
            // to its middle band.
            Assert.Equal(52, DiagnosticsEngine.CalcScore(report));
            Assert.Equal("一般", new DiagnosticReport { HealthScore = 52 }.Grade);

            for (int i = 0; i < 4; i++) report.Issues.Add(new IssueItem { Severity = IssueSeverity.Critical });
            // Four more critical issues would push the deduction past the whole score, so the
            // result is clamped to 0.
            Assert.Equal(0, DiagnosticsEngine.CalcScore(report));
        }
    }
}
