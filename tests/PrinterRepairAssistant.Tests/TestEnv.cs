using System;
using System.IO;
using Microsoft.Win32;
using PrinterRepairAssistant.SystemApi;
using Xunit;

// The tests share the emulated registry, the spool folder and the backup folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinterRepairAssistant.Tests
{
    /// <summary>
    /// Points SystemRoot at a temp folder of its own, so spool checks and queue repairs touch no
    /// real folder, and removes the registry values a test set.
    /// </summary>
    internal static class TestEnv
    {
        private static readonly Lazy<string> _systemRoot = new Lazy<string>(() =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "pra-sysroot-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("SystemRoot", dir);
            return dir;
        });

        public static string SystemRoot { get { return _systemRoot.Value; } }

        public static void DeleteValue(string path, string name)
        {
            using (var k = Registry.LocalMachine.OpenSubKey(path, true))
            {
                if (k != null) k.DeleteValue(name, false);
            }
        }

        public static void SetDword(string path, string name, int value)
        {
            RegistryApi.SetValue(RegHive.HKLM, path, name, value, RegKind.DWord);
        }

        /// <summary>
        /// Puts a shell script named after a Windows command first on PATH; disposing restores
        /// PATH and deletes the script.
        /// </summary>
        public static IDisposable FakeCommand(string name, string script)
        {
            string bin = Path.Combine(Path.GetTempPath(), "pra-bin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bin);
            string file = Path.Combine(bin, name);
            File.WriteAllText(file, "#!/bin/sh\n" + script);
            System.Diagnostics.Process.Start("chmod", "+x " + file).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            return new Restore(() => { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(bin, true); });
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;
            public Restore(Action undo) { _undo = undo; }
            public void Dispose() { _undo(); }
        }
    }
}
