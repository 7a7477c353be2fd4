/*
 * The "ZapisnikText" application resource: markup reads a scoresheet label by its key from
 * Resources/ZapisnikStrings ({Binding [res_Kolo], Source={StaticResource ZapisnikText}}). The
 * labels are stored in Latin script and turned into Cyrillic while UseCyrillic is on; a change of
 * script refreshes every bound label.
 */
using System.ComponentModel;
using DigitalniZapisnik.App.Resources;
using Shared.Helper;

namespace DigitalniZapisnik.App.Localization
{
    public sealed class ZapisnikTextProvider : INotifyPropertyChanged
    {
        private readonly LocalizationService _loc;

        public ZapisnikTextProvider(LocalizationService loc)
        {
            _loc = loc;
            _loc.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(LocalizationService.UseCyrillic))
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string this[string key]
        {
            get
            {
                var tekst = ZapisnikStrings.ResourceManager.GetString(key, ZapisnikStrings.Culture) ?? key;
                return _loc.UseCyrillic ? LatinicaCirilica.UCirilicu(tekst) : tekst;
            }
        }
    }
}
