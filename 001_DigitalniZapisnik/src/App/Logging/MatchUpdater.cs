/*
 * Refreshes a local match from a signed server package in two steps. ConfirmRefreshAsync checks
 * the local row and asks the operator. RefreshMatchAsync then repeats the local checks, downloads
 * the package by the stored match code, and rejects it unless both the key fingerprint and the
 * signature over its canonical JSON check out. ApplyFreshDataAsync pairs every official who has an
 * event with a server entry. In one transaction it then rewrites the match columns, deletes
 * unpaired officials, updates paired ones in place, inserts the rest and replaces the snapshot.
 * Every rejection goes through PreskociPosleGuarda, which logs a short code, tells the operator
 * nothing changed and returns false.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Model;
using DigitalniZapisnik.App.Services;
using Microsoft.EntityFrameworkCore;
using Shared.Canonical;
using Shared.Contracts;

namespace App.Logging;

/// <summary>
/// Osvežavanje podataka utakmice (meč-paket) bez gubljenja već unetih događaja i igrača.
///
/// Službena lica koja imaju događaj na utakmici usklađuju se po identitetu (klub + uloga,
/// ime i prezime): postojeći red ostaje istog Id. Ostala lica se brišu i dodaju iznova
/// iz paketa sa servera.
/// </summary>
public static class MatchUpdater
{
    /// <summary>
    /// Title used for every dialog here except the warning shown when the match already has events.
    /// </summary>
    private const string Caption = "OSVEŽAVANJE PODATAKA";

    /// <summary>
    /// Appended to every rejection message, so the operator knows no local data was touched.
    /// </summary>
    private const string NothingChangedNote = "\n\nNišta nije promenjeno.";

    /// <summary>
    /// Placeholder shown in the change list for a blank or missing value, so an appearing or
    /// disappearing value reads as "– → X" or "X → –".
    /// </summary>
    private const string EmptyValue = "–";

    /// <summary>
    /// Upper bound on changes listed in the success dialog; any remainder is reported only as a
    /// count.
    /// </summary>
    private const int MaxListedChanges = 15;

    /// <summary>
    /// Proverava lokalnu utakmicu i traži od operatera potvrdu osvežavanja.
    /// </summary>
    public static async Task<bool> ConfirmRefreshAsync(int matchId)
    {
        // Assigned only on the path that reaches the end of the try block; every other path
        // returns, so it is always set by the time it is read below.
        bool hasEvents;

        try
        {
            // The context is disposed when the try block ends, before the Yes/No dialog opens, so
            // no connection stays open while the operator decides.
            using var dbCurrent = new LocalDbContext();

            var current = await dbCurrent.Utakmice.AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == matchId);

            if (current == null)
            {
                MessageDialog.Show(
                    "Lokalna utakmica nije pronađena.",
                    Caption,
                    MessageBoxButton.OK);

                return false;
            }

            // A finished match is never refreshed; RefreshMatchAsync and ApplyFreshDataAsync
            // repeat this check because the state may change after confirmation.
            if (current.IsFinished)
            {
                MessageDialog.Show(
                    "Utakmica je završena. Osvežavanje podataka nije dozvoljeno.",
                    Caption,
                    MessageBoxButton.OK);

                return false;
            }

            // The stored code is what RefreshMatchAsync sends to the server, so without it there
            // is nothing to download.
            if (string.IsNullOrWhiteSpace(current.CodeUtakmice))
            {
                MessageDialog.Show(
                    "Utakmica je uvezena starijom verzijom programa i nema sačuvan kod utakmice.\n\n" +
                    "Osvežavanje podataka nije moguće.",
                    Caption,
                    MessageBoxButton.OK);

                return false;
            }

            // Only chooses the wording and title of the question; officials with events are
            // preserved later by ApplyFreshDataAsync.
            hasEvents = await dbCurrent.Dogadjaji.AnyAsync(d => d.UtakmicaId == matchId);
        }
        catch (Exception ex)
        {
            // Any exception while reading ends in false without asking the operator anything.
            MessageDialog.Show(
                $"Nije moguće pročitati lokalnu utakmicu.\n\nDetalj: {ex.Message}",
                Caption,
                MessageBoxButton.OK);

            return false;
        }

        var refreshMessage = hasEvents
            ? "Utakmica je u toku. Osvežavanje koristite samo u krajnjoj nuždi " +
                "(npr. pogrešno uneto službeno lice). Uneti događaji i igrači ostaju " +
                "nepromenjeni. Nastaviti?"
            : "Osvežiti podatke utakmice sa servera?";

        var refreshTitle = hasEvents
            ? "UPOZORENJE"
            : Caption;

        // Returns true only for an explicit Yes; any other dialog result gives false.
        return MessageDialog.Show(
                refreshMessage,
                refreshTitle,
                MessageBoxButton.YesNo) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Osvežava podatke lokalne utakmice sa servera.
    /// </summary>
    public static async Task<bool> RefreshMatchAsync(ApiClientService api, int matchId)
    {
        FileLogger.Write($"Osvežavanje utakmice {matchId} sa servera: početak.");

        try
        {
            string code;

            // Local state is checked again here, independently of the confirmation, and the
            // context is closed before the network call.
            using (var dbCurrent = new LocalDbContext())
            {
                var current = await dbCurrent.Utakmice.AsNoTracking()
                    .FirstOrDefaultAsync(u => u.Id == matchId);

                if (current == null || current.IsFinished || string.IsNullOrWhiteSpace(current.CodeUtakmice))
                    return PreskociPosleGuarda("lokalno-stanje", "Lokalna utakmica nije pronađena ili je završena.");

                // The trimmed code is kept in a local so the context can be disposed before the
                // download starts.
                code = current.CodeUtakmice.Trim();
            }

            UtakmicaDto fresh;
            try
            {
                // Disposing the indicator through using hides it whether the download returns or
                // throws.
                using (BusyIndicator.Show("Preuzimanje podataka sa servera…"))
                {
                    fresh = await api.GetUtakmicaAsync(code);
                }
            }
            catch (Exception ex)
            {
                return PreskociPosleGuarda("server-nedostupan", "Podaci sa servera nisu preuzeti (nema interneta ili server nije dostupan).\n\n" + $"Detalj: {ex.Message}");
            }

            if (fresh == null)
                return PreskociPosleGuarda("nema-podataka", "Na serveru nema podataka za kod ove utakmice.");

            // ApplyFreshDataAsync loads the local match by fresh.Id, so a package for another
            // match must be stopped here.
            if (fresh.Id != matchId)
                return PreskociPosleGuarda("drugi-id", "Server je vratio drugu utakmicu.");

            // Any positive LockStatus blocks the refresh.
            if (fresh.LockStatus > 0)
            {
                return PreskociPosleGuarda("zakljucena", "Utakmica je na serveru zaključana. Osvežavanje nije dozvoljeno.");
            }

            // The package's KeyId, trimmed and with null taken as empty, must equal the embedded
            // key's fingerprint exactly (ordinal) before the signature is even checked.
            if (!string.Equals(
                    (fresh.KeyId ?? string.Empty).Trim(),
                    EmbeddedPublicKey.ComputeKeyFingerprint(),
                    StringComparison.Ordinal))
            {
                return PreskociPosleGuarda("keyid", "Podaci sa servera su potpisani nepoznatim ključem.");
            }

            // The signature is checked over canonical JSON rebuilt from the DTO, not over the raw
            // response; this same string is later stored and hashed in the snapshot.
            var freshBody = CanonicalJson.Serialize(CanonicalBuilder.From(fresh));

            if (!JsonSignatureVerifier.VerifyCanonicalJson(
                    EmbeddedPublicKey.ReadPem(),
                    freshBody,
                    fresh.Signature,
                    out var freshVerifyError))
            {
                // The verifier's error text is appended only when it has one.
                return PreskociPosleGuarda("potpis", "Potpis podataka sa servera nije ispravan." +
                    (string.IsNullOrEmpty(freshVerifyError) ? "" : $"\n\nDetalj: {freshVerifyError}"));
            }

            // Exceptions thrown while applying also land in the catch below and become a
            // rejection.
            return await ApplyFreshDataAsync(fresh, freshBody);
        }
        catch (Exception ex)
        {
            return PreskociPosleGuarda("greska", $"Osvežavanje nije uspelo.\n\nDetalj: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns false so each guard can be a single return statement; the log gets only the short
    /// code, while the dialog gets the full text.
    /// </summary>
    private static bool PreskociPosleGuarda(string kod, string tekst)
    {
        FileLogger.Write($"Osvežavanje utakmice sa servera: odbijeno ({kod}).");

        MessageDialog.Show(
            tekst + NothingChangedNote,
            Caption,
            MessageBoxButton.OK);

        return false;
    }

    /// <summary>
    /// An official's identity is the same club id (two nulls count as equal), function id, surname
    /// and first name. Each is trimmed with null taken as empty and compared case-sensitively, so "
    /// X" matches "X" but "x" does not.
    /// </summary>
    private static bool FacesMatch(UtakmicaSluzbenoLiceDto server, UtakmicaSluzbenoLice local)
    {
        return server.UtakmicaKlubId == local.UtakmicaKlubId
            && string.Equals((server.FunkcijaId ?? "").Trim(), (local.FunkcijaId ?? "").Trim(), StringComparison.Ordinal)
            && string.Equals((server.Prezime ?? "").Trim(), (local.Prezime ?? "").Trim(), StringComparison.Ordinal)
            && string.Equals((server.Ime ?? "").Trim(), (local.Ime ?? "").Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds the readable diff shown after a successful refresh: match fields first, then
    /// officials grouped by function and club, paired by position within each group.
    /// </summary>
    private static List<string> BuildServerChangeSet(
        Utakmica before,
        Utakmica after,
        List<UtakmicaSluzbenoLice> beforeFaces,
        List<UtakmicaSluzbenoLice> afterFaces)
    {
        var changes = new List<string>();

        void AddChange(string naziv, string? oldValue, string? newValue)
        {
            // Blank values collapse to EmptyValue and others are trimmed, so whitespace-only
            // differences never count as a change.
            var oldText = string.IsNullOrWhiteSpace(oldValue) ? EmptyValue : oldValue.Trim();
            var newText = string.IsNullOrWhiteSpace(newValue) ? EmptyValue : newValue.Trim();

            if (!string.Equals(oldText, newText, StringComparison.Ordinal))
                changes.Add($"{naziv}: {oldText} → {newText}");
        }

        // Dates are compared as text formatted to the minute, so a difference in seconds alone is
        // not listed.
        AddChange("Početak", before.Datum?.ToString("dd.MM.yyyy HH:mm"), after.Datum?.ToString("dd.MM.yyyy HH:mm"));
        AddChange("Mesto", before.Mesto, after.Mesto);
        AddChange("Kolo", before.Kolo.ToString(), after.Kolo.ToString());
        AddChange("Redni broj", before.RedniBroj.ToString(), after.RedniBroj.ToString());
        AddChange("Sezona", before.Sezona, after.Sezona);
        AddChange("Kategorija", before.Kategorija, after.Kategorija);
        AddChange("Takmičenje", before.TipTakmicenja, after.TipTakmicenja);
        AddChange("Domaćin", before.DomacinKlubNaziv, after.DomacinKlubNaziv);
        AddChange("Gost", before.GostKlubNaziv, after.GostKlubNaziv);

        // Sorting on bool puts false first. Groups without a club come first, then any club other
        // than the guest (the home side), then the guest, each ordered by function id.
        var groups = beforeFaces.Concat(afterFaces)
            .Select(x => (FunctionId: (x.FunkcijaId ?? "").Trim(), ClubId: x.UtakmicaKlubId))
            .Distinct()
            .OrderBy(g => g.ClubId.HasValue)
            .ThenBy(g => g.ClubId == after.GostKlubId)
            .ThenBy(g => g.FunctionId, StringComparer.Ordinal);

        foreach (var group in groups)
        {
            // Both lists arrive ordered by Id, so positions inside a group follow Id order.
            List<UtakmicaSluzbenoLice> InGroup(List<UtakmicaSluzbenoLice> faces) =>
                faces.Where(x => (x.FunkcijaId ?? "").Trim() == group.FunctionId
                                 && x.UtakmicaKlubId == group.ClubId).ToList();

            var oldInGroup = InGroup(beforeFaces);
            var newInGroup = InGroup(afterFaces);

            // SUD is always labelled Sudija. Otherwise the label is the first non-blank Funkcija
            // from the new rows, then the old ones, falling back to the function id.
            var label = (group.FunctionId == "SUD"
                ? "Sudija"
                : newInGroup.Concat(oldInGroup)
                      .Select(x => x.Funkcija)
                      .FirstOrDefault(f => !string.IsNullOrWhiteSpace(f)) ?? group.FunctionId).Trim();

            string side;
            if (!group.ClubId.HasValue)
                side = "";
            else if (group.ClubId == after.DomacinKlubId)
                side = " (Domaćin)";
            else if (group.ClubId == after.GostKlubId)
                side = " (Gost)";
            else
                side = "";

            // Pairing is by position, not identity. With one old and two new rows in a group,
            // count is 2: row 1 compares old[0] with new[0], and row 2 shows – → new[1].
            var count = Math.Max(oldInGroup.Count, newInGroup.Count);

            for (var i = 0; i < count; i++)
            {
                string suffix;
                // SUD rows get A, B, then 3, 4 and so on; other groups are numbered from 1 only
                // when they have more than one row.
                if (group.FunctionId == "SUD")
                    suffix = i == 0 ? " A" : i == 1 ? " B" : $" {i + 1}";
                else
                    suffix = count > 1 ? $" {i + 1}" : "";

                // Surname comes before first name; a row missing on one side is passed as null and
                // shown as EmptyValue.
                AddChange(
                    label + suffix + side,
                    i < oldInGroup.Count ? oldInGroup[i].Prezime + " " + oldInGroup[i].Ime : null,
                    i < newInGroup.Count ? newInGroup[i].Prezime + " " + newInGroup[i].Ime : null);
            }
        }

        return changes;
    }

    private static async Task<bool> ApplyFreshDataAsync(UtakmicaDto fresh, string freshBody)
    {
        // Everything below uses this one context, so the transaction opened later covers every
        // statement.
        using var db = new LocalDbContext();

        // SingleAsync throws if the row vanished since RefreshMatchAsync read it; that exception
        // reaches the caller's catch.
        var current = await db.Utakmice.AsNoTracking().SingleAsync(u => u.Id == fresh.Id);

        if (current.IsFinished)
            return PreskociPosleGuarda("zavrsena", "Utakmica je završena. Osvežavanje podataka nije dozvoljeno.");

        // The refresh may only rename the teams; a change of either club id is rejected.
        if (fresh.DomacinKlub.Id != current.DomacinKlubId ||
            fresh.GostKlub.Id != current.GostKlubId)
        {
            return PreskociPosleGuarda("ekipe", "Na serveru su promenjene ekipe. Potreban je novi uvoz utakmice.");
        }

        // Read before any change and without tracking, so it remains the before state for
        // BuildServerChangeSet.
        var beforeFaces = await db.UtakmicaSluzbenaLica.AsNoTracking()
            .Where(x => x.UtakmicaId == current.Id)
            .OrderBy(x => x.Id)
            .ToListAsync();

        // Ids from events with ActorType 2 and a non-null ActorId. The loop below looks them up
        // among this match's officials, and each such row must survive with its Id.
        var aktivniIdoviLica = await db.Dogadjaji.AsNoTracking()
            .Where(d => d.UtakmicaId == current.Id && d.ActorType == 2 && d.ActorId != null)
            .Select(d => d.ActorId!.Value)
            .Distinct()
            .ToListAsync();

        // Pool of unclaimed server entries; whatever remains after the loop is inserted as new
        // rows.
        var unclaimedFreshFaces = fresh.SluzbenaLica.ToList();
        var keptFaces = new Dictionary<int, UtakmicaSluzbenoLiceDto>();

        foreach (var liceId in aktivniIdoviLica)
        {
            var old = beforeFaces.FirstOrDefault(x => x.Id == liceId);

            if (old == null)
                return PreskociPosleGuarda("dogadjaj-bez-lica",
                    "Događaj službenog lica nije povezan ni sa jednim licem u lokalnoj bazi.");

            // Prefers the server entry with the same non-zero Id and the same identity, then any
            // entry with the same identity.
            var match = unclaimedFreshFaces.FirstOrDefault(x => x.Id != 0 && x.Id == old.Id && FacesMatch(x, old))
                     ?? unclaimedFreshFaces.FirstOrDefault(x => FacesMatch(x, old));

            if (match == null)
            {
                FileLogger.Write($"Osvežavanje utakmice {current.Id}: odbijeno (lice sa događajem nije u paketu).");

                MessageDialog.Show(
                    $"Službeno lice {old.Ime} {old.Prezime} ({old.Funkcija}) ima događaj na utakmici, " +
                    "a nema ga u podacima sa servera.\n\nOsvežavanje nije urađeno." + NothingChangedNote,
                    Caption,
                    MessageBoxButton.OK);

                return false;
            }

            // Removing the entry from the pool means two local rows can never claim the same
            // server entry, and a claimed entry is not inserted again.
            unclaimedFreshFaces.Remove(match);
            keptFaces[old.Id] = match;
        }

        // Every rejection above returns before this point, so nothing has been written yet.
        // Disposing the transaction without commit rolls it back, which also covers exceptions
        // thrown below.
        await using var transaction = await db.Database.BeginTransactionAsync();

        // ExecuteUpdateAsync runs immediately inside the transaction, bypassing the change
        // tracker; club ids are not touched because they were checked equal above.
        await db.Utakmice
            .Where(u => u.Id == current.Id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(u => u.RedniBroj, fresh.RedniBroj)
                .SetProperty(u => u.Sezona, fresh.Sezona)
                .SetProperty(u => u.Kategorija, fresh.Kategorija)
                .SetProperty(u => u.TipTakmicenja, fresh.TipTakmicenja)
                .SetProperty(u => u.Kolo, fresh.Kolo)
                .SetProperty(u => u.Datum, fresh.Datum)
                .SetProperty(u => u.Mesto, fresh.Mesto)
                .SetProperty(u => u.DomacinKlubNaziv, fresh.DomacinKlub.Naziv)
                .SetProperty(u => u.GostKlubNaziv, fresh.GostKlub.Naziv));

        var keptFaceIds = keptFaces.Keys.ToList();

        // Deletes every official of this match that has no event, including rows the server still
        // lists; those come back from the pool as inserts.
        await db.UtakmicaSluzbenaLica
            .Where(x => x.UtakmicaId == current.Id && !keptFaceIds.Contains(x.Id))
            .ExecuteDeleteAsync();

        foreach (var (oldId, newFace) in keptFaces)
        {
            // Kept rows keep their Id so events still point at them. Their new values can differ
            // from the local row only where FacesMatch does not look: surrounding whitespace and
            // the Funkcija label.
            await db.UtakmicaSluzbenaLica
                .Where(x => x.Id == oldId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.UtakmicaKlubId, newFace.UtakmicaKlubId)
                    .SetProperty(x => x.Ime, newFace.Ime)
                    .SetProperty(x => x.Prezime, newFace.Prezime)
                    .SetProperty(x => x.Funkcija, newFace.Funkcija)
                    .SetProperty(x => x.FunkcijaId, newFace.FunkcijaId));
        }

        // Holds ids already taken by kept rows and by rows inserted in this loop.
        var takenFaceIds = new HashSet<int>(keptFaceIds);

        foreach (var n in unclaimedFreshFaces)
        {
            // A server Id is reused only if it is non-zero and not yet in the set; otherwise 0 is
            // used. With kept id 7 and remaining server ids 7 and 9, the first gets 0 and the
            // second keeps 9.
            var newId = n.Id != 0 && takenFaceIds.Add(n.Id) ? n.Id : 0;

            db.UtakmicaSluzbenaLica.Add(new UtakmicaSluzbenoLice
            {
                Id = newId,
                UtakmicaId = current.Id,
                UtakmicaKlubId = n.UtakmicaKlubId,
                Ime = n.Ime,
                Prezime = n.Prezime,
                Funkcija = n.Funkcija,
                FunkcijaId = n.FunkcijaId
            });
        }

        // Removes every snapshot row, not only this match's, before the new one is added.
        await db.MatchSnapshot.ExecuteDeleteAsync();

        // SpecifyKind only labels the issue time as UTC without shifting it. The hash is taken
        // over the UTF-8 bytes of the same canonical string whose signature was verified.
        var snapshot = new MatchSnapshot
        {
            IssuedAtUtc = DateTime.SpecifyKind(fresh.IssuedAtUtc, DateTimeKind.Utc),
            KeyId = fresh.KeyId,
            MatchToken = fresh.MatchToken,
            Signature = fresh.Signature,
            UtakmicaId = fresh.Id,
            SavedAtUtc = DateTime.UtcNow,
            CanonicalJson = freshBody,
            CanonicalSha256 = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(freshBody)))
        };

        db.MatchSnapshot.Add(snapshot);

        // Inserts the new officials and the snapshot; the earlier bulk statements have already run
        // in the same transaction.
        await db.SaveChangesAsync();

        // On a failed check, the rollback also undoes the bulk update and delete statements.
        if (!IntegrityGuard.VerifySnapshot(db, snapshot))
        {
            await transaction.RollbackAsync();

            return PreskociPosleGuarda("guard", "Lokalni podaci se posle osvežavanja ne poklapaju sa potpisanim paketom.");
        }

        // Read inside the transaction, before commit, as the after state for the change list.
        var refreshedMatch = await db.Utakmice.AsNoTracking()
            .SingleAsync(u => u.Id == current.Id);

        var refreshedFaces = await db.UtakmicaSluzbenaLica.AsNoTracking()
            .Where(x => x.UtakmicaId == current.Id)
            .OrderBy(x => x.Id)
            .ToListAsync();

        await transaction.CommitAsync();

        // current was read without tracking before the updates, so it still holds the old match
        // values.
        var changes = BuildServerChangeSet(current, refreshedMatch, beforeFaces, refreshedFaces);

        FileLogger.Write($"Osvežavanje utakmice {current.Id}: uspešno " +
            $"(promena: {changes.Count}, zadržanih lica sa događajem: {keptFaces.Count}).");

        // With 20 changes, the dialog lists the first 15 and ends with "… još 5".
        var refreshedNote = changes.Count == 0
            ? "Podaci su osveženi. Na serveru nema promena."
            : "Podaci su osveženi.\n\n" +
              string.Join("\n", changes.Take(MaxListedChanges)) +
              (changes.Count > MaxListedChanges ? $"\n… još {changes.Count - MaxListedChanges}" : "");

        MessageDialog.Show(
            refreshedNote,
            Caption,
            MessageBoxButton.OK);

        return true;
    }
}
