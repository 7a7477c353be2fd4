/*
 * The scoresheet screen from which every job starts. It loads the stored match into its
 * MainWindowViewModel on opening and after every change, and hands the user's actions to the
 * dialogs and services: import, player events, officials' cards, timeouts, name edits, finishing
 * the match with its PDF scoresheet, printing, export to a .dzx file, refresh from the server and
 * sync retries. A finished match takes no more changes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using App.Logging;
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Localization;
using DigitalniZapisnik.App.Model;
using DigitalniZapisnik.App.Printing;
using DigitalniZapisnik.App.Printing.Context;
using DigitalniZapisnik.App.Services;
using DigitalniZapisnik.App.ViewModels;
using DigitalniZapisnik.App.Views;
using Microsoft.EntityFrameworkCore;
using Shared.Izvoz;

namespace DigitalniZapisnik.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The view model is the window's DataContext and is filled only by UcitajAsync; the same
        /// ApiClientService instance is handed to sync, import and refresh.
        /// </summary>
        private readonly MainWindowViewModel _vm = new();
        private readonly ApiClientService _api = new();
        private readonly DogadjajRepository _repo = new();
        /// <summary>
        /// The last match read by UcitajAsync, kept so that Konteksti can build printable pages
        /// from it; it stays null until a load succeeds.
        /// </summary>
        private UcitanaUtakmica? _ucitana;
        /// <summary>
        /// The match id that InitSync was last called with; it starts at 0, so the first load of a
        /// match with an id above 0 starts sync.
        /// </summary>
        private int _syncUtakmicaId;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _vm;
            // Pismo_Changed reloads only once IsLoaded is true, so setting the box from the stored
            // script here does not load the match early.
            ChkCirilica.IsChecked = ((App)Application.Current).Loc.UseCyrillic;

            // The view model can ask for a full reload through this event, which UcitajAsync
            // handles directly.
            _vm.RequestReloadDogadjaji += UcitajAsync;
            Loaded += async (_, _) => await UcitajAsync();
            Closed += (_, _) => _vm.ZaustaviSync();
        }

        /// <summary>
        /// An id of 0 or less means that no match has been imported; IzmeneZabranjene, Stampa_Click
        /// and Izvoz_Click all test for that.
        /// </summary>
        private int UtakmicaId => _vm.Utakmica.Id;
        private bool DomaciBela => ChkDomaciBela.IsChecked == true;

        /// <summary>
        /// Putanja PDF zapisnika koju čitaju i SyncService i MatchExporter.
        /// </summary>
        private static string PdfPutanja(int utakmicaId) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DigitalniZapisnik",
            "Zapisnici",
            DzxFajl.PdfNazivZa(utakmicaId));

        /// <summary>
        /// Rebuilds the whole screen from the database: the loaded match is copied into the view
        /// model's existing collections, and then scores, statistics, officials' cards and timeouts
        /// are recomputed from the events. On failure a message is shown and the view model keeps
        /// whatever had already been copied.
        /// </summary>
        private async Task UcitajAsync()
        {
            try
            {
                var u = await UcitanaUtakmica.UcitajAsync(ImenaPrikaz.Localize);
                _ucitana = u;

                u.PrenesiU(_vm.Utakmica);
                Zameni(_vm.Domaci, u.Domaci);
                Zameni(_vm.Gosti, u.Gosti);
                Zameni(_vm.DomaciSluzbenaLica, u.DomaciSluzbenaLica);
                Zameni(_vm.GostiSluzbenaLica, u.GostiSluzbenaLica);
                Zameni(_vm.UtakmicaSluzbenaLica, u.UtakmicaSluzbenaLica);

                // The refresh is suppressed so the filtered event view is not rebuilt once for
                // each added event; a single Refresh follows, and the running results are then
                // recalculated over the refreshed list.
                _vm.SuppressDogadjajiViewRefresh = true;
                Zameni(_vm.Dogadjaji, u.Dogadjaji);
                _vm.SuppressDogadjajiViewRefresh = false;
                _vm.DogadjajiView.Refresh();
                _vm.RekalkulisiRezultateZaListu();

                // Cap colours are applied after the player lists are replaced, because the loop
                // sets IsBela on the new player objects.
                PostaviBojeKapica();

                _vm.RefreshStatistika();
                _vm.RekonstruisiKartoneSluzbenihLicaIzDogadjaja();
                // Timeout flags are set from the stored counts, so a flag set earlier by
                // Timeout_Click is replaced by what the database holds.
                _vm.Utakmica.SetTimeoutsByCount(u.TimeoutiDomaci, u.TimeoutiGosti);
                _vm.OsveziPodatkeUtakmice();

                if (UtakmicaId > 0)
                {
                    // Jedan SyncService po utakmici: novi samo kada je učitana druga utakmica.
                    if (UtakmicaId != _syncUtakmicaId)
                    {
                        _vm.InitSync(UtakmicaId, _api);
                        _syncUtakmicaId = UtakmicaId;
                    }
                    // Every successful load of a match pushes a sync attempt, including loads that
                    // follow a new event.
                    _vm.ForceSyncNow();
                }
            }
            catch (Exception ex)
            {
                MessageDialog.Show("Lokalna utakmica ne može da se učita.\n\nDetalj: " + ex.Message, "GREŠKA", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Dugmad i liste domaćina nose Tag "1", gostiju "2".
        /// </summary>
        private static bool JeDomaci(object sender) => (string)((FrameworkElement)sender).Tag == "1";

        /// <summary>
        /// Clears and refills the collection instead of replacing it, so that bindings to the view
        /// model's collections stay attached.
        /// </summary>
        private static void Zameni<T>(ICollection<T> cilj, IEnumerable<T> izvor)
        {
            cilj.Clear();
            foreach (var x in izvor)
                cilj.Add(x);
        }

        /// <summary>
        /// Both teams' players get the same IsBela value, which is taken from the home-team
        /// checkbox.
        /// </summary>
        private void PostaviBojeKapica()
        {
            _vm.PostaviBojeKapica(DomaciBela);
            foreach (var igrac in _vm.Domaci.Concat(_vm.Gosti))
                igrac.IsBela = DomaciBela;
        }

        /// <summary>
        /// True kada izmena nije moguća (nema utakmice ili je završena); korisnik dobija poruku.
        /// </summary>
        private bool IzmeneZabranjene()
        {
            // Checked before the finished flag, so with no match the user gets the "no imported
            // match" message.
            if (UtakmicaId <= 0)
            {
                MessageDialog.Show("Nema uvezene utakmice.", "STATUS UTAKMICE", MessageBoxButton.OK);
                return true;
            }

            if (_vm.Utakmica.IsFinished)
            {
                MessageDialog.Show("Utakmica je završena i zaključana.\n\nDalje izmene nisu dozvoljene.", "STATUS UTAKMICE", MessageBoxButton.OK);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each new event is stored, sync is pushed, and then the screen is reloaded from the
        /// database.
        /// </summary>
        private async Task UpisiAsync(Dogadjaj dogadjaj)
        {
            await _repo.InsertDogadjajAsync(dogadjaj);
            _vm.ForceSyncNow();
            await UcitajAsync();
        }

        private void Uvoz_Click(object sender, RoutedEventArgs e)
        {
            // A successful import reloads the screen; any other result shows a message only when
            // one was supplied.
            var dialog = new ImportGame(_api) { Owner = this };
            dialog.ImportFinished += async (_, args) =>
            {
                if (args.Result == ImportResult.Success)
                    await UcitajAsync();
                else if (!string.IsNullOrEmpty(args.Message))
                    MessageDialog.Show(args.Message, "UVOZ UTAKMICE", MessageBoxButton.OK);
            };
            dialog.ShowDialog();
        }

        private async void DogadjajIgraca_Click(object sender, RoutedEventArgs e)
        {
            // The Tag of the clicked button picks the team, and from that the list whose selection
            // is used.
            bool domaci = JeDomaci(sender);
            var lista = domaci ? LstDomaci : LstGosti;
            if (lista.SelectedItem is not IgracViewModel igrac)
            {
                MessageDialog.Show("Izaberite igrača.", "DOGAĐAJ", MessageBoxButton.OK);
                return;
            }

            if (IzmeneZabranjene()) return;

            // The current period and time become the dialog's starting values.
            var (period, vreme) = PeriodTime.GetValues();
            // The dialog gets the team's player list and the view model's fault-count lookup, so
            // it can check the player's total.
            var dialog = new AddGameEvent(
                UtakmicaId,
                domaci ? _vm.Domaci : _vm.Gosti,
                igrac.UtakmicaIgracId,
                igrac.Broj,
                igrac.PrezimeIme,
                domaci ? _vm.Utakmica.KlubDomaci : _vm.Utakmica.KlubGosti,
                period,
                vreme,
                domaci,
                _vm.GetUkupnoGreskiZaIgraca) { Owner = this };

            // Cancelling, or closing the dialog without an event, saves nothing and leaves the
            // defaults unchanged.
            if (dialog.ShowDialog() != true || dialog.NoviDogadjaj is not { } novi) return;

            // Period i vreme novog događaja postaju podrazumevani za sledeći unos.
            _vm.TrenutniPeriod = novi.Period;
            _vm.TrenutnoVremeSekundi = novi.Vreme;
            await UpisiAsync(novi);
        }

        private async void ZutiKarton_Click(object sender, RoutedEventArgs e) => await KartonAsync(sender, "ZK");

        private async void CrveniKarton_Click(object sender, RoutedEventArgs e) => await KartonAsync(sender, "CK");

        private async Task KartonAsync(object sender, string tip)
        {
            // Officials' cards are stored with ActorType 2 and the official's id, and team 1 or 2
            // comes from the button's Tag.
            int team = JeDomaci(sender) ? 1 : 2;
            var lice = team == 1 ? _vm.SelectedDomaciSluzbenoLice : _vm.SelectedGostiSluzbenoLice;
            if (lice == null)
            {
                MessageDialog.Show("Izaberite službeno lice.", "KARTON", MessageBoxButton.OK);
                return;
            }

            if (IzmeneZabranjene()) return;

            var (period, vreme) = PeriodTime.GetValues();
            await UpisiAsync(new Dogadjaj
            {
                UtakmicaId = UtakmicaId,
                Team = team,
                ActorType = 2,
                ActorId = lice.UtakmicaSluzbenoLiceId,
                TipDogadjajaId = tip,
                Period = period,
                Vreme = vreme
            });
        }

        private async void Timeout_Click(object sender, RoutedEventArgs e)
        {
            if (IzmeneZabranjene()) return;

            bool domaci = JeDomaci(sender);
            // The team is blocked only when every timeout flag is already set; for example [true,
            // false] still allows one more timeout.
            if ((domaci ? _vm.Utakmica.TimeoutDomaci : _vm.Utakmica.TimeoutGosti).All(t => t))
            {
                MessageDialog.Show("Ekipa je već iskoristila oba timeout-a.", "TIMEOUT", MessageBoxButton.OK);
                return;
            }

            var (period, vreme) = PeriodTime.GetValues();
            var timeout = new Dogadjaj
            {
                UtakmicaId = UtakmicaId,
                Team = domaci ? 1 : 2,
                ActorType = 0,
                TipDogadjajaId = LocalDbContext.TimeoutTip,
                Period = period,
                Vreme = vreme
            };

            // The flag is set on the view model at once; the reload in UpisiAsync then sets it
            // again from the stored timeout count.
            if (domaci) _vm.Utakmica.AktivirajTimeoutDomaci();
            else _vm.Utakmica.AktivirajTimeoutGosti();
            await UpisiAsync(timeout);
        }

        private async void IzmeniIme_Click(object sender, RoutedEventArgs e)
        {
            var lista = JeDomaci(sender) ? LstDomaci : LstGosti;
            if (lista.SelectedItem is not IgracViewModel igrac)
            {
                MessageDialog.Show("Izaberite igrača.", "IZMENA IGRAČA", MessageBoxButton.OK);
                return;
            }

            if (IzmeneZabranjene()) return;

            try
            {
                // The context stays open while the dialog is shown, so the same tracked row is
                // changed and saved.
                using var db = new LocalDbContext();
                var red = await db.UtakmicaIgraci.FirstAsync(i => i.Id == igrac.UtakmicaIgracId);

                // Dijalog dobija ime iz baze (latinica), ne prikazani oblik.
                var dialog = new EditIgracWindow(red.Ime, red.Prezime, red.Broj) { Owner = this };
                if (dialog.ShowDialog() != true) return;

                // Only the first and last name are written back; the number is passed to the
                // dialog but not saved.
                red.Ime = dialog.NovoIme;
                red.Prezime = dialog.NovoPrezime;
                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                MessageDialog.Show("Ime igrača nije sačuvano.\n\nDetalj: " + ex.Message, "IZMENA IGRAČA", MessageBoxButton.OK);
                return;
            }

            // Reached only after a successful save; cancelling returns earlier without a reload.
            await UcitajAsync();
        }

        private void BojeKapica_Changed(object sender, RoutedEventArgs e)
        {
            // The IsLoaded check skips change events raised while the window is still being built.
            if (IsLoaded) PostaviBojeKapica();
        }

        private async void Pismo_Changed(object sender, RoutedEventArgs e)
        {
            ((App)Application.Current).Loc.UseCyrillic = ChkCirilica.IsChecked == true;
            if (IsLoaded) await UcitajAsync();
        }

        /// <summary>
        /// Builds print pages from the last loaded match, the home cap colour and the remarks kept
        /// in PrintSessionMemory.
        /// </summary>
        private List<ZapisnikPrintContext> Konteksti() =>
            ZapisnikPrintContext.Napravi(_ucitana!, DomaciBela, PrintSessionMemory.Instance.Primedbe, ImenaPrikaz.Localize);

        private async void Zavrsi_Click(object sender, RoutedEventArgs e)
        {
            if (IzmeneZabranjene()) return;

            if (MessageDialog.Show("Da li ste sigurni da želite da završite utakmicu?\n\nPosle završetka izmene nisu dozvoljene.",
                    "ZAVRŠETAK UTAKMICE", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;

            // The id is captured first, because the reload later in this method replaces the view
            // model's match.
            int id = UtakmicaId;
            try
            {
                // PDF se piše pre upisa završetka: ako ne uspe, utakmica ostaje otvorena i završetak može da se ponovi.
                var kraj = DateTime.Now;
                // The end time is set on the loaded model only, so the PDF shows it before
                // anything is stored.
                _ucitana!.Model.KrajUtakmice = kraj;
                var pdf = PdfPutanja(id);
                Directory.CreateDirectory(Path.GetDirectoryName(pdf)!);
                await PdfExportHelper.ExportToPdfAsync(Konteksti(), pdf, Dispatcher);

                using (var db = new LocalDbContext())
                {
                    // Only the finished flag and end time are updated, directly in the database
                    // and without loading the row.
                    await db.Utakmice.Where(u => u.Id == id).ExecuteUpdateAsync(s => s
                        .SetProperty(u => u.IsFinished, true)
                        .SetProperty(u => u.KrajUtakmice, (DateTime?)kraj));
                }
                FileLogger.Write($"Utakmica {id} završena, zapisnik: {pdf}");

                await UcitajAsync();
                // Sync runs after the reload, so it starts from the match as stored.
                _vm.ForceSyncEnsureRetry();
            }
            catch (Exception ex)
            {
                MessageDialog.Show("Završetak utakmice nije uspeo.\n\nDetalj: " + ex.Message, "ZAVRŠETAK UTAKMICE", MessageBoxButton.OK);
                // The reload replaces the in-memory end time with the stored state, so the match
                // shows as still open.
                await UcitajAsync();
            }
        }

        private async void Stampa_Click(object sender, RoutedEventArgs e)
        {
            // With no match the button does nothing and shows no message.
            if (UtakmicaId <= 0) return;

            var dialog = new PrintDialog();
            // Landscape A4 is applied both before and after the dialog; cancelling prints nothing.
            if (!dialog.ShowDialogWithTicket()) return;

            // Pages are built only after the user confirms, using this window's dispatcher to
            // yield between pages.
            var dokument = await FixedDocumentBuilder.BuildFixedDocumentAsync(Konteksti(), Dispatcher);
            dialog.PrintDocument(dokument.DocumentPaginator, "Zapisnik utakmice " + UtakmicaId);
        }

        private async void Izvoz_Click(object sender, RoutedEventArgs e)
        {
            if (UtakmicaId <= 0) return;
            // MatchExporter receives this window as the owner of its own dialogs.
            await MatchExporter.ExportMatchAsync(UtakmicaId, this);
        }

        private async void Osvezi_Click(object sender, RoutedEventArgs e)
        {
            int id = UtakmicaId;
            // The screen is reloaded only when the user confirms and the refresh reports success.
            if (!await MatchUpdater.ConfirmRefreshAsync(id)) return;
            if (await MatchUpdater.RefreshMatchAsync(_api, id))
                await UcitajAsync();
        }

        /// <summary>
        /// Asks the view model to sync now and to keep retrying.
        /// </summary>
        private void Sync_Click(object sender, RoutedEventArgs e) => _vm.ForceSyncEnsureRetry();
    }
}
