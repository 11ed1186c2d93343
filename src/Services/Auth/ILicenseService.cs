/*
 * Contract for the account and license layer. Current holds the latest license snapshot, and
 * StateChanged signals changes to it. The methods cover password, registration, one-time-code and
 * QR-ticket sign-in, logout, device listing and unbinding, plans and purchase.
 * EnsureCanRepairAsync and RefreshAsync both return a LicenseCheckResult, and RequestAuthorization
 * is a caller-settable async callback that yields a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrinterRepairAssistant.Services.Auth
{
    public interface ILicenseService
    {
        LicenseSnapshot Current { get; }
        event EventHandler StateChanged;

        string PaymentMode { get; }

        System.Func<Task<bool>> RequestAuthorization { get; set; }

        Task InitializeAsync();
        Task<LicenseCheckResult> EnsureCanRepairAsync();
        Task<LicenseCheckResult> RefreshAsync();

        Task<LoginResult> LoginAsync(string phone, string password);
        Task<LoginResult> RegisterAsync(string phone, string password, string displayName);
        Task<OtpSendDto> SendOtpAsync(string phone);
        Task<LoginResult> VerifyOtpAsync(string phone, string code);
        Task<QrCreateDto> CreateQrAsync();
        Task<QrStatusDto> PollQrAsync(string ticket);

        Task AcceptQrAuthAsync(AuthResultDto auth);

        Task LogoutAsync();
        Task<List<DeviceDto>> GetDevicesAsync();
        Task UnbindDeviceAsync(string deviceId);
        Task<PlanListDto> GetPlansAsync();
        Task<PayResultDto> PurchaseAsync(string planCode);
    }
}
