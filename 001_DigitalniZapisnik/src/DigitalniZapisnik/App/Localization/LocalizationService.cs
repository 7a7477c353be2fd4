/*
 * Holds the script in which names and scoresheet labels are shown. SetCulture switches Cyrillic
 * on for a Cyrillic culture; UseCyrillic can also be changed by the user and notifies its
 * listeners (ZapisnikTextProvider, the main window).
 */
using System.Globalization;
using DigitalniZapisnik.App.ViewModels;

namespace DigitalniZapisnik.App.Localization
{
    public sealed class LocalizationService : BaseViewModel
    {
        private bool _useCyrillic;

        public bool UseCyrillic
        {
            get => _useCyrillic;
            set => SetProperty(ref _useCyrillic, value);
        }

        public void SetCulture(CultureInfo culture)
        {
            UseCyrillic = culture.Name.Contains("Cyrl", StringComparison.OrdinalIgnoreCase);
        }
    }
}
