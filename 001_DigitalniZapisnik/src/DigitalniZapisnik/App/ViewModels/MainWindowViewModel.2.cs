using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Common;
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Model;
using DigitalniZapisnik.App.Services;
using DigitalniZapisnik.App.ViewModels.Game;
using Microsoft.EntityFrameworkCore;

namespace DigitalniZapisnik.App.ViewModels
{
    public class MainWindowViewModel : BaseViewModel
    {

        private readonly HashSet<Guid> _shown3GreskeForDogadjaj = new();

        public event Func<Task>? RequestReloadDogadjaji;


        public void RekalkulisiRezultateZaListu() => RekalkulisiRezultate();



        public string SyncLastSuccessText
        {
            get => _syncLastSuccessText;
            set => SetProperty(ref _syncLastSuccessText, value);
        }

        public string SyncLastStatusText
        {
            get => _syncLastStatusText;
            set => SetProperty(ref _syncLastStatusText, value);
        }

        public string SyncPendingText
        {
            get => _syncPendingText;
            set => SetProperty(ref _syncPendingText, value);
        }
        public ObservableCollection<DogadjajViewModel> Dogadjaji { get; } = new();

        public ObservableCollection<IgracViewModel> Domaci { get; set; } = new();
        public ObservableCollection<IgracViewModel> Gosti { get; set; } = new();

        private string _syncLastSuccessText = "";
        private string _syncLastStatusText = "SYNC: ...";
        private string _syncPendingText = "";

        public ListCollectionView DogadjajiView { get; }

        private UtakmicaViewModel _utakmica = new();
        public UtakmicaViewModel Utakmica
        {
            get => _utakmica;
            set => SetProperty(ref _utakmica, value);
        }

        private string _syncLastUpdateText = "";
        public string SyncLastUpdateText
        {
            get => _syncLastUpdateText;
            set => SetProperty(ref _syncLastUpdateText, value);
        }

        private int _trenutniPeriod = 1;
        public int TrenutniPeriod
        {
            get => _trenutniPeriod;
            set => SetProperty(ref _trenutniPeriod, value);
        }

        private int _trenutnoVremeSekundi;
        public int TrenutnoVremeSekundi
        {
            get => _trenutnoVremeSekundi;
            set => SetProperty(ref _trenutnoVremeSekundi, value);
        }

        public ObservableCollection<SluzbenoLiceViewModel> DomaciSluzbenaLica { get; set; } = new();
        public ObservableCollection<SluzbenoLiceViewModel> GostiSluzbenaLica { get; set; } = new();

        public ObservableCollection<SluzbenoLiceViewModel> UtakmicaSluzbenaLica { get; set; } = new();

        private SluzbenoLiceViewModel _selectedDomaciSluzbenoLice;
        public SluzbenoLiceViewModel SelectedDomaciSluzbenoLice
        {
            get => _selectedDomaciSluzbenoLice;
            set => SetProperty(ref _selectedDomaciSluzbenoLice, value);
        }

        private SluzbenoLiceViewModel _selectedGostiSluzbenoLice;
        public SluzbenoLiceViewModel SelectedGostiSluzbenoLice
        {
            get => _selectedGostiSluzbenoLice;
            set => SetProperty(ref _selectedGostiSluzbenoLice, value);
        }

        

        private readonly DogadjajRepository _repo = new();

        

        public ICommand ObrisiDogadjajCommand { get; }
        public ICommand SwapDogadjajCommand { get; }

        public MainWindowViewModel()
        {

            Dogadjaji.CollectionChanged += Dogadjaji_CollectionChanged;

            ObrisiDogadjajCommand = new RelayCommand<DogadjajViewModel>(ObrisiDogadjaj, null);
            SwapDogadjajCommand = new AsyncRelayCommand<DogadjajViewModel>(
            SwapDogadjajAsync,
            d => d != null
                 && !d.IsCanceled
                 && d.ActorType == 1
                 && (d.Team == 1 || d.Team == 2)
     );


            DogadjajiView = (ListCollectionView)CollectionViewSource.GetDefaultView(Dogadjaji);
            DogadjajiView.CustomSort = new DogadjajiComparer();
            DogadjajiView.Refresh();
        }

        private async void ObrisiDogadjaj(DogadjajViewModel? d)
        {
            if (Utakmica.IsFinished)
            {
                Dialogs.Show(
                    "Utakmica je završena i zaključana.\n\nDalje izmene nisu dozvoljene.",
                    "STATUS UTAKMICE",
                    MessageBoxButton.OK);
                return;
            }
            if (d == null) return;

            if (MessageBox.Show(
                "Da li ste sigurni da želite da obrišite događaj ?",
                "Brisanje",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            d.IsCanceled = !d.IsCanceled;
            try
            {
                await _repo.UpdateDogadjajAsync(new Model.Dogadjaj
                {
                    Id = d.Id,
                    IsCanceled = d.IsCanceled,
                    UpdatedAt = DateTime.UtcNow,
                    IsSynced = false
                });

                ForceSyncNow();


                if (RequestReloadDogadjaji != null)
                    await RequestReloadDogadjaji();

                if (d.TipDogadjajaId == "ZK" || d.TipDogadjajaId == "CK")
                {
                    RekonstruisiKartoneSluzbenihLicaIzDogadjaja();
                }
            }
            catch (Exception)
            {
            }
            RefreshStatistika();

        }





        public void RekonstruisiKartoneSluzbenihLicaIzDogadjaja()
        {
            var validneKartonDogadjaji =
                Dogadjaji
                ?.Where(x => !x.IsCanceled
                          && x.ActorType == 2
                          && (x.TipDogadjajaId == "ZK" || x.TipDogadjajaId == "CK"))
                ?.ToList()
                ?? new List<DogadjajViewModel>();

            // DOMAĆI
            foreach (var p in DomaciSluzbenaLica ?? new ObservableCollection<SluzbenoLiceViewModel>())
            {
                p.ZutiKarton = false;
                p.CrveniKarton = false;

                if (p.FunkcijaId == "PTR")
                {
                    p.CrveniKarton = validneKartonDogadjaji.Any(x =>
                        x.ActorId == p.UtakmicaSluzbenoLiceId &&
                        x.TipDogadjajaId == "CK");
                }
                else
                {
                    p.ZutiKarton = validneKartonDogadjaji.Any(x =>
                        x.ActorId == p.UtakmicaSluzbenoLiceId &&
                        x.TipDogadjajaId == "ZK");

                    p.CrveniKarton = validneKartonDogadjaji.Any(x =>
                        x.ActorId == p.UtakmicaSluzbenoLiceId &&
                        x.TipDogadjajaId == "CK");
                }
            }

            // GOSTI
            foreach (var p in GostiSluzbenaLica ?? new ObservableCollection<SluzbenoLiceViewModel>())
            {
                p.ZutiKarton = false;
                p.CrveniKarton = false;

                if (p.FunkcijaId == "PTR")
                {
                    p.CrveniKarton = validneKartonDogadjaji.Any(x =>
                        x.ActorId == p.UtakmicaSluzbenoLiceId &&
                        x.TipDogadjajaId == "CK");
                }
                else
                {
                    p.ZutiKarton = validneKartonDogadjaji.Any(x =>
                        x.ActorId == p.UtakmicaSluzbenoLiceId &&
                        x.TipDogadjajaId == "ZK");

                    p.CrveniKarton = validneKartonDogadjaji.Any(x =>
                        x.ActorId == p.UtakmicaSluzbenoLiceId &&
                        x.TipDogadjajaId == "CK");
                }
            }
        }

        private async Task SwapDogadjajAsync(DogadjajViewModel? vm)
        {
            if (Utakmica.IsFinished)
            {
                Dialogs.Show(
                    "Utakmica je završena i zaključana.\n\nDalje izmene nisu dozvoljene.",
                    "STATUS UTAKMICE",
                    MessageBoxButton.OK);
                return;
            }

            if (vm == null) return;

            if (MessageBox.Show(
                $"Zamena tima za sledeći događaj?\n\n" +
                $"{vm.IgracIme}  #{vm.IgracBrojTekst}\n" +
                $"{vm.TipDogadjaja}\n\n" +
                $"Događaj će biti poništen i upisan igraču suprotne ekipe sa brojem #{vm.IgracBrojTekst}.",
                "Potvrda zamene (Swap)",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                using var db = new LocalDbContext();

                var dog = await db.Dogadjaji.FirstOrDefaultAsync(x => x.Id == vm.Id);
                if (dog == null)
                {
                    MessageBox.Show("Događaj nije pronađen u bazi.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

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

                var oppositeTeam = dog.Team == 1 ? 2 : 1;

                var igrac = await db.UtakmicaIgraci.FirstOrDefaultAsync(x => x.Id == dog.ActorId.Value);
                if (igrac == null)
                {
                    MessageBox.Show("Igrač iz događaja nije pronađen u bazi.", "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var utakmica = await db.Utakmice.FirstOrDefaultAsync(x => x.Id == dog.UtakmicaId);
                if (utakmica == null)
                {
                    MessageBox.Show("Utakmica nije pronađena.", "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var oppositeUtakmicaKlubId =
                    dog.Team == 1 ? utakmica.GostKlubId : utakmica.DomacinKlubId;

                if (oppositeUtakmicaKlubId <= 0)
                {
                    MessageBox.Show("Nije pronađen suprotni klub za ovu utakmicu.", "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var protivniklub = await db.UtakmicaIgraci
                    .FirstOrDefaultAsync(x =>
                        x.UtakmicaKlubId == oppositeUtakmicaKlubId &&
                        x.Broj == igrac.Broj);

                if (protivniklub == null)
                {
                    MessageBox.Show(
                        $"U suprotnoj ekipi ne postoji igrač sa brojem {igrac.Broj}. Swap nije urađen.",
                        "Info",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                dog.IsCanceled = true;
                dog.UpdatedAt = DateTime.UtcNow;
                vm.IsCanceled = true;

                dog.IsSynced = false;
                var novi = new Model.Dogadjaj
                {
                    Id = Guid.NewGuid(),
                    UtakmicaId = dog.UtakmicaId,
                    Team = oppositeTeam,
                    ActorType = 1,
                    ActorId = protivniklub.Id,
                    TipDogadjajaId = dog.TipDogadjajaId,
                    Period = dog.Period,
                    Vreme = dog.Vreme,
                    IsSynced = false,
                    IsCanceled = false,
                    CreatedAt = DateTime.UtcNow
                };

                db.Dogadjaji.Add(novi);
                await db.SaveChangesAsync();

                _sync?.RequestSync();

                if (RequestReloadDogadjaji != null)
                    await RequestReloadDogadjaji();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        public void RefreshStatistika()
        {
            try
            {

                var aktivniDogadjaji = Dogadjaji.Where(d => !d.IsCanceled).ToList();

                var sviIgraci = Domaci.Concat(Gosti).ToList();
                foreach (var i in sviIgraci)
                {
                    i.Golovi = 0;
                    i.Iskljucenja = 0;
                    i.PrekrsajPenal = 0;

                    i.IskljucenjeSPZ = false;
                    i.IskljucenjeBPZ = false;
                }

                var dictIgraci = sviIgraci
                    .GroupBy(i => i.UtakmicaIgracId)
                    .ToDictionary(g => g.Key, g => g.Last());

                var validniTipovi = new HashSet<string> { "G", "PP", "I", "ISPZ", "IBPZ" };

                var relevantniDogadjaji = aktivniDogadjaji
                    .Where(x => validniTipovi.Contains(x.TipDogadjajaId))
                    .ToList();

                foreach (var d in relevantniDogadjaji)
                {
                    if (!d.UtakmicaIgracId.HasValue)
                        continue;

                    if (!dictIgraci.TryGetValue(d.UtakmicaIgracId.Value, out var igrac))
                        continue;
                    switch (d.TipDogadjajaId)
                    {
                        case "G":
                            igrac.Golovi++;
                            break;

                        case "PP":
                            igrac.PrekrsajPenal++;
                            break;

                        case "I":
                            igrac.Iskljucenja++;
                            break;

                        case "ISPZ":
                            igrac.IskljucenjeSPZ = true;
                            break;

                        case "IBPZ":
                            igrac.IskljucenjeBPZ = true;
                            break;
                    }
                }

                Utakmica.GoloviDomaci = Domaci.Sum(i => i.Golovi);
                Utakmica.GoloviGosti = Gosti.Sum(i => i.Golovi);

                foreach (var igrac in sviIgraci)
                {
                    igrac.NotifyKazneChanged();
                }
            }
            catch (Exception)
            {
            }
            
        }

        public void PostaviBojeKapica(bool domaciBela)
        {
            foreach (var d in Dogadjaji)
            {
                d.IsBela = d.IsDomaci ? domaciBela : !domaciBela;
            }
        }

        private static string FormatirajVreme(int sekundi)
        {
            if (sekundi < 0) sekundi = 0;
            var m = sekundi / 60;
            var s = sekundi % 60;
            return $"{m:00}:{s:00}";
        }





        private void RekalkulisiRezultate()
        {
            var lista = Dogadjaji
                .OrderBy(d => d.Period)
                .ThenByDescending(d => d.VremeSekundi)
                .ThenBy(d => d.CreatedAt)
                .ToList();

            int a = 0, b = 0;

            foreach (var d in lista)
            {
                d.TrenutniRezultat = null;

                if (d.IsCanceled)
                    continue;

                if (d.TipDogadjajaId != "G")
                    continue;

                if (d.Team == 1)
                    a++;
                else if (d.Team == 2)
                    b++;

                d.TrenutniRezultat = $"{a}:{b}";
            }

        }

        internal bool SuppressDogadjajiViewRefresh { get; set; } = false;
        private void Dogadjaji_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (DogadjajViewModel d in e.NewItems)
                    d.PropertyChanged += Dogadjaj_PropertyChanged;

            if (e.OldItems != null)
                foreach (DogadjajViewModel d in e.OldItems)
                    d.PropertyChanged -= Dogadjaj_PropertyChanged;

            if (SuppressDogadjajiViewRefresh)
                return;

            DogadjajiView.Refresh();
            RekalkulisiRezultate();
        }

        private void Dogadjaj_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DogadjajViewModel.IsCanceled) ||
                e.PropertyName == nameof(DogadjajViewModel.ActorType) ||
                e.PropertyName == nameof(DogadjajViewModel.Team))
            {
                (SwapDogadjajCommand as AsyncRelayCommand<DogadjajViewModel>)?.RaiseCanExecuteChanged();
            }

            if (e.PropertyName == nameof(DogadjajViewModel.IsCanceled) ||
                e.PropertyName == nameof(DogadjajViewModel.Period) ||
                e.PropertyName == nameof(DogadjajViewModel.VremeSekundi) ||
                e.PropertyName == nameof(DogadjajViewModel.TipDogadjajaId) ||
                e.PropertyName == nameof(DogadjajViewModel.IsDomaci))
            {
                RekalkulisiRezultate();
            }
        }


        private SyncState _syncState;
        public SyncState SyncState
        {
            get => _syncState;
            set => SetProperty(ref _syncState, value);
        }

        private SyncService? _sync;

        public void InitSync(int utakmicaId, ApiClientService api)
        {
            if (_sync != null)
            {
                _sync.StatusChanged -= OnSyncStatusChanged;
                _sync = null;
            }

            _sync = new SyncService(
                () => new LocalDbContext(),
                api,
                utakmicaId
            );

            _sync.StatusChanged += OnSyncStatusChanged;
        }

        public void ForceSyncNow()
        {
            if (_sync == null)
            {
                ApplySyncStatus(new SyncStatus(SyncState.Error, 0, "Nije inicijalizovan"));
                return;
            }

            _sync.RequestSync();
        }

        public void ForceSyncEnsureRetry()
        {
            if (_sync == null)
            {
                ApplySyncStatus(new SyncStatus(SyncState.Error, 0, "Nije inicijalizovan"));
                return;
            }

            _sync.EnsureRetryLoop();
        }

        private void OnSyncStatusChanged(SyncStatus s)
        {
            ApplySyncStatus(s);
        }
        private void ApplySyncStatus(SyncStatus s)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                SyncState = s.State;
                SyncLastStatusText = s.State switch
                {
                    SyncState.UpToDate => "Last status: OK",
                    SyncState.Syncing => $"Last status: {s.Info}",
                    SyncState.Offline => "Last status: OFFLINE",
                    SyncState.Error => $"Last status: ({s.Info})",
                    _ => "Last status: ..."
                };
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
            }));
        }

        private DateTime? _lastSuccessLocal;


        public int GetUkupnoGreskiZaIgraca(int utakmicaIgracId)
        {
            return Dogadjaji
                .Where(x => x.UtakmicaIgracId == utakmicaIgracId && !x.IsCanceled)
                .Count(d => d.TipDogadjajaId == "PP" || (d.TipDogadjajaId?.StartsWith("I") ?? false));
        }



    }


}
