/*
 * Tests the queue-clearing repair against the test system root. Job files are moved into the
 * backup and rollback brings them back, and a failure to create the backup folder still leads to
 * one spooler start attempt.
 */
using System.Collections.Generic;
using System.IO;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Core.Repair;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.Utils;
using Xunit;

namespace PrinterRepairAssistant.Tests
{
    public class QueueTests
    {
        [Fact]
        public void ClearQueue_MovesJobFilesIntoTheBackupAndRollbackBringsThemBack()
        {
            string spool = Path.Combine(TestEnv.SystemRoot, "System32", "spool", "PRINTERS");
            Assert.Equal(spool, SpoolApi.PrintersPath);
            Directory.CreateDirectory(spool);
            // An .SPL and .shd pair counts as two queue files. notes.txt has another extension and
            // must be left in place.
            File.WriteAllText(Path.Combine(spool, "00012.SPL"), "job");
            File.WriteAllText(Path.Combine(spool, "00012.shd"), "header");
            File.WriteAllText(Path.Combine(spool, "notes.txt"), "not a job");
            var ctx = new RepairContext();
            try
            {
                var item = RepairItemRegistry.Find("SERVICE_QUEUE");
                Assert.Contains("后台文件 2 个", item.CheckAsync(ctx).Result.Detail);

                Assert.True(item.RepairAsync(ctx).Result.Success);
                Assert.Equal(0, SpoolApi.QueueFileCount());
                Assert.True(File.Exists(Path.Combine(spool, "notes.txt")));
                // A fresh context gives null, meaning no issue remains after the repair.
                Assert.Null(item.CheckAsync(new RepairContext()).Result);

                // RepairAsync filled ctx.Session; that session is rolled back here and deleted in
                // finally.
                Assert.True(RestoreEngine.Rollback(ctx.Session.Id).Success);
                Assert.Equal(2, SpoolApi.QueueFileCount());
                Assert.Equal("job", File.ReadAllText(Path.Combine(spool, "00012.SPL")));
            }
            finally
            {
                Directory.Delete(spool, true);
                if (ctx.Session != null) BackupManager.Delete(ctx.Session.Id);
            }
        }

        [Fact]
        public void ClearQueue_StartsTheSpoolerAgainWhenTheBackupFolderCannotBeMade()
        {
            var started = new List<string>();
            // Only messages starting with the Spooler start-failure text are kept. Exactly one
            // such message shows a single start attempt after the failure.
            Logger.Subscribe(e => { lock (started) if (e.Message.StartsWith("服务 Spooler 未能启动")) started.Add(e.Message); });
            var ctx = new RepairContext { Session = BackupManager.Create("队列备份失败") };
            try
            {
                // A file where the backup folder of the queue files goes makes its creation throw.
                File.WriteAllText(Path.Combine(ctx.Session.RootPath, "queue_files"), "");
                // GetAwaiter().GetResult() rethrows the original IOException instead of wrapping
                // it in an AggregateException.
                Assert.ThrowsAny<IOException>(() => RepairItemRegistry.Find("SERVICE_QUEUE").RepairAsync(ctx).GetAwaiter().GetResult());
                lock (started) Assert.Single(started);
            }
            finally { BackupManager.Delete(ctx.Session.Id); }
        }
    }
}
