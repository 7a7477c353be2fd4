/*
 * Stand-in of the federation server: a small working replacement of the four endpoints the
 * program calls, bound to 127.0.0.1 on the port of appsettings.json. Matches come from
 * utakmice.json and are handed out signed the way the program checks them (canonical JSON,
 * ECDSA P-256 / SHA-256, IEEE P1363, base64url) with the private key kept here. Synced events and
 * uploaded scoresheets are held in memory for the life of the process; a match whose end was
 * received is locked. Every request must carry the program's X-Secret-Key.
 */
using System.Collections.Concurrent;
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Canonical;
using Shared.Contracts;

namespace FederationServer;

public sealed record ZavrsenaUtakmica(string? KrajUtakmice, string PdfNaziv, byte[] Pdf);

/// <summary>Šta je server primio: događaji po utakmici (po Id-u) i završene utakmice.</summary>
public sealed class StanjeServera
{
    public ConcurrentDictionary<int, ConcurrentDictionary<Guid, DogadjajDto>> Dogadjaji { get; } = new();
    public ConcurrentDictionary<int, ZavrsenaUtakmica> Zavrsene { get; } = new();
}

public static class Server
{
    public static WebApplication Napravi(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var config = builder.Configuration;
        builder.Services.AddSingleton<StanjeServera>();

        var app = builder.Build();
        var stanje = app.Services.GetRequiredService<StanjeServera>();
        var secretKey = config["SecretKey"] ?? "";

        var utakmice = JsonSerializer.Deserialize<Dictionary<string, UtakmicaDto>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, config["DataFile"]!)),
            new JsonSerializerOptions(JsonSerializerOptions.Web) { ReadCommentHandling = JsonCommentHandling.Skip })!;

        var kljuc = ECDsa.Create();
        kljuc.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, config["PrivateKeyFile"]!)));
        var javniPem = kljuc.ExportSubjectPublicKeyInfoPem() + "\n";
        var keyId = Otisak(javniPem);

        app.Use(async (context, next) =>
        {
            if (!string.Equals(context.Request.Headers["X-Secret-Key"], secretKey, StringComparison.Ordinal))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapGet("api/utakmica/{code}", (string code) =>
        {
            if (!utakmice.TryGetValue(code.ToUpperInvariant(), out var izvor))
                return Results.NotFound();

            // Kopija iz fajla, sa podacima paketa i potpisom nad kanonskim JSON-om.
            var dto = JsonSerializer.Deserialize<UtakmicaDto>(JsonSerializer.Serialize(izvor))!;
            dto.KeyId = keyId;
            dto.MatchToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            dto.IssuedAtUtc = DateTime.UtcNow;
            dto.LockStatus = (byte)(stanje.Zavrsene.ContainsKey(dto.Id) ? 1 : 0);

            var kanonski = Encoding.UTF8.GetBytes(CanonicalJson.Serialize(CanonicalBuilder.From(dto)));
            lock (kljuc)
                dto.Signature = Base64Url.EncodeToString(kljuc.SignData(kanonski, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
            return Results.Ok(dto);
        });

        app.MapPost("api/Dogadjaj/sync", (SyncDto sync) =>
        {
            if (stanje.Zavrsene.ContainsKey(sync.UtakmicaId))
                return Results.StatusCode(StatusCodes.Status423Locked);

            var dogadjaji = stanje.Dogadjaji.GetOrAdd(sync.UtakmicaId, _ => new());
            foreach (var d in sync.DogadjajiDto)
                dogadjaji[d.Id] = d;
            return Results.Ok();
        });

        app.MapPost("api/Utakmica/end-game", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var fajl = form.Files["file"];
            if (!int.TryParse(form["utakmicaId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var utakmicaId) || fajl == null)
                return Results.BadRequest();

            using var pdf = new MemoryStream();
            await fajl.CopyToAsync(pdf);
            return stanje.Zavrsene.TryAdd(utakmicaId, new ZavrsenaUtakmica(form["krajUtakmice"].FirstOrDefault(), fajl.FileName, pdf.ToArray()))
                ? Results.Ok()
                : Results.Conflict();
        }).DisableAntiforgery();

        app.MapGet("api/crypto/public-key", () => new PublicKeyResponse
        {
            KeyId = keyId,
            PublicPem = javniPem,
            CreatedAtUtc = DateTime.UtcNow
        });

        return app;
    }

    /// <summary>
    /// Otisak javnog ključa kao ga program računa: SHA-256 nad PEM tekstom sa LF krajevima redova
    /// i jednim završnim LF, base64url bez dopune.
    /// </summary>
    private static string Otisak(string pem)
    {
        var tekst = pem.TrimStart('\uFEFF').Trim().Replace("\r\n", "\n").Replace("\r", "\n").TrimEnd('\n') + "\n";
        return Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(tekst)));
    }

    public static void Main(string[] args) => Napravi(args).Run();
}
