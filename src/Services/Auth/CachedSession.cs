/*
 * Holds everything the client keeps of a login between runs: the tokens and their expiry, the
 * account, the subscription, and the offline license with its verification key.
 */
using System;

namespace PrinterRepairAssistant.Services.Auth
{
    /// <summary>本地缓存的登录会话（AuthTokenStore 加密保存）。</summary>
    public class CachedSession
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime? AccessExpiresAtUtc { get; set; }
        public string UserAccount { get; set; }
        public string DisplayName { get; set; }
        public DateTime? SubscriptionExpiresAtUtc { get; set; }
        public string PlanCode { get; set; }
        public string LicenseData { get; set; }
        public string LicensePublicKeyXml { get; set; }
        public DateTime? LastVerifiedUtc { get; set; }
        public int DeviceLimit { get; set; }

        /// <summary>
        /// Only the access token's presence is checked; an expired token or one with no expiry
        /// still counts.
        /// </summary>
        public bool HasToken { get { return !string.IsNullOrEmpty(AccessToken); } }
    }
}
