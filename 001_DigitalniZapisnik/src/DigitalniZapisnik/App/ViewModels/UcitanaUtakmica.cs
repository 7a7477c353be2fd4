/*
 * The stored match turned into the view models that the main window shows and the scoresheet
 * prints: both rosters by club, the officials of each club and of the match, and every event of the
 * match, cancelled ones included so they can be restored, with the actor's name, cap number, club
 * and event type name. Names go
 * through the given display function (ImenaPrikaz.Localize in the program), so the database keeps
 * the Latin original. An empty database gives an empty match with Id 0.
 */
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Model;
using Microsoft.EntityFrameworkCore;

namespace DigitalniZapisnik.App.ViewModels
{
    /// <summary>
    /// Instances come only from UcitajAsync, which fills every list once through Popuni after
    /// reading the match.
    /// </summary>
    public sealed class UcitanaUtakmica
    {
        private readonly Func<string, string> _prikaz;

        private UcitanaUtakmica(Utakmica model, Func<string, string> prikaz)
        {
            Model = model;
            _prikaz = prikaz;
        }

        public Utakmica Model { get; }
        public List<IgracViewModel> Domaci { get; } = new();
        public List<IgracViewModel> Gosti { get; } = new();
        public List<SluzbenoLiceViewModel> DomaciSluzbenaLica { get; } = new();
        public List<SluzbenoLiceViewModel> GostiSluzbenaLica { get; } = new();
        public List<SluzbenoLiceViewModel> UtakmicaSluzbenaLica { get; } = new();
        public List<DogadjajViewModel> Dogadjaji { get; } = new();

        public int TimeoutiDomaci => BrojTimeouta(1);
        public int TimeoutiGosti => BrojTimeouta(2);

        /// <summary>
        /// Counted on every read, skipping cancelled events, so cancelling or restoring a timeout
        /// changes the count without reloading.
        /// </summary>
        private int BrojTimeouta(int team) =>
            Dogadjaji.Count(d => !d.IsCanceled && d.Team == team && d.TipDogadjajaId == LocalDbContext.TimeoutTip);

        /// <summary>
        /// The database context is disposed before Popuni runs; entities are read without tracking,
        /// so the view models are built from objects detached from it.
        /// </summary>
        public static async Task<UcitanaUtakmica> UcitajAsync(Func<string, string> prikaz)
        {
            UcitanaUtakmica u;
            List<UtakmicaIgrac> igraci;
            List<UtakmicaSluzbenoLice> lica;
            Dictionary<string, string> tipovi;
            List<Dogadjaj> dogadjaji;

            using (var db = new LocalDbContext())
            {
                // Takes the first match row with no filter or order; with no row, an empty
                // Utakmica is returned and every list stays empty.
                var model = await db.Utakmice.AsNoTracking().FirstOrDefaultAsync();
                if (model == null)
                    return new UcitanaUtakmica(new Utakmica(), prikaz);

                u = new UcitanaUtakmica(model, prikaz);
                // Players are not filtered by match; Popuni keeps only those whose club is the
                // home or guest club. The order by cap number is the order each roster prints in.
                igraci = await db.UtakmicaIgraci.AsNoTracking().OrderBy(i => i.Broj).ToListAsync();
                // Ordering by Id decides which referee becomes SudijaA on the printed sheet.
                lica = await db.UtakmicaSluzbenaLica.AsNoTracking()
                    .Where(s => s.UtakmicaId == model.Id)
                    .OrderBy(s => s.Id)
                    .ToListAsync();
                // Maps type Id to its name; an event whose type Id is missing here shows the Id
                // itself.
                tipovi = await db.Set<TipDogadjaja>().AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Naziv);
                // Svi događaji, i poništeni (redosled kao u DogadjajRepository), da bi poništavanje moglo da se opozove.
                dogadjaji = await db.Dogadjaji.AsNoTracking()
                    .Where(d => d.UtakmicaId == model.Id)
                    .OrderByDescending(d => d.CreatedAt)
                    .ToListAsync();
            }

            u.Popuni(igraci, lica, tipovi, dogadjaji);
            return u;
        }

        private void Popuni(List<UtakmicaIgrac> igraci, List<UtakmicaSluzbenoLice> lica, Dictionary<string, string> tipovi, List<Dogadjaj> dogadjaji)
        {
            // Each player gets a lambda returning the live Dogadjaji list, so events added after
            // loading are visible to it.
            foreach (var i in igraci)
            {
                // A player counts as home when the club matches DomacinKlubId; one matching
                // neither club is skipped.
                bool domaci = i.UtakmicaKlubId == Model.DomacinKlubId;
                if (!domaci && i.UtakmicaKlubId != Model.GostKlubId)
                    continue;

                (domaci ? Domaci : Gosti).Add(new IgracViewModel
                {
                    UtakmicaIgracId = i.Id,
                    Broj = i.Broj,
                    Ime = _prikaz(i.Ime),
                    Prezime = _prikaz(i.Prezime),
                    Kapiten = i.Kapiten,
                    Golman = i.Golman,
                    IsDomaci = domaci,
                    GetAllDogadjaji = () => Dogadjaji
                });
            }

            foreach (var s in lica)
            {
                var lice = new SluzbenoLiceViewModel
                {
                    UtakmicaSluzbenoLiceId = s.Id,
                    FunkcijaId = s.FunkcijaId,
                    Funkcija = _prikaz(s.Funkcija),
                    Ime = _prikaz(s.Ime),
                    Prezime = _prikaz(s.Prezime)
                };

                // Officials of neither club go to UtakmicaSluzbenaLica, the list the printout
                // splits into referees, delegate, controller and table officials.
                if (s.UtakmicaKlubId == Model.DomacinKlubId) DomaciSluzbenaLica.Add(lice);
                else if (s.UtakmicaKlubId == Model.GostKlubId) GostiSluzbenaLica.Add(lice);
                else UtakmicaSluzbenaLica.Add(lice);
            }

            // Lookups for event actors; ToDictionary throws if two entries share an Id.
            var sviIgraci = Domaci.Concat(Gosti).ToDictionary(i => i.UtakmicaIgracId);
            var svaLica = DomaciSluzbenaLica.Concat(GostiSluzbenaLica).Concat(UtakmicaSluzbenaLica)
                .ToDictionary(l => l.UtakmicaSluzbenoLiceId);

            foreach (var d in dogadjaji)
            {
                IgracViewModel? igrac = null;
                SluzbenoLiceViewModel? lice = null;
                // ActorType 1 looks the actor up among players and 2 among officials; an unknown
                // actor leaves both null, giving cap number 0 and an empty name.
                if (d.ActorType == 1 && d.ActorId is int igracId) sviIgraci.TryGetValue(igracId, out igrac);
                if (d.ActorType == 2 && d.ActorId is int liceId) svaLica.TryGetValue(liceId, out lice);

                // Events keep the query order, newest CreatedAt first; IsDomaci is true only for
                // Team 1.
                Dogadjaji.Add(new DogadjajViewModel
                {
                    Id = d.Id,
                    UtakmicaIgracId = d.ActorType == 1 ? d.ActorId : null,
                    IgracBroj = igrac?.Broj ?? 0,
                    IgracIme = igrac?.PrezimeIme ?? lice?.PrezimeIme ?? "",
                    KlubNaziv = KlubNaziv(d.Team),
                    TipDogadjajaId = d.TipDogadjajaId,
                    TipDogadjaja = _prikaz(tipovi.GetValueOrDefault(d.TipDogadjajaId, d.TipDogadjajaId)),
                    Team = d.Team,
                    ActorType = d.ActorType,
                    ActorId = d.ActorId,
                    Period = d.Period,
                    VremeTekst = MainWindowViewModel.FormatirajVreme(d.Vreme),
                    CreatedAt = d.CreatedAt,
                    IsCanceled = d.IsCanceled,
                    IsDomaci = d.Team == 1
                });
            }
        }

        /// <summary>
        /// Team 1 gives the home club name and any other value the guest club, each passed through
        /// the display function.
        /// </summary>
        public string KlubNaziv(int team) => _prikaz(team == 1 ? Model.DomacinKlubNaziv : Model.GostKlubNaziv);

        /// <summary>
        /// Prenosi zaglavlje utakmice u postojeći model prikaza (na njega je glavni prozor već vezan).
        /// </summary>
        public void PrenesiU(UtakmicaViewModel u)
        {
            // Only header fields are copied; rosters and events stay in this object.
            u.Id = Model.Id;
            u.Kolo = Model.Kolo;
            u.RedniBroj = Model.RedniBroj;
            u.Sezona = Model.Sezona;
            u.Kategorija = Model.Kategorija;
            u.TipTakmicenja = Model.TipTakmicenja;
            u.Datum = Model.Datum;
            u.Mesto = _prikaz(Model.Mesto);
            u.KlubDomaci = KlubNaziv(1);
            u.KlubGosti = KlubNaziv(2);
            u.IsFinished = Model.IsFinished;
            u.IsFinishedSynced = Model.IsFinishedSynced;
        }
    }
}
