/*
 * Exports one finished match from the local database into a .dzx file for import into the online
 * database. ExportMatchAsync runs a chain of checks: the match must exist, be finished, have a
 * match code, have its PDF record on disk, and have a non-blank key. Any failed check shows a
 * dialog and returns false. The method then loads the match events, asks for a target path, packs
 * events and PDF with DzxFajl.Napravi, and writes the file through a temporary copy. It reads the
 * file back with DzxFajl.Procitaj, and only a successful read with the same event count stamps the
 * match's IzvezenoAt.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Shared.Izvoz;

namespace App.Logging
{
    [System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
    public static class MatchExporter
    {
        // IZVOZ utakmice za online sinhronizaciju.
        // Čita lokalni DB i ispisuje fajl za uvoz u online bazu.
        private const string Naslov = "IZVOZ UTAKMICE";

        private const string ApiSecretKey = "YOUR_API_SECRET_KEY";

        /// <summary>
        /// Returns true only when the file was written, verified and the export time stored. Every
        /// refusal, cancel or exception returns false, and a cancel is the only case with no
        /// message box.
        /// </summary>
        public static async Task<bool> ExportMatchAsync(int matchId, Window owner)
        {
            try
            {
                using var db = new LocalDbContext();

                // This query is read-only, and nothing is saved through change tracking. The
                // export stamp is written later by a direct update.
                Utakmica utakmica = await db.Utakmice.AsNoTracking()
                    .FirstOrDefaultAsync(u => u.Id == matchId);

                if (utakmica == null)
                {
                    MessageDialog.Show("Lokalna utakmica nije pronađena.", Naslov, MessageBoxButton.OK);
                    return false;
                }

                if (!utakmica.IsFinished)
                {
                    MessageDialog.Show(
                        "Izvoz je dostupan tek posle završetka utakmice.",
                        Naslov,
                        MessageBoxButton.OK);

                    return false;
                }

                // The trimmed match code goes into the exported content, so a blank code stops the
                // export here.
                if (string.IsNullOrWhiteSpace(utakmica.CodeUtakmice))
                {
                    MessageDialog.Show(
                        "Utakmica je uvezena starijom verzijom programa i nema " +
                            "sačuvan kod utakmice.\n\nIzvoz nije moguć. Podaci se šalju " +
                            "sinhronizacijom kad internet proradi.",
                        Naslov,
                        MessageBoxButton.OK);

                    return false;
                }

                // The PDF is expected under the local application data folder, with the file name
                // DzxFajl.PdfNazivZa gives for this match id. Nothing here creates the PDF, so it
                // must already exist.
                string pdfPutanja = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.LocalApplicationData),
                    "DigitalniZapisnik",
                    "Zapisnici",
                    DzxFajl.PdfNazivZa(matchId));

                if (!System.IO.File.Exists(pdfPutanja))
                {
                    MessageDialog.Show(
                        "PDF zapisnik ne postoji na disku:\n" + pdfPutanja +
                            "\n\nIzvoz nije moguć.",
                        Naslov,
                        MessageBoxButton.OK);

                    return false;
                }

                // Trimming makes a whitespace-only key count as unset, which the next check
                // refuses.
                string apiKljuc = ApiSecretKey.Trim();

                if (apiKljuc.Length == 0)
                {
                    MessageDialog.Show(
                        "ApiSecretKey nije podešen. Izvoz nije moguć.",
                        Naslov,
                        MessageBoxButton.OK);

                    return false;
                }

                // Events are ordered by CreatedAt so the DTO list follows recording order. Their
                // count is compared again after the file is read back.
                var dogadjaji = await db.Dogadjaji.AsNoTracking()
                    .Where(d => d.UtakmicaId == matchId)
                    .OrderBy(d => d.CreatedAt)
                    .ToListAsync();

                var dialog = new SaveFileDialog
                {
                    Title = "Izvoz utakmice",
                    FileName = $"zapisnik-{matchId}.dzx",
                    DefaultExt = ".dzx",
                    Filter = "Izvoz zapisnika (*.dzx)|*.dzx",
                    AddExtension = true,
                    OverwritePrompt = true
                };

                // ShowDialog returns a nullable bool. Both false and null are treated as a silent
                // cancel.
                if (dialog.ShowDialog(owner) != true)
                {
                    return false;
                }

                // PDF se učitava tek posle potvrde snimka (korisnik može otkazati).
                byte[] pdfBajtovi = await System.IO.File.ReadAllBytesAsync(pdfPutanja);

                // KrajUtakmice uses the invariant "s" pattern (yyyy-MM-ddTHH:mm:ss, no offset),
                // and a missing end time stays null. IzvezenoUtc is stored in UTC.
                var sadrzaj = new DzxSadrzaj
                {
                    UtakmicaId = matchId,
                    CodeUtakmice = utakmica.CodeUtakmice.Trim(),

                    KrajUtakmice = utakmica.KrajUtakmice?.ToString(
                        "s",
                        System.Globalization.CultureInfo.InvariantCulture),

                    IzvezenoUtc = System.DateTime.UtcNow,

                    Sync = new Shared.Contracts.SyncDto
                    {
                        UtakmicaId = matchId,

                        DogadjajiDto = dogadjaji
                            .Select(SyncService.MapToDto)
                            .ToList()
                    }
                };

                byte[] fajlBajtovi = DzxFajl.Napravi(sadrzaj, pdfBajtovi, apiKljuc);

                // The bytes go to "<chosen name>.tmp" first. The move with overwrite then replaces
                // any existing file at the chosen path only after the full write has completed.
                string temp = dialog.FileName + ".tmp";

                await System.IO.File.WriteAllBytesAsync(temp, fajlBajtovi);

                System.IO.File.Move(temp, dialog.FileName, overwrite: true);

                // Agresivna provera — izvoz se ne beleži ako fajl nije čitljiv.
                byte[] procitano = await System.IO.File.ReadAllBytesAsync(dialog.FileName);

                // The key array holds only the export key, so the file must open with the same key
                // it was packed with.
                DzxRezultat rezultat = DzxFajl.Procitaj(procitano, new[] { apiKljuc });

                // Short-circuiting means Sadrzaj is only read when Uspeh is true. If Greska is
                // null, the message falls back to the event-count text.
                if (!rezultat.Uspeh ||
                    rezultat.Sadrzaj.Sync.DogadjajiDto.Count != dogadjaji.Count)
                {
                    MessageDialog.Show(
                        "Provera izvezenog fajla nije uspela (" +
                            (rezultat.Greska ?? "broj događaja") +
                            ").\n\nIzvoz nije zabeležen.",
                        Naslov,
                        MessageBoxButton.OK);

                    return false;
                }

                // This stamp uses local time, unlike the UTC export time written into the file.
                DateTime izvezenoAt = DateTime.Now;

                // Only IzvezenoAt is set, directly in the database. If this update throws, the
                // catch returns false even though the verified file already exists.
                await db.Utakmice
                    .Where(u => u.Id == matchId)
                    .ExecuteUpdateAsync(setters => setters.SetProperty(
                        u => u.IzvezenoAt,
                        (DateTime?)izvezenoAt));

                FileLogger.Write($"Utakmica {matchId} izvezena ({dogadjaji.Count} događaja).");

                MessageDialog.Show(
                    "Utakmica je izvezena u fajl:\n" + dialog.FileName +
                        "\n\nDogađaja: " + dogadjaji.Count +
                        "\n\nFajl predajte administratoru za uvoz na webu.",
                    Naslov,
                    MessageBoxButton.OK);

                return true;
            }
            catch (Exception ex)
            {
                // One handler covers database, file and packing errors, and it shows only the
                // exception message.
                MessageDialog.Show(
                    "Izvoz utakmice nije uspeo.\n\nDetalj: " + ex.Message,
                    Naslov,
                    MessageBoxButton.OK);

                return false;
            }
        }
    }
}
