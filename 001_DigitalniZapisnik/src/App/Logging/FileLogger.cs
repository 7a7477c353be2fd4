/*
 * Appends timestamped diagnostic lines to a file in the database's directory. One shared lock
 * serialises writes across threads, and any failure is swallowed so that logging never throws to
 * callers.
 */
using System;

namespace App.Logging
{
    /// <summary>
    /// Diagnostički log u istom folderu kao i baza.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
    public static class FileLogger
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Recomputed on every write, so the log always sits beside the current DbPath.
        /// </summary>
        private static string LogPath
        {
            get
            {
                var direktorijum = System.IO.Path.GetDirectoryName(DigitalniZapisnik.App.Data.DatabaseHelper.DbPath);
                return System.IO.Path.Combine(direktorijum, "cube_dz.log");
            }
        }

        public static void Write(string l)
        {
            try
            {
                lock (_lock)
                    System.IO.File.AppendAllText(LogPath,
                        $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} {l}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
