/*
 * Location and lifecycle of the local database file. EnsureDatabaseExistsAsync is the start-up
 * step that joins the key store and the encryption migrator: it makes a key and an encrypted
 * database on first run, encrypts a plain database left by an older version, adds the columns that
 * the older model of Utakmice lacks, and sets aside a database whose key is lost. The other members answer the questions that import, the integrity
 * guard and the migrator ask about the stored match, and move the file aside when asked.
 */
using System.IO;
using System.Text;
using App.Logging;
using DigitalniZapisnik.App.Security;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace DigitalniZapisnik.App.Data
{
    public static class DatabaseHelper
    {
        /// <summary>
        /// Računa se pri svakom pozivu; ključ, log i rezervne kopije stoje u istom folderu.
        /// </summary>
        public static string DbPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DigitalniZapisnik",
            "cube_dz.db");

        private static readonly byte[] PlainZaglavlje = Encoding.ASCII.GetBytes("SQLite format 3\0");

        /// <summary>
        /// Vraća null, ili upozorenje koje App prikazuje korisniku.
        /// </summary>
        public static async Task<string?> EnsureDatabaseExistsAsync()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);

            string tag = DateTime.Now.ToString("yyyyMMddHHmmss");
            bool imaBazu = File.Exists(DbPath) && new FileInfo(DbPath).Length > 0;
            bool plain = imaBazu && ImaPlainZaglavlje(DbPath);
            string? upozorenje = null;

            LocalDbKljucStanje stanje = LocalDbKeyStore.GetKeyState();
            if (stanje != LocalDbKljucStanje.Postoji)
            {
                string? stariKljuc = stanje == LocalDbKljucStanje.NeMozeDaSeDesifruje
                    ? LocalDbKeyStore.RetireKeyFile(tag)
                    : null;

                // Šifrovana baza bez ključa ne može da se otvori: sklanja se, pravi se nova.
                if (imaBazu && !plain)
                {
                    string staraBaza = PreimenujUIzgubljene(tag);
                    imaBazu = false;
                    upozorenje = "Ključ lokalne baze nedostaje ili ne može da se dešifruje, pa lokalna baza ne može da se otvori.\n\n" +
                                 "Stara baza je sačuvana kao " + staraBaza +
                                 (stariKljuc != null ? ", a stari ključ kao " + stariKljuc : "") +
                                 ".\nNapravljena je nova prazna baza. Uvezite utakmicu kodom.";
                    FileLogger.Write($"Ključ lokalne baze: {stanje}. Baza sklonjena kao {staraBaza}, napravljena nova.");
                }

                LocalDbKeyStore.CreateKey();
                DbConnectionFactory.ResetConnectionString();
            }

            if (plain)
                await EncryptionMigrator.EncryptDatabaseAsync(tag);
            else if (!imaBazu)
                await NapraviBazuAsync();

            if (imaBazu)
                await DodajKoloneStarogModelaAsync();

            return upozorenje;
        }

        /// <summary>
        /// Stariji model utakmice nema ove kolone; takva utakmica se učitava sa praznim vrednostima.
        /// </summary>
        private static async Task DodajKoloneStarogModelaAsync()
        {
            using var connection = DbConnectionFactory.CreateConnection();
            await connection.OpenAsync();

            foreach (var kolona in new[] { "KrajUtakmice", "CodeUtakmice", "IzvezenoAt" })
            {
                if (await ColumnExistsAsync(connection, "Utakmice", kolona))
                    continue;

                using var command = connection.CreateCommand();
                command.CommandText = $"ALTER TABLE \"Utakmice\" ADD COLUMN \"{kolona}\" TEXT NULL;";
                await command.ExecuteNonQueryAsync();
                FileLogger.Write($"Lokalna baza: dodata kolona Utakmice.{kolona}.");
            }
        }

        private static async Task NapraviBazuAsync()
        {
            using var db = new LocalDbContext();
            await db.Database.EnsureCreatedAsync();
            await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode = WAL;");
            FileLogger.Write("Napravljena nova šifrovana lokalna baza.");
        }

        /// <summary>
        /// Pražnjenje pool-a oslobađa fajl baze (zamena, preimenovanje, gašenje).
        /// </summary>
        public static void CloseAllConnections()
        {
            SqliteConnection.ClearAllPools();
        }

        public static async Task<bool> ColumnExistsAsync(SqliteConnection connection, string table, string column)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM pragma_table_info($tabela) WHERE name = $kolona;";
            command.Parameters.AddWithValue("$tabela", table);
            command.Parameters.AddWithValue("$kolona", column);
            return Convert.ToInt64(await command.ExecuteScalarAsync()) > 0;
        }

        /// <summary>
        /// Nešifrovana SQLite baza počinje zaglavljem "SQLite format 3\0"; šifrovana nema čitljivo zaglavlje.
        /// </summary>
        public static bool ImaPlainZaglavlje(string putanja)
        {
            if (!File.Exists(putanja))
                return false;

            var zaglavlje = new byte[PlainZaglavlje.Length];
            using var fajl = File.OpenRead(putanja);
            return fajl.Read(zaglavlje, 0, zaglavlje.Length) == zaglavlje.Length && zaglavlje.AsSpan().SequenceEqual(PlainZaglavlje);
        }

        /// <summary>
        /// Preimenuje bazu (i -wal/-shm) u "&lt;baza&gt;.&lt;tag&gt;.lost" i vraća samo novo ime fajla.
        /// </summary>
        public static string PreimenujUIzgubljene(string tag)
        {
            string cilj = DbPath + "." + tag + ".lost";
            PremestiBazu(cilj);
            return Path.GetFileName(cilj);
        }

        public static void SakrijFajl(string putanja)
        {
            try
            {
                File.SetAttributes(putanja, File.GetAttributes(putanja) | FileAttributes.Hidden);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Skriven atribut nije uslov za rad; fajl ostaje vidljiv.
                FileLogger.Write($"Fajl {Path.GetFileName(putanja)} ne može da se sakrije: {ex.Message}");
            }
        }

        private static void PremestiBazu(string cilj)
        {
            CloseAllConnections();
            File.Move(DbPath, cilj, false);
            foreach (var nastavak in new[] { "-wal", "-shm" })
            {
                if (File.Exists(DbPath + nastavak))
                    File.Move(DbPath + nastavak, cilj + nastavak, false);
            }
        }

        /// <summary>
        /// Arhiva je dozvoljena samo kada ništa nije neposlato i nijedna utakmica nije u toku.
        /// </summary>
        public static async Task<bool> MozeAutomatskaArhivaAsync()
        {
            return !await JeUtakmicaUTokuAsync() && !(await GetNesinhronizovanoAsync()).Postoje;
        }

        /// <summary>
        /// Sklanja bazu (sa -wal/-shm) u arhivu pored nje, pravi novu praznu i vraća putanju arhive.
        /// </summary>
        public static async Task<string> ArhivirajNekompatibilnuAsync()
        {
            string arhiva = Path.Combine(Path.GetDirectoryName(DbPath)!, $"cube_dz.{DateTime.Now:yyyyMMddHHmmss}.arhiva.db");
            PremestiBazu(arhiva);
            await NapraviBazuAsync();
            return arhiva;
        }

        /// <summary>
        /// Utakmica je u toku kada nije završena, a ima bar jedan unet događaj.
        /// </summary>
        public static async Task<bool> JeUtakmicaUTokuAsync()
        {
            using var db = new LocalDbContext();
            return await db.Utakmice.AnyAsync(u => !u.IsFinished && u.Dogadjaji.Any());
        }

        /// <summary>
        /// Završena utakmica koja je izvezena u fajl više ne zadržava uvoz: njeni podaci su otišli u fajlu.
        /// </summary>
        public static async Task<NesinhronizovaniPodaci> GetNesinhronizovanoAsync()
        {
            using var db = new LocalDbContext();

            var zavrsena = await db.Utakmice.AsNoTracking().FirstOrDefaultAsync(u => u.IsFinished);
            if (zavrsena?.IzvezenoAt != null)
                return new NesinhronizovaniPodaci(0, false);

            int brojDogadjaja = await db.Dogadjaji.CountAsync(d => !d.IsSynced);
            return new NesinhronizovaniPodaci(
                brojDogadjaja,
                zavrsena is { IsFinishedSynced: false },
                zavrsena?.Id);
        }

        /// <summary>
        /// Briše podatke utakmice pre uvoza nove; tipovi događaja ostaju.
        /// </summary>
        public static async Task ResetDatabaseAsync()
        {
            using var db = new LocalDbContext();
            await using var transakcija = await db.Database.BeginTransactionAsync();
            await db.Dogadjaji.ExecuteDeleteAsync();
            await db.UtakmicaIgraci.ExecuteDeleteAsync();
            await db.UtakmicaSluzbenaLica.ExecuteDeleteAsync();
            await db.Utakmice.ExecuteDeleteAsync();
            await db.MatchSnapshot.ExecuteDeleteAsync();
            await transakcija.CommitAsync();
        }
    }
}
