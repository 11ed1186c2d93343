/*
 * Tests the login, license and heartbeat services against a small local HTTP server or against a
 * port where nothing listens. RefusingServer answers every request with one status and body and
 * records the method and path, so a test can check both the outcome and which call was made. The
 * base URL setting and the token store are shared by all tests. Each test therefore starts by
 * clearing stored tokens, and the class clears them again and restores the old URL afterwards.
 * Private heartbeat members are reached by reflection so a test can run one beat.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.Services.Auth;
using Xunit;

namespace PrinterRepairAssistant.Tests
{
    /// <summary>
    /// Answers every request on localhost with one fixed status and body: a server that refuses,
    /// or with 200 one that answers every call with the same data.
    /// </summary>
    internal sealed class RefusingServer : IDisposable
    {
        /// <summary>
        /// The background loop below takes requests from this listener, and closing it in Dispose
        /// ends the loop.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Entries look like "METHOD /path" and are added under a lock from the listener thread.
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        public RefusingServer(int status, string body)
        {
            Url = "http://localhost:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The body is encoded once here and the same bytes are reused for every reply.
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once the listener is closed, which ends the loop and the
                    // task.
                    try { ctx = _listener.GetContext(); } catch { return; }
                    lock (Requests) Requests.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            });
        }

        public string Url { get; private set; }

        public static int FreePort()
        {
            // Port 0 asks the system for an unused loopback port. The port number is read and then
            // released so the caller can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() { _listener.Close(); }
    }

    public class LicenseTests : IDisposable
    {
        private const string Refusal = "{\"code\":1002,\"message\":\"账号或密码错误\",\"data\":null}";
        /// <summary>
        /// Captured per test, since xUnit builds a new instance for every test, and restored in
        /// Dispose.
        /// </summary>
        private readonly string _defaultUrl = SettingsService.Current.ApiBaseUrl;

        /// <summary>
        /// Each test starts with no stored session.
        /// </summary>
        public LicenseTests() { new AuthTokenStore().Clear(); }

        public void Dispose()
        {
            new AuthTokenStore().Clear();
            SettingsService.Current.ApiBaseUrl = _defaultUrl;
        }

        [Fact]
        public async Task EnsureCanRepair_WithoutLoginIsDeniedAndAsksForAuthorization()
        {
            var license = new LicenseService();
            var denied = await license.EnsureCanRepairAsync();
            Assert.False(denied.Allowed);
            Assert.Equal(LicenseState.Anonymous, denied.State);
            Assert.False(license.Current.IsAuthenticated);
            Assert.Equal("未登录", license.Current.BadgeText);

            int asked = 0;
            // The hook returns false, so the second call stays denied. The asked counter proves
            // that EnsureCanRepairAsync called the hook exactly once.
            license.RequestAuthorization = () => { Interlocked.Increment(ref asked); return Task.FromResult(false); };
            var again = await license.EnsureCanRepairAsync();
            Assert.Equal(1, asked);
            Assert.False(again.Allowed);
            Assert.Equal("登录后即可使用修复功能", again.Message);
        }

        [Fact]
        public async Task EnsureCanRepair_WithUnreachableServerAndNoValidTicketIsDenied()
        {
            // Nothing listens on this free port, so every request fails to connect.
            SettingsService.Current.ApiBaseUrl = "http://localhost:" + RefusingServer.FreePort() + "/";
            new AuthTokenStore().Save(new CachedSession
            {
                AccessToken = "token",
                RefreshToken = "refresh",
                UserAccount = "13800000000",
                SubscriptionExpiresAtUtc = DateTime.UtcNow.AddDays(20),
                LicenseData = "bm90|c2lnbmVk",
                LicensePublicKeyXml = "<RSAKeyValue/>"
            });

            // The cached ticket data and the empty key give no valid offline ticket. The result is
            // therefore ServerUnreachable, though the stored token still counts as logged in.
            var license = new LicenseService();
            var result = await license.EnsureCanRepairAsync();
            Assert.False(result.Allowed);
            Assert.Equal(LicenseState.ServerUnreachable, result.State);
            Assert.Equal("无法连接授权服务器，请检查网络后重试", result.Message);
            Assert.True(license.Current.IsAuthenticated);

            // Within the retry cool-down the ticket is checked again without the network.
            Assert.False((await license.EnsureCanRepairAsync()).Allowed);
        }

        [Fact]
        public async Task EnsureCanRepair_WithExpiredSubscriptionIsDeniedLocally()
        {
            using (var server = new RefusingServer(401, Refusal))
            {
                SettingsService.Current.ApiBaseUrl = server.Url;
                new AuthTokenStore().Save(new CachedSession
                {
                    AccessToken = "token",
                    UserAccount = "13800000000",
                    SubscriptionExpiresAtUtc = DateTime.UtcNow.AddDays(-1)
                });
                var license = new LicenseService();
                var result = await license.EnsureCanRepairAsync();
                Assert.Equal(LicenseState.Expired, result.State);
                Assert.Equal("已过期", license.Current.BadgeText);
                // The server would answer 401, but no request was recorded, so an expired
                // subscription is refused before any network call.
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public async Task Heartbeat_LogsOutAndBlocksOnlyWhenThisDeviceIsNoLongerListed()
        {
            var previous = AppServices.License;
            var heartbeat = new DeviceHeartbeatService();
            int blocked = 0;
            heartbeat.Blocked += (s, e) => Interlocked.Increment(ref blocked);
            // Beat and _beating are private, so reflection reaches them. beatOnce invokes one beat
            // and then waits up to ten seconds for _beating to drop to 0; the test fails if it
            // does not.
            var beat = typeof(DeviceHeartbeatService).GetMethod("Beat", BindingFlags.NonPublic | BindingFlags.Instance);
            var beating = typeof(DeviceHeartbeatService).GetField("_beating", BindingFlags.NonPublic | BindingFlags.Instance);
            Action beatOnce = () =>
            {
                beat.Invoke(heartbeat, null);
                Assert.True(SpinWait.SpinUntil(() => (int)beating.GetValue(heartbeat) == 0, 10000));
            };
            // In listed, this device is the entry marked current. Unbound lists only another
            // device, which the heartbeat has to treat as this device having been removed.
            const string listed = "{\"code\":0,\"data\":{\"devices\":[{\"deviceId\":\"other\",\"current\":false},{\"deviceId\":\"this\",\"current\":true}]}}";
            const string unbound = "{\"code\":0,\"data\":{\"devices\":[{\"deviceId\":\"other\",\"current\":false}]}}";
            try
            {
                using (var server = new RefusingServer(200, listed))
                {
                    SettingsService.Current.ApiBaseUrl = server.Url;
                    new AuthTokenStore().Save(new CachedSession
                    {
                        AccessToken = "token",
                        RefreshToken = "refresh",
                        UserAccount = "13800000000",
                        SubscriptionExpiresAtUtc = DateTime.UtcNow.AddDays(20)
                    });
                    var license = new LicenseService();
                    await license.InitializeAsync();
                    Assert.Equal(LicenseState.Active, license.Current.State);
                    // Installed globally because the second half checks the state through
                    // AppServices.License. The finally block puts the previous one back.
                    AppServices.License = license;

                    beatOnce();
                    Assert.Equal(0, blocked);
                    Assert.Equal(LicenseState.Active, license.Current.State);
                    Assert.True(new AuthTokenStore().Load().HasToken);
                }
                using (var server = new RefusingServer(200, unbound))
                {
                    SettingsService.Current.ApiBaseUrl = server.Url;
                    // Only the base URL changes. The same license now gets the unbound list, so
                    // one beat raises Blocked once, logs out and clears the stored token.
                    beatOnce();
                    Assert.Equal(1, blocked);
                    Assert.Equal(LicenseState.Anonymous, AppServices.License.Current.State);
                    Assert.False(new AuthTokenStore().Load().HasToken);
                }
            }
            finally { AppServices.License = previous; }
        }

        [Fact]
        public void TicketValidation_RefusesMissingMalformedAndBadlySignedTickets()
        {
            DateTime exp, iat;
            string error;
            Assert.False(LicenseTicket.TryValidate("", "<RSAKeyValue/>", 7, "dev", out exp, out iat, out error));
            Assert.Equal("缺少离线许可证", error);
            Assert.False(LicenseTicket.TryValidate("no-separator", "<RSAKeyValue/>", 7, "dev", out exp, out iat, out error));
            Assert.Equal("许可证格式不正确", error);
            Assert.False(LicenseTicket.TryValidate("***|***", "<RSAKeyValue/>", 7, "dev", out exp, out iat, out error));
            Assert.Equal("许可证编码损坏", error);

            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                "{\"dev\":\"dev\",\"plan\":\"year\",\"exp\":\"2099-01-01T00:00:00Z\",\"iat\":\"" + DateTime.UtcNow.ToString("o") + "\"}"));
            // The payload is well formed and not expired, so the only reason left to refuse it is
            // a signature that the freshly generated key never made.
            string signature = Convert.ToBase64String(new byte[256]);
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                Assert.False(LicenseTicket.TryValidate(payload + "|" + signature, rsa.ToXmlString(false), 7, "dev", out exp, out iat, out error));
                Assert.Equal("许可证签名无效", error);
            }
        }

        [Fact]
        public async Task ApiClient_TurnsErrorEnvelopeAndRefusedConnectionIntoApiException()
        {
            var client = new AuthApiClient();
            using (var server = new RefusingServer(403, "{\"code\":1003,\"message\":\"设备数量已达上限\",\"data\":null}"))
            {
                SettingsService.Current.ApiBaseUrl = server.Url;
                // The error envelope becomes an ApiException: the code and message come from the
                // body and the status from the response, and this code is flagged as a device
                // limit.
                var ex = await Assert.ThrowsAsync<ApiException>(() => client.MeAsync("token"));
                Assert.Equal(1003, ex.Code);
                Assert.Equal(403, ex.HttpStatus);
                Assert.Equal("设备数量已达上限", ex.Message);
                Assert.True(ex.IsDeviceLimit);
                Assert.False(ex.IsNetworkError);
                Assert.Equal("GET /v1/me", server.Requests[0]);
            }

            // Nothing listens on this port, so the call fails to connect. It surfaces as an
            // ApiException marked as a network error with a fixed message, not as a socket
            // exception.
            SettingsService.Current.ApiBaseUrl = "http://localhost:" + RefusingServer.FreePort();
            var down = await Assert.ThrowsAsync<ApiException>(() => client.PlansAsync());
            Assert.True(down.IsNetworkError);
            Assert.Equal("无法连接授权服务器，请检查网络后重试", down.Message);
        }

        [Fact]
        public async Task Login_AgainstARefusingServerFailsWithTheServersMessage()
        {
            using (var server = new RefusingServer(401, Refusal))
            {
                SettingsService.Current.ApiBaseUrl = server.Url;
                var license = new LicenseService();
                var result = await license.LoginAsync("13800000000", "secret1");
                Assert.False(result.Success);
                Assert.Equal("账号或密码错误", result.Message);
                Assert.False((await license.EnsureCanRepairAsync()).Allowed);
                // The refusal reaches the caller as the server's own message, and a failed login
                // leaves repairs denied.
                Assert.Equal("POST /v1/auth/login", server.Requests[0]);
            }
        }
    }
}
