/*
 * Packs a PDF record and its match data into a signed JSON envelope and reads such files back.
 * Napravi fills the PDF fields of the content and serializes it. It base64-encodes the content
 * into the envelope and signs the content bytes with HMAC-SHA256, under a key HKDF derives from
 * the API key. Procitaj checks format and version, then verifies the signature against the given
 * keys before it parses the content. After that it checks the match ids, the PDF name and the
 * PDF's SHA-256. Procitaj reports each rejection as a DzxRezultat carrying a message.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Contracts;

namespace Shared.Izvoz;

/// <summary>
/// Sadržaj .dzx fajla: PDF zapisnika i podaci utakmice za komesarsku konzolu.
/// Kao <see cref="SyncDto"/>, polja su camelCase (System.Text.Json).
/// </summary>
public sealed class DzxSadrzaj
{
    [JsonPropertyName("verzija")] public int Verzija { get; set; }
    [JsonPropertyName("utakmicaId")] public int UtakmicaId { get; set; }
    [JsonPropertyName("codeUtakmice")] public string CodeUtakmice { get; set; } = "";

    /// <summary>
    /// Unlike the other strings this has no default, so it stays null when the JSON lacks it.
    /// </summary>
    [JsonPropertyName("krajUtakmice")] public string KrajUtakmice { get; set; }

    /// <summary>Paket podataka utakmice za komesarsku konzolu.</summary>
    [JsonPropertyName("sync")] public SyncDto Sync { get; set; } = new();

    [JsonPropertyName("pdfNaziv")] public string PdfNaziv { get; set; } = "";
    [JsonPropertyName("pdfBase64")] public string PdfBase64 { get; set; } = "";
    /// <summary>
    /// Lowercase hex. Procitaj compares it ordinally against a fresh lowercase hash, so case
    /// matters.
    /// </summary>
    [JsonPropertyName("pdfSha256")] public string PdfSha256 { get; set; } = "";
    [JsonPropertyName("izvezenoUtc")] public DateTime IzvezenoUtc { get; set; }
}

/// <summary>
/// Rezultat čitanja/validacije .dzx fajla. Uspeh ⇔ <see cref="Greska"/> je null
/// (i <see cref="Sadrzaj"/>, <see cref="Pdf"/> postavljeni).
/// </summary>
public sealed record DzxRezultat(DzxSadrzaj? Sadrzaj, byte[]? Pdf, string? Greska)
{
    /// <summary>
    /// All three must hold, so a result with a null Greska but no content or PDF still counts as a
    /// failure.
    /// </summary>
    public bool Uspeh => Greska == null && Sadrzaj != null && Pdf != null;
    internal static DzxRezultat Odbij(string razlog) => new(null, null, razlog);
}

/// <summary>
/// Kontejner .dzx fajla (v1).
///
/// Omotač (plaintext JSON):
/// {"format":"DZX","verzija":1,"sadrzaj":"&lt;base64 utf8 JSON(DzxSadrzaj)&gt;","hmac":"&lt;base64&gt;"}
/// hmac je HMAC-SHA256 preko sadrzaj bajtova ključem izvedenim iz API ključa (HKDF-SHA256).
/// </summary>
public static class DzxFajl
{
    public const string Format = "DZX";
    public const int Verzija = 1;
    public const string Ekstenzija = ".dzx";

    /// <summary>HKDF info oznaka — razdvaja ključ za HMAC omotača od bilo kog drugog korišćenja API ključa.</summary>
    private const string KljucInfo = "DigitalniZapisnik.dzx.v1";

    public static string PdfNazivZa(int utakmicaId) => $"zapisnik-{utakmicaId}.pdf";

    /// <summary>Pakuje sadržaj + PDF u validan .dzx. Popunjava PdfNaziv/PdfBase64/PdfSha256/Verzija u sadržaju.</summary>
    public static byte[] Napravi(DzxSadrzaj sadrzaj, byte[] pdf, string apiKljuc)
    {
        ArgumentNullException.ThrowIfNull(sadrzaj);
        ArgumentNullException.ThrowIfNull(pdf);

        // Overwrites whatever the caller set, so these fields always agree with what Procitaj
        // later checks.
        sadrzaj.Verzija = Verzija;
        sadrzaj.PdfNaziv = PdfNazivZa(sadrzaj.UtakmicaId);
        sadrzaj.PdfBase64 = Convert.ToBase64String(pdf);
        sadrzaj.PdfSha256 = Convert.ToHexStringLower(SHA256.HashData(pdf));

        // The HMAC covers these exact UTF-8 bytes, not the base64 text. Procitaj decodes the
        // base64 before verifying.
        var sadrzajBytes = JsonSerializer.SerializeToUtf8Bytes(sadrzaj);
        var omotac = new Omotac
        {
            Format = Format,
            Verzija = Verzija,
            Sadrzaj = Convert.ToBase64String(sadrzajBytes),
            Hmac = Convert.ToBase64String(HMACSHA256.HashData(IzvediKljuc(apiKljuc), sadrzajBytes)),
        };
        return JsonSerializer.SerializeToUtf8Bytes(omotac);
    }

    /// <summary>
    /// Čita i validira .dzx. <paramref name="apiKljucevi"/> su svi ključevi kojima fajl
    /// može biti potpisan; dovoljno je da jedan od njih odgovara potpisu.
    /// </summary>
    public static DzxRezultat Procitaj(byte[] fajl, IEnumerable<string> apiKljucevi)
    {
        Omotac? omotac;
        byte[] sadrzajBytes, hmacBytes;
        try
        {
            omotac = JsonSerializer.Deserialize<Omotac>(fajl);
            // A missing "format" keeps its default "" and is rejected here.
            if (omotac == null || omotac.Format != Format)
                return DzxRezultat.Odbij("Fajl nije izvoz zapisnika (.dzx).");
            if (omotac.Verzija != Verzija)
                return DzxRezultat.Odbij($"Nepodržana verzija fajla ({omotac.Verzija}).");
            sadrzajBytes = Convert.FromBase64String(omotac.Sadrzaj);
            hmacBytes = Convert.FromBase64String(omotac.Hmac);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentNullException)
        {
            return DzxRezultat.Odbij("Neispravan format fajla.");
        }

        var potpisan = false;
        // Every key is tried, with no early exit on a match. Whitespace-only keys are skipped, so
        // IzvediKljuc cannot throw here. With no usable key, potpisan stays false and the file is
        // rejected.
        foreach (var apiKljuc in apiKljucevi)
        {
            if (string.IsNullOrWhiteSpace(apiKljuc)) continue;
            var ocekivano = HMACSHA256.HashData(IzvediKljuc(apiKljuc), sadrzajBytes);
            // Compares in fixed time. A wrong-length hmac simply fails the check.
            potpisan |= hmacBytes.Length == ocekivano.Length && CryptographicOperations.FixedTimeEquals(ocekivano, hmacBytes);
        }
        if (!potpisan)
            return DzxRezultat.Odbij("Fajl je izmenjen ili nije napravljen ovim sistemom.");

        DzxSadrzaj? sadrzaj;
        byte[] pdf;
        try
        {
            // Content is parsed only after the signature has passed.
            sadrzaj = JsonSerializer.Deserialize<DzxSadrzaj>(sadrzajBytes);
            if (sadrzaj == null) return DzxRezultat.Odbij("Neispravan sadržaj fajla.");
            pdf = Convert.FromBase64String(sadrzaj.PdfBase64);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return DzxRezultat.Odbij("Neispravan sadržaj fajla.");
        }

        // Napravi writes version 1 to both the content and the envelope, so they must match.
        if (sadrzaj.Verzija != omotac.Verzija)
            return DzxRezultat.Odbij("Neispravan sadržaj fajla (verzija).");

        // The sync package must belong to the same match, e.g. UtakmicaId 42 requires
        // Sync.UtakmicaId 42.
        if (sadrzaj.UtakmicaId <= 0 || sadrzaj.Sync == null || sadrzaj.Sync.UtakmicaId != sadrzaj.UtakmicaId)
            return DzxRezultat.Odbij("Neispravan sadržaj fajla (utakmica).");

        // A missing events list becomes empty so callers can enumerate it without a null check.
        sadrzaj.Sync.DogadjajiDto ??= [];

        // For match 42 the name must be exactly "zapisnik-42.pdf".
        if (!string.Equals(sadrzaj.PdfNaziv, PdfNazivZa(sadrzaj.UtakmicaId), StringComparison.Ordinal))
            return DzxRezultat.Odbij("Neispravan naziv PDF zapisnika u fajlu.");

        // An empty PDF is rejected outright. Otherwise the hash is recomputed and compared to the
        // stored one.
        if (pdf.Length == 0 || !string.Equals(Convert.ToHexStringLower(SHA256.HashData(pdf)), sadrzaj.PdfSha256, StringComparison.Ordinal))
            return DzxRezultat.Odbij("PDF zapisnik u fajlu je oštećen.");

        return new DzxRezultat(sadrzaj, pdf, null);
    }

    private static byte[] IzvediKljuc(string apiKljuc)
    {
        // Surrounding whitespace is trimmed, so " key " and "key" derive the same 32-byte key. A
        // null key counts as empty and throws.
        var ikm = Encoding.UTF8.GetBytes((apiKljuc ?? "").Trim());
        if (ikm.Length == 0)
            throw new InvalidOperationException("API ključ nije podešen.");
        // No salt is passed, so the info label is the only thing separating this key from other
        // uses of the API key.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, null, Encoding.UTF8.GetBytes(KljucInfo));
    }

    private sealed class Omotac
    {
        [JsonPropertyName("verzija")] public int Verzija { get; set; }
        [JsonPropertyName("format")] public string Format { get; set; } = "";
        [JsonPropertyName("sadrzaj")] public string Sadrzaj { get; set; } = "";
        [JsonPropertyName("hmac")] public string Hmac { get; set; } = "";
    }
}
