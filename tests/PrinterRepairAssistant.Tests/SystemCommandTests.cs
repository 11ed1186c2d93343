/*
 * Runs rollbacks whose undo steps call Windows tools. TestEnv.FakeCommand replaces cmdkey.exe and
 * powershell.exe with shell scripts for the length of a using block. The file also checks that
 * ProcessRunner.Run honours its timeout even when a background child keeps the output pipe open.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Utils;
using Xunit;

namespace PrinterRepairAssistant.Tests
{
    /// <summary>The Windows commands behind the rollbacks and the command runner itself.</summary>
    public class SystemCommandTests
    {
        [Fact]
        public void Rollback_ReAddsACredentialAndDisablesAFirewallGroupThroughTheirCommands()
        {
            // A unique temp path, so parallel or repeated runs never read each other's recorded
            // arguments.
            string args = Path.Combine(Path.GetTempPath(), "pra-cmdkey-" + System.Guid.NewGuid().ToString("N"));
            var session = BackupManager.Create("凭据与防火墙回滚");
            // cmdkey records its arguments, one a line; NetSecurity finds both rules of the group
            // in the requested state.
            using (TestEnv.FakeCommand("cmdkey.exe", "printf '%s\\n' \"$@\" > '" + args + "'\n"))
            using (TestEnv.FakeCommand("powershell.exe", "echo RESULT:2/2\n"))
            {
                try
                {
                    // The entry records that the group was disabled before, so the rollback
                    // disables it again through PowerShell.
                    session.Add("FirewallGroup", "防火墙规则组 网络发现").Set("group", "网络发现").Set("enabled", false);
                    // existed=true means the credential was present before, so the rollback adds
                    // it back through cmdkey.
                    session.Add("Credential", "凭据 PC1").Set("target", "PC1").Set("user", "Zhang San").Set("existed", true);
                    BackupManager.Save(session);

                    var result = RestoreEngine.Rollback(session.Id);
                    Assert.True(result.Success, string.Join("\n", result.Lines));
                    // The rollback calls cmdkey with /add, then /user, then an empty /pass, in
                    // that order.
                    Assert.Equal(new[] { "/add:PC1", "/user:Zhang San", "/pass:" }, File.ReadAllLines(args));
                }
                finally { BackupManager.Delete(session.Id); File.Delete(args); }
            }
        }

        [Fact]
        public void Run_ReturnsAtTheTimeoutWhileAChildStillHoldsTheOutput()
        {
            var watch = Stopwatch.StartNew();
            // The backgrounded sleep inherits stdout, so waiting for the end of the output would
            // block for 20 seconds. Run must return at the 500 ms timeout instead.
            var r = ProcessRunner.Run("sh", "-c \"sleep 20 & sleep 20\"", 500, true);
            Assert.True(r.TimedOut);
            Assert.False(r.Success);
            // The 10-second bound sits well below the 20-second sleeps, so it only passes if Run
            // gave up at the timeout.
            Assert.True(watch.ElapsedMilliseconds < 10000, watch.ElapsedMilliseconds + " ms");
        }
    }
}
