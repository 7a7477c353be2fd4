/*
 * Summarises a previous match's unsent data as a count of events and a flag for the unsent end of
 * match. Postoje uses these two values to decide whether importing a new match is blocked, and
 * Opis builds the operator message listing only the pending parts.
 */
using System.Collections.Generic;

namespace DigitalniZapisnik.App.Data
{
    /// <summary>
    /// Sažetak podataka prethodne utakmice koji jos nisu poslati na server.
    /// Sluzi za odluku da li je dozvoljeno uvesti novu utakmicu u uredjaj.
    /// </summary>
    public sealed record NesinhronizovaniPodaci(
        int    BrojDogadjaja,
        bool   ZavrsetakNijePoslat,
        int?   NeizvezenaZavrsenaUtakmicaId = null
    )
    {
        /// <summary>
        /// Da li ima bilo sta sto nije stiglo na server. True -> uvoz nove utakmice nije dozvoljen.
        /// </summary>
        public bool Postoje => BrojDogadjaja > 0 || ZavrsetakNijePoslat;

        /// <summary>
        /// Poruka za prikaz u dijalogu. Redosled: broj dogadjaja, pa zavrsetak.
        /// </summary>
        public string Opis()
        {
            // When both parts are pending, the event line comes before the end-of-match line. If
            // neither is pending, the list stays empty and the message still carries its header
            // and closing text.
            var stavke = new List<string>();

            if (BrojDogadjaja > 0)
                stavke.Add($"• događaji: {BrojDogadjaja}");

            if (ZavrsetakNijePoslat)
                stavke.Add("• završetak utakmice (PDF zapisnik)");

            return "Prethodna utakmica ima podatke koji nisu poslati na server:\n" +
                   string.Join("\n", stavke) +
                   "\n\nUvoz nove utakmice nije dozvoljen dok se ti podaci ne pošalju.\n" +
                   "Proverite internet vezu i sačekajte da status sinhronizacije bude SYNC OK.";
        }
    }
}
