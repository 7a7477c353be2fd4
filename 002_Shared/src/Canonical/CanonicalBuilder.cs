/*
 * Flattens a match DTO into the canonical payload: strings are trimmed with null turned into
 * empty, clubs keep only id and name, and officials get a fixed order. Signature, lock status and
 * players are not carried over.
 */
using Shared.Contracts;

namespace Shared.Canonical;

public static class CanonicalBuilder
{
    public static CanonicalMatchPayload From(UtakmicaDto dto)
    {
        // Sorted ordinally by function id, then club id (null maps to int.MaxValue, so it follows
        // club 7), then surname, then first name, so input order does not change the list.
        var canonicalOfficials = dto.SluzbenaLica
            .Select(x => new CanonicalOfficial(
                x.UtakmicaKlubId,
                (x.FunkcijaId ?? "").Trim(),
                (x.Funkcija ?? "").Trim(),
                (x.Ime ?? "").Trim(),
                (x.Prezime ?? "").Trim()))
            .OrderBy(x => x.FunkcijaId, StringComparer.Ordinal)
            .ThenBy(x => x.UtakmicaKlubId ?? int.MaxValue)
            .ThenBy(x => x.Prezime, StringComparer.Ordinal)
            .ThenBy(x => x.Ime, StringComparer.Ordinal)
            .ToList();

        return new CanonicalMatchPayload(
            (dto.KeyId ?? "").Trim(),
            (dto.MatchToken ?? "").Trim(),
            dto.IssuedAtUtc,
            dto.Id,
            (dto.Sezona ?? "").Trim(),
            (dto.Kategorija ?? "").Trim(),
            (dto.TipTakmicenja ?? "").Trim(),
            dto.RedniBroj,
            dto.Kolo,
            dto.Datum,
            (dto.Mesto ?? "").Trim(),
            new CanonicalClub(dto.DomacinKlub.Id, (dto.DomacinKlub.Naziv ?? "").Trim()),
            new CanonicalClub(dto.GostKlub.Id, (dto.GostKlub.Naziv ?? "").Trim()),
            canonicalOfficials);
    }
}
