/*
 * Flattens the current license state and account details into plain properties for the UI. Whether
 * the user counts as signed in, and the short badge text, are both derived from State.
 */
using System;

namespace PrinterRepairAssistant.Services.Auth
{
    /// <summary>当前授权状态快照（界面绑定）。</summary>
    public class LicenseSnapshot
    {
        public LicenseState State { get; set; }
        public string Message { get; set; }
        public string Account { get; set; }
        public string DisplayName { get; set; }
        public string PlanCode { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public DateTime? OfflineUntil { get; set; }
        public int RemainingDays { get; set; }

        /// <summary>
        /// A stored login with an account, whatever the subscription.
        /// </summary>
        public bool IsAuthenticated
        {
            get
            {
                // Only these five states can go with a usable login. DeviceLimitReached, Blocked
                // and any other state count as signed out even when Account is filled.
                switch (State)
                {
                    case LicenseState.Active:
                    case LicenseState.OfflineGrace:
                    case LicenseState.NotSubscribed:
                    case LicenseState.Expired:
                    case LicenseState.ServerUnreachable:
                        return !string.IsNullOrEmpty(Account);
                    default:
                        return false;
                }
            }
        }

        /// <summary>侧边栏徽章文案。</summary>
        public string BadgeText
        {
            get
            {
                switch (State)
                {
                    // RemainingDays is shown as stored, so 0 reads "剩余 0 天"; the other states
                    // ignore it.
                    case LicenseState.Active: return "订阅有效 · 剩余 " + RemainingDays + " 天";
                    case LicenseState.OfflineGrace: return "离线可用";
                    case LicenseState.NotSubscribed: return "未订阅";
                    case LicenseState.Expired: return "已过期";
                    case LicenseState.DeviceLimitReached: return "设备已满";
                    case LicenseState.Blocked: return "设备已解绑";
                    case LicenseState.ServerUnreachable: return "无法连接授权服务器";
                    // Catches every state not named above.
                    default: return "未登录";
                }
            }
        }
    }
}
