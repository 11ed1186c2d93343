/*
 * Code-behind for the driver overview page; it only loads its markup.
 */
using System.Windows.Controls;

namespace PrinterRepairAssistant.Views {
    /// <summary>驱动概览页面。</summary>
    public partial class DriverView : UserControl {
        public DriverView() {
            InitializeComponent();
        }
    }
}
