namespace DigitalniZapisnik.App.Localization;

/// <summary>
/// Priprema osnovnog unutrašnjeg teksta za prikaz na dugmadima, otvorenim stranicama i kontekstualnim natpisima.
/// Latinica ostaje poreklo podatka u bazi; ćirilica se izračunava samo pri prikazu.
/// </summary>
public static class ImenaPrikaz
{
    /// <summary>
    /// Vraća tekst na aktivnom alfabetu aplikacije.
    /// </summary>
    public static string Za(string tekst)
    {
        var loc = (System.Windows.Application.Current as App)?.Loc;

        return loc is { UseCyrillic: true }
            ? Shared.Helper.LatinicaCirilica.UCirilicu(tekst)
            : tekst ?? string.Empty;
    }
}
