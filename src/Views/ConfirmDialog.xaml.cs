/*
 * Modal yes/no confirmation dialog. Show fills the title, message and detail, colours the title
 * with the DangerBrush resource unless told otherwise, and focuses No so a stray Enter does not
 * confirm. It returns true only on an explicit Yes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrinterRepairAssistant.Views
{
    public partial class ConfirmDialog : Window
    {
        public ConfirmDialog()
        {
            InitializeComponent();
        }

        public bool Show(string title, string message, string detail, bool dangerous = true)
        {
            Title = title;
            TitleText.Text = title;
            if (dangerous) TitleText.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            MessageText.Text = message;
            DetailBox.Text = detail ?? string.Empty;
            NoButton.Focus();
            // Closing the window any other way leaves the result false or null, and both count as
            // No.
            return ShowDialog() ?? false;
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Y and N act as the Yes and No buttons; other keys keep only the base handling.
            if (e.Key == Key.Y) { DialogResult = true; return; }
            if (e.Key == Key.N) { DialogResult = false; return; }
        }
    }
}
