/*
 * Imports a match by its six-character code in two stages. The button handler checks the local
 * database first. It refuses while a match is in progress or while unsent data exists, and when a
 * finished match was never exported it offers to export that match to a file before continuing.
 * After a final confirmation the handler closes the window and starts ImportAsync without awaiting
 * it. ImportAsync fetches the match from the server and rejects missing, locked, incomplete or
 * already used matches; otherwise it wipes the local database and writes the match together with a
 * signed canonical snapshot. Outcomes are reported through ImportFinished, raised on the UI
 * dispatcher, because the window is already closed when the background import ends.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using App.Logging;
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Model;
using DigitalniZapisnik.App.Services;
using Microsoft.EntityFrameworkCore;
using Shared.Canonical;
using Shared.Contracts;

namespace DigitalniZapisnik.App.Views
{
    public partial class ImportGame : Window
    {
        private readonly ApiClientService _api;
        /// <summary>
        /// Set while an awaited local check or export is running, so a second click or Enter during
        /// that wait returns at once.
        /// </summary>
        private bool _provera = false;

        public ImportGame(ApiClientService api)
        {
            InitializeComponent();
            _api = api;
        }

        /// <summary>
        /// Subscribers receive outcomes even after the window has closed: Started is raised before
        /// the background work, and a final result follows it.
        /// </summary>
        public event EventHandler<ImportFinishedEventArgs>? ImportFinished;

        /// <summary>
        /// BeginInvoke queues the handler on the application dispatcher. Subscribers therefore run
        /// on the UI thread even when this is called after an await in ImportAsync, and the caller
        /// never waits for them.
        /// </summary>
        private void RaiseImportFinished(ImportResult result, string? message = null)
        {
            // invoke on UI thread
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                ImportFinished?.Invoke(this, new ImportFinishedEventArgs(result, message));
            }));
        }

        private Task<UtakmicaDto> GetUtakmicaFromApiAsync(string code)
        {
            return _api.GetUtakmicaAsync(code);
        }

        private async void BtnImportuj_Click(object sender, RoutedEventArgs e)
        {
            if (_provera) return; // već radi provjeru, ispravi dupli ULAZ, pre klika dok ne završi provjera
            // The text box already limits input to six upper-case characters. Trimming here means
            // " AB12C" becomes "AB12C", which has five characters and is rejected.
            var code = txtCode.Text.Trim().ToUpper();
            if (code.Length != 6)
            {
                MessageBox.Show(
                    "Kod utakmice mora imati tačno 6 karaktera.",
                    "Greška",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                RaiseImportFinished(ImportResult.InvalidCode);
                return;
            }

            // Set only when a finished match has not been exported; it decides whether a problem
            // is a hard stop or can be resolved by exporting.
            int? neizvezenaId = null;
            _provera = true;

            string? databaseProblem;
            try
            {
                if (await DatabaseHelper.JeUtakmicaUTokuAsync())
                {
                    databaseProblem = "Utakmica je u toku.\n\nUvoz nove utakmice je dozvoljen tek kada se trenutna utakmica završi.";
                }
                else
                {
                    var nesinhronizovano = await DatabaseHelper.GetNesinhronizovanoAsync();
                    databaseProblem = nesinhronizovano.Postoje ? nesinhronizovano.Opis() : null;
                    neizvezenaId = nesinhronizovano.NeizvezenaZavrsenaUtakmicaId;
                }
            }
            catch (Exception ex)
            {
                // Any failure during the check blocks the import, because the unsent-data state
                // could not be read.
                databaseProblem =
                    "Nije moguće proveriti stanje lokalne utakmice ni da li postoje podaci koji nisu poslati na server.\n\n" +
                    "Uvoz nije dozvoljen.\n\nDetalj: " + ex.Message;
            }
            finally
            {
                _provera = false;
            }

            // Problems with no unexported match (match in progress, unsent data, failed check)
            // only show a warning and end the click without raising ImportFinished.
            if (databaseProblem != null && neizvezenaId == null)
            {
                MessageDialog.Show(
                    databaseProblem,
                    "UPOZORENJE",
                    MessageBoxButton.OK);
                return;
            }
            // An unexported finished match can be exported here. Declining or a failed export ends
            // the click, and only a successful export lets the import continue.
            if (databaseProblem != null && neizvezenaId != null)
            {
                if (MessageDialog.Show(
                    databaseProblem + "\n\nDa li želite da izvezete utakmicu u fajl i nastavite sa uvozom nove utakmice?",
                    "UPOZORENJE",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    return;
                }

                _provera = true;
                try
                {
                    var uspio = await MatchExporter.ExportMatchAsync(neizvezenaId.Value, this);
                    if (!uspio) return;
                }
                finally
                {
                    _provera = false;
                }
            }

            // Final confirmation is needed because ImportAsync resets the local database before
            // inserting.
            if (MessageDialog.Show("Svi podaci prethodne utakmice biće obrisani.\n\nDa li želite da nastavite?",
                    "Upozorenje",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                RaiseImportFinished(ImportResult.UserCancelled);
                return;
            }

            // Started is raised and the window is closed before the fetch begins. The discarded
            // task reports its own result later through ImportFinished, and its exceptions are
            // caught inside ImportAsync.
            RaiseImportFinished(ImportResult.Started);
            DialogResult = true;
            Close();   // zatvori prozor odmah
            _ = ImportAsync(code);
        }

        /// <summary>
        /// Writes the fetched match in one SaveChanges. The snapshot keeps the server's token, key
        /// id and signature together with the canonical JSON and its SHA-256 as Base64 (44
        /// characters for 32 bytes). The match row keeps the server id together with its roster and
        /// officials.
        /// </summary>
        private async Task InsertUtakmicaAsync(
            UtakmicaDto dto,
            string code)
        {
            using var db = new LocalDbContext();

            // 1) canonical JSON
            var snap = CanonicalBuilder.From(dto);
            // The hash is taken over the exact serialized text, so it matches only while the
            // serializer's output stays byte for byte the same.
            var canonicalJson = CanonicalJson.Serialize(snap);

            // 2) hash
            var canonicalSha256 = Convert.ToBase64String(
                SHA256.HashData(Encoding.UTF8.GetBytes(canonicalJson))
            );

            // 3) izbriši stari snapshot 
            db.MatchSnapshot.RemoveRange(db.MatchSnapshot);

            // 4) upiši novi, kompletan snapshot
            db.MatchSnapshot.Add(new MatchSnapshot
            {
                IssuedAtUtc = DateTime.SpecifyKind(dto.IssuedAtUtc, DateTimeKind.Utc),
                KeyId = dto.KeyId,
                MatchToken = dto.MatchToken,
                Signature = dto.Signature,
                UtakmicaId = dto.Id,
                SavedAtUtc = DateTime.UtcNow,

                CanonicalJson = canonicalJson,
                CanonicalSha256 = canonicalSha256
            });

            // 5) match header + roster + officials
            var utakmica = new Utakmica
            {
                // server id je source of truth
                Id = dto.Id,
                RedniBroj = dto.RedniBroj,

                Sezona = dto.Sezona,
                Kategorija = dto.Kategorija,
                TipTakmicenja = dto.TipTakmicenja,
                Kolo = dto.Kolo,

                Datum = dto.Datum,
                Mesto = dto.Mesto,

                CodeUtakmice = code,

                DomacinKlubId = dto.DomacinKlub.Id,
                DomacinKlubNaziv = dto.DomacinKlub.Naziv,
                GostKlubId = dto.GostKlub.Id,
                GostKlubNaziv = dto.GostKlub.Naziv,

                Igraci = dto.Igraci.Select(i => new UtakmicaIgrac
                {
                    Id = i.Id,
                    UtakmicaKlubId = i.UtakmicaKlubId,
                    Broj = i.Broj,
                    Ime = i.Ime,
                    Prezime = i.Prezime,
                    Kapiten = i.Kapiten,
                    Golman = i.Golman
                }).ToList(),

                SluzbenaLica = dto.SluzbenaLica.Select(s => new UtakmicaSluzbenoLice
                {
                    Id = s.Id,
                    UtakmicaKlubId = s.UtakmicaKlubId,
                    Ime = s.Ime,
                    Prezime = s.Prezime,
                    Funkcija = s.Funkcija,
                    FunkcijaId = s.FunkcijaId
                }).ToList()
            };

            // Removing the old snapshots and adding the new match and snapshot are saved together
            // in this one call.
            db.Utakmice.Add(utakmica);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Returns true only when the match row exists locally and has at least one event. A match
        /// imported earlier but still without events returns false and may be imported again.
        /// </summary>
        private static async Task<bool> JeVecUvezenaSaDogadjajimaAsync(
            int utakmicaId)
        {
            using var db = new LocalDbContext();

            bool postoji = await db.Utakmice
                .AnyAsync(u => u.Id == utakmicaId);

            if (postoji)
            {
                postoji = await db.Dogadjaji
                    .AnyAsync(d => d.UtakmicaId == utakmicaId);
            }

            return postoji;
        }

        private async Task ImportAsync(string code)
        {
            try
            {
                // 1) fetch u pozadini
                var dto = await GetUtakmicaFromApiAsync(code);

                if (dto == null)
                {
                    RaiseImportFinished(ImportResult.NoData, "Nema podataka za ovaj kod.");
                    return;
                }

                // Any positive lock status blocks the import.
                if (dto.LockStatus > 0) // koja god vrednost
                {
                    RaiseImportFinished(ImportResult.GameLocked, "Utakmica je završena i podaci su već ranije snimmljeni na server.\n\nZABRANJEN IMPORT\n\nKontaktirajte administratora!");
                    return;
                }
                // The home club and the guest club each need at least one player whose
                // UtakmicaKlubId equals that club's id.
                if (!dto.Igraci.Any(i => i.UtakmicaKlubId == dto.DomacinKlub.Id) ||
                    !dto.Igraci.Any(i => i.UtakmicaKlubId == dto.GostKlub.Id))
                {
                    RaiseImportFinished(
                        ImportResult.NemaIgraca,
                        "Utakmica nema unete igrače za oba tima.\n\n" +
                        "Klubovi moraju da unesu igrače pre uvoza.\n\n" +
                        "Uvoz nije urađen.");
                    return;
                }

                // ❗ ПРОВЕРА: да ли utakmica već postoji sa događajima
                if (await JeVecUvezenaSaDogadjajimaAsync(dto.Id))
                {
                    RaiseImportFinished(
                        ImportResult.VecUvezenaSaDogadjajima,
                        "Ova utakmica je već uvezena i ima unete događaje.\n\n" +
                        "Ponovni uvoz bi obrisao lokalne događaje, a server ih već ima.\n\n" +
                        "Uvoz nije urađen.");
                    return;
                }
                // 3) reset lokalne baze + insert
                await DatabaseHelper.ResetDatabaseAsync();
                // Insertion runs only after the reset has finished. If it throws, nothing from
                // this match is saved and the catch below reports Error.
                await InsertUtakmicaAsync(dto, code);

                RaiseImportFinished(ImportResult.Success);
            }
            catch (Exception ex)
            {
                // A failure in the fetch, the checks, the reset or the insert is reported with
                // only the exception message.
                RaiseImportFinished(ImportResult.Error, ex.Message);
            }
        }

        private void BtnOtkazi_Click(object sender, RoutedEventArgs e)
        {
            // Cancel, by button or by Esc through IsCancel, reports UserCancelled before closing,
            // the same result as declining the final confirmation.
            RaiseImportFinished(ImportResult.UserCancelled);
            DialogResult = false;
            Close();
        }
    }
}
