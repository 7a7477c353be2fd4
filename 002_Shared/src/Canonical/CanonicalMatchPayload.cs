/*
 * Holds one match's details, its two clubs and a list of officials, together with a key id, token
 * and issue time.
 */
namespace Shared.Canonical;
/// <summary>
/// As a positional record, its equality compares each property; the list is compared through its
/// own Equals, not element by element.
/// </summary>
public sealed record CanonicalMatchPayload(
    string KeyId, string MatchToken, DateTime IssuedAtUtc,
    int MatchId, string Sezona, string Kategorija, string TipTakmicenja,
    int? RedniBroj, int? Kolo, DateTime? Datum, string Mesto,
    CanonicalClub Domacin, CanonicalClub Gost,
    IReadOnlyList<CanonicalOfficial> SluzbenaLica); // utakmica + ekipe + lica
