/*
 * Code-behind for the shared repair panel; it only loads its markup.
 */
using System.Windows.Controls;

namespace PrinterRepairAssistant.Views {
    /// <summary>共享修复面板。</summary>
    public partial class ShareRepairView : UserControl {
        public ShareRepairView() {
            InitializeComponent();
        }
    }
}
