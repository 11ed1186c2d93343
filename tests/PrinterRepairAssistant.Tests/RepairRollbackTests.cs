/*
 * Tests backing up and rolling back repairs through RegistryApi. A registry repair gets its old
 * value back, a knowledge-base repair has a value that did not exist deleted, one bad entry does
 * not stop the rest of a rollback, and a missing or corrupt session fails. Each test removes the
 * values it touched and deletes its backup session in finally.
 */
using System.IO;
using System.Linq;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Core.Repair;
using PrinterRepairAssistant.SystemApi;
using Xunit;

namespace PrinterRepairAssistant.Tests
{
    public class RepairRollbackTests
    {
        private const string LsaPath = @"SYSTEM\CurrentControlSet\Control\Lsa";
        private const string PointAndPrint = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint";

        [Fact]
        public void RegistryRepair_BacksUpAndRollbackRestoresTheOldValue()
        {
            var item = RepairItemRegistry.Find("SHARE_BLANK_PASSWORD");
            var ctx = new RepairContext();
            try
            {
                // Starting from 1 gives the check something to report. Afterwards, the single
                // backup entry must hold "1" as text.
                TestEnv.SetDword(LsaPath, "LimitBlankPasswordUse", 1);
                Assert.NotNull(item.CheckAsync(ctx).Result);

                var outcome = item.RepairAsync(ctx).Result;
                Assert.True(outcome.Success, outcome.Message);
                Assert.Equal(0, RegistryApi.GetDword(RegHive.HKLM, LsaPath, "LimitBlankPasswordUse"));
                Assert.Null(item.CheckAsync(new RepairContext()).Result);

                var saved = BackupManager.Load(ctx.Session.Id);
                Assert.Equal("1", saved.Entries.Single().Get("value"));

                var result = RestoreEngine.Rollback(ctx.Session.Id);
                Assert.True(result.Success, result.Message);
                Assert.Equal(1, RegistryApi.GetDword(RegHive.HKLM, LsaPath, "LimitBlankPasswordUse"));
            }
            finally
            {
                TestEnv.DeleteValue(LsaPath, "LimitBlankPasswordUse");
                // ctx starts without a session, so the null check keeps cleanup from failing when
                // an assertion stopped the test before the repair.
                if (ctx.Session != null) BackupManager.Delete(ctx.Session.Id);
            }
        }

        [Fact]
        public void KnowledgeRepair_RollbackDeletesAValueThatDidNotExist()
        {
            var item = RepairItemRegistry.Find("0x00000bcb");
            Assert.IsType<KnowledgeRepair>(item);
            var ctx = new RepairContext();
            try
            {
                // Removing the value first makes it absent before the repair, which is the case
                // this test covers.
                TestEnv.DeleteValue(PointAndPrint, "RestrictDriverInstallationToAdministrators");
                var issue = item.CheckAsync(ctx).Result;
                Assert.Equal("0x00000bcb", issue.ErrorCode);
                Assert.Contains("RestrictDriverInstallationToAdministrators", issue.Detail);

                // The spooler restart fails where there is no spooler, so the outcome is a failure,
                // but the registry step ran and was recorded.
                item.RepairAsync(ctx).Wait();
                Assert.Equal(0, RegistryApi.GetDword(RegHive.HKLM, PointAndPrint, "RestrictDriverInstallationToAdministrators"));

                // Restoring a value that had not existed means deleting it, so the line reports it
                // as restored and GetValue returns null.
                Assert.Contains(RestoreEngine.Rollback(ctx.Session.Id).Lines, l => l.Contains("RestrictDriverInstallationToAdministrators") && l.EndsWith("已还原"));
                Assert.Null(RegistryApi.GetValue(RegHive.HKLM, PointAndPrint, "RestrictDriverInstallationToAdministrators"));
            }
            finally
            {
                TestEnv.DeleteValue(PointAndPrint, "RestrictDriverInstallationToAdministrators");
                if (ctx.Session != null) BackupManager.Delete(ctx.Session.Id);
            }
        }

        [Fact]
        public void Rollback_GoesOnPastAFailingEntryAndReportsFailure()
        {
            var session = BackupManager.Create("rollback-test");
            try
            {
                TestEnv.SetDword(LsaPath, "LmCompatibilityLevel", 5);
                // A hand-built entry saying the value was 3 and existed, so the current 5 must be
                // turned back into 3.
                session.Add("RegistryValue", "value").Set("hive", "HKLM").Set("path", LsaPath)
                    .Set("name", "LmCompatibilityLevel").Set("kind", RegKind.DWord).Set("value", 3).Set("existed", true);
                // NoSuchMode is not a start mode, so this entry cannot be restored and the whole
                // rollback reports failure.
                session.Add("ServiceStart", "bad mode").Set("name", "Spooler").Set("oldMode", "NoSuchMode");
                BackupManager.Save(session);

                var result = RestoreEngine.Rollback(session.Id);
                Assert.False(result.Success);
                Assert.EndsWith("失败", result.Lines[0]);
                // The registry entry was still restored, so a failing entry does not stop the
                // others.
                Assert.Equal(3, RegistryApi.GetDword(RegHive.HKLM, LsaPath, "LmCompatibilityLevel"));
            }
            finally
            {
                TestEnv.DeleteValue(LsaPath, "LmCompatibilityLevel");
                BackupManager.Delete(session.Id);
            }
        }

        [Fact]
        public void Rollback_OfAMissingOrBrokenSessionFails()
        {
            Assert.False(RestoreEngine.Rollback("no-such-session").Success);

            var session = BackupManager.Create("broken");
            try
            {
                // Overwriting the manifest with invalid JSON creates the broken-session case.
                // Rollback reports it through the result's message instead of throwing.
                File.WriteAllText(Path.Combine(session.RootPath, "manifest.json"), "{ not json");
                var result = RestoreEngine.Rollback(session.Id);
                Assert.False(result.Success);
                Assert.Equal("备份会话不存在或清单已损坏", result.Message);
            }
            finally { BackupManager.Delete(session.Id); }
        }
    }
}
