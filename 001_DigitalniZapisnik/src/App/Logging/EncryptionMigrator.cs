/*
 * Encrypts the local SQLite database once by exporting it into a temporary encrypted file and then
 * swapping that file in. EncryptDatabaseAsync checkpoints the old file and takes a fingerprint of
 * it (integrity, row counts, a few flag counters). It then makes a hidden copy and exports into
 * the temp file. It compares the fingerprint on the temp file and again after File.Replace. A
 * failure after the swap restores the copy, while an earlier failure only removes the temp file.
 * Plain copies are deleted only after success, and a failed delete throws.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using DigitalniZapisnik.App.Data;

namespace App.Logging;

// Jednokratna nadogradnja lokalne baze sa nešifrovane (plain) na šifrovanu.
//
// Šta radi, tačno: stara baza (plain) ostaje netaknuta dok privremena šifrovana
// ne prođe kompletnu proveru; tek tada se stara zamenjuje, preko
// File.Replace(source, destination). Rezervna kopija se pravi
// pre svih tih koraka.
public static class EncryptionMigrator
{
    // Rezervna kopija stoji u istom folderu kao i baza.
    private static string BackupDirectory =>
        Path.GetDirectoryName(DatabaseHelper.DbPath)!;

    /// <summary>
    /// Matches the copies that EncryptDatabaseAsync names, with any tag, so earlier runs' copies
    /// are removed as well.
    /// </summary>
    private const string PlainBackupPattern = "cube_dz.*.plain.bak";

    // Briše stare plain rez. kopije posle uspešne migracije. Ako makar jedna
    // ne može da se obriše, podatak je živ u nešifrovanoj lokalnoj kopiji
    // baze — ne nastavljaj.
    public static int DeletePlainBackups()
    {
        string[] backups = Directory.GetFiles(BackupDirectory, PlainBackupPattern);
        List<string> failed = new();
        foreach (string backup in backups)
        {
            try
            {
                // Clears hidden or read-only attributes first, because File.Delete throws on a
                // read-only file on Windows.
                File.SetAttributes(backup, FileAttributes.Normal);
                File.Delete(backup);
            }
            catch (Exception ex)
            {
                FileLogger.Write($"Plain backup {Path.GetFileName(backup)} ne može da se obriše: {ex.GetType().Name}: {ex.Message}");
                failed.Add(Path.GetFileName(backup));
            }
        }
        // All failures are collected before throwing, so every deletable copy is removed even when
        // one fails.
        if (failed.Count > 0)
            throw new InvalidOperationException(
                "Lokalna baza je šifrovana, ali nešifrovana rezervna kopija ne može da se obriše:\n" +
                string.Join("\n", failed) +
                "\n\nAplikacija će se zatvoriti. Obratite se podršci.");
        // The throw above means this line only runs when nothing failed, so it always returns
        // backups.Length.
        return backups.Length - failed.Count;
    }

    // Best-effort: greška pri vraćanju se beleži i vraća false, ne ruši aplikaciju.
    // Neuspela šifrovana baza se pre vraćanja preimenuje.
    private static bool RestoreFromBackup(string backupPath, string backupTag)
    {
        try
        {
            // Connections are closed first so the failed database file can be renamed and
            // overwritten.
            DatabaseHelper.CloseAllConnections();
            string lostName = DatabaseHelper.PreimenujUIzgubljene(backupTag);
            // With overwrite false the copy throws if a file still sits at DbPath; the catch below
            // only logs that.
            File.Copy(backupPath, DatabaseHelper.DbPath, overwrite: false);
            // The copy keeps the backup's hidden attribute, so the restored database is made
            // visible again.
            File.SetAttributes(DatabaseHelper.DbPath, FileAttributes.Normal);
            FileLogger.Write($"Stara baza vraćena iz backup-a; neuspela šifrovana baza sačuvana kao {lostName}.");
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Write($"Vraćanje iz backup-a nije uspelo: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    // Stari privremeni fajl, njegov -wal i -shm brišu se PRE ATTACH-a.
    private static bool DeleteTempDatabase(string tempPath)
    {
        try
        {
            // File.Delete does nothing for a missing file, so only locked or undeletable files
            // reach the catch.
            File.Delete(tempPath);
            File.Delete(tempPath + "-wal");
            File.Delete(tempPath + "-shm");
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Write($"Privremena baza ne može da se obriše: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    // TRUNCATE checkpoint stare baze. Prva kolona rezultata != 0 znači da je
    // baza zauzeta i checkpoint nije završen.
    private static async Task CheckpointWalAsync(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        using SqliteDataReader reader = await command.ExecuteReaderAsync();
        // wal_checkpoint returns busy, log and checkpointed columns; a busy value of 1 means
        // frames may remain in the WAL. If no row comes back, nothing is thrown.
        if (await reader.ReadAsync() && reader.GetInt64(0) != 0L)
            throw new InvalidOperationException(
                "Checkpoint stare baze nije završen (baza je zauzeta).");
    }

    // Otisak sadržaja baze: integrity_check, broj redova po tabeli i
    // nekoliko brojača po kolonama koje postoje.
    private static async Task<string> ComputeFingerprintAsync(SqliteConnection connection)
    {
        System.Text.StringBuilder fingerprint = new();

        // A clean database returns the single row "ok". A null result becomes "" via
        // ScalarStringAsync and also fails here.
        string integrity = await ScalarStringAsync(connection, "PRAGMA integrity_check;");
        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("integrity_check nije prošao.");
        fingerprint.Append("integrity=ok");

        List<string> tables = new();
        using (SqliteCommand command = connection.CreateCommand())
        {
            // Internal sqlite_ tables are skipped, and ORDER BY keeps the table order stable so
            // both fingerprints can be compared as strings.
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";
            using SqliteDataReader reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                tables.Add(reader.GetString(0));
        }

        foreach (string table in tables)
        {
            fingerprint.Append($"; {table}=");
            // Quotes inside a name are doubled, so a"b becomes "a""b". A fingerprint might read
            // "integrity=ok; Dogadjaji=12; Utakmice=3; Dogadjaji.IsSynced=0: 2; …".
            string count = await ScalarStringAsync(connection, $"SELECT COUNT(*) FROM \"{table.Replace("\"", "\"\"")}\";");
            fingerprint.Append(count);
        }

        fingerprint.Append("; Dogadjaji.IsSynced=0: ");
        // The column is checked before querying, so an older schema gives "nema kolone" instead of
        // an SQL error, the same text on both sides.
        fingerprint.Append(await DatabaseHelper.ColumnExistsAsync(connection, "Dogadjaji", "IsSynced")
            ? await ScalarStringAsync(connection, "SELECT COUNT(*) FROM Dogadjaji WHERE IsSynced = 0;")
            : "nema kolone");

        fingerprint.Append("; Utakmice.IsFinished=1: ");
        fingerprint.Append(await DatabaseHelper.ColumnExistsAsync(connection, "Utakmice", "IsFinished")
            ? await ScalarStringAsync(connection, "SELECT COUNT(*) FROM Utakmice WHERE IsFinished = 1;")
            : "nema kolone");

        fingerprint.Append("; Utakmice.IsFinishedSynced=1: ");
        fingerprint.Append(await DatabaseHelper.ColumnExistsAsync(connection, "Utakmice", "IsFinishedSynced")
            ? await ScalarStringAsync(connection, "SELECT COUNT(*) FROM Utakmice WHERE IsFinishedSynced = 1;")
            : "nema kolone");

        return fingerprint.ToString();
    }

    private static async Task ExecuteSqlAsync(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }

    private static void VerifyFingerprint(string source, string target, string label)
    {
        // Ordinal comparison, so any difference in a count or in table order fails.
        if (!string.Equals(source, target, StringComparison.Ordinal))
        {
            FileLogger.Write($"Merenja se ne poklapaju ({label}). Izvor: {source} | Cilj: {target}");
            throw new InvalidOperationException(
                $"Provera nije prošla: {label} se ne poklapa sa starom bazom.");
        }
    }

    private static async Task<string> ScalarStringAsync(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        // A null scalar becomes "" rather than null.
        return (await command.ExecuteScalarAsync())?.ToString() ?? "";
    }

    private static bool FileHasContent(string path) =>
        File.Exists(path) && new FileInfo(path).Length > 0L;

    /// <summary>
    /// Must run while nothing else holds the database. backupTag becomes part of the copy's file
    /// name.
    /// </summary>
    public static async Task EncryptDatabaseAsync(string backupTag)
    {
        string dbPath = DatabaseHelper.DbPath;
        // The temp file sits next to the database, so File.Replace works within one folder.
        string tempPath = dbPath + ".sifrovanje.tmp";

        string backupPath = Path.Combine(BackupDirectory, "cube_dz." + backupTag + ".plain.bak");
        bool backupCreated = false;
        bool replaced = false;
        string fingerprint = "";

        FileLogger.Write("Migracija plain → šifrovana: početak.");
        try
        {
            // Other connections must be closed so the TRUNCATE checkpoint is not blocked and the
            // copied file is complete.
            DatabaseHelper.CloseAllConnections();

            // 1-3. Otvori staru, checkpoint WAL-a, izračunaj otisak.
            using (SqliteConnection connection = DbConnectionFactory.CreateConnectionFor(dbPath, false))
            {
                await connection.OpenAsync();
                await CheckpointWalAsync(connection);
                fingerprint = await ComputeFingerprintAsync(connection);
            }
            // After a TRUNCATE checkpoint the WAL should be empty or gone. Any content means the
            // copy below would miss committed data.
            if (FileHasContent(dbPath + "-wal"))
                throw new InvalidOperationException("WAL stare baze nije prazan posle checkpoint-a.");

            // 4-5. Rezervna kopija stare baze, sakrivena.
            File.Copy(dbPath, backupPath, overwrite: false);
            backupCreated = true;
            DatabaseHelper.SakrijFajl(backupPath);

            // 6. Obriši stari temp, ATTACH, sqlcipher_export, DETACH.
            if (!DeleteTempDatabase(tempPath)) throw new InvalidOperationException("Privremena baza iz ranijeg pokušaja ne može da se obriše.");

            using (SqliteConnection connection = DbConnectionFactory.CreateConnectionFor(dbPath, false))
            {
                await connection.OpenAsync();
                await DbConnectionFactory.AttachDatabaseAsync(connection, tempPath, "enc");
                // sqlcipher_export copies the main database's schema and data into the attached
                // enc database.
                await ExecuteSqlAsync(connection, "SELECT sqlcipher_export('enc');");
                await ExecuteSqlAsync(connection, "DETACH DATABASE enc;");
            }

            // 7. Otvori temp, podesi pragme, uporedi otisak, zatvori.
            using (SqliteConnection connection = DbConnectionFactory.CreateConnectionFor(tempPath, true))
            {
                await connection.OpenAsync();
                // journal_mode WAL is stored in the database file, so the swapped-in file keeps
                // WAL mode. foreign_keys only affects this connection.
                await ExecuteSqlAsync(connection, "PRAGMA journal_mode = WAL;");
                await ExecuteSqlAsync(connection, "PRAGMA foreign_keys = ON;");
                VerifyFingerprint(fingerprint, await ComputeFingerprintAsync(connection), "privremena baza");
            }
            // Checked after the connection closes, on the file itself, so a temp file still in
            // plain format fails the migration.
            if (DatabaseHelper.ImaPlainZaglavlje(tempPath))
                throw new InvalidOperationException("Privremena baza nije šifrovana.");
            // After the last connection closes in WAL mode, the WAL should be merged and removed.
            // A leftover file means the temp file alone may lack data.
            if (File.Exists(tempPath + "-wal"))
                throw new InvalidOperationException("Privremena baza ima WAL posle zatvaranja.");

            // 8. Briši stare wal/shm, zatvori sve konekcije, zameni fajl.
            File.Delete(dbPath + "-wal");
            File.Delete(dbPath + "-shm");
            DatabaseHelper.CloseAllConnections();

            // Replaces the database with the temp file, and tempPath no longer exists afterwards.
            // A null backup name means no extra copy is made.
            File.Replace(tempPath, dbPath, destinationBackupFileName: null);
            // Set only after a successful swap; the catch uses it to choose between restoring and
            // just deleting the temp file.
            replaced = true;

            // 9. Ponovo otvori zamenjenu bazu i uporedi otisak.
            using (SqliteConnection connection = DbConnectionFactory.CreateConnectionFor(dbPath, true))
            {
                await connection.OpenAsync();
                // A second comparison through a fresh connection to the final path proves the
                // swapped file reads the same as the original.
                VerifyFingerprint(fingerprint, await ComputeFingerprintAsync(connection), "šifrovana baza");
            }
            if (DatabaseHelper.ImaPlainZaglavlje(dbPath))
                throw new InvalidOperationException("Baza posle zamene nije šifrovana.");
        }
        catch (Exception ex)
        {
            FileLogger.Write($"Migracija nije uspela: {ex.GetType().Name}: {ex.Message}");
            bool vracena = true;
            if (replaced)
                vracena = RestoreFromBackup(backupPath, backupTag); // zamena već nastupila — vrati staru
            else
                DeleteTempDatabase(tempPath); // stara još netaknuta
            // backupCreated is only true once the copy succeeded, so the message names a file that
            // exists.
            string backupNote = backupCreated
                ? "Rezervna kopija je sačuvana kao: " + Path.GetFileName(backupPath) + "."
                : "Rezervna kopija nije bila potrebna (stara baza nije menjana).";
            // The original exception is kept as the inner exception for logging and diagnosis.
            throw new InvalidOperationException(
                "Šifrovanje lokalne baze nije uspelo.\n\n" +
                (vracena ? "Podaci nisu izgubljeni: baza je ostala nešifrovana. " : "Stara baza nije vraćena iz rezervne kopije. ") +
                backupNote + "\n\nAplikacija će se zatvoriti. Obratite se podršci.",
                ex);
        }

        // Runs outside the try, so a delete failure does not trigger a restore; the database is
        // already encrypted by then.
        int deleted = DeletePlainBackups();
        // The logged fingerprint records the verified counts for later comparison.
        FileLogger.Write($"Migracija uspela ({fingerprint}). Obrisano plain backup fajlova: {deleted}.");
    }
}
