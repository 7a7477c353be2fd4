/*
 * Decides at startup whether locally stored match data still agrees with a server-signed snapshot,
 * and acts on the outcome. CheckAsync opens the local database, lets RunCheck classify it, and
 * treats a null result as a pass. A failed check leads to one of two outcomes: the database is
 * archived when DatabaseHelper reports nothing unsent and no match running, or an error box is
 * shown and the application shuts down. RunCheck verifies the signature first. VerifySnapshot then
 * rebuilds a canonical payload from the database rows via BuildPayload and compares it, as
 * serialized text, with the signed JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Model;
using Shared.Canonical;

namespace App.Logging
{
    [System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
    public sealed class IntegrityGuard
    {
        /// <summary>
        /// Returns true when startup may continue, either because the data passed or because it was
        /// archived and a fresh database made. Returns false only after the shutdown path has run.
        /// </summary>
        public async Task<bool> CheckAsync(CancellationToken cancellationToken)
        {
            CheckResult result;
            try
            {
                // Cancellation is observed only here, before the database is opened; RunCheck
                // itself runs synchronously to completion.
                cancellationToken.ThrowIfCancellationRequested();
                using var db = new LocalDbContext();
                result = RunCheck(db);
            }
            catch (OperationCanceledException)
            {
                result = new CheckResult("timeout", "Bezbednosna provera nije završena na vreme.", false);
            }
            catch (Exception ex)
            {
                // Any exception from RunCheck lands here with CanArchive false, so the database is
                // left untouched. This includes Single() finding more than one match or snapshot
                // row.
                result = new CheckResult("greska", "Greška u bezbednosnoj proveri.\n" + ex.Message, false);
            }

            // RunCheck returns null both for an empty database and for data that fully verifies.
            if (result == null)
            {
                return true;
            }

            // Only timeout and error results have CanArchive false; every verification failure
            // from RunCheck allows archiving.
            if (!result.CanArchive)
            {
                FileLogger.Write("Bezbednosna provera nije prošla (" + result.Code + "). Baza nije menjana, aplikacija se gasi.");
                return await ShowErrorAndShutdownAsync(result.Message);
            }

            bool canArchive;
            try
            {
                // A failure of this query is treated like a refusal: nothing is archived and the
                // app shuts down.
                canArchive = await DatabaseHelper.MozeAutomatskaArhivaAsync();
            }
            catch (Exception ex)
            {
                FileLogger.Write($"Bezbednosna provera nije prošla ({result.Code}); provera neposlatih podataka nije uspela ({ex.GetType().Name}). Baza nije menjana.");
                return await ShowErrorAndShutdownAsync(result.Message);
            }

            if (!canArchive)
            {
                FileLogger.Write("Bezbednosna provera nije prošla (" + result.Code + "); baza ima neposlate podatke ili utakmicu u toku, nije arhivirana.");
                return await ShowErrorAndShutdownAsync(result.Message +
                    "\n\nLokalna baza ima podatke koji nisu poslati na server ili utakmicu u toku, pa nije menjana.\nObratite se podršci.");
            }

            string archivePath;
            try
            {
                // Runs only after the precondition check above; the returned path is shown to the
                // user and logged.
                archivePath = await DatabaseHelper.ArhivirajNekompatibilnuAsync();
            }
            catch (Exception ex)
            {
                FileLogger.Write($"Bezbednosna provera nije prošla ({result.Code}); arhiviranje baze nije uspelo ({ex.GetType().Name}).");
                return await ShowErrorAndShutdownAsync(result.Message + "\n\nArhiviranje lokalne baze nije uspelo.\n" + ex.Message);
            }

            FileLogger.Write($"Bezbednosna provera nije prošla ({result.Code}); nema neposlatih podataka ni utakmice u toku. " +
                $"Baza arhivirana kao {archivePath} (+ -wal/-shm ako su postojali), napravljena nova prazna baza.");
            MessageBox.Show(
                "Lokalni podaci prethodne verzije programa su arhivirani.\nSvi podaci su već bili poslati na server, ništa nije izgubljeno.\n\nUvezite utakmicu kodom.\n\nArhiva: " + archivePath,
                "Lokalna baza",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return true;
        }

        /// <summary>
        /// Checks run in this order: presence of rows, non-empty fields, signature, then content.
        /// Each failure gets its own code for the log.
        /// </summary>
        private static CheckResult RunCheck(LocalDbContext db)
        {
            bool hasMatch = db.Utakmice.Any();
            bool hasSnapshot = db.MatchSnapshot.Any();
            // A database with neither a match nor a snapshot is a first run and passes.
            if (!hasMatch && !hasSnapshot)
            {
                return null;
            }

            if (!hasSnapshot)
            {
                return new CheckResult("nema-snapshot",
                    "Lokalna utakmica nema potpisani paket sa servera.", true);
            }

            if (!hasMatch)
            {
                return new CheckResult("nema-utakmice",
                    "Potpisani paket postoji, a lokalna utakmica nedostaje.", true);
            }

            // The signature is checked over CanonicalJson itself before its content is compared
            // with the database.
            MatchSnapshot snapshot = db.MatchSnapshot.Single();
            if (string.IsNullOrWhiteSpace(snapshot.CanonicalJson) || string.IsNullOrWhiteSpace(snapshot.CanonicalSha256)
                || string.IsNullOrWhiteSpace(snapshot.Signature))
            {
                return new CheckResult("prazan-paket",
                    "Potpis ili potpisani paket nedostaje u lokalnoj bazi.", true);
            }

            if (!JsonSignatureVerifier.VerifyCanonicalJson(EmbeddedPublicKey.ReadPem(), snapshot.CanonicalJson, snapshot.Signature,
                out string error))
            {
                return new CheckResult("potpis",
                    "Potpis nije validan.\n\nDetalji:\n" + error, true);
            }

            if (!VerifySnapshot(db, snapshot))
            {
                return new CheckResult("neslaganje",
                    "Podaci u lokalnoj bazi su promenjeni u odnosu na potpisani paket.", true);
            }

            return null;
        }

        /// <summary>
        /// Unknown JSON properties throw JsonException instead of being dropped, so a signed
        /// document carrying extra fields cannot round-trip and is rejected in VerifySnapshot.
        /// </summary>
        private static readonly JsonSerializerOptions StrictOptions = new JsonSerializerOptions(CanonicalJson.Options)
        {
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };

        /// <summary>
        /// Hashes the UTF-8 bytes and returns Base64, the form compared ordinally with
        /// CanonicalSha256; null hashes as "".
        /// </summary>
        private static string ComputeSha256(string text) => Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text ?? "")));

        /// <summary>
        /// On the fast path, the rebuilt payload serializes to exactly the signed text. Otherwise
        /// the signed text is parsed, must re-serialize to itself, and both sides are compared
        /// after reordering officials with SortOfficials.
        /// </summary>
        internal static bool VerifySnapshot(LocalDbContext db, MatchSnapshot snapshot)
        {
            string json = snapshot.CanonicalJson ?? "";
            // A hash mismatch fails immediately, before any database read.
            if (!string.Equals(ComputeSha256(json), snapshot.CanonicalSha256, StringComparison.Ordinal))
            {
                return false;
            }

            CanonicalMatchPayload localPayload = BuildPayload(db, snapshot);
            if (string.Equals(CanonicalJson.Serialize(localPayload), json, StringComparison.Ordinal))
            {
                return true;
            }

            CanonicalMatchPayload signedPayload;
            try
            {
                // Strict parse; any failure yields null, which the next check rejects.
                signedPayload = JsonSerializer.Deserialize<CanonicalMatchPayload>(json, StrictOptions);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
            {
                signedPayload = null;
            }

            // Re-serializing must reproduce the signed text byte for byte, showing the text was in
            // canonical form and nothing was lost in parsing.
            if (signedPayload?.SluzbenaLica == null || !string.Equals(CanonicalJson.Serialize(signedPayload), json, StringComparison.Ordinal))
            {
                FileLogger.Write("Bezbednosna provera: snapshot se ne može pouzdano pročitati.");
                return false;
            }

            // Both sides get the same ordering, so an officials list stored in another order still
            // matches when it holds the same entries.
            bool matches = string.Equals(CanonicalJson.Serialize(SortOfficials(signedPayload)), CanonicalJson.Serialize(SortOfficials(localPayload)), StringComparison.Ordinal);
            if (matches)
            {
                FileLogger.Write("Bezbednosna provera: snapshot ima stari redosled službenih lica, podaci se poklapaju.");
            }

            return matches;
        }

        private static CanonicalMatchPayload SortOfficials(CanonicalMatchPayload payload)
        {
            // with { } gives a shallow copy holding a new list, so the caller's payload and its
            // list stay unchanged.
            // Null club ids sort last via int.MaxValue: two officials with FunkcijaId "A" and club
            // ids null and 5 come out as 5, then null. Funkcija is a final tie-breaker that
            // BuildPayload's ordering lacks.
            CanonicalMatchPayload sorted = payload with { SluzbenaLica = payload.SluzbenaLica
                .OrderBy(official => official.FunkcijaId, StringComparer.Ordinal)
                .ThenBy(official => official.UtakmicaKlubId ?? int.MaxValue)
                .ThenBy(official => official.Prezime, StringComparer.Ordinal)
                .ThenBy(official => official.Ime, StringComparer.Ordinal)
                .ThenBy(official => official.Funkcija, StringComparer.Ordinal)
                .ToList() };
            return sorted;
        }

        private static CanonicalMatchPayload BuildPayload(LocalDbContext db, MatchSnapshot snapshot)
        {
            var match = db.Utakmice.Single();
            // ToList runs the query first, so the trimming projection happens in memory.
            var officials = db.UtakmicaSluzbenaLica
                .Where(x => x.UtakmicaId == match.Id)
                .ToList()
                .Select(x => new CanonicalOfficial(x.UtakmicaKlubId, (x.FunkcijaId ?? "").Trim(),
                    (x.Funkcija ?? "").Trim(), (x.Ime ?? "").Trim(), (x.Prezime ?? "").Trim()));
            // This order must equal the signed payload's for the fast path in VerifySnapshot to
            // succeed.
            List<CanonicalOfficial> sortedOfficials = officials
                .OrderBy(official => official.FunkcijaId, StringComparer.Ordinal)
                .ThenBy(official => official.UtakmicaKlubId ?? int.MaxValue)
                .ThenBy(official => official.Prezime, StringComparer.Ordinal)
                .ThenBy(official => official.Ime, StringComparer.Ordinal)
                .ToList();
            var homeClub = new CanonicalClub(match.DomacinKlubId, (match.DomacinKlubNaziv ?? "").Trim());
            var awayClub = new CanonicalClub(match.GostKlubId, (match.GostKlubNaziv ?? "").Trim());
            // SpecifyKind only relabels the value as UTC without shifting the clock time, so a
            // value read back as Unspecified serializes like the signed one.
            DateTime issuedAtUtc = snapshot.IssuedAtUtc.Kind == DateTimeKind.Utc ? snapshot.IssuedAtUtc
                : DateTime.SpecifyKind(snapshot.IssuedAtUtc, DateTimeKind.Utc);
            // Null text fields become "" and all text is trimmed, so the canonical form does not
            // depend on stray whitespace.
            return new CanonicalMatchPayload((snapshot.KeyId ?? "").Trim(), (snapshot.MatchToken ?? "").Trim(), issuedAtUtc, match.Id,
                (match.Sezona ?? "").Trim(), (match.Kategorija ?? "").Trim(), (match.TipTakmicenja ?? "").Trim(),
                match.RedniBroj, match.Kolo, match.Datum, (match.Mesto ?? "").Trim(), homeClub, awayClub, sortedOfficials);
        }

        /// <summary>
        /// Code goes to the log and Message to the user; CanArchive says whether archiving may be
        /// attempted.
        /// </summary>
        private sealed record CheckResult(string Code, string Message, bool CanArchive);

        private static async Task<bool> ShowErrorAndShutdownAsync(string message)
        {
            // The modal box blocks until the user confirms, so shutdown starts only afterward.
            System.Windows.MessageBox.Show(
                message + "\n\nAplikacija će se zatvoriti.",
                "Bezbednosna provera",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            await ShutdownTasks.RunAsync();
            System.Windows.Application.Current.Shutdown();
            // false tells the caller not to continue startup.
            return false;
        }
    }
}
