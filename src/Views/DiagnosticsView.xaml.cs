/*
 * Code-behind for the diagnostics page that turns a per-row fix button click into a view-model
 * call. OnFixClick takes the row item from the clicked element's DataContext and passes it to
 * GoFix.
 */
using System.Windows;
using System.Windows.Controls;
using PrinterRepairAssistant.SystemApi;
using PrinterRepairAssistant.ViewModels;

namespace PrinterRepairAssistant.Views {
    /// <summary>诊断详情：按行修复。</summary>
    public partial class DiagnosticsView : UserControl {
        public DiagnosticsView() {
            InitializeComponent();
        }

        private void OnFixClick(object sender, RoutedEventArgs e) {
            DiagnosticsViewModel vm = DataContext as DiagnosticsViewModel;
            if (vm == null) return;
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null) return;
            // A row item that is not a PrintEventInfo reaches GoFix as null.
            vm.GoFix(fe.DataContext as PrintEventInfo);
        }
    }
}
