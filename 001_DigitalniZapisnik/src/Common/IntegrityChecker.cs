/*
 * Checks that the single locally stored match snapshot is intact. It first verifies the snapshot's
 * signature over its canonical JSON against the embedded public key. It then rebuilds the
 * canonical payload from the current match and officials tables and compares hashes. Any failure
 * shows an error dialog and shuts the application down through Fail, while an empty snapshot table
 * means nothing is checked. The work runs synchronously, and the method always returns a completed
 * task.
 */
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Model;
using Shared.Canonical;
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Common
{
    [Obfuscation(Exclude = false, ApplyToMembers = true)]
    public sealed class IntegrityChecker
    {
        public Task RunSecurityCheckAsync(CancellationToken ct)
        {
            try
            {
                // A cancellation requested before the check starts is swallowed by the catch
                // below, so the check is skipped without showing a dialog.
                ct.ThrowIfCancellationRequested();

                using var db = new LocalDbContext();

                // An empty snapshot table counts as nothing to verify and returns without failing.
                // Single below throws if there is more than one row, and that exception lands in
                // the general catch.
                if (!db.MatchSnapshot.Any())
                    return Task.CompletedTask;

                var snap = db.MatchSnapshot.Single();

                // All three stored fields must be present before any cryptographic work starts.
                if (string.IsNullOrWhiteSpace(snap.CanonicalJson) ||
                    string.IsNullOrWhiteSpace(snap.CanonicalSha256) ||
                    string.IsNullOrWhiteSpace(snap.Signature))
                {
                    Fail("Potpisani paket u lokalnoj bazi nije potpun.");
                    return Task.CompletedTask;
                }

                var pem = PublicKeyResource.LoadPublicKeyPem();

                // The signature is checked first, so a forged or corrupted JSON fails before any
                // table data is read. On failure, reason carries the verifier's exception text.
                if (!SignatureVerifier.Verify(pem, snap.CanonicalJson, snap.Signature, out var reason))
                {
                    Fail("Potpis nije validan.\n\nDetalji:\n" + reason);
                    return Task.CompletedTask;
                }
                
                // Rebuilding and re-serializing the payload from the live tables means any edit to
                // the match, club or officials rows changes the canonical JSON and therefore its
                // hash.
                var payload = BuildPayloadFromDb(snap);
                var canonicalJson = CanonicalJson.Serialize(payload);
                var sha256 = Sha256Base64(canonicalJson);

                // The hash is compared as base64 of SHA-256 over UTF-8 with the hash of the signed
                // JSON itself, not with the stored hash field, and the comparison is case-sensitive.
                if (!string.Equals(sha256, Sha256Base64(snap.CanonicalJson), StringComparison.Ordinal))
                {
                    Fail("Podaci u lokalnoj bazi su promenjeni u odnosu na potpisani paket.");
                    return Task.CompletedTask;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other exception is reported as a check error and also shuts the application
                // down. This includes a missing embedded key or more than one snapshot or match
                // row.
                Fail("Greška u bezbednosnoj proveri.\n" + ex.Message);
            }

            return Task.CompletedTask;
        }

        private static string Sha256Base64(string json)
        {
            // A null input is hashed as the empty string. The result is always 44 base64
            // characters for the 32-byte digest.
            var bytes = Encoding.UTF8.GetBytes(json ?? "");
            var hash = SHA256.HashData(bytes);
            return Convert.ToBase64String(hash);
        }

        private static CanonicalMatchPayload BuildPayloadFromDb(MatchSnapshot snap)
        {
            // Opens its own context, separate from the caller's. Single requires exactly one match
            // row.
            using var db = new LocalDbContext();

            var u = db.Utakmice.Single();

            // ToList pulls the rows into memory before projecting, so Trim and the null coalescing
            // run in .NET. The ordering makes the list deterministic. For example, two officials
            // with the same function id are ordered by club id, with a null club id placed last
            // through int.MaxValue. Ties are then broken by surname and first name using ordinal
            // comparison.
            var officials = db.UtakmicaSluzbenaLica
                .Where(x => x.UtakmicaId == u.Id)
                .ToList()
                .Select(x => new CanonicalOfficial(
                    x.UtakmicaKlubId,
                    (x.FunkcijaId ?? "").Trim(),
                    (x.Funkcija ?? "").Trim(),
                    (x.Ime ?? "").Trim(),
                    (x.Prezime ?? "").Trim()))
                .OrderBy(o => o.FunkcijaId, StringComparer.Ordinal)
                .ThenBy(o => o.UtakmicaKlubId ?? int.MaxValue)
                .ThenBy(o => o.Prezime, StringComparer.Ordinal)
                .ThenBy(o => o.Ime, StringComparer.Ordinal)
                .ToList();

            var domacin = new CanonicalClub(u.DomacinKlubId, (u.DomacinKlubNaziv ?? "").Trim());
            var gost = new CanonicalClub(u.GostKlubId, (u.GostKlubNaziv ?? "").Trim());

            // A value read back as Unspecified or Local is relabelled as UTC without shifting its
            // clock time, so the stored wall-clock value is kept.
            var issuedUtc = snap.IssuedAtUtc.Kind == DateTimeKind.Utc ? snap.IssuedAtUtc : DateTime.SpecifyKind(snap.IssuedAtUtc, DateTimeKind.Utc);

            // Text fields are trimmed and nulls become empty strings, so whitespace-only
            // differences in the database do not change the hash.
            return new CanonicalMatchPayload(
                KeyId: (snap.KeyId ?? "").Trim(),
                MatchToken: (snap.MatchToken ?? "").Trim(),
                IssuedAtUtc: issuedUtc,
                MatchId: u.Id,
                Sezona: (u.Sezona ?? "").Trim(),
                Kategorija: (u.Kategorija ?? "").Trim(),
                TipTakmicenja: (u.TipTakmicenja ?? "").Trim(),
                RedniBroj: u.RedniBroj,
                Kolo: u.Kolo,
                Datum: u.Datum,
                Mesto: (u.Mesto ?? "").Trim(),
                Domacin: domacin,
                Gost: gost,
                SluzbenaLica: officials
            );
        }

        private static void Fail(string message)
        {
            // The modal dialog blocks until it is dismissed, and the shutdown follows.
            // Application.Current.Shutdown needs the WPF application's dispatcher thread, so Fail
            // must run there.
            MessageBox.Show(
                message + "\n\nAplikacija će se zatvoriti.",
                "Bezbednosna provera",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            System.Windows.Application.Current.Shutdown();
        }
    }
}
