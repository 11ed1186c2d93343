using PrinterRepairAssistant.Services.Auth;
using PrinterRepairAssistant.ViewModels;

namespace PrinterRepairAssistant.Services
{
    /// <summary>
    /// The application's shared services, set once at start (App.InitServices).
    /// </summary>
    public static class AppServices
    {
        public static IDialogService Dialogs { get; set; }
        public static ThemeService Theme { get; set; }
        public static ILicenseService License { get; set; }
        /// <summary>Set by MainViewModel's constructor.</summary>
        public static MainViewModel MainViewModel { get; set; }
    }
}
