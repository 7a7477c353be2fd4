namespace Shared.Canonical;

// ==========================================================
// KANONSKI MODEL: Klub
// ==========================================================

public sealed record CanonicalClub(
    int Id,
    string Naziv);


// ==========================================================
// KANONSKI MODEL: Sl.Lice
// ==========================================================
public sealed record CanonicalOfficial(
    int? UtakmicaKlubId,
    string FunkcijaId,
    string Funkcija,
    string Ime,
    string Prezime);


// ==========================================================
// KANONSKI MODEL: Igrač
// ==========================================================

public sealed record CanonicalPlayer(
    int? UtakmicaKlubId,
    int? Broj,
    bool? Kapiten,
    bool? Golman);
