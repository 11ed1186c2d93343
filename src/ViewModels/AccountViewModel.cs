/*
 * Backs the account page by turning the license service's current snapshot into display text and
 * keeping a device list. The constructor wires five async commands, subscribes to the service's
 * state-change event, applies the current snapshot, then starts a refresh without awaiting it.
 * RefreshAsync is the shared tail of login, subscribe and unbind: it reloads subscription and
 * devices when authenticated and reapplies the snapshot in a finally block. ApplySnapshot raises
 * all change notifications in one batch, because the display properties have private setters that
 * notify nothing themselves.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.Services.Auth;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.ViewModels {
    /// <summary>账号页：订阅状态、到期、设备列表、登录/续费/退出/解绑。</summary>
    public class AccountViewModel : ObservableObject {
        private string _errorText;
        private bool _isBusy;

        public AccountViewModel() {
            Devices = new ObservableCollection<DeviceDto>();

            LoginCommand = new AsyncRelayCommand(LoginAsync);
            SubscribeCommand = new AsyncRelayCommand(SubscribeAsync);
            RefreshCommand = new AsyncRelayCommand(RefreshAsync);
            LogoutCommand = new AsyncRelayCommand(LogoutAsync);
            UnbindCommand = new AsyncRelayCommand(UnbindAsync);

            // Subscribing keeps the page text in step with any later license-state change, and the
            // snapshot is applied at once so the fields are filled before the first refresh
            // finishes.
            if (AppServices.License != null) {
                AppServices.License.StateChanged += OnStateChanged;
                ApplySnapshot(AppServices.License.Current);
            }

            // 进入账号页顺带刷新设备列表与订阅状态
            _ = RefreshAsync();
        }

        public ObservableCollection<DeviceDto> Devices { get; private set; }

        public ICommand LoginCommand { get; private set; }
        public ICommand SubscribeCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }
        public ICommand LogoutCommand { get; private set; }
        public ICommand UnbindCommand { get; private set; }

        /// <summary>
        /// Computed from the service on every read with no backing field; the view learns of
        /// changes only through the Raise call in ApplySnapshot.
        /// </summary>
        public bool IsLoggedIn {
            get {
                LicenseSnapshot s = AppServices.License == null ? null : AppServices.License.Current;
                return s != null && s.IsAuthenticated;
            }
        }

        /// <summary>
        /// These display properties are written only by ApplySnapshot and announced together by its
        /// single Raise call.
        /// </summary>
        public string AccountText { get; private set; }
        public string DisplayNameText { get; private set; }
        public string StatusText { get; private set; }
        public string ExpiresText { get; private set; }
        public string DeviceLimitText { get; private set; }
        public string OfflineText { get; private set; }
        public bool ShowOffline { get; private set; }
        public int ProgressValue { get; private set; }

        public string ErrorText { get { return _errorText; } set { Set(ref _errorText, value); } }
        public bool IsBusy { get { return _isBusy; } set { Set(ref _isBusy, value); } }

        /// <summary>
        /// The event arguments carry nothing, so the handler reads the service's current snapshot
        /// instead.
        /// </summary>
        private void OnStateChanged(object sender, EventArgs e) {
            ApplySnapshot(AppServices.License.Current);
        }

        private void ApplySnapshot(LicenseSnapshot snapshot) {
            // A null snapshot is replaced by a default one so the mapping below still fills every
            // field.
            if (snapshot == null) snapshot = new LicenseSnapshot();
            AccountText = string.IsNullOrEmpty(snapshot.Account) ? "未登录" : snapshot.Account;
            DisplayNameText = string.IsNullOrEmpty(snapshot.DisplayName) ? "—" : snapshot.DisplayName;

            // The OfflineGrace, DeviceLimitReached and Blocked cases show the service's own
            // message as the second line, and any state not listed falls back to the logged-out
            // text.
            switch (snapshot.State) {
                case LicenseState.Active:
                    StatusText = "订阅有效";
                    ExpiresText = snapshot.ExpiresAt.HasValue
                        ? "有效期至 " + snapshot.ExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd")
                          + " · 剩余 " + snapshot.RemainingDays + " 天"
                        : "订阅有效";
                    break;
                case LicenseState.OfflineGrace:
                    StatusText = "离线可用";
                    ExpiresText = snapshot.Message;
                    break;
                case LicenseState.Expired:
                    StatusText = "已过期";
                    ExpiresText = "订阅已到期，续费后立即恢复";
                    break;
                case LicenseState.NotSubscribed:
                    StatusText = "未订阅";
                    ExpiresText = "选择套餐后可立即开通";
                    break;
                case LicenseState.DeviceLimitReached:
                    StatusText = "设备已满";
                    ExpiresText = snapshot.Message;
                    break;
                case LicenseState.Blocked:
                    StatusText = "设备已解绑";
                    ExpiresText = snapshot.Message;
                    break;
                default:
                    StatusText = "未登录";
                    ExpiresText = "登录后可查看订阅与设备";
                    break;
            }

            // OfflineText is copied from Message in every state, but the view is told to show it
            // only during OfflineGrace.
            ShowOffline = snapshot.State == LicenseState.OfflineGrace;
            OfflineText = snapshot.Message;

            ProgressValue = 0;
            // Remaining time is measured against one year and clamped to 0–100: 73 days left gives
            // 73/365×100 = 20, 400 days gives 109 clamped to 100, and an expiry already passed
            // gives a negative value clamped to 0.
            if (snapshot.State == LicenseState.Active && snapshot.ExpiresAt.HasValue) {
                double totalDays = (snapshot.ExpiresAt.Value - DateTime.UtcNow).TotalDays;
                ProgressValue = Math.Max(0, Math.Min(100, (int)(totalDays / 365d * 100d)));
            }

            // Uses the list as it stands now, so this is accurate only when called after the list
            // is refilled; with three devices the text reads (3/4).
            DeviceLimitText = string.Format("我的设备（{0}/4）", Devices.Count);
            Raise("IsLoggedIn", "AccountText", "DisplayNameText", "StatusText", "ExpiresText",
                  "DeviceLimitText", "ShowOffline", "OfflineText", "ProgressValue");
        }

        /// <summary>
        /// The refresh runs after ShowLogin returns, so it reads whatever authentication state the
        /// login left behind.
        /// </summary>
        private async Task LoginAsync() {
            AuthFlow.ShowLogin();
            await RefreshAsync();
        }

        private async Task SubscribeAsync() {
            AuthFlow.ShowSubscribe();
            await RefreshAsync();
        }

        private async Task RefreshAsync() {
            // Clears the previous error so a stale message does not survive a successful refresh.
            ErrorText = string.Empty;
            try {
                // When not authenticated the server is not called and the device list is simply
                // emptied.
                if (AppServices.License.Current.IsAuthenticated) {
                    await AppServices.License.RefreshAsync();
                    System.Collections.Generic.List<DeviceDto> devices = await AppServices.License.GetDevicesAsync();
                    Devices.Clear();
                    foreach (DeviceDto device in devices) Devices.Add(device);
                } else {
                    Devices.Clear();
                }
            } catch (ApiException ex) {
                ErrorText = ex.Message;
            } catch (Exception ex) {
                ErrorText = "刷新失败：" + ex.Message;
            } finally {
                // Running in finally means the status text updates even after a failed refresh.
                ApplySnapshot(AppServices.License.Current);
            }
        }

        /// <summary>
        /// Nothing happens unless the user confirms; IsBusy is cleared in finally whether or not
        /// logout throws.
        /// </summary>
        private async Task LogoutAsync() {
            if (!AppServices.Dialogs.Confirm("退出登录", "退出后本机将清除登录凭据，再次修复需要重新登录。")) return;
            IsBusy = true;
            try {
                await AppServices.License.LogoutAsync();
                Devices.Clear();
                ApplySnapshot(AppServices.License.Current);
            } catch (Exception ex) {
                ErrorText = "退出失败：" + ex.Message;
            } finally {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The parameter is the clicked device row and anything else is ignored; only the current
        /// device asks for confirmation, because unbinding it also logs out.
        /// </summary>
        private async Task UnbindAsync(object parameter) {
            DeviceDto device = parameter as DeviceDto;
            if (device == null) return;
            if (device.Current) {
                if (!AppServices.Dialogs.Confirm("解绑当前设备", "当前设备解绑后将立即退出登录，需要重新登录才能继续使用。是否继续？")) return;
            }
            IsBusy = true;
            try {
                await AppServices.License.UnbindDeviceAsync(device.DeviceId);
                // Logout follows a successful unbind of this machine; RefreshAsync catches its own
                // errors, so the catches below see only unbind or logout failures.
                if (device.Current) await AppServices.License.LogoutAsync();
                await RefreshAsync();
            } catch (ApiException ex) {
                ErrorText = ex.Message;
            } catch (Exception ex) {
                ErrorText = "解绑失败：" + ex.Message;
            } finally {
                IsBusy = false;
            }
        }
    }
}
