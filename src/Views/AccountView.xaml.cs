/*
 * Code-behind for the account view; it only loads its XAML.
 */
using System.Windows.Controls;
namespace PrinterRepairAssistant.Views
{
    public partial class AccountView : UserControl
    {
        public AccountView() { InitializeComponent(); }
    }
}
