/*
 * Test fixtures: SaBazom gives each test an isolated profile, and ServerFederacije runs the
 * federation server in this process. SaBazom creates a temporary Folder and points XDG_CONFIG_HOME
 * and XDG_DATA_HOME into it, so the app's database, files and settings all land there. Its Dispose
 * closes the database connections and deletes the folder. Its helpers store a match either from a
 * DTO or by fetching code ABC123 from a ServerFederacije, and insert events for match 5101.
 * ServerFederacije starts the server on a free loopback port, hands out API clients aimed at it,
 * and exposes its state for seeding and checks. Test parallelization is off for the assembly
 * because environment variables and the current culture are shared by the whole process.
 */
using System.Security.Cryptography;
using System.Text;
using App.Logging;
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Model;
using DigitalniZapisnik.App.Services;
using FederationServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Shared.Canonical;
using Shared.Contracts;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DigitalniZapisnik.Tests;

/// <summary>
/// Each test gets its own user profile: LocalApplicationData (database, key, log, PDFs) and
/// ApplicationData (the DPAPI stand-in's user secret) point into a fresh temporary folder.
/// </summary>
public abstract class SaBazom : IDisposable
{
    /// <summary>
    /// Created while the fields initialize, so the folder exists before the constructor sets
    /// environment variables inside it.
    /// </summary>
    protected readonly string Folder = Directory.CreateTempSubdirectory("dz-test-").FullName;

    protected SaBazom()
    {
        // Config folder is Folder/korisnik; calling PostaviKorisnika with another name switches to
        // a sibling folder, while the data folder set next stays the same.
        PostaviKorisnika("korisnik");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Folder, "data")).FullName);
        // The connection string is reset after the variables are set and again on each profile
        // switch and on Dispose, so no path from an earlier state is reused.
        SqliteBootstrap.InitializeSqlite();
        DbConnectionFactory.ResetConnectionString();
    }

    protected void PostaviKorisnika(string ime)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Folder, ime)).FullName);
        DbConnectionFactory.ResetConnectionString();
    }

    public void Dispose()
    {
        // Connections are closed before the folder is deleted, because the database files inside
        // it are removed next.
        DatabaseHelper.CloseAllConnections();
        DbConnectionFactory.ResetConnectionString();
        Directory.Delete(Folder, recursive: true);
    }

    /// <summary>Stores a downloaded match the way ImportGame.InsertUtakmicaAsync does.</summary>
    protected static async Task<MatchSnapshot> UveziAsync(UtakmicaDto dto, string code)
    {
        // Resetting first means the snapshot written here is the only one, which is why callers
        // can read it with MatchSnapshot.Single().
        await DatabaseHelper.ResetDatabaseAsync();
        using var db = new LocalDbContext();
        // The hash is SHA-256 over the UTF-8 bytes of the canonical JSON, stored as Base64; a
        // later change to the stored match is meant to stop matching it.
        var canonicalJson = CanonicalJson.Serialize(CanonicalBuilder.From(dto));
        var snapshot = new MatchSnapshot
        {
            IssuedAtUtc = DateTime.SpecifyKind(dto.IssuedAtUtc, DateTimeKind.Utc),
            KeyId = dto.KeyId,
            MatchToken = dto.MatchToken,
            Signature = dto.Signature,
            UtakmicaId = dto.Id,
            SavedAtUtc = DateTime.UtcNow,
            CanonicalJson = canonicalJson,
            CanonicalSha256 = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalJson)))
        };
        // Snapshot and match are added to one context and written by a single SaveChangesAsync.
        db.MatchSnapshot.Add(snapshot);
        db.Utakmice.Add(new Utakmica
        {
            Id = dto.Id, RedniBroj = dto.RedniBroj, Sezona = dto.Sezona, Kategorija = dto.Kategorija,
            TipTakmicenja = dto.TipTakmicenja, Kolo = dto.Kolo, Datum = dto.Datum, Mesto = dto.Mesto, CodeUtakmice = code,
            DomacinKlubId = dto.DomacinKlub.Id, DomacinKlubNaziv = dto.DomacinKlub.Naziv,
            GostKlubId = dto.GostKlub.Id, GostKlubNaziv = dto.GostKlub.Naziv,
            Igraci = dto.Igraci.Select(i => new UtakmicaIgrac
            {
                Id = i.Id, UtakmicaKlubId = i.UtakmicaKlubId, Broj = i.Broj, Ime = i.Ime, Prezime = i.Prezime, Kapiten = i.Kapiten, Golman = i.Golman
            }).ToList(),
            SluzbenaLica = dto.SluzbenaLica.Select(s => new UtakmicaSluzbenoLice
            {
                Id = s.Id, UtakmicaKlubId = s.UtakmicaKlubId, Ime = s.Ime, Prezime = s.Prezime, Funkcija = s.Funkcija, FunkcijaId = s.FunkcijaId
            }).ToList()
        });
        await db.SaveChangesAsync();
        return snapshot;
    }

    /// <summary>Prepares the database as at start-up and imports match ABC123 from a stand-in started for it.</summary>
    protected static async Task UveziSaServeraAsync()
    {
        await using var server = await ServerFederacije.PokreniAsync();
        await UveziSaServeraAsync(server);
    }

    /// <summary>Prepares the database as at start-up and imports match ABC123 from the stand-in.</summary>
    protected static async Task UveziSaServeraAsync(ServerFederacije server)
    {
        await DatabaseHelper.EnsureDatabaseExistsAsync();
        // ABC123 is the code the server answers with a match; an unknown code returns null, as a
        // test in ServerTests shows.
        await UveziAsync((await server.Api().GetUtakmicaAsync("ABC123"))!, "ABC123");
    }

    /// <summary>
    /// Every event goes to match 5101, the Id of the imported ABC123. vreme is in seconds and is
    /// shown as mm:ss; for example, 425 becomes "07:05".
    /// </summary>
    protected static Task UpisiAsync(int team, int actorType, int? actorId, string tip, int period, int vreme) =>
        new DogadjajRepository().InsertDogadjajAsync(new Dogadjaj
        {
            UtakmicaId = 5101, Team = team, ActorType = actorType, ActorId = actorId, TipDogadjajaId = tip, Period = period, Vreme = vreme
        });
}

/// <summary>The federation stand-in from stubs/, started in this process on a free local port.</summary>
public sealed class ServerFederacije : IAsyncDisposable
{
    private readonly WebApplication _app;

    private ServerFederacije(WebApplication app) => _app = app;

    public static async Task<ServerFederacije> PokreniAsync()
    {
        // Port 0 lets the operating system pick a free port; after StartAsync, Urls reports the
        // port actually bound.
        var app = Server.Napravi(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new ServerFederacije(app);
    }

    /// <summary>
    /// The trailing slash makes relative request paths resolve under the server address rather than
    /// replacing its last segment.
    /// </summary>
    public Uri Adresa => new(_app.Urls.First() + "/");

    /// <summary>
    /// The state is resolved from the server's own container, so tests see and change the same
    /// object the endpoints use.
    /// </summary>
    public StanjeServera Stanje => _app.Services.GetRequiredService<StanjeServera>();

    /// <summary>
    /// Each call returns a new client, so a test can change its headers without affecting other
    /// clients.
    /// </summary>
    public ApiClientService Api()
    {
        var api = new ApiClientService();
        api.Client.BaseAddress = Adresa;
        return api;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
