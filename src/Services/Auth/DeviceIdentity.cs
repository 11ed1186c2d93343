using System;
using System.Security.Cryptography;
using System.Text;
using PrinterRepairAssistant.SystemApi;

namespace PrinterRepairAssistant.Services.Auth
{
    /// <summary>
    /// A stable id of this machine: a hash of the registry's MachineGuid, else of the machine name.
    /// </summary>
    public static class DeviceIdentity
    {
        private static readonly Lazy<string> _id = new Lazy<string>(Compute);

        public static string Id { get { return _id.Value; } }

        private static string Compute()
        {
            string source = RegistryApi.GetString(RegHive.HKLM, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
            if (string.IsNullOrWhiteSpace(source)) source = Environment.MachineName;
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source.Trim().ToLowerInvariant()));
                return BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
