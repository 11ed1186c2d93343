/*
 * Wraps each plan from the license service in a PlanItem that adds a selection flag.
 * SubscribeViewModel loads these plans, keeps exactly one marked as selected, previews the new
 * expiry date, and runs purchase and logout through AppServices.License. It maps the license
 * snapshot to status texts. Closing raises Completed with whether a purchase succeeded.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using PrinterRepairAssistant.Services;
using PrinterRepairAssistant.Services.Auth;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.ViewModels
{
    /// <summary>可选套餐（从服务端拉取）。</summary>
    public class PlanItem : ObservableObject
    {
        private bool _isSelected;

        public PlanItem(PlanDto plan) { Plan = plan; }

        public PlanDto Plan { get; private set; }
        public string Code { get { return Plan.Code; } }
        public string Name { get { return Plan.Name; } }
        public string PriceText { get { return Plan.PriceText; } }
        public string UnitText { get { return Plan.UnitText; } }
        public string DaysText { get { return Plan.DaysText; } }
        public string PerMonthText { get { return Plan.PerMonthText; } }
        public bool Recommended { get { return Plan.Recommended; } }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { Set(ref _isSelected, value); }
        }
    }

    /// <summary>
    /// 订阅中心：选择套餐并支付。
    /// </summary>
    public class SubscribeViewModel : ObservableObject
    {
        private PlanItem _selected;
        private bool _isPaying;
        private string _errorText;
        private string _successText;
        private bool _isSuccess;
        private string _paymentHint;

        /// <summary>
        /// The account and status texts come from the snapshot at construction. LoadAsync is async
        /// void and not awaited; its errors show up only in ErrorText.
        /// </summary>
        public SubscribeViewModel()
        {
            Plans = new ObservableCollection<PlanItem>();
            SelectCommand = new RelayCommand(o => Select(o as PlanItem));
            PayCommand = new AsyncRelayCommand(PayAsync);
            LogoutCommand = new AsyncRelayCommand(LogoutAsync);
            // Reports IsSuccess, so a listener can tell whether a purchase went through before the
            // view closed.
            CloseCommand = new RelayCommand(o => RaiseCompleted(IsSuccess));

            var snap = AppServices.License.Current;
            AccountText = string.IsNullOrEmpty(snap.Account) ? "未登录" : snap.Account;
            UpdateStatus(snap);
            LoadAsync();
        }

        public event Action<bool> Completed;

        public ObservableCollection<PlanItem> Plans { get; private set; }
        public ICommand SelectCommand { get; private set; }
        public ICommand PayCommand { get; private set; }
        public ICommand LogoutCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }

        /// <summary>
        /// AccountText, StatusText and ExpiresText are plain properties with no change notice.
        /// UpdateStatus and LogoutAsync raise them explicitly.
        /// </summary>
        public string AccountText { get; private set; }
        public string StatusText { get; private set; }
        public string ExpiresText { get; private set; }

        /// <summary>支付方式提示文案。</summary>
        public string PaymentHint
        {
            get { return _paymentHint; }
            set { Set(ref _paymentHint, value); }
        }

        /// <summary>是否为演示支付。</summary>
        public bool IsMockPayment
        {
            // Recomputed on each read from the service's PaymentMode, compared with "mock" without
            // case. It is raised after plans load, since the mode can be known only then.
            get { return string.Equals(AppServices.License.PaymentMode, "mock", StringComparison.OrdinalIgnoreCase); }
        }

        public PlanItem Selected
        {
            get { return _selected; }
            set
            {
                // Set returns false for the same value, so nothing more happens. Otherwise every
                // plan's flag is reset so that only the new selection is true, and the computed
                // texts that depend on it are raised.
                if (!Set(ref _selected, value)) return;
                foreach (var p in Plans) p.IsSelected = ReferenceEquals(p, value);
                Raise("PayButtonText", "SelectedPriceText", "CanPay");
            }
        }

        /// <summary>支付按钮文案。</summary>
        public string PayButtonText
        {
            get
            {
                // The paying state takes priority over the selection text.
                if (IsPaying) return "支付中…";
                if (Selected == null) return "请选择套餐";
                return "立即支付 " + Selected.PriceText;
            }
        }

        /// <summary>已选套餐价格 + 预计到期日。</summary>
        public string SelectedPriceText
        {
            get
            {
                if (Selected == null) return "请选择套餐";
                // The date comes from EstimateExpiry, formatted as yyyy-MM-dd.
                return "应付 " + Selected.PriceText + " · 到期 " + EstimateExpiry().ToString("yyyy-MM-dd");
            }
        }

        public bool CanPay { get { return Selected != null && !IsPaying; } }

        public bool IsPaying
        {
            get { return _isPaying; }
            // Changing IsPaying refreshes the button text and CanPay, but not SelectedPriceText.
            set { Set(ref _isPaying, value); Raise("PayButtonText", "CanPay"); }
        }

        public string ErrorText { get { return _errorText; } set { Set(ref _errorText, value); } }
        public string SuccessText { get { return _successText; } set { Set(ref _successText, value); } }
        public bool IsSuccess { get { return _isSuccess; } set { Set(ref _isSuccess, value); } }

        private void Select(PlanItem item)
        {
            if (item == null) return;
            Selected = item;
        }

        private async void LoadAsync()
        {
            try
            {
                var list = await AppServices.License.GetPlansAsync();
                // Plans are replaced with new PlanItem objects. If loading throws, the old list
                // and selection stay and only ErrorText is set.
                Plans.Clear();
                foreach (var p in list.Plans)
                {
                    var item = new PlanItem(p);
                    Plans.Add(item);
                }
                // An empty hint from the server falls back to the "演示支付" text.
                PaymentHint = string.IsNullOrEmpty(list.Hint) ? "演示支付" : list.Hint;
                var recommended = FindRecommended();
                // The first recommended plan is preselected, else the first plan, else nothing.
                Selected = recommended ?? (Plans.Count > 0 ? Plans[0] : null);
                Raise(nameof(IsMockPayment));
            }
            catch (Exception ex)
            {
                ErrorText = "加载套餐失败：" + ex.Message;
            }
        }

        private PlanItem FindRecommended()
        {
            foreach (var plan in Plans) if (plan.Recommended) return plan;
            return null;
        }

        /// <summary>付前预览：当前到期时间 + 所选套餐天数。</summary>
        private DateTime EstimateExpiry()
        {
            var snap = AppServices.License.Current;
            var now = DateTime.Now;
            // The base is the current expiry if it is still in the future, else now. For example,
            // 10 days left plus a 30-day plan gives 40 days from now; an expired license gives now
            // plus 30.
            var baseTime = snap.ExpiresAt.HasValue && snap.ExpiresAt.Value.ToLocalTime() > now
                ? snap.ExpiresAt.Value.ToLocalTime()
                : now;
            return Selected == null ? baseTime : baseTime.AddDays(Selected.Plan.Days);
        }

        private async Task PayAsync()
        {
            // Blocks a second purchase while one is running.
            if (Selected == null || IsPaying) return;
            ErrorText = string.Empty;
            SuccessText = string.Empty;
            IsPaying = true;
            try
            {
                var result = await AppServices.License.PurchaseAsync(Selected.Code);
                // Success needs both a result and its Subscription. Anything else shows an
                // unconfirmed message and leaves IsSuccess false.
                if (result != null && result.Subscription != null)
                {
                    string expires = result.Subscription.ExpiresAt.HasValue
                        ? result.Subscription.ExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd")
                        : "—";
                    SuccessText = "订阅成功，有效期至 " + expires;
                    IsSuccess = true;
                    // The status texts are reread from the service's current snapshot after the
                    // purchase.
                    UpdateStatus(AppServices.License.Current);
                    return;
                }

                ErrorText = "支付结果未确认，请稍后在账户页刷新";
            }
            catch (ApiException ex) { ErrorText = ex.Message; }
            catch (Exception ex) { ErrorText = "支付失败：" + ex.Message; }
            finally { IsPaying = false; }
        }

        private async Task LogoutAsync()
        {
            try
            {
                await AppServices.License.LogoutAsync();
                // Reset by hand and raised, because AccountText has no notifying setter.
                AccountText = "未登录";
                Raise(nameof(AccountText));
                UpdateStatus(AppServices.License.Current);
            }
            catch (Exception ex)
            {
                ErrorText = "退出失败：" + ex.Message;
            }
        }

        private void UpdateStatus(LicenseSnapshot snapshot)
        {
            // The default branch covers every state not listed, and shows it as not logged in.
            // OfflineGrace shows the snapshot's own message as its expiry text.
            switch (snapshot.State)
            {
                case LicenseState.Active:
                    StatusText = "订阅有效";
                    ExpiresText = snapshot.ExpiresAt.HasValue
                        ? "有效期至 " + snapshot.ExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd")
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
                default:
                    StatusText = "未登录";
                    ExpiresText = "登录后可查看订阅状态";
                    break;
            }
            Raise("StatusText", "ExpiresText");
        }

        private void RaiseCompleted(bool result)
        {
            // The handler is copied to a local first, so a subscriber removed between the check
            // and the call cannot cause a null invoke.
            var h = Completed;
            if (h != null) h(result);
        }
    }
}
