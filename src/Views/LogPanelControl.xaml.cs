/*
 * Code-behind for the operation log panel; it only loads its markup.
 */
using System.Windows.Controls;

namespace PrinterRepairAssistant.Views {
    /// <summary>操作日志面板。</summary>
    public partial class LogPanelControl : UserControl {
        public LogPanelControl() {
            InitializeComponent();
        }
    }
}
