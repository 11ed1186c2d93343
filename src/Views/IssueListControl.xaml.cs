/*
 * Code-behind for the issue list control, which only loads its markup.
 */
using System.Windows.Controls;

namespace PrinterRepairAssistant.Views {
    /// <summary>故障清单单条目列表。</summary>
    public partial class IssueListControl : UserControl {
        public IssueListControl() {
            InitializeComponent();
        }
    }
}
