using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Services.Auth
{
    /// <summary>
    /// Keeps the login session in one file under AppPaths.Root, protected for the current Windows
    /// user, since it holds tokens.
    /// </summary>
    public class AuthTokenStore
    {
        private static string FilePath { get { return Path.Combine(AppPaths.Root, "session.dat"); } }

        /// <summary>Never null: an empty session when there is none or it cannot be read.</summary>
        public CachedSession Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new CachedSession();
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
                return JsonConvert.DeserializeObject<CachedSession>(Encoding.UTF8.GetString(plain)) ?? new CachedSession();
            }
            catch (Exception ex)
            {
                Logger.Warn("读取登录会话失败: " + ex.Message);
                return new CachedSession();
            }
        }

        public void Save(CachedSession session)
        {
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(session ?? new CachedSession()));
                File.WriteAllBytes(FilePath, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) { Logger.Warn("保存登录会话失败: " + ex.Message); }
        }

        public void Clear()
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch (Exception ex) { Logger.Warn("清除登录会话失败: " + ex.Message); }
        }
    }
}
