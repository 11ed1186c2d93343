/*
 * Code-behind for the dashboard view; it only loads its XAML.
 */
using System.Windows.Controls;
namespace PrinterRepairAssistant.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView() { InitializeComponent(); }
    }
}
