/*
 * Lists the states that synchronization with the remote service can report.
 */
namespace DigitalniZapisnik.App.Services
{
    public enum SyncState
    {
        UpToDate,
        Syncing,
        Offline,
        Error
    }

    /// <summary>
    /// Stanje jednog prolaza sinhronizacije: PendingCount je broj neposlatih događaja (-1 kada brojanje nije uspelo).
    /// </summary>
    public sealed record SyncProgress(SyncState State, int PendingCount, string? Message);
}
