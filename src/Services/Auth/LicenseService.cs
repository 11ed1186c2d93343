/*
 * Keeps the subscription license state for the app: a cached session loaded from AuthTokenStore,
 * checks against the auth API, and a mutable snapshot that the UI reads through Current and
 * StateChanged. EnsureCanRepairAsync calls EvaluateAsync, which uses local expiry and the verify
 * interval to decide whether RefreshAsync must contact the server. Network failures go to
 * OfflineOrDeny, which accepts a signed offline ticket for a limited time. Login, OTP, QR, refresh
 * and purchase all end in ApplyAuth or ApplyMe, which update the session, persist it, clear the
 * network cooldown and rebuild the snapshot. InitializeAsync should run first so the cached
 * session is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Services.Auth
{
    /// <summary>
    /// 订阅授权服务：登录 / 注册 / 二维码登录 / 校验 / 解绑设备 / 续费 / 离线许可回退。
    ///
    /// 校验策略（兼顾“要联网才能用”与“离线短期可用”）：
    ///  1. 优先请求服务端 GET /v1/me 获取最新订阅状态；
    ///  2. 订阅未到期则放行；到期/未订阅则拦截。
    ///  3. 网络不可用时使用服务端签发的离线许可证（最长 7 天），到期自动锁定；
    ///     该回退仅用于“已确认有过有效订阅”的情况，防止伪造长期离线使用权。
    ///  4. 修复动作执行前再次校验（EnsureCanRepairAsync），防止缓存过期后继续操作。
    /// </summary>
    public sealed class LicenseService : ILicenseService
    {
        /// <summary>离线可用期（需与服务端 License:GraceDays 一致）。</summary>
        private const int OfflineGraceDays = 7;
        private readonly AuthApiClient _api = new AuthApiClient();
        private readonly AuthTokenStore _store = new AuthTokenStore();
        /// <summary>
        /// This is a single-permit semaphore, and SemaphoreSlim is not reentrant. Any code already
        /// holding it must not call RefreshAsync, which takes it again and would wait forever.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        // 联网校验间隔（缩短后到期可近实时呈现）
        private static readonly TimeSpan VerifyInterval = TimeSpan.FromMinutes(30);
        // 网络失败后再次向服务端请求的冷却时间（避免每次检查都阻塞）
        private static readonly TimeSpan OfflineRetryInterval = TimeSpan.FromMinutes(5);
        /// <summary>上次向服务端发起的请求以网络异常失败。</summary>
        private DateTime? _lastNetworkFailureUtc;
        /// <summary>
        /// There is one snapshot object that is changed in place. Current hands out this same
        /// reference, so the UI sees live values and every change is announced through
        /// StateChanged. It stays Unknown until the session is first loaded.
        /// </summary>
        private LicenseSnapshot _current = new LicenseSnapshot { State = LicenseState.Unknown };
        /// <summary>
        /// The session stays null until it is first needed, so most entry points load it lazily
        /// from the store.
        /// </summary>
        private CachedSession _session;
        /// <summary>
        /// Keeps the mock default until GetPlansAsync receives a non-empty mode from the server.
        /// </summary>
        private string _paymentMode = "mock";

        /// <summary>当前许可证快照（GUI 绑定此状态）。</summary>
        public LicenseSnapshot Current => _current;

        /// <summary>授权状态变化后触发。</summary>
        public event EventHandler StateChanged;

        /// <summary>
        /// 需要（重新）登录/订阅时调用；返回 true 表示用户已成功登录并订阅。
        /// 由授权界面提供实现。
        /// </summary>
        public Func<Task<bool>> RequestAuthorization { get; set; }

        /// <summary>服务端当前支付模式：mock | alipay（来自 /v1/plans）。</summary>
        public string PaymentMode => _paymentMode;

        /// <summary>
        /// Errors never leave this method; they are only logged. The snapshot is first built from
        /// the cached session so the UI has a state even offline. A server check follows.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    _session = _store.Load();
                    SnapshotFromSession();
                }
                finally
                {
                    // The gate must be released before RefreshAsync, because that method acquires
                    // it again.
                    _gate.Release();
                }

                // 启动时静默校验网络（不阻塞 UI）
                try { await RefreshAsync().ConfigureAwait(false); }
                catch (Exception ex) { Logger.Warn("授权静默校验失败: " + ex.Message); }
            }
            catch (Exception ex)
            {
                Logger.Warn("初始化授权服务失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 修复执行前许可证校验（绑定 BackupAndRepair）。
        /// 若开发者关闭了授权校验（SettingsService.Current.LicenseEnabled=false），直接放行。
        /// </summary>
        public async Task<LicenseCheckResult> EnsureCanRepairAsync()
        {
            // With the license check turned off, repairs are allowed without loading or checking
            // any session.
            if (!SettingsService.Current.LicenseEnabled)
            {
                return LicenseCheckResult.Allow("已关闭授权校验（调试模式）");
            }

            var result = await EvaluateAsync().ConfigureAwait(false);
            if (result.Allowed) return result;

            // 未放行：请求登录/订阅交互
            var auth = RequestAuthorization;
            // If no authorization UI is attached, the denial is returned as it is.
            if (auth == null) return result;

            bool recovered = false;
            try
            {
                recovered = await auth().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An exception from the authorization UI is treated the same as the user giving
                // up.
                Logger.Warn("授权交互失败: " + ex.Message);
            }

            if (!recovered)
            {
                // Prefers the snapshot message, because the login flow may have set a more
                // specific state, such as DeviceLimitReached in RunAuthAsync.
                return LicenseCheckResult.Deny(_current.State, string.IsNullOrEmpty(_current.Message) ? result.Message : _current.Message);
            }
            // The state is checked again instead of trusting the UI's true, so the server's
            // subscription data decides.
            return await EvaluateAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// 评估当前是否可执行修复：优先联网 /v1/me；网络失败时退回离线许可证。
        /// </summary>
        private async Task<LicenseCheckResult> EvaluateAsync()
        {
            // The session is read here without the gate; only RefreshAsync, reached below, takes
            // it.
            if (_session == null) _session = _store.Load();

            // Without an access token nothing else is checked; the user is anonymous.
            if (!_session.HasToken)
            {
                SetSnapshot(LicenseState.Anonymous, "登录后即可使用修复功能");
                return LicenseCheckResult.Deny(LicenseState.Anonymous, "登录后即可使用修复功能");
            }

            // 本地订阅未到期：按校验间隔决定是否联网刷新
            var now = DateTime.UtcNow;
            // Example: the subscription is still valid and the last check was 40 minutes ago, more
            // than 30, so a check is due. If a network failure happened 3 minutes ago, under the
            // 5-minute cooldown, the offline ticket decides. Because the synthetic error is a
            // network error, OfflineOrDeny stamps the failure time again and the cooldown restarts
            // from this call.
            if (_session.SubscriptionExpiresAtUtc.HasValue
                && _session.SubscriptionExpiresAtUtc.Value > now)
            {
                // 距离上次校验较久则联网刷新订阅
                if (!_session.LastVerifiedUtc.HasValue || now - _session.LastVerifiedUtc.Value > VerifyInterval)
                {
                    // 冷却：最近一次联网失败后短时间内直接使用离线回退，避免每次检查都阻塞
                    if (_lastNetworkFailureUtc.HasValue
                        && now - _lastNetworkFailureUtc.Value < OfflineRetryInterval)
                    {
                        return OfflineOrDeny(new ApiException(0, 0, "无法连接授权服务器，请检查网络后重试", isNetworkError: true));
                    }
                    return await RefreshAsync().ConfigureAwait(false);
                }

                // Verified within the last 30 minutes: the cached expiry is trusted and no request
                // is made.
                SnapshotFromSession();
                return LicenseCheckResult.Allow("订阅有效");
            }

            // A recorded expiry in the past denies without asking the server, so a renewal made
            // elsewhere only shows after a later RefreshAsync.
            if (_session.SubscriptionExpiresAtUtc.HasValue)
            {
                // 本地显示已到期，直接拦截（无需联网二次确认，减少等待）
                SetSnapshot(LicenseState.Expired, "订阅已到期，请续费后使用");
                return LicenseCheckResult.Deny(LicenseState.Expired, "订阅已到期，请续费后使用");
            }

            // 从未取得订阅 → 拦截
            SetSnapshot(LicenseState.NotSubscribed, "请先订阅后再使用修复功能");
            return LicenseCheckResult.Deny(LicenseState.NotSubscribed, "请先订阅后再使用修复功能");
        }

        /// <summary>主动从服务端刷新授权状态。</summary>
        public async Task<LicenseCheckResult> RefreshAsync()
        {
            // The gate is held for the whole network round trip, so concurrent refreshes run one
            // after another and each makes its own request.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_session == null) _session = _store.Load();
                if (!_session.HasToken)
                {
                    SetSnapshot(LicenseState.Anonymous, "未登录");
                    return LicenseCheckResult.Deny(LicenseState.Anonymous, "请先登录");
                }

                try
                {
                    // On success ApplyMe rewrites the session and snapshot, and the result is
                    // derived from that snapshot.
                    var me = await _api.MeAsync(_session.AccessToken).ConfigureAwait(false);
                    ApplyMe(me);
                    return FromSnapshot();
                }
                catch (ApiException ex) when (ex.IsUnauthorized)
                {
                    // access 失效：尝试刷新
                    try
                    {
                        // An expired access token gets exactly one attempt with the refresh token.
                        // A second 401 means the login itself is gone, so the local session is
                        // erased.
                        var auth = await _api.RefreshAsync(_session.RefreshToken).ConfigureAwait(false);
                        ApplyAuth(auth);
                        return FromSnapshot();
                    }
                    catch (ApiException ex2) when (ex2.IsUnauthorized)
                    {
                        ClearSession();
                        SetSnapshot(LicenseState.Anonymous, "登录已失效，请重新登录");
                        return LicenseCheckResult.Deny(LicenseState.Anonymous, "登录已失效，请重新登录");
                    }
                    catch (ApiException ex2)
                    {
                        // Non-authorization failures during the refresh use the same offline
                        // fallback as the /me call.
                        return OfflineOrDeny(ex2);
                    }
                }
                catch (ApiException ex)
                {
                    return OfflineOrDeny(ex);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("刷新授权失败: " + ex.Message);
                // Any unexpected exception is treated as a network error, so it also starts the
                // cooldown and tries the offline ticket.
                return OfflineOrDeny(new ApiException(0, 0, "授权校验失败，请稍后重试", isNetworkError: true));
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>离线许可证回退（防止离线滥用）。</summary>
        private LicenseCheckResult OfflineOrDeny(ApiException ex)
        {
            // Only network errors start the cooldown. Server-side API errors try the offline
            // ticket without delaying the next server attempt.
            if (ex != null && ex.IsNetworkError)
            {
                _lastNetworkFailureUtc = System.DateTime.UtcNow; // 进入网络冷却，避免每次都阻塞
            }
            // Empty strings stand in for a missing session, which makes TryValidate fail at its
            // first check.
            if (LicenseTicket.TryValidate(
                    _session?.LicenseData ?? string.Empty,
                    _session?.LicensePublicKeyXml ?? string.Empty,
                    OfflineGraceDays,
                    DeviceIdentity.Id,
                    out var licenseExp,
                    out var licenseIat,
                    out var err))
            {
                // Offline use ends at the earlier of issue time plus 7 days and ticket expiry.
                // Example: issued on day 0 with expiry on day 30 gives day 7; expiry on day 3
                // gives day 3. With no issue time, the expiry alone is used.
                var offlineUntil = licenseIat == DateTime.MinValue
                    ? licenseExp
                    : licenseIat.AddDays(OfflineGraceDays);
                if (offlineUntil > licenseExp) offlineUntil = licenseExp;

                SetSnapshot(LicenseState.OfflineGrace,
                    "当前离线，可继续使用至 " + offlineUntil.ToLocalTime().ToString("yyyy-MM-dd"));
                // These fields are set after SetSnapshot, which keeps OfflineUntil only in the
                // OfflineGrace state. A second event is raised so listeners see the dates.
                _current.OfflineUntil = offlineUntil;
                _current.ExpiresAt = licenseExp;
                RaiseStateChanged();
                return LicenseCheckResult.Allow("离线可用");
            }

            // 离线许可证无效/过期 → 若本地订阅已过期，明确标记为 Expired 而非仅“服务器不可达”
            if (_session != null && _session.SubscriptionExpiresAtUtc.HasValue
                && _session.SubscriptionExpiresAtUtc.Value <= DateTime.UtcNow)
            {
                SetSnapshot(LicenseState.Expired, "订阅已到期，请联网续费");
                return LicenseCheckResult.Deny(LicenseState.Expired, "订阅已到期，请联网续费");
            }
            SetSnapshot(LicenseState.ServerUnreachable, ex.Message);
            return LicenseCheckResult.Deny(LicenseState.ServerUnreachable, ex.Message);
        }

        /// <summary>由当前快照生成校验结果。</summary>
        private LicenseCheckResult FromSnapshot()
        {
            // Only Active allows repairs. Every other value is denied, including Unknown and
            // OfflineGrace through the default branch.
            switch (_current.State)
            {
                case LicenseState.Active:
                    return LicenseCheckResult.Allow("订阅有效");
                case LicenseState.Anonymous:
                case LicenseState.NotSubscribed:
                case LicenseState.Expired:
                case LicenseState.DeviceLimitReached:
                case LicenseState.ServerUnreachable:
                default:
                    return LicenseCheckResult.Deny(_current.State, _current.Message);
            }
        }

        /// <summary>将 AuthResult（登录/刷新）应用到缓存与快照。</summary>
        private void ApplyAuth(AuthResultDto auth)
        {
            // Callers hold _gate. Tokens are always replaced, with an empty string when missing.
            // The access lifetime is at least 60 seconds, so ExpiresIn 0 gives a 60-second
            // lifetime.
            if (auth == null) return;
            if (_session == null) _session = new CachedSession();

            _session.AccessToken = auth.AccessToken ?? string.Empty;
            _session.RefreshToken = auth.RefreshToken ?? string.Empty;
            _session.AccessExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, auth.ExpiresIn));

            if (auth.User != null)
            {
                // A user field the server leaves out keeps its cached value. Subscription and
                // license data are only overwritten when the response includes them.
                _session.UserAccount = auth.User.Account ?? _session.UserAccount;
                _session.DisplayName = auth.User.DisplayName ?? _session.DisplayName;
            }
            if (auth.Subscription != null)
            {
                _session.SubscriptionExpiresAtUtc = AsUtc(auth.Subscription.ExpiresAt);
                _session.PlanCode = auth.Subscription.PlanCode ?? string.Empty;
            }
            if (auth.License != null)
            {
                _session.LicenseData = auth.License.Data ?? string.Empty;
                _session.LicensePublicKeyXml = auth.License.PublicKeyXml ?? string.Empty;
            }

            // The timestamp restarts the 30-minute verify interval, and the session is saved
            // before the snapshot is rebuilt.
            _session.LastVerifiedUtc = DateTime.UtcNow;
            _lastNetworkFailureUtc = null; // 成功联网，清除失败记录
            _store.Save(_session);
            SnapshotFromSession();
        }

        /// <summary>将 MeDto 应用到缓存与快照。</summary>
        private void ApplyMe(MeDto me)
        {
            // Same merge as ApplyAuth, except tokens are left as they are. The device limit is
            // only taken when it is positive, so 0 keeps the cached limit.
            if (me == null) return;
            if (_session == null) _session = new CachedSession();

            if (me.User != null)
            {
                _session.UserAccount = me.User.Account ?? _session.UserAccount;
                _session.DisplayName = me.User.DisplayName ?? _session.DisplayName;
            }
            if (me.Subscription != null)
            {
                _session.SubscriptionExpiresAtUtc = AsUtc(me.Subscription.ExpiresAt);
                _session.PlanCode = me.Subscription.PlanCode ?? string.Empty;
            }
            if (me.License != null)
            {
                _session.LicenseData = me.License.Data ?? string.Empty;
                _session.LicensePublicKeyXml = me.License.PublicKeyXml ?? string.Empty;
            }
            if (me.DeviceLimit > 0) _session.DeviceLimit = me.DeviceLimit;

            _session.LastVerifiedUtc = DateTime.UtcNow;
            _lastNetworkFailureUtc = null; // 成功联网，清除失败记录
            _store.Save(_session);
            SnapshotFromSession();
        }

        /// <summary>清除本地会话。</summary>
        private void ClearSession()
        {
            // The session becomes an empty object rather than null, so later HasToken checks work
            // without reloading the store.
            _session = new CachedSession();
            _store.Clear();
        }

        /// <summary>依据会话缓存刷新快照。</summary>
        private void SnapshotFromSession()
        {
            if (_session == null || !_session.HasToken)
            {
                SetSnapshot(LicenseState.Anonymous, "未登录");
                return;
            }
            var now = DateTime.UtcNow;
            if (_session.SubscriptionExpiresAtUtc.HasValue && _session.SubscriptionExpiresAtUtc.Value > now)
            {
                // Remaining days are rounded up: 1.2 days left shows 2, and 10 minutes left shows
                // 1.
                var remaining = (int)Math.Ceiling((_session.SubscriptionExpiresAtUtc.Value - now).TotalDays);
                SetSnapshot(LicenseState.Active, "订阅有效");
                _current.RemainingDays = remaining;
                _current.ExpiresAt = _session.SubscriptionExpiresAtUtc;
                // SetSnapshot already raised StateChanged, so an Active result fires twice; the
                // second event carries RemainingDays and ExpiresAt.
                RaiseStateChanged();
                return;
            }
            if (_session.SubscriptionExpiresAtUtc.HasValue)
            {
                SetSnapshot(LicenseState.Expired, "订阅已到期");
                return;
            }
            SetSnapshot(LicenseState.NotSubscribed, "尚未订阅");
        }

        /// <summary>
        /// Account, name and plan are copied from the session on every call. ExpiresAt only changes
        /// for Active, and RemainingDays is never reset here, so other states keep the earlier
        /// values.
        /// </summary>
        private void SetSnapshot(LicenseState state, string message)
        {
            _current.State = state;
            _current.Message = message ?? string.Empty;
            _current.Account = _session?.UserAccount ?? string.Empty;
            _current.DisplayName = _session?.DisplayName ?? string.Empty;
            _current.PlanCode = _session?.PlanCode ?? string.Empty;
            if (state != LicenseState.OfflineGrace) _current.OfflineUntil = null;
            if (state == LicenseState.Active && _session?.SubscriptionExpiresAtUtc.HasValue == true)
            {
                _current.ExpiresAt = _session.SubscriptionExpiresAtUtc;
            }
            RaiseStateChanged();
        }

        private void RaiseStateChanged()
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot cause a null invocation.
            var h = StateChanged;
            h?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>将服务端时间统一为 UTC 的 DateTime?。</summary>
        private static DateTime? AsUtc(DateTime? value)
        {
            if (!value.HasValue) return null;
            var d = value.Value;
            // Local times are converted. Utc and Unspecified values are only labelled as UTC,
            // without shifting the clock.
            return d.Kind == DateTimeKind.Local
                ? d.ToUniversalTime()
                : DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }

        // ================= 认证与设备管理（供登录/账号界面） =================

        public Task<LoginResult> LoginAsync(string phone, string password)
            => RunAuthAsync(() => _api.LoginAsync(phone, password));

        public Task<LoginResult> RegisterAsync(string phone, string password, string displayName)
            => RunAuthAsync(() => _api.RegisterAsync(phone, password, displayName));

        public Task<OtpSendDto> SendOtpAsync(string phone) => _api.OtpSendAsync(phone);

        public Task<LoginResult> VerifyOtpAsync(string phone, string code)
            => RunAuthAsync(() => _api.OtpVerifyAsync(phone, code));

        /// <summary>
        /// The network call runs outside the gate, and only applying the result is serialised.
        /// Failures come back as messages and are never thrown. A device-limit error also marks the
        /// snapshot, so EnsureCanRepairAsync can report that state.
        /// </summary>
        private async Task<LoginResult> RunAuthAsync(Func<Task<AuthResultDto>> action)
        {
            try
            {
                var auth = await action().ConfigureAwait(false);
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (_session == null) _session = _store.Load();
                    ApplyAuth(auth);
                }
                finally
                {
                    _gate.Release();
                }
                return new LoginResult { Success = true, Message = "登录成功", Auth = auth };
            }
            catch (ApiException ex)
            {
                if (ex.IsDeviceLimit)
                {
                    SetSnapshot(LicenseState.DeviceLimitReached, ex.Message);
                }
                return new LoginResult { Success = false, Message = ex.Message };
            }
            catch (Exception ex)
            {
                Logger.Error("登录失败", ex);
                return new LoginResult { Success = false, Message = "登录失败：" + ex.Message };
            }
        }

        /// <summary>
        /// QR login is a pass-through. The UI polls PollQrAsync and hands the resulting
        /// AuthResultDto to AcceptQrAuthAsync.
        /// </summary>
        public Task<QrCreateDto> CreateQrAsync() => _api.QrCreateAsync();

        public Task<QrStatusDto> PollQrAsync(string ticket) => _api.QrStatusAsync(ticket);

        public async Task AcceptQrAuthAsync(AuthResultDto auth)
        {
            // A null result changes nothing; otherwise the tokens are applied under the gate like
            // a password login.
            if (auth == null) return;
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_session == null) _session = _store.Load();
                ApplyAuth(auth);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// The server logout is best effort. The local session is always cleared, and the state
        /// becomes Anonymous whatever the server answered.
        /// </summary>
        public async Task LogoutAsync()
        {
            try
            {
                if (_session != null && _session.HasToken)
                {
                    await _api.LogoutAsync(_session.AccessToken, _session.RefreshToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("服务端登出失败（本地仍清除）: " + ex.Message);
            }

            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                ClearSession();
                SetSnapshot(LicenseState.Anonymous, "已退出登录");
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Returns an empty list when not logged in. A 401 leads to one token refresh and one
        /// retry. Other errors, and failures of the retry, go to the caller.
        /// </summary>
        public async Task<List<DeviceDto>> GetDevicesAsync()
        {
            if (_session == null) _session = _store.Load();
            if (!_session.HasToken) return new List<DeviceDto>();

            try
            {
                var me = await _api.MeAsync(_session.AccessToken).ConfigureAwait(false);
                return me.Devices ?? new List<DeviceDto>();
            }
            catch (ApiException ex) when (ex.IsUnauthorized)
            {
                var auth = await _api.RefreshAsync(_session.RefreshToken).ConfigureAwait(false);
                ApplyAuth(auth);
                var me = await _api.MeAsync(_session.AccessToken).ConfigureAwait(false);
                return me.Devices ?? new List<DeviceDto>();
            }
        }

        /// <summary>
        /// Needs a login and throws otherwise. An expired access token is refreshed once before a
        /// single retry.
        /// </summary>
        public async Task UnbindDeviceAsync(string deviceId)
        {
            if (_session == null) _session = _store.Load();
            if (!_session.HasToken) throw new ApiException(1002, 401, "请先登录", false);

            try
            {
                await _api.UnbindDeviceAsync(_session.AccessToken, deviceId).ConfigureAwait(false);
            }
            catch (ApiException ex) when (ex.IsUnauthorized)
            {
                var auth = await _api.RefreshAsync(_session.RefreshToken).ConfigureAwait(false);
                ApplyAuth(auth);
                await _api.UnbindDeviceAsync(_session.AccessToken, deviceId).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Keeps the previous payment mode when the server sends none, and never returns null.
        /// </summary>
        public async Task<PlanListDto> GetPlansAsync()
        {
            var plans = await _api.PlansAsync().ConfigureAwait(false);
            if (plans != null && !string.IsNullOrEmpty(plans.PaymentMode))
            {
                _paymentMode = plans.PaymentMode;
            }
            return plans ?? new PlanListDto();
        }

        /// <summary>
        /// Needs a login. A mock order is paid at once and its subscription and license are written
        /// straight into the session. Any other order opens the returned payment URL and then waits
        /// for the server to report an active subscription.
        /// </summary>
        public async Task<PayResultDto> PurchaseAsync(string planCode)
        {
            if (_session == null) _session = _store.Load();
            if (!_session.HasToken) throw new ApiException(1002, 401, "请先登录", false);

            var order = await _api.CreateOrderAsync(_session.AccessToken, planCode).ConfigureAwait(false);
            if (order == null) throw new ApiException(0, 0, "下单失败", false);

            // 开发/现场模拟：直接调用模拟支付
            if (string.Equals(order.PayMode, "mock", StringComparison.OrdinalIgnoreCase))
            {
                var paid = await _api.MockPayAsync(_session.AccessToken, order.OrderId).ConfigureAwait(false);
                if (paid == null) throw new ApiException(0, 0, "支付结果异常", false);

                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (paid.Subscription != null)
                    {
                        _session.SubscriptionExpiresAtUtc = paid.Subscription.ExpiresAt;
                        _session.PlanCode = paid.Subscription.PlanCode ?? string.Empty;
                    }
                    if (paid.License != null)
                    {
                        _session.LicenseData = paid.License.Data ?? string.Empty;
                        _session.LicensePublicKeyXml = paid.License.PublicKeyXml ?? string.Empty;
                    }
                    _session.LastVerifiedUtc = DateTime.UtcNow;
                    _store.Save(_session);
                    SnapshotFromSession();
                }
                finally
                {
                    _gate.Release();
                }
                return paid;
            }

            // 支付宝：打开收银台 URL，引导用户扫码
            if (!string.IsNullOrEmpty(order.PayUrl))
            {
                try
                {
                    // The payment URL is handed to the operating system. A failure is only logged,
                    // and polling still runs so a payment made another way is still noticed.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = order.PayUrl
                    });
                }
                catch (Exception ex)
                {
                    Logger.Warn("打开支付宝收银台失败: " + ex.Message);
                }
            }

            // 轮询等待支付（约 3 分钟）
            for (int i = 0; i < 90; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                var check = await RefreshAsync().ConfigureAwait(false);
                if (check.Allowed)
                {
                    // The server's payment record is not read back; the result is built from the
                    // refreshed snapshot.
                    return new PayResultDto
                    {
                        OrderId = order.OrderId,
                        OrderNo = order.OrderNo,
                        Status = "paid",
                        Subscription = new SubscriptionDto
                        {
                            PlanCode = _current.PlanCode,
                            Active = true,
                            ExpiresAt = _current.ExpiresAt,
                            RemainingDays = _current.RemainingDays
                        }
                    };
                }
            }
            // Thrown only after all 90 rounds end without an allowed check.
            throw new ApiException(0, 0, "尚未检测到支付结果，请稍后在账户页刷新", false);
        }
    }
}
