using System.IO;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Core.Repair;
using PrinterRepairAssistant.SystemApi;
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
                Assert.Null(item.CheckAsync(new RepairContext()).Result);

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
    }
}
