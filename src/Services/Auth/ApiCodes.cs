/*
 * Integer result codes: zero means success, and 1001 to 1005 name specific request failures.
 */
using Newtonsoft.Json;

namespace PrinterRepairAssistant.Services.Auth
{
    public static class ApiCodes
    {
        public const int Ok = 0;
        public const int BadRequest = 1001;
        public const int Unauthorized = 1002;
        public const int DeviceLimitReached = 1003;
        public const int NotFound = 1004;
        public const int Conflict = 1005;
    }
}
