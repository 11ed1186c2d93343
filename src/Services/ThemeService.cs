using System;
using System.Linq;
using System.Windows;

namespace PrinterRepairAssistant.Services
{
    /// <summary>
    /// Swaps the theme dictionary (Themes/Light.xaml or Themes/Dark.xaml) merged into the
    /// application resources and remembers the choice in the settings.
    /// </summary>
    public class ThemeService
    {
        public string Current { get; private set; } = "Light";

        /// <summary>Any name other than "Dark" applies the light theme.</summary>
        public void Apply(string name)
        {
            string theme = string.Equals(name, "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
            var app = Application.Current;
            if (app != null)
            {
                var dictionaries = app.Resources.MergedDictionaries;
                var fresh = new ResourceDictionary
                {
                    Source = new Uri("pack://application:,,,/PrinterRepairAssistant;component/Themes/" + theme + ".xaml")
                };
                var old = dictionaries.FirstOrDefault(d => d.Source != null
                    && d.Source.OriginalString.IndexOf("Themes/", StringComparison.OrdinalIgnoreCase) >= 0);
                if (old != null) dictionaries[dictionaries.IndexOf(old)] = fresh;
                else dictionaries.Add(fresh);
            }
            Current = theme;
            SettingsService.Current.Theme = theme;
            SettingsService.Save();
        }
    }
}
