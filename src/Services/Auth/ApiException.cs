/*
 * Carries the failure of an authorization-server call: the envelope code, the HTTP status and
 * whether the server was reached at all, so callers can tell unauthorized, device-limit and
 * network cases apart.
 */
using System;

namespace PrinterRepairAssistant.Services.Auth
{
    /// <summary>授权服务器返回的错误，或无法连接服务器。</summary>
    public class ApiException : Exception
    {
        public ApiException(int code, int httpStatus, string message, bool isNetworkError)
            : base(message)
        {
            Code = code;
            HttpStatus = httpStatus;
            IsNetworkError = isNetworkError;
        }

        public int Code { get; private set; }
        public int HttpStatus { get; private set; }
        public bool IsNetworkError { get; private set; }
        /// <summary>
        /// Either signal is enough, so a 401 whose body is unreadable or lacks a code still counts
        /// as unauthorized.
        /// </summary>
        public bool IsUnauthorized { get { return Code == ApiCodes.Unauthorized || HttpStatus == 401; } }
        public bool IsDeviceLimit { get { return Code == ApiCodes.DeviceLimitReached; } }
    }
}
