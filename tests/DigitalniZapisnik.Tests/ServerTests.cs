/*
 * Runs the app's client code against the in-process federation server. The tests check that a
 * downloaded match is signed with the embedded key, that the stored snapshot detects a local edit,
 * and that the canonical JSON and event hash stay the same across cultures. Other tests cover API
 * errors, a full sync pass with events, cancellation and the finished match with its PDF, the
 * locked-match and offline outcomes, the public key download, and the round trip and tamper checks
 * of the Dzx file.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using App.Logging;
using Common;
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Services;
using Microsoft.EntityFrameworkCore;
using Shared.Canonical;
using Shared.Contracts;
using Shared.Helper;
using Shared.Izvoz;

namespace DigitalniZapisnik.Tests;

public class ServerTests : SaBazom
{
    /// <summary>A context that reports when it is disposed.</summary>
    private sealed class Zatvaran(Action zatvoren) : LocalDbContext
    {
        public override void Dispose()
        {
            base.Dispose();
            zatvoren();
        }
    }

    /// <summary>Runs one sync pass and returns the status it ends with.</summary>
    private static async Task<SyncProgress> ProlazAsync(SyncService sync)
    {
        // Running continuations asynchronously keeps the awaiting test code from running inside
        // the SyncStatusChanged raise.
        var kraj = new TaskCompletionSource<SyncProgress>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Syncing is an intermediate state; the first report in any other state ends the pass.
        Action<SyncProgress> kadStigne = p => { if (p.State != SyncState.Syncing) kraj.TrySetResult(p); };
        sync.SyncStatusChanged += kadStigne;
        sync.Start();
        // A pass that never reports a final state fails after 30 seconds instead of hanging the
        // run.
        var rezultat = await kraj.Task.WaitAsync(TimeSpan.FromSeconds(30));
        sync.SyncStatusChanged -= kadStigne;
        return rezultat;
    }

    [Fact]
    public async Task PreuzetPaket_PotpisanUgradjenimKljucem_ProlaziProveruDokSeLiceNePromeni()
    {
        await using var server = await ServerFederacije.PokreniAsync();
        await DatabaseHelper.EnsureDatabaseExistsAsync();

        var dto = await server.Api().GetUtakmicaAsync("ABC123");

        Assert.NotNull(dto);
        Assert.Equal(EmbeddedPublicKey.ComputeKeyFingerprint(), dto.KeyId);
        // The signature is checked over canonical JSON rebuilt locally from the DTO; greska
        // becomes the assertion message if the check fails.
        Assert.True(JsonSignatureVerifier.VerifyCanonicalJson(EmbeddedPublicKey.ReadPem(), CanonicalJson.Serialize(CanonicalBuilder.From(dto)), dto.Signature, out var greska), greska);

        await UveziAsync(dto, "ABC123");
        using (var db = new LocalDbContext())
            Assert.True(IntegrityGuard.VerifySnapshot(db, db.MatchSnapshot.Single()));

        using (var db = new LocalDbContext())
            await db.UtakmicaSluzbenaLica.Where(s => s.Id == 903).ExecuteUpdateAsync(s => s.SetProperty(x => x.Prezime, "Drugi"));
        using (var db = new LocalDbContext())
            Assert.False(IntegrityGuard.VerifySnapshot(db, db.MatchSnapshot.Single()));

        // The canonical form does not depend on the culture: "Lj" is one letter in sr-Latn-RS, not in sr-Cyrl-RS.
        (dto.SluzbenaLica[0].Prezime, dto.SluzbenaLica[1].Prezime) = ("Lukić", "Ljubić");
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("sr-Latn-RS");
        var naServeru = CanonicalJson.Serialize(CanonicalBuilder.From(dto));
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("sr-Cyrl-RS");
        Assert.Equal(naServeru, CanonicalJson.Serialize(CanonicalBuilder.From(dto)));

        // So is the event hash: hr-HR writes the -1 of an event with no actor with its own minus sign.
        var bezAktera = new[] { new DogadjajDto { TipDogadjajaId = "T" } };
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var invarijantno = DogadjajHash.ComputeHex(bezAktera);
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("hr-HR");
        Assert.Equal(invarijantno, DogadjajHash.ComputeHex(bezAktera));
    }

    [Fact]
    public async Task GetUtakmica_NepoznatKodJeNull_OdbijenKljucJeGreskaSaStatusom()
    {
        await using var server = await ServerFederacije.PokreniAsync();
        var api = server.Api();

        Assert.Null(await api.GetUtakmicaAsync("NEMA00"));

        // DefaultRequestHeaders.Add appends a value, so the existing key is removed first to send
        // only the new one.
        api.Client.DefaultRequestHeaders.Remove("X-Secret-Key");
        api.Client.DefaultRequestHeaders.Add("X-Secret-Key", "drugi-kljuc");
        // ThrowsAsync requires exactly Exception, not a subclass; the status code must appear in
        // its message.
        var greska = await Assert.ThrowsAsync<Exception>(() => api.GetUtakmicaAsync("ABC123"));
        Assert.Contains("401", greska.Message);
    }

    [Fact]
    public async Task Sync_SaljeDogadjaje_PaZavrsetakSaPdfZapisnikom()
    {
        await using var server = await ServerFederacije.PokreniAsync();
        await UveziSaServeraAsync(server);
        await UpisiAsync(1, 1, 1103, "G", 1, 400);
        await UpisiAsync(2, 1, 1203, "I", 1, 300);
        // A context factory is passed so each step of the pass opens and disposes its own context;
        // 5101 is the match to sync.
        var sync = new SyncService(() => new LocalDbContext(), server.Api(), 5101);

        Assert.Equal(SyncState.UpToDate, (await ProlazAsync(sync)).State);
        Assert.Equal(2, server.Stanje.Dogadjaji[5101].Count);

        // A cancelled event goes again and replaces the copy on the server; then the end of match.
        var repo = new DogadjajRepository();
        var isklucenje = (await repo.GetDogadjajiByUtakmicaAsync(5101)).Single(d => d.TipDogadjajaId == "I");
        await repo.UpdateDogadjajAsync(new() { Id = isklucenje.Id, IsCanceled = true });
        var kraj = new DateTime(2027, 1, 16, 19, 25, 0);
        using (var db = new LocalDbContext())
            await db.Utakmice.ExecuteUpdateAsync(s => s.SetProperty(u => u.IsFinished, true).SetProperty(u => u.KrajUtakmice, kraj));
        // LocalApplicationData follows XDG_DATA_HOME, so this path lies inside Folder, where the
        // pass reads zapisnik-5101.pdf.
        var pdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DigitalniZapisnik", "Zapisnici", "zapisnik-5101.pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(pdf)!);
        await File.WriteAllBytesAsync(pdf, [0x25, 0x50, 0x44, 0x46, 1, 2, 3]);

        var status = await ProlazAsync(sync);

        Assert.Equal((SyncState.UpToDate, 0), (status.State, status.PendingCount));
        // Still 2: the cancelled event replaced its server copy instead of adding a third.
        Assert.Equal(2, server.Stanje.Dogadjaji[5101].Count);
        Assert.True(server.Stanje.Dogadjaji[5101][isklucenje.Id].IsCanceled);
        var zavrsena = server.Stanje.Zavrsene[5101];
        Assert.Equal(await File.ReadAllBytesAsync(pdf), zavrsena.Pdf);
        // The end time arrives as local ISO text without an offset.
        Assert.Equal("2027-01-16T19:25:00", zavrsena.KrajUtakmice);
        using var provera = new LocalDbContext();
        Assert.True(provera.Utakmice.Single().IsFinishedSynced);
        Assert.All(provera.Dogadjaji, d => Assert.True(d.IsSynced));
    }

    [Fact]
    public async Task Sync_ZakljucanaUtakmica_Daje423Put()
    {
        await using var server = await ServerFederacije.PokreniAsync();
        await UveziSaServeraAsync(server);
        // Recording the match as finished on the server locks it before any event is sent.
        server.Stanje.Zavrsene[5101] = new("2027-01-16T19:25:00", "zapisnik-5101.pdf", [1]);
        await UpisiAsync(1, 1, 1103, "G", 4, 10);

        var status = await ProlazAsync(new SyncService(() => new LocalDbContext(), server.Api(), 5101));

        // The pass ends in Error: the local match is marked finished and finished-synced, the
        // event stays unsynced, and the server holds no events for 5101.
        Assert.Equal((SyncState.Error, "Utakmica je zaključana na serveru."), (status.State, status.Message));
        using var db = new LocalDbContext();
        var utakmica = db.Utakmice.Single();
        Assert.True(utakmica.IsFinished && utakmica.IsFinishedSynced);
        Assert.False(db.Dogadjaji.Single().IsSynced);
        Assert.False(server.Stanje.Dogadjaji.ContainsKey(5101));
    }

    [Fact]
    public async Task Sync_ServerNeOdgovara_DajeOfflineSaBrojemNeposlatih()
    {
        await UveziSaServeraAsync();
        await UpisiAsync(1, 1, 1103, "G", 1, 400);
        await UpisiAsync(1, 1, 1104, "G", 2, 100);

        // A port is reserved and released at once, so nothing listens on it and connections are
        // refused.
        var ugasen = new TcpListener(IPAddress.Loopback, 0);
        ugasen.Start();
        var port = ((IPEndPoint)ugasen.LocalEndpoint).Port;
        ugasen.Stop();
        var api = new ApiClientService();
        api.Client.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        var zatvoreni = new SemaphoreSlim(0);
        // Each context the pass opens releases the semaphore once when it is disposed.
        var sync = new SyncService(() => new Zatvaran(() => zatvoreni.Release()), api, 5101);

        var status = await ProlazAsync(sync);
        sync.Stop();
        // After reporting Offline the pass still reads the database (its third context) to decide on
        // a retry; the folder is removed only once that read is done.
        for (var i = 0; i < 3; i++)
            Assert.True(await zatvoreni.WaitAsync(TimeSpan.FromSeconds(30)));

        // PendingCount 2 counts both events written above, since neither reached a server.
        Assert.Equal((SyncState.Offline, 2, "NEMA INTERNETA"), (status.State, status.PendingCount, status.Message));
    }

    [Fact]
    public async Task PublicKeyClient_PreuzimaKljucServera()
    {
        await using var server = await ServerFederacije.PokreniAsync();

        var (keyId, pem) = await new PublicKeyClient(server.Api().Client).FetchPublicKeyAsync(CancellationToken.None);

        Assert.Equal(EmbeddedPublicKey.ComputeKeyFingerprint(), keyId);
        using var preuzet = ECDsa.Create();
        using var ugradjen = ECDsa.Create();
        preuzet.ImportFromPem(pem);
        ugradjen.ImportFromPem(EmbeddedPublicKey.ReadPem());
        // The keys are compared as DER SubjectPublicKeyInfo, so PEM line breaks or headers cannot
        // cause a mismatch.
        Assert.Equal(ugradjen.ExportSubjectPublicKeyInfo(), preuzet.ExportSubjectPublicKeyInfo());
    }

    [Fact]
    public void Dzx_NapravljenSeCita_IzmenjenBajtSeOdbija()
    {
        var pdf = new byte[] { 0x25, 0x50, 0x44, 0x46, 9, 8, 7 };
        var sadrzaj = new DzxSadrzaj
        {
            UtakmicaId = 5101,
            CodeUtakmice = "ABC123",
            KrajUtakmice = "2027-01-16T19:25:00",
            Sync = new SyncDto { UtakmicaId = 5101, DogadjajiDto = [new DogadjajDto { Id = Guid.NewGuid(), TipDogadjajaId = "G", Period = 1, Vreme = 400 }] }
        };

        var fajl = DzxFajl.Napravi(sadrzaj, pdf, "kljuc");
        // Procitaj tries each key in the list; "drugi" does not match, and "kljuc", the key used
        // by Napravi, does.
        var procitan = DzxFajl.Procitaj(fajl, ["drugi", "kljuc"]);

        Assert.True(procitan.Uspeh, procitan.Greska);
        Assert.Equal(pdf, procitan.Pdf);
        Assert.Single(procitan.Sadrzaj!.Sync.DogadjajiDto);

        var izmenjen = (byte[])fajl.Clone();
        // Flipping the lowest bit of the middle byte must make the read fail, as must reading with
        // only a wrong key.
        izmenjen[fajl.Length / 2] ^= 0x01;
        Assert.False(DzxFajl.Procitaj(izmenjen, ["kljuc"]).Uspeh);
        Assert.False(DzxFajl.Procitaj(fajl, ["drugi"]).Uspeh);
    }
}
