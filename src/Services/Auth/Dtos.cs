/*
 * Data shapes the authorization server returns inside the envelope's data, filled by
 * AuthApiClient's deserialization. Login results, /v1/me and payment results share UserDto,
 * SubscriptionDto and LicenseDto, while PlanDto adds display strings computed from Days and Price.
 */
using System;
using System.Collections.Generic;

namespace PrinterRepairAssistant.Services.Auth
{
    /// <summary>登录 / 注册 / 刷新令牌的返回。</summary>
    public class AuthResultDto
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>访问令牌有效秒数。</summary>
        public int ExpiresIn { get; set; }
        public UserDto User { get; set; }
        public SubscriptionDto Subscription { get; set; }
        public LicenseDto License { get; set; }
    }

    public class UserDto
    {
        public string Account { get; set; }
        public string DisplayName { get; set; }
    }

    public class SubscriptionDto
    {
        public string PlanCode { get; set; }
        public bool Active { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int RemainingDays { get; set; }
    }

    /// <summary>服务端签发的离线许可证（见 LicenseTicket）。</summary>
    public class LicenseDto
    {
        public string Data { get; set; }
        public string PublicKeyXml { get; set; }
    }

    /// <summary>GET /v1/me 的返回。</summary>
    public class MeDto
    {
        public UserDto User { get; set; }
        public SubscriptionDto Subscription { get; set; }
        public LicenseDto License { get; set; }
        public int DeviceLimit { get; set; }
        public List<DeviceDto> Devices { get; set; }
    }

    /// <summary>账号下绑定的一台设备。</summary>
    public class DeviceDto
    {
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public DateTime? LastSeenAt { get; set; }
        /// <summary>是否为本机。</summary>
        public bool Current { get; set; }
    }

    public class OtpSendDto
    {
        public string Hint { get; set; }
        /// <summary>演示环境下服务端直接返回的验证码。</summary>
        public string DevCode { get; set; }
    }

    public class QrCreateDto
    {
        public string Ticket { get; set; }
        public string QrContent { get; set; }
        public string ImageUrl { get; set; }
        public string Tip { get; set; }
        public string ShortCode { get; set; }
        /// <summary>二维码有效秒数。</summary>
        public int ExpireIn { get; set; }
    }

    public class QrStatusDto
    {
        /// <summary>pending | confirmed | expired。</summary>
        public string Status { get; set; }
        public AuthResultDto Auth { get; set; }
    }

    /// <summary>订阅套餐（GET /v1/plans）。</summary>
    public class PlanDto
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public int Days { get; set; }
        /// <summary>价格（元）。</summary>
        public decimal Price { get; set; }
        public bool Recommended { get; set; }

        /// <summary>
        /// "0.##" drops trailing zeros, so 99.00 shows as "¥99" and 19.90 as "¥19.9".
        /// </summary>
        public string PriceText { get { return "¥" + Price.ToString("0.##"); } }

        public string UnitText
        {
            get
            {
                // Years are tried before months: 365 gives "/年", 730 gives "/2年", 90 gives "/3个月",
                // and 45 or 0 fall through to "/45天" and "/0天".
                if (Days > 0 && Days % 365 == 0) return Days == 365 ? "/年" : "/" + Days / 365 + "年";
                if (Days > 0 && Days % 30 == 0) return Days == 30 ? "/月" : "/" + Days / 30 + "个月";
                return "/" + Days + "天";
            }
        }

        public string DaysText { get { return "有效期 " + Days + " 天"; } }

        public string PerMonthText
        {
            // Spreads the price over 30-day months. For example, 365 days at ¥99 gives 99*30/365 ≈
            // 8.137, shown as "约 ¥8.1/月". Plans under 30 days show nothing, which also keeps Days
            // from being zero in the division.
            get { return Days >= 30 ? "约 ¥" + (Price * 30m / Days).ToString("0.0") + "/月" : string.Empty; }
        }
    }

    public class PlanListDto
    {
        /// <summary>
        /// Starts as an empty list, so a response that omits plans can still be enumerated.
        /// </summary>
        public List<PlanDto> Plans { get; set; } = new List<PlanDto>();
        public string Hint { get; set; }
        /// <summary>mock | alipay。</summary>
        public string PaymentMode { get; set; }
    }

    /// <summary>下单结果（POST /v1/orders）。</summary>
    public class OrderDto
    {
        public string OrderId { get; set; }
        public string OrderNo { get; set; }
        /// <summary>mock | alipay。</summary>
        public string PayMode { get; set; }
        /// <summary>支付宝收银台地址。</summary>
        public string PayUrl { get; set; }
    }

    public class PayResultDto
    {
        public string OrderId { get; set; }
        public string OrderNo { get; set; }
        public string Status { get; set; }
        public SubscriptionDto Subscription { get; set; }
        public LicenseDto License { get; set; }
    }
}
