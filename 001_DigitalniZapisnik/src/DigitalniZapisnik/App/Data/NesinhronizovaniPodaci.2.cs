namespace DigitalniZapisnik.App.Data;

/// <summary>
/// Lokalno opisuje podatke prethodne utakmice koji još treba da budu potvrđeni od strane servera.
/// </summary>
public sealed record NesinhronizovaniPodaci(
    int BrojDogadjaja,
    bool ZavrsetakNijePoslat,
    int? NeizvezenaZavrsenaUtakmicaId = null)
{
    /// <summary>
    /// Vraća true kada postoje događaji ili završetak utakmice koji još nisu poslati na server.
    /// </summary>
    public bool Postoje => BrojDogadjaja > 0 || ZavrsetakNijePoslat;

    /// <summary>
    /// Sastavlja poruku za prekid uvoza koja objašnjava koliko podataka još čeka potvrdu servera.
    /// </summary>
    public string Opis()
    {
        var stavke = new System.Collections.Generic.List<string>();

        if (BrojDogadjaja > 0)
            stavke.Add($"• događaji: {BrojDogadjaja}");

        if (ZavrsetakNijePoslat)
            stavke.Add("• završetak utakmice (PDF zapisnik)");

        return
            $"Prethodna utakmica ima podatke koji nisu poslati na server:\n" +
            $"{string.Join("\n", stavke)}\n\n" +
            $"Uvoz nove utakmice nije dozvoljen dok se ti podaci ne pošalju.\n" +
            $"Proverite internet vezu i sačekajte da status sinhronizacije bude SYNC OK.";
    }
}
