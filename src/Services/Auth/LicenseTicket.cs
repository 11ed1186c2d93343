/*
 * Checks a server-signed offline license ticket made of a Base64 payload and a Base64 signature
 * joined by '|'. The signature is verified with the given RSA public key XML and SHA-256 over the
 * raw payload bytes before any JSON is read. The payload's dev, plan, exp and iat fields then pass
 * device, expiry, offline-window and plan checks in that order. The first failing step returns
 * false with a message in error. LicenseService.OfflineOrDeny uses the result.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Services.Auth
{
    /// <summary>
    /// 离线许可证（License Ticket）验签 / 校验。
    /// 服务端使用 RSA-SHA256 私钥签名；客户端仅持有对应公钥验签，无法反向伪造。
    /// Ticket 格式：Base64(payloadJson) + "|" + Base64(signatureBytes)
    /// </summary>
    public static class LicenseTicket
    {
        /// <summary>
        /// 校验许可证。
        /// </summary>
        /// <param name="data">`Base64(json)|Base64(sig)` 格式字符串。</param>
        /// <param name="publicKeyXml">RSA 公钥 XML（调用方应缓存）。</param>
        /// <param name="graceDays">离线可用期（天），需与服务端 License:GraceDays 一致。</param>
        /// <param name="expectedDeviceId">若为空则跳过设备匹配（便携模式）。</param>
        /// <param name="expiresAt">[出参] 许可证中记录的 UTC 时间 exp（订阅期满）。</param>
        /// <param name="issuedAt">[出参] 许可证签发时间。</param>
        /// <param name="error">[出参] 失败原因。</param>
        public static bool TryValidate(
            string data,
            string publicKeyXml,
            int graceDays,
            string expectedDeviceId,
            out DateTime expiresAt,
            out DateTime issuedAt,
            out string error)
        {
            // All outputs are set up front so every return has defined values. The two times are
            // filled before the expiry checks, so they can be set even when the result is false.
            expiresAt = DateTime.MinValue;
            issuedAt = DateTime.MinValue;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(data) || string.IsNullOrWhiteSpace(publicKeyXml))
            {
                error = "缺少离线许可证";
                return false;
            }

            // Exactly one '|' is required. '|' is not a Base64 character, so it can only be the
            // separator.
            var parts = data.Split('|');
            if (parts.Length != 2)
            {
                error = "许可证格式不正确";
                return false;
            }

            byte[] payloadBytes;
            byte[] signature;
            try
            {
                // Only invalid Base64 throws FormatException here; other problems surface at the
                // later steps.
                payloadBytes = Convert.FromBase64String(parts[0]);
                signature = Convert.FromBase64String(parts[1]);
            }
            catch (FormatException)
            {
                error = "许可证编码损坏";
                return false;
            }

            // 1) 验签
            try
            {
                // PersistKeyInCsp false keeps the imported public key out of the machine's key
                // store. Any exception, such as malformed key XML, counts as failure and is
                // logged.
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    if (!rsa.VerifyData(payloadBytes, SHA256.Create(), signature))
                    {
                        error = "许可证签名无效";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                error = "许可证验签失败：" + ex.Message;
                Logger.Warn(error);
                return false;
            }

            // 2) 解析 Payload
            try
            {
                var json = Encoding.UTF8.GetString(payloadBytes);
                var payload = JObject.Parse(json);

                // A missing field casts to null rather than throwing.
                var devId = (string)payload["dev"];
                var plan = (string)payload["plan"];

                // 3) 设备匹配（防止许可证从一台机器转移到另一台离线使用）
                if (!string.IsNullOrEmpty(expectedDeviceId)
                    && !string.IsNullOrEmpty(devId)
                    && !string.Equals(devId, expectedDeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    error = "许可证与当前设备不匹配";
                    return false;
                }

                // 4) 时间校验（统一按 UTC）
                expiresAt = ParseTime((string)payload["exp"]);
                issuedAt = ParseTime((string)payload["iat"]);

                if (expiresAt == DateTime.MinValue)
                {
                    error = "许可证缺少到期时间";
                    return false;
                }

                var now = DateTime.UtcNow;
                // The comparison is strict, so the ticket is still valid at the exact moment of
                // exp.
                if (now > expiresAt)
                {
                    error = "订阅已到期（" + expiresAt.ToLocalTime().ToString("yyyy-MM-dd") + "）";
                    return false;
                }

                // 离线可用期：签发后 graceDays 天内有效
                if (issuedAt != DateTime.MinValue
                    && now > issuedAt.AddDays(graceDays))
                {
                    error = "离线可用期已结束，请联网校验";
                    return false;
                }

                // 5) 套餐合法性
                if (string.IsNullOrEmpty(plan))
                {
                    error = "许可证缺少套餐信息";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "许可证解析失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 服务端时间（ISO8601 UTC，如 "2026-08-16T12:34:56Z"）→ UTC DateTime。
        /// </summary>
        private static DateTime ParseTime(string value)
        {
            // RoundtripKind keeps a trailing Z as Utc. A value with an offset comes back as Local
            // and is converted. A value without a zone is taken as already UTC.
            if (string.IsNullOrWhiteSpace(value)) return DateTime.MinValue;
            if (!DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
            {
                return DateTime.MinValue;
            }
            if (dt.Kind == DateTimeKind.Utc) return dt;
            if (dt.Kind == DateTimeKind.Local) return dt.ToUniversalTime();
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        }
    }
}
