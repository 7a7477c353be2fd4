/*
 * Clean-up that must run before the application shuts itself down: pooled SQLite connections are
 * released so that no handle keeps the database file open.
 */
using DigitalniZapisnik.App.Data;

namespace App.Logging
{
    public static class ShutdownTasks
    {
        public static Task RunAsync()
        {
            DatabaseHelper.CloseAllConnections();
            FileLogger.Write("Gašenje aplikacije: konekcije ka lokalnoj bazi zatvorene.");
            return Task.CompletedTask;
        }
    }
}
