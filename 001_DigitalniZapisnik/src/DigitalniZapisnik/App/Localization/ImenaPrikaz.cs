/*
 * Converts a name to Cyrillic when the running App's Loc setting asks for it; otherwise the text
 * is returned unchanged, with null becoming an empty string.
 */
using System.Windows;
using Shared.Helper;

namespace DigitalniZapisnik.App.Localization
{
    public static class ImenaPrikaz
    {
        /// <summary>
        /// Vraća tekst za prikaz/štampu u skladu sa izabranim pismom.
        /// </summary>
        public static string Localize(string tekst)
        {
            var app = Application.Current as App;
            var loc = app?.Loc;

            if (loc == null || !loc.UseCyrillic)
                return tekst ?? string.Empty;

            // Latinica u ćirilicu
            return LatinicaCirilica.UCirilicu(tekst);
        }
    }
}
