/*
 * Drives the main scoresheet screen by holding the match header, both rosters, all officials and
 * the event list as bindable collections, and keeping the values derived from them current.
 * Changes to events pass through the collection and property-change handlers into the running
 * score. RefreshStatistika and the card rebuild for officials recompute per-person tallies when
 * called. Cancelling or swapping an event writes to the local SQLite database, starts the
 * background sync and then awaits RequestReloadDogadjaji so its subscribers can reload the events.
 * Sync status arrives as SyncProgress values and is turned into display strings on the UI thread.
 */
using App.Logging;
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Model;
using DigitalniZapisnik.App.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace DigitalniZapisnik.App.ViewModels
{
    public class MainWindowViewModel : BaseViewModel
    {
        private string _syncLastSuccessText = "";
        public string SyncLastSuccessText
        {
            get => _syncLastSuccessText;
            set => SetProperty(ref _syncLastSuccessText, value);
        }

        private string _syncLastStatusText = "SYNC: ...";
        public string SyncLastStatusText
        {
            get => _syncLastStatusText;
            set => SetProperty(ref _syncLastStatusText, value);
        }

        private string _syncPendingText = "";
        public string SyncPendingText
        {
            get => _syncPendingText;
            set => SetProperty(ref _syncPendingText, value);
        }
        /// <summary>
        /// Shown in the match header wherever a value is missing, zero or blank.
        /// </summary>
        private const string PrazanPodatak = "–";

        private string _podaciUtakmiceIdText = "ID: –";
        public string PodaciUtakmiceIdText { get => _podaciUtakmiceIdText; set => SetProperty(ref _podaciUtakmiceIdText, value); }

        private string _podaciUtakmiceGradText = "Grad: –";
        public string PodaciUtakmiceGradText { get => _podaciUtakmiceGradText; set => SetProperty(ref _podaciUtakmiceGradText, value); }

        private string _podaciUtakmicePocetakText = "Početak: –";
        public string PodaciUtakmicePocetakText { get => _podaciUtakmicePocetakText; set => SetProperty(ref _podaciUtakmicePocetakText, value); }

        private string _podaciUtakmiceSudijeText = "Sudije: A –, B –";
        public string PodaciUtakmiceSudijeText { get => _podaciUtakmiceSudijeText; set => SetProperty(ref _podaciUtakmiceSudijeText, value); }

        private string _podaciUtakmiceDelegatText = "Delegat: –";
        public string PodaciUtakmiceDelegatText { get => _podaciUtakmiceDelegatText; set => SetProperty(ref _podaciUtakmiceDelegatText, value); }

        private string _podaciUtakmiceKontrolorText = "Kontrolor: –";
        public string PodaciUtakmiceKontrolorText { get => _podaciUtakmiceKontrolorText; set => SetProperty(ref _podaciUtakmiceKontrolorText, value); }

        /// <summary>
        /// Public entry point for outside callers to recompute the running score after they change
        /// Dogadjaji.
        /// </summary>
        public void RekalkulisiRezultateZaListu()
        {
            RekalkulisiRezultate();
        }

        /// <summary>
        /// Rebuilds every header string from Utakmica and UtakmicaSluzbenaLica. It runs whenever
        /// that collection changes or Id, Datum or Mesto change, so it must tolerate partially
        /// loaded data.
        /// </summary>
        public void OsveziPodatkeUtakmice()
        {
            var ut = Utakmica;

            PodaciUtakmiceIdText = $"ID: {(ut.Id > 0 ? ut.Id.ToString() : PrazanPodatak)}";
            PodaciUtakmiceGradText = $"Grad: {TrimOrDash(ut.Mesto)}";
            PodaciUtakmicePocetakText = $"Početak: {TrimOrDash(ut.Datum?.ToString("dd.MM.yyyy HH:mm"))}";

            // Officials without a function are dropped, and ordering by UtakmicaSluzbenoLiceId
            // keeps the A/B referee assignment stable however the collection was filled.
            var sudijski = UtakmicaSluzbenaLica
                .Where(x => !string.IsNullOrWhiteSpace(x.FunkcijaId))
                .OrderBy(x => x.UtakmicaSluzbenoLiceId)
                .ToList();

            // The first two "SUD" entries by id become referees A and B, and any further ones are
            // not shown. For example, SUD rows with ids 5, 3 and 9 give A = id 3 and B = id 5.
            // With only one, B shows the dash.
            var suds = sudijski.Where(x => x.FunkcijaId == "SUD").ToList();
            var sudA = TrimOrDash(suds.Count > 0 ? suds[0].PrezimeIme : null);
            var sudB = TrimOrDash(suds.Count > 1 ? suds[1].PrezimeIme : null);

            PodaciUtakmiceSudijeText = $"Sudije: A {sudA}, B {sudB}";
            PodaciUtakmiceDelegatText = $"Delegat: {TrimOrDash(sudijski.FirstOrDefault(x => x.FunkcijaId == "DES")?.PrezimeIme)}";
            PodaciUtakmiceKontrolorText = $"Kontrolor: {TrimOrDash(sudijski.FirstOrDefault(x => x.FunkcijaId == "KON")?.PrezimeIme)}";
        }

        /// <summary>
        /// Null, empty or whitespace-only input gives the dash, and anything else is trimmed, so "
        /// Beograd " becomes "Beograd".
        /// </summary>
        internal static string TrimOrDash(string? s) => string.IsNullOrWhiteSpace(s) ? PrazanPodatak : s.Trim();
        private UtakmicaViewModel _utakmica = new UtakmicaViewModel();
        public UtakmicaViewModel Utakmica
        {
            get => _utakmica;
            set => SetProperty(ref _utakmica, value);
        }
        private readonly HashSet<Guid> _shown3GreskeForDogadjaj = new();

        public ObservableCollection<IgracViewModel> Domaci { get; set; } = new();

        public ObservableCollection<IgracViewModel> Gosti { get; set; } = new();

        public ObservableCollection<DogadjajViewModel> Dogadjaji { get; } = new();

        public ObservableCollection<SluzbenoLiceViewModel> DomaciSluzbenaLica { get; set; } = new();
        public ObservableCollection<SluzbenoLiceViewModel> GostiSluzbenaLica { get; set; } = new();
        public ObservableCollection<SluzbenoLiceViewModel> UtakmicaSluzbenaLica { get; set; } = new();

        private string _syncLastUpdateText = "";
        public string SyncLastUpdateText
        {
            get => _syncLastUpdateText;
            set => SetProperty(ref _syncLastUpdateText, value);
        }

        /// <summary>
        /// A computed property with no backing field. The Utakmica handler in the constructor
        /// raises its change notification whenever Id or IsFinished changes.
        /// </summary>
        public bool MozeOsvezavanje
        {
            get
            {
                return Utakmica.Id > 0 && !Utakmica.IsFinished;
            }
        }

        private int _trenutniPeriod = 1;
        public int TrenutniPeriod { get => _trenutniPeriod; set => SetProperty(ref _trenutniPeriod, value); }

        private int _trenutnoVremeSekundi = 0;
        public int TrenutnoVremeSekundi { get => _trenutnoVremeSekundi; set => SetProperty(ref _trenutnoVremeSekundi, value); }

        private SluzbenoLiceViewModel? _selectedDomaciSluzbenoLice;
        public SluzbenoLiceViewModel? SelectedDomaciSluzbenoLice
        {
            get => _selectedDomaciSluzbenoLice;
            set => SetProperty(ref _selectedDomaciSluzbenoLice, value);
        }

        private SluzbenoLiceViewModel? _selectedGostiSluzbenoLice;
        public SluzbenoLiceViewModel? SelectedGostiSluzbenoLice
        {
            get => _selectedGostiSluzbenoLice;
            set => SetProperty(ref _selectedGostiSluzbenoLice, value);
        }

        public ListCollectionView DogadjajiView { get; }

        public ICommand ObrisiDogadjajCommand { get; }
        public ICommand SwapDogadjajCommand { get; }

        private readonly DogadjajRepository _repo = new();

        public event Func<Task>? RequestReloadDogadjaji;

        /// <summary>
        /// Wires the change handlers before anything is loaded, so every event added later is
        /// tracked and the header stays in step with the officials and the match.
        /// </summary>
        public MainWindowViewModel()
        {
            Dogadjaji.CollectionChanged += Dogadjaji_CollectionChanged;

            UtakmicaSluzbenaLica.CollectionChanged += (_, __) => OsveziPodatkeUtakmice();
            // This handler is attached to the Utakmica instance that exists at construction time.
            Utakmica.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(UtakmicaViewModel.Id)
                    or nameof(UtakmicaViewModel.Datum)
                    or nameof(UtakmicaViewModel.Mesto))
                {
                    OsveziPodatkeUtakmice();
                }
                // MozeOsvezavanje is true only for a saved match (Id > 0) that is not finished, so
                // the binding must be told when either input changes.
                if (e.PropertyName is nameof(UtakmicaViewModel.Id) or nameof(UtakmicaViewModel.IsFinished))
                    OnPropertyChanged(nameof(MozeOsvezavanje));
            };

            // No CanExecute predicate is given, so the finished-match and null checks happen
            // inside ObrisiDogadjaj itself.
            ObrisiDogadjajCommand = new SimpleCommand<DogadjajViewModel>(ObrisiDogadjaj, null);
            // The predicate admits only active player events (ActorType 1) of team 1 or 2.
            // Dogadjaj_PropertyChanged re-raises CanExecuteChanged when IsCanceled, ActorType or
            // Team change.
            SwapDogadjajCommand = new AsyncCommand<DogadjajViewModel>(
                SwapDogadjajAsync,
                d => d is not null
                     && !d.IsCanceled
                     && d.ActorType == 1
                     && (d.Team == 1 || d.Team == 2));

            // The default view is sorted by DogadjajiComparer. Refresh re-applies the sort after
            // the collection changes, unless SuppressDogadjajiViewRefresh is set.
            DogadjajiView = (ListCollectionView)CollectionViewSource.GetDefaultView(Dogadjaji);
            DogadjajiView.CustomSort = new ViewModels.Game.DogadjajiComparer();
            DogadjajiView.Refresh();
        }

        /// <summary>
        /// async void because it is invoked directly by SimpleCommand. The lock message appears
        /// before the null check, so a finished match always shows it.
        /// </summary>
        private async void ObrisiDogadjaj(DogadjajViewModel d)
        {
            if (Utakmica.IsFinished)
            {
                MessageDialog.Show("Utakmica je završena i zaključana.\n\nDalje izmene nisu dozvoljene.", "STATUS UTAKMICE", MessageBoxButton.OK);
                return;
            }

            if (d is null) return;

            var result = MessageBox.Show("Da li ste sigurni da želite da obrišite događaj ?", "Brisanje", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            // This flips the flag rather than setting it, so the same command cancels an active
            // event and restores a cancelled one. The database row receives the new value with
            // IsSynced false, so the sync sends it again.
            d.IsCanceled = !d.IsCanceled;
            bool sacuvano = false;

            try
            {
                await _repo.UpdateDogadjajAsync(new Dogadjaj
                {
                    Id = d.Id,
                    IsCanceled = d.IsCanceled,
                    UpdatedAt = DateTime.UtcNow,
                    IsSynced = false
                });
                sacuvano = true;

                // The order matters: persist first, then start sync, then reload the list, then
                // rebuild cards from the reloaded Dogadjaji.
                ForceSyncNow();

                if (RequestReloadDogadjaji != null)
                    await RequestReloadDogadjaji();

                // Only yellow ("ZK") and red ("CK") card events change the card flags of
                // officials, so other event types skip the rebuild.
                if (d.TipDogadjajaId == "ZK" || d.TipDogadjajaId == "CK")
                {
                    RekonstruisiKartoneSluzbenihLicaIzDogadjaja();
                }
            }
            catch (Exception ex)
            {
                // A failed update takes the flip back, so the view model keeps the stored value.
                if (!sacuvano) d.IsCanceled = !d.IsCanceled;
                MessageBox.Show(ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Runs even when something throws, so the player tallies follow the view model.
            RefreshStatistika();
        }

        /// <summary>
        /// Recomputes the card flags of every team official from scratch out of the non-cancelled
        /// official events (ActorType 2). This works because each event's ActorId is matched
        /// against UtakmicaSluzbenoLiceId, and it stays correct after any cancel or restore.
        /// </summary>
        public void RekonstruisiKartoneSluzbenihLicaIzDogadjaja()
        {
            var karticki = Dogadjaji?
                .Where(x => !x.IsCanceled && x.ActorType == 2 &&
                            (x.TipDogadjajaId == "ZK" || x.TipDogadjajaId == "CK"))
                .ToList()
                ?? new List<DogadjajViewModel>();

            foreach (var o in DomaciSluzbenaLica ?? new ObservableCollection<SluzbenoLiceViewModel>())
            {
                o.ZutiKarton = false;
                o.CrveniKarton = false;

                // An official whose FunkcijaId is "PTR" only ever gets the red-card flag, and any
                // yellow-card event for them is ignored. All other officials get both flags.
                if (o.FunkcijaId == "PTR")
                {
                    o.CrveniKarton = karticki.Any(x => x.ActorId == o.UtakmicaSluzbenoLiceId && x.TipDogadjajaId == "CK");
                }
                else
                {
                    o.ZutiKarton = karticki.Any(x => x.ActorId == o.UtakmicaSluzbenoLiceId && x.TipDogadjajaId == "ZK");
                    o.CrveniKarton = karticki.Any(x => x.ActorId == o.UtakmicaSluzbenoLiceId && x.TipDogadjajaId == "CK");
                }
            }

            // Applies the same rules as the home loop to the away officials.
            foreach (var o in GostiSluzbenaLica ?? new ObservableCollection<SluzbenoLiceViewModel>())
            {
                o.ZutiKarton = false;
                o.CrveniKarton = false;

                if (o.FunkcijaId == "PTR")
                {
                    o.CrveniKarton = karticki.Any(x => x.ActorId == o.UtakmicaSluzbenoLiceId && x.TipDogadjajaId == "CK");
                }
                else
                {
                    o.ZutiKarton = karticki.Any(x => x.ActorId == o.UtakmicaSluzbenoLiceId && x.TipDogadjajaId == "ZK");
                    o.CrveniKarton = karticki.Any(x => x.ActorId == o.UtakmicaSluzbenoLiceId && x.TipDogadjajaId == "CK");
                }
            }
        }

        /// <summary>
        /// The confirmation promises to move the event to the opposing player who wears the same
        /// number. The work is done against a fresh database context, and every precondition is
        /// re-checked on the stored row because the view model may be out of date.
        /// </summary>
        private async Task SwapDogadjajAsync(DogadjajViewModel vm)
        {
            if (Utakmica.IsFinished)
            {
                MessageDialog.Show("Utakmica je završena i zaključana.\n\nDalje izmene nisu dozvoljene.", "STATUS UTAKMICE", MessageBoxButton.OK);
                return;
            }

            if (vm is null) return;

            var confirm = MessageBox.Show(
                $"Zamena tima za sledeći događaj?\n\n" +
                $"{vm.IgracIme}  #{vm.IgracBrojTekst}\n" +
                $"{vm.TipDogadjaja}\n\n" +
                $"Događaj će biti poništen i upisan igraču suprotne ekipe sa brojem #{vm.IgracBrojTekst}.",
                "Potvrda zamene (Swap)",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                using var db = new LocalDbContext();

                var dog = await db.Dogadjaji.FirstOrDefaultAsync(x => x.Id == vm.Id);
                if (dog is null)
                {
                    MessageBox.Show("Događaj nije pronađen u bazi.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Each failed check shows a message and returns before anything is changed.
                if (dog.IsCanceled)
                {
                    MessageBox.Show("Događaj je već poništen.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (dog.ActorType != 1 || dog.ActorId == null)
                {
                    MessageBox.Show("Swap je moguć samo za događaje igrača.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (dog.Team != 1 && dog.Team != 2)
                {
                    MessageBox.Show("Swap je moguć samo za domaće ili goste.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Team 1 maps to 2 and team 2 maps to 1. Values other than these were rejected
                // just above.
                int oppositeTeam = dog.Team == 1 ? 2 : 1;

                var igrac = await db.UtakmicaIgraci.FirstOrDefaultAsync(x => x.Id == dog.ActorId.Value);
                if (igrac is null)
                {
                    MessageBox.Show("Igrač iz događaja nije pronađen u bazi.", "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var ut = await db.Utakmice.FirstOrDefaultAsync(x => x.Id == dog.UtakmicaId);
                if (ut is null)
                {
                    MessageBox.Show("Utakmica nije pronađena.", "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // For a team 1 (home) event the target is the club in ut.GostKlubId, and otherwise
                // the club in ut.DomacinKlubId. A value of zero or less means no club is set.
                int oppositeUtakmicaKlubId = dog.Team == 1 ? ut.GostKlubId : ut.DomacinKlubId;
                if (oppositeUtakmicaKlubId <= 0)
                {
                    MessageBox.Show("Nije pronađen suprotni klub za ovu utakmicu.", "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The player is found only by shirt number within the opposing club. If several
                // share the number, the first row returned is used.
                var opposite = await db.UtakmicaIgraci.FirstOrDefaultAsync(x =>
                    x.UtakmicaKlubId == oppositeUtakmicaKlubId &&
                    x.Broj == igrac.Broj);

                if (opposite is null)
                {
                    MessageBox.Show(
                        $"U suprotnoj ekipi ne postoji igrač sa brojem {igrac.Broj}. Swap nije urađen.",
                        "Info",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // The original event is cancelled, not deleted. Both it and the new event are
                // marked unsynced so the sync sends both.
                dog.IsCanceled = true;
                dog.UpdatedAt = DateTime.UtcNow;
                dog.IsSynced = false;

                // The new event copies type, period and time, gets a new Guid, and is attributed
                // to the opposite team's player.
                var noviDogadjaj = new Dogadjaj
                {
                    Id = Guid.NewGuid(),
                    UtakmicaId = dog.UtakmicaId,
                    Team = oppositeTeam,
                    ActorType = 1,
                    ActorId = opposite.Id,
                    TipDogadjajaId = dog.TipDogadjajaId,
                    Period = dog.Period,
                    Vreme = dog.Vreme,
                    IsSynced = false,
                    IsCanceled = false,
                    CreatedAt = DateTime.UtcNow
                };

                db.Dogadjaji.Add(noviDogadjaj);

                // One SaveChangesAsync stores both the cancellation and the new event, so EF Core
                // commits them together.
                await db.SaveChangesAsync();
                // The view model follows only once both rows are stored.
                vm.IsCanceled = true;

                // Unlike ForceSyncNow, this call does nothing when sync has not been initialized,
                // and it reports no error.
                _sync?.Start();

                if (RequestReloadDogadjaji != null)
                    await RequestReloadDogadjaji();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds every player's tally from the non-cancelled events. Counters are zeroed first,
        /// so the method can be called repeatedly without adding the same events twice.
        /// </summary>
        public void RefreshStatistika()
        {
            try
            {
                var aktivni = Dogadjaji
                    .Where(d => !d.IsCanceled)
                    .ToList();

                var igraci = Domaci.Concat(Gosti).ToList();
                foreach (var i in igraci)
                {
                    i.Golovi = 0;
                    i.Iskljucenja = 0;
                    i.PrekrsajPenal = 0;
                    i.IskljucenjeSPZ = false;
                    i.IskljucenjeBPZ = false;
                }

                // Grouping before ToDictionary avoids the duplicate-key exception. When two
                // players share a UtakmicaIgracId, the one later in Domaci-then-Gosti order
                // receives all of that id's events.
                var igracDict = igraci
                    .GroupBy(i => i.UtakmicaIgracId)
                    .ToDictionary(g => g.Key, g => g.Last());

                // Only these types are counted. "G", "PP" and "I" are counters, while "ISPZ" and
                // "IBPZ" are yes/no flags, so repeated events of those two types still give true.
                var validniTipovi = new HashSet<string> { "G", "PP", "I", "ISPZ", "IBPZ" };

                foreach (var d in aktivni.Where(x => validniTipovi.Contains(x.TipDogadjajaId)))
                {
                    if (d.UtakmicaIgracId.HasValue && igracDict.TryGetValue(d.UtakmicaIgracId.Value, out var i))
                    {
                        switch (d.TipDogadjajaId)
                        {
                            case "G": i.Golovi++; break;
                            case "PP": i.PrekrsajPenal++; break;
                            case "I": i.Iskljucenja++; break;
                            case "ISPZ": i.IskljucenjeSPZ = true; break;
                            case "IBPZ": i.IskljucenjeBPZ = true; break;
                        }
                    }
                }

                // The team score is the sum of player goals, so goals whose player is not in the
                // roster dictionary do not count toward it.
                Utakmica.GoloviDomaci = Domaci.Sum(i => i.Golovi);
                Utakmica.GoloviGosti = Gosti.Sum(i => i.Golovi);

                // NotifyKazneChanged is called after all counts are final, so bound penalty
                // displays refresh once per player.
                foreach (var i in igraci)
                {
                    i.NotifyKazneChanged();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Given true, home events get IsBela = true and away events false. Given false, the
        /// colours are swapped.
        /// </summary>
        public void PostaviBojeKapica(bool domaciBela)
        {
            foreach (var d in Dogadjaji)
            {
                d.IsBela = d.IsDomaci ? domaciBela : !domaciBela;
            }
        }

        internal static string FormatirajVreme(int sekundi)
        {
            if (sekundi < 0) sekundi = 0;
            int min = sekundi / 60;
            int sec = sekundi % 60;
            return $"{min:00}:{sec:00}";
        }

        private void RekalkulisiRezultate() => RekalkulisiRezultate(Dogadjaji);

        /// <summary>
        /// Writes the score after each goal into that goal's TrenutniRezultat. Team 1 is the left
        /// number and team 2 the right. The printed scoresheet reads the same scores.
        /// </summary>
        internal static void RekalkulisiRezultate(IEnumerable<DogadjajViewModel> dogadjaji)
        {
            int a = 0, b = 0;

            // Events are ordered by period ascending, then by VremeSekundi descending, and
            // CreatedAt breaks ties. This order alone decides the score shown on each goal.
            var all = dogadjaji
                .OrderBy(d => d.Period)
                .ThenByDescending(d => d.VremeSekundi)
                .ThenBy(d => d.CreatedAt)
                .ToList();

            foreach (var d in all)
            {
                // Cleared for every event, so an event that was cancelled or changed from a goal
                // loses its old score. For example, a team 1 goal, a cancelled team 2 goal and a
                // team 2 goal get "1:0", null and "1:1".
                d.TrenutniRezultat = null;

                if (d.IsCanceled) continue;

                if (d.TipDogadjajaId == "G")
                {
                    if (d.Team == 1) a++;
                    else if (d.Team == 2) b++;

                    d.TrenutniRezultat = $"{a}:{b}";
                }
            }
        }

        /// <summary>
        /// While set, collection changes still attach and detach handlers but skip the view refresh
        /// and score recalculation. The caller must then refresh and recalculate itself.
        /// </summary>
        internal bool SuppressDogadjajiViewRefresh { get; set; } = false;

        /// <summary>
        /// The handlers are wired before the suppression check, so events added during a suppressed
        /// bulk load still react to their own property changes later.
        /// </summary>
        private void Dogadjaji_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (DogadjajViewModel d in e.NewItems) d.PropertyChanged += Dogadjaj_PropertyChanged;

            if (e.OldItems != null)
                foreach (DogadjajViewModel d in e.OldItems) d.PropertyChanged -= Dogadjaj_PropertyChanged;

            if (SuppressDogadjajiViewRefresh) return;

            DogadjajiView.Refresh();
            RekalkulisiRezultate();
        }

        private void Dogadjaj_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // These are the properties read by the Swap CanExecute predicate.
            if (e.PropertyName == nameof(DogadjajViewModel.IsCanceled)
                || e.PropertyName == nameof(DogadjajViewModel.ActorType)
                || e.PropertyName == nameof(DogadjajViewModel.Team))
            {
                (SwapDogadjajCommand as AsyncCommand<DogadjajViewModel>)?.RaiseCanExecuteChanged();
            }

            // These are the properties that can change the order, the cancellation or the goal
            // status of an event, and so the running score.
            if (e.PropertyName == nameof(DogadjajViewModel.IsCanceled)
                || e.PropertyName == nameof(DogadjajViewModel.Period)
                || e.PropertyName == nameof(DogadjajViewModel.VremeSekundi)
                || e.PropertyName == nameof(DogadjajViewModel.TipDogadjajaId)
                || e.PropertyName == nameof(DogadjajViewModel.IsDomaci))
            {
                RekalkulisiRezultate();
            }
        }

        public SyncState SyncState
        {
            get => _syncState;
            set => SetProperty(ref _syncState, value);
        }

        private SyncState _syncState;

        private SyncService? _sync;
        private DateTime? _lastSuccessLocal;

        /// <summary>
        /// The previous service is unsubscribed and stopped before being replaced, so its status
        /// events no longer reach this view model. InitSync itself never calls Start, so syncing
        /// begins with a later call such as ForceSyncNow.
        /// </summary>
        public void InitSync(int utakmicaId, ApiClientService api)
        {
            if (_sync != null)
            {
                _sync.SyncStatusChanged -= OnSyncStatusChanged;
                _sync.Stop();
                _sync = null;
            }

            _sync = new SyncService(
                dbFactory: () => new LocalDbContext(),
                api: api,
                utakmicaId: utakmicaId
            );

            _sync.SyncStatusChanged += OnSyncStatusChanged;
        }


        public void ZaustaviSync()
        {
            _sync?.Stop();
        }

        /// <summary>
        /// Called after each local write. Without an initialized service, it shows an Error status
        /// with zero pending events instead of throwing.
        /// </summary>
        public void ForceSyncNow()
        {
            if (_sync == null)
            {
                ApplySyncStatus(new SyncProgress(SyncState.Error, 0, "Nije inicijalizovan"));
                return;
            }

            _sync.Start();
        }

        /// <summary>
        /// Behaves like ForceSyncNow but calls Restart on the service instead of Start.
        /// </summary>
        public void ForceSyncEnsureRetry()
        {
            if (_sync == null)
            {
                ApplySyncStatus(new SyncProgress(SyncState.Error, 0, "Nije inicijalizovan"));
                return;
            }

            _sync.Restart();
        }

        private void OnSyncStatusChanged(SyncProgress s)
        {
            ApplySyncStatus(s);
        }

        private void ApplySyncStatus(SyncProgress s)
        {
            // BeginInvoke queues the update onto the UI dispatcher, so the bound properties change
            // on the UI thread whichever thread raised the status.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                SyncState = s.State;

                SyncLastStatusText = s.State switch
                {
                    SyncState.UpToDate => "Last status: OK",
                    SyncState.Syncing => $"Last status: {s.Message}",
                    SyncState.Offline => "Last status: OFFLINE",
                    SyncState.Error => $"Last status: ({s.Message})",
                    _ => "Last status: ..."
                };

                // _lastSuccessLocal keeps the local time of the most recent UpToDate status. Other
                // states keep showing it, and "—" appears until the first success.
                if (s.State == SyncState.UpToDate)
                {
                    _lastSuccessLocal = DateTime.Now;
                    SyncLastSuccessText = $"Last success: {_lastSuccessLocal:HH:mm:ss}";
                }
                else
                {
                    SyncLastSuccessText = _lastSuccessLocal is null
                        ? "Last success: —"
                        : $"Last success: {_lastSuccessLocal:HH:mm:ss}";
                }

                SyncPendingText = $"Pending events: {s.PendingCount}";
            });
        }

        public int GetUkupnoGreskiZaIgraca(int utakmicaIgracId)
        {
            return Dogadjaji
                .Where(x => x.UtakmicaIgracId == utakmicaIgracId)
                .Where(x => !x.IsCanceled)
                .Where(d => d.TipDogadjajaId == "PP" || (d.TipDogadjajaId?.StartsWith("I") ?? false))
                .Count();
        }
    }
}
