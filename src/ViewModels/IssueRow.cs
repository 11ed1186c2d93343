/*
 * Wraps one detected IssueItem and its IRepairItem for list binding, adding selection, fixed state
 * and result text. The text properties and the risk and severity brushes read Issue directly, so a
 * row built with a null issue works only through the members that check for null. Status text and
 * brushes are derived from IsFixed and the issue's Satisfied flag, and each brush is looked up by
 * resource key in the application resources.
 */
using System.Windows.Media;
using PrinterRepairAssistant.Core;
using PrinterRepairAssistant.Core.Repair;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.ViewModels
{
    /// <summary>一个检测项的运行态, 绑定到列表.</summary>
    public class IssueRow : ObservableObject
    {
        public IssueRow(IssueItem issue, IRepairItem item)
        {
            Issue = issue;
            Item = item;
            // Rows that still need repair start selected, as does a row with no issue.
            _isSelected = issue == null || !issue.Satisfied;
        }

        public IssueItem Issue { get; private set; }
        public IRepairItem Item { get; private set; }

        public string RepairId { get { return Issue.RepairId; } }
        public string Title { get { return Issue.Title; } }
        public string Detail { get { return Issue.Detail; } }
        public string RiskText { get { return Issue.RiskText; } }
        public string SeverityText { get { return Issue.SeverityText; } }
        public string CategoryText { get { return Issue.CategoryText; } }
        public string ErrorCode { get { return Issue.ErrorCode; } }

        private bool _isSelected;
        public bool IsSelected { get { return _isSelected; } set { Set(ref _isSelected, value); } }

        private bool _isFixed;
        public bool IsFixed
        {
            get { return _isFixed; }
            // StatusText and StatusBrush depend on IsFixed, so they are raised only when the value
            // actually changes.
            set { if (Set(ref _isFixed, value)) { Raise("StatusText"); Raise("StatusBrush"); } }
        }

        private string _result;
        public string Result { get { return _result; } set { Set(ref _result, value); } }

        /// <summary>
        /// Becomes false once the row is fixed, which is why StatusText checks IsFixed before this.
        /// </summary>
        public bool IsSatisfied { get { return Issue != null && Issue.Satisfied && !IsFixed; } }

        public string StatusText
        {
            get
            {
                if (IsFixed) return "已修复";
                if (!IsSatisfied) return "待修复";
                return "无需修复";
            }
        }

        public Brush StatusBrush
        {
            // Fixed or satisfied rows use SuccessBrush; all others use WarningBrush.
            get { return (Brush)System.Windows.Application.Current.FindResource(IsFixed || IsSatisfied ? "SuccessBrush" : "WarningBrush"); }
        }

        public Brush RiskBrush
        {
            get
            {
                var key = "SuccessBrush";
                // Any risk level other than Caution or Dangerous keeps SuccessBrush.
                switch (Issue.Risk)
                {
                    case RiskLevel.Caution: key = "WarningBrush"; break;
                    case RiskLevel.Dangerous: key = "DangerBrush"; break;
                }
                return (Brush)System.Windows.Application.Current.FindResource(key);
            }
        }

        public Brush SeverityBrush
        {
            get
            {
                var key = "MutedBrush";
                // Severities other than Warning and Critical keep MutedBrush.
                switch (Issue.Severity)
                {
                    case IssueSeverity.Warning: key = "WarningBrush"; break;
                    case IssueSeverity.Critical: key = "DangerBrush"; break;
                }
                return (Brush)System.Windows.Application.Current.FindResource(key);
            }
        }
    }
}
