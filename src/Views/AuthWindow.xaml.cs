/*
 * Window around an AuthViewModel, either passed in or newly created. Password box contents are
 * copied into the view model on every change, and the window closes when the view model raises
 * Completed. On close it unsubscribes and stops the view model.
 */
using System;
using System.Windows;
using PrinterRepairAssistant.ViewModels;

namespace PrinterRepairAssistant.Views
{
    public partial class AuthWindow : Window
    {
        private readonly AuthViewModel _vm;

        public AuthWindow() : this(null) { }

        public AuthWindow(AuthViewModel vm)
        {
            InitializeComponent();
            _vm = vm ?? new AuthViewModel();
            DataContext = _vm;
            _vm.Completed += OnCompleted;
            Closed += OnClosed;
        }

        private void OnCompleted(bool success)
        {
            try
            {
                // Setting DialogResult throws InvalidOperationException when the window was not
                // opened with ShowDialog; the fallback simply closes it.
                DialogResult = success;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            if (_vm == null) return;
            _vm.Completed -= OnCompleted;
            _vm.Stop();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be data-bound, so each change is pushed into the view
            // model here.
            if (_vm != null) _vm.Password = PwdBox.Password;
        }

        private void OnConfirmPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_vm != null) _vm.ConfirmPassword = PwdConfirmBox.Password;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            try { DialogResult = false; }
            catch (InvalidOperationException) { Close(); }
        }
    }
}
