/*
 * Code-behind for the Windows Update page, which only loads its markup.
 */
using System.Windows.Controls;

namespace PrinterRepairAssistant.Views {
    /// <summary>Windows Update 页面。</summary>
    public partial class WindowsUpdateView : UserControl {
        public WindowsUpdateView() {
            InitializeComponent();
        }
    }
}
