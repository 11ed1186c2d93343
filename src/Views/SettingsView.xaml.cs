/*
 * Code-behind for the settings page; it only loads its markup.
 */
using System.Windows.Controls;

namespace PrinterRepairAssistant.Views {
    /// <summary>设置页面。</summary>
    public partial class SettingsView : UserControl {
        public SettingsView() {
            InitializeComponent();
        }
    }
}
