/*
 * What one printed scoresheet page shows, filled from the loaded match: the header, each team
 * under its cap colour (players with goals per period and their three fouls, officials with their
 * cards, timeouts), the event log with the running score, the score by period and the penalties,
 * the match officials and the remarks. Napravi builds the pages: when the event log does not fit
 * one page, the following pages carry the rest of it. Nothing here touches WPF; ZapisnikPage lays
 * a context out.
 */
using DigitalniZapisnik.App.DataModel.Dto;
using DigitalniZapisnik.App.ViewModels;

namespace DigitalniZapisnik.App.Printing.Context
{
    /// <summary>
    /// One roster row: Golovi holds goals of periods 1 to 4 at indexes 0 to 3, Oznaka the displayed
    /// captain and goalkeeper marks, Prekrsaji the player's penalty texts passed through the
    /// display function.
    /// </summary>
    public sealed record ZapisnikIgracRed(string Broj, string PrezimeIme, string Oznaka, int[] Golovi, string[] Prekrsaji);

    public sealed record ZapisnikLiceRed(string Funkcija, string PrezimeIme);

    public sealed record ZapisnikTim(string Naziv, List<ZapisnikIgracRed> Igraci, List<ZapisnikLiceRed> SluzbenaLica, string Timeouti);

    /// <summary>
    /// Bela is true when the event belongs to the team in white caps, so one log can tell the sides
    /// apart; Rezultat is the running score, empty when none was worked out.
    /// </summary>
    public sealed record ZapisnikDogadjajRed(string Period, string Vreme, string Broj, bool Bela, string Tip, string Rezultat);

    /// <summary>
    /// Periodi holds goals of periods 1 to 4, Penali those of period 5, and Ukupno sums only the
    /// four periods, so period 5 goals never add to it.
    /// </summary>
    public sealed record ZapisnikRezultatRed(string Tim, int[] Periodi, int Penali, int Ukupno);

    public sealed class ZapisnikPrintContext
    {
        /// <summary>Broj redova dnevnika događaja koji staje na jednu stranu.</summary>
        public const int RedovaPoStrani = 32;

        public string Utakmica { get; init; } = "";
        public string Kolo { get; init; } = "";
        public string Datum { get; init; } = "";
        public string Mesto { get; init; } = "";
        public string Pocetak { get; init; } = "";
        public string Kraj { get; init; } = "";

        /// <summary>
        /// Napravi sets both teams from domaciBela, so the null! default is never left in place on
        /// a built page.
        /// </summary>
        public ZapisnikTim Bela { get; init; } = null!;
        public ZapisnikTim Plava { get; init; } = null!;

        public List<ZapisnikDogadjajRed> Dogadjaji { get; init; } = new();
        public List<ZapisnikRezultatRed> RezultatPoPeriodima { get; init; } = new();

        public string SudijaA { get; init; } = "";
        public string SudijaB { get; init; } = "";
        public string Delegat { get; init; } = "";
        public string Kontrolor { get; init; } = "";
        public List<ZapisnikLiceRed> SluzbenaLicaStola { get; init; } = new();

        public string Primedbe { get; init; } = "";
        /// <summary>
        /// Strana is 1-based and BrojStrana is the same on every page of one Napravi call, so
        /// StranaTekst reads for instance 2/3.
        /// </summary>
        public int Strana { get; init; }
        public int BrojStrana { get; init; }
        public string StranaTekst => $"{Strana}/{BrojStrana}";

        /// <summary>
        /// All pages share the header, teams, period score, officials and remarks; only Dogadjaji
        /// and Strana differ. Cancelled events are dropped first, so they count neither as goals
        /// nor as log rows.
        /// </summary>
        public static List<ZapisnikPrintContext> Napravi(UcitanaUtakmica utakmica, bool domaciBela, string? primedbe, Func<string, string> prikaz)
        {
            var m = utakmica.Model;
            var aktivni = utakmica.Dogadjaji.Where(d => !d.IsCanceled).ToList();

            var golovi = new GoloviPoPeriodima();
            // Goals of periods 1 to 5 go to slots 0 to 4; Team 1 counts for the home side and any
            // other value for the guests, and goals with another period are left out.
            foreach (var d in aktivni.Where(d => d.TipDogadjajaId == "G" && d.Period is >= 1 and <= 5))
                (d.Team == 1 ? golovi.Domaci : golovi.Gosti)[d.Period - 1]++;

            var domaci = Tim(utakmica, 1, utakmica.Domaci, utakmica.DomaciSluzbenaLica, utakmica.TimeoutiDomaci, aktivni, prikaz);
            var gosti = Tim(utakmica, 2, utakmica.Gosti, utakmica.GostiSluzbenaLica, utakmica.TimeoutiGosti, aktivni, prikaz);

            var log = Dnevnik(aktivni, domaciBela, prikaz);
            // The first two SUD officials, in the loader's order by Id, become SudijaA and
            // SudijaB; any further one appears nowhere, since the table officials exclude that
            // function too.
            var sudije = utakmica.UtakmicaSluzbenaLica.Where(s => s.FunkcijaId == "SUD").ToList();
            // Ceiling division with at least one page: 0 events give 1 page, 32 give 1, 33 give 2
            // and 65 give 3.
            int brojStrana = Math.Max(1, (log.Count + RedovaPoStrani - 1) / RedovaPoStrani);

            // Page strana, counted from 0, takes log rows strana*32 to strana*32+31; the period
            // score lists home first and guest second whatever the cap colours.
            return Enumerable.Range(0, brojStrana).Select(strana => new ZapisnikPrintContext
            {
                Utakmica = $"{utakmica.KlubNaziv(1)} – {utakmica.KlubNaziv(2)}",
                Kolo = m.Kolo > 0 ? m.Kolo.ToString() : "",
                Datum = m.Datum?.ToString("dd.MM.yyyy") ?? "",
                Mesto = prikaz(m.Mesto),
                Pocetak = m.Datum?.ToString("HH:mm") ?? "",
                Kraj = m.KrajUtakmice?.ToString("HH:mm") ?? "",
                Bela = domaciBela ? domaci : gosti,
                Plava = domaciBela ? gosti : domaci,
                Dogadjaji = log.Skip(strana * RedovaPoStrani).Take(RedovaPoStrani).ToList(),
                RezultatPoPeriodima = new List<ZapisnikRezultatRed>
                {
                    new(domaci.Naziv, golovi.Domaci[..4], golovi.Domaci[4], golovi.Domaci[..4].Sum()),
                    new(gosti.Naziv, golovi.Gosti[..4], golovi.Gosti[4], golovi.Gosti[..4].Sum())
                },
                SudijaA = sudije.Count > 0 ? sudije[0].PrezimeIme : "",
                SudijaB = sudije.Count > 1 ? sudije[1].PrezimeIme : "",
                Delegat = utakmica.UtakmicaSluzbenaLica.FirstOrDefault(s => s.FunkcijaId == "DES")?.PrezimeIme ?? "",
                Kontrolor = utakmica.UtakmicaSluzbenaLica.FirstOrDefault(s => s.FunkcijaId == "KON")?.PrezimeIme ?? "",
                SluzbenaLicaStola = utakmica.UtakmicaSluzbenaLica
                    .Where(s => s.FunkcijaId is not ("SUD" or "DES" or "KON"))
                    .Select(s => new ZapisnikLiceRed(s.Funkcija, s.PrezimeIme))
                    .ToList(),
                Primedbe = primedbe ?? "",
                Strana = strana + 1,
                BrojStrana = brojStrana
            }).ToList();
        }

        /// <summary>
        /// Player goals are counted from the active events by UtakmicaIgracId for periods 1 to 4
        /// only, so period 5 goals are missing from player rows but present in the period score.
        /// </summary>
        private static ZapisnikTim Tim(UcitanaUtakmica utakmica, int team, List<IgracViewModel> igraci, List<SluzbenoLiceViewModel> lica,
            int timeouti, List<DogadjajViewModel> aktivni, Func<string, string> prikaz)
        {
            var redovi = igraci.Select(i =>
            {
                var golovi = new int[4];
                foreach (var d in aktivni.Where(d => d.TipDogadjajaId == "G" && d.UtakmicaIgracId == i.UtakmicaIgracId && d.Period is >= 1 and <= 4))
                    golovi[d.Period - 1]++;

                // Joins whichever marks apply: a captain who is goalkeeper gives "K, G", a captain
                // "K", neither an empty string.
                var oznaka = string.Join(", ", new[] { i.Kapiten ? "K" : null, i.Golman ? "G" : null }.OfType<string>());
                return new ZapisnikIgracRed(i.Broj.ToString(), i.PrezimeIme, prikaz(oznaka), golovi, i.KazneZaStampu.Select(prikaz).ToArray());
            }).ToList();

            // The timeout string always has two boxes: timeouti 0 gives □ □, 1 gives ■ □, and 2 or
            // more give ■ ■.
            return new ZapisnikTim(
                utakmica.KlubNaziv(team),
                redovi,
                lica.Select(l => new ZapisnikLiceRed(l.Funkcija, l.PrezimeImeSaKartonom)).ToList(),
                string.Join(" ", Enumerable.Range(0, 2).Select(i => i < timeouti ? "■" : "□")));
        }

        /// <summary>
        /// Redosled je redosled prikaza (DogadjajiComparer); rezultat posle svakog gola računa glavni model prikaza.
        /// </summary>
        private static List<ZapisnikDogadjajRed> Dnevnik(List<DogadjajViewModel> aktivni, bool domaciBela, Func<string, string> prikaz)
        {
            // Runs before the projection because the projection reads TrenutniRezultat, the
            // running score this call works out.
            MainWindowViewModel.RekalkulisiRezultate(aktivni);

            // Order is a stable sort, so events equal by period, clock and entry time keep their
            // order in aktivni; DogadjajiComparer is the non-generic IComparer and needs wrapping.
            // Period 5 prints as the displayed "P".
            return aktivni
                .Order(Comparer<DogadjajViewModel>.Create(new ViewModels.Game.DogadjajiComparer().Compare))
                .Select(d => new ZapisnikDogadjajRed(
                    d.Period == 5 ? prikaz("P") : d.Period.ToString(),
                    d.VremeTekst,
                    d.IgracBrojTekst,
                    d.IsDomaci == domaciBela,
                    prikaz(d.TipDogadjajaStampa),
                    d.TrenutniRezultat ?? ""))
                .ToList();
        }
    }
}
