/*
 * Holds one navigation entry: a key, display texts, a glyph and the view model it links to.
 */
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.ViewModels
{
    public class NavItem : ObservableObject
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Glyph { get; set; }
        public string Description { get; set; }
        public ObservableObject ViewModel { get; set; }
    }
}
