/*
 * Tests of the local database against real files: preparing an encrypted database from nothing,
 * encrypting a plain database of an older model and adding its missing columns, moving aside a
 * database whose key cannot be opened, writing, cancelling and restoring events through
 * DogadjajRepository, reporting unsent data, and the automatic archive. Most tests start with
 * EnsureDatabaseExistsAsync, and the helpers open their own short-lived LocalDbContext, so
 * assertions read what was written to the file.
 */
using App.Logging;
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Model;
using Microsoft.EntityFrameworkCore;

namespace DigitalniZapisnik.Tests;

public class BazaTests : SaBazom
{
    /// <summary>
    /// A fresh context on each call, so the count reflects resets and archiving done in between.
    /// </summary>
    private static int BrojUtakmica()
    {
        using var db = new LocalDbContext();
        return db.Utakmice.Count();
    }

    /// <summary>
    /// Default id 5101 is the UtakmicaId that the event tests insert against, and clubs 11 and 12
    /// are the home and guest clubs.
    /// </summary>
    private static void UpisiUtakmicu(int id = 5101, bool zavrsena = false)
    {
        using var db = new LocalDbContext();
        db.Utakmice.Add(new Utakmica { Id = id, DomacinKlubId = 11, GostKlubId = 12, IsFinished = zavrsena });
        db.SaveChanges();
    }

    [Fact]
    public async Task PripremaOdNicega_DajeSifrovanuBazuKojuKontekstOtvara()
    {
        // A null result means no warning; the seeded event types are checked as the full sorted
        // list of eight Ids.
        Assert.Null(await DatabaseHelper.EnsureDatabaseExistsAsync());

        Assert.True(File.Exists(DatabaseHelper.DbPath));
        Assert.False(DatabaseHelper.ImaPlainZaglavlje(DatabaseHelper.DbPath));
        Assert.True(LocalDbKeyStore.KeyExists());
        using var db = new LocalDbContext();
        Assert.Equal(["CK", "G", "I", "IBPZ", "ISPZ", "PP", "TO", "ZK"], db.Set<TipDogadjaja>().Select(t => t.Id).OrderBy(t => t).ToArray());
    }

    [Fact]
    public async Task PlainBazaStarijeVerzije_SeSifrujeSaIstimRedovimaIDobijaNoveKolone()
    {
        // A plain database left by an older version: no key, and Utakmice of the older model.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabaseHelper.DbPath)!);
        // A key is made only so that a context can produce the current schema script; the key file
        // is then deleted and the connection string reset, leaving a database folder with no key.
        LocalDbKeyStore.CreateKey();
        string sema;
        using (var db = new LocalDbContext())
            sema = db.Database.GenerateCreateScript();
        File.Delete(LocalDbKeyStore.GetKeyFilePath());
        DbConnectionFactory.ResetConnectionString();

        var id = Guid.NewGuid();
        using (var plain = DbConnectionFactory.CreateConnectionFor(DatabaseHelper.DbPath, false))
        {
            plain.Open();
            using var cmd = plain.CreateCommand();
            // The current schema, then StariModel drops the three newer Utakmice columns, then one
            // match and one goal row are inserted through the plain connection.
            cmd.CommandText = sema + StariModel + "INSERT INTO Utakmice (Id, Kolo, RedniBroj, DomacinKlubId, GostKlubId, Sezona, Kategorija, DomacinKlubNaziv, GostKlubNaziv, Mesto, TipTakmicenja, IsFinished, IsFinishedSynced) " +
                              "VALUES (5101, 7, 31, 11, 12, '', '', 'VK Sava', 'VK Dunav', 'Beograd', '', 0, 0);" +
                              "INSERT INTO Dogadjaji (Id, UtakmicaId, Team, TipDogadjajaId, ActorType, Period, Vreme, IsSynced, IsCanceled, CreatedAt) " +
                              "VALUES ($id, 5101, 1, 'G', 1, 2, 300, 0, 0, '2027-01-16 18:20:00');";
            // The Guid goes in as upper-case text; the assertion further down reads it back equal
            // to id.
            cmd.Parameters.AddWithValue("$id", id.ToString().ToUpperInvariant());
            cmd.ExecuteNonQuery();
        }
        Assert.True(DatabaseHelper.ImaPlainZaglavlje(DatabaseHelper.DbPath));

        // Seeing the plain header, preparation encrypts the file keeping the same rows and adds
        // the dropped columns, which read back as null.
        Assert.Null(await DatabaseHelper.EnsureDatabaseExistsAsync());

        Assert.False(DatabaseHelper.ImaPlainZaglavlje(DatabaseHelper.DbPath));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(DatabaseHelper.DbPath)!, "*.plain.bak"));
        using var sifrovana = new LocalDbContext();
        var utakmica = sifrovana.Utakmice.Single();
        Assert.Equal(("VK Sava", "Beograd", 7), (utakmica.DomacinKlubNaziv, utakmica.Mesto, utakmica.Kolo));
        Assert.Equal((null, null, null), (utakmica.CodeUtakmice, utakmica.KrajUtakmice, utakmica.IzvezenoAt));
        var gol = sifrovana.Dogadjaji.Single();
        Assert.Equal((id, 2, 300), (gol.Id, gol.Period, gol.Vreme));

        // An encrypted database of the older model gets the columns as well.
        using (var stara = DbConnectionFactory.CreateConnection())
        {
            stara.Open();
            using var cmd = stara.CreateCommand();
            cmd.CommandText = StariModel;
            cmd.ExecuteNonQuery();
        }
        Assert.Null(await DatabaseHelper.EnsureDatabaseExistsAsync());
        using var dopunjena = new LocalDbContext();
        // Reading CodeUtakmice without error shows the dropped column was added back.
        Assert.Null(dopunjena.Utakmice.Single().CodeUtakmice);
    }

    private const string StariModel =
        "ALTER TABLE Utakmice DROP COLUMN KrajUtakmice; ALTER TABLE Utakmice DROP COLUMN CodeUtakmice; ALTER TABLE Utakmice DROP COLUMN IzvezenoAt;";

    /// <summary>
    /// In both cases the database is moved to a cube_dz.db.*.lost file named in the warning, the
    /// key file is moved to cube_dz.dpapi.*.lost only when it still existed, and a new empty
    /// database takes its place.
    /// </summary>
    [Theory]
    [InlineData(false)] // key file there, but wrapped for another user
    [InlineData(true)]  // key file gone
    public async Task KljucKojiSeNeOtvara_SklanjaBazuIDajeUpozorenjeINovuBazu(bool obrisiKljuc)
    {
        await DatabaseHelper.EnsureDatabaseExistsAsync();
        UpisiUtakmicu();
        // Connections are closed before the key file is deleted or the user is changed.
        DatabaseHelper.CloseAllConnections();

        if (obrisiKljuc) File.Delete(LocalDbKeyStore.GetKeyFilePath());
        else PostaviKorisnika("drugi-korisnik");

        var upozorenje = await DatabaseHelper.EnsureDatabaseExistsAsync();

        Assert.NotNull(upozorenje);
        var folder = Path.GetDirectoryName(DatabaseHelper.DbPath)!;
        var sklonjena = Assert.Single(Directory.GetFiles(folder, "cube_dz.db.*.lost"));
        Assert.Contains(Path.GetFileName(sklonjena), upozorenje);
        Assert.Equal(obrisiKljuc ? 0 : 1, Directory.GetFiles(folder, "cube_dz.dpapi.*.lost").Length);
        Assert.Equal(0, BrojUtakmica());
    }

    [Fact]
    public async Task DogadjajRepository_UpisujePonistavaVracaINavodi()
    {
        await DatabaseHelper.EnsureDatabaseExistsAsync();
        UpisiUtakmicu();
        var repo = new DogadjajRepository();
        int promene = 0;
        // The four repository writes below raise Changed four times in total.
        repo.Changed += () => promene++;

        await repo.InsertDogadjajAsync(new Dogadjaj { UtakmicaId = 5101, Team = 1, ActorType = 1, ActorId = 1103, TipDogadjajaId = "G", Period = 1, Vreme = 400 });
        var upisan = Assert.Single(await repo.GetDogadjajiByUtakmicaAsync(5101));
        Assert.False(upisan.IsSynced);

        // Marks the event synced directly in the table, as if it had been sent.
        using (var db = new LocalDbContext())
            await db.Dogadjaji.ExecuteUpdateAsync(s => s.SetProperty(d => d.IsSynced, true));

        // An update carrying only Id and IsCanceled cancels the event, and cancelled events are
        // left out of GetDogadjajiByUtakmicaAsync.
        await repo.UpdateDogadjajAsync(new Dogadjaj { Id = upisan.Id, IsCanceled = true });
        Assert.Empty(await repo.GetDogadjajiByUtakmicaAsync(5101));

        await repo.UpdateDogadjajAsync(new Dogadjaj { Id = upisan.Id, IsCanceled = false });
        var vracen = Assert.Single(await repo.GetDogadjajiByUtakmicaAsync(5101));
        // Restoring clears IsSynced and sets UpdatedAt, so the change goes to the server again.
        Assert.False(vracen.IsSynced);
        Assert.NotNull(vracen.UpdatedAt);

        // A synced event that is cancelled goes to the server again.
        using (var db = new LocalDbContext())
            await db.Dogadjaji.ExecuteUpdateAsync(s => s.SetProperty(d => d.IsSynced, true));
        // FlagAsCanceled both cancels the event and clears IsSynced.
        await repo.FlagAsCanceledAsync(upisan.Id);
        using (var db = new LocalDbContext())
            Assert.Equal((true, false), db.Dogadjaji.AsEnumerable().Select(d => (d.IsCanceled, d.IsSynced)).Single());
        Assert.Equal(4, promene);

        // A reset removes the events and the match.
        await DatabaseHelper.ResetDatabaseAsync();
        Assert.Equal(0, await repo.GetDogadjajCountAsync());
        Assert.Equal(0, BrojUtakmica());
    }

    [Fact]
    public async Task Nesinhronizovano_UTokuZavrsenaNeposlataIIzvezena()
    {
        await DatabaseHelper.EnsureDatabaseExistsAsync();
        UpisiUtakmicu();
        Assert.False(await DatabaseHelper.JeUtakmicaUTokuAsync()); // imported, nothing entered yet

        // Any entered event puts the match in progress; the 1 in the record matches the single
        // unsynced event, with false and null while the match is unfinished.
        await new DogadjajRepository().InsertDogadjajAsync(new Dogadjaj { UtakmicaId = 5101, Team = 2, ActorType = 1, ActorId = 1203, TipDogadjajaId = "I", Period = 1, Vreme = 200 });
        Assert.True(await DatabaseHelper.JeUtakmicaUTokuAsync());
        Assert.Equal(new NesinhronizovaniPodaci(1, false, null), await DatabaseHelper.GetNesinhronizovanoAsync());

        using (var db = new LocalDbContext())
            await db.Utakmice.ExecuteUpdateAsync(s => s.SetProperty(u => u.IsFinished, true));
        // Once finished the match is no longer in progress, and the record carries true and match
        // id 5101, which makes Postoje true.
        Assert.False(await DatabaseHelper.JeUtakmicaUTokuAsync());
        var zavrsena = await DatabaseHelper.GetNesinhronizovanoAsync();
        Assert.Equal(new NesinhronizovaniPodaci(1, true, 5101), zavrsena);
        Assert.True(zavrsena.Postoje);

        // Setting IzvezenoAt makes Postoje false although the event is still unsynced.
        using (var db = new LocalDbContext())
            await db.Utakmice.ExecuteUpdateAsync(s => s.SetProperty(u => u.IzvezenoAt, DateTime.Now));
        Assert.False((await DatabaseHelper.GetNesinhronizovanoAsync()).Postoje);
    }

    [Fact]
    public async Task AutomatskaArhiva_SamoBezNeposlatog_PraviNovuPraznuBazu()
    {
        await DatabaseHelper.EnsureDatabaseExistsAsync();
        UpisiUtakmicu(zavrsena: true);
        Assert.False(await DatabaseHelper.MozeAutomatskaArhivaAsync()); // end of match not sent yet

        using (var db = new LocalDbContext())
            await db.Utakmice.ExecuteUpdateAsync(s => s.SetProperty(u => u.IsFinishedSynced, true));
        Assert.True(await DatabaseHelper.MozeAutomatskaArhivaAsync());

        // The archive is a separate file; afterwards a new empty database is in place with its
        // eight event types seeded again.
        var arhiva = await DatabaseHelper.ArhivirajNekompatibilnuAsync();

        Assert.True(File.Exists(arhiva));
        Assert.NotEqual(DatabaseHelper.DbPath, arhiva);
        Assert.Equal(0, BrojUtakmica());
        using var nova = new LocalDbContext();
        Assert.Equal(8, nova.Set<TipDogadjaja>().Count());
    }
}
