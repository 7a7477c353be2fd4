namespace DigitalniZapisnik.App.Security;

/// <summary>
/// Određuje da li mašina ima lokalni ključ baze, da li on nedostaje ili ne može da se dešifruje.
/// </summary>
public enum LocalDbKljucStanje
{
    Postoji,
    Nedostaje,
    NeMozeDaSeDesifruje
}

/// <summary>
/// Opisuje zašto lokalna enkripcija nije spremna, bez prikazivanja detalja zaštite.
/// </summary>
public enum LocalDbKljucRazlog
{
    Nedostaje,
    NeMozeDaSeDesifruje
}
