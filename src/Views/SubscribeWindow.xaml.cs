/*
 * Hosts the subscription and login view model in a window and closes the window when the view
 * model reports completion. The window subscribes to Completed on construction and unsubscribes
 * when closed, so a view model passed in from outside stops calling a closed window.
 */
using System;
using System.Windows;
using PrinterRepairAssistant.ViewModels;

namespace PrinterRepairAssistant.Views {
    /// <summary>订阅/登录窗口。</summary>
    public partial class SubscribeWindow : Window {
        private readonly SubscribeViewModel _vm;

        public SubscribeWindow() : this(null) {
        }

        public SubscribeWindow(SubscribeViewModel vm) {
            InitializeComponent();
            _vm = vm ?? new SubscribeViewModel();
            DataContext = _vm;
            _vm.Completed += OnCompleted;
            Closed += OnClosed;
        }

        private void OnCompleted(bool result) {
            // 非模态打开时设置 DialogResult 会抛 InvalidOperationException，降级为关闭。
            try { DialogResult = result; }
            catch (InvalidOperationException) { Close(); }
        }

        private void OnClosed(object sender, EventArgs e) {
            if (_vm == null) return;
            _vm.Completed -= OnCompleted;
        }
    }
}
