/*
 * Wraps each authorization-server endpoint in a one-line method that picks the verb, relative
 * path, optional bearer token and an anonymous JSON body, then hands everything to SendAsync.
 * SendAsync builds the absolute URL from the current settings on every call, sends it through one
 * shared HttpClient and turns transport failures into network ApiExceptions. Unwrap then checks
 * the {code, message, data} envelope and deserializes data into the requested type. Login,
 * register, OTP verify, QR create and refresh all send this machine's device id and name so the
 * server can bind the session to the device.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrinterRepairAssistant.Services.Auth
{
    /// <summary>
    /// 授权服务器接口（SettingsService.Current.ApiBaseUrl）。每个响应是 {code, message, data}：
    /// code 为 ApiCodes.Ok 时返回 data，否则抛出带服务端消息的 ApiException。
    /// </summary>
    public class AuthApiClient
    {
        private const string NetworkErrorMessage = "无法连接授权服务器，请检查网络后重试";
        /// <summary>
        /// One static client serves every call and DownloadImageAsync; when its 15-second timeout
        /// passes it throws TaskCanceledException, which SendAsync reports as a network error.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public Task<AuthResultDto> LoginAsync(string phone, string password)
        {
            return SendAsync<AuthResultDto>(HttpMethod.Post, "v1/auth/login", null,
                new { phone, password, deviceId = DeviceIdentity.Id, deviceName = Environment.MachineName });
        }

        public Task<AuthResultDto> RegisterAsync(string phone, string password, string displayName)
        {
            return SendAsync<AuthResultDto>(HttpMethod.Post, "v1/auth/register", null,
                new { phone, password, displayName, deviceId = DeviceIdentity.Id, deviceName = Environment.MachineName });
        }

        public Task<OtpSendDto> OtpSendAsync(string phone)
        {
            return SendAsync<OtpSendDto>(HttpMethod.Post, "v1/auth/otp/send", null, new { phone });
        }

        public Task<AuthResultDto> OtpVerifyAsync(string phone, string code)
        {
            return SendAsync<AuthResultDto>(HttpMethod.Post, "v1/auth/otp/verify", null,
                new { phone, code, deviceId = DeviceIdentity.Id, deviceName = Environment.MachineName });
        }

        public Task<QrCreateDto> QrCreateAsync()
        {
            return SendAsync<QrCreateDto>(HttpMethod.Post, "v1/auth/qr", null,
                new { deviceId = DeviceIdentity.Id, deviceName = Environment.MachineName });
        }

        public Task<QrStatusDto> QrStatusAsync(string ticket)
        {
            // The ticket comes from QrCreateAsync and is escaped into the query string; a null
            // ticket is sent as an empty value rather than throwing.
            return SendAsync<QrStatusDto>(HttpMethod.Get, "v1/auth/qr/status?ticket=" + Uri.EscapeDataString(ticket ?? string.Empty), null, null);
        }

        public Task<AuthResultDto> RefreshAsync(string refreshToken)
        {
            return SendAsync<AuthResultDto>(HttpMethod.Post, "v1/auth/refresh", null,
                new { refreshToken, deviceId = DeviceIdentity.Id, deviceName = Environment.MachineName });
        }

        public Task LogoutAsync(string accessToken, string refreshToken)
        {
            // JToken lets Unwrap accept any data shape; the value is dropped, so the caller only
            // sees completion or an ApiException.
            return SendAsync<JToken>(HttpMethod.Post, "v1/auth/logout", accessToken, new { refreshToken });
        }

        public Task<MeDto> MeAsync(string accessToken)
        {
            return SendAsync<MeDto>(HttpMethod.Get, "v1/me", accessToken, null);
        }

        public Task UnbindDeviceAsync(string accessToken, string deviceId)
        {
            return SendAsync<JToken>(HttpMethod.Delete, "v1/devices/" + Uri.EscapeDataString(deviceId ?? string.Empty), accessToken, null);
        }

        public Task<PlanListDto> PlansAsync()
        {
            return SendAsync<PlanListDto>(HttpMethod.Get, "v1/plans", null, null);
        }

        public Task<OrderDto> CreateOrderAsync(string accessToken, string planCode)
        {
            return SendAsync<OrderDto>(HttpMethod.Post, "v1/orders", accessToken, new { planCode });
        }

        public Task<PayResultDto> MockPayAsync(string accessToken, string orderId)
        {
            return SendAsync<PayResultDto>(HttpMethod.Post, "v1/orders/" + Uri.EscapeDataString(orderId ?? string.Empty) + "/mock-pay", accessToken, null);
        }

        /// <summary>下载小程序码等图片。</summary>
        public static Task<byte[]> DownloadImageAsync(string url)
        {
            // Bypasses the envelope handling, so failures surface as HttpClient's own exceptions
            // rather than as ApiException.
            return Http.GetByteArrayAsync(url);
        }

        private static async Task<T> SendAsync<T>(HttpMethod method, string path, string accessToken, object body)
        {
            string baseUrl = SettingsService.Current.ApiBaseUrl ?? string.Empty;
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            using (var request = new HttpRequestMessage(method, new Uri(new Uri(baseUrl), path)))
            {
                if (!string.IsNullOrEmpty(accessToken))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // Only calls with a body get JSON content; the GET and DELETE calls pass null and
                // send none.
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

                int status;
                string text;
                try
                {
                    // The response is disposed as soon as the status and text are read, so Unwrap
                    // works on plain values only.
                    using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                    {
                        status = (int)response.StatusCode;
                        text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
                catch (HttpRequestException) { throw new ApiException(0, 0, NetworkErrorMessage, isNetworkError: true); }
                catch (TaskCanceledException) { throw new ApiException(0, 0, NetworkErrorMessage, isNetworkError: true); }

                // Unwrap runs outside the try, so its ApiExceptions and deserialization errors are
                // never relabelled as network errors.
                return Unwrap<T>(status, text);
            }
        }

        private static T Unwrap<T>(int status, string text)
        {
            bool httpOk = status >= 200 && status < 300;
            JObject envelope = null;
            // Any text that is not a JSON object, including an empty body or a JSON array, throws
            // here and leaves envelope null.
            try { envelope = JObject.Parse(text ?? string.Empty); }
            catch (JsonException) { }

            if (envelope == null)
            {
                // With no envelope, a 2xx status means the data was unreadable and any other
                // status is reported by its number.
                throw new ApiException(0, status, httpOk
                    ? "授权服务器返回了无法识别的数据"
                    : "授权服务器返回错误（HTTP " + status + "）", false);
            }

            // A missing code follows the HTTP status: 2xx counts as Ok, anything else as 0. For
            // example a 500 with {"message":"x"} throws with code 0 and message "x", while a 200
            // carrying only {"data":{...}} succeeds.
            int code = envelope.Value<int?>("code") ?? (httpOk ? ApiCodes.Ok : 0);
            // Both must hold: a non-2xx status fails even when the envelope says Ok, and an error
            // code fails even on a 2xx.
            if (code != ApiCodes.Ok || !httpOk)
            {
                string message = envelope.Value<string>("message");
                if (string.IsNullOrEmpty(message)) message = "授权服务器返回错误（HTTP " + status + "）";
                throw new ApiException(code, status, message, false);
            }

            JToken data = envelope["data"];
            // A missing or null data yields default(T), so a successful call can still return null
            // for reference types.
            return data == null || data.Type == JTokenType.Null ? default(T) : data.ToObject<T>();
        }
    }
}
