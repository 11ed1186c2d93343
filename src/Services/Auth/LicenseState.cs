/*
 * License states. Unknown is pinned to zero, so a default-initialized value reads as Unknown.
 */
namespace PrinterRepairAssistant.Services.Auth
{
    /// <summary>License 行为：尚未登录、已登录有权、离线宽限、过期、设备超限等。</summary>
    public enum LicenseState
    {
        Unknown = 0,
        Anonymous,
        NotSubscribed,
        Active,
        OfflineGrace,
        Expired,
        DeviceLimitReached,
        Blocked,
        ServerUnreachable,
    }
}
