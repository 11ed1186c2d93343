/*
 * Code-behind for the service queue page, which only loads its markup.
 */
using System.Windows.Controls;

namespace PrinterRepairAssistant.Views {
    /// <summary>服务队列页面。</summary>
    public partial class ServiceQueueView : UserControl {
        public ServiceQueueView() {
            InitializeComponent();
        }
    }
}
