/*
 * Two small result objects: one says whether a repair may go ahead and why, the other reports a
 * sign-in attempt together with the server's auth payload.
 */
namespace PrinterRepairAssistant.Services.Auth
{
    /// <summary>修复前授权校验的结果。</summary>
    public class LicenseCheckResult
    {
        public bool Allowed { get; set; }
        public LicenseState State { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Allow always sets State to Active; only Deny can carry another state, which the caller
        /// chooses.
        /// </summary>
        public static LicenseCheckResult Allow(string message)
        {
            return new LicenseCheckResult { Allowed = true, State = LicenseState.Active, Message = message };
        }

        public static LicenseCheckResult Deny(LicenseState state, string message)
        {
            return new LicenseCheckResult { Allowed = false, State = state, Message = message };
        }
    }

    /// <summary>登录 / 注册 / 验证码登录的结果。</summary>
    public class LoginResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public AuthResultDto Auth { get; set; }
    }
}
