/*
 * Runs the login window's four sign-in routes: a scan code polled once a second, a phone
 * text-message code, phone plus password, and registration. RefreshQrAsync fetches a ticket and
 * its content into shared fields. It then starts a one-second timer whose ticks count the code
 * down and hand polling to PollOnceAsync, and OpenQrPage reuses the same content. Each successful
 * route ends in Finish, which stops the timer, remembers the trimmed phone in settings and raises
 * Completed with true. IsBusy is set around each server call, and RefreshQrAsync refuses to start
 * while it is set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.Services.Auth;
using PrinterRepairAssistant.Utils;
using QRCoder;

namespace PrinterRepairAssistant.ViewModels
{
    /// <summary>登录 ViewModel：扫码 / 手机号+密码 / 验证码 / 注册。</summary>
    public class AuthViewModel : ObservableObject
    {
        private readonly DispatcherTimer _timer;
        private string _phone;
        private string _password;
        private string _confirmPassword;
        private string _displayName;
        private string _otpCode;
        private string _errorText;
        private string _qrTip = "请用微信「扫一扫」打开确认页";
        private bool _showOpenQrPage = true;
        private string _shortCode = string.Empty;
        private bool _showShortCode;
        private string _otpHint;
        private bool _isBusy;
        private bool _isRegisterMode;
        private bool _otpSent;
        private BitmapImage _qrImage;
        private int _countdown;
        private string _qrTicket;
        private string _qrContent;
        private bool _polling;

        public AuthViewModel()
        {
            // A null stored account becomes an empty string, so the validation and trimming below
            // never see a null phone from startup.
            Phone = SettingsService.Current.LastLoginAccount ?? string.Empty;

            ConfirmQrCommand = new AsyncRelayCommand(RefreshQrAsync);
            OpenQrPageCommand = new RelayCommand(OpenQrPage);
            SendOtpCommand = new AsyncRelayCommand(SendOtpAsync);
            OtpLoginCommand = new AsyncRelayCommand(OtpLoginAsync);
            PasswordLoginCommand = new AsyncRelayCommand(PasswordLoginAsync);
            RegisterCommand = new AsyncRelayCommand(RegisterAsync);
            SwitchModeCommand = new RelayCommand(SwitchMode);

            // The timer must exist before RunOnLoaded below, because the first QR refresh starts
            // it as soon as a code is created.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += OnTimerTick;

            // Starts fetching the first code during construction without awaiting it;
            // RefreshQrAsync catches failures of its server and image work itself.
            RunOnLoaded();
        }

        /// <summary>
        /// Raised only from Finish, and only with true in this class.
        /// </summary>
        public event Action<bool> Completed;

        public string Phone { get => _phone; set => Set(ref _phone, value); }
        public string Password { get => _password; set => Set(ref _password, value); }
        public string ConfirmPassword { get => _confirmPassword; set => Set(ref _confirmPassword, value); }
        public string DisplayName { get => _displayName; set => Set(ref _displayName, value); }
        public string OtpCode { get => _otpCode; set => Set(ref _otpCode, value); }
        public string ErrorText { get => _errorText; set => Set(ref _errorText, value); }
        public string OtpHint { get => _otpHint; set => Set(ref _otpHint, value); }
        public bool HasOtpSent { get => _otpSent; set => Set(ref _otpSent, value); }
        public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
        public bool IsRegisterMode
        {
            get => _isRegisterMode;
            set
            {
                // ModeText and SwitchText are computed from IsRegisterMode, so they are raised by
                // hand whenever it is assigned.
                Set(ref _isRegisterMode, value);
                Raise(nameof(ModeText), nameof(SwitchText));
            }
        }

        public string ModeText => IsRegisterMode ? "注册新账号" : "账号登录";
        public string SwitchText => IsRegisterMode ? "已有账号？返回登录" : "还没有账号？立即注册";
        public BitmapImage QrImage { get => _qrImage; set => Set(ref _qrImage, value); }

        public int Countdown
        {
            get => _countdown;
            set
            {
                // CountdownText and IsQrValid are derived from Countdown and need their own
                // notifications; at zero both switch to the expired state.
                Set(ref _countdown, value);
                Raise(nameof(CountdownText), nameof(IsQrValid));
            }
        }

        /// <summary>扫码说明（与小程序「请用微信扫一扫打开确认页」对齐）</summary>
        public string QrTip { get => _qrTip; set => Set(ref _qrTip, value); }

        /// <summary>无小程序码时显示「打开确认页」按钮。</summary>
        public bool ShowOpenQrPage { get => _showOpenQrPage; set => Set(ref _showOpenQrPage, value); }

        /// <summary>短码（无小程序码时显示）。</summary>
        public string ShortCode
        {
            get => _shortCode;
            set => Set(ref _shortCode, value);
        }

        public bool ShowShortCode { get => _showShortCode; set => Set(ref _showShortCode, value); }

        /// <summary>
        /// Example: Countdown 45 shows the 45-second text; 0 shows the expired, please-refresh
        /// text.
        /// </summary>
        public string CountdownText => Countdown > 0
            ? $"二维码 {Countdown} 秒后失效"
            : "二维码已失效，请刷新";

        public bool IsQrValid => Countdown > 0;

        public ICommand ConfirmQrCommand { get; private set; }
        public ICommand OpenQrPageCommand { get; private set; }
        public ICommand SendOtpCommand { get; private set; }
        public ICommand OtpLoginCommand { get; private set; }
        public ICommand PasswordLoginCommand { get; private set; }
        public ICommand RegisterCommand { get; private set; }
        public ICommand SwitchModeCommand { get; private set; }

        private async void RunOnLoaded()
        {
            await RefreshQrAsync();
        }

        private async Task RefreshQrAsync()
        {
            // This check is shared with the login commands: while any of them has IsBusy set, a
            // refresh request is dropped.
            if (IsBusy)
                return;

            IsBusy = true;
            ErrorText = string.Empty;

            try
            {
                var qr = await AppServices.License.CreateQrAsync();
                // The ticket is what PollOnceAsync polls; the content is what the local code
                // encodes and OpenQrPage opens.
                _qrTicket = qr.Ticket;
                _qrContent = qr.QrContent ?? string.Empty;
                bool hasImage = !string.IsNullOrWhiteSpace(qr.ImageUrl);
                QrTip = string.IsNullOrWhiteSpace(qr.Tip) ? "请用微信「扫一扫」打开确认页" : qr.Tip;
                // A downloaded image replaces the open-page button and the short code. Without an
                // image URL the button is shown, and the short code too when the server sent one.
                ShowOpenQrPage = !hasImage;
                ShortCode = qr.ShortCode ?? string.Empty;
                ShowShortCode = !hasImage && !string.IsNullOrEmpty(ShortCode);

                if (hasImage)
                {
                    try
                    {
                        // A failed download is not fatal: the catch falls back to a locally drawn
                        // code from the same content and brings the open-page button back.
                        var bytes = await AuthApiClient.DownloadImageAsync(qr.ImageUrl);
                        QrImage = BuildImageFromBytes(bytes);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"下载小程序码失败，回退本地二维码: {ex.Message}");
                        QrImage = BuildQrImage(_qrContent);
                        ShowOpenQrPage = true;
                    }
                }
                else
                {
                    QrImage = BuildQrImage(_qrContent);
                }
                // A missing or non-positive lifetime falls back to 120 seconds; e.g. ExpireIn 0
                // gives Countdown 120 and ExpireIn 300 gives 300.
                Countdown = qr.ExpireIn > 0 ? qr.ExpireIn : 120;
                // Start is called on every successful refresh. Expiry does not stop the timer, so
                // it keeps ticking while OnTimerTick skips polling at zero.
                _timer.Start();
                // QrContentText reads the field directly, so it needs an explicit notification.
                Raise(nameof(QrContentText));
            }
            catch (ApiException ex)
            {
                // Setting Countdown to 0 on either failure marks the code expired and stops the
                // timer from polling any earlier ticket.
                ErrorText = ex.Message;
                Countdown = 0;
            }
            catch (Exception ex)
            {
                ErrorText = "生成二维码失败：" + ex.Message;
                Countdown = 0;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public string QrContentText => _qrContent ?? string.Empty;

        private void OpenQrPage()
        {
            // Nothing to open before a code has been created, or when the server returned no
            // content.
            if (string.IsNullOrEmpty(_qrContent))
                return;
            try
            {
                // Launch failures land in ErrorText instead of escaping the command.
                Process.Start(new ProcessStartInfo { FileName = _qrContent });
            }
            catch (Exception ex)
            {
                ErrorText = "打开确认页失败：" + ex.Message;
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            // The countdown is decremented before the checks, so the tick that moves it from 1 to
            // 0 already skips the poll.
            if (Countdown > 0)
                Countdown--;

            if (Countdown == 0 || string.IsNullOrEmpty(_qrTicket) || _polling)
                return;

            // Fire-and-forget: the tick does not wait for the poll, and ticks while it runs start
            // none, so a slow response never overlaps another; its exceptions are caught inside
            // PollOnceAsync.
            _ = PollOnceAsync();
        }

        /// <summary>每秒轮询一次扫码确认状态。</summary>
        private async Task PollOnceAsync()
        {
            // The flag is raised before the first await, so the next tick sees it and does not
            // start a second request for the same ticket.
            _polling = true;
            try
            {
                var status = await AppServices.License.PollQrAsync(_qrTicket);
                // A null status is treated as still waiting; the next tick polls again.
                if (status == null)
                    return;

                if (string.Equals(status.Status, "confirmed", StringComparison.OrdinalIgnoreCase)
                    && status.Auth != null)
                {
                    // Stopping the timer first prevents further polls while the auth is accepted,
                    // and tells the catch block below that this step is the one that failed.
                    _timer.Stop();
                    await AppServices.License.AcceptQrAuthAsync(status.Auth);
                    Finish();
                    return;
                }

                // When the server declares expiry, polling ends at once and the display switches
                // to the refresh prompt.
                if (string.Equals(status.Status, "expired", StringComparison.OrdinalIgnoreCase))
                    Countdown = 0;
            }
            catch (Exception ex)
            {
                Logger.Warn("轮询扫码状态失败: " + ex.Message);
                // While the window is open the timer is off only when a confirmed auth was being
                // accepted: that failure is shown and the code expires, so the user refreshes it.
                if (!_timer.IsEnabled)
                {
                    ErrorText = "登录失败：" + ex.Message;
                    Countdown = 0;
                }
            }
            finally
            {
                _polling = false;
            }
        }

        private async Task SendOtpAsync()
        {
            ErrorText = string.Empty;
            if (!IsPhoneValid())
            {
                ErrorText = "请输入 11 位手机号";
                return;
            }

            IsBusy = true;
            try
            {
                // Only the trimmed phone is sent; HasOtpSent is set only after the call returns
                // without throwing.
                var r = await AppServices.License.SendOtpAsync(Phone.Trim());
                HasOtpSent = true;
                OtpHint = r?.Hint ?? "验证码已发送";
                // When the server returns a DevCode it is copied into OtpCode and the hint
                // changes, so the user can log in without typing it.
                if (r != null && !string.IsNullOrEmpty(r.DevCode))
                {
                    OtpCode = r.DevCode;
                    OtpHint = "演示模式：验证码已自动填入";
                }
            }
            catch (ApiException ex)
            {
                ErrorText = ex.Message;
            }
            catch (Exception ex)
            {
                ErrorText = "发送验证码失败：" + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task OtpLoginAsync()
        {
            ErrorText = string.Empty;
            if (!IsPhoneValid())
            {
                ErrorText = "请输入 11 位手机号";
                return;
            }
            // The check trims before counting, so " 123456 " passes as six characters; the
            // characters are not checked to be digits.
            if (string.IsNullOrWhiteSpace(OtpCode) || OtpCode.Trim().Length != 6)
            {
                ErrorText = "请输入 6 位验证码";
                return;
            }

            IsBusy = true;
            try
            {
                var r = await AppServices.License.VerifyOtpAsync(Phone.Trim(), OtpCode.Trim());
                // A returned failure shows the server message, while every thrown error, server
                // errors included, gets the same login-failed prefix.
                if (r.Success) Finish();
                else ErrorText = r.Message;
            }
            catch (Exception ex)
            {
                ErrorText = "登录失败：" + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task PasswordLoginAsync()
        {
            ErrorText = string.Empty;
            if (!IsPhoneValid())
            {
                ErrorText = "请输入 11 位手机号";
                return;
            }
            // The length is counted on the untrimmed password and the password is sent as typed,
            // unlike the phone, which is trimmed.
            if (string.IsNullOrWhiteSpace(Password) || Password.Length < 6)
            {
                ErrorText = "密码至少 6 位";
                return;
            }

            IsBusy = true;
            try
            {
                var r = await AppServices.License.LoginAsync(Phone.Trim(), Password);
                if (r.Success) Finish();
                else ErrorText = r.Message;
            }
            catch (Exception ex)
            {
                ErrorText = "登录失败：" + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task RegisterAsync()
        {
            ErrorText = string.Empty;
            if (!IsPhoneValid())
            {
                ErrorText = "请输入 11 位手机号";
                return;
            }
            if (string.IsNullOrWhiteSpace(Password) || Password.Length < 6)
            {
                ErrorText = "密码至少 6 位";
                return;
            }
            // Ordinal comparison, so the two entries must match exactly, including case and
            // spaces.
            if (!string.Equals(Password, ConfirmPassword, StringComparison.Ordinal))
            {
                ErrorText = "两次输入的密码不一致";
                return;
            }

            IsBusy = true;
            try
            {
                // A blank display name is sent as null; otherwise it is trimmed.
                var r = await AppServices.License.RegisterAsync(
                    Phone.Trim(), Password, string.IsNullOrWhiteSpace(DisplayName) ? null : DisplayName.Trim());
                if (r.Success) Finish();
                else ErrorText = r.Message;
            }
            catch (Exception ex)
            {
                ErrorText = "注册失败：" + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void SwitchMode()
        {
            // Switching also clears any error left by the other form; the entered phone and
            // passwords stay.
            IsRegisterMode = !IsRegisterMode;
            ErrorText = string.Empty;
        }

        private bool IsPhoneValid()
        {
            // A phone is valid only when, after trimming, it is exactly 11 characters that
            // char.IsDigit accepts, which includes non-ASCII decimal digits; inner spaces make it
            // fail.
            string p = (Phone ?? string.Empty).Trim();
            if (p.Length != 11) return false;
            foreach (char c in p)
            {
                if (!char.IsDigit(c)) return false;
            }
            return true;
        }

        private void Finish()
        {
            // Stops the QR timer for every route, so no poll runs after login has completed.
            _timer.Stop();
            string account = (Phone ?? string.Empty).Trim();
            // The QR route can finish with an empty phone; the previously saved account is then
            // left as it was.
            if (!string.IsNullOrEmpty(account))
            {
                SettingsService.Current.LastLoginAccount = account;
                SettingsService.Save();
            }
            Completed?.Invoke(true);
        }

        private static BitmapImage BuildQrImage(string content)
        {
            // Empty content yields null, which clears QrImage instead of drawing an empty code.
            if (string.IsNullOrEmpty(content))
                return null;
            using (var generator = new QRCodeGenerator())
            {
                // Error-correction level Q lets the code still be read with roughly a quarter of
                // it damaged; GetGraphic draws 8 pixels per module with the quiet border around
                // it.
                var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q);
                var png = new PngByteQRCode(data);
                return BuildImageFromBytes(png.GetGraphic(8, drawQuietZones: true));
            }
        }

        private static BitmapImage BuildImageFromBytes(byte[] png)
        {
            if (png == null || png.Length == 0)
                return null;
            // With the OnLoad option, EndInit decodes the whole stream at once. Freeze then makes
            // the image immutable, so it can be used from threads other than the one that built
            // it.
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(png);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }

        /// <summary>停止倒计时。</summary>
        public void Stop()
        {
            // Only halts the countdown and polling; the current ticket and Countdown are kept.
            _timer.Stop();
        }
    }
}
