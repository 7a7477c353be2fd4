/*
 * Prepares the SQLite native layer, checks whether it supports encryption, and builds keyed
 * connections to the local database. SqliteBootstrap.InitializeSqlite must run before any
 * connection is created. GetCipherVersionAsync then reports whether the loaded library can
 * encrypt. DbConnectionFactory gets the key from LocalDbKeyStore, turns it into hex, and uses it
 * either as the connection password or as the key of an attached database. The main connection
 * string is built once and cached under a lock until ResetConnectionString clears it.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;

namespace App.Logging
{
    [System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
    public static class SqliteBootstrap
    {
        /// <summary>
        /// User-facing text saying the local database will not be opened and the app should be
        /// reinstalled.
        /// </summary>
        public const string DatabaseIntegrityMessage = "Instalacija aplikacije nije ispravna: nedostaje komponenta za zaštitu lokalne baze.\n\nLokalna baza neće biti otvorena.\nPonovo instalirajte aplikaciju.";

        public static void InitializeSqlite()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        public static async Task<string?> GetCipherVersionAsync()
        {
            await using var connection = new SqliteConnection("Data Source=:memory:");

            await connection.OpenAsync();

            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA cipher_version;";

            var result = (await command.ExecuteScalarAsync())?.ToString();

            return string.IsNullOrWhiteSpace(result)
                ? null
                : result;
        }
    }
}
namespace App.Logging
{
    [System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
    public static class DbConnectionFactory
    {
        private static readonly object _sync = new object();

        private static string? _connectionString;
        
        public static string GetConnectionString()
        {
            lock (_sync)
            {
                // Built lazily on the first call; later calls return the same string, which
                // already holds the derived key, until ResetConnectionString sets it back to null.
                return _connectionString ??= BuildConnectionString(
                    DigitalniZapisnik.App.Data.DatabaseHelper.DbPath,
                    konekcijaSaSifrom: true,
                    dozvoliPooling: true);
            }
        }

        public static void ResetConnectionString()
        {
            lock (_sync)
            {
                _connectionString = null;
            }
        }

        public static SqliteConnection CreateConnection() => new SqliteConnection(GetConnectionString());

        /// <summary>
        /// This string is neither cached nor pooled, so closing the connection releases the file;
        /// with konekcijaSaSifrom false no key is set.
        /// </summary>
        public static SqliteConnection CreateConnectionFor(string putanja, bool konekcijaSaSifrom) => new SqliteConnection(BuildConnectionString(putanja, konekcijaSaSifrom: konekcijaSaSifrom, dozvoliPooling: false));

        public static async Task AttachDatabaseAsync(SqliteConnection connection, string path, string alias)
        {
            await using var command = connection.CreateCommand();
            // Identifiers cannot be SQL parameters, so the alias is quoted here while the path and
            // key are bound as parameters.
            command.CommandText = "ATTACH DATABASE $putanja AS " + QuoteIdentifier(alias) + " KEY $kljuc;";
            command.Parameters.AddWithValue("$putanja", path);
            command.Parameters.AddWithValue("$kljuc", GetKeyHex());

            await command.ExecuteNonQueryAsync();
        }

        private static string QuoteIdentifier(string identifier)
        {
            // Embedded quotes are doubled, e.g. a"b becomes "a""b", and null becomes an empty
            // quoted name.
            return "\"" + (identifier ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        private static string BuildConnectionString(string putanja, bool konekcijaSaSifrom, bool dozvoliPooling)
        {
            var builder = new SqliteConnectionStringBuilder  { DataSource = putanja };

            if (!dozvoliPooling)
            {
                builder.Pooling = false;
            }

            if (konekcijaSaSifrom)
            {
                builder.Password = GetKeyHex();
            }
            return builder.ToString();
        }

        private static string GetKeyHex()
        {
            var key = LocalDbKeyStore.DeriveLocalDbKey();
            try
            {
                return Convert.ToHexString(key);
            }
            finally
            {
                // Runs even if the conversion throws, so the raw key bytes are always wiped; e.g.
                // bytes 0A FF give the string "0AFF".
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }
}
namespace App.Logging
{
    [System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
    public static class Constants
    {
        public const int Value = 44;
    }
}
